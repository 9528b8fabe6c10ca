using System.Data.Common;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class ProductosViewModel : ViewModelBase
{
    /// <summary>Abre la ficha para EDITAR un producto concreto. Si ese producto ya es
    /// el seleccionado (la lista no cambia la selección), carga igual sus datos —si no,
    /// la ficha quedaría mostrando el producto anterior—.</summary>
    public void Editar(Producto p)
    {
        if (!ReferenceEquals(Seleccionado, p)) Seleccionado = p; // el cambio dispara la carga de la ficha
        else if (EditId != p.Id) OnSeleccionadoChanged(p);
        ModalFichaAbierto = true;
    }

    /// <summary>Cierra la ficha del producto (volver a la grilla para buscar otro).
    /// No borra lo escrito: al volver a abrir hay que pulsar Nuevo.</summary>
    [RelayCommand] private void CerrarFicha()
    {
        ModalFichaAbierto = false;
        Seleccionado = null; // deselecciona y vacía el formulario
        Estado = "";
    }

    /// <summary>Activa o desactiva un producto desde la grilla (activo = 0 lo oculta de
    /// caja, compras y sugeridos, pero el historial sigue intacto). Si ese producto es el
    /// que está en edición, actualiza también el estado de la ficha.</summary>
    public void ToggleActivo(Producto p)
    {
        using SqliteConnection cn = Db.Open();
        Db.Execute(cn,
            "UPDATE productos SET activo = $a, updated_at = datetime('now','localtime') WHERE id = $id",
            ("$a", p.Activo ? 0 : 1), ("$id", p.Id));
        // The form's flag is set to the new value, which is the opposite of what p held when the
        // update ran.
        if (EditId == p.Id) EditActivo = !p.Activo;
        EstadoEsError = false;
        // The message reads p.Activo before Cargar() runs, because the reload can replace the
        // instance; p still holds the value from before the toggle, so "desactivado" means it was
        // active.
        Estado = $"Producto \"{p.Nombre}\" {(p.Activo ? "desactivado" : "activado")}."; // antes de recargar: sigue valiendo la selección
        Cargar();
    }

    public static string TitleCase(string s)
    {
        // Words are lowercased first, so "COCA  cola" becomes "Coca Cola". Minor words stay
        // lowercase except in first position, and an all-blank input returns "".
        string[] partes = s.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < partes.Length; i++)
            if (i == 0 || !PalabrasMenores.Contains(partes[i]))
                partes[i] = char.ToUpperInvariant(partes[i][0]) + partes[i][1..];
        return string.Join(' ', partes);
    }

    [RelayCommand]
    private void Guardar()
    {
        // Toda validación informa con roja (esto no es un aviso neutro).
        EstadoEsError = true;
        string codigo = EditCodigo.Trim();
        if (codigo.Length == 0)
        {
            Estado = "Debes ingresar un Código para el producto.";
            return;
        }
        if (EditSubcategoria == null || EditSubcategoria.Id == 0)
        {
            Estado = "Debes seleccionar una Subcategoría para el producto.";
            return;
        }
        if (EditUnidad == null)
        {
            Estado = "Debes seleccionar una Unidad de medida.";
            return;
        }
        string nombre = TitleCase(EditNombre);
        if (nombre.Length == 0)
        {
            Estado = "Debes ingresar un Nombre para el producto.";
            return;
        }
        EditNombre = nombre; // mostrarlo con la forma final (Title Case)

        long? plu = null;
        if (EditPlu.Trim().Length > 0)
        {
            // PLU must be a whole number from 1 to 99999; a blank field stores NULL.
            if (!long.TryParse(EditPlu.Trim(), out long p) || p < 1 || p > 99999)
            {
                Estado = "PLU Balanza fuera de rango (1-99999)";
                return;
            }
            plu = p;
        }

        // Precio / costo / márgenes con las reglas comunes: coma o punto y tope de precio.
        double precio = 0;
        // The price may be left blank; it then stays 0 and is still checked against the cap below.
        if (EditPrecioVenta.Trim().Length > 0 && !InvComun.LeerNumero(EditPrecioVenta, out precio) || precio < 0)
        {
            Estado = "Precio de venta no válido.";
            return;
        }
        string? aviso = InvComun.TopePrecio(precio);
        if (aviso != null) { Estado = aviso; return; }
        // Precios por lista: se validan antes de tocar la base, igual que el resto.
        if (LeerPreciosListas(out var listasPrecio) is { } errP) { Estado = errP; return; }
        double oferta = 0;
        if (EditPrecioOferta.Trim().Length > 0)
        {
            if (!InvComun.LeerNumero(EditPrecioOferta, out oferta) || oferta < 0)
            {
                Estado = "Precio de oferta no válido.";
                return;
            }
            // Oferta > 0: exige precio positivo y que sea menor: si no, la oferta no rige nunca
            // y el cajero cobra el precio base creyendo que el producto está rebajado.
            if (oferta > 0)
            {
                // An offer needs a positive base price and must be strictly lower: price 1000
                // allows an offer of 999, but not 1000.
                if (precio <= 0) { Estado = "Debes ingresar un Precio de Venta mayor que 0 antes de definir un Precio Oferta."; return; }
                if (oferta >= precio) { Estado = "El Precio Oferta debe ser menor al Precio de Venta."; return; }
                // The date check applies only to a positive offer; an expired date with no offer
                // is ignored.
                if (EditOfertaHasta is DateTime token && token.Date < DateTime.Today)
                {
                    Estado = "La fecha de término de la oferta ya pasó: elige hoy o un día posterior, o quítala.";
                    return;
                }
            }
        }
        // Fecha de término de la oferta; vacía = sin fin.
        string? ofertaHasta = oferta > 0 && EditOfertaHasta is DateTime h ? h.ToString("yyyy-MM-dd") : "";
        double costo = 0;
        if (EditCosto.Trim().Length > 0)
        {
            if (!InvComun.LeerNumero(EditCosto, out costo) || costo < 0)
            {
                Estado = "Costo no válido.";
                return;
            }
        }
        // El margen se guarda con 2 decimales.
        double? margen = InvComun.LeerNumero(EditMargen, out double mg) ? Math.Round(mg, 2) : null;
        double stockMinimo = 0;
        if (EditStockMinimo.Trim().Length > 0)
        {
            if (!InvComun.LeerNumero(EditStockMinimo, out stockMinimo) || stockMinimo < 0)
            {
                Estado = "Stock mínimo no válido.";
                return;
            }
        }
        double stockCritico = 0, stockMaximo = 0;
        if (EditStockCritico.Trim().Length > 0)
        {
            if (!InvComun.LeerNumero(EditStockCritico, out stockCritico) || stockCritico < 0)
            {
                Estado = "Stock crítico no válido.";
                return;
            }
        }
        if (EditStockMaximo.Trim().Length > 0)
        {
            if (!InvComun.LeerNumero(EditStockMaximo, out stockMaximo) || stockMaximo < 0)
            {
                Estado = "Stock máximo no válido.";
                return;
            }
        }
        // A maximum of 0 means no ceiling. With min 5 and critical 2, a maximum of 4 is rejected,
        // while 5 or 0 is accepted.
        if (stockMaximo > 0) // 0 = sin tope: no se valida nada
        {
            if (stockMaximo < stockMinimo || stockMaximo < stockCritico)
            {
                Estado = "El stock máximo debe ser mayor o igual al mínimo y al crítico.";
                return;
            }
        }
        // Inventario inicial: solo al CREAR el producto (no tiene stock previo) y si lo pongo.
        double stockInicial = 0;
        // Opening stock is read only when creating (EditId == 0). On an edit the field is ignored,
        // so existing stock is never overwritten from here.
        if (EditId == 0 && EditStockInicial.Trim().Length > 0)
        {
            if (!InvComun.LeerNumero(EditStockInicial, out stockInicial) || stockInicial < 0)
            { Estado = "Stock inicial no válido."; return; }
            if (InvComun.TopeCantidad(stockInicial) is { } avisoS)
            { Estado = avisoS; return; }
        }
        using var cn = Db.Open();
        // The "id <> $id" test lets a product keep its own code when edited; for a new product
        // EditId is 0 and matches no row.
        if (Db.Scalar<long>(cn,
                "SELECT COUNT(*) FROM productos WHERE codigo = $c AND id <> $id",
                ("$c", codigo), ("$id", EditId)) > 0)
        {
            Estado = "El código ya existe";
            return;
        }
        if (plu.HasValue && Db.Scalar<long>(cn,
                "SELECT COUNT(*) FROM productos WHERE plu_balanza = $p AND id <> $id",
                ("$p", plu), ("$id", EditId)) > 0)
        {
            Estado = $"Ya existe otro producto con el PLU {plu}.";
            return;
        }
        // Solo un producto del maestro lleva la marca de despacho a domicilio.
        if (EditEsDelivery)
        {
            // Only one product may carry es_delivery; the save stops while another one is marked.
            string? otro = Db.Scalar<string>(cn,
                "SELECT nombre FROM productos WHERE es_delivery = 1 AND id <> $id LIMIT 1", ("$id", EditId));
            if (otro != null)
            {
                Estado = $"El producto \"{otro}\" ya está designado como costo de transporte urbano. Desmárcalo antes de asignar otro.";
                return;
            }
        }
        // Códigos por proveedor y tramos de mayoreo.
        string? errX = ValidarCodigosProveedor(cn, EditId) ?? ValidarTramosAlGuardar();
        if (errX != null) { EstadoEsError = true; Estado = errX; return; }
        // 0 (sin categoría) se guarda como NULL.
        long categoriaId = Db.Scalar<long>(cn,
            "SELECT IFNULL((SELECT categoria_id FROM subcategorias WHERE id = $s), 0)", ("$s", EditSubcategoria.Id));
        // Every write from here to Commit runs in one transaction; any exception before Commit
        // leaves the database untouched.
        using var tx = cn.BeginTransaction();
        if (EditId == 0)
        {
            Db.Execute(cn, """
                INSERT INTO productos (codigo, plu_balanza, categoria_id, subcategoria_id, unidad_id, nombre, descripcion,
                    manejainventario, stock_minimo, stock_critico, stock_maximo, costo, margen, costo_promedio, costo_fuente,
                    precio_venta, precio_oferta, iva_exento, es_pack, venta_online, modo_catalogo, es_delivery, activo, oculto_ventas)
                VALUES ($cod, $plu, $cat, $sub, $uni, $nom, $desc, $mi, $sm, $sc, $sx, $cos, $mg, $cos, 'manual',
                    $pv, $po, $ex, $pack, $vo, $mc, $del, $act, $ocv)
                """,
                ("$cod", codigo), ("$plu", plu), ("$cat", categoriaId > 0 ? categoriaId : null),
                ("$sub", EditSubcategoria.Id), ("$uni", EditUnidad.Id), ("$nom", nombre), ("$desc", EditDescripcion.Trim()),
                ("$mi", EditManejaInventario ? 1 : 0), ("$sm", stockMinimo), ("$sc", stockCritico), ("$sx", stockMaximo),
                ("$cos", costo), ("$mg", margen),
                ("$pv", precio), ("$po", oferta), ("$ex", EditIvaExento ? 1 : 0), ("$pack", EditEsPack ? 1 : 0),
                ("$vo", ProdTienda.VentaOnlinePropia ? 1 : 0), ("$mc", ProdTienda.ModoCatalogoPropio ? 1 : 0),
                ("$del", EditEsDelivery ? 1 : 0), ("$act", EditActivo ? 1 : 0), ("$ocv", EditOcultoVentas ? 1 : 0));
            // EditId takes the new row's id here, so everything written after this point (stock,
            // kardex, offer date, codes, tiers, list prices, photos) targets the created product.
            EditId = Db.LastInsertId(cn);
            // El stock inicial se fija y se registra en el kárdex con la pata común
            // (InvComun.FijarStock), con el costo del producto como costo de entrada.
            if (EditManejaInventario && Session.SucursalId > 0)
            {
                InvComun.FijarStock(cn, EditId, Session.SucursalId, stockInicial);
                // Sin 0: con 0 de entrada no mueve nada y el kárdex cuenta operaciones.
                if (stockInicial != 0)
                    InvComun.Kardex(cn, EditId, Session.SucursalId, "STOCK INICIAL",
                                    "PRODUCTO", EditId, stockInicial, 0, costo);
            }
        }
        else
        {
            // Si el costo cambió a mano, se alinea también el costo promedio al costo nuevo.
            bool costoCambio = Math.Abs(
                Db.Scalar<double>(cn, "SELECT IFNULL(costo, 0) FROM productos WHERE id = $id", ("$id", EditId)) - costo) > 0.01;
            Db.Execute(cn, """
                UPDATE productos SET codigo = $cod, plu_balanza = $plu, categoria_id = $cat,
                    subcategoria_id = $sub, unidad_id = $uni, nombre = $nom, descripcion = $desc,
                    manejainventario = $mi, stock_minimo = $sm, stock_critico = $sc, stock_maximo = $sx,
                    costo = $cos, margen = $mg,
                    precio_venta = $pv, precio_oferta = $po, iva_exento = $ex, es_pack = $pack,
                    venta_online = $vo, modo_catalogo = $mc, es_delivery = $del, activo = $act, oculto_ventas = $ocv,
                    updated_at = datetime('now','localtime')
                WHERE id = $id
                """,
                ("$cod", codigo), ("$plu", plu), ("$cat", categoriaId > 0 ? categoriaId : null),
                ("$sub", EditSubcategoria.Id), ("$uni", EditUnidad.Id), ("$nom", nombre), ("$desc", EditDescripcion.Trim()),
                ("$mi", EditManejaInventario ? 1 : 0), ("$sm", stockMinimo), ("$sc", stockCritico), ("$sx", stockMaximo),
                ("$cos", costo), ("$mg", margen),
                ("$pv", precio), ("$po", oferta), ("$ex", EditIvaExento ? 1 : 0), ("$pack", EditEsPack ? 1 : 0),
                ("$vo", ProdTienda.VentaOnlinePropia ? 1 : 0), ("$mc", ProdTienda.ModoCatalogoPropio ? 1 : 0),
                ("$del", EditEsDelivery ? 1 : 0), ("$act", EditActivo ? 1 : 0), ("$ocv", EditOcultoVentas ? 1 : 0),
                ("$id", EditId));
            // This runs only on an edit where the cost really changed; otherwise costo_promedio
            // and costo_fuente keep whatever other processes set.
            if (costoCambio)
                Db.Execute(cn, "UPDATE productos SET costo_promedio = $c, costo_fuente = 'manual' WHERE id = $id",
                           ("$c", costo), ("$id", EditId));
        }
        // Fecha de término de la oferta.
        Db.Execute(cn, "UPDATE productos SET oferta_hasta = $oh WHERE id = $id AND oferta_hasta <> $oh",
                   ("$oh", ofertaHasta), ("$id", EditId));
        // These helpers write through the same connection, so they share the open transaction.
        GuardarCodigosProveedor(cn, EditId);   // códigos y tramos,
        GuardarTramos(cn, EditId);             // bajo la misma transacción que el resto.
        // Stock en cero para las sucursales que aún no tengan fila (evita huecos en el stock por sucursal).
        if (EditManejaInventario)
            Db.Execute(cn, """
                INSERT OR IGNORE INTO inventarios (producto_id, sucursal_id, stock)
                             SELECT $p, s.id, 0 FROM sucursales s
                """,
                ("$p", EditId));
        // An empty dictionary means no lists are defined; when lists exist, null entries are still
        // passed so the service can clear those prices.
        if (listasPrecio.Count > 0)
            PrivoRix.Services.ListasPrecioService.GuardarPreciosDeProducto(cn, EditId, listasPrecio);
        if (_fotosPendientes.Count > 0) GuardarFotosPendientes(cn, EditId);
        tx.Commit();
        Cargar(); // refresca la grilla sin cerrar la página de mantención
        // Un solo click: el producto quedó guardado y la ficha vuelve a "Nuevo" para
        // ingresar el siguiente.
        Nuevo();
        EstadoEsError = false;
        Estado = $"Producto «{nombre}» guardado. Puedes ingresar el siguiente.";
    }

    // ---- Etiquetas de código de barra ----

    /// <summary>Exporta Código y Nombre de los productos marcados (sección Etiquetas).</summary>
    [RelayCommand]
    private void ExportarEtiquetas()
    {
        var marcados = Productos.Where(p => p.Marcado).ToList();
        if (marcados.Count == 0) { EstadoEsError = true; Estado = "No hay productos seleccionados."; return; }
        var (ok, msg) = InvComun.Exportar("etiquetas", "Etiquetas",
            new[] { "Código", "Nombre" },
            marcados.Select(p => (IReadOnlyList<object>)new object[] { p.Codigo, p.Nombre }),
            new[] { 18.0, 48 });
        EstadoEsError = !ok;
        Estado = msg;
    }

    // ---- Diálogo "Mover a subcategoría" ----

    /// <summary>Comprueba que hay productos marcados y abre el diálogo Mover a subcategoría.</summary>
    [RelayCommand]
    private void AbrirMover()
    {
        int n = Marcados;
        if (n == 0) { EstadoEsError = true; Estado = "Selecciona al menos un producto."; return; }
        // The first subcategory is preselected; with an empty list this is null and Confirmar asks
        // for one.
        MoverSubcategoriaSel = SubcategoriasTodas.FirstOrDefault();
        MoverMensaje = $"¿Mover {n} producto(s) a la nueva subcategoría?";
        ModalMoverAbierto = true;
    }

    /// <summary>Oculta el diálogo sin aplicar cambios.</summary>
    [RelayCommand] private void CerrarMover() => ModalMoverAbierto = false;

    /// <summary>Aplica el movimiento: actualiza subcategoria_id y categoria_id en todos
    /// los productos marcados, todo en una transacción.</summary>
    [RelayCommand]
    private void ConfirmarMover()
    {
        if (MoverSubcategoriaSel == null) { MoverMensaje = "Selecciona la nueva subcategoría."; return; }

        var ids = Productos.Where(p => p.Marcado).Select(p => p.Id).ToList();
        // This closes silently if the marks were cleared while the dialog was open.
        if (ids.Count == 0) { ModalMoverAbierto = false; return; }

        using var cn = Db.Open();
        long categoriaId = Db.Scalar<long>(cn,
            "SELECT IFNULL((SELECT categoria_id FROM subcategorias WHERE id = $s), 0)", ("$s", MoverSubcategoriaSel.Id));

        using var tx = cn.BeginTransaction();
        foreach (long id in ids)
        {
            Db.Execute(cn, """
                UPDATE productos SET subcategoria_id = $s, categoria_id = $c,
                    updated_at = datetime('now','localtime') WHERE id = $id
                """,
                ("$s", MoverSubcategoriaSel.Id), ("$c", categoriaId > 0 ? categoriaId : null), ("$id", id));
        }
        tx.Commit();

        ModalMoverAbierto = false;
        // The name is copied before Cargar() in case the reload resets the selected destination.
        string nombreDest = MoverSubcategoriaSel.Nombre;
        Cargar();
        // The form is reloaded only if the product being edited was among those moved, so its
        // subcategory combo matches the database.
        if (ids.Contains(EditId))
            OnSeleccionadoChanged(Productos.FirstOrDefault(p => p.Id == EditId)); // refresca EditSubcategoria
        EstadoEsError = false;
        Estado = $"{ids.Count} producto(s) movido(s) a \"{nombreDest}\".";
    }

    // ---- Nueva Categoría / Nueva Subcategoría ----

    /// <summary>Abre la página Categorías con el diálogo Nueva Categoría.</summary>
    [RelayCommand] private void NuevaCategoria() => Maestros.NuevaCategoria();

    /// <summary>Abre la página Categorías con el diálogo Nueva Subcategoría
    /// preseleccionando la categoría de la subcategoría elegida en el combo (o, sin
    /// eso, del nodo del árbol).</summary>
    [RelayCommand]
    private void NuevaSubcategoria()
    {
        if (EditCategoria != null) Maestros.NuevaSubcategoriaDe(EditCategoria.Id);
        else if (NodoSel is { CategoriaId: > 0 } n) Maestros.NuevaSubcategoriaDe(n.CategoriaId);
        else Maestros.NuevaSubcategoria();
    }

    // ---- Precios por lista ----

    private static string FormatNum(double v) =>
        v == Math.Floor(v) ? ((long)v).ToString() : v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Hay listas de precio definidas además de Detallista: el formulario muestra
    /// sus propias columnas y renombra la de detallista para que se entienda el cruce.</summary>
    public bool HayListasPrecio => PreciosListas.Count > 0;
    public string EtiquetaPrecioVenta => HayListasPrecio ? "Precio Detallista con IVA" : "Precio Venta con IVA";

    /// <summary>Carga los precios del productoId en las columnas del formulario.</summary>
    private void CargarPreciosListas(long productoId)
    {
        PreciosListas.Clear();
        try
        {
            using var cn = Db.Open();
            var precios = productoId > 0
                ? PrivoRix.Services.ListasPrecioService.PreciosDeProducto(cn, productoId)
                : new Dictionary<long, double>();
            foreach (var l in PrivoRix.Services.ListasPrecioService.Listas(cn, true))
                PreciosListas.Add(new PrecioListaFila
                {
                    ListaId = l.Id,
                    Nombre = l.Nombre,
                    Texto = precios.TryGetValue(l.Id, out double v) && v > 0 ? FormatNum(v) : "",
                });
        }
        catch { /* base no migrada: el formulario queda como antes, sin columnas extra. */ }
        // These notifications run even after a failure, so the label falls back to "Precio Venta
        // con IVA".
        OnPropertyChanged(nameof(HayListasPrecio));
        OnPropertyChanged(nameof(EtiquetaPrecioVenta));
    }

    /// <summary>Lee las columnas de lista con las mismas reglas que Guardar. Vacío = ese
    /// producto no define precio para esa lista.</summary>
    private string? LeerPreciosListas(out Dictionary<long, double?> precios)
    {
        precios = new Dictionary<long, double?>();
        foreach (var fila in PreciosListas)
        {
            string t = fila.Texto.Trim();
            if (t.Length == 0) { precios[fila.ListaId] = null; continue; }
            if (!InvComun.LeerNumero(t, out double v) || v < 0)
                return $"El precio {fila.Nombre} no es válido.";
            if (InvComun.TopePrecio(v) is { } tope)
                return $"{fila.Nombre}: {tope}";
            // A price of 0 is stored as null, meaning the product has no price in that list.
            precios[fila.ListaId] = v > 0 ? v : null;
        }
        return null;
    }

    // ---- Precios por Excel (sección Productos → "Precios por Excel") ----

    /// <summary>Exporta los precios detallista/listas al Excel de precios.</summary>
    [RelayCommand]
    private void ExportarPrecios()
    {
        var (ok, msg) = PrivoRix.Services.PreciosExcelService.Exportar();
        EstadoEsError = !ok;
        Estado = ok ? $"{msg} Cambia los precios en Excel y vuelve con «Importar precios»." : msg;
    }

    /// <summary>Importa el Excel de precios: valida, muestra el detalle y aplica al
    /// confirmar.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task ImportarPrecios()
    {
        string? path = await PrivoRix.Services.Plataforma.ElegirArchivo("Planilla de precios (Excel o CSV)", "xlsx,csv");
        if (string.IsNullOrEmpty(path)) return;
        PrivoRix.Services.PreciosExcelService.Borrador b;
        try { b = PrivoRix.Services.PreciosExcelService.Leer(path); }
        catch (Exception ex) { EstadoEsError = true; Estado = "No se pudo leer la planilla: " + ex.Message; return; }

        _borradorPrecios = b;
        var columnas = new List<string>();
        if (b.TieneDetallista) columnas.Add("Detallista");
        columnas.AddRange(b.ColumnasListas);

        // With no changes, a warning is shown as the summary only when no row had a code;
        // otherwise the file simply matches current prices.
        ResumenPrecios = b.Cambios.Count == 0
            ? (b.Avisos.Count > 0 && b.Filas == 0
                ? b.Avisos[0]
                : "La planilla no trae precios distintos a los actuales: no hay nada que cambiar.")
            : $"Se cambiarán {b.PreciosQueCambian:N0} precio(s) en {b.Cambios.Count:N0} producto(s).";

        var lineas = new List<string>();
        if (columnas.Count > 0) lineas.Add("Columnas leídas: " + string.Join(", ", columnas) + ".");
        lineas.Add($"Filas con código: {b.Filas:N0}.");
        if (b.CodigosNoEncontrados.Count > 0)
            lineas.Add($"{b.CodigosNoEncontrados.Count:N0} código(s) no existen en Gescom y se omiten: "
                      + string.Join(", ", b.CodigosNoEncontrados.Take(12)) + (b.CodigosNoEncontrados.Count > 12 ? "…" : "") + ".");
        lineas.AddRange(b.Avisos.Take(8));
        foreach (var c in b.Cambios.Take(6))
        {
            var partes = new List<string>();
            if (c.DetallistaNuevo is double dn) partes.Add("Detallista " + Plata(c.DetallistaAntes) + " → " + Plata(dn));
            foreach (var (lid, (antes, despues)) in c.Listas)
                partes.Add($"{PreciosListas.FirstOrDefault(x => x.ListaId == lid)?.Nombre ?? NombreLista(lid)} {Plata(antes)} → {(despues.HasValue ? Plata(despues) : "sin precio")}");
            lineas.Add($"• {c.Codigo} {c.Nombre}: {string.Join(" · ", partes)}");
        }
        if (b.Cambios.Count > 6) lineas.Add($"…y {b.Cambios.Count - 6:N0} producto(s) más.");
        DetallePrecios = string.Join("\n", lineas);
        PuedeAplicarPrecios = b.Cambios.Count > 0;
        ModalPreciosAbierto = true;
    }

    /// <summary>
    /// Amounts use Chilean grouping, so 1234.5 shows as "$1.234,5".
    /// </summary>
    private static string Plata(double? v) => v is double d
        ? "$" + d.ToString("#,##0.##", CultureInfo.GetCultureInfo("es-CL")) : "sin precio";

    private static string NombreLista(long id)
    {
        try { return PrivoRix.Services.ListasPrecioService.Listas(false).FirstOrDefault(l => l.Id == id)?.Nombre ?? "Lista"; }
        catch { return "Lista"; }
    }

    [RelayCommand]
    private void AplicarPrecios()
    {
        if (_borradorPrecios == null) return;
        var err = PrivoRix.Services.PreciosExcelService.Aplicar(_borradorPrecios);
        // On failure the dialog stays open with the draft kept, so the user can retry or cancel.
        if (err != null) { ResumenPrecios = "No se pudo aplicar: " + err; return; }
        // The count is taken before the draft is discarded.
        int cuantos = _borradorPrecios.Cambios.Count;
        ModalPreciosAbierto = false;
        _borradorPrecios = null;
        Cargar();
        EstadoEsError = false;
        Estado = $"Precios actualizados en {cuantos:N0} producto(s).";
    }

    [RelayCommand]
    private void CerrarPrecios()
    {
        ModalPreciosAbierto = false;
        _borradorPrecios = null;
    }

    /// <summary>Apunta cada tramo a la celda elegida en "Lista"; un tramo que no tenga
    /// esa celda cae a su primera celda.</summary>
    private void ElegirCeldas()
    {
        // A negative index (no selection) is treated as 0. A tier with fewer cells falls back to
        // its first cell, or to null if it has none.
        int idx = Math.Max(0, ListaTramoIdx);
        foreach (var f in Tramos)
            f.CeldaSel = idx < f.Celdas.Count ? f.Celdas[idx] : f.Celdas.FirstOrDefault();
    }

    public bool HayVariasListasTramo => ListasTramo.Count > 1;
}
