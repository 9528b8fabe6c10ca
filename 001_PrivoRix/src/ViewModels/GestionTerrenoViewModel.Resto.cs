using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using System;
using System.Data;
using System.Linq;
using System.Text.Json;

namespace PrivoRix.ViewModels;

// Miembros propios de piezas que quedan fuera del build por repetir otros (ver Gescom.csproj).
public partial class GestionTerrenoViewModel
{
    // ── de GestionTerrenoViewModel.Maestranza.cs (pieza fuera del build: repite miembros de GestionTerrenoViewModel.Requisiciones.cs) ──
    // ── Reportes ────────────────────────────────────────────────────────
    /// <summary>La producción del período: grilla por operario, tarjetas y gráficos
    /// (comparativo en barras y una curva por operario), bajo el filtro de obra y operario.</summary>
    private void CargarProduccion(SqliteConnection cn, DateTime d, DateTime h, long obra, long trab)
    {
        var todas = TerrenoService.Produccion(cn, d, h, obra, trab);
        // Si lo producido empieza más de una semana después del inicio, el período parte ahí.
        if (todas.Count > 0 && d < todas[0].Fecha.AddDays(-7)) d = todas[0].Fecha;

        // El selector de piezas sale de lo que se ha producido, no del catálogo entero.
        var piezas = (new[] { TodasLasPiezas }).Concat(todas.Select(p => p.Pieza).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x)).ToList();
        // The list is replaced only when its contents change, so a reload does not reset the
        // chosen piece.
        if (!piezas.SequenceEqual(PiezasFiltro))
        {
            _armandoPiezas = true;
            var mantener = PiezaFiltro;
            PiezasFiltro = piezas;
            OnPropertyChanged(nameof(PiezasFiltro));
            // The chosen piece is kept if it still appears in the list. Otherwise the filter goes
            // back to all pieces.
            PiezaFiltro = piezas.Contains(mantener) ? mantener : TodasLasPiezas;
            _armandoPiezas = false;
        }
        // Con una pieza elegida, la grilla, las tarjetas y los gráficos cuentan solo esa pieza.
        var filas = PiezaFiltro == TodasLasPiezas ? todas
            : todas.Where(p => string.Equals(p.Pieza, PiezaFiltro, StringComparison.OrdinalIgnoreCase)).ToList();

        // This uses d after it was moved to the first production, so hours before that date are
        // not counted.
        var horasD = TerrenoService.HorasTallerPorDia(cn, d, h, obra, trab);
        var cargos = TerrenoService.Trabajadores(cn, soloActivos: false).ToDictionary(t => t.Id, t => t.Cargo);
        var medio = d.AddDays((h - d).TotalDays / 2);
        // This is the total after the piece filter. For example, a worker with 30 of 120 shows 25
        // %.
        var totalPz = filas.Sum(p => p.Cantidad); // para el % de cada operario del total

        ProduccionFilas.Clear();
        var grilla = new List<ProduccionRow>();
        foreach (var g in filas.GroupBy(p => p.TrabajadorId))
        {
            // Sus horas de taller en el período, día por día.
            var hs = horasD.Where(x => x.TrabajadorId == g.Key).ToList();
            double sobre(System.Func<DateTime, bool> t) => hs.Where(x => t(x.Dia)).Sum(x => x.Horas);
            // Tendencia compares workshop hours, not pieces, in the second half of the period
            // against the first. For example, 10 h then 15 h gives +50 %. It stays empty if either
            // half has no hours.
            double mitad1 = sobre(f => f < medio), mitad2 = sobre(f => f >= medio);
            var cuantas = g.Sum(p => p.Cantidad);
            grilla.Add(new ProduccionRow
            {
                Trabajador = g.First().Trabajador,
                Cargo = cargos.TryGetValue(g.Key, out var ca) ? ca : "",
                Piezas = cuantas,
                // Por pieza: la más hecha primero.
                Detalle = string.Join(" · ", g.GroupBy(p => p.Pieza, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Sum(p => p.Cantidad)).Select(x => $"{TerrenoComun.Cant(x.Sum(p => p.Cantidad))} {x.Key}")),
                Dias = g.Select(p => p.Fecha.Date).Distinct().Count(),
                Obras = g.Select(p => p.ObraId).Distinct().Count(),
                Horas = Math.Round(hs.Sum(x => x.Horas), 2),
                Tendencia = mitad1 > 0 && mitad2 > 0 ? Math.Round((mitad2 - mitad1) * 100 / mitad1, 0) : null,
                // Su parte del total
                ParteTxt = totalPz > 0 ? (cuantas * 100 / totalPz).ToString("0", InvComun.Cl) + " %" : "—",
            });
        }
        // The grid is ordered by pieces, while the comparison chart is ordered by pieces per hour.
        foreach (var r in grilla.OrderByDescending(f => f.Piezas))
            ProduccionFilas.Add(r);

        // Las tarjetas de arriba.
        var totalPzP = grilla.Sum(f => f.Piezas);
        KPrTotal = TerrenoComun.Cant(totalPzP);
        KPrOperarios = grilla.Count.ToString();
        var totalHP = grilla.Sum(f => f.Horas);
        // Pieces from workers without hours count in the total but add no hours. For example, 120
        // pieces over 40 h shows 3.00.
        KPrPorHora = totalHP > 0 ? (totalPzP / totalHP).ToString("0.00", InvComun.Cl) : "—";
        // El mejor por hora, solo entre quienes tienen horas de taller
        var mejor = grilla.Where(f => f.Horas > 0).OrderByDescending(f => f.PorHora).FirstOrDefault();
        KPrMejor = mejor?.Trabajador ?? "—";
        KPrMejorSub = mejor != null ? $"{mejor.PorHoraTxt} piezas por hora" : "";

