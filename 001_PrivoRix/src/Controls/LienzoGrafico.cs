/*
 * Renders a chart held in the Fuente property with Avalonia drawing primitives, using theme
 * brushes looked up by resource key and falling back to fixed colours. The line and area path runs
 * through Ejes for the rounded scale and plot rectangle, then through DibujarTrazo for each
 * series, and finally adds the reference line and the category labels. Pie and donut slices,
 * sparklines, and the legends placed above, to the right or below each lay themselves out from the
 * space they are given. Every routine that draws data appends a rectangle and its tooltip text to
 * the shared _zonas list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls;

/// <summary>
/// Dibuja un <see cref="Grafico"/>: columnas, barras, líneas, áreas, torta y dona,
/// con los colores del tema, guías discretas, etiquetas y zonas para el tooltip.
/// </summary>
public partial class LienzoGrafico : Control
{
    /// <summary>
    /// Styled property for the chart to draw; the static constructor links it to both layout and
    /// rendering.
    /// </summary>
    public static readonly StyledProperty<Grafico?> FuenteProperty =
        AvaloniaProperty.Register<LienzoGrafico, Grafico?>(nameof(Fuente));

    public Grafico? Fuente
    {
        get => GetValue(FuenteProperty);
        set => SetValue(FuenteProperty, value);
    }

    static LienzoGrafico()
    {
        // Assigning a new chart triggers a redraw and a new measure, so the control never shows
        // stale data.
        AffectsRender<LienzoGrafico>(FuenteProperty);
        AffectsMeasure<LienzoGrafico>(FuenteProperty);
    }

    public LienzoGrafico()
    {
        // Strokes and labels that reach past the control's bounds, such as scale text or the outer
        // edge of a pie, are clipped instead of painting over neighbouring controls.
        ClipToBounds = true;
        // Al cambiar de tema los pinceles deben reconstruirse.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    private const double AltoLeyenda = 22;
    /// <summary>
    /// Space around the plot area that Ejes reserves: 52 px on the left for the right-aligned scale
    /// labels and 26 px at the bottom for the category labels, which are drawn 6 px below the plot.
    /// </summary>
    private const double MargenIzq = 52, MargenDer = 12, MargenSup = 10, MargenInf = 26;

    /// <summary>
    /// Hover zones paired with their tooltip text, appended in drawing order by the sparkline, line
    /// and pie routines.
    /// </summary>
    private readonly List<(Rect Zona, string Texto)> _zonas = new();

    private IBrush Tinta  => Recurso("TextoPrincipal", Brushes.Black);
    private IBrush Tenue  => Recurso("TextoTenue",     Brushes.Gray);
    private IBrush Guia   => Recurso("LineaSuave",     Brushes.LightGray);

    /// <summary>
    /// Looks the key up for the current theme variant and uses the value only when it is a brush; a
    /// missing key or any other value type returns the fallback.
    /// </summary>
    private IBrush Recurso(string clave, IBrush porDefecto)
    {
        if (this.TryFindResource(clave, ActualThemeVariant, out var valor) && valor is IBrush b)
            return b;
        return porDefecto;
    }

    /// <summary>
    /// Builds a new brush on every call from a colour string that Color.Parse understands, such as
    /// "#2563EB".
    /// </summary>
    private static IBrush Pincel(string? hex) => new SolidColorBrush(Color.Parse(hex!));

    private static IBrush Translucido(string? hex, double opacidad)
    {
        // Opacity is set on the brush, so the colour string itself can stay fully opaque.
        var b = new SolidColorBrush(Color.Parse(hex!));
        b.Opacity = opacidad;
        return b;
    }

    private FormattedText Texto(string t, double tam, IBrush color, bool negrita = false)
        => new(t, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default,
                weight: negrita ? FontWeight.SemiBold : FontWeight.Normal), tam, color);

    protected override Size MeasureOverride(Size disponible)
    {
        // With unlimited space the control asks for a fixed 320 x 220; with a finite size it takes
        // all of it, on each axis independently.
        var ancho = double.IsInfinity(disponible.Width) ? 320.0 : disponible.Width;
        var alto = double.IsInfinity(disponible.Height) ? 220.0 : disponible.Height;
        return new Size(ancho, alto);
    }

    /// <summary>
    /// Línea de referencia configurable (p. ej. la meta en un gráfico de progreso).
    /// </summary>
    private void DibujarReferencia(DrawingContext ctx, Grafico g, Rect trazo, Func<double, double> y)
    {
        // Nothing is drawn when the chart has no reference value or when the mapping gives a
        // non-finite coordinate.
        if (g.LineaReferencia is not { } valor) return;
        var yr = y(valor);
        if (double.IsNaN(yr) || double.IsInfinity(yr)) return;

        ctx.DrawLine(new Pen(Pincel("#2563EB"), 2, dashStyle:
            new DashStyle(new[] { 3d, 2d }, 0)), new Point(trazo.X, yr), new Point(trazo.Right, yr));

        // An empty caption leaves just the dashed line; otherwise the caption sits 2 px above the
        // line, 6 px in from the left edge.
        if (g.RotuloReferencia.Length == 0) return;
        var rot = Texto(g.RotuloReferencia, 10, Pincel("#2563EB"));
        ctx.DrawText(rot, new Point(trazo.X + 6, yr - rot.Height - 2));
    }

    /// <summary>
    /// Compact chart with no axes or labels that draws only the first series, scaled so that zero
    /// or the lowest value sits at the bottom edge.
    /// </summary>
    private void DibujarChispa(DrawingContext ctx, Grafico g, Rect area)
    {
        var s = g.Series[0];
        var n = s.Valores.Count;
        if (n == 0) return;
        // NaN values (gaps) are excluded from the scale, as in the main axes.
        var validos = s.Valores.Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).ToList();
        var max = validos.Max();
        var min = System.Math.Min(0, validos.Min());
        // A flat series, for example all values equal to 5 with min 0 and max 5, still has a
        // range; if both are 0 the max becomes 1, which keeps the divisions in Yc finite.
        if (System.Math.Abs(max - min) < 0.0001) max = min + 1;

        double Yc(double v) => area.Bottom - (v - min) / (max - min) * area.Height;

        // Columnas y barras: una barrita por valor, centrada en su hueco.
        if (g.Tipo is TipoGrafico.Columnas or TipoGrafico.ColumnasApiladas
            or TipoGrafico.Barras or TipoGrafico.BarrasApiladas)
        {
            // Each value gets an equal slot and the bar fills 68% of it: 100 px for 10 values
            // gives 10 px slots with 6.8 px bars, 1.6 px in from each side.
            var hueco = area.Width / n;
            var ancho = System.Math.Max(1.5, hueco * 0.68);
            for (var i = 0; i < n; i++)
            {
                var v = s.Valores[i];
                // Bars rise from the bottom edge, which is the minimum and not necessarily zero;
                // positive values get at least 1.5 px so tiny amounts stay visible, and values at
                // the minimum give zero height and are skipped.
                var alto = System.Math.Max(v > 0 ? 1.5 : 0, area.Bottom - Yc(v));
                if (alto <= 0) continue;
                var barra = new Rect(area.X + hueco * i + (hueco - ancho) / 2, area.Bottom - alto, ancho, alto);
                ctx.DrawRectangle(Pincel(s.ColorDe(i)), null,
                    new RoundedRect(barra, System.Math.Min(1.5, ancho / 2)));
                // The hover zone covers the full height of the area and is at least 4 px wide, so
                // thin bars can still be hovered.
                _zonas.Add((new Rect(barra.X, area.Y, System.Math.Max(4, ancho), area.Height), g.Tooltip(0, i)));
            }
            return;
        }

        // Points are spread from edge to edge over n-1 gaps; a single value is placed at the
        // horizontal centre.
        var pts = Enumerable.Range(0, n)
            .Select(i => new Point(n == 1 ? area.Center.X : area.X + area.Width * i / (n - 1d), Yc(s.Valores[i])))
            .ToList();

        if (g.Tipo == TipoGrafico.Area)
        {
            var geomArea = new StreamGeometry();
            using (var gc = geomArea.Open())
            {
                // The fill starts and ends on the bottom edge below the first and last points,
                // which closes the shape under the line.
                gc.BeginFigure(new Point(pts[0].X, area.Bottom), isFilled: true);
                foreach (var p in pts) gc.LineTo(p);
                gc.LineTo(new Point(pts[^1].X, area.Bottom));
                gc.EndFigure(isClosed: true);
            }
            ctx.DrawGeometry(Translucido(s.Color, 0.2), null, geomArea);
        }

        var geomLinea = new StreamGeometry();
        using (var gc = geomLinea.Open())
        {
            gc.BeginFigure(pts[0], isFilled: false);
            foreach (var p in pts.Skip(1)) gc.LineTo(p);
            gc.EndFigure(isClosed: false);
        }
        ctx.DrawGeometry(null, new Pen(Pincel(s.Color), 1.6,
            lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), geomLinea);

        // Punto resaltado en la última observación.
        ctx.DrawEllipse(Pincel(s.Color), null, pts[^1], 2.4, 2.4);

        // Each point gets a 12 px wide zone centred on it, spanning the whole height of the area.
        for (var i = 0; i < n; i++)
            _zonas.Add((new Rect(pts[i].X - 6, area.Y, 12, area.Height), g.Tooltip(0, i)));
    }

    /// <summary>
    /// Top legend: lays the entries out in centred rows and returns the height used; with dibujar
    /// false it only measures, so the plot space can be reserved before anything is drawn.
    /// </summary>
    private double DibujarLeyenda(DrawingContext ctx, Grafico g, double w, double yInicio = 4, bool dibujar = true)
    {
        // Pies and donuts list one entry per category, coloured like its slice, while other types
        // list one per series; entries with empty names are dropped.
        var entradas = (g.Tipo is TipoGrafico.Torta or TipoGrafico.Dona
            ? g.Etiquetas.Select((e, i) => (Nombre: e, Color: g.Series[0].ColorDe(i)))
            : g.Series.Select(s => (Nombre: s.Nombre, s.Color)))
            .Where(e => e.Nombre.Length > 0).ToList();
        // Without entries the legend takes no space at all.
        if (entradas.Count == 0) return 0;

        var textos = entradas.Select(e => Texto(e.Nombre, 10.5, Tenue)).ToList();

        // Las filas se acumulan: una leyenda más ancha que el área no se sale
        // ni se superpone, baja a la línea siguiente.
        var filas = new List<List<int>>();
        var fila = new List<int>();
        double ancho = 0;
        for (var i = 0; i < entradas.Count; i++)
        {
            var necesario = 13 + textos[i].Width; // muestra + espacio + texto
            // A new row starts when the entry plus the 14 px gap would pass w minus 8 px; the
            // first entry of a row is always accepted, however wide it is.
            if (fila.Count > 0 && ancho + 14 + necesario > w - 8)
            {
                filas.Add(fila);
                fila = new List<int>();
                ancho = 0;
            }
            if (fila.Count > 0) ancho += 14;
            fila.Add(i);
            ancho += necesario;
        }
        if (fila.Count > 0) filas.Add(fila);

        var y = yInicio;
        foreach (var f in filas)
        {
            if (!dibujar) { y += 17; continue; }   // 14px de alto + 3 de aire

            var anchoFila = f.Sum(i => 13 + textos[i].Width) + 14 * (f.Count - 1);
            // Each row is centred, but never starts less than 4 px from the left edge.
            var x = System.Math.Max(4, (w - anchoFila) / 2);
            foreach (var i in f)
            {
                ctx.DrawRectangle(Pincel(entradas[i].Color), null,
                    new RoundedRect(new Rect(x, y + 1, 9, 9), 2));
                ctx.DrawText(textos[i], new Point(x + 9 + 4, y - 1));
                x += 13 + textos[i].Width + 14;
            }
            y += 17;
        }
        // El alto que ocupa queda listo para fijar el hueco del gráfico.
        return y - yInicio + 4 + 3;
    }

    /// <summary>Dibuja las guías y la escala vertical; devuelve el área de trazo y sus límites.</summary>
    private (Rect Trazo, double Min, double Max) Ejes(DrawingContext ctx, Grafico g, Rect area,
        bool desdeCero = true)
    {
        // Scale values come from every series with NaN gaps removed, and an empty set counts as a
        // single 0; the minimum is held at or below 0 unless desdeCero is false.
        var valores = g.Series.SelectMany(s => s.Valores).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).ToList();
        var max = valores.Max();
        var min = System.Math.Min(0, valores.Min());

        // For stacked bars and columns, the top must fit the tallest stack. Only positive parts are
        // summed per category: 3 and 4 at the same index give 7.
        if (g.Tipo is TipoGrafico.BarrasApiladas or TipoGrafico.ColumnasApiladas && g.Series.Count > 1)
        {
            var n = g.Series.Max(s => s.Valores.Count);
            max = Enumerable.Range(0, n)
                .Select(i => g.Series.Sum(s => i < s.Valores.Count ? System.Math.Max(0, s.Valores[i]) : 0))
                .DefaultIfEmpty(0).Max();
        }
        // The reference line is always kept inside the scale by lifting the top to reach it.
        if (g.LineaReferencia is { } refVal) max = System.Math.Max(max, refVal);
        if (!desdeCero) min = valores.Min();
        if (System.Math.Abs(max - min) < 0.0001) max = min + 1;

        // Both ends are rounded outward to tidy steps, and a negative minimum is rounded by its
        // magnitude: -13 becomes -20.
        max = TechoRedondo(max);
        if (min < 0) min = -TechoRedondo(-min);
        // Conteos chicos: el tope se lleva a múltiplo de 4 para que las guías sean enteras.
        if (g.DecimalesCortos == 0 && min >= 0 && max <= 40)
            max = System.Math.Max(4, System.Math.Ceiling(max / 4) * 4);

        // The plot rectangle is inset by the margins, and each side is at least 10 px, so very
        // small controls still give a positive size.
        var trazo = new Rect(area.X + MargenIzq, area.Y + MargenSup,
            System.Math.Max(MargenSup, area.Width - MargenIzq - MargenDer),
            System.Math.Max(MargenSup, area.Height - MargenSup - MargenInf));

        var guia = new Pen(Guia, 1, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter);
        guia.DashStyle = new DashStyle(new double[] { 3, 3 }, 0);

        // Maps a value to a pixel row, with min at the bottom and max at the top: for a 100 px
        // tall plot scaled 0 to 50, the value 20 lands 40 px above the bottom.
        double Y(double v) => trazo.Bottom - (v - min) / (max - min) * trazo.Height;

        // Cinco guías repartidas entre el mínimo y el máximo.
        for (var i = 0; i <= 4; i++)
        {
            var v = min + (max - min) * i / 4;
            var yy = Y(v);
            ctx.DrawLine(guia, new Point(trazo.X, yy), new Point(trazo.Right, yy));

            var rot = Texto(g.Corto(v), 9, Tenue);
            // Scale labels are right-aligned 6 px to the left of the plot and vertically centred
            // on their guide, but never start left of x = 0.
            ctx.DrawText(rot, new Point(System.Math.Max(0, trazo.X - 6 - rot.Width), yy - rot.Height / 2));
        }

        if (min < 0)
        {
            // With negative values the zero line is drawn as a solid, slightly thicker rule that
            // stands out from the dashed guides.
            var yCero = Y(0);
            ctx.DrawLine(new Pen(Guia, 1.4), new Point(trazo.X, yCero), new Point(trazo.Right, yCero));
        }

        return (trazo, min, max);
    }

    /// <summary>Redondea un tope máximo hacia arriba en pasos 1 / 2 / 2.5 / 5 × 10^n.</summary>
    private static double TechoRedondo(double v)
    {
        // Non-positive input gives 1. Example: 37 has magnitude 10 and ratio 3.7, which rounds up
        // to step 5, so the result is 50; 0.8 has magnitude 0.1 and ratio 8, which gives 1.0.
        if (v <= 0) return 1;
        var magnitud = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(v)));
        var r = v / magnitud;
        var paso = r <= 1 ? 1 : r <= 2 ? 2 : r <= 2.5 ? 2.5 : r <= 5 ? 5 : 10;
        return paso * magnitud;
    }

    /// <summary>
    /// Draws category names centred under the x positions that centroDe gives, 6 px below the plot.
    /// </summary>
    private void EtiquetasX(DrawingContext ctx, Grafico g, Rect trazo, int n, Func<int, double> centroDe)
    {
        if (n == 0) return;
        var anchoPorPunto = trazo.Width / n;

        // Si las etiquetas no caben (mucho eje para poco área) se muestra solo una
        // de cada tantas, en vez de encimarse.
        var salto = System.Math.Max(1, (int)System.Math.Ceiling(MargenInf / System.Math.Max(1, anchoPorPunto)));

        for (var i = 0; i < n; i++)
        {
            if (i % salto != 0) continue;
            var nombre = i < g.Etiquetas.Count ? g.Etiquetas[i] : "";
            if (nombre.Length == 0) continue;

            // A label may use the width of all the slots it stands for and is cut with an ellipsis
            // beyond that.
            var t = Texto(Recortar(nombre, anchoPorPunto * salto, 9), 9, Tenue);
            ctx.DrawText(t, new Point(centroDe(i) - t.Width / 2, trazo.Bottom + 6));
        }
    }
    // -------------------------------------------------------------- líneas/área --

    private void DibujarLinea(DrawingContext ctx, Grafico g, Rect area, bool conArea)
    {
        // Line and area charts share one scale and plot rectangle built by Ejes, then draw each
        // series in order, so later series are painted over earlier ones.
        var ej = Ejes(ctx, g, area);
        var trazo = ej.Trazo;
        var min = ej.Min;
        var max = ej.Max;

        // The longest series sets how many x positions there are; shorter series simply end
        // earlier.
        var n = g.Series.Max(s => s.Valores.Count);
        if (n == 0) return;

        // Positions run from edge to edge over n-1 gaps; a single point is centred.
        double X(int i) => n == 1
            ? trazo.X + trazo.Width / 2
            : trazo.X + trazo.Width * i / (n - 1d);
        double Y(double v) => trazo.Bottom - (v - min) / (max - min) * trazo.Height;

        for (var s = 0; s < g.Series.Count; s++)
            DibujarTrazo(ctx, g, s, trazo, n, X, Y, conArea, Y(System.Math.Max(min, 0)));

        DibujarReferencia(ctx, g, trazo, Y);
        EtiquetasX(ctx, g, trazo, n, X);
    }

    /// <summary>
    /// Dibuja una serie sobre un trazo ya medido: sus tramos, el área opcional
    /// hasta <paramref name="yBase"/>, los puntos y las zonas del tooltip.
    /// </summary>
    private void DibujarTrazo(DrawingContext ctx, Grafico g, int s, Rect trazo, int n, Func<int, double> X,
        Func<double, double> Y, bool conArea, double yBase)
    {
        // Points are computed once into a nullable array so that drawing the line, the markers and
        // the zones all agree on where the gaps are.
        var serie = g.Series[s];
        var nValores = serie.Valores.Count;
        var puntos = new Point?[n];
        for (var i = 0; i < n; i++)
        {
            // A series shorter than the longest one ends at its last value (like NaN, no point past
            // it). NaN marks a gap and produces no point.
            var v = i < nValores ? serie.Valores[i] : double.NaN;
            puntos[i] = double.IsNaN(v) ? null : new Point(X(i), Y(v));
        }

        // A los dos lados de un hueco la figura se cerraba contra la base y dibujaba
        // sobre él copias del último punto. Cada tramo va aparte y el área se cierra
        // por el suyo.
        var tramos = new List<List<Point>>();
        List<Point>? trazos = null;
        // Consecutive points are grouped into runs, and each missing point ends the current run:
        // values [1, NaN, 3, 4] give one run with the first point and another with the last two.
        for (var i = 0; i < puntos.Length; i++)
        {
            if (puntos[i] is not { } p) { trazos = null; continue; }
            if (trazos is null) tramos.Add(trazos = new List<Point>());
            trazos.Add(p);
        }

        // Explicit dash lengths take precedence over the Punteada flag, which uses 5-on, 5-off.
        var dash = serie.Guiones is { Length: > 0 } ? serie.Guiones
            : serie.Punteada ? new double[] { 5, 5 } : null;
        // The lengths are halved because Avalonia scales dash lengths by the pen's thickness,
        // which is 2 here; this way {5, 5} draws 5 px dashes. Dashed lines use flat caps, since
        // round caps would stretch each dash.
        var estilo = dash is null ? null : new DashStyle(dash.Select(d => d / 2), 0);
        var pen = new Pen(Pincel(serie.Color), 2,
            lineCap: estilo is null ? PenLineCap.Round : PenLineCap.Flat,
            lineJoin: PenLineJoin.Round) { DashStyle = estilo };

        foreach (var t in tramos)
        {
            if (conArea)
            {
                var geomArea = new StreamGeometry();
                using (var gc = geomArea.Open())
                {
                    // Each run's fill drops from the first point down to yBase and rises back at
                    // the last point, so it never spans a gap.
                    gc.BeginFigure(new Point(t[0].X, yBase), true);
                    foreach (var p in t) gc.LineTo(p);
                    gc.LineTo(new Point(t[^1].X, yBase));
                    gc.EndFigure(true);
                }
                ctx.DrawGeometry(Translucido(serie.Color, 0.16), null, geomArea);
            }

            var geomLinea = new StreamGeometry();
            using (var gc = geomLinea.Open())
            {
                gc.BeginFigure(t[0], false);
                foreach (var p in t.Skip(1)) gc.LineTo(p);
                gc.EndFigure(false);
            }
            ctx.DrawGeometry(null, pen, geomLinea);
        }

        // Punto resaltado en cada observación cuando son pocas; si no, se omite.
        var radio = serie.RadioPunto >= 0 ? serie.RadioPunto
            : serie.Punteada ? 0 : n <= 32 ? 2.6 : 0;

        for (var i = 0; i < n; i++)
        {
            if (puntos[i] is not { } p) continue;

            if (radio > 0)
                ctx.DrawEllipse(Pincel(serie.Color), null, p, radio, radio);
            // Hover zones are added even when no marker is drawn, 16 px wide and as tall as the
            // plot.
            _zonas.Add((new Rect(p.X - 8, trazo.Y, 16, trazo.Height), g.Tooltip(s, i)));
        }
    }

    /// <summary>
    /// Shortens the text one character at a time, trims trailing spaces and appends an ellipsis
    /// until it fits anchoMax; if even a single character plus ellipsis is too wide, only the
    /// ellipsis is returned.
    /// </summary>
    private string Recortar(string texto, double anchoMax, double tam)
    {
        if (texto.Length == 0 || Medir(texto, tam) <= anchoMax) return texto;
        for (var largo = texto.Length - 1; largo > 1; largo--)
        {
            var candidato = texto[..largo].TrimEnd() + "…";
            if (Medir(candidato, tam) <= anchoMax) return candidato;
        }
        return "…";
    }

    /// <summary>
    /// Width of the text as laid out with the default font and the current culture; the brush has
    /// no effect on the measurement.
    /// </summary>
    private double Medir(string t, double tam, bool negrita = false) => Texto(t, tam, Tenue, negrita).Width;

    // ------------------------------------------------------------------ torta --

    private void DibujarTorta(DrawingContext ctx, Grafico g, Rect area, bool dona)
    {
        // Only positive values take part: zero and negative ones are left out of the total and get
        // no slice, so a series with no positive value draws nothing.
        var s = g.Series[0];
        var total = s.Valores.Where(v => v > 0).Sum();
        if (total <= 0) return;

        // The radius keeps a 12 px margin inside the smaller side: a 200 x 300 area gives a radius
        // of 94.
        var radio = (System.Math.Min(area.Width, area.Height) - MargenDer) / 2;
        var centro = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        var interior = dona ? radio * 0.58 : 0;
        // Drawing starts at -90 degrees, the top of the circle, and proceeds clockwise because
        // screen y grows downward.
        var angulo = -90.0;

        for (var i = 0; i < s.Valores.Count; i++)
        {
            var v = s.Valores[i];
            if (v <= 0) continue;

            var barrido = v / total * 360;
            var fin = angulo + barrido;

            // A slice that covers the whole circle would start and end at the same point, and an
            // arc cannot draw that, so a full circle is used instead. For the donut it is a ring
            // stroke: radius 100 with an inner radius of 58 gives a 42 px pen on a 79 px circle,
            // which covers 58 to 100.
            if (barrido >= 359.99)
            {
                if (dona)
                    ctx.DrawEllipse(null, new Pen(Pincel(s.ColorDe(i)), radio - interior),
                        centro, (radio + interior) / 2, (radio + interior) / 2);
                else
                    ctx.DrawEllipse(Pincel(s.ColorDe(i)), null, centro, radio, radio);
            }
            else
            {
                var geom = new StreamGeometry();
                using (var gc = geom.Open())
                {
                    var p1 = EnCirculo(centro, radio, angulo);
                    var p2 = EnCirculo(centro, radio, fin);
                    // Slices wider than 180 degrees need the large-arc flag, or the arc would take
                    // the short way round.
                    var grande = barrido > 180;
                    if (dona)
                    {
                        var d1 = EnCirculo(centro, interior, angulo);
                        var d2 = EnCirculo(centro, interior, fin);
                        // Donut slice outline: from the inner start out to the outer start,
                        // clockwise along the outer edge, in to the inner end, then
                        // counter-clockwise back along the inner edge.
                        gc.BeginFigure(d1, true);
                        gc.LineTo(p1);
                        gc.ArcTo(p2, new Size(radio, radio), 0, grande, SweepDirection.Clockwise);
                        gc.LineTo(d2);
                        gc.ArcTo(d1, new Size(interior, interior), 0, grande, SweepDirection.CounterClockwise);
                    }
                    else
                    {
                        gc.BeginFigure(centro, true);
                        gc.LineTo(p1);
                        gc.ArcTo(p2, new Size(radio, radio), 0, grande, SweepDirection.Clockwise);
                    }
                    gc.EndFigure(true);
                }
                ctx.DrawGeometry(Pincel(s.ColorDe(i)), null, geom);
            }

            // Rótulo del porcentaje dentro de la porción.
            var pct = v / total * 100;
            // With a non-negative PctMinimoRotulo the rounded percentage must reach it; otherwise
            // the slice must span at least 26 degrees, so 7.2% (25.92 degrees) gets no label.
            // SinRotulosTorta hides every label.
            if ((g.PctMinimoRotulo >= 0
                    ? System.Math.Round(pct, System.Math.Max(0, g.PctDecimales)) >= g.PctMinimoRotulo
                    : barrido >= 26)
                && !g.SinRotulosTorta)
            {
                // Labels sit at mid-angle, halfway across the ring for donuts and at 62% of the
                // radius for pies.
                var posC = EnCirculo(centro, dona ? (radio + interior) / 2 : radio * 0.62, angulo + barrido / 2);
                // PctDecimales of 2 gives the format "0.00", so 12.345 is shown as "12.35%" in the
                // current culture's notation.
                var formato = g.PctDecimales > 0 ? "0." + new string('0', g.PctDecimales) : "0";
                var rotPorcion = pct.ToString(formato, System.Globalization.CultureInfo.CurrentCulture) + "%";
                var rot = Texto(rotPorcion, 10.5, g.ColorRotuloPct is null ? Brushes.White : Pincel(g.ColorRotuloPct), true);
                ctx.DrawText(rot, new Point(posC.X - rot.Width / 2, posC.Y - rot.Height / 2));
            }

            // The hover zone is the box between the centre and the point on the rim at the slice's
            // middle angle, at least 4 px on each side: a slice centred at 0 degrees gives a box
            // radius wide and 4 px tall.
            var zona = new Rect(
                System.Math.Min(centro.X, EnCirculo(centro, radio, angulo + barrido / 2).X),
                System.Math.Min(centro.Y, EnCirculo(centro, radio, angulo + barrido / 2).Y),
                System.Math.Max(4, System.Math.Abs(EnCirculo(centro, radio, angulo + barrido / 2).X - centro.X)),
                System.Math.Max(4, System.Math.Abs(EnCirculo(centro, radio, angulo + barrido / 2).Y - centro.Y)));
            _zonas.Add((zona, g.Tooltip(0, i)));

            angulo = fin;
        }

        // Total al centro de la dona.
        if (dona && !g.SinTotalAlCentro && !g.SinRotulosTorta)
        {
            // The total is shown slightly above the centre, with a small "Total" caption just
            // below it.
            var aviso = Texto(g.Corto(total), 14, Tinta, true);
            ctx.DrawText(aviso, new Point(centro.X - aviso.Width / 2, centro.Y - aviso.Height / 2 - 6));
            var leyenda = Texto("Total", 9.5, Tenue);
            ctx.DrawText(leyenda, new Point(centro.X - leyenda.Width / 2, centro.Y + aviso.Height / 2 - 4));
        }
    }

    /// <summary>
    /// Same entry selection as the top legend: categories with slice colours for pies and donuts,
    /// series otherwise, without empty names.
    /// </summary>
    private static List<(string Nombre, string Color)> EntradasLeyenda(Grafico g)
        => (g.Tipo is TipoGrafico.Torta or TipoGrafico.Dona
            ? g.Etiquetas.Select((e, i) => (Nombre: e, Color: g.Series[0].ColorDe(i)))
            : g.Series.Select(s => (Nombre: s.Nombre, Color: s.Color)))
            .Where(e => e.Nombre.Length > 0).ToList();

    /// <summary>
    /// Parte el rotulo en renglones de hasta <c>max</c> caracteres sin cortar a
    /// la mitad de una palabra.
    /// </summary>
    private static List<string> PartirRotulo(string texto, int max)
    {
        // Greedy split on single spaces: "Gastos de oficina" with max 10 gives "Gastos de" and
        // "oficina". A word longer than max stays whole on its own line, and empty lines are
        // dropped; if none remain, the original text is returned.
        if (max <= 0) return new List<string> { texto };
        var filas = new List<string>();
        var y = "";
        foreach (var p in texto.Split(' '))
        {
            if ((y + p).Length > max)
            {
                filas.Add(y.Trim());
                y = p + " ";
            }
            else y += p + " ";
        }
        if (y.Length > 0) filas.Add(y.Trim());
        return filas.Where(l => l.Length > 0).DefaultIfEmpty(texto).ToList();
    }

    /// <summary>Leyenda en una columna a la derecha del área del gráfico.</summary>
    private Rect DibujarLeyendaDerecha(DrawingContext ctx, Grafico g, double w, double h)
    {
        // With no entries the full area is returned and nothing is drawn.
        var entradas = EntradasLeyenda(g);
        if (entradas.Count == 0) return new Rect(0, 0, w, h);

        // The legend never takes more than half the width, and each line is shortened to fit the
        // space left after the swatch and gaps.
        var anchoMax = w * 0.5;
        var textos = entradas
            .Select(e => PartirRotulo(e.Nombre, g.LeyendaCorte).Select(l =>
                Texto(Recortar(l, anchoMax - MargenDer - 6, 11), 11, Tinta, true)).ToList())
            .ToList();
        var anchoTexto = textos.SelectMany(b => b).Select(t => t.Width).DefaultIfEmpty(0).Max();
        // Width is the swatch and gap (18 px), the widest line and 8 px of padding: with w = 400
        // and a 120 px line it is 146 px, drawn from x = 254.
        var anchoLeyenda = System.Math.Min(anchoMax, 18 + anchoTexto + 8);
        // Each entry is 13.5 px per line plus a 6 px gap, minus the last gap; the block is centred
        // vertically but starts at least 2 px from the top.
        var altoTotal = textos.Sum(b => b.Count * 13.5 + 6) - 6;

        var x = w - anchoLeyenda;
        var y = System.Math.Max(2, (h - altoTotal) / 2);
        for (var i = 0; i < entradas.Count; i++)
        {
            // Entries that would start below the bottom edge are not drawn.
            if (y > h) break;
            // La muestra de color con borde blanco queda junto al primer
            // renglon; los renglones del mismo nombre van seguidos.
            ctx.DrawRectangle(Pincel(entradas[i].Color), new Pen(Brushes.White, 1),
                new Rect(x, y + 1, 12, 9.96), 0, 0);
            var yT = y;
            foreach (var txt in textos[i])
            {
                ctx.DrawText(txt, new Point(x + 12 + 6, yT - 1));
                yT += 13.5;
            }
            y += textos[i].Count * 13.5 + 6;
        }
        // Returns the space to the left of the legend, less a 6 px gap, but at least 40 px wide.
        return new Rect(0, 0, System.Math.Max(40, w - anchoLeyenda - 6), h);
    }

    /// <summary>Leyenda debajo del área del gráfico; devuelve el área que queda
    /// libre por encima de ella.</summary>
    private Rect DibujarLeyendaAbajo(DrawingContext ctx, Grafico g, double w, double h)
    {
        // With no entries the full area is returned and nothing is drawn.
        var entradas = EntradasLeyenda(g);
        if (entradas.Count == 0) return new Rect(0, 0, w, h);

        var textos = entradas.Select(e => Texto(e.Nombre, 11, Tenue)).ToList();
        var filas = new List<List<int>>();
        var fila = new List<int>();
        double ancho = 0;
        for (var i = 0; i < entradas.Count; i++)
        {
            // Each entry needs an 11 px swatch, a 5 px gap and its text, with 14 px between
            // entries; rows wrap at w minus 8 px just as in the top legend.
            var necesario = 16 + textos[i].Width;
            if (fila.Count > 0 && ancho + 14 + necesario > w - 8) { filas.Add(fila); fila = new(); ancho = 0; }
            if (fila.Count > 0) ancho += 14;
            fila.Add(i); ancho += necesario;
        }
        if (fila.Count > 0) filas.Add(fila);

        // Las filas se apoyan al pie del control.
        var yInicio = h - (filas.Count * 18 + 6) + 4;
        foreach (var f in filas)
        {
            var anchoFila = f.Sum(i => 16 + textos[i].Width) + 14 * (f.Count - 1);
            var x = System.Math.Max(4, (w - anchoFila) / 2);
            foreach (var i in f)
            {
                ctx.DrawRectangle(Pincel(entradas[i].Color), null, new Rect(x, yInicio + 2, 11, 11), 0, 0);
                ctx.DrawText(textos[i], new Point(x + 11 + 5, yInicio));
                x += 16 + textos[i].Width + 14;
            }
            yInicio += 18;
        }
        // The space left above is at least 40 px tall, even when the legend takes up more than
        // that.
        return new Rect(0, 0, w, System.Math.Max(40, h - (filas.Count * 18 + 6)));
    }

    /// <summary>Coordenadas dentro del círculo (0° apunta a la derecha, sentido horario positivo).</summary>
    private static Point EnCirculo(Point centro, double radio, double grados)
    {
        // Converts degrees to radians for Cos and Sin; with y pointing down, 90 degrees lies
        // directly below the centre.
        var rad = grados * System.Math.PI / 180;
        return new Point(centro.X + radio * System.Math.Cos(rad), centro.Y + radio * System.Math.Sin(rad));
    }
}
