using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels;

/// <summary>
/// "Ventas Diarias" (<c>rep_ventas_d</c>). Replica fielmente:
///   · SP <c>6vd_listar_ventas_del_mes</c> (ventas.lista.php) → la pantalla envía mes + año.
///   · SP <c>4drg_gestion_ventas_observaciones</c> (id 6, ventas.php del grafico) → la
///     tabla diaria y la serie del gráfico. Misma cláusula WHERE del SP:
///     <c>es_venta=1 AND estado_documento != "ANULADO"</c>, filtrado por mes y por año.
///
/// La tabla muestra solo los días con venta, agrupados como el grafico.php:
/// <c>"dd-MM-yyyy Dom"</c> y el total <c>"$…"</c> (<c>$nf(…, 0, '', '.')</c>).
/// El mes trae 12 ítems (enero..diciembre) y el año, los años que realmente
/// tienen ventas.
/// </summary>
public partial class ReporteVentasDiariasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Flag = "rep_ventas_d";

    /// <summary>Para que <see cref="Refrescar"/> no se pase la apertura.</summary>
    private readonly DateTime _abiertaEn;

    /// <summary>Tablas cuyos cambios disparan el refresco.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas" };

    public ReporteVentasDiariasViewModel()
    {
        Anios = RepVentasComun.AniosConVentas();
        var hoy = DateTime.Today;
        int anio = hoy.Year;
        // If the current year has no sales, the first year in the list is chosen instead. With no
        // sales at all, the current year is added so the combo is never empty.
        if (Anios.Count > 0 && !Anios.Contains(anio)) anio = Anios[0];
        if (Anios.Count == 0) Anios.Add(anio);

        MesSel = Meses[hoy.Month - 1];
        AnioSel = anio;
        Consultar();
        // This is set after the first query, so the two-second window is counted from when loading
        // finished, not from when the constructor started.
        _abiertaEn = DateTime.Now;
    }

    /// <summary>Es un reporte del día.</summary>
    public bool PuedeRefrescarSolo => true;

    /// <summary>Rehace la consulta solo, como el grafico.js.</summary>
    public void Refrescar()
    {
        // Changes reported right after opening are ignored for two seconds, because the
        // constructor has just loaded the same data. Without this, the first notification would
        // run the query a second time.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        // Cargar reuses _mes and _anio from the last Consultar. A live refresh therefore keeps the
        // month the user already queried, even if the combos have changed and not yet been
        // applied.
        Cargar();   // NO Consultar(): no debe tocar la selección del usuario.
    }

    // ─── Filtros ────────────────────────────────────────────────
    public List<ComboItem> Meses { get; } = RepVentasComun.MesesLargos
        .Select((m, i) => new ComboItem(i + 1, m)).ToList();

    public List<int> Anios { get; }

    [ObservableProperty] private ComboItem? _mesSel;
    [ObservableProperty] private int _anioSel;

    // ─── Resultado ──────────────────────────────────────────────
    [ObservableProperty] private IReadOnlyList<VentaDiariaRow> _filas = System.Array.Empty<VentaDiariaRow>();
    [ObservableProperty] private string _totalGeneral = "$0";
    [ObservableProperty] private bool _hayDatos;

    /// <summary>La gráfica al lado de la tabla.</summary>
    [ObservableProperty] private Grafico? _grafico;

    // El php no hace nada si venta_mes o venta_anio vienen vacíos.
    private int _mes, _anio;

    [RelayCommand]
    private void Consultar()
    {
        _mes = (int?)MesSel?.Id ?? DateTime.Today.Month;
        // An Id outside 1..12 falls back to the current month so that new DateTime in Cargar does
        // not throw.
        if (_mes is < 1 or > 12) _mes = DateTime.Today.Month;
        // A year of 0 or less falls back to the current year.
        _anio = AnioSel > 0 ? AnioSel : DateTime.Today.Year;
        Cargar();
    }

    private void Cargar()
    {
        var inicio = new DateTime(_anio, _mes, 1);
        // Last day of the month. For example, February 2024 gives 2024-02-29, and fin.Day = 29 is
        // the upper limit for day numbers.
        var fin = inicio.AddMonths(1).AddDays(-1);

        var filas = new List<VentaDiariaRow>();
        var dias = new List<string>();
        var valores = new List<double>();
        double totalGeneral = 0;

        using (var con = Db.Open())
        {
            // SUM por día. Solo tienen línea los días con venta, igual que las
            // fechas_ventas del SP; cada grupo es un día, así que no aparecen
            // los días sin venta (la serie queda por día con venta).
            var rows = Db.Query(con, @"
                SELECT CAST(strftime('%d', fecha) AS INTEGER) AS dia,
                       SUM(total) AS total_dia
                  FROM ventas
                 WHERE fecha BETWEEN $ini AND $fin
                   AND es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'
                 GROUP BY dia
                 ORDER BY dia",
                ("$ini", inicio.ToString("yyyy-MM-dd") + " 00:00:00"),
                ("$fin", fin.ToString("yyyy-MM-dd") + " 23:59:59"));

            // Rows arrive ordered by day, so the table rows, the labels and the chart values stay
            // index-aligned. The chart has one bar per day with sales; days without sales get no
            // bar.
            foreach (var r in rows)
            {
                int dia = Convert.ToInt32(r["dia"] ?? 0);
                // Day numbers outside 1..last day of the month are dropped. Without this check,
                // new DateTime below would throw.
                if (dia < 1 || dia > fin.Day) continue;   // por si todo viniera corrido
                var total = Convert.ToDouble(r["total_dia"] ?? 0);
                var f = new DateTime(_anio, _mes, dia);
                totalGeneral += total;
                filas.Add(new VentaDiariaRow
                {
                    Fecha = f.ToString("dd-MM-yyyy") + " " + DiasSemana[(int)f.DayOfWeek],
                    Ventas = RepVentasComun.Clp(total),
                });
                // Chart label as day/month. For example, day 5 of March gives "05/03".
                dias.Add($"{dia:00}/{_mes:00}");
                valores.Add(total);
            }
        }

        Filas = filas;
        // The month total is the sum of the daily totals that were kept. Days dropped by the range
        // check above do not count.
        TotalGeneral = RepVentasComun.Clp(totalGeneral);
        HayDatos = filas.Count > 0;

        Grafico = new Grafico
        {
            Tipo = TipoGrafico.Barras,
            Titulo = "Ventas Diarias",
            EsMoneda = true,
            Etiquetas = dias,
            Series = { new SerieGrafico { Nombre = "Ventas Diarias", Color = "#36A2EB", Valores = valores } }
        };
    }

    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday = 0. The order must stay Sunday first.
    /// </summary>
    private static readonly string[] DiasSemana =
        { "Dom", "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb" };   // date('w') de PHP: 0=Dom
}

