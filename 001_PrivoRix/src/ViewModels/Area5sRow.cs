using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un área como fila de la grilla: su última auditoría (nota, total,
/// nivel), el cambio contra la anterior y sus dos deudas visibles — las acciones
/// correctivas pendientes y las atrasadas.</summary>
public class Area5sRow
{
    public MejoraContinuaService.Area A { get; init; } = null!;
    public string Area => A.Nombre;
    public string Ultima => A.Ultima.Fecha.ToString("dd-MM-yyyy");
    /// <summary>
    /// Pct is a fraction: a total of 20 of 25 gives Pct 0.8, shown as "20 de 25 (80 %)".
    /// </summary>
    public string Puntaje => $"{A.Ultima.Total} de 25 ({A.Ultima.Pct * 100:0} %)";
    public string Nivel => A.Ultima.Nivel;
    /// <summary>
    /// Any level other than Bien or Regular falls to red.
    /// </summary>
    public IBrush NivelFg => A.Ultima.Nivel switch { "Bien" => Paleta.Verde, "Regular" => Paleta.Ambar, _ => Paleta.Rojo };
    /// <summary>
    /// A change within 0.001 counts as equal; +0.12 shows "▲ 12 pts". No value means there is no
    /// previous audit to compare with.
    /// </summary>
    public string Cambio => A.Cambio is double d
        ? (d > 0.001 ? $"▲ {d * 100:0} pts" : d < -0.001 ? $"▼ {-d * 100:0} pts" : "= igual")
        : "primera";
    public IBrush CambioFg => A.Cambio is double d
        ? (d > 0.001 ? Paleta.Verde : d < -0.001 ? Paleta.Rojo : Paleta.Gris)
        : Paleta.Gris;
    /// <summary>
    /// Overdue actions are appended only when some are pending, e.g. "3 pendientes (1 atrasada)".
    /// </summary>
    public string Acciones => A.Pendientes == 0 ? "—"
        : (A.Pendientes == 1 ? "1 pendiente" : $"{A.Pendientes} pendientes")
          + (A.Atrasadas == 0 ? "" : A.Atrasadas == 1 ? " (1 atrasada)" : $" ({A.Atrasadas} atrasadas)");
    public IBrush AccionesFg => A.Atrasadas > 0 ? Paleta.Rojo : A.Pendientes > 0 ? Paleta.Ambar : Paleta.Gris;
    public string Toca => A.Vencida ? "ya (vencida)" : A.Toca.ToString("dd-MM-yyyy");
    public IBrush TocaFg => A.Vencida ? Paleta.Rojo : Paleta.Gris;
}
