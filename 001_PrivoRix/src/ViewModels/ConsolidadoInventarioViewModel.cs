/*
 * Backs an inventory screen with two tabs: a per-branch stock consolidation and a kardex of stock
 * movements. Filters held in observable properties feed parameterized SQL queries through Db, and
 * the results are copied into observable collections that the view binds to. Editing a row writes
 * name, price and stock in one transaction, then updates only that row and the footer total. The
 * movements dialog and the kardex tab page through results PorPagina rows at a time, each with its
 * own offset. Refrescar re-runs the search only after a first real search, and PuedeRefrescarSolo
 * holds it off while an edit or the movements dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Consolidado de inventario: pestaña plana de todos los productos con stock por
/// sucursal. Tiene filtros (Sucursal, Código o nombre de producto, Categoría,
/// Subcategoría, solo alertas) y edición inline de nombre/precio/stock con permiso
/// <c>inv_cambiar_stock</c>. El botón de movimientos por producto abre un
/// maestro-detail modal con paginación propia. La pestaña Kardex muestra los
/// movimientos de todos los productos, usuarios y sucursales. El consolidado y los
/// movimientos se pueden exportar.
/// </summary>
public partial class ConsolidadoInventarioViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Tables this view model reads or writes, exposed as a fixed read-only array.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        { "inventarios", "inventario_movimientos", "productos", "traslados_detalle", "movimientos_inventario" };

    /// <summary>
    /// Rows of the consolidation grid; Buscar replaces its whole content, while GuardarFila changes
    /// individual rows in place.
    /// </summary>
    public ObservableCollection<ConsolidadoRow> Filas { get; } = new();

    /// <summary>
    /// Free text matched with LIKE against both product code and product name; it is trimmed before
    /// use, and empty means no text filter.
    /// </summary>
    [ObservableProperty] private string _codigo = "";
    /// <summary>
    /// ValorInventario and TotalPie always carry the same total from RecalcularTotal, only labeled
    /// differently.
    /// </summary>
    [ObservableProperty] private string _valorInventario = "Valor inventario: 0";
    [ObservableProperty] private string _totalPie = "0";
    [ObservableProperty] private string _mensajeTabla = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private string _estadoEdicion = "";

    /// <summary>
    /// Page size shared by the movements dialog and the kardex tab; it is also the row count that
    /// decides whether a next page may exist.
    /// </summary>
    private const int PorPagina = 100;

    /// <summary>
    /// Navigation callback from the constructor; when it is null, NuevoProducto does nothing.
    /// </summary>
    private readonly Action<string>? _irA;

    /// <summary>
    /// Selected tab index; Enfocar forces it to 0 so the consolidation grid is shown.
    /// </summary>
    [ObservableProperty] private int _pestania;
    /// <summary>
    /// An Id of 0 in these combos means no filter, because the query tests $suc = 0, $cat = 0 and
    /// $sub = 0.
    /// </summary>
    [ObservableProperty] private ComboItem _sucursalSel;
    [ObservableProperty] private ComboItem _categoriaSel;
    [ObservableProperty] private ComboItem _subcategoriaSel;
    [ObservableProperty] private bool _soloAlerta;

    [ObservableProperty] private bool _mensajeEsError;
    [ObservableProperty] private bool _estadoEsError;
    // Recién después de la primera búsqueda se refresca en vivo o al cambiar SoloAlerta.
    private bool _yaBuscado;

    // Edición inline.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModalEdicionAbierto))] private ConsolidadoRow? _filaEdicion;
    [ObservableProperty] private bool _estadoEdicionEsError;

    /// <summary>
    /// Row chosen by Enfocar for the view to bring into focus; it is set only there.
    /// </summary>
    [ObservableProperty] private ConsolidadoRow? _filaEnfocada;

    // Movimientos (maestro-detail modal).
    public ObservableCollection<MovProductoRow> Movimientos { get; } = new();
    [ObservableProperty] private string _encabezadoMov = "";
    [ObservableProperty] private bool _modalMovAbierto;
    // Siempre arranca con este rango (mes en curso hasta hoy): al abrir el modal se
    // reinicia, ignorando lo que se había filtrado la última vez.
    [ObservableProperty] private DateTime? _movDesde = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _movHasta = DateTime.Today;
    [ObservableProperty] private bool _puedeMovAnterior;
    [ObservableProperty] private bool _puedeMovSiguiente;
    [ObservableProperty] private string _estadoMov = "";
    // Sigue ligado al modal que abrió, no al datagrid de atrás: interactuar con el
    // grid de atrás estando un modal abierto no lo toca.
    private ConsolidadoRow? _filaMov;
    /// <summary>
    /// OFFSET of the movements page on screen; it is reset to 0 each time the dialog opens.
    /// </summary>
    private int _offsetMov;

    // Kardex.
    public List<string> TiposKdx { get; } = new() { "(Todos)", "Entrada", "Salida" };
    public ObservableCollection<KardexDetalleRow> Kardex { get; } = new();
    /// <summary>
    /// The kardex range starts at today only, and LimpiarKardex resets it there; InvComun.Rango
    /// turns these values into the $d and $h bounds.
    /// </summary>
    [ObservableProperty] private DateTime? _kdxDesde = DateTime.Today;
    [ObservableProperty] private DateTime? _kdxHasta = DateTime.Today;
    [ObservableProperty] private ComboItem _usuarioKdxSel;
    [ObservableProperty] private string _tipoKdxSel = "(Todos)";
    [ObservableProperty] private ComboItem _sucursalKdxSel;
    [ObservableProperty] private string _productoKdx = "";
    [ObservableProperty] private bool _puedeKdxAnterior;
    [ObservableProperty] private bool _puedeKdxSiguiente;
    [ObservableProperty] private string _mensajeKdx = "";
    /// <summary>
    /// OFFSET of the kardex page; BuscarKardex resets it to 0, and KdxAnterior and KdxSiguiente
    /// move it by PorPagina.
    /// </summary>
    private int _offsetKdx;

    public ConsolidadoInventarioViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // Combo lists are loaded once here and are not reloaded while this view model lives.
        Sucursales = InvComun.Sucursales("(Seleccione)");
        Categorias = InvComun.Tabla(
            "SELECT id, nombre FROM categorias WHERE activo = 1 ORDER BY nombre", "(Seleccione)");
        Subcategorias = InvComun.Tabla(
            "SELECT id, nombre FROM subcategorias WHERE activo = 1 ORDER BY nombre", "(Seleccione)");
        // "(Todas)" sí es la default de kardex (distinto de esta pestaña).
        SucursalesKdx = InvComun.Sucursales("(Todas)");
        UsuariosKdx = InvComun.Usuarios("(Todos)");
        // Preselects the session's branch when it is in the list, otherwise the first entry. The
        // initial search runs only when that Id is nonzero, because with every other filter empty
        // Buscar would just show its prompt.
        SucursalSel = Sucursales.FirstOrDefault(s => s.Id == Session.SucursalId) ?? Sucursales[0];
        CategoriaSel = Categorias[0];
        SubcategoriaSel = Subcategorias[0];
        SucursalKdxSel = SucursalesKdx[0];
        UsuarioKdxSel = UsuariosKdx[0];
        if (SucursalSel.Id != 0) Buscar();
    }

    /// <summary>
    /// Automatic refresh is held off while a row is being edited, because Buscar rebuilds Filas and
    /// clears FilaEdicion, and also while the movements dialog is open.
    /// </summary>
    public bool PuedeRefrescarSolo => !HayEdicion && !ModalMovAbierto;

    public void Refrescar()
    {
        // Silent mode keeps the current Estado message; nothing runs until the user has searched
        // once.
        if (_yaBuscado) Buscar(true);
    }

    public List<ComboItem> Sucursales { get; }
    public List<ComboItem> Categorias { get; }
    public List<ComboItem> Subcategorias { get; }

    public bool PuedeEditar => Session.HasPerm("inv_cambiar_stock");
    public bool PuedeVerMovimientos => Session.HasPerm("inv_movimientos");
    /// <summary>
    /// Computed by scanning Filas, so it raises no change notification by itself; each method that
    /// toggles Editando or replaces Filas raises it explicitly.
    /// </summary>
    public bool HayEdicion => Filas.Any(f => f.Editando);

    /// <summary>
    /// Re-runs the search when the alert-only checkbox changes, but only after a search has been
    /// done, so toggling it on an empty screen does not bring up the prompt.
    /// </summary>
    partial void OnSoloAlertaChanged(bool value)
    {
        if (_yaBuscado) Buscar();
    }

    [RelayCommand]
    private void Buscar() => Buscar(false);

    /// <summary>
    /// Reads the four filters and queries every active product that tracks inventory, joined with
    /// its stock row per branch, then applies SoloAlerta in memory. The silencioso flag only
    /// decides whether Estado is cleared first.
    /// </summary>
    private void Buscar(bool silencioso)
    {
        long suc = SucursalSel?.Id ?? 0;
        long cat = CategoriaSel?.Id ?? 0;
        long sub = SubcategoriaSel?.Id ?? 0;
        string q = Codigo.Trim();
        if (!silencioso) Estado = "";
        // With every filter empty, the grid is emptied and a prompt shown instead of querying;
        // _yaBuscado is not set in this case.
        if (suc == 0 && cat == 0 && sub == 0 && q.Length == 0)
        {
            Filas.Clear();
            ValorInventario = "Valor inventario: 0";
            TotalPie = "0";
            MensajeEsError = false;
            MensajeTabla = "Seleccione algún filtro (sucursal, código o nombre de producto, categoría, o subcategoría).";
            return;
        }
        _yaBuscado = true;

        var lista = new List<ConsolidadoRow>();
        using (var cn = Db.Open())
        {
            // Each optional filter has the form ($x = 0 OR column = $x), so a 0 or empty parameter
            // disables it. Missing names become '-', missing stock and sale price become 0, and
            // costo_promedio falls back to costo and then to 0.
            foreach (var r in Db.Query(cn, @"
                SELECT i.sucursal_id, s.nombre AS sucursal, IFNULL(c.nombre,'-') AS categoria,
                       IFNULL(sc.nombre,'-') AS subcategoria, p.codigo, p.nombre AS producto, p.id AS producto_id,
                       IFNULL(i.stock,0) AS stock, IFNULL(u.nombre,'-') AS unidad,
                       IFNULL(p.costo_promedio, IFNULL(p.costo,0)) AS costo_promedio,
                       IFNULL(p.precio_venta,0) AS precio_venta, p.stock_minimo
                  FROM productos p
                  JOIN inventarios i ON i.producto_id = p.id
                  JOIN sucursales s ON s.id = i.sucursal_id
                  LEFT JOIN categorias c ON c.id = p.categoria_id
                  LEFT JOIN subcategorias sc ON sc.id = p.subcategoria_id
                  LEFT JOIN unidades u ON u.id = p.unidad_id
                 WHERE p.activo = 1 AND p.manejainventario = 1
                   AND ($suc = 0 OR i.sucursal_id = $suc)
                   AND ($q = '' OR p.codigo LIKE '%' || $q || '%' OR p.nombre LIKE '%' || $q || '%')
                   AND ($cat = 0 OR p.categoria_id = $cat)
                   AND ($sub = 0 OR p.subcategoria_id = $sub)
                 ORDER BY s.nombre, c.nombre, sc.nombre, p.nombre",
                ("$suc", suc), ("$q", q), ("$cat", cat), ("$sub", sub)))
            {
                var fila = new ConsolidadoRow
                {
                    ProductoId = Convert.ToInt64(r["producto_id"]),
                    SucursalId = Convert.ToInt64(r["sucursal_id"]),
                    Sucursal = (string)r["sucursal"],
                    Categoria = (string)r["categoria"],
                    Subcategoria = (string)r["subcategoria"],
                    Codigo = (string)r["codigo"],
                    Unidad = (string)r["unidad"],
                    CostoPromedio = Convert.ToDouble(r["costo_promedio"]),
                    StockMinimo = Convert.ToDouble(r["stock_minimo"]),
                    Stock = Convert.ToDouble(r["stock"]),
                    Producto = (string)r["producto"],
                    PrecioVenta = Convert.ToDouble(r["precio_venta"]),
                };
                // With SoloAlerta on, only rows whose Alerta is not "OK" are kept; Alerta is read
                // from ConsolidadoRow after it is filled, not from the query.
                if (!SoloAlerta || fila.Alerta != "OK") lista.Add(fila);
            }
        }

        // Clearing FilaEdicion first closes the edit dialog, since the rows it could point at are
        // about to be replaced by new objects.
        FilaEdicion = null;
        Filas.Clear();
        foreach (var f in lista) Filas.Add(f);
        MensajeEsError = false;
        MensajeTabla = Filas.Count == 0 ? "No se encontraron resultados." : "";
        RecalcularTotal();
        OnPropertyChanged(nameof(HayEdicion));
    }

    private void RecalcularTotal()
    {
        // Only positive subtotals count: subtotals of 1500, -200 and 300 give a total of 1800.
        // Both footer strings get the same N0-formatted number.
        double total = Filas.Where(f => f.Subtotal > 0).Sum(f => f.Subtotal);
        TotalPie = "$ " + InvComun.N0(total);
        ValorInventario = "Valor inventario: $ " + InvComun.N0(total);
    }

    [RelayCommand]
    private void NuevoProducto() => _irA?.Invoke("Productos");

    public bool ModalEdicionAbierto => FilaEdicion is not null;

    /// <summary>
    /// Works as a toggle for the pencil button: on a row already being edited it saves. Otherwise
    /// it checks permission, cancels any other row's edit so at most one row edits at a time, and
    /// fills the edit fields from the current values.
    /// </summary>
    public void LapizFila(ConsolidadoRow fila)
    {
        if (fila.Editando)
        {
            GuardarFila(fila);
            return;
        }
        if (!PuedeEditar)
        {
            Aviso("No tiene permiso para realizar esta acción.", true);
            return;
        }
        if (FilaEdicion is not null && FilaEdicion != fila) CancelarEdicion();
        fila.ProductoEdit = fila.Producto;
        // Stock is filled in with two decimals (12.5 shows as 12.50) and price with up to two
        // (1990 stays 1990, 12.5 stays 12.5), using InvComun.Cl for the separator.
        fila.StockEdit = fila.Stock.ToString("0.00", InvComun.Cl);
        fila.PrecioEdit = fila.PrecioVenta.ToString("0.##", InvComun.Cl);
        fila.Editando = true;
        EstadoEdicion = "";
        FilaEdicion = fila;
        OnPropertyChanged(nameof(HayEdicion));
    }

    [RelayCommand]
    private void GuardarEdicion()
    {
        if (FilaEdicion is not null) GuardarFila(FilaEdicion);
    }

    [RelayCommand]
    private void CancelarEdicion()
    {
        if (FilaEdicion is null) return;
        FilaEdicion.Editando = false;
        FilaEdicion = null;
        EstadoEdicion = "";
        OnPropertyChanged(nameof(HayEdicion));
    }

    /// <summary>
    /// Validates in a fixed order and reports only the first failure: empty name, price not a
    /// number or not above 0, stock not a number or negative, then the InvComun quantity and price
    /// caps.
    /// </summary>
    private void GuardarFila(ConsolidadoRow fila)
    {
        string nombre = fila.ProductoEdit.Trim();
        if (nombre.Length == 0)
        {
            Aviso("El nombre no puede estar vacío.", true);
            return;
        }
        if (!InvComun.LeerNumero(fila.PrecioEdit, out double precio) || precio <= 0)
        {
            Aviso("El precio debe ser mayor a 0.", true);
            return;
        }
        if (!InvComun.LeerNumero(fila.StockEdit, out double stock) || stock < 0)
        {
            Aviso("El stock no puede ser negativo.", true);
            return;
        }
        string? topeCant = InvComun.TopeCantidad(stock);
        if (topeCant != null)
        {
            Aviso(topeCant, true);
            return;
        }
        string? topePrecio = InvComun.TopePrecio(precio);
        if (topePrecio != null)
        {
            Aviso(topePrecio, true);
            return;
        }
        // Rounding happens after the cap check and before saving, so 3.456 is stored and shown as
        // 3.46.
        stock = Math.Round(stock, 2);

        try
        {
            using var cn = Db.Open();
            // The product update and the new stock balance share one transaction. If either
            // throws, the transaction is disposed without Commit and nothing is kept, and the grid
            // row keeps its old values.
            using var tx = cn.BeginTransaction();
            Db.Execute(cn,
                "UPDATE productos SET nombre = $n, precio_venta = $pv, updated_at = datetime('now','localtime') WHERE id = $id",
                ("$n", nombre), ("$pv", precio), ("$id", fila.ProductoId));
            // Name and price live on productos, so they change for the product in every branch,
            // but only this row of Filas is updated; other branch rows of the same product show
            // the old values until the next search.
            InvComun.NuevoSaldo(cn, fila.ProductoId, fila.SucursalId, stock, "");
            tx.Commit();
        }
        catch (Exception ex)
        {
            Aviso("Error: " + ex.Message, true);
            return;
        }

        // The row is changed in memory only after Commit succeeds, so the grid shows saved values.
        fila.Producto = nombre;
        fila.PrecioVenta = precio;
        fila.Stock = stock;
        fila.Editando = false;
        // FilaEdicion is cleared before the final Aviso, so the success message goes to Estado on
        // the main screen rather than to the closed dialog.
        if (FilaEdicion == fila)
        {
            FilaEdicion = null;
            EstadoEdicion = "";
        }
        RecalcularTotal();
        OnPropertyChanged(nameof(HayEdicion));
        Aviso("Guardado: " + nombre + ".", false);
    }

    [RelayCommand]
    private void ExportarConsolidado()
    {
        // Exports exactly what Filas holds, so the current filters and SoloAlerta apply. Subtotal
        // is rounded to whole units while other numbers go out as stored, and the last array gives
        // one column width per header.
        var (ok, msg) = InvComun.Exportar("consolidado_inventario", "Consolidado",
            new[] { "Sucursal", "Categoría", "Subcategoría", "Código", "Producto", "Stock", "Unidad", "Costo Prom.", "Subtotal", "Precio Venta" },
            Filas.Select(f => (IReadOnlyList<object>)new object[]
            {
                f.Sucursal, f.Categoria, f.Subcategoria, f.Codigo, f.Producto, f.Stock, f.Unidad,
                f.CostoPromedio, Math.Round(f.Subtotal), f.PrecioVenta
            }),
            new double[] { 16, 16, 18, 14, 30, 12, 10, 14, 14, 14 });
        Aviso(msg, !ok);
    }

    /// <summary>
    /// Shows the consolidation tab and searches with codigo as the text filter, keeping the other
    /// filter choices. Because the search matches by LIKE, an exact case-insensitive code match is
    /// then picked from the results, preferring the session's branch, and editing opens on it when
    /// permitted.
    /// </summary>
    public void Enfocar(string codigo)
    {
        Pestania = 0;
        Codigo = codigo;
        Buscar();
        var fila = Filas.FirstOrDefault(f => string.Equals(f.Codigo, codigo, StringComparison.OrdinalIgnoreCase)
                                             && f.SucursalId == Session.SucursalId)
                   ?? Filas.FirstOrDefault(f => string.Equals(f.Codigo, codigo, StringComparison.OrdinalIgnoreCase));
        if (fila is null) return;
        FilaEnfocada = fila;
        if (PuedeEditar && !fila.Editando) LapizFila(fila);
    }

    /// <summary>
    /// Sends a message to the edit dialog while one is open, otherwise to the main status line,
    /// together with its error flag.
    /// </summary>
    private void Aviso(string texto, bool error)
    {
        if (FilaEdicion is not null)
        {
            EstadoEdicion = texto;
            EstadoEdicionEsError = error;
            return;
        }
        Estado = texto;
        EstadoEsError = error;
    }

    /// <summary>
    /// Binds the dialog to the clicked row and restarts paging and the date range each time it
    /// opens. The list on screen pages through all of that product's movements in this branch;
    /// MovDesde and MovHasta are used only by ExportarMovimientos.
    /// </summary>
    public void VerMovimientos(ConsolidadoRow fila)
    {
        if (!PuedeVerMovimientos)
        {
            Aviso("No tiene permiso para ver esta información.", true);
            return;
        }
        _filaMov = fila;
        _offsetMov = 0;
        EncabezadoMov = $"Sucursal: {fila.Sucursal} | Código: {fila.Codigo} | Producto: {fila.Producto}";
        MovDesde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        MovHasta = DateTime.Today;
        EstadoMov = "";
        CargarMovimientos();
        // The dialog is opened after loading, so it appears already filled.
        ModalMovAbierto = true;
    }

    private void CargarMovimientos()
    {
        if (_filaMov is null) return;
        Movimientos.Clear();
        using var cn = Db.Open();
        // Newest first, with im.id breaking ties between equal dates. Rows whose tipo starts with
        // 'Nuevo Saldo' get a NULL price, so the Costo column shows '-'. The obras join matches
        // only when the document type is 'OBRA'.
        var filas = Db.Query(cn, @"
            SELECT im.fecha, im.tipo, IFNULL(im.entrada,0) AS entrada, IFNULL(im.salida,0) AS salida,
                   CASE WHEN im.tipo LIKE 'Nuevo Saldo%' THEN NULL ELSE im.precio_unit END AS precio,
                   im.doc_ref_tipo, im.doc_ref_id, IFNULL(u.usuario,'-') AS usuario, ob.codigo AS obra_codigo, ob.nombre AS obra_nombre
              FROM inventario_movimientos im
              LEFT JOIN usuarios u ON u.id = im.usuario_id
              LEFT JOIN obras ob ON im.doc_ref_tipo = 'OBRA' AND ob.id = im.doc_ref_id
             WHERE im.producto_id = $p AND im.sucursal_id = $s
             ORDER BY im.fecha DESC, im.id DESC
             LIMIT $lim OFFSET $off",
            ("$p", _filaMov.ProductoId), ("$s", _filaMov.SucursalId), ("$lim", PorPagina), ("$off", _offsetMov));
        foreach (var d in filas)
        {
            Movimientos.Add(new MovProductoRow
            {
                Fecha = Convert.ToString(d["fecha"]) ?? "",
                Operacion = InvComun.OperacionConObra(Convert.ToString(d["tipo"]) ?? "", d["obra_codigo"] as string, d["obra_nombre"] as string),
                Entrada = InvComun.NumOGuion(Convert.ToDouble(d["entrada"])),
                Salida = InvComun.NumOGuion(Convert.ToDouble(d["salida"])),
                Costo = d["precio"] == null ? "-" : InvComun.N2(Convert.ToDouble(d["precio"])),
                TipoDoc = Convert.ToString(d["doc_ref_tipo"]) ?? "",
                NumDoc = d["doc_ref_id"] == null ? "-" : Convert.ToString(d["doc_ref_id"]),
                Usuario = (string)d["usuario"],
            });
        }
        PuedeMovAnterior = _offsetMov > 0;
        // A full page means more rows may follow. With PorPagina at 100, a last page of exactly
        // 100 rows still enables Siguiente, and the next page then loads empty.
        PuedeMovSiguiente = filas.Count >= PorPagina;
    }

    [RelayCommand]
    private void MovAnterior()
    {
        // Clamped at 0: from offset 100 it goes back to 0, and from 0 it stays at 0.
        _offsetMov = Math.Max(0, _offsetMov - PorPagina);
        CargarMovimientos();
    }

    [RelayCommand]
    private void MovSiguiente()
    {
        // There is no upper bound here; the PuedeMovSiguiente state set by CargarMovimientos
        // controls when this is offered.
        _offsetMov += PorPagina;
        CargarMovimientos();
    }

    [RelayCommand]
    private void CerrarMovimientos() => ModalMovAbierto = false;

    [RelayCommand]
    private void ExportarMovimientos()
    {
        if (_filaMov is null) return;
        // Unlike the list on screen, the export filters by the dialog's date range and sorts
        // oldest first, with no paging.
        var (desde, hasta) = InvComun.Rango(MovDesde, MovHasta);
        using var cn = Db.Open();
        var filas = Db.Query(cn, @"
            SELECT im.fecha, im.tipo, s.nombre AS sucursal, p.codigo, p.nombre, im.entrada, im.salida,
                   CASE WHEN im.tipo LIKE 'Nuevo Saldo%' THEN NULL ELSE im.precio_unit END AS precio,
                   im.doc_ref_tipo, im.doc_ref_id, IFNULL(u.usuario,'-') AS usuario, ob.codigo AS obra_codigo, ob.nombre AS obra_nombre
              FROM inventario_movimientos im
              JOIN sucursales s ON s.id = im.sucursal_id
              JOIN productos p ON p.id = im.producto_id
              LEFT JOIN usuarios u ON u.id = im.usuario_id
              LEFT JOIN obras ob ON im.doc_ref_tipo = 'OBRA' AND ob.id = im.doc_ref_id
             WHERE im.producto_id = $p AND im.sucursal_id = $s AND im.fecha >= $d AND im.fecha <= $h
             ORDER BY im.fecha, im.id",
            ("$p", _filaMov.ProductoId), ("$s", _filaMov.SucursalId), ("$d", desde), ("$h", hasta))
            .Select(r => (IReadOnlyList<object>)new object[]
            {
                InvComun.Fecha(r["fecha"]), r["tipo"], r["sucursal"], r["codigo"], r["nombre"],
                Convert.ToDouble(r["entrada"]), Convert.ToDouble(r["salida"]),
                r["precio"] == null ? null : Convert.ToDouble(r["precio"]),
                r["doc_ref_tipo"],
                r["doc_ref_id"] == null ? "-" : Convert.ToString(r["doc_ref_id"]),
                r["usuario"]
            });
        // Only the message from InvComun.Exportar is kept and shown in the dialog's EstadoMov; the
        // success flag is not used.
        EstadoMov = InvComun.Exportar(
            "movimientos_" + Slug(_filaMov.Codigo) + "_" + Slug(_filaMov.Producto),
            $"Mov {MovDesde:dd-MM-yyyy} a {MovHasta:dd-MM-yyyy}",
            new[] { "Fecha", "Operación", "Sucursal", "Código", "Producto", "Entrada", "Salida", "Costo", "Tipo Doc.", "N° Doc.", "Usuario" },
            filas,
            new double[] { 12, 24, 18, 16, 36, 12, 12, 14, 18, 14, 18 }).Item2;
    }

    // Parte de nombre de archivo: letras y dígitos; lo demás, guion bajo.
    private static string Slug(string texto) =>
        System.Text.RegularExpressions.Regex.Replace(texto.Trim().ToLowerInvariant(), @"[^\p{L}\p{N}]+", "_").Trim('_');

    public List<ComboItem> SucursalesKdx { get; }
    public List<ComboItem> UsuariosKdx { get; }

    [RelayCommand]
    private void BuscarKardex()
    {
        // A new search always starts at the first page.
        _offsetKdx = 0;
        CargarKardex();
    }

    private void CargarKardex()
    {
        // The grid is cleared before the permission check, so a denied user sees an empty list
        // with the error text.
        Kardex.Clear();
        if (!PuedeVerMovimientos)
        {
            MensajeKdx = "Error: 403 – acceso denegado";
            return;
        }
        var (desde, hasta) = InvComun.Rango(KdxDesde, KdxHasta);
        // Maps the label to the query's tipo: 'Entrada' keeps rows with im.entrada > 0, 'Salida'
        // keeps rows with im.salida > 0, and anything else becomes '' and keeps all rows.
        string tipo = TipoKdxSel switch
        {
            "Entrada" => "entrada",
            "Salida" => "salida",
            _ => "",
        };
        using var cn = Db.Open();
        // Every filter except the date range can be disabled by passing 0 or an empty string; the
        // product text is matched by LIKE against code and name, as in the consolidation search.
        var filas = Db.Query(cn, @"
            SELECT im.fecha, im.tipo, s.nombre AS sucursal, p.codigo, p.nombre AS producto,
                   IFNULL(im.entrada,0) AS entrada, IFNULL(im.salida,0) AS salida,
                   im.doc_ref_tipo, im.doc_ref_id, IFNULL(u.usuario,'-') AS usuario, ob.codigo AS obra_codigo, ob.nombre AS obra_nombre
              FROM inventario_movimientos im
              JOIN sucursales s ON s.id = im.sucursal_id
              JOIN productos p ON p.id = im.producto_id
              LEFT JOIN usuarios u ON u.id = im.usuario_id
              LEFT JOIN obras ob ON im.doc_ref_tipo = 'OBRA' AND ob.id = im.doc_ref_id
             WHERE im.fecha >= $d AND im.fecha <= $h
               AND ($u = 0 OR im.usuario_id = $u)
               AND ($t = '' OR ($t = 'entrada' AND im.entrada > 0) OR ($t = 'salida' AND im.salida > 0))
               AND ($s = 0 OR im.sucursal_id = $s)
               AND ($q = '' OR p.codigo LIKE '%' || $q || '%' OR p.nombre LIKE '%' || $q || '%')
             ORDER BY im.fecha DESC, im.id DESC
             LIMIT $lim OFFSET $off",
            ("$d", desde), ("$h", hasta), ("$u", UsuarioKdxSel?.Id ?? 0L), ("$t", tipo),
            ("$s", SucursalKdxSel?.Id ?? 0L), ("$q", ProductoKdx.Trim()),
            ("$lim", PorPagina), ("$off", _offsetKdx));
        foreach (var r in filas)
        {
            // If the stored date does not parse with the invariant culture, fecha stays at
            // default(DateTime), and that value becomes FechaOrden.
            DateTime.TryParse(Convert.ToString(r["fecha"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha);
            Kardex.Add(new KardexDetalleRow
            {
                FechaOrden = fecha,
                FechaHora = InvComun.FechaHora(r["fecha"]),
                Operacion = InvComun.OperacionConObra(Convert.ToString(r["tipo"]) ?? "", r["obra_codigo"] as string, r["obra_nombre"] as string),
                Sucursal = (string)r["sucursal"],
                Codigo = (string)r["codigo"],
                Producto = (string)r["producto"],
                EntradaNum = Convert.ToDouble(r["entrada"]),
                SalidaNum = Convert.ToDouble(r["salida"]),
                TipoDoc = Convert.ToString(r["doc_ref_tipo"]) ?? "",
                NumDoc = r["doc_ref_id"] == null ? "-" : Convert.ToString(r["doc_ref_id"]),
                Usuario = (string)r["usuario"],
            });
        }
        MensajeKdx = filas.Count == 0 ? "Sin resultados" : "";
        PuedeKdxAnterior = _offsetKdx > 0;
        // Same rule as the movements dialog: a page of exactly PorPagina rows enables Siguiente.
        PuedeKdxSiguiente = filas.Count >= PorPagina;
    }

    [RelayCommand]
    private void KdxAnterior()
    {
        _offsetKdx = Math.Max(0, _offsetKdx - PorPagina);
        CargarKardex();
    }

    [RelayCommand]
    private void KdxSiguiente()
    {
        _offsetKdx += PorPagina;
        CargarKardex();
    }

    [RelayCommand]
    private void LimpiarKardex()
    {
        // Resets every kardex filter to its initial value and empties the grid without querying;
        // the paging buttons stay off until the next search.
        KdxDesde = DateTime.Today;
        KdxHasta = DateTime.Today;
        UsuarioKdxSel = UsuariosKdx[0];
        TipoKdxSel = "(Todos)";
        SucursalKdxSel = SucursalesKdx[0];
        ProductoKdx = "";
        Kardex.Clear();
        MensajeKdx = "";
        _offsetKdx = 0;
        PuedeKdxAnterior = false;
        PuedeKdxSiguiente = false;
    }
}