        // Comparativo y curvas de producción. Según el período cabe cada tramo en
        // ticks sin amontonar: por día (hasta 3 semanas), por semana (hasta ~4 meses)
        // o por mes; y lo mismo el eje de la curva.
        var diasPeriodo = (h.Date - d.Date).Days + 1;
        // Week buckets start on Monday: (DayOfWeek + 6) % 7 is the number of days since Monday.
        // For example, a Wednesday (3) goes back 2 days and a Sunday (0) goes back 6.
        System.Func<DateTime, DateTime> tramo =
            diasPeriodo <= 21 ? f => f.Date
            : diasPeriodo <= 124 ? f => f.Date.AddDays(-(((int)f.DayOfWeek + 6) % 7))
            : f => new DateTime(f.Year, f.Month, 1);
        System.Func<DateTime, string> etiqueta =
            diasPeriodo <= 21 ? f => f.ToString("dd-MM")
            : diasPeriodo <= 124 ? f => "sem. " + f.ToString("dd-MM")
            : f => f.ToString("MM-yyyy");
        var tramos = new List<DateTime>();
        // The first bucket is the one that contains d, so it may start before d. The step must
        // match the bucket size used in tramo, or the curve values would fall outside the labels.
        for (var t = tramo(d); t <= h.Date; t = diasPeriodo <= 21 ? t.AddDays(1) : diasPeriodo <= 124 ? t.AddDays(7) : t.AddMonths(1))
            tramos.Add(t);

        var qhg = PiezaFiltro == TodasLasPiezas ? "piezas" : PiezaFiltro;
        // Only the top ColoresSeries.Length workers by pieces get a curve and their own colour.
        // The rest are drawn grey in the comparison chart.
        var top = filas.GroupBy(p => p.TrabajadorId).OrderByDescending(g => g.Sum(p => p.Cantidad)).Take(ColoresSeries.Length).ToList();
        var colorDe = new Dictionary<string, string>(); // un operario, un color: en el comparativo y en las curvas
        // Colours are keyed by name, so two workers with the same name share the first one's
        // colour.
        for (int i = 0; i < top.Count; i++) colorDe.TryAdd(top[i].First().Trabajador, ColoresSeries[i]);
        // A curve needs at least two buckets. With no rows or a single bucket there is no line
        // chart.
        GraficoCurvas = filas.Count == 0 || tramos.Count < 2 ? null : new Grafico
        {
            Tipo = TipoGrafico.Linea,
            Titulo = "Curvas de producción por operario",
            Subtitulo = $"{char.ToUpper(qhg[0])}{qhg[1..]} producidas por " + (diasPeriodo <= 21 ? "día" : diasPeriodo <= 124 ? "semana" : "mes"),
            EsMoneda = false,
            Leyenda = true, // las curvas llevan leyenda; el comparativo se lee por los nombres
            Etiquetas = tramos.Select(etiqueta).ToList(),
            Series = top.Select((g, k) => new SerieGrafico
            {
                Nombre = g.First().Trabajador, Color = ColoresSeries[k], RadioPunto = 3,
                Valores = tramos.Select(t => (double)g.Where(p => tramo(p.Fecha) == t).Sum(p => p.Cantidad)).ToList(),
            }).ToList(),
        };
        GraficoComparativo = grilla.Count == 0 ? null : new Grafico
        {
            Tipo = TipoGrafico.BarrasHorizontales,
            Titulo = "Comparativo entre operarios",
            Subtitulo = "Piezas por hora de taller en el período",
            EsMoneda = false,
            SinLeyenda = true,
            DecimalesCortos = 2,
            Etiquetas = grilla.OrderByDescending(f => f.PorHora).Select(f => f.Trabajador).ToList(),
            Series = new List<SerieGrafico> { new SerieGrafico
            {
                // Labels, values and colours are each sorted by PorHora in the same way. A stable
                // sort keeps ties in the same order, so the three lists stay aligned bar by bar.
                Nombre = "Piezas por hora", Color = "#0078D4",
                Valores = grilla.OrderByDescending(f => f.PorHora).Select(f => Math.Round(f.PorHora, 2)).ToList(),
                Colores = grilla.OrderByDescending(f => f.PorHora).Select(f => colorDe.TryGetValue(f.Trabajador, out var c) ? c : "#8E8E93").ToList(),
            } },
        };
    }

    // ── de GestionTerrenoViewModel.CamposProduccion.cs (pieza fuera del build: repite miembros de GestionTerrenoViewModel.Pantalla.cs, GestionTerrenoViewModel.cs) ──
    // OnPiezaFiltroChanged: el de GestionTerrenoViewModel.Cambios.cs.

    // ── de GestionTerrenoViewModel.CamposRevision.cs (pieza fuera del build: repite miembros de GestionTerrenoViewModel.Pantalla.cs, GestionTerrenoViewModel.cs) ──
    /// <summary>
    /// The toolkit calls this hook only when AnComplejidad is set to a different value, so every
    /// new complexity choice re-filters the analysis. The "Todas" initializer writes the field
    /// directly and never fires it, so the first filtering has to come from elsewhere.
    /// </summary>
    partial void OnAnComplejidadChanged(string value) => FiltrarAnalisis();
}
