/*
 * Compares the amount spent against the amount budgeted for one input type, giving formatted
 * money, a usage percentage and a warning color.
 */
using Avalonia.Media;

namespace PrivoRix.ViewModels;

/// <summary>Una línea del "Gastado vs presupuestado", por tipo de insumo.</summary>
public class TipoResumenRow
{
    public string Tipo { get; init; } = "";
    public double Presupuestado { get; init; }
    public double Gastado { get; init; }

    public string PresupuestadoTxt => "$" + InvComun.N0(Presupuestado);
    public string GastadoTxt => "$" + InvComun.N0(Gastado);
    /// <summary>
    /// With a budget, usage is spent divided by budgeted, so 1200 of 1000 gives "120 %". Without a
    /// budget, any spending shows "sin presupuesto" and no spending shows a dash.
    /// </summary>
    public string UsoTxt => Presupuestado > 0
        ? (Gastado / Presupuestado * 100).ToString("0", InvComun.Cl) + " %"
        : (Gastado > 0 ? "sin presupuesto" : "—");
    /// <summary>
    /// Red only when spending exceeds a positive budget.
    /// </summary>
    public IBrush UsoFg => Presupuestado > 0 && Gastado > Presupuestado ? Paleta.Rojo : Paleta.Gris;
}
