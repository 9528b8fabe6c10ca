/*
 * Holds the product screen's lists, tree, combo sources and editable form fields, and loads them
 * from the database. The constructor reads the tax rate, loads the general catalog mode, and
 * creates the category panel (`Maestros`). Whenever that panel reports a change, combos, tree and
 * product list are reloaded. Combos carry two fake entries: id 0 is the "choose" placeholder and
 * id -1 is the "+ add" entry. Both the tree and the combos are rebuilt from scratch and then
 * reselect what was chosen before by id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ProductosViewModel : ViewModelBase
{
    public ObservableCollection<Producto> Productos { get; } = new();
    public ObservableCollection<ComboItem> Categorias { get; } = new();
    public ObservableCollection<ComboItem> Subcategorias { get; } = new();
    public ObservableCollection<ComboItem> Unidades { get; } = new();
    public ObservableCollection<ArbolNodo> Arbol { get; } = new();
    public ObservableCollection<ImagenRow> Imagenes { get; } = new();
    public ObservableCollection<ComboItem> SubcategoriasTodas { get; } = new();

    public CategoriasViewModel Maestros { get; }

    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private string _estadoLista = "";
    /// <summary>
    /// Any stored value other than "0" counts as visible, and "1" is the default when nothing is
    /// stored; `AlternarPanelArbol` writes the same two values back.
    /// </summary>
    [ObservableProperty] private bool _arbolVisible = Prefs.GetTexto(PrefArbolVisible, "1") != "0";
    [ObservableProperty] private string _editCodigo = "";
    [ObservableProperty] private string _editNombre = "";
    [ObservableProperty] private string _editPlu = "";
    [ObservableProperty] private string _editPrecioVenta = "";
    [ObservableProperty] private string _editPrecioOferta = "";
    [ObservableProperty] private string _editCosto = "";
    [ObservableProperty] private string _editMargen = "";
    [ObservableProperty] private string _editStockMinimo = "";
    [ObservableProperty] private string _editStockCritico = "";
    [ObservableProperty] private string _editStockMaximo = "";
    [ObservableProperty] private string _editStockInicial = "0";
    [ObservableProperty] private string _editDescripcion = "";
    [ObservableProperty] private bool _editManejaInventario = true;
    [ObservableProperty] private bool _editActivo = true;
    public InterruptoresTienda ProdTienda { get; } = new();
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private string _moverMensaje = "";

    /// <summary>Clave de la categoría o subcategoría que se acaba de agregar
    /// desde el panel, para volver a elegirla cuando el panel se cierre.</summary>
    private string _agregando = "";
    // Sentinela distinta de todo: obliga a cargar la primera vez.
    private string? _consultaLista = "\0";

    /// <summary>Nota de aumento programado, mostrada junto a los precios.</summary>
    [ObservableProperty] private string _notaPrecio = "";
    /// <summary>Fotos nuevas que se guardan con el producto al pulsar Guardar.
    /// Cada una: (ruta del archivo seleccionado, extensión).</summary>
    private readonly List<(string b64, string mime)> _fotosPendientes = new();

    /// <summary>Precios del producto en cada lista, uno por fila.</summary>
    public ObservableCollection<PrecioListaFila> PreciosListas { get; } = new();
    [ObservableProperty] private string _resumenPrecios = "";
    [ObservableProperty] private string _detallePrecios = "";

    /// <summary>Tramos por cantidad (compra por volumen): desde N unidades, precio V.</summary>
    public ObservableCollection<TramoFila> Tramos { get; } = new();
    /// <summary>Listas que pueden llevar tramos + "— Ninguna —" cuando no las hay.</summary>
    public ObservableCollection<string> ListasTramo { get; } = new();
    [ObservableProperty] private string _tramosError = "";

    /// <summary>Proveedores registrados para este producto, en su orden.</summary>
    public ObservableCollection<ProveedorDelProducto> ProveedoresDelProducto { get; } = new();
    [ObservableProperty] private string _proveedoresResumen = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _arbolEliminarTexto = "";

    /// <summary>Un código que cada proveedor usa para este producto.</summary>
    public ObservableCollection<CodigoProveedorFila> CodigosProveedor { get; } = new();
    private List<PrototipoCompras.Proveedor> _proveedoresCodigo = new();

    [RelayCommand]
    private void QuitarCodigoProveedor(CodigoProveedorFila? f)
    {
        if (f == null) return;
        CodigosProveedor.Remove(f);
        // `HayCodigosProveedor` is computed rather than stored, so removing a row has to raise its
        // change notification by hand.
        OnPropertyChanged(nameof(HayCodigosProveedor));
    }

    /// <summary>Devuelve el error que impide guardar los códigos por proveedor, o null.</summary>
    private string? ValidarCodigosProveedor(Microsoft.Data.Sqlite.SqliteConnection cn, long productoId)
    {
        // Rows are first checked as a list by `ValidarCodigos`; a list-level error is returned
        // before any database lookup.
        var codigos = CodigosProveedor.Select(f => f.ComoCodigo).ToList();
        var error = PrototipoCompras.ValidarCodigos(codigos);
        if (error != null) return error;

        // ¿Alguno de estos códigos ya lo usa OTRO producto con el mismo proveedor?
        foreach (var c in codigos.Where(c => c.Codigo.Trim().Length > 0))
        {
            // Blank codes are skipped. A match on this same product id is not a conflict, so
            // saving unchanged codes again passes. The first clash found is reported using the
            // other product's name from `Item3`.
            var otro = PrototipoCompras.ProductoConCodigoProveedor(cn, c.Rut, c.Codigo);
            if (otro != null && otro.Value.Item1 != productoId)
                return $"El código «{c.Codigo.Trim()}» de {c.Nombre} ya lo tiene el producto «{otro.Value.Item3}».";
        }
        // Null means no list error and no clash with another product.
        return null;
    }

    private void GuardarCodigosProveedor(Microsoft.Data.Sqlite.SqliteConnection cn, long productoId)
    {
        // All current rows are passed as they stand, blank codes included.
        PrototipoCompras.GuardarCodigosDe(cn, productoId, CodigosProveedor.Select(f => f.ComoCodigo));
    }

    [RelayCommand]
    private void QuitarOfertaHasta() => EditOfertaHasta = null;

    public string TextoModoCatalogoGeneral => ModoCatalogoGeneral
        ? "Encendido: la tienda muestra los precios pero no vende; se consulta por WhatsApp."
        : "Apagado: se vende lo que tenga Venta Online (salvo lo que esté en modo catálogo).";

     public bool TieneImagen => ImagenActual != null;
    public bool EsNuevo => EditId == 0;
    /// <summary>
    /// A product with id 0 has not been saved yet, so the title shows "Nuevo Producto" instead of
    /// the name.
    /// </summary>
    public string TituloFormulario => EditId == 0 ? "Nuevo Producto" : EditNombre!;
    /// <summary>Productos marcados con la casilla (sin contar el borrado de la ficha).</summary>
    public int Marcados => Productos.Count(p => p.Marcado);

    public ProductosViewModel()
    {
        using (var cn0 = Db.Open())
        {
            // `IFNULL` covers a NULL column. The check below also replaces zero or negative
            // values, so a stored 0 becomes 0.19.
            var iva = Db.Scalar<double>(cn0, "SELECT IFNULL(iva, 0.19) FROM config_empresa WHERE id = 1");
            _iva = iva > 0 ? iva : 0.19;
        }

        // `_cargandoGeneral` is true only while the stored general catalog mode is being assigned.
        _cargandoGeneral = true;
        ModoCatalogoGeneral = NivelesTienda.General();
        _cargandoGeneral = false;

        Maestros = new CategoriasViewModel();
        // Combos are reloaded before `ElegirLoAgregado` so the newly added category or subcategory
        // already exists in the lists it searches.
        Maestros.Cambio += () => { RecargarCombos(); ElegirLoAgregado(); CargarArbol(); Cargar(); };
        // Al cerrarse el panel #/Sub, se olvida lo que se estaba agregando.
        Maestros.PropertyChanged += (_, e) =>
        {
            // Clearing `_agregando` is posted to the UI thread rather than done immediately, so it
            // runs after the current property-change notification has finished.
            if (e.PropertyName == nameof(CategoriasViewModel.HayModal) && !Maestros.HayModal
                && _agregando.Length > 0)
                Dispatcher.UIThread.Post(() => { _agregando = ""; });
        };

        CargarCombos();
        CargarArbol();
        Cargar();
    }

    /// <summary>Recarga los combos de categoría, subcategoría y unidad,
    /// conservando lo que estaba elegido.</summary>
    public void RecargarCombos()
    {
        // Guards against re-entry while the selections below are being reassigned.
        if (_refrescandoCombos) return;
        _refrescandoCombos = true;
        try
        {
            // Ids are captured before `CargarCombos` clears the collections, because the new items
            // are different instances.
            var cat = EditCategoria?.Id;
            var sub = EditSubcategoria?.Id;
            var uni = EditUnidad?.Id;
            _cargandoFicha = true;
            CargarCombos();
            EditCategoria = Categorias.FirstOrDefault(c => c.Id == cat);
            // A null subcategory id is looked up as 0, which is the placeholder. If the previous
            // subcategory is gone, the first item is used. Category and unit become null when
            // theirs no longer exist.
            EditSubcategoria = Subcategorias.FirstOrDefault(s => s.Id == (sub ?? 0))
                ?? Subcategorias.FirstOrDefault();
            EditUnidad = Unidades.FirstOrDefault(u => u.Id == uni);
            _cargandoFicha = false;
        }
        finally { _refrescandoCombos = false; }
    }

    private void CargarCombos()
    {
        using var cn = Db.Open();
        Categorias.Clear();
        foreach (var r in Db.Query(cn, "SELECT id, nombre FROM categorias WHERE activo = 1 ORDER BY nombre"))
            Categorias.Add(new((long)r["id"], (string)r["nombre"]));
        // Id -1 never matches a real row; it marks the entry that starts adding a new category.
        Categorias.Add(new(-1, "+ Agregar categoría…"));
        Unidades.Clear();
        foreach (var r in Db.Query(cn, "SELECT id, nombre FROM unidades WHERE activo = 1 AND IFNULL(borrado, 0) = 0 ORDER BY nombre"))
            Unidades.Add(new((long)r["id"], (string)r["nombre"]));
        SubcategoriasTodas.Clear();
        // Each subcategory is labelled with its category, e.g. "Quesos (Cat: Lácteos)".
        foreach (var r in Db.Query(cn, @"SELECT s.id, s.nombre || ' (Cat: ' || c.nombre || ')' AS nombre
                                           FROM subcategorias s JOIN categorias c ON c.id = s.categoria_id
                                          WHERE s.activo = 1 ORDER BY s.nombre"))
            SubcategoriasTodas.Add(new((long)r["id"], (string)r["nombre"]));
    }

    // ----- Árbol -----
    private void CargarArbol()
    {
        // Expanded categories and the selected node are saved before `Clear` so both survive the
        // rebuild.
        var expandidas = Arbol.Where(n => n.EsCategoria && n.Expandido).Select(n => n.CategoriaId).ToHashSet();
        var sel = NodoSel;
        using var cn = Db.Open();
        Arbol.Clear();
        Arbol.Add(new ArbolNodo { Nombre = "Ver todos los Productos", EsTodos = true });
        // Subcategories are loaded in one query and grouped by category id. `GroupBy` keeps the
        // name order inside each group.
        var subs = Db.Query(cn, "SELECT id, categoria_id, nombre FROM subcategorias WHERE activo = 1 AND IFNULL(borrado, 0) = 0 ORDER BY nombre")
            .GroupBy(r => (long)r["categoria_id"]).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var c in Db.Query(cn, "SELECT id, nombre FROM categorias WHERE activo = 1 AND IFNULL(borrado, 0) = 0 ORDER BY nombre"))
        {
            long id = (long)c["id"];
            var nodo = new ArbolNodo { Nombre = (string)c["nombre"], CategoriaId = id,
                Expandido = expandidas.Contains(id) || ArbolExpandido };
            if (subs.TryGetValue(id, out var lst))
                foreach (var s in lst)
                    nodo.Hijos.Add(new ArbolNodo { Nombre = (string)s["nombre"], CategoriaId = id,
                        SubcategoriaId = (long)s["id"] });
            Arbol.Add(nodo);
        }
        // The previous selection is matched by id. "All" maps to the first node, and subcategories
        // and categories are searched by their own ids. If the match is no longer present,
        // selection falls back to the "all" node.
        NodoSel = sel != null
            ? (sel.EsTodos ? Arbol[0]
                : (sel.EsSubcategoria
                    ? Arbol.SelectMany(n => n.Hijos).FirstOrDefault(h => h.SubcategoriaId == sel.SubcategoriaId) ?? Arbol[0]
                    : Arbol.FirstOrDefault(n => n.CategoriaId == sel.CategoriaId) ?? Arbol[0]))
            : Arbol[0];
    }

    [RelayCommand]
    private void AlternarArbol()
    {
        // The global flag also decides expansion for nodes created by the next `CargarArbol`.
        ArbolExpandido = !ArbolExpandido;
        foreach (var n in Arbol.Where(n => n.EsCategoria)) n.Expandido = ArbolExpandido;
    }

    public string TextoAlternarArbol => ArbolExpandido ? "Contraer todo" : "Expandir todo";

    [RelayCommand]
    private void AlternarPanelArbol()
    {
        ArbolVisible = !ArbolVisible;
        // Saves the preference as "1" or "0", matching how it is read when the view model is
        // created.
        Prefs.SetTexto(PrefArbolVisible, ArbolVisible ? "1" : "0");
    }

    /// <summary>Deja seleccionado lo que se acaba de agregar en el panel #/Sub:
    /// la categoría, y si fue una subcategoría, su categoría también.</summary>
    private void ElegirLoAgregado()
    {
        // `_agregando` is cleared before it is used, so a later `Cambio` with nothing pending
        // changes no selection.
        var donde = _agregando;
        _agregando = "";
        if (donde == "cat" && Maestros.CatEditId > 0)
            EditCategoria = Categorias.FirstOrDefault(c => c.Id == Maestros.CatEditId) ?? EditCategoria;
        else if (donde == "sub" && Maestros.SubEditId > 0)
        {
            // la subcategoría pertenece a una categoría: esa va primero.
            if (Maestros.SubCategoriaSel is { } sc)
            {
                // The category is reassigned only when it differs from the current one. The
                // subcategory is then searched in `Subcategorias`; if it is not found, the current
                // selection stays.
                if (EditCategoria?.Id != sc.Id)
                    EditCategoria = Categorias.FirstOrDefault(c => c.Id == sc.Id) ?? EditCategoria;
                EditSubcategoria = Subcategorias.FirstOrDefault(x => x.Id == Maestros.SubEditId) ?? EditSubcategoria;
            }
        }
    }

    private void CargarSubcategoriasCombo(ComboItem? value)
    {
        // The current subcategory id is kept before `Clear` so it can be restored below.
        var subActual = EditSubcategoria?.Id;
        Subcategorias.Clear();
        Subcategorias.Add(new(0, "— Elige una subcategoría —"));
        using var cn = Db.Open();
        // With a category given, only its active subcategories are listed. With null, every active
        // subcategory is listed with its category in the label.
        foreach (var r in value != null
            ? Db.Query(cn, "SELECT id, nombre FROM subcategorias WHERE categoria_id = $c AND activo = 1 ORDER BY nombre", ("$c", value.Id))
            : Db.Query(cn, @"SELECT s.id, s.nombre || ' (Cat: ' || c.nombre || ')' AS nombre
                              FROM subcategorias s JOIN categorias c ON c.id = s.categoria_id
                             WHERE s.activo = 1 ORDER BY s.nombre"))
            Subcategorias.Add(new((long)r["id"], (string)r["nombre"]));
        Subcategorias.Add(new(-1, "+ Agregar subcategoría…"));
        // The previous choice is restored if it is still present, but never the -1 "add" entry.
        // Otherwise the placeholder is chosen; for example, a previous id 7 absent under the new
        // category gives id 0.
        EditSubcategoria = Subcategorias.FirstOrDefault(x => x.Id == subActual && x.Id != -1) ?? Subcategorias[0];
    }
}
