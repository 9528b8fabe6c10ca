using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels;

/// <summary>
/// Reporte «Ingresos por medio de pago» (V8 modulo_ventas.py::abrir_ingresos_medio):
/// total y cantidad de tickets por medio de pago en un mes (pie), con el
/// porcentaje de cada medio sobre el total y la tabla detallada.
/// 
/// Diferencias respecto del Reporte de Caja (ReporteCajaViewModel, que suma solo
/// ventas sin abono):
/// <list type="bullet">
/// <item>Incluye también las ventas con abono: en V8 cuentan todas las ventas no
/// anuladas (solo se excluyen los abonos —y los DEBE, que se pueden filtrar—).
/// Una venta con varios abonos cuenta una vez por medio.</item>
/// <item>Filtra por mes/año (los dos alcances y el «por fecha» de la caja no
/// existen aquí).</item>
/// <item>Muestra el % de cada medio y la cantidad de tickets; el gráfico es un
/// gráfico de torta (V8 usa FigurePie).</item>
/// </list>
/// </summary>
public partial class ReporteIngresosMedioPagoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public DialogoInv Dialogo { get; } = new();

    // "Ingresos por medio de pago" es prácticamente lo mismo que el Reporte de Caja
    // (misma caja, ventas y medios de pago), así que mira las mismas tablas.
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "ventas", "ventas_abonos", "medios_de_pago" };

    private static readonly string[] NombresMes =
    {
        "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
        "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre",
    };

    /// <summary>Colores de la torta por medio de pago.</summary>
    public static readonly IReadOnlyDictionary<string, string> Colores = new Dictionary<string, string>
    {
        ["EFECTIVO"] = "#28a745",
        ["TARJETA"] = "#0d6efd",
        ["TARJETAS"] = "#0d6efd",
        ["TARJETAS (DEB. CRED.)"] = "#0d6efd",
        ["TRANSFERENCIA"] = "#6f42c1",
        ["CHEQUE"] = "#fd7e14",
        ["ABONOS"] = "#20c997",
        ["DEBE"] = "#dc3545",
        ["SIN DEFINIR"] = "#6c757d",
    };

    /// <summary>V8: la tabla se refresca cada 30 s por defecto, solo si no hay un
    /// diálogo abierto. Un margen mínimo evita el refresco inmediato al volver a
    /// seleccionar la pestaña (en V8 cada selección abre una ventana nueva).</summary>
    private readonly DateTime _abiertaEn;

    public List<ComboItem> Meses { get; } = new();
    public List<ComboItem> Anios { get; } = new();

    [ObservableProperty] private ComboItem? _mesSel;
    [ObservableProperty] private ComboItem? _anioSel;
    /// <summary>V8: «⚠ Incluir DEBE» (false por defecto).</summary>
    [ObservableProperty] private bool _incluirDebe;

    [ObservableProperty] private string _totalTexto = "$0";
    [ObservableProperty] private string _ticketsTexto = "0 tickets";
    [ObservableProperty] private IReadOnlyList<IngresoMedioFila> _filas = Array.Empty<IngresoMedioFila>();
    [ObservableProperty] private Grafico? _grafico;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayFilas))]
    private bool _sinDatos;

    public ReporteIngresosMedioPagoViewModel()
    {
        // V8: el combo de mes tiene «Todos» (mes 0 = año entero).
        Meses.Add(new ComboItem(0, "Todos"));
        for (int m = 1; m <= 12; m++)
            Meses.Add(new ComboItem(m, NombresMes[m - 1]));
        MesSel = Meses[DateTime.Today.Month];

        int anio = DateTime.Today.Year;
        // The list runs from next year down to five years back. It always contains the current
        // year, which is why First cannot fail.
        for (int a = anio + 1; a >= anio - 5; a--)
            Anios.Add(new ComboItem(a, a.ToString()));
        AnioSel = Anios.First(a => a.Id == anio);

        // The initial query runs before _abiertaEn is set. The 2-second margin in Refrescar is
        // therefore measured from the moment that query finishes.
        Consultar();
        _abiertaEn = DateTime.Now;
    }

    /// <summary>
    /// HayFilas is the inverse of SinDatos, and SinDatos notifies for it. Changes to Filas alone
    /// therefore do not raise HayFilas.
    /// </summary>
    public bool HayFilas => !SinDatos;

    /// <summary>V8 <c>_refrescar_si_tabla_visible</c>: refresca solo si los datos
    /// cambiaron y no hay otra ventana encima (V8 además solo este informe).
    /// Conserva la selección de mes/año y el tilde «Incluir DEBE».</summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto;

    public void Refrescar()
    {
        // This skips the automatic refresh that would fire within 2 seconds of construction. The
        // constructor has already run a query, so the first refresh would repeat it.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2)
            return;
        Consultar();
    }

    /// <summary>
    /// Rango [desde, hasta] de fechas del filtro: un mes concreto del año, o —en
    /// el combo «Todos» (mes 0)— el año completo del 01/01 al 31/12.
    /// </summary>
    public static (DateTime desde, DateTime hasta) Rango(int anio, int mes)
    {
        if (mes < 1 || mes > 12)
            return (new DateTime(anio, 1, 1), new DateTime(anio, 12, 31));
        var d = new DateTime(anio, mes, 1);
        // The last day of the month is the first day of the next month minus one day. For February
        // 2024 this gives 2024-02-29.
        return (d, d.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// Ventas por medio de pago del mes y año dados, ordenadas de mayor a menor total.
    ///
    /// V8: una venta cuenta UNA vez por medio — las sin abono aportan su medio de
    /// la ventana y cada abono aporta su medio (un medio con varios abonos de la
    /// misma venta suma una sola fila). % = total / total medios × 100.
    /// </summary>
    public static List<IngresoMedioFila> Medios(int anio, int mes, bool incluirDebe)
    {
        // Month 0 (or any value outside 1..12) widens the range to the whole year, 1 January to 31
        // December, both ends inclusive.
        var (desde, hasta) = Rango(anio, mes);
        // The filter is skipped entirely when DEBE is included, so unpaid sales are added to the
        // totals of their payment method.
        string debeCond = incluirDebe ? "" : " AND UPPER(TRIM(v.estado_pago)) <> 'DEBE' ";
        // The dates are passed as text in ISO form so that they compare correctly with SQLite's
        // date(v.fecha) inside BETWEEN, which is inclusive.
        var p = new (string, object?)[] { ("$desde", desde.ToString("yyyy-MM-dd")), ("$hasta", hasta.ToString("yyyy-MM-dd")) };

        using var cn = Db.Open();
        // 1) Ventas SIN abono, agrupadas por su medio.
        var sinAbono = Db.Query(cn, @"
            SELECT UPPER(TRIM(IFNULL(mp.tipo, 'SIN DEFINIR'))) AS medio,
                   COUNT(v.id) AS tickets, SUM(v.total) AS total
              FROM ventas v
              LEFT JOIN medios_de_pago mp ON mp.id = v.medio_pago_id
             WHERE v.es_venta = 1
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND COALESCE(v.borrado, 0) = 0
               AND date(v.fecha) BETWEEN $desde AND $hasta
               " + debeCond + @"
               AND NOT EXISTS (SELECT 1 FROM ventas_abonos va
                                WHERE va.venta_id = v.id AND COALESCE(va.borrado, 0) = 0)
             GROUP BY medio", p);
        // 2) Ventas CON abono: el medio de cada abono (COUNT DISTINCT = tickets,
        // para que un medio con varios abonos de la misma venta cuente una vez).
        var conAbono = Db.Query(cn, @"
            SELECT UPPER(TRIM(IFNULL(mp.tipo, 'SIN DEFINIR'))) AS medio,
                   COUNT(DISTINCT va.venta_id) AS tickets, SUM(va.monto) AS total
              FROM ventas_abonos va
              JOIN ventas v ON v.id = va.venta_id
              LEFT JOIN medios_de_pago mp ON mp.id = va.medio_pago_id
             WHERE v.es_venta = 1
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND COALESCE(v.borrado, 0) = 0
               AND COALESCE(va.borrado, 0) = 0
               AND date(v.fecha) BETWEEN $desde AND $hasta
               " + debeCond + @"
             GROUP BY medio", p);

        // Combinar por medio (una venta contó UNA vez aunque tenga varios abonos).
        var acumulado = new Dictionary<string, (long tickets, double total)>(StringComparer.Ordinal);
        var orden = new List<string>();
        // Both result sets can contain the same method. Concatenating them sums tickets and totals
        // under a single key, and the order of first appearance is kept only until the final sort
        // by total.
        foreach (var r in sinAbono.Concat(conAbono))
        {
            string medio = Convert.ToString(r["medio"]) ?? "SIN DEFINIR";
            if (!acumulado.TryGetValue(medio, out var previo))
            {
                previo = (0, 0);
                orden.Add(medio);
            }
            // A group with no rows to sum gives a null SUM, so a null or DBNull total counts as
            // zero instead of throwing.
            acumulado[medio] = (previo.tickets + Convert.ToInt64(r["tickets"] ?? 0L),
                                previo.total + (r["total"] is DBNull or null ? 0 : Convert.ToDouble(r["total"], System.Globalization.CultureInfo.InvariantCulture)));
        }

        double total = acumulado.Values.Sum(x => x.total);
        var filas = orden.Select(m => new IngresoMedioFila
        {
            Medio = m,
            Tickets = acumulado[m].tickets,
            Total = acumulado[m].total,
            Pct = total > 0 ? Math.Round(acumulado[m].total / total * 100, 1) : 0,
            Color = Colores.TryGetValue(m.ToUpperInvariant(), out var c) ? c : "#6c757d",
        }).OrderByDescending(f => f.Total).ToList();
        return filas;
    }

    [RelayCommand]
    private void Consultar()
    {
        if (MesSel is null || AnioSel is null)
        {
            Filas = Array.Empty<IngresoMedioFila>();
            SinDatos = true;
            Grafico = null;
            return;
        }

        var filas = Medios((int)AnioSel.Id, (int)MesSel.Id, IncluirDebe);

        Filas = filas;
        double total = filas.Sum(f => f.Total);
        long tickets = filas.Sum(f => f.Tickets);
        TotalTexto = Clp(total);
        // The word changes to singular only when there is exactly one ticket.
        TicketsTexto = tickets.ToString("N0", RankingBloque.Cl) + (tickets == 1 ? " ticket" : " tickets");
        SinDatos = filas.Count == 0;
        // With no rows the chart is cleared rather than drawn empty.
        Grafico = filas.Count == 0 ? null : Grafico.Composicion(TipoGrafico.Torta, "Ingresos por medio de pago",
            filas.Select(f => f.Medio), filas.Select(f => f.Total), colores: filas.Select(f => f.Color).ToList());
    }

    public static string Clp(double n) => "$" + Math.Round(n).ToString("N0", RankingBloque.Cl);
}

/// <summary>Una fila de la tabla de ingresos por medio de pago.</summary>
public class IngresoMedioFila
{
    public string Medio { get; init; } = "";
    public string Color { get; init; } = "#6c757d";
    public long Tickets { get; init; }
    public double Total { get; init; }
    public double Pct { get; init; }

    public Avalonia.Media.IBrush Pincel => Avalonia.Media.SolidColorBrush.Parse(Color);
    public string TicketsTexto => Tickets.ToString("N0", RankingBloque.Cl);
    public string PctTexto => Pct.ToString("0.#", RankingBloque.Cl) + "%";
    public string TotalTexto => ReporteIngresosMedioPagoViewModel.Clp(Total);
}
