/*
 * Recomputes the purchases-and-trends report through PuntosInformes.Calcular whenever the start
 * date, end date or selected member changes, turning the result into summary strings and bar,
 * product and row collections for the view. Each successful calculation also stores the data,
 * range and member name, and the Excel and PDF exports use that stored state. Export outcomes are
 * reported through Estado and EstadoEsError.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Informe "Compras y tendencias" en pantalla, con exportación a Excel y PDF.
/// </summary>
public partial class ReporteTendenciasPuntosViewModel : ViewModelBase
{
    public const string Titulo = "Compras y tendencias";
    private const double AltoBarra = 110d;
    private const double AnchoBarra = 220d;

    /// <summary>
    /// Setting Cliente raises OnClienteChanged, so _cargando stays true until the combo is filled,
    /// leaving the final call as the only calculation. Option 0 stands for all members who
    /// authorized; only members whose Analisis flag is set are listed.
    /// </summary>
    public ReporteTendenciasPuntosViewModel()
    {
        _cargando = true;
        Clientes.Add(new ClienteOpcion(0, "Todos los que autorizaron"));
        foreach (var s in PuntosInformes.Socios(DateTime.Today, DateTime.Today).Where(s => s.Analisis))
            Clientes.Add(new ClienteOpcion(s.ClienteId, s.Nombre));
        Cliente = Clientes[0];
        _cargando = false;
        Calcular();
    }

    public ObservableCollection<ClienteOpcion> Clientes { get; } = new();
    public ObservableCollection<BarraMes> Meses { get; } = new();
    public ObservableCollection<BarraCategoria> Categorias { get; } = new();
    public ObservableCollection<ProductoCompras> Productos { get; } = new();
    public ObservableCollection<TendenciaFila> Filas { get; } = new();
    // Arranca en el año en curso.
    [ObservableProperty] private DateTime? desde = new DateTime(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime? hasta = DateTime.Today;
    [ObservableProperty] private ClienteOpcion? cliente;
    [ObservableProperty] private string wCompras = "0";
    [ObservableProperty] private string wMonto = "$0";
    [ObservableProperty] private string wPromedio = "$0";
    [ObservableProperty] private string wCada = "-";
    [ObservableProperty] private string wProxima = "-";
    [ObservableProperty] private string tendencia = "";
    public bool HayTendencia => Tendencia.Length > 0;
    [ObservableProperty] private string avisoPermiso = "";
    public bool HayAviso => AvisoPermiso.Length > 0;
    [ObservableProperty] private string estado = "";
    [ObservableProperty] private bool estadoEsError;
    public bool HayFilas => Filas.Count > 0;
    private TendenciasPuntos? _datos;
    private DateTime _datosDesde, _datosHasta;
    private string _datosCliente = "";
    // Mientras se rellena el combo de socios no se calcula.
    private bool _cargando;

    partial void OnDesdeChanged(DateTime? value) => Calcular();
    partial void OnHastaChanged(DateTime? value) => Calcular();
    partial void OnClienteChanged(ClienteOpcion? value) => Calcular();
    /// <summary>
    /// HayTendencia and HayAviso are derived, so they need their own change notifications.
    /// </summary>
    partial void OnTendenciaChanged(string value) => OnPropertyChanged(nameof(HayTendencia));
    partial void OnAvisoPermisoChanged(string value) => OnPropertyChanged(nameof(HayAviso));

    [RelayCommand]
    private void EsteAnio()
    {
        // Each setter triggers Calcular on its own, so one command can calculate twice; a call
        // with an inverted intermediate range is skipped.
        Desde = new DateTime(DateTime.Today.Year, 1, 1);
        Hasta = DateTime.Today;
    }

    [RelayCommand]
    private void UltimosDoce()
    {
        // Going back eleven months from today, with today included, spans twelve calendar months.
        Desde = DateTime.Today.AddMonths(-11);
        Hasta = DateTime.Today;
    }

    /// <summary>
    /// Thousands separators and no decimals, using the EmisionFacturas.Cl culture.
    /// </summary>
    private static string N(double v) => v.ToString("N0", EmisionFacturas.Cl);

    private void Calcular()
    {
        // A skipped call keeps the previous results and snapshot, so exports still match the last
        // valid range.
        if (_cargando || Desde is null || Hasta is null || Desde > Hasta) return;
        var t = PuntosInformes.Calcular(Desde.Value, Hasta.Value, Cliente?.Id ?? 0);
        // Snapshot used by the exports.
        _datos = t;
        _datosDesde = Desde.Value;
        _datosHasta = Hasta.Value;
        _datosCliente = Cliente?.Nombre ?? "";
        WCompras = N(t.Compras);
        WMonto = "$" + N(t.Monto);
        WPromedio = "$" + N(t.Promedio);
        WCada = PuntosInformes.TextoDias(t.CadaDias);
        WProxima = PuntosInformes.TextoFecha(t.Proxima);
        Tendencia = t.Tendencia;
        AvisoPermiso = t.SinAutorizacion > 0
            ? $"{t.SinAutorizacion} socio(s) no autorizaron el análisis de sus compras: no aparecen aquí."
            : "";

        // Heights scale to the largest month amount over 110. With a largest amount of 1000, a
        // month of 500 gets 55, and a month of 20 gets 4 instead of 2.2. Zero months stay at 0,
        // and DefaultIfEmpty keeps Max from throwing when there are no months.
        var maxMes = t.Meses.Select(m => m.Monto).DefaultIfEmpty(0).Max();
        Meses.Clear();
        foreach (var m in t.Meses)
            Meses.Add(new BarraMes(m.Mes, N(m.Compras), "$" + N(m.Monto),
                maxMes > 0 ? Math.Max(m.Monto > 0 ? 4 : 0, m.Monto / maxMes * AltoBarra) : 0,
                $"{m.Mes}: {N(m.Compras)} compra(s) · ${N(m.Monto)}"));
        // Widths scale to the largest percentage over 220, with a floor of 4. With a largest value
        // of 50 %, a category at 10 % gets 44.
        var maxCat = t.Categorias.Select(c => c.Pct).DefaultIfEmpty(0).Max();
        Categorias.Clear();
        foreach (var c in t.Categorias)
            Categorias.Add(new BarraCategoria(c.Nombre, "$" + N(c.Monto), c.Pct.ToString("0.#", EmisionFacturas.Cl) + " %",
                maxCat > 0 ? Math.Max(4, c.Pct / maxCat * AnchoBarra) : 0));

        Productos.Clear();
        foreach (var p in t.Productos) Productos.Add(p);
        Filas.Clear();
        foreach (var c in t.Clientes)
            Filas.Add(new TendenciaFila { F = c });
        // Refilling Filas does not raise HayFilas by itself.
        OnPropertyChanged(nameof(HayFilas));
    }

    private void Exportar(string extension, Action<string> guardar)
    {
        // Does nothing until one calculation has succeeded.
        if (_datos is null) return;
        try
        {
            // The file name comes from the stored range, not the current pickers.
            var ruta = Carpetas.RutaLibre($"Compras y tendencias {_datosDesde:dd-MM-yyyy} a {_datosHasta:dd-MM-yyyy}", extension);
            guardar(ruta);
            EstadoEsError = false;
            Estado = "Guardado en " + Carpetas.ParaMostrar(ruta);
        }
        catch (Exception ex) { EstadoEsError = true; Estado = "No se pudo guardar: " + ex.Message; }
    }

    /// <summary>
    /// _datos is non-null here because Exportar returns before calling the writer otherwise.
    /// </summary>
    [RelayCommand]
    private void Excel() =>
        Exportar(".xlsx", r => PuntosInformes.Excel(_datos!, r, _datosDesde, _datosHasta));

    /// <summary>
    /// Only the PDF also receives the member name.
    /// </summary>
    [RelayCommand]
    private void Pdf() =>
        Exportar(".pdf", r => PuntosInformes.PdfInforme(_datos!, r, _datosDesde, _datosHasta, _datosCliente));
}
