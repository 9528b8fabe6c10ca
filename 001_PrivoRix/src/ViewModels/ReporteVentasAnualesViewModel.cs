using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

/// <summary>
/// Ventas Anuales: comparativo multianual, gráfico, ventas/año y ranking de clientes.
/// </summary>
public partial class ReporteVentasAnualesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Feature key for this report; the code here never reads it.
    /// </summary>
    public const string Flag = "rep_ventas_a";
    /// <summary>
    /// Names only the ventas table, which is the one table Cargar queries.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = ["ventas"];

    private readonly DateTime _abiertaEn;
    public bool PuedeRefrescarSolo => true;
    /// <summary>
    /// A refresh is ignored within two seconds of _abiertaEn; _abiertaEn is set after the
    /// constructor's first load, so that load is not immediately repeated. Otherwise it rebuilds
    /// all three tabs from the database.
    /// </summary>
    public void Refrescar() { if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return; Cargar(); }

    // ---- Filtros ----
    public List<int> Anios { get; }
    [ObservableProperty] private int _anioSel;
    [ObservableProperty] private int _pestania;
    private int _anio;

    public ReporteVentasAnualesViewModel()
    {
        // The year list is filled once here and never reloaded, so a year that gains its first
        // sales later is not offered until a new instance is created.
        Anios = RepVentasComun.AniosConVentas();
        // An empty database still gets one selectable year, so the Max calls below and in
        // Consultar never run on an empty list.
        if (Anios.Count == 0) Anios.Add(DateTime.Today.Year);
        AnioSel = Anios.Max();
        Consultar();
        _abiertaEn = DateTime.Now;
    }

    [RelayCommand]
    private void Consultar()
    {
        // The year actually loaded must be in Anios; an unknown selection falls back to the newest
        // year. With Anios [2022, 2023] and AnioSel 2019, _anio becomes 2023.
        _anio = Anios.Contains(AnioSel) ? AnioSel : Anios.Max();
        // Writes the corrected year back so the selector shows the year that was loaded.
        if (AnioSel != _anio) AnioSel = _anio;   // fija el año
        Cargar();
    }

    // ---- Resultados ----
    [ObservableProperty] private string _tituloComparativo = "";
    [ObservableProperty] private string _encabezado1 = "";
    [ObservableProperty] private string _encabezado2 = "";
    [ObservableProperty] private string _encabezado3 = "";
    [ObservableProperty] private IReadOnlyList<ComparativoAnualRow> _filasComparativo = Array.Empty<ComparativoAnualRow>();
    [ObservableProperty] private Grafico? _graficoComparativo;

    [ObservableProperty] private IReadOnlyList<TotalAnualRow> _filasHistorico = Array.Empty<TotalAnualRow>();
    [ObservableProperty] private Grafico? _graficoHistorico;

    [ObservableProperty] private string _tituloRanking = "";
    [ObservableProperty] private IReadOnlyList<TotalAnualRow> _filasRanking = Array.Empty<TotalAnualRow>();

    /// <summary>Tres colores distintos por año del comparativo multianual.</summary>
    public static readonly string[] ColoresComparativo = { "#D92626", "#D9D926", "#26D926" };

    private void Cargar()
    {
        // Comparison window centred on the chosen year. With _anio 2023 this is 2022, 2023 and
        // 2024, and the next year may have no sales at all.
        int[] anioComp = { _anio - 1, _anio, _anio + 1 };
        // One zeroed 12-slot array per comparison year, indexed by month minus one, so months
        // without sales show 0.
        var multi = anioComp.ToDictionary(a => a, _ => new double[12]);
        var historico = new List<(int Anio, double Total)>();
        var ranking = new List<(string Nombre, double Total)>();

        using (var conn = Db.Open())
        {
            // Ventas × mes para los 3 años del comparativo.
            foreach (var a in anioComp)
                foreach (var x in Db.Query(conn, $@"
                    SELECT CAST(strftime('%m', fecha) AS INTEGER) AS mes, SUM(total) AS total_ventas
                      FROM ventas
                     WHERE {RepVentasComun.FiltroVentas}
                       AND strftime('%Y', fecha) = $yy
                     GROUP BY mes",
                    ("$yy", a.ToString("0000"))))
                {
                    // A missing month value becomes 0 and then fails the range check below, so it
                    // is skipped rather than stored.
                    int mes = Convert.ToInt32(x["mes"] ?? 0);
                    // Uses += rather than assignment, so rows repeating a month add up instead of
                    // overwriting each other.
                    if (mes is >= 1 and <= 12) multi[a][mes - 1] += Convert.ToDouble(x["total_ventas"] ?? 0);
                }

            // Total por año (histórico).
            foreach (var x in Db.Query(conn, $@"
                SELECT CAST(strftime('%Y', fecha) AS INTEGER) AS anio, SUM(total) AS total_anual
                  FROM ventas
                 WHERE {RepVentasComun.FiltroVentas}
                 GROUP BY anio
                 ORDER BY anio"))
                historico.Add((Convert.ToInt32(x["anio"] ?? 0), Convert.ToDouble(x["total_anual"] ?? 0)));

            // Ranking: top 40 clientes del año seleccionado.
            foreach (var x in Db.Query(conn, $@"
                SELECT IFNULL(NULLIF(razon_social, ''), '-') AS nombre,
                       SUM(total) AS total_ventas
                  FROM ventas
                 WHERE {RepVentasComun.FiltroVentas}
                   AND strftime('%Y', fecha) = $yr
                 GROUP BY IFNULL(NULLIF(razon_social, ''), '-') COLLATE NOCASE
                 ORDER BY total_ventas DESC
                 LIMIT 40",
                ("$yr", _anio.ToString("0000"))))
                ranking.Add((Convert.ToString(x["nombre"]) ?? "-", Convert.ToDouble(x["total_ventas"] ?? 0)));
        }

        // Pestaña 1: Comparativo multianual + gráfico.
        TituloComparativo = "Comparativo multianual: " + string.Join(", ", anioComp);
        Encabezado1 = anioComp[0].ToString();
        Encabezado2 = anioComp[1].ToString();
        Encabezado3 = anioComp[2].ToString();

        // One row per month in calendar order, taking each column in the same order as the three
        // headers.
        var filasComp = Enumerable.Range(0, 12).Select(i => new ComparativoAnualRow
        {
            Mes = RepVentasComun.MesesCortos[i],
            Anio1 = RepVentasComun.Clp(multi[anioComp[0]][i]),
            Anio2 = RepVentasComun.Clp(multi[anioComp[1]][i]),
            Anio3 = RepVentasComun.Clp(multi[anioComp[2]][i])
        }).ToList();
        // The TOTAL row sums the raw doubles of the twelve months and formats the result once,
        // rather than adding already formatted text.
        filasComp.Add(new ComparativoAnualRow
        {
            Mes = "TOTAL",
            EsTotal = true,
            Anio1 = RepVentasComun.Clp(multi[anioComp[0]].Sum()),
            Anio2 = RepVentasComun.Clp(multi[anioComp[1]].Sum()),
            Anio3 = RepVentasComun.Clp(multi[anioComp[2]].Sum())
        });
        FilasComparativo = filasComp;

        var gc = new Grafico
        {
            Tipo = TipoGrafico.Linea,
            Titulo = TituloComparativo,
            EsMoneda = false,
            Etiquetas = RepVentasComun.MesesCortos.ToList()
        };
        // Series colour comes from ColoresComparativo by position, so that array needs at least as
        // many entries as anioComp.
        for (int i = 0; i < anioComp.Length; i++)
        {
            gc.Series.Add(new SerieGrafico
            {
                Nombre = "Año " + anioComp[i],
                Color = ColoresComparativo[i],
                Valores = multi[anioComp[i]].ToList()
            });
        }
        GraficoComparativo = gc;

        // Pestaña 2: Ventas/Año + gráfico.
        FilasHistorico = historico.Select(h => new TotalAnualRow
        {
            Nombre = h.Anio.ToString(),
            Total = RepVentasComun.Clp(h.Total)
        }).Append(new TotalAnualRow
        {
            Nombre = "TOTAL",
            Total = RepVentasComun.Clp(historico.Sum(h => h.Total)),
            EsTotal = true
        }).ToList();

        // Bars follow the historical query's ascending year order, with one bar per year that has
        // sales. The year 0 label can appear only if the query returns a null year.
        GraficoHistorico = new Grafico
        {
            Tipo = TipoGrafico.Barras,
            Titulo = "Ventas/Año",
            EsMoneda = false,
            Etiquetas = historico.Select(h => h.Anio.ToString()).ToList(),
            Series = { new SerieGrafico { Nombre = "Ventas/Año", Color = "#00A2FF", Valores = historico.Select(h => h.Total).ToList() } }
        };

        // Pestaña 3: Top clientes del año.
        TituloRanking = $"Top 40 de Clientes (Año {_anio})";
        // The closing total adds only the listed top 40 clients, not every client in the year,
        // which is why its label says Top 40.
        FilasRanking = ranking.Select(r => new TotalAnualRow
        {
            Nombre = r.Nombre,
            Total = RepVentasComun.Clp(r.Total)
        }).Append(new TotalAnualRow
        {
            Nombre = "TOTAL (Top 40)",
            Total = RepVentasComun.Clp(ranking.Sum(r => r.Total)),
            EsTotal = true
        }).ToList();
    }
}

/// <summary>
/// Display row holding an already formatted date and sales amount.
/// </summary>
public class VentaDiariaRow
{
    public string Fecha { get; init; } = "";
    public string Ventas { get; init; } = "";
}

/// <summary>Helpers compartidos por los informes de ventas.</summary>
public static class RepVentasComun
{
    /// <summary>Venta documentada válida: no-nota (es_venta = 1) y no anulada.</summary>
    public const string FiltroVentas = "es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'";

    /// <summary>
    /// Formats an amount with a leading dollar sign and the number formatting of InvComun.N0.
    /// </summary>
    public static string Clp(double v) => "$" + N0(v);
    public static string N0(double v) => InvComun.N0(v);
    public static readonly string[] MesesLargos = { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
        "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };
    /// <summary>
    /// Short month labels, indexed 0 for January through 11 for December, matching the slots of the
    /// monthly arrays in Cargar.
    /// </summary>
    public static readonly string[] MesesCortos = { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

    /// <summary>Primer año del combo: el primero con ventas, o el actual si no hay.</summary>
    public static int MinAnio => Math.Min(AniosConVentas().DefaultIfEmpty(DateTime.Today.Year).Min(), DateTime.Today.Year);
    /// <summary>Último año del combo: el actual, o el último con ventas si es posterior.</summary>
    public static int MaxAnio => Math.Max(AniosConVentas().DefaultIfEmpty(DateTime.Today.Year).Max(), DateTime.Today.Year);

    /// <summary>Años con ventas registradas (para cargar combos de filtro).</summary>
    public static List<int> AniosConVentas()
    {
        // Each call opens its own connection. MinAnio and MaxAnio each call this method, so
        // reading both runs the query twice.
        using var conn = Db.Open();
        // Unlike FiltroVentas, this query does not exclude annulled documents, so a year whose
        // only sales were annulled is still listed. Years that read as 0 or less are dropped.
        // Example: sales in 2019 and 2021 give [2019, 2021].
        return Db.Query(conn, @"SELECT DISTINCT CAST(strftime('%Y', fecha) AS INTEGER) AS anio
                                FROM ventas WHERE es_venta = 1 AND fecha IS NOT NULL
                               ORDER BY anio")
                 .Select(r => Convert.ToInt32(r["anio"] ?? 0))
                 .Where(a => a > 0).ToList();
    }
}
