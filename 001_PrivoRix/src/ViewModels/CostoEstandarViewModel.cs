/*
 * Builds the standard-versus-actual cost comparison for orders finished in a recent window of
 * days. CostoEstandarRow wraps one service order and formats its fields for a grid row. The view
 * model asks the service for the period's orders, fills the grid and the summary figures, and
 * builds a chart by cause and a chart by product. It recalculates on construction and on every
 * change of Dias. Failures and export results are reported through Estado and EstadoEsError.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public class CostoEstandarRow
{
    public CostoEstandarService.Orden O { get; init; } = null!;
    public string Orden => $"N° {O.Numero}";
    public string Terminada => O.Terminada.ToString("dd-MM-yyyy");
    public string Cliente => O.Cliente;
    public string Productos => O.Productos;
    public string EstandarTxt => "$" + InvComun.N0(O.Estandar);
    public string RealTxt => "$" + InvComun.N0(O.Real);
    /// <summary>
    /// The sign is written separately from the absolute amount, so a difference of -250 shows as
    /// "−$250" and zero shows as "$0".
    /// </summary>
    public string DiferenciaTxt => (O.Diferencia > 0 ? "+$" : O.Diferencia < 0 ? "−$" : "$")
        + InvComun.N0(Math.Abs(O.Diferencia));
    /// <summary>
    /// With no percentage available the cell shows a dash; 12.34 gives "+12.3 %".
    /// </summary>
    public string PctTxt => O.DiferenciaPct is double p ? (p > 0 ? "+" : "") + p.ToString("0.#", InvComun.Cl) + " %" : "—";
    /// <summary>
    /// Red when the overrun exceeds 5 %, amber for any other positive difference (including one
    /// with no percentage), and green when the difference is zero or negative.
    /// </summary>
    public IBrush DiferenciaFg => O.DiferenciaPct is double p && p > 5 ? Paleta.Rojo
        : O.Diferencia > 0 ? Paleta.Ambar : Paleta.Verde;
    /// <summary>
    /// Standard and actual margins are only meaningful with a positive sale value; otherwise a
    /// dash.
    /// </summary>
    public string MargenTxt => O.Valor > 0 ? $"{O.MargenEstandar:0} % → {O.MargenReal:0} %" : "—";
    public string Causa => O.CausaPrincipal;
    public string Nota => O.EtapasSinEstandar > 0 ? $"{O.EtapasSinEstandar} etapa(s) sin tiempo estándar" : "";
}

/// <summary>Estándar vs real de costo de las órdenes terminadas.</summary>
public partial class CostoEstandarViewModel : ViewModelBase
{
    [ObservableProperty] private Grafico? _graficoCausas;
    [ObservableProperty] private Grafico? _graficoProductos;
    /// <summary>
    /// Window length in days, counted back from today; 30 by default.
    /// </summary>
    [ObservableProperty] private int _dias = 30;
    [ObservableProperty] private bool _estadoEsError;

    public ObservableCollection<CostoEstandarRow> Filas { get; } = new();

    [ObservableProperty] private string _kpiEstandar = "";
    [ObservableProperty] private string _kpiReal = "";
    [ObservableProperty] private string _kpiDiferencia = "";
    [ObservableProperty] private IBrush? _kpiDiferenciaFg = Paleta.Texto;
    [ObservableProperty] private string _kpiMargen = "";
    [ObservableProperty] private string _kpiDetalle = "";
    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private string _estado = "";

    public CostoEstandarViewModel() => Calcular();

    /// <summary>
    /// Setting Dias through the generated property re-runs the calculation, so Elegir needs no
    /// explicit call.
    /// </summary>
    partial void OnDiasChanged(int value) => Calcular();

    [RelayCommand]
    private void Elegir(string? d)
    {
        // Text that is not an integer is ignored and the current window stays.
        if (int.TryParse(d, out var v)) Dias = v;
    }

    /// Las órdenes terminadas en los últimos Dias días, estándar contra real: los números de
    /// arriba, la lectura, de qué causa es el sobrecosto y qué productos se pasan más.
    [RelayCommand]
    private void Calcular()
    {
        try
        {
            var hasta = DateTime.Today;
            // Both ends are inclusive, so subtracting Dias - 1 covers exactly Dias calendar days:
            // with 30, the range runs from today minus 29 days to today.
            var ordenes = CostoEstandarService.Periodo(hasta.AddDays(-(Dias - 1)), hasta);
            Filas.Clear();
            // Rows are rebuilt from scratch, largest overrun first; the export follows this same
            // order.
            foreach (var o in ordenes.OrderByDescending(o => o.Diferencia)) Filas.Add(new CostoEstandarRow { O = o });
            double est = ordenes.Sum(o => o.Estandar), real = ordenes.Sum(o => o.Real), dif = real - est, valor = ordenes.Sum(o => o.Valor);
            KpiEstandar = "$" + InvComun.N0(est);
            KpiReal = "$" + InvComun.N0(real);
            // With est 1000 and real 1080, dif is 80 and the text is "+$80 (+8 %)"; with no
            // standard cost the percentage part is left out to avoid dividing by zero.
            KpiDiferencia = (dif > 0 ? "+$" : dif < 0 ? "−$" : "$") + InvComun.N0(Math.Abs(dif))
                + (est > 0 ? $" ({(dif > 0 ? "+" : "")}{(dif / est * 100).ToString("0.#", InvComun.Cl)} %)" : "");
            // The same 5 % threshold as the rows; 8 % in the example above turns red.
            KpiDiferenciaFg = est > 0 && dif / est * 100 > 5 ? Paleta.Rojo : dif > 0 ? Paleta.Ambar : Paleta.Verde;
            // With valor 1500, est 1000 and real 1080, the text reads "33 % → 28 %".
            KpiMargen = valor > 0 ? $"{(valor - est) / valor * 100:0} % → {(valor - real) / valor * 100:0} %" : "—";
            int sin = ordenes.Count(o => o.EtapasSinEstandar > 0);
            KpiDetalle = ordenes.Count == 0 ? "" : $"{ordenes.Count} orden(es) terminadas, {ordenes.Count(o => o.Diferencia > 0)} con sobrecosto"
                + (sin > 0 ? $" · {sin} con etapas sin tiempo estándar" : "");
            Mensaje = ordenes.Count == 0 ? $"No hay órdenes terminadas en los últimos {Dias} días." : "";

            // Each cause in the service's list is summed over all orders, and an order without
            // that cause contributes 0.
            var causas = CostoEstandarService.Causas.Select(c => (c, v: ordenes.Sum(o => o.PorCausa.GetValueOrDefault(c)))).ToList();
            // The chart is dropped when there are no orders; bars are red for a net overrun and
            // green for zero or savings.
            GraficoCausas = ordenes.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasHorizontales,
                Titulo = "De qué causa es la diferencia",
                Subtitulo = "Real menos estándar, por causa (positivo = sobrecosto)",
                Etiquetas = causas.Select(x => x.c).ToList(),
                Series = { new SerieGrafico { Nombre = "Diferencia", Valores = causas.Select(x => Math.Round(x.v)).ToList(),
                    Colores = causas.Select(x => x.v > 0 ? "#D13438" : "#107C10").ToList() } },
            };
            // Only the ten products with the largest difference are charted.
            var prods = CostoEstandarService.ResumenPorProducto(ordenes).OrderByDescending(p => p.Diferencia).Take(10).ToList();
            GraficoProductos = prods.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasAgrupadas,
                Titulo = "Productos: estándar contra real",
                Subtitulo = "Los que más se pasan del estándar",
                LeyendaAbajo = true,
                Etiquetas = prods.Select(p => p.Producto).ToList(),
                Series =
                {
                    new SerieGrafico { Nombre = "Estándar", Color = "#2E86C1", Valores = prods.Select(p => p.Estandar).ToList() },
                    new SerieGrafico { Nombre = "Real", Color = "#E67E22", Valores = prods.Select(p => p.Real).ToList() },
                },
            };
            // A successful run clears any earlier error message.
            Estado = ""; EstadoEsError = false;
        }
        catch (Exception ex)
        {
            // Properties assigned before the failure keep their new values, so the grid may
            // already be cleared.
            Estado = "No se pudo comparar el costo: " + ex.Message;
            EstadoEsError = true;
        }
    }

    [RelayCommand]
    private void Exportar()
    {
        // The column order is fixed here and must match the value order built for each row below.
        var cols = new[] { "Orden", "Terminada", "Cliente", "Productos", "Estándar", "Real", "Diferencia", "%" }
            .Concat(CostoEstandarService.Causas).Append("Causa principal").ToArray();
        // Each row follows the column order: the fixed fields, one amount per cause (0 when
        // absent), then the main cause.
        var filas = Filas.Select(f => (IReadOnlyList<object?>)
            (new object?[] { f.O.Numero, f.Terminada, f.Cliente, f.Productos, f.O.Estandar, f.O.Real, f.O.Diferencia,
                f.O.DiferenciaPct is double p ? Math.Round(p, 1) : null }
                .Concat(CostoEstandarService.Causas.Select(c => (object?)f.O.PorCausa.GetValueOrDefault(c)))
                .Append(f.Causa)).ToArray()).ToArray();
        var anchos = new double[] { 8, 12, 26, 34, 12, 12, 12, 8, 10, 14, 14, 10, 12, 10, 22 };
        // The exporter returns a success flag and a message that is shown as the status either
        // way.
        var (ok, msg) = InvComun.Exportar("costo_estandar_vs_real", "Estándar vs real", cols, filas, anchos);
        Estado = msg;
        EstadoEsError = !ok;
    }
}
