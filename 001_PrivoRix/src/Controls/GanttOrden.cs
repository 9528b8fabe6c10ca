using Avalonia;
using Avalonia.Media;

namespace PrivoRix.Controls;

/// <summary>Datos del Gantt de una orden: fecha de creación, fecha hasta la que se dibuja y las filas.</summary>
public sealed record GanttOrdenDatos(
    System.DateTime Creada,
    System.DateTime Hasta,
    System.Collections.Generic.IReadOnlyList<GanttOrdenFila> Filas);

/// <summary>Diagrama de Gantt de la orden de fabricación: una fila por operación con sus tramos
/// y, bajo cada fila, sus marcas en su momento. Solo pintado.</summary>
public class GanttOrden : DibujoBase
{
    public static readonly StyledProperty<GanttOrdenDatos?> DatosProperty =
        AvaloniaProperty.Register<GanttOrden, GanttOrdenDatos?>(nameof(Datos));

    public GanttOrdenDatos? Datos
    {
        get => GetValue(DatosProperty);
        set => SetValue(DatosProperty, value);
    }

    static GanttOrden()
    {
        // Measure is invalidated too, so the control resizes when the number of rows changes.
        AffectsRender<GanttOrden>(DatosProperty);
        AffectsMeasure<GanttOrden>(DatosProperty);
    }

    /// <summary>
    /// Height is the ruler plus one row per operation plus a 30 margin, so three rows give 26 + 3 ×
    /// 34 + 30 = 158; without data it reserves one row. Infinite width falls back to 560.
    /// </summary>
    protected override Size MeasureOverride(Size disponible)
        => new(double.IsInfinity(disponible.Width) ? 560 : disponible.Width,
               AltoRegla + (Datos?.Filas.Count ?? 1) * AltoFila + 30);

    private const double AnchoNombre = 150;
    private const double AltoFila = 34;
    private const double AltoRegla = 26;

    /// <summary>
    /// Linear map from time to x after the name column: the midpoint of the range lands at 150 +
    /// ancho / 2.
    /// </summary>
    private static double Px(System.DateTime t, ref (System.DateTime ini, System.DateTime fin, double ancho) sc)
        => AnchoNombre + (t - sc.ini).TotalMinutes / (sc.fin - sc.ini).TotalMinutes * sc.ancho;
}
