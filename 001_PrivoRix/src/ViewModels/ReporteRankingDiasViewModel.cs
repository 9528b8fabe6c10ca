/*
 * Builds the weekday and hour-of-day sales rankings from the ventas table in two independent
 * halves: amount totals filtered by Desde/Hasta, and sale counts filtered by
 * DesdeCount/HastaCount. Each half runs two grouped SQLite queries, turns the rows into bar charts
 * and picks a best day and a best hour for the summary fields. The constructor sets both date
 * ranges while the loading flag is raised, so the change handlers stay quiet, and then loads each
 * half once. After that, changing a date reloads only its own half, and Refrescar reloads both
 * unless it is called within two seconds of construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class ReporteRankingDiasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas" };

    public const string Flag = "rep_rank_dia_hora";
    private readonly DateTime _abiertaEn;   // anti-eco: Refrescar no recarga en los primeros segundos

    /// <summary>
    /// Indexed by SQLite's strftime('%w') value, where 0 is Sunday, so each query row maps straight
    /// to a day name.
    /// </summary>
    private static readonly string[] NombresDia = { "domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado" };
    // Orden lun..dom (indices 0=Dom..6=Sab)
    private static readonly int[] OrdenSemana = { 1, 2, 3, 4, 5, 6, 0 };

    // Solo boletas y facturas que no estén anuladas.
    // UPPER(REPLACE(...'ó'...)) = normalizar Ó/ó.
    private const string Filtro =
        "UPPER(REPLACE(tipo_documento, 'ó', 'Ó')) IN ('BOLETA', 'FACTURA ELECTRÓNICA', 'FACTURA') AND " +
        "UPPER(TRIM(estado_documento)) <> 'ANULADO'";

    [ObservableProperty] private int _pestania;
    /// <summary>
    /// Date range for the amount half; Dias and Rango treat a null end as today.
    /// </summary>
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private Grafico? _graficoDia;
    [ObservableProperty] private Grafico? _graficoHora;
    /// <summary>
    /// Separate range for the count half, so each half filters on its own dates.
    /// </summary>
    [ObservableProperty] private DateTime? _desdeCount;
    [ObservableProperty] private DateTime? _hastaCount;
    [ObservableProperty] private Grafico? _graficoDiaCount;
    [ObservableProperty] private Grafico? _graficoHoraCount;

    // Colores por serie (paleta clara coherente con el resto de los reportes)
    private const string ColorChart = "#36A2EB";   // azul cielo

    public ReporteRankingDiasViewModel()
    {
        // Both ranges default to the first of the current month through today; on the 17th that is
        // the 1st to the 17th, a 17-day span.
        var hoy = DateTime.Today;
        var primero = new DateTime(hoy.Year, hoy.Month, 1);
        // Inicializo ambos set de filtros antes de habilitar los setters.
        _cargando = true;
        Desde = primero; Hasta = hoy;
        DesdeCount = primero; HastaCount = hoy;
        // The flag is cleared only after all four setters have run; otherwise each setter would
        // trigger its own reload.
        _cargando = false;
        CargarTotales();
        CargarCantidad();
        // Stamped after the initial loads, so the two-second guard in Refrescar starts counting
        // once the first load has finished.
        _abiertaEn = DateTime.Now;
    }

    // Se recarga sola con datos frescos. 2 segundos de guardia anti-eco.
    public bool PuedeRefrescarSolo => true;
    public void Refrescar()
    {
        // Ignores refresh requests within two seconds of construction, since the constructor has
        // just loaded the same data.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        CargarTotales();
        CargarCantidad();
    }

    [ObservableProperty] private string _mejorDia = "";
    [ObservableProperty] private string _mejorDiaTotal = "$0";
    [ObservableProperty] private string _mejorHora = "00:00";
    [ObservableProperty] private string _mejorHoraPromedio = "$0";

    [ObservableProperty] private string _mejorDiaCount = "";
    [ObservableProperty] private string _mejorDiaCountTotal = "0";
    [ObservableProperty] private string _mejorHoraCount = "00:00";
    [ObservableProperty] private string _mejorHoraCountTotal = "0";

    private bool _cargando;

    /// <summary>Días que abarca el rango (inclusivo), para promediar las ventas por hora.</summary>
    private static int Dias(DateTime? desde, DateTime? hasta)
    {
        // Null ends count as today, and only the date part is used. Math.Abs keeps the span
        // positive if the ends are swapped; the 1st to the 10th gives 9 + 1 = 10 days.
        var d = (desde ?? DateTime.Today).Date;
        var h = (hasta ?? DateTime.Today).Date;
        return (int)Math.Abs((h - d).TotalDays) + 1;
    }

    /// <summary>
    /// Dates are formatted as yyyy-MM-dd so they compare as text against SQLite's date(fecha),
    /// which returns that form; the cast to object gives both tuples the same type.
    /// </summary>
    private static (string, object)[] Rango(DateTime? desde, DateTime? hasta) => new[]
    {
        ("$desde", (desde ?? DateTime.Today).ToString("yyyy-MM-dd")),
        ("$hasta", (object)(hasta ?? DateTime.Today).ToString("yyyy-MM-dd")),
    };

    /// <summary>
    /// Builds a single-series bar chart in the shared colour; EsMoneda is false for both the amount
    /// charts and the count charts.
    /// </summary>
    private static Grafico Barras(string titulo, List<string> etiquetas, List<double> valores) => new()
    {
        Tipo = TipoGrafico.Barras,
        Titulo = titulo,
        EsMoneda = false,
        Etiquetas = etiquetas,
        Series = { new SerieGrafico { Nombre = titulo, Color = ColorChart, Valores = valores } },
    };

    private void CargarTotales()
    {
        // Length of the amount range, used below as the divisor for the per-hour average.
        int diasRango = Dias(Desde, Hasta);

        // Both queries share this connection, which is disposed when the method returns.
        using var conexion = Db.Open();

        var porDia = new Dictionary<int, double>();
        // Groups by the strftime('%w') weekday number; a weekday with no matching sales returns no
        // row.
        var sql_d = @"
                SELECT CAST(strftime('%w', fecha) AS INTEGER) AS dia, SUM(total) AS ventas_total
                  FROM ventas
                 WHERE date(fecha) BETWEEN $desde AND $hasta AND " + Filtro + @"
                 GROUP BY dia";
        foreach (var d in Db.Query(conexion, sql_d, Rango(Desde, Hasta)))
            porDia[Convert.ToInt32(d["dia"] ?? 0)] = Convert.ToDouble(d["ventas_total"] ?? 0);

        var porHora = new List<(int hora, double total)>();
        var sql_h = @"
                SELECT CAST(strftime('%H', fecha) AS INTEGER) AS hora, SUM(total) AS ventas_total
                  FROM ventas
                 WHERE date(fecha) BETWEEN $desde AND $hasta AND " + Filtro + @"
                 GROUP BY hora
                 ORDER BY hora";
        foreach (var d in Db.Query(conexion, sql_h, Rango(Desde, Hasta)))
            porHora.Add((Convert.ToInt32(d["hora"] ?? 0), Convert.ToDouble(d["ventas_total"] ?? 0)));

        // Keeps the Monday-to-Sunday order and drops weekdays with no row, so the chart shows no
        // zero bars.
        var dias = OrdenSemana.Where(porDia.ContainsKey).ToList();   // lun..dom
        GraficoDia = Barras("Ventas por Día de la Semana",
            dias.Select(d => NombresDia[d]).ToList(),
            dias.Select(d => porDia[d]).ToList());
        GraficoHora = Barras("Ventas Totales por Hora del Día",
            porHora.Select(h => $"{h.hora:00}:00").ToList(),
            porHora.Select(h => h.total).ToList());

        // Because the comparison is a strict > starting from 0, ties keep the earlier day in
        // Monday-first order. With no positive totals, the day stays empty and the total stays $0.
        string mejorDia = ""; double mejorDiaVal = 0;
        foreach (var d in dias)
            if (porDia[d] > mejorDiaVal) { mejorDiaVal = porDia[d]; mejorDia = NombresDia[d]; }

        int mejorHora = 0; double mejorPromedioHora = 0;
        foreach (var (hora, total) in porHora)
        {
            // Averages over every day in the range, not only days with sales: 500000 in hour 13
            // over 10 days gives 50000. Every hour uses the same divisor, so the winner is the
            // hour with the highest total. Ties keep the earliest hour because the rows come
            // ordered by hora.
            double promedio = total / diasRango;
            if (promedio > mejorPromedioHora) { mejorPromedioHora = promedio; mejorHora = hora; }
        }

        MejorDia = mejorDia;
        MejorDiaTotal = RepVentasComun.Clp(mejorDiaVal);
        MejorHora = $"{mejorHora:00}:00";
        MejorHoraPromedio = RepVentasComun.Clp(mejorPromedioHora);
    }

    private void CargarCantidad()
    {
        // Same shape as CargarTotales, but uses COUNT(*) over DesdeCount/HastaCount and keeps the
        // counts as long, converting them to double only for the charts.
        using var conexion = Db.Open();

        var porDia = new Dictionary<int, long>();
        var sql_dc = @"
                SELECT CAST(strftime('%w', fecha) AS INTEGER) AS dia, COUNT(*) AS ventas_count
                  FROM ventas
                 WHERE date(fecha) BETWEEN $desde AND $hasta AND " + Filtro + @"
                 GROUP BY dia";
        foreach (var d in Db.Query(conexion, sql_dc, Rango(DesdeCount, HastaCount)))
            porDia[Convert.ToInt32(d["dia"] ?? 0)] = Convert.ToInt64(d["ventas_count"] ?? 0);

        var porHora = new List<(int hora, long cantidad)>();
        var sql_hc = @"
                SELECT CAST(strftime('%H', fecha) AS INTEGER) AS hora, COUNT(*) AS ventas_count
                  FROM ventas
                 WHERE date(fecha) BETWEEN $desde AND $hasta AND " + Filtro + @"
                 GROUP BY hora
                 ORDER BY hora";
        foreach (var d in Db.Query(conexion, sql_hc, Rango(DesdeCount, HastaCount)))
            porHora.Add((Convert.ToInt32(d["hora"] ?? 0), Convert.ToInt64(d["ventas_count"] ?? 0)));

        // Sin relleno a 7 ⇒ días y un punto por hora CON datos (etiquetas sin huecos ni 0).
        var dias = OrdenSemana.Where(porDia.ContainsKey).ToList();   // lun..dom
        GraficoDiaCount = Barras("Cantidad de Ventas por Día de la Semana",
            dias.Select(d => NombresDia[d]).ToList(),
            dias.Select(d => (double)porDia[d]).ToList());
        GraficoHoraCount = Barras("Cantidad de Ventas por Hora del Día",
            porHora.Select(h => $"{h.hora:00}:00").ToList(),
            porHora.Select(h => (double)h.cantidad).ToList());

        string mejorDiaCount = ""; long mejorDiaCountVal = 0;
        foreach (var d in dias)
            if (porDia[d] > mejorDiaCountVal) { mejorDiaCountVal = porDia[d]; mejorDiaCount = NombresDia[d]; }

        // Unlike the amount half, the best hour here is ranked by raw count, not averaged over
        // days; ties keep the earliest hour.
        int mejorHoraCount = 0; long mejorHoraCountVal = 0;
        foreach (var (hora, cant) in porHora)
            if (cant > mejorHoraCountVal) { mejorHoraCountVal = cant; mejorHoraCount = hora; }

        MejorDiaCount = mejorDiaCount;
        MejorDiaCountTotal = mejorDiaCountVal.ToString();
        MejorHoraCount = $"{mejorHoraCount:00}:00";
        MejorHoraCountTotal = mejorHoraCountVal.ToString();
    }

    /// <summary>
    /// Called by the toolkit-generated setters after a value changes. Each date reloads only its
    /// own half, and nothing reloads while the constructor is setting the defaults.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) { if (!_cargando) CargarTotales(); }
    partial void OnHastaChanged(DateTime? value) { if (!_cargando) CargarTotales(); }
    partial void OnDesdeCountChanged(DateTime? value) { if (!_cargando) CargarCantidad(); }
    partial void OnHastaCountChanged(DateTime? value) { if (!_cargando) CargarCantidad(); }
}
