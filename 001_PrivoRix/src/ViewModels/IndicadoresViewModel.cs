/*
 * Turns the production indicators and per-client delivery figures from IndicadoresService into
 * display strings, brushes and charts for a view. IndicadoresViewModel loads everything through
 * Cargar. Cargar runs at construction and again whenever Semanas changes, including when the
 * Elegir command sets it. Each result line and each client entry is wrapped in a row object that
 * formats it on every read, so rows hold nothing beyond the wrapped record. Missing values show as
 * a dash, and failures are reported through Estado and EstadoEsError instead of being thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public class LineaIndicadorRow
{
    public IndicadoresService.Linea L { get; init; } = null!;
    /// <summary>
    /// Formats a percentage rounded to whole units with a space before the sign, or a dash when
    /// there is no value.
    /// </summary>
    private static string P(double? v) => v is { } x ? $"{x:0} %" : "—";

    public string Perfil => L.Perfil;
    public Avalonia.Media.IBrush Pincel => IconoEtapaGeo.Pincel(L.Color);
    public string Ordenes => L.Ordenes.ToString();
    /// <summary>
    /// Hours are multiplied by 60 before being handed to FabricaService.Duracion, so 1.5 hours is
    /// passed as 90.
    /// </summary>
    public string Horas => FabricaService.Duracion(L.Horas * 60);

    /// <summary>
    /// Uses up to two decimals when there is no unit or the rate is below 10, and otherwise one, so
    /// 7.456 shows as 7.46 and 12.34 as 12.3.
    /// </summary>
    public string UnidadesPorHora =>
        L.UnidadesPorHora is { } u
            ? u.ToString(L.Unidad.Length == 0 || u < 10 ? "0.##" : "0.#", InvComun.Cl) + " " + L.Unidad + "/h"
            : "—";

    public string VentaPorHora => L.VentaPorHora is { } v ? "$" + InvComun.N0(v) + "/h" : "—";
    public string Eficiencia => P(L.Eficiencia);
    public string Eficacia => P(L.Eficacia);
    /// <summary>
    /// Green from 90 %, amber from 75 %, red below that, and gray when the line has no value.
    /// </summary>
    public Avalonia.Media.IBrush EficaciaFg => L.Eficacia is { } e
        ? (e >= 90 ? Paleta.Verde : e >= 75 ? Paleta.Ambar : Paleta.Rojo) : Paleta.Gris;
}

public sealed class EntregaClienteRow
{
    public IndicadoresService.EntregaCliente E { get; init; } = null!;
    public string Cliente => E.Cliente;
    public string Entregadas => E.Entregadas.ToString(InvComun.Cl);
    public string ATiempo => E.PctATiempo is { } p ? $"{p:0} %" : "—";
    /// <summary>
    /// These thresholds are stricter than the line ones: green from 95 % and amber from 80 %.
    /// </summary>
    public Avalonia.Media.IBrush ATiempoFg => E.PctATiempo is { } p
        ? (p >= 95 ? Paleta.Verde : p >= 80 ? Paleta.Ambar : Paleta.Rojo) : Paleta.Gris;

    /// <summary>
    /// Atraso promedio por entrega tardía ("2 días", "18 h"). Vacío si no hubo entregas tardías.
    /// </summary>
    public string Atraso
    {
        get
        {
            if (E.AtrasoPromedioHoras <= 0) return "";
            if (E.AtrasoPromedioHoras < 1) return "menos de 1 h";
            if (E.AtrasoPromedioHoras < 24) return $"{E.AtrasoPromedioHoras:0} h";
            // Past a day the hours become days rounded to one decimal, so 25 hours gives 1.0 and
            // reads 1 día, while 48 hours reads 2 días.
            double d = Math.Round(E.AtrasoPromedioHoras / 24.0, 1);
            return d == 1 ? "1 día" : d.ToString("0.#", InvComun.Cl) + " días";
        }
    }

    /// <summary>
    /// Órdenes terminadas en el período y todavía sin entregar ("" si ninguna).
    /// </summary>
    public string SinEntregar =>
        E.TerminadasSinEntregar != 0 ? E.TerminadasSinEntregar.ToString(InvComun.Cl) : "";
}

public partial class IndicadoresViewModel : ViewModelBase
{
    [ObservableProperty] private string _kpiEntregado = "—";

    public ObservableCollection<LineaIndicadorRow> Lineas { get; } = new();
    public ObservableCollection<EntregaClienteRow> Entregas { get; } = new();
    [ObservableProperty] private string _kpiProductividad = "—";
    [ObservableProperty] private string _kpiEficiencia = "—";
    [ObservableProperty] private string _kpiEficacia = "—";
    [ObservableProperty] private string _kpiCumplimiento = "—";
    [ObservableProperty] private Grafico? _graficoPorcentajes;
    [ObservableProperty] private Grafico? _graficoProductividad;
    [ObservableProperty] private string _lectura = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private int _semanas = 8;

    public IndicadoresViewModel() => Cargar();

    partial void OnSemanasChanged(int value) => Cargar();

    [RelayCommand]
    private void Elegir(string? s)
    {
        // Text that is not an integer is ignored, and the current period stays in place.
        if (int.TryParse(s, out int n)) Semanas = n;
    }

    [RelayCommand]
    private void Cargar()
    {
        string P(double? v) => v is { } x ? $"{x:0} %" : "—";
        try
        {
            // All KPIs, line rows and weekly series come from this single call for the chosen
            // number of weeks.
            var r = IndicadoresService.Calcular(Semanas);
            KpiProductividad = r.Productividad is { } pr ? $"${InvComun.N0(pr)} por hora" : "—";
            KpiEficiencia = P(r.Eficiencia);
            KpiEficacia = P(r.Eficacia);
            KpiCumplimiento = P(r.Cumplimiento);

            // The lists are cleared and refilled rather than replaced because they are get-only
            // collections.
            Lineas.Clear();
            foreach (var l in r.Lineas) Lineas.Add(new LineaIndicadorRow { L = l });

            Entregas.Clear();
            {
                // "Entregado": porcentaje de envíos a tiempo sobre el total del período.
                var desde = DateTime.Today.AddDays(-7 * Semanas + 1);
                // The window starts 7 × Semanas − 1 days before today, so with 8 weeks it spans 56
                // days including today.
                var porCliente = IndicadoresService.EntregasPorCliente(desde, DateTime.Today);
                foreach (var e in porCliente) Entregas.Add(new EntregaClienteRow { E = e });
                int envios = porCliente.Sum(e => e.Entregadas);
                // With no shipments the KPI stays a dash instead of dividing by zero.
                KpiEntregado = envios > 0
                    ? $"{100.0 * porCliente.Sum(e => e.ATiempo) / envios:0} %" : "—";
            }

            // Se acota a las semanas con actividad para que las cajas y el
            // gráfico arranquen donde hubo datos.
            var semanas = r.Semanas.SkipWhile(s =>
                s.Terminadas == 0 && s.Horas <= 0 && s.Vencian == 0).ToList();
            // If every week is empty, trimming would leave nothing, so the full series is kept.
            if (semanas.Count == 0) semanas = r.Semanas.ToList();
            r = r with { Semanas = semanas };
            // Each week is labelled by its Monday as day-month, and both charts share these labels
            // so their axes line up.
            var etiquetas = semanas.Select(s => s.Lunes.ToString("dd-MM")).ToList();
            // Weeks without a value are plotted as 0 in every series rather than left out.
            GraficoPorcentajes = new Grafico
            {
                Tipo = TipoGrafico.Linea,
                Titulo = "Eficiencia, a tiempo y cumplimiento del plan",
                Subtitulo = "Por semana (100 % = lo previsto)",
                EsMoneda = false,
                Sufijo = " %",
                DecimalesCortos = 0,
                Etiquetas = etiquetas,
                LeyendaAbajo = true,
                Series =
                {
                    new() { Nombre = "Eficiencia", Color = "#0078D4",
                            Valores = semanas.Select(s => Math.Round(s.Eficiencia ?? 0, 0)).ToList() },
                    new() { Nombre = "A tiempo", Color = "#107C10",
                            Valores = semanas.Select(s => Math.Round(s.Eficacia ?? 0, 0)).ToList() },
                    new() { Nombre = "Cumplimiento del plan", Color = "#D35400",
                            Valores = semanas.Select(s => Math.Round(s.Cumplimiento ?? 0, 0)).ToList() }
                }
            };
            GraficoProductividad = new Grafico
            {
                Tipo = TipoGrafico.Barras,
                Titulo = "Productividad",
                Subtitulo = "Venta neta de lo producido por hora de trabajo, por semana",
                EsMoneda = true,
                Etiquetas = etiquetas,
                Series =
                {
                    new() { Nombre = "$ por hora", Color = "#8E44AD",
                            Valores = semanas.Select(s => Math.Round(s.Productividad ?? 0, 0)).ToList() }
                }
            };

            // Lectura en lenguaje natural: alta productividad con órdenes entregadas
            // tarde es lo que hace perder plata, y eso se ve de un golpe. (Con 0 órdenes
            // terminadas en el período no hay nada que leer.)
            var peorEf = r.Lineas.Where(l => l.Eficacia is { } e && l.Ordenes >= 3)
                                 .OrderBy(l => l.Eficacia).FirstOrDefault();
            // The sentence uses the overall efficiency and on-time rate, and names the worst line
            // only when that line has at least three orders and is below 90 % on time. Lines with
            // no on-time value are never picked.
            Lectura = semanas.All(s => s.Terminadas == 0)
                ? "No hay órdenes terminadas en el período."
                : $"Producir mucho no basta: la planta usó sus horas al {P(r.Eficiencia)} de lo previsto" +
                  $" y entregó a tiempo el {P(r.Eficacia)} de las órdenes." +
                  (peorEf is { Eficacia: < 90 } ? $" La línea con más atrasos es «{peorEf.Perfil}» ({P(peorEf.Eficacia)} a tiempo)." : "");
            Estado = "";
            EstadoEsError = false;
        }
        catch (Exception ex)
        {
            // On failure the KPIs, lists and charts keep whatever had been assigned before the
            // exception, and only this message marks the problem.
            Estado = "No se pudieron calcular los indicadores: " + ex.Message;
            EstadoEsError = true;
        }
    }

}
