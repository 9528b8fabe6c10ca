/*
 * Builds a points-program report for a date range. Whenever either date changes, Calcular asks
 * PuntosResultados for a ResultadosPrograma, keeps it in _datos, and rewrites every summary string
 * and the four bound collections from it. The preset commands move both dates while the _cargando
 * flag holds back the in-between recalculation, so only one computation runs. The export commands
 * reuse the last stored result rather than recomputing it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>"Qué nos dejó el programa": volumen, canjes, costo y participación, socios, mes a mes
/// y por medio, sobre el rango. Todo lo mide PuntosResultados, que reparte lo emitido y lo
/// canjeado en el tiempo (los puntos caducan). Acá solo se escribe el resultado.</summary>
public partial class ReporteResultadosPuntosViewModel : ViewModelBase
{
    public const string Titulo = "Resultados del programa";

    /// <summary>true en la pestaña Reportes; false suelto.</summary>
    public bool Embebido { get; init; }
    /// <summary>
    /// Embedded, the view only gets a 10 px gap on top; standalone, it gets 18 px on every side.
    /// </summary>
    public Thickness Margen => Embebido ? new Thickness(0, 10, 0, 0) : new Thickness(18);

    /// <summary>
    /// These computed flags have no change notification of their own; Calcular raises it for them
    /// after refilling the collections.
    /// </summary>
    public bool HayFilas => Filas.Count > 0;
    public bool HayMedios => Medios.Count > 0;
    public bool HayCajeros => Cajeros.Count > 0;

    public ObservableCollection<BarraMesPuntos> Meses { get; } = new();
    public ObservableCollection<BarraMedio> Medios { get; } = new();
    public ObservableCollection<SocioResultadoFila> Filas { get; } = new();
    public ObservableCollection<CajeroPuntos> Cajeros { get; } = new();

    [ObservableProperty] private bool _estadoEsError;

    [ObservableProperty] private string _cVentasSocios = "0";
    [ObservableProperty] private string _cMontoSocios = "$0";
    [ObservableProperty] private string _cTicketSocios = "$0";
    [ObservableProperty] private string _cVentasSin = "0";
    [ObservableProperty] private string _cMontoSin = "$0";
    [ObservableProperty] private string _cTicketSin = "$0";
    [ObservableProperty] private string _cParticipacion = "";
    [ObservableProperty] private string _cFrecuencia = "";

    [ObservableProperty] private string _segmentosTexto = "";

    // El programa, de frente
    [ObservableProperty] private string _wSocios = "0";
    [ObservableProperty] private string _wSociosDetalle = "";
    [ObservableProperty] private string _wActivos = "0";
    [ObservableProperty] private string _wActivosDetalle = "";
    [ObservableProperty] private string _wEmitidos = "0";
    [ObservableProperty] private string _wEmitidosDetalle = "";
    [ObservableProperty] private string _wCanjeados = "0";
    [ObservableProperty] private string _wCanjeadosDetalle = "";
    [ObservableProperty] private string _wSaldoVivo = "0";
    [ObservableProperty] private string _wSaldoVivoDetalle = "";
    [ObservableProperty] private string _wCosto = "0 %";
    [ObservableProperty] private string _wCostoDetalle = "";

    [ObservableProperty] private string _estado = "";

    public ReporteResultadosPuntosViewModel()
    {
        // Se parte con el mes en curso.
        Calcular();
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the first Calcular already sees the
    /// first of the current month through today.
    /// </summary>
    [ObservableProperty]
    private System.DateTime? _desde = new(System.DateTime.Today.Year, System.DateTime.Today.Month, 1);

    [ObservableProperty]
    private System.DateTime? _hasta = System.DateTime.Today;

    private bool _cargando;

    /// <summary>
    /// _cargando stops OnDesdeChanged from computing with the old Hasta. If Hasta is already today,
    /// assigning it again would raise no change, so Calcular is called directly; otherwise the
    /// Hasta setter triggers it.
    /// </summary>
    [RelayCommand]
    private void EsteMes() { _cargando = true; Desde = new(System.DateTime.Today.Year, System.DateTime.Today.Month, 1); _cargando = false; if (Hasta == System.DateTime.Today) Calcular(); else Hasta = System.DateTime.Today; }

    [RelayCommand]
    private void EsteAnio() { _cargando = true; Desde = new(System.DateTime.Today.Year, 1, 1); _cargando = false; if (Hasta == System.DateTime.Today) Calcular(); else Hasta = System.DateTime.Today; }

    /// <summary>
    /// AddMonths(-11) keeps today's day of the month, so the range is not aligned to a month start
    /// and covers parts of twelve calendar months.
    /// </summary>
    [RelayCommand]
    private void UltimosDoce() { _cargando = true; Desde = System.DateTime.Today.AddMonths(-11); _cargando = false; if (Hasta == System.DateTime.Today) Calcular(); else Hasta = System.DateTime.Today; }

    partial void OnDesdeChanged(System.DateTime? value) => Calcular();
    partial void OnHastaChanged(System.DateTime? value) => Calcular();

    /// <summary>
    /// All three use the EmisionFacturas.Cl culture. Pct keeps at most one decimal and drops a zero
    /// one, so 5.0 becomes "5 %".
    /// </summary>
    private static string N(double v) => v.ToString("N0", EmisionFacturas.Cl);
    private static string P(double v) => "$" + N(v);
    private static string Pct(double v) => v.ToString("0.#", EmisionFacturas.Cl) + " %";

    private void Calcular()
    {
        // If a preset is mid-change, a date is cleared, or the range is reversed, nothing is
        // recomputed and the cards, lists and _datos keep their previous values.
        if (_cargando || Desde == null || Hasta == null || Desde > Hasta) return;
        ResultadosPrograma r = PuntosResultados.Calcular(Desde.Value, Hasta.Value);
        _datos = r;

        WSocios = N(r.Socios);
        // The retirements part is added only when there were any.
        WSociosDetalle = N(r.Nuevos) + " nuevos" + (r.Retiros > 0 ? " · " + N(r.Retiros) + " retiros" : "");
        WActivos = N(r.Activos);
        WActivosDetalle = $"{N(r.Inactivos)} sin compra en {r.MesesInactividad} meses";
        WEmitidos = N(r.Emitidos);
        WEmitidosDetalle = r.Vencidos > 0 ? N(r.Vencidos) + " vencidos" : "por compras del período";
        WCanjeados = N(r.Canjeados);
        WCanjeadosDetalle = P(r.CanjeadosPesos) + " en descuentos · tasa " + Pct(r.TasaCanje);
        WSaldoVivo = N(r.SaldoVivo);
        WSaldoVivoDetalle = "= " + P(r.SaldoVivoPesos) + " por canjear";
        WCosto = Pct(r.CostoPct);
        WCostoDetalle = "canjes sobre ventas de socios";

        CVentasSocios = N(r.VentasSocios); CMontoSocios = P(r.MontoSocios); CTicketSocios = P(r.TicketSocios);
        CVentasSin = N(r.VentasSinSocio); CMontoSin = P(r.MontoSinSocio); CTicketSin = P(r.TicketSinSocio);
        CParticipacion = Pct(r.ParticipacionPct) + " de las ventas pasó por el programa";
        // This branch avoids showing an average of purchases per member when no member bought.
        CFrecuencia = r.SociosQueCompraron > 0
            ? N(r.SociosQueCompraron) + " socios compraron, " + r.ComprasPorSocio.ToString("0.0", EmisionFacturas.Cl) + " veces cada uno"
            : "Ningún socio compró en el período";

        // Emitted and redeemed bars share one scale, the largest of either in any month.
        // DefaultIfEmpty(0) keeps Max from throwing when there are no months.
        long tope = r.Meses.Select(m => System.Math.Max(m.Emitidos, m.Canjeados)).DefaultIfEmpty(0).Max();
        Meses.Clear();
        foreach (MesPuntos m in r.Meses)
            Meses.Add(new BarraMesPuntos(m.Mes, N(m.Emitidos), N(m.Canjeados), Alto(m.Emitidos, tope), Alto(m.Canjeados, tope),
                $"{m.Mes}: {N(m.Emitidos)} emitidos · {N(m.Canjeados)} canjeados · {N(m.Socios)} socios compraron"));

        long topeM = r.Medios.Select(m => m.Puntos).DefaultIfEmpty(0).Max();
        Medios.Clear();
        foreach (MedioPuntos m in r.Medios)
            Medios.Add(new BarraMedio(m.Medio, N(m.Puntos), N(m.Compras) + " compras · " + P(m.Monto),
                topeM > 0 ? System.Math.Max(4, (double)m.Puntos / topeM * AnchoBarra) : 4));

        Filas.Clear();
        foreach (SocioResultado s in r.Ranking) Filas.Add(new SocioResultadoFila { S = s });

        Cajeros.Clear();
        foreach (CajeroPuntos c in r.Cajeros) Cajeros.Add(c);

        // Groups the ranking by segment, largest group first, and lowercases each segment name
        // after its count.
        string[] segs = r.Ranking.GroupBy(s => s.Segmento).OrderByDescending(g => g.Count())
            .Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}").ToArray();
        SegmentosTexto = r.Ranking.Count > 0 ? string.Join(" · ", segs) : "";

        // These notifications must come after the collections are refilled so the flags read the
        // new counts.
        foreach (var n in new[] { nameof(HayFilas), nameof(HayMedios), nameof(HayCajeros) })
            OnPropertyChanged(n);
    }

    private const double AltoBarra = 110;   // px: el eje de los meses
    private const double AnchoBarra = 220;  // px: el medio más grande llena la barra

    /// <summary>
    /// A nonzero value always gets at least 4 px so it stays visible, while zero stays at 0. For
    /// example, 30 against a top of 120 gives 27.5 px.
    /// </summary>
    private static double Alto(long v, long tope) => tope <= 0 ? 0 : System.Math.Max(v > 0 ? 4 : 0, (double)v / tope * AltoBarra);

    private void Exportar(string extension, System.Action<string> guardar)
    {
        // Nothing is exported until a calculation has stored a result.
        if (_datos == null) return;
        try
        {
            // The file name carries the current range as dd-MM-yyyy. The caller-supplied writer
            // then saves to the returned path.
            string ruta = Carpetas.RutaLibre($"Resultados del programa {Desde:dd-MM-yyyy} a {Hasta:dd-MM-yyyy}", extension);
            guardar(ruta);
            EstadoEsError = false; Estado = "Guardado en " + Carpetas.ParaMostrar(ruta);
        }
        catch (System.Exception ex) { EstadoEsError = true; Estado = "No se pudo guardar: " + ex.Message; }
    }

    private ResultadosPrograma? _datos;

    /// <summary>
    /// The null-forgiving on _datos relies on Exportar returning early when it is null.
    /// </summary>
    [RelayCommand] private void Excel() => Exportar(".xlsx", r => PuntosResultados.Excel(_datos!, r, Desde!.Value, Hasta!.Value));
    [RelayCommand] private void Pdf() => Exportar(".pdf", r => PuntosResultados.PdfInforme(_datos!, r, Desde!.Value, Hasta!.Value));
}
