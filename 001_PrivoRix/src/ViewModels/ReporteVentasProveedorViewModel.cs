using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila del resumen por proveedor (VM fina: solo celdas texto, decimales hechos en el VM).</summary>
public class RvprResumenVm
{
    public string Proveedor { get; init; } = "";
    public string Unidades { get; init; } = "";
    public string PctVendido { get; init; } = "";
    public string Venta { get; init; } = "";
    public string Costo { get; init; } = "";
    public string Margen { get; init; } = "";
    public string MargenPct { get; init; } = "";
    /// <summary>Fila "Vendido sin origen": la pinta distinta.</summary>
    public bool Desconocido { get; init; }
}

/// <summary>Fila del detalle por producto.</summary>
public class RvprDetalleVm
{
    public string Producto { get; init; } = "";
    public string Proveedor { get; init; } = "";
    public string Unidades { get; init; } = "";
    public string Venta { get; init; } = "";
    public string Costo { get; init; } = "";
    public string Margen { get; init; } = "";
    public string MargenPct { get; init; } = "";
    public bool Desconocido { get; init; }
}

/// <summary>
/// Ventas por proveedor: el mismo motor de ventas, agrupado por quién lo vende. Dos preguntas:
/// "¿qué estoy vendiendo de cada uno?" y "¿de quiénes es lo que se está vendiendo?"
/// (incluida la parte sin origen: lo que no se cruza a una compra).
/// </summary>
public partial class ReporteVentasProveedorViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public bool PuedeRefrescarSolo => true;

    /// <summary>Qué tablas mira el refresco en vivo.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        ["ventas", "ventas_detalles", "compras_factura", "compras_factura_detalle",
         "inventario_movimientos", "productos"];

    /// <summary>
    /// Defaults to the first day of the current month through today.
    /// </summary>
    [ObservableProperty] private DateTime? _desde = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private ComboItemTexto _proveedor;
    [ObservableProperty] private string _producto = "";
    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private bool _mensajeEsError;

    public ObservableCollection<ComboItemTexto> Proveedores { get; } = new();
    public ObservableCollection<RvprResumenVm> Resumen { get; } = new();
    public ObservableCollection<RvprDetalleVm> Detalle { get; } = new();

    /// <summary>
    /// Result and filters of the last query; Excel reads these so the export reflects what was
    /// queried, not the unapplied filter fields.
    /// </summary>
    ResultadoVentasProveedor _res;
    DateTime _qDesde, _qHasta;
    string _qProveedor = "", _qProducto = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PuedeExcel))] private bool _sinDatos;
    [ObservableProperty] private bool _hayInforme;
    /// <summary>
    /// Any non-empty text counts as an error and disables export through PuedeExcel.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HayError))] [NotifyPropertyChangedFor(nameof(PuedeExcel))] private string _error = "";
    [ObservableProperty] private string _cobertura = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CoberturaAlta))] [NotifyPropertyChangedFor(nameof(CoberturaMedia))] [NotifyPropertyChangedFor(nameof(CoberturaBaja))] private string _coberturaNivel = "ok"; // ok|media|baja
    [ObservableProperty] private string _coberturaTexto = "";
    [ObservableProperty] private bool _resumenVacio = false, _detalleVacio = false;

    /// <summary>Navegación a otra pantalla por su nombre; la pone la shell.</summary>
    private readonly Action<string>? _irA;

    public bool HayError => Error.Length > 0;
    /// <summary>Exportable sólo con un informe fresco: sin datos / con error / antes de
    /// consultar, el botón queda apagado en vez de sacar una planilla engañosa.</summary>
    public bool PuedeExcel => !SinDatos && !HayError && _res != null;
    public bool CoberturaAlta => CoberturaNivel == "ok";
    public bool CoberturaMedia => CoberturaNivel == "media";
    public bool CoberturaBaja => CoberturaNivel == "baja";

    public ReporteVentasProveedorViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // El combo arranca siempre en "Todos".
        Proveedores.Add(new ComboItemTexto("", "Todos"));
        Proveedor = Proveedores[0];
    }

    /// <summary>Recarga lo mostrado, reusando los filtros.</summary>
    public void Refrescar() => Cargar();

    [RelayCommand] private void Consultar() => Cargar();

    [RelayCommand]
    private void IrConciliacion() => _irA?.Invoke("Conciliación de Compras");

    [RelayCommand]
    private void Excel()
    {
        // Guards on the cached result and the export flag, so the button never writes a sheet from
        // a failed, empty or not-yet-run query.
        if (_res is null || !PuedeExcel) return;
        var resumenFilas = new List<IReadOnlyList<object>>();
        foreach (var p in _res.Resumen)
            resumenFilas.Add(new object[] {
                _res.NombreProveedor(p.Rut), Redondo(p.Unidades, 2),
                Redondo(p.Venta), Redondo(p.Costo), Redondo(p.Margen) });
        // The unknown-origin row goes only into the unfiltered export; with a supplier chosen it
        // would not belong to that supplier. The 0.005 threshold drops float leftovers that would
        // round to 0.00 units.
        if (_res.UnidadesDesconocido > 0.005 && _qProveedor.Length == 0)
            resumenFilas.Add(new object[] {
                "Origen desconocido", Redondo(_res.UnidadesDesconocido, 2),
                Redondo(_res.VentaDesconocido), "-", "-" });
        var detalleFilas = new List<IReadOnlyList<object>>();
        foreach (var d in _res.Detalle)
            detalleFilas.Add(new object[] {
                d.Producto, _res.NombreProveedor(d.Rut),
                Redondo(d.Unidades, 2), Redondo(d.Venta),
                d.Costo is null ? "-" : Redondo(d.Costo.Value),
                d.Costo is null ? "-" : Redondo(d.Venta - d.Costo.Value) });
        try
        {
            // The file name uses the dates of the last query run, not the current pickers, so it
            // matches the data exported even if the filters were edited afterwards.
            var archivo = Carpetas.RutaLibre("Ventas por Proveedor " + $"{_qDesde:dd-MM-yyyy} a {_qHasta:dd-MM-yyyy}", ".xlsx");
            Xlsx.GuardarLibro(archivo, new[] {
                new HojaXlsx("Por proveedor",
                    new[] { "Proveedor", "Unidades", "Venta neta", "Costo neto", "Margen" },
                    resumenFilas),
                new HojaXlsx("Detalle por producto",
                    new[] { "Producto", "Proveedor", "Unidades", "Venta neta", "Costo neto", "Margen" },
                    detalleFilas) });
            // The success message is set only after saving and opening succeed; any exception from
            // either step becomes the error message instead.
            Plataforma.AbrirEnSistema(archivo);
            MensajeEsError = false;
            Mensaje = $"Planilla guardada en {Carpetas.DescargasNombre}: {Path.GetFileName(archivo)}";
        }
        catch (Exception ex)
        {
            MensajeEsError = true;
            Mensaje = "No se pudo exportar a Excel: " + ex.Message;
        }
    }

    /// <summary>Redondea .5 alejándose de cero (0.5→1, 2.5→3); Math.Round por defecto usa
    /// redondeo bancario. Sin decimales: cantidades y plata enteras.</summary>
    private static double Redondo(double v, int dec = 0) => Math.Round(v, dec, MidpointRounding.AwayFromZero);
}