/// <summary>Una lista de precios con sus documentos y totales.</summary>
public class VentaListaFila
{
    /// <summary>Id de la lista.</summary>
    public long ListaId { get; init; }

    /// <summary>Documentos emitidos con esta lista — el <c>"count(*)"</c> del SP.</summary>
    public long Documentos { get; init; }

    /// <summary>Clientes distintos en la lista.</summary>
    public long Clientes { get; init; }

    /// <summary>Con impuestos.</summary>
    public double Total { get; init; }

    /// <summary>Sin impuestos.</summary>
    public double Neto { get; init; }

    /// <summary>Porcentaje del total.</summary>
    public double Pct { get; init; }

    /// <summary>Porcentaje en texto.</summary>
    public string PctTexto => Pct.ToString("0.#", RankingBloque.Cl) + "%";

    /// <summary>Texto de Docs.</summary>
    public string DocumentosTexto => Documentos.ToString("N0", RankingBloque.Cl);
    /// <summary>Texto de Clientes.</summary>
    public string ClientesTexto => Clientes.ToString("N0", RankingBloque.Cl);
    /// <summary>Texto de Total.</summary>
    public string TotalTexto => ReporteIngresosMedioPagoViewModel.Clp(Total);
    /// <summary>Texto de Neto.</summary>
    public string NetoTexto => ReporteIngresosMedioPagoViewModel.Clp(Neto);
    /// <summary>Promedio por documento.</summary>
    public string TicketTexto => ReporteIngresosMedioPagoViewModel.Clp(Documentos > 0 ? Total / Documentos : 0);

    /// <summary>Pincel para la franja del color.</summary>
    public global::Avalonia.Media.IBrush Pincel => global::Avalonia.Media.SolidColorBrush.Parse(Color);

    /// <summary>Hexadecimal del color.</summary>
    public string Color { get; init; } = "#6c757d";

    /// <summary>Texto de Lista.</summary>
    public string Lista { get; init; } = "";
}
/// <summary>Un cliente de una lista — el detalle del despliegue del SP.</summary>
public class VentaListaClienteFila
{
    /// <summary>la lista</summary>
    public string Lista { get; init; } = "";
    /// <summary>título de Cliente.</summary>
    public string Cliente { get; init; } = "";
    /// <summary>título de Documentos.</summary>
    public long Documentos { get; init; }
    /// <summary>título de Total.</summary>
    public double Total { get; init; }

    /// <summary>Texto de Docs.</summary>
    public string DocumentosTexto => Documentos.ToString("N0", RankingBloque.Cl);
    /// <summary>Texto de Total.</summary>
    public string TotalTexto => ReporteIngresosMedioPagoViewModel.Clp(Total);
}
