using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class ProductosViewModel : ViewModelBase
{
    [RelayCommand]
    private void Cargar()
    {
        using var cn = Db.Open();

        // El buscador acepta texto o el código PLU numérico (PLU balanza).
        string f = Buscar.Trim();
        // The text condition brings its own parameters, which are appended to the fixed ones
        // further down. Both lists must be passed together to the same query.
        var (cond, par) = BusquedaTexto.Condicion(f, ["p.codigo", "p.nombre"]);
        long subId = NodoSel?.SubcategoriaId ?? 0;
        // Seleccionar una CATEGORÍA en el árbol lista TODOS los productos
        // que cuelgan de ella (directos o de sus subcategorías).
        long catId = NodoSel is { EsCategoria: true } ? NodoSel.CategoriaId : 0;
        string sql = $@"
            SELECT p.*, IFNULL(c.nombre,'') categoria, IFNULL(sc.nombre,'') subcategoria, IFNULL(u.nombre,'') unidad,
                   c.venta_online cat_vo, c.modo_catalogo cat_mc, sc.venta_online sub_vo, sc.modo_catalogo sub_mc,
                   IFNULL((SELECT SUM(i.stock) FROM inventarios i WHERE i.producto_id = p.id), 0) stock,
                   EXISTS(SELECT 1 FROM productos_imagenes pi WHERE pi.producto_id = p.id) has_images
              FROM productos p
              LEFT JOIN categorias c ON c.id = p.categoria_id
              LEFT JOIN subcategorias sc ON sc.id = p.subcategoria_id
              LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE ($f = '' OR ({cond})
                            OR CAST(p.plu_balanza AS TEXT) = $f)
               AND (p.activo = 1 OR $ina = 1)
               AND ($sub = 0 OR p.subcategoria_id = $sub)
               AND ($cat = 0 OR p.categoria_id = $cat)
               AND p.borrado = 0   -- los fundidos en «Productos Duplicados» ya no existen
             ORDER BY p.nombre";
        var lista = new List<Producto>();
        // Los estados de visibilidad en tienda de cada fila (un chequeo por
        // tabla, no uno por producto).
        bool generalOn = NivelesTienda.General(cn);
        // $f is the trimmed text. An empty search makes the first WHERE clause true and lists
        // everything.
        var parT = new List<(string, object?)>
        {
            ("$f", f), ("$ina", MostrarInactivos ? 1 : 0), ("$sub", subId), ("$cat", catId)
        };
        parT.AddRange(par);
        foreach (var r in Db.Query(cn, sql, parT.ToArray()))
        {
            var p = new Producto
            {
                Id = (long)r["id"],
                Codigo = (string)r["codigo"],
                PluBalanza = r["plu_balanza"] as long?,
                CategoriaId = r["categoria_id"] as long?,
                SubcategoriaId = r["subcategoria_id"] as long?,
                UnidadId = r["unidad_id"] as long?,
                Nombre = (string)r["nombre"],
                Categoria = (string)r["categoria"],
                Subcategoria = (string)r["subcategoria"],
                Unidad = (string)r["unidad"],
                Descripcion = Convert.ToString(r["descripcion"]) ?? "",
                PrecioVenta = Convert.ToDouble(r["precio_venta"]),
                PrecioOferta = Convert.ToDouble(r["precio_oferta"]),
                Costo = Convert.ToDouble(r["costo"]),
                Margen = r["margen"] is null or DBNull ? null : Convert.ToDouble(r["margen"]),
                StockMinimo = Convert.ToDouble(r["stock_minimo"]),
                StockCritico = Convert.ToDouble(r["stock_critico"] ?? 0),
                StockMaximo = Convert.ToDouble(r["stock_maximo"] ?? 0),
                Stock = Convert.ToDouble(r["stock"]),
                IvaExento = Convert.ToInt64(r["iva_exento"]) == 1,
                ManejaInventario = Convert.ToInt64(r["manejainventario"]) == 1,
                EsPack = Convert.ToInt64(r["es_pack"]) == 1,
                VentaOnline = Convert.ToInt64(r["venta_online"]) == 1,
                ModoCatalogo = Convert.ToInt64(r["modo_catalogo"]) == 1,
                EsDelivery = Convert.ToInt64(r["es_delivery"]) == 1,
                OcultoVentas = r.TryGetValue("oculto_ventas", out var ocv) && ocv != null
                    && Convert.ToInt64(ocv) == 1,
                TieneImagenes = Convert.ToInt64(r["has_images"]) == 1,
                Activo = Convert.ToInt64(r["activo"]) == 1,
            };
            // With no category (LEFT JOIN), cat_vo comes back null, and the category level is then
            // passed as absent rather than as "off".
            NivelesTienda.Nivel? cat = r["cat_vo"] != null
                ? new(p.Categoria, Convert.ToInt64(r["cat_vo"]) == 1, Convert.ToInt64(r["cat_mc"]) == 1)
                : null;
            NivelesTienda.Nivel? subc = r["sub_vo"] != null
                ? new(p.Subcategoria, Convert.ToInt64(r["sub_vo"]) == 1, Convert.ToInt64(r["sub_mc"]) == 1)
                : null;
            (p.TiendaTexto, p.TiendaTono, p.TiendaMotivo) = NivelesTienda.EstadoProducto(
                generalOn, p.VentaOnline, p.ModoCatalogo, cat, subc);
            p.AlMarcar = RevisarMarcaGlobal;
            lista.Add(p);
        }

        // Actualización en su lugar: si la consulta no cambió (mismo filtro y
        // los mismos productos/estados) se refrescan SOLO las filas que hayan
        // cambiado, conservando intactas las que están sin cambios.
        string consulta = $"{f}|{subId}|{catId}|{MostrarInactivos}";
        // The in-place refresh runs only when the filter key matches the previous load and rows
        // are already shown. Any change of text, node or inactive filter rebuilds the whole
        // collection instead.
        if (consulta == _consultaLista && Productos.Count > 0)
            ActualizarEnSuLugar(lista);
        else
        {
            Productos.Clear();
            foreach (var p in lista) Productos.Add(p);
        }
        _consultaLista = consulta;
        EstadoLista = Productos.Count == 0 ? "No se encontraron productos para ese criterio."
            : $"Mostrando {Productos.Count} resultado(s).";
        RevisarMarcaGlobal();
    }

    /// <summary>True si dos productos cargados juntos resultan con todos los
    /// datos que se usan para mostrar (precios, stock, estados): entonces la
    /// fila de la lista debe saltarse, aunque el producto venga de un objeto
    /// recién hecho por la consulta.</summary>
    private static bool MismaFila(Producto a, Producto b)
    {
        return a.Codigo == b.Codigo && a.PluBalanza == b.PluBalanza
               && a.CategoriaId == b.CategoriaId && a.SubcategoriaId == b.SubcategoriaId
               && a.UnidadId == b.UnidadId && a.Nombre == b.Nombre
               && a.Categoria == b.Categoria && a.Subcategoria == b.Subcategoria
               && a.Unidad == b.Unidad && a.Descripcion == b.Descripcion
               && a.PrecioVenta == b.PrecioVenta && a.PrecioOferta == b.PrecioOferta
               && a.Costo == b.Costo && a.Margen == b.Margen
               && a.StockMinimo == b.StockMinimo && a.StockCritico == b.StockCritico
               && a.StockMaximo == b.StockMaximo && a.Stock == b.Stock
               && a.IvaExento == b.IvaExento && a.ManejaInventario == b.ManejaInventario
               && a.EsPack == b.EsPack && a.VentaOnline == b.VentaOnline
               && a.ModoCatalogo == b.ModoCatalogo && a.EsDelivery == b.EsDelivery
               && a.OcultoVentas == b.OcultoVentas && a.TieneImagenes == b.TieneImagenes
               && a.Activo == b.Activo
               && a.TiendaTexto == b.TiendaTexto && a.TiendaTono == b.TiendaTono
               && a.TiendaMotivo == b.TiendaMotivo;
    }

    /// <summary>Pone la colección al día con <paramref name="nuevos"/> sin
    /// reemplazar las filas sin cambios: quita las que salieron, reemplaza
    /// las que cambiaron (conservando su marca) y coloca las demás en su
    /// posición.</summary>
    private void ActualizarEnSuLugar(List<Producto> nuevos)
    {
        // Stale rows are removed first, walking backwards so RemoveAt does not shift indices that
        // are still to be visited. After this, Productos holds only ids present in the new list.
        var ids = nuevos.Select(p => p.Id).ToHashSet();
        for (int j = Productos.Count - 1; j >= 0; j--)
            if (!ids.Contains(Productos[j].Id)) Productos.RemoveAt(j);

        for (int i = 0; i < nuevos.Count; i++)
        {
            Producto n = nuevos[i];
            // Same id at the same position: the row object is swapped only if some displayed field
            // differs, and the user's mark is carried over to the fresh object.
            if (i < Productos.Count && Productos[i].Id == n.Id)
            {
                // Every field compared here must also be shown in the row. A field missing from
                // this list would leave its old value on screen after a refresh.
                if (!MismaFila(Productos[i], n))
                {
                    n.Marcado = Productos[i].Marcado;
                    Productos[i] = n;
                }
            }
            else
            {
                // Otherwise the row is searched further down, taking its mark, and removed before
                // the new object goes in at i. For example, old [A,B,C] and new [C,A,B] give C
                // moved to 0, then A and B already in place.
                for (int j = i + 1; j < Productos.Count; j++)
                    if (Productos[j].Id == n.Id) { n.Marcado = Productos[j].Marcado; Productos.RemoveAt(j); break; }
                Productos.Insert(i, n);
            }
        }
    }

    /// <summary>Marca o desmarca todos los productos de la lista a la vez.</summary>
    public void MarcarTodas(bool marcar)
    {
        foreach (var p in Productos) p.Marcado = marcar;
        RevisarMarcaGlobal();
    }

    /// <summary>Recalcula (sin disparar la acción) si la casilla global debe
    /// estar marcada: todos los productos de la lista lo están.</summary>
    public void RevisarMarcaGlobal()
    {
        // The flag is held only while MarcaGlobal is assigned, and the finally clears it even if
        // that assignment throws.
        _marcandoTodas = true;
        try
        {
            int n = Productos.Count;
            MarcaGlobal = n > 0 && Productos.Count(p => p.Marcado) == n;
        }
        finally { _marcandoTodas = false; }
        // Raised even when MarcaGlobal did not change, because single marks still alter the count.
        OnPropertyChanged(nameof(Marcados)); // contadores del menú masivo
    }

    /// <summary>El mando de la subcategoría del producto en edición (según los
    /// selectores de su ficha, que son los que al final se guardan).</summary>
    private void RevisarMandoProd()
    {
        using var cn = Db.Open();
        // The category is taken from the chosen subcategory when there is one. Only without a
        // subcategory does the category selector decide. An unknown subcategory id yields 0.
        NivelesTienda.Nivel? sub = EditSubcategoria is { Id: > 0 } es
            ? NivelesTienda.Subcategoria(cn, es.Id) : null;
        long idCat = EditSubcategoria is { Id: > 0 } e
            ? Db.Scalar<long>(cn, "SELECT IFNULL((SELECT categoria_id FROM subcategorias WHERE id = $s), 0)",
                ("$s", e.Id))
            : EditCategoria?.Id ?? 0;
        ProdTienda.Mando = NivelesTienda.DeArriba(
            NivelesTienda.General(cn), NivelesTienda.Categoria(cn, idCat), sub);
    }

    /// <summary>Si el precio se calcula con un margen sobre el costo, se
    /// rellena solo (costo + margen + IVA del producto) y se explica el cálculo.</summary>
    // ---- Precio: el margen y el precio se completan uno al otro ----
    private void PrecioDesdeMargen()
    {
        // Without a positive cost, or with an unreadable margin, no price is computed and the note
        // is cleared. The typed price stays as it is.
        if (!InvComun.LeerNumero(EditCosto, out double costo) || costo <= 0) { NotaPrecio = ""; return; }
        if (!InvComun.LeerNumero(EditMargen, out double margen)) { NotaPrecio = ""; return; }
        // _calculando is raised only around the price assignment. It is not reset in a finally, so
        // an exception here would leave it set.
        _calculando = true;
        // For example, cost 1000, margin 30 and _iva 0.19 give 1000 × 1.30 × 1.19 = 1547.
        // Math.Round rounds to a whole amount, with halves going to the even number.
        EditPrecioVenta = Math.Round(costo * (1 + margen / 100.0) * (1 + _iva)).ToString(CultureInfo.InvariantCulture);
        _calculando = false;
        InvComun.LeerNumero(EditPrecioVenta, out double pv);
        NotaPrecio = $"El precio se calculó solo: costo {NumNota(costo)} + {NumNota(margen)} % de margen "
                   + $"+ IVA {NumNota(_iva * 100)} % = {NumNota(pv)}.";
    }

    /// <summary>Viceversa: el precio escrito a mano calcula su margen.</summary>
    private void MargenDesdePrecio()
    {
        // The flag stays up for the whole branch, including clearing the margin when cost or price
        // is not positive.
        _calculando = true;
        if (!InvComun.LeerNumero(EditCosto, out double costo) || costo <= 0
            || !InvComun.LeerNumero(EditPrecioVenta, out double pv) || pv <= 0)
        { EditMargen = ""; NotaPrecio = ""; }
        else
        {
            // The inverse of the price formula, with VAT removed first. For example, 1547 / 1.19 =
            // 1300 net, and 1300 / 1000 − 1 gives 30 %. It is rounded to one decimal.
            double margen = (pv / (1 + _iva) / costo - 1) * 100;
            EditMargen = (Math.Round(margen * 10) / 10).ToString("0.#", InvComun.Cl);
            NotaPrecio = $"Margen que resulta del precio: {NumNota(pv)} con IVA son {NumNota(pv / (1 + _iva))} "
                       + $"netos, un {EditMargen} % sobre el costo {NumNota(costo)}.";
        }
        _calculando = false;
    }

    private static string NumNota(double v) => v.ToString("#,##0.##", InvComun.Cl);

    private void CargarImagenes(long productoId)
    {
        Imagenes.Clear();
        ImagenActual = null;
        // Producto nuevo: se muestran las fotos que quedaron en espera.
        if (productoId == 0)
        {
            // Pending photos get negative ids −1, −2, … so they can be told apart from stored
            // rows. QuitarImagenFila turns −(i+1) back into index i.
            for (int i = 0; i < _fotosPendientes.Count; i++)
                Imagenes.Add(new ImagenRow
                {
                    Id = -(i + 1), Orden = i + 1,
                    Miniatura = Services.Imagenes.Decodificar(_fotosPendientes[i].b64, 160),
                    KbTexto = $"{_fotosPendientes[i].b64.Length * 3 / 4 / 1024} KB"
                });
            if (_fotosPendientes.Count > 0)
                ImagenActual = Services.Imagenes.Decodificar(_fotosPendientes[0].b64, 400);
            return;
        }
        using var cn = Db.Open();
        var rows = Db.Query(cn,
            "SELECT id, imagen_base64, orden FROM productos_imagenes WHERE producto_id = $p ORDER BY orden, id",
            ("$p", productoId));
        string? first = null;
        foreach (var r in rows)
        {
            string b64 = (string)r["imagen_base64"];
            first ??= b64;
            Imagenes.Add(new ImagenRow
            {
                Id = (long)r["id"],
                Orden = Convert.ToInt32(r["orden"]),
                Miniatura = Services.Imagenes.Decodificar(b64, 160),
                KbTexto = $"{b64.Length * 3 / 4 / 1024} KB"
            });
        }
        ImagenActual = first != null ? Services.Imagenes.Decodificar(first, 400) : null;
    }

    /// <summary>Agrega una sola imagen (compatibilidad; el flujo nuevo es
    /// <see cref="CargarImagenesDesdeArchivos"/>, múltiple).</summary>
    public void CargarImagenDesdeArchivo(string ruta)
        => CargarImagenesDesdeArchivos(new[] { ruta });

    /// <summary>Fotos de un producto según el plan: 4 con la tienda en línea,
    /// 1 en el resto.</summary>
    public int MaxFotos => Services.Session.MaxFotosProducto;

    /// <summary>Si el plan del usuario incluye la tienda en línea.</summary>
    public bool ConTienda => Services.Session.TiendaActiva;

    /// <summary>Nota que aparece junto a la sección de fotos, según el plan.</summary>
    public string NotaFotos => ConTienda
        ? "Hasta 4 fotos por producto. La primera es la que se ve en el catálogo y en la tienda."
        : "Con tu plan actual va 1 foto por producto. Con la tienda en línea son 4.";

    /// <summary>Comprime y agrega varias imágenes respetando el máximo por
    /// producto según el plan (4 con tienda, 1 sin ella).</summary>
    public void CargarImagenesDesdeArchivos(IReadOnlyList<string> rutas)
    {
        // The error flag is set up front so the early returns below display as errors. It is
        // recomputed at the end.
        EstadoEsError = true;
        if (rutas.Count > 8) { Estado = "Máximo 8 archivos permitidos."; return; }

        // A product with no id yet cannot own rows in productos_imagenes, so its photos are kept
        // in memory.
        if (EditId == 0)
        {
            AgregarFotosPendientes(rutas);
            return;
        }

        using var cn = Db.Open();
        int ya = (int)Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM productos_imagenes WHERE producto_id = $p", ("$p", EditId));
        // Free slots never go below zero, even if a product already holds more photos than the
        // current plan allows.
        int lugares = Math.Max(0, MaxFotos - ya);
        if (lugares == 0)
        {
            Estado = ConTienda
                ? $"Este producto ya tiene sus {MaxFotos} fotos. Quita una para poner otra."
                : "Tu plan permite 1 foto por producto. Quítala para poner otra, o suma la tienda en línea para tener 4.";
            return;
        }
        int sobran = rutas.Count - lugares;
        // Files beyond the free slots are dropped before compressing, and reported afterwards as
        // "sobran".
        if (sobran > 0) rutas = rutas.Take(lugares).ToList();

        // New photos continue after the current highest orden, so existing ones keep their
        // positions.
        int orden = (int)Db.Scalar<long>(cn,
            "SELECT IFNULL(MAX(orden), 0) FROM productos_imagenes WHERE producto_id = $p", ("$p", EditId));
        int ok = 0, mal = 0;
        foreach (var ruta in rutas)
        {
            var comp = Services.Imagenes.Comprimir(ruta);
            if (comp is null) { mal++; continue; }
            Db.Execute(cn, @"INSERT INTO productos_imagenes (producto_id, imagen_base64, mime_type, orden)
                             VALUES ($p, $b, $m, $o)",
                ("$p", EditId), ("$b", comp.Value.base64), ("$m", comp.Value.mime), ("$o", ++orden));
            ok++;
        }
        CargarImagenes(EditId);
        // The list is reloaded because has_images in the product row may have changed.
        Cargar();
        // Only a complete failure is flagged as an error. Partial success shows as a normal
        // message.
        EstadoEsError = (mal > 0 && ok == 0) || (sobran > 0 && ok == 0);
        Estado = sobran > 0
            ? $"{ok} foto(s) guardada(s). Las otras {sobran} no entran: tu plan permite {MaxFotos} por producto."
            : mal > 0 ? $"{ok} foto(s) guardada(s); {mal} archivo(s) no son imágenes válidas."
            : $"{ok} foto(s) guardada(s) (comprimidas automáticamente a máx. 150 KB).";
    }

    /// <summary>Abre el selector de archivo del sistema y agrega todas las
    /// imágenes elegidas (comprimidas). Hasta 8 por vez.</summary>
    [RelayCommand]
    private async Task AgregarFotos()
    {
        var rutas = await Services.Plataforma.ElegirArchivos("Fotos del producto", ExtensionesFoto);
        if (rutas.Count > 0) CargarImagenesDesdeArchivos(rutas);
    }

    /// <summary>Con el producto todavía sin guardar, las imágenes se guardan
    /// después junto con el producto (el id no existe aún).</summary>
    private void AgregarFotosPendientes(IReadOnlyList<string> rutas)
    {
        // Pending photos count against the same plan limit as stored ones.
        int lugares = Math.Max(0, MaxFotos - _fotosPendientes.Count);
        if (lugares == 0)
        {
            Estado = ConTienda
                ? $"Este producto ya tiene sus {MaxFotos} fotos. Quita una para poner otra."
                : "Tu plan permite 1 foto por producto. Quítala para poner otra, o suma la tienda en línea para tener 4.";
            return;
        }
        // Overflow is counted before invalid files are skipped. Files that fail to compress still
        // use up a slot in this batch.
        int sobran = Math.Max(0, rutas.Count - lugares);
        int ok = 0, mal = 0;
        foreach (var ruta in rutas.Take(lugares))
        {
            var comp = Services.Imagenes.Comprimir(ruta);
            if (comp is null) { mal++; continue; }
            _fotosPendientes.Add((comp.Value.base64, comp.Value.mime));
            ok++;
        }
        CargarImagenes(0);
        EstadoEsError = ok == 0;
        Estado = (ok > 0 ? $"{ok} foto(s) lista(s): se guardan junto con el producto." : "Ninguna foto se pudo leer.")
               + (sobran > 0 ? $" Las otras {sobran} no entran: tu plan permite {MaxFotos} por producto." : "")
               + (mal > 0 && ok > 0 ? $" {mal} archivo(s) no son imágenes válidas." : "");
    }

    /// <summary>Guarda las fotos en espera, luego de guardar el producto nuevo.</summary>
    private void GuardarFotosPendientes(SqliteConnection cn, long productoId)
    {
        // Pending photos are stored with orden 1..n in their current list order, then discarded.
        // This must run only after the new product has its id.
        for (int i = 0; i < _fotosPendientes.Count; i++)
            Db.Execute(cn, @"INSERT INTO productos_imagenes (producto_id, imagen_base64, mime_type, orden)
                             VALUES ($p, $b, $m, $o)",
                ("$p", productoId), ("$b", _fotosPendientes[i].b64),
                ("$m", _fotosPendientes[i].mime), ("$o", i + 1));
        _fotosPendientes.Clear();
    }

    public void SubirImagen(ImagenRow img) => MoverImagen(img, -1);
    public void BajarImagen(ImagenRow img) => MoverImagen(img, 1);

    private void MoverImagen(ImagenRow img, int delta)
    {
        // Moves past either end are ignored.
        int i = Imagenes.IndexOf(img), j = i + delta;
        if (i < 0 || j < 0 || j >= Imagenes.Count) return;

        // Producto nuevo: solo se reordenan en memoria hasta guardar.
        if (EditId == 0)
        {
            (_fotosPendientes[i], _fotosPendientes[j]) = (_fotosPendientes[j], _fotosPendientes[i]);
            CargarImagenes(0);
            return;
        }

        var ids = Imagenes.Select(i => i.Id).ToList();
        (ids[i], ids[j]) = (ids[j], ids[i]);
        using var cn = Db.Open();
        // Every photo of the product is renumbered 1..n, not just the two swapped. This also
        // closes gaps left by deleted photos.
        for (int k = 0; k < ids.Count; k++)
            Db.Execute(cn, "UPDATE productos_imagenes SET orden = $o WHERE id = $id",
                ("$o", k + 1), ("$id", ids[k]));
        CargarImagenes(EditId);
    }

    /// <summary>Quita UNA foto (por su fila) de inmediato, sin confirmación:
    /// si está en espera se quita de la lista; si no, se borra de la base.</summary>
    public void QuitarImagenFila(ImagenRow img)
    {
        if (img.Id < 0)
        {
            // Index recovered from the negative id assigned in CargarImagenes. The bounds check
            // skips rows that are already gone.
            int i = (int)-img.Id - 1;
            if (i < _fotosPendientes.Count) _fotosPendientes.RemoveAt(i);
            CargarImagenes(0);
            return;
        }
        using var cn = Db.Open();
        Db.Execute(cn, "DELETE FROM productos_imagenes WHERE id = $id", ("$id", img.Id));
        CargarImagenes(EditId);
        // The list is reloaded so the product row's has_images follows the deletion.
        Cargar();
        EstadoEsError = false;
        Estado = "Foto eliminada.";
    }

    [RelayCommand]
    private void QuitarImagen()
    {
        // On an unsaved product only the pending photos are cleared. Nothing is deleted in the
        // database.
        if (EditId == 0) { _fotosPendientes.Clear(); CargarImagenes(0); return; }
        using var cn = Db.Open();
        Db.Execute(cn, "DELETE FROM productos_imagenes WHERE producto_id = $p", ("$p", EditId));
        CargarImagenes(EditId);
        Cargar();
        EstadoEsError = false;
        Estado = "Fotos eliminadas.";
    }

    [RelayCommand]
    private void Nuevo()
    {
        Seleccionado = null;
        // _cargandoFicha is held true while every field is reset. The store level is checked only
        // after it is lowered again.
        _cargandoFicha = true;
        EditId = 0;
        EditCodigo = "";
        EditNombre = "";
        EditPlu = "";
        EditCategoria = null;
        // The subcategory list is filled for no category before its first entry is preselected.
        CargarSubcategoriasCombo(null);
        EditSubcategoria = Subcategorias.FirstOrDefault();
        EditUnidad = null;
        EditPrecioVenta = "0";
        EditPrecioOferta = "0";
        EditCosto = "0";
        EditMargen = "";
        EditStockMinimo = "";
        EditOfertaHasta = null;
        EditStockCritico = "";
        EditStockMaximo = "";
        EditStockInicial = "0";
        EditDescripcion = "";
        LimpiarCodigosProveedor();
        CargarProveedoresDelProducto(0);
        PestanaFicha = 0;
        LimpiarTramos();
        EditIvaExento = false;
        // Por defecto los PRODUCTOS manejan inventario: el stock se baja con
        // las ventas y admite stock inicial. Los servicios (sin stock) se
        // marcan a mano con «Maneja inventario»; los packs se ponen solos.
        EditManejaInventario = true;
        EditEsPack = false;
        EditEsDelivery = false;
        EditOcultoVentas = false;
        EditActivo = true;
        // A new product starts unmarked for online sale and catalogue, with no level above
        // imposing anything. RevisarMandoProd then recomputes that from the selectors.
        ProdTienda.Cargar(false, false, NivelesTienda.Mando.Libre); // nuevo: sin nada marcado
        CargarPreciosListas(0);
        NotaPrecio = "";
        _cargandoFicha = false;
        RevisarMandoProd();
        // Leftover pending photos from a previous unsaved sheet are discarded.
        _fotosPendientes.Clear();
        Imagenes.Clear();
        ImagenActual = null;
        Estado = "";
        OnPropertyChanged(nameof(TituloFormulario));
        ModalFichaAbierto = true;
    }

    public bool AbrirFichaPorId(long productoId)
    {
        var fila = Productos.FirstOrDefault(x => x.Id == productoId);
        if (fila is null)
        {
            string? codigo;
            using (var cn = Db.Open())
                codigo = Db.Scalar<string>(cn, "SELECT codigo FROM productos WHERE id = $id AND borrado = 0",
                    ("$id", productoId));
            if (codigo is null) return false;
            // Searching by the product's code alone, with no tree node, is meant to bring the row
            // into the list.
            NodoSel = null; // que el buscador no lo filtre por subcategoría
            // Assigning the same text would not trigger a reload, so Cargar is called directly in
            // that case.
            if (Buscar != codigo) Buscar = codigo;
            else Cargar();
            fila = Productos.FirstOrDefault(x => x.Id == productoId);
            // An inactive product is hidden by the default filter. The inactive filter is switched
            // on and the lookup repeated.
            if (fila is null && !MostrarInactivos)
            {
                MostrarInactivos = true;
                fila = Productos.FirstOrDefault(x => x.Id == productoId);
            }
        }
        if (fila is null) return false;
        Editar(fila);
        return true;
    }
}
