/*
 * Turns the outline of a named ISO figure into an Avalonia geometry and draws it, and provides two
 * controls that render flowchart pieces. FigurasIsoGeo replays the M/L/C/Z segments from
 * FigurasIso.Contorno, scaled to a target rectangle, as a StreamGeometry. Dibujar fills and
 * strokes that geometry, then draws the figure's interior lines with the same pen. FiguraIso
 * insets its bounds and hands its properties to Dibujar on every render. FlechaIso draws a
 * vertical arrow with an optional label, without using the figure helpers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls;

/// <summary>
/// Convierte el contorno (operaciones M/L/C/Z) de una figura ISO en
/// <see cref="StreamGeometry"/> y dibuja relleno + trazo, escalada al rectángulo destino.
/// </summary>
public static class FigurasIsoGeo
{
    /// <summary>
    /// 'abierto' records whether a figure has been started and not yet closed. This lets an M with
    /// no preceding Z, or a trailing open outline, still be closed properly. Operation letters
    /// other than M, L, C and Z are skipped.
    /// </summary>
    public static StreamGeometry Geometria(string figura, Rect r)
    {
        var g = new StreamGeometry();
        using var ctx = g.Open();
        bool abierto = false;
        foreach (var tramo in FigurasIso.Contorno(figura, r.X, r.Y, r.Width, r.Height))
        {
            var p = tramo.P;
            switch (tramo.Op)
            {
                case 'M':
                    // A move that arrives while a figure is still open closes that figure before
                    // starting the next one.
                    if (abierto) ctx.EndFigure(true);
                    ctx.BeginFigure(new Point(p[0], p[1]), true);
                    abierto = true;
                    break;
                case 'L':
                    ctx.LineTo(new Point(p[0], p[1]), true);
                    break;
                case 'C':
                    // A C segment carries six numbers: first control point, second control point,
                    // then end point.
                    ctx.CubicBezierTo(new Point(p[0], p[1]), new Point(p[2], p[3]), new Point(p[4], p[5]), true);
                    break;
                case 'Z':
                    ctx.EndFigure(true);
                    abierto = false;
                    break;
            }
        }
        // An outline that ends without Z is closed here, so it is filled like a closed one.
        if (abierto) ctx.EndFigure(true);
        return g;
    }

    /// <summary>Dibuja relleno + trazo principal e interno (líneas).</summary>
    public static void Dibujar(DrawingContext dc, string figura, Rect r, IBrush? relleno, IPen? trazo)
    {
        // The geometry is rebuilt from the outline on each call and is not cached.
        dc.DrawGeometry(relleno, trazo, Geometria(figura, r));
        // With no pen, only the fill is drawn and the interior lines are skipped.
        if (trazo is null) return;
        foreach (var (x1, y1, x2, y2) in FigurasIso.Interiores(figura, r.X, r.Y, r.Width, r.Height))
            dc.DrawLine(trazo, new Point(x1, y1), new Point(x2, y2));
    }
}

/// <summary>Figura ISO vectorial reutilizable (relleno + trazo).</summary>
public class FiguraIso : Control
{
    /// <summary>
    /// Defaults are the figure "PROCESO" and a stroke width of 1.6.
    /// </summary>
    public static readonly StyledProperty<string> FiguraProperty =
        AvaloniaProperty.Register<FiguraIso, string>(nameof(Figura), "PROCESO");
    public static readonly StyledProperty<IBrush?> RellenoProperty =
        AvaloniaProperty.Register<FiguraIso, IBrush?>(nameof(Relleno));
    public static readonly StyledProperty<IBrush?> TrazoProperty =
        AvaloniaProperty.Register<FiguraIso, IBrush?>(nameof(Trazo));
    public static readonly StyledProperty<double> GrosorProperty =
        AvaloniaProperty.Register<FiguraIso, double>(nameof(Grosor), 1.6);
    public static readonly StyledProperty<bool> PunteadoProperty =
        AvaloniaProperty.Register<FiguraIso, bool>(nameof(Punteado));

    public string Figura { get => GetValue(FiguraProperty); set => SetValue(FiguraProperty, value); }
    public IBrush? Relleno { get => GetValue(RellenoProperty); set => SetValue(RellenoProperty, value); }
    public IBrush? Trazo { get => GetValue(TrazoProperty); set => SetValue(TrazoProperty, value); }
    public double Grosor { get => GetValue(GrosorProperty); set => SetValue(GrosorProperty, value); }

    /// <summary>Trazo discontinuo.</summary>
    public bool Punteado { get => GetValue(PunteadoProperty); set => SetValue(PunteadoProperty, value); }

    /// <summary>
    /// A change to any of these properties triggers a redraw.
    /// </summary>
    static FiguraIso() => AffectsRender<FiguraIso>(FiguraProperty, RellenoProperty, TrazoProperty, GrosorProperty, PunteadoProperty);

    public override void Render(DrawingContext dc)
    {
        // The stroke is centred on the outline, so the rectangle is inset by half its width to
        // keep the line inside Bounds. For example, a 100×50 control with Grosor 1.6 gives
        // Rect(0.8, 0.8, 98.4, 48.4).
        double m = Grosor / 2;
        var r = new Rect(m, m, Math.Max(0, Bounds.Width - Grosor), Math.Max(0, Bounds.Height - Grosor));
        // Drawing is skipped when the inset area is under one unit in either direction.
        if (r.Width < 1 || r.Height < 1) return;

        // Without a Trazo brush the pen is null, and only the fill is drawn. Round joins are used,
        // and Punteado adds a 3 / 2.5 dash pattern.
        Pen? pen = Trazo is null ? null : new Pen(Trazo, Grosor,
            dashStyle: Punteado ? new DashStyle(new double[] { 3, 2.5 }, 0) : null,
            lineJoin: PenLineJoin.Round);
        FigurasIsoGeo.Dibujar(dc, Figura, r, Relleno, pen);
    }
}

/// <summary>
/// Flecha vertical ISO (eje de flujo): segmento vertical centrado con punta
/// triangular en la base, y etiqueta opcional (SÍ/NO) a la derecha.
/// </summary>
public class FlechaIso : Control
{
    public static readonly StyledProperty<IBrush?> ColorProperty =
        AvaloniaProperty.Register<FlechaIso, IBrush?>(nameof(Color));
    public static readonly StyledProperty<string> EtiquetaProperty =
        AvaloniaProperty.Register<FlechaIso, string>(nameof(Etiqueta), "");
    public static readonly StyledProperty<IBrush?> ColorEtiquetaProperty =
        AvaloniaProperty.Register<FlechaIso, IBrush?>(nameof(ColorEtiqueta));

    public IBrush? Color { get => GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public string Etiqueta { get => GetValue(EtiquetaProperty); set => SetValue(EtiquetaProperty, value); }
    public IBrush? ColorEtiqueta { get => GetValue(ColorEtiquetaProperty); set => SetValue(ColorEtiquetaProperty, value); }

    static FlechaIso() => AffectsRender<FlechaIso>(ColorProperty, EtiquetaProperty, ColorEtiquetaProperty);

    public override void Render(DrawingContext dc)
    {
        // The brush is chosen in order: Color, then the theme's "TextoTenue" brush, then gray.
        IBrush c = Color
            ?? (this.TryFindResource("TextoTenue", ActualThemeVariant, out var o) && o is IBrush b ? b : Brushes.Gray);
        double cx = Bounds.Width / 2, h = Bounds.Height;

        // The shaft stops at h−6, while the head's base sits at h−8, so they overlap by 2. For h =
        // 40, the shaft ends at 34, the base is at 32 and the tip is at 40.
        dc.DrawLine(new Pen(c, 1.6), new Point(cx, 0), new Point(cx, h - 6));
        var head = new StreamGeometry();
        using (var ctx = head.Open())
        {
            ctx.BeginFigure(new Point(cx - 5, h - 8), true);
            ctx.LineTo(new Point(cx + 5, h - 8), true);
            ctx.LineTo(new Point(cx, h), true);
            ctx.EndFigure(true);
        }
        dc.DrawGeometry(c, null, head);

        if (Etiqueta.Length > 0)
        {
            var ft = new FormattedText(Etiqueta, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface(FontFamily.Default, weight: FontWeight.Bold), 10.5, ColorEtiqueta ?? c);
            // The label sits 6 to the right of the axis and is centred vertically, raised by 2.
            dc.DrawText(ft, new Point(cx + 6, (h - ft.Height) / 2 - 2));
        }
    }
}
