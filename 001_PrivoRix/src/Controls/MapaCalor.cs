using Avalonia;
using Avalonia.Media;

namespace PrivoRix.Controls;

/// <summary>
/// Mapa de calor por días y horas: cada celda, con lo trabajado; la intensidad lo dice de un vistazo y sirve
/// para planificar descansos o refuerzos.
/// </summary>
public class MapaCalor : DibujoBase
{
    public static readonly StyledProperty<double[,]?> DatosProperty =
        AvaloniaProperty.Register<MapaCalor, double[,]?>(nameof(Datos));

    static readonly string[] Dias = { "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom" };

    /// <summary>Filas 0‑6 con los días de la semana (lunes a domingo) y 24 columnas con cada hora del día.</summary>
    public double[,]? Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }

    static MapaCalor() => AffectsRender<MapaCalor>(DatosProperty);

    protected override Size MeasureOverride(Size disponible) =>
        new(double.IsInfinity(disponible.Width) ? 600 : disponible.Width, 212);

    public override void Render(DrawingContext dc)
    {
        Zonas.Clear();
        var m = Datos;
        // Null data draws nothing, and the hover zones stay empty.
        if (m == null) return;
        // Forty pixels are reserved for the day labels and four for the margin, so the 24 hours
        // share the rest. For example, a width of 620 gives 24 px per cell.
        double cel = (Bounds.Width - 40 - 4) / 24;
        double max = 0;
        // The busiest cell sets the full intensity, so the colours are relative to this data set
        // only.
        foreach (var v in m) max = Math.Max(max, v);
        for (int d = 0; d < 7; d++)
        {
            dc.DrawText(Texto(Dias[d], 10.5, Tinta, true), new Point(4, 4 + d * 26 + 6));
            for (int h = 0; h < 24; h++)
            {
                double v = m[d, h];
                var caja = new Rect(40 + h * cel + 1, 4 + d * 26 + 1, cel - 2, 24);
                // Opacity runs from 0.15 to 1 in proportion to the value. Half of the maximum
                // gives 0.575, and zero hours use the plain surface colour.
                dc.DrawRectangle(v > 0 ? new SolidColorBrush(Col("#D35400"), 0.15 + 0.85 * (max > 0 ? v / max : 0)) : Superficie,
                    null, caja, 3, 3);
                Zonas.Add((caja, $"{Dias[d]} {h:00}:00 – {h + 1:00}:00 · {v.ToString("0.#", Cl)} h trabajadas"));
            }
        }
        // Hour labels are drawn every two hours at y=190, just below the seven 26 px rows, which
        // is why the height is fixed at 212.
        for (int h = 0; h < 24; h += 2)
            dc.DrawText(Texto(h.ToString("00"), 9.5, Tenue, false), new Point(40 + h * cel + 2, 190));
    }
}
