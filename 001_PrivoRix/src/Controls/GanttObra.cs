using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls;

/// <summary>
/// Diagrama de Gantt de la obra: filas = partidas, columnas = días del plazo,
/// barras = ventana de ejecución, con la regla semanal arriba.
/// </summary>
public class GanttObra : Control
{
    public static readonly StyledProperty<GanttDatos?> DatosProperty =
        AvaloniaProperty.Register<GanttObra, GanttDatos?>(nameof(Datos));

    private const double AnchoNombre = 230;
    private const double AltoFila = 28;
    private const double AltoRegla = 26;

    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    public GanttDatos? Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }

    static GanttObra()
    {
        // A change of data also changes the height and width, hence the measure invalidation.
        AffectsRender<GanttObra>(DatosProperty);
        AffectsMeasure<GanttObra>(DatosProperty);
    }

    public GanttObra()
    {
        // Brushes are looked up in theme resources at render time, so a theme switch needs a
        // redraw.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    private IBrush Recurso(string clave, IBrush d) =>
        this.TryFindResource(clave, ActualThemeVariant, out var o) && o is IBrush b ? b : d;

    private static FormattedText Texto(string t, double tam, IBrush c, bool negrita = false)
        => new(t, Cl, FlowDirection.LeftToRight,
               new Typeface(FontFamily.Default, weight: negrita ? FontWeight.SemiBold : FontWeight.Normal), tam, c);

    protected override Size MeasureOverride(Size disponible)
    {
        // The height is the ruler plus one row per work item plus a 10 px margin. For example, 5
        // items give 26 + 140 + 10 = 176.
        double alto = AltoRegla + (Datos?.Filas.Count ?? 0) * AltoFila + 10;
        // Sin tope de ancho disponible, el ancho sale del plazo de la obra:
        // mismo plazo → mismo ancho, acotado entre 900 y 6000.
        if (double.IsInfinity(disponible.Width))
        {
            var filas = Datos?.Filas;
            double n = filas is { Count: > 0 }
                ? Math.Max(1, (filas.Max(f => f.Fin) - filas.Min(f => f.Inicio)).TotalDays + 1)
                : 0;
            // Each day takes 9 px. A 30-day span gives 230 + 270 + 6 = 506, which is raised to
            // 900. A 700-day span gives 6536, which is capped at 6000.
            return new Size(Math.Clamp(AnchoNombre + n * 9 + 6, 900, 6000), alto);
        }
        return new Size(disponible.Width, alto);
    }

    // Posición horizontal de una fecha: x(t) = x0 + (t − ini)/dias·ancho.
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct Geo { public double x0; public DateTime ini; public double dias, ancho; }
    /// <summary>
    /// t.Date drops the time of day, so every date maps to the start of its day.
    /// </summary>
    private static double Txt(DateTime t, ref Geo g) => g.x0 + (t.Date - g.ini).TotalDays / g.dias * g.ancho;
}
