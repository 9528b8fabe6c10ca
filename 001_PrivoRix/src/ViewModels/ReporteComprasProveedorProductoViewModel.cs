/*
 * Reads purchases for a date range through ComprasProveedorProductoService.Consultar, keeps the
 * result in _res, and rebuilds the supplier and product pick lists from it. A date change calls
 * Cargar, which queries again; a change of supplier, product, view or order calls Armar on the
 * data already held. The _listo and _cargando flags suppress those reactions during construction
 * and while several properties change together, so each batch ends in one explicit Cargar or
 * Armar. The export commands write Filas and Lineas to an xlsx workbook, or Filas to a PDF, and
 * then open the file.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Qué se le ha comprado a cada proveedor, y a quién a comprado cada producto. Dos lecturas de lo mismo:
/// "proveedor" responde a quién, "producto" responde a cuál. No define nada — lo calcula
/// ComprasProveedorProductoService; esta pantalla sólo ofrece el periodo y las dos nóminas del filtro y muestra.
/// </summary>
public partial class ReporteComprasProveedorProductoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Titulo = "Compras por Proveedor y Producto";
    /// <summary>
    /// Becomes true only at the end of the constructor, so every change hook does nothing before
    /// then; being readonly, it cannot be set anywhere else.
    /// </summary>
    private readonly bool _listo;
    /// <summary>
    /// True while a batch of property changes is under way; the date, supplier and product hooks
    /// skip their work while it is set, but the MostrarProductos and Orden hooks ignore it.
    /// </summary>
    private bool _cargando;
    /// <summary>
    /// Null after a failed query; Cargar then leaves only the two "all" options in the lists.
    /// </summary>
    private Services.ComprasProveedorProductoService.Resultado? _res;

    public ObservableCollection<OpcionFiltroCompra> Proveedores { get; } = new();
    public ObservableCollection<OpcionFiltroCompra> Productos { get; } = new();
    /// <summary>
    /// The "all" options carry an empty Clave, which HayFiltro and FiltroTxt read as "no filter".
    /// </summary>
    public static readonly OpcionFiltroCompra TodosProveedores = new("", "Todos los proveedores", "");
    public static readonly OpcionFiltroCompra TodosProductos = new("", "Todos los productos", "");

    /// <summary>
    /// The default period runs from the first day of the current month to today, taken when the
    /// instance is created.
    /// </summary>
    [ObservableProperty] private DateTime? _desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private OpcionFiltroCompra _proveedor;
    [ObservableProperty] private OpcionFiltroCompra _producto;
    [ObservableProperty] private bool _mostrarProductos = true;
    [ObservableProperty] private int _orden;          // 0 = más compra primero · 1 = por nombre
    [ObservableProperty] private int _pestania;
    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private bool _mensajeEsError;

    public ObservableCollection<FilaCompraProvProd> Filas { get; } = new();
    public ObservableCollection<LineaCompraProvProd> Lineas { get; } = new();
    /// <summary>
    /// The position in this list matches the Orden values 0 and 1.
    /// </summary>
    public List<string> Ordenes { get; } = ["Mayor compra primero", "Por nombre"];

    [ObservableProperty] private string _kTotal = "$0";
    [ObservableProperty] private string _kNeto = "$0";
    [ObservableProperty] private string _kIva = "$0";
    [ObservableProperty] private string _kProveedores = "0";
    [ObservableProperty] private string _kProductos = "0";
    [ObservableProperty] private string _kDocumentos = "0";
    [ObservableProperty] private string _kDocumentosSub = "";
    [ObservableProperty] private bool _vacio;
    [ObservableProperty] private string _vacioTxt = "";

    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "compras_factura", "compras_factura_detalle", "productos" };

    public ReporteComprasProveedorProductoViewModel()
    {
        Proveedores.Add(TodosProveedores);
        Productos.Add(TodosProductos);
        // Assigning the backing fields instead of the properties keeps OnProveedorChanged and
        // OnProductoChanged from running here.
        _proveedor = TodosProveedores;
        _producto = TodosProductos;
        _listo = true;
        // The first query runs inside the constructor.
        Cargar();
    }

    /// <summary>Si hay un proveedor o un producto elegido.</summary>
    public bool HayFiltro => (Proveedor?.Clave ?? "") != "" || (Producto?.Clave ?? "") != "";

    /// <summary>Encabezado de impresión: el proveedor y el producto elegidos.</summary>
    public string FiltroTxt => string.Join(" · ",
        new[] { Proveedor is { Clave: not "" } ? Proveedor.Nombre : "",
                Producto is { Clave: not "" } ? Producto.Nombre : "" }
            .Where(x => x.Length > 0));

    public bool PuedeRefrescarSolo => true;
    public void Refrescar() => Cargar();

    // El periodo vuelve a leer las compras; proveedor, producto, vista y orden sólo vuelven a armar lo leído.
    partial void OnDesdeChanged(DateTime? value)
    {
        if (_listo && !_cargando) Cargar();
    }

    partial void OnHastaChanged(DateTime? value)
    {
        if (_listo && !_cargando) Cargar();
    }

    partial void OnProveedorChanged(OpcionFiltroCompra value)
    {
        if (_listo && !_cargando) Armar();
    }

    partial void OnProductoChanged(OpcionFiltroCompra value)
    {
        if (_listo && !_cargando) Armar();
    }

    partial void OnMostrarProductosChanged(bool value)
    {
        if (_listo) Armar();
    }

    partial void OnOrdenChanged(int value)
    {
        if (_listo) Armar();
    }

    // =========================== Periodos ===========================

    [RelayCommand]
    private void PeriodoMes()
    {
        var hoy = DateTime.Today;
        // _cargando holds back the reloads for both ends, so changing them triggers a single
        // Cargar, the explicit one at the end, even when an end keeps its value.
        _cargando = true;
        Desde = new DateTime(hoy.Year, hoy.Month, 1);
        Hasta = hoy;
        _cargando = false;
        Cargar();
    }

    [RelayCommand]
    private void PeriodoMesAnterior()
    {
        var hoy = DateTime.Today;
        // Example: on 15 March, ini is 1 February and Hasta becomes 1 March minus one day, the
        // last day of February.
        var ini = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1);
        _cargando = true;
        Desde = ini;
        Hasta = ini.AddMonths(1).AddDays(-1);
        _cargando = false;
        Cargar();
    }

    [RelayCommand]
    private void PeriodoAnio()
    {
        var hoy = DateTime.Today;
        _cargando = true;
        // This sets the period from 1 January of the current year to today.
        Desde = new DateTime(hoy.Year, 1, 1);
        Hasta = hoy;
        _cargando = false;
        Cargar();
    }

    /// <summary>
    /// "Quitar" vuelve los filtros a "Todos"; el periodo no se toca.
    /// </summary>
    [RelayCommand]
    private void QuitarFiltros()
    {
        // Each assignment would otherwise call Armar; with the flag set, only the explicit Armar
        // below runs.
        _cargando = true;
        Proveedor = TodosProveedores;
        Producto = TodosProductos;
        _cargando = false;
        Armar();
    }

    /// <summary>
    /// Tocar una fila de proveedor elige ese proveedor; tocar una de producto con cantidad elige ese producto y
    /// vuelve el proveedor a "Todos".
    /// </summary>
    public void Tocar(FilaCompraProvProd f)
    {
        // When the key is not in the list, the current supplier is kept; the property setter
        // triggers Armar through its hook.
        if (f.EsProveedor) Proveedor = Proveedores.FirstOrDefault(p => p.Clave == f.Clave) ?? Proveedor;
        else if (f.EsProducto && !f.SinCantidad)
        {
            // The supplier reset is silenced so that only the product assignment that follows
            // triggers the rebuild.
            _cargando = true;
            Proveedor = TodosProveedores;
            _cargando = false;
            Producto = Productos.FirstOrDefault(p => p.Clave == f.Clave) ?? Producto;
        }
    }

    // =========================== Carga ===========================

    /// <summary>
    /// Lee las compras del periodo y rehace las dos nóminas del filtro, conservando lo elegido si sigue presente.
    /// </summary>
    public void Cargar()
    {
        // A missing start falls back to the first of the month and a missing end to today; these
        // values are local and the properties are not changed.
        var b = DateTime.Today;
        if (Desde is not DateTime d1) d1 = new DateTime(b.Year, b.Month, 1);
        if (Hasta is not DateTime d2) d2 = b;
        // A reversed range is swapped, e.g. Desde 20 June and Hasta 5 June queries 5–20 June.
        if (d2 < d1) (d1, d2) = (d2, d1);

        try
        {
            _res = ComprasProveedorProductoService.Consultar(d1, d2);
            Mensaje = "";
        }
        catch (Exception ex)
        {
            // After a failure the lists shrink to the "all" options and any earlier selection
            // falls back to them.
            _res = null;
            MensajeEsError = true;
            Mensaje = "No se pudo leer las compras: " + ex.Message;
        }

        // The selections are captured by key, because the lists are cleared and refilled with new
        // option objects.
        var provSel = Proveedor?.Clave ?? "";
        var prodSel = Producto?.Clave ?? "";
        // The flag keeps the clears and reassignments below from firing hooks; Armar runs once at
        // the end.
        _cargando = true;
        Proveedores.Clear(); Proveedores.Add(TodosProveedores);
        Productos.Clear(); Productos.Add(TodosProductos);
        if (_res is not null)
        {
            // Each supplier key from ClaveProveedor(Rut, Proveedor) gives one option, with the
            // name and RUT taken from the first document of its group, sorted by name ignoring
            // case in the current culture.
            foreach (var p in _res.Documentos.GroupBy(d => ComprasProveedorProductoService.ClaveProveedor(d.Rut, d.Proveedor))
                                             .Select(g => g.First())
                                             .OrderBy(x => x.Proveedor, StringComparer.CurrentCultureIgnoreCase))
                Proveedores.Add(new OpcionFiltroCompra(ComprasProveedorProductoService.ClaveProveedor(p.Rut, p.Proveedor), p.Proveedor, p.Rut));
            // Lines without a quantity are left out, so such products never become options, which
            // matches Tocar ignoring rows marked SinCantidad.
            foreach (var p in _res.Lineas.Where(l => !l.SinCantidad)
                                         .GroupBy(l => ComprasProveedorProductoService.ClaveProducto(l.ProductoId, l.Producto))
                                         .Select(g => g.First())
                                         .OrderBy(x => x.Producto, StringComparer.CurrentCultureIgnoreCase))
                Productos.Add(new OpcionFiltroCompra(ComprasProveedorProductoService.ClaveProducto(p.ProductoId, p.Producto), p.Producto, p.Codigo));
        }
        // The earlier choice is restored by key; if the new period no longer contains it, the
        // selection falls back to "all".
        Proveedor = Proveedores.FirstOrDefault(p => p.Clave == provSel) ?? TodosProveedores;
        Producto = Productos.FirstOrDefault(p => p.Clave == prodSel) ?? TodosProductos;
        _cargando = false;
        Armar();
    }

    /// <summary>
    /// Whole amounts in es-CL format with the sign in front of the dollar sign, e.g. -1234567.4
    /// gives "-$1.234.567".
    /// </summary>
    private static string Plata(double v) => (v < 0 ? "-$" : "$") + Math.Abs(v).ToString("#,##0", Cl);

    /// <summary>
    /// Formats Desde and Hasta as dd-MM-yyyy, using today for a missing end; it goes into the
    /// export file name and the PDF.
    /// </summary>
    private string Periodo => $"{(Desde ?? DateTime.Today):dd-MM-yyyy} al {(Hasta ?? DateTime.Today):dd-MM-yyyy}";

    public void VerDocumento(LineaCompraProvProd l)
    {
        // Only lines marked PuedeVer open; the purchase invoice PDF is generated from the line's
        // CompraId and handed to the system viewer.
        if (!l.PuedeVer) return;
        try { Services.Plataforma.AbrirEnSistema(Services.FacturaCompraPdf.Generar(l.L.CompraId)); }
        catch (Exception ex) { MensajeEsError = true; Mensaje = "No se pudo abrir el documento: " + ex.Message; }
    }

    // =========================== Exportación ===========================
    //
    // Los números van como números, no como texto, para que se puedan sumar en Excel.

    private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");

    [RelayCommand]
    private void Excel()
    {
        // With no rows there is nothing to export, and no message is set.
        if (Filas.Count == 0) return;
        try
        {
            // Each entry in Filas becomes one row of eleven values in the order of the sheet
            // headers; the total row puts its name in the supplier column.
            var proveedor = Filas.Select(f =>
                (IReadOnlyList<object>)[f.EsTotal ? f.Nombre : f.EsProveedor ? f.Nombre : "",
                                        f.EsProveedor ? f.Rut : "",
                                        f.EsProducto ? f.Nombre : "",
                                        f.EsProducto ? f.Codigo : "",
                                        f.EsProducto && !f.SinCantidad ? f.Cantidad : null,
                                        f.EsProducto ? f.Unidad : "",
                                        f.EsProducto && !f.SinCantidad && Math.Abs(f.Cantidad ?? 0) > 0.000001
                                            ? Math.Round(f.Neto / (double)f.Cantidad!, 2) : (double?)null,
                                        Math.Round(f.Neto),
                                        f.Total is double t ? Math.Round(t) : null,
                                        f.Documentos,
                                        f.UltimaTxt]).ToList();
            // Each entry in Lineas becomes one row; quantity and price are null for lines without
            // a quantity rather than zero.
            var detalle = Lineas.Select(l => (IReadOnlyList<object>)[
                l.FechaTxt, l.Proveedor, l.L.Rut, l.Documento, l.Codigo, l.Producto,
                l.L.SinCantidad ? null : l.Cantidad,
                l.L.Unidad, l.L.SinCantidad ? null : (double?)Math.Round(l.Precio, 2),
                (double?)Math.Round(l.Neto)]).ToList();

            // The file name combines the report title with the period text.
            var ruta = Carpetas.RutaLibre("Compras por proveedor y producto " + Periodo, ".xlsx");
            Xlsx.GuardarLibro(ruta,
                new HojaXlsx("Por proveedor", ["Proveedor", "RUT", "Producto", "Código", "Cantidad", "Unidad",
                                               "Precio prom. neto", "Neto", "Total con IVA", "Documentos", "Última compra"], proveedor),
                new HojaXlsx("Detalle", ["Fecha", "Proveedor", "RUT", "Documento", "Código", "Producto", "Cantidad",
                                         "Unidad", "Precio neto", "Neto"], detalle));
            Services.Plataforma.AbrirEnSistema(ruta);
            MensajeEsError = false;
            Mensaje = "Planilla guardada en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta);
        }
        catch (Exception ex) { MensajeEsError = true; Mensaje = "No se pudo exportar a Excel: " + ex.Message; }
    }

    /// <summary>Los números de la franja de arriba, para llevarlos al título del PDF.</summary>
    public ComprasProveedorProductoPdf.Totales TotalesPdf() => new(KTotal, KIva, KNeto, KProveedores, KProductos, KDocumentos, KDocumentosSub);

    [RelayCommand]
    private void Pdf()
    {
        if (Filas.Count == 0) return;
        try
        {
            // The PDF receives a copy of the current rows, the period, the selected filter names
            // and the header totals.
            var ruta = ComprasProveedorProductoPdf.Generar(Filas.ToList(), Periodo, FiltroTxt, TotalesPdf());
            Services.Plataforma.AbrirEnSistema(ruta);
            MensajeEsError = false;
            Mensaje = "PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta);
        }
        catch (Exception ex) { MensajeEsError = true; Mensaje = "No se pudo generar el PDF: " + ex.Message; }
    }
}
