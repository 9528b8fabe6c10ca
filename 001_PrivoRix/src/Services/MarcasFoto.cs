/*
 * Turns lists of photo marks (freehand strokes, circles, rectangles, arrows, text and boxed text)
 * to and from JSON and draws them. Every point is stored as a fraction from 0 to 1 of the photo's
 * width and height, so the same mark fits any resolution. Stroke width and font size scale with
 * the shorter side of the photo. `Limites` reproduces the box geometry of the Skia drawing, so hit
 * areas in the editor line up with what `Aplanar` burns into the delivered JPEG. `Leer` runs first
 * in `Aplanar`, so invalid marks are dropped before anything is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Media;
using SkiaSharp;

namespace PrivoRix.Services;

/// <summary>Dibujo compartido por el editor y la foto: fracción 0-1 de la foto.</summary>
public static partial class MarcasFoto
{
    /// <summary>Paleta de colores curada (guardamos el hex, legible en todas partes). El orden
    /// va de más llamativo a más discreto: rojo y amarillo primero; negro al final.</summary>
    public static readonly IReadOnlyList<(string Hex, string Nombre)> Colores = new[]
    {
        ("#E53935", "Rojo"), ("#FDD835", "Amarillo"), ("#43A047", "Verde"),
        ("#1E88E5", "Azul"), ("#FFFFFF", "Blanco"), ("#212121", "Negro"),
    };

    /// <summary>
    /// Null properties are left out when writing, which keeps the stored JSON short.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Blank input, malformed JSON or a JSON `null` all yield an empty list rather than an
    /// exception. Marks that fail `Valida` are dropped silently.
    /// </summary>
    public static List<Marca> Leer(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            return (JsonSerializer.Deserialize<List<Marca>>(json, Json) ?? new())
                .Where(Valida).ToList();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Returns an empty string instead of "[]" when no valid mark remains, and `Leer` maps that
    /// back to an empty list.
    /// </summary>
    public static string Escribir(IEnumerable<Marca> marcas)
    {
        var l = marcas.Where(Valida).ToList();
        return l.Count == 0 ? "" : JsonSerializer.Serialize(l, Json);
    }

    /// <summary>
    /// A mark needs at least one point, and every point needs two finite coordinates, so NaN and
    /// infinity are rejected. Text marks also need non-blank text.
    /// </summary>
    private static bool Valida(Marca m) =>
        m.Puntos.Count > 0 && m.Puntos.All(p => p.Length >= 2
            && double.IsFinite(p[0]) && double.IsFinite(p[1]))
        && (!m.EsTexto || !string.IsNullOrWhiteSpace(m.Escrito));

    // ── Grosor y tamaño de letra de una marca ─────────────────────────────────
    // El grosor es proporcional a la foto. Tamaño de referencia = el lado MENOR de la foto
    // (vale para horizontal y vertical).
    /// <summary>Grosor del trazo en píxeles de la foto. Grueso = mucho tinte visible.</summary>
    public static double Trazo(int tamano, double lado) =>
        lado * (Math.Clamp(tamano, 1, 3) switch { 1 => 0.0045, 3 => 0.0130, _ => 0.0080 });

    /// <summary>
    /// `tamano` is clamped to 1-3, so 0 acts as 1 and 9 acts as 3. For example, a shorter side of
    /// 1000 px and size 3 give 65 px; size 1 gives 32 px.
    /// </summary>
    public static double Letra(int tamano, double lado) =>
        lado * (Math.Clamp(tamano, 1, 3) switch { 1 => 0.032, 3 => 0.065, _ => 0.045 });

    /// <summary>Tamaño real de una marca: 1-3 de <see cref="Tamano"/> × multiplicador fino
    /// (Escala: 0,2 → 8). Igual en editor y grabado.</summary>
    public static double Letra(Marca m, double lado) =>
        Letra(m.Tamano, lado) * Math.Clamp(m.Escala <= 0 ? 1 : m.Escala, 0.2, 8);

    /// <summary>
    /// Perceived brightness from the usual luma weights against a threshold of 165 out of 255.
    /// Yellow #FDD835 scores about 208 (light); red #E53935 scores about 108 (dark). An unparsable
    /// hex counts as dark.
    /// </summary>
    public static bool EsClaro(string? hex) =>
        Color.TryParse(hex, out var c) && 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 165;

    /// <summary>
    /// Carriage returns are removed so CRLF and LF split the same way. Null or empty text still
    /// yields one empty line, so the later `Max` calls never see an empty sequence.
    /// </summary>
    private static string[] Lineas(string? s) => (s ?? "").Replace("\r", "").Split('\n');

    // ── Avalonia: editor local y cliente web ──────────────────────────────────
    public static void Dibujar(DrawingContext dc, IEnumerable<Marca> marcas, Rect foto)
    {
        // A zero-size photo rectangle draws nothing.
        if (foto.Width <= 0 || foto.Height <= 0) return;
        foreach (var m in marcas) Dibujar(dc, m, foto);
    }

    /// <summary>Rectángulo (en píxeles de la foto) donde cae una marca. Sirve para mover la
    /// marca cogiéndola.</summary>
    public static Rect Limites(Marca m, Rect foto)
    {
        // Converts a fractional point to a position inside the on-screen photo rectangle, offset
        // by its origin.
        Point C(double[] p) => new(foto.X + p[0] * foto.Width, foto.Y + p[1] * foto.Height);
        // A mark with no points has an empty rectangle at the origin.
        if (m.Puntos.Count == 0) return default;
        if (m.EsTexto)
        {
            // Uses the shorter side of the displayed rectangle, just as the Skia path uses the
            // shorter side of the bitmap, so text keeps the same relative size in both.
            var lado2 = Math.Min(foto.Width, foto.Height);
            var tam = Letra(m, lado2);
            var tf = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold);
            var lineas = Lineas(m.Escrito);
            // Empty lines are measured as a single space. The width is that of the widest line.
            var ancho = lineas.Max(l => new FormattedText(l.Length == 0 ? " " : l,
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, tam,
                Brushes.Black).WidthIncludingTrailingWhitespace);
            // Line height is 1.25 × the font size, the same as `avance` in the Skia text drawing.
            var alto = tam * 1.25 * lineas.Length;
            var o = C(m.Puntos[0]);
            if (m.Tipo == "cuadro")
            {
                // Padding is 0.4 × the font size on each side. Subtracting 0.25 × the font size
                // removes the leading after the last line. With a font size of 40 and 3 lines: 150
                // + 32 − 10 = 172, the same height as `caja` in Skia.
                var pm = tam * 0.4;
                return new Rect(o.X, o.Y, ancho + pm * 2, alto + pm * 2 - tam * 0.25);
            }
            return new Rect(o.X, o.Y, ancho, alto);
        }
        // Shapes take the axis-aligned bounding box of all their points.
        var xs = m.Puntos.Select(p => foto.X + p[0] * foto.Width).ToList();
        var ys = m.Puntos.Select(p => foto.Y + p[1] * foto.Height).ToList();
        return new Rect(new Point(xs.Min(), ys.Min()), new Point(xs.Max(), ys.Max()));
    }

    /// <summary>Distancia desde un punto a un segmento — elegir la marca más cercana del lote.</summary>
    public static double DistanciaASegmento(Point p, Point a, Point b)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var l2 = dx * dx + dy * dy;
        // Projects `p` onto the line and clamps it to the segment. A zero-length segment falls
        // back to `a`. For example, p(5,5), a(0,0), b(10,0) gives t = 0.5 and a distance of 5.
        var t = l2 <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1);
        var ex = a.X + t * dx - p.X; var ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    // ── Imagen real (para el cliente): foto + marcas aplanadas en un JPEG ────
    private static ((double X, double Y) A, (double X, double Y) B) Puntas(
        double ax, double ay, double bx, double by, double grosor)
    {
        // The two barbs sit at ±π/7 back from the tip `b`. Their length is 4.5 × the stroke width,
        // but never less than 10 px.
        var ang = Math.Atan2(by - ay, bx - ax);
        var L = Math.Max(grosor * 4.5, 10);
        return ((bx - L * Math.Cos(ang - Math.PI / 7), by - L * Math.Sin(ang - Math.PI / 7)),
                (bx - L * Math.Cos(ang + Math.PI / 7), by - L * Math.Sin(ang + Math.PI / 7)));
    }

    /// <summary>Original + marcas → JPEG definitivo que ve el cliente. Sin marcas,
    /// devuelve el original tal cual.</summary>
    public static byte[] Aplanar(byte[] original, string? marcasJson)
    {
        // If there are no valid marks or no bytes, the same array instance is returned untouched.
        var marcas = Leer(marcasJson);
        if (marcas.Count == 0 || original.Length == 0) return original;
        try
        {
            using var bmp = SKBitmap.Decode(original);
            // Bytes that SkiaSharp cannot decode are returned unchanged.
            if (bmp == null) return original;
            using var surf2 = SKSurface.Create(new SKImageInfo(bmp.Width, bmp.Height,
                SKColorType.Rgba8888, SKAlphaType.Premul));
            var cv = surf2.Canvas;
            // Clearing to white first means transparent areas end up white, since JPEG has no
            // alpha channel.
            cv.Clear(SKColors.White);
            cv.DrawBitmap(bmp, 0, 0);
            // Here the marks are drawn in bitmap pixels, so fractions map to full resolution.
            foreach (var m in marcas) Dibujar(cv, m, bmp.Width, bmp.Height);
            cv.Flush();
            using var img = surf2.Snapshot();
            // JPEG quality 86. If encoding yields nothing, the original is returned.
            using var data = img.Encode(SKEncodedImageFormat.Jpeg, 86);
            return data?.ToArray() ?? original;
        }
        catch { return original; } // si el lienzo falla, al menos no se pierde la foto
    }

    /// <summary>
    /// An unparsable color falls back to the palette's red.
    /// </summary>
    private static SKColor ColorSk(string? hex) =>
        SKColor.TryParse(hex, out var c) ? c : new SKColor(0xE5, 0x39, 0x35);

    private static void Dibujar(SKCanvas cv, Marca m, int w, int h)
    {
        SKPoint P(double[] c) => new((float)(c[0] * w), (float)(c[1] * h));
        if (m.Puntos.Count == 0) return;
        var lado = Math.Min(w, h);
        var col = ColorSk(m.Color);
        var grosor = (float)Trazo(m.Tamano, lado);
        using var pluma = new SKPaint { Color = col, StrokeWidth = grosor, IsStroke = true,
            IsAntialias = true, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
        // A translucent contrasting stroke, 1.9 × wider, is drawn under each shape so the pen
        // stays visible on both light and dark photos.
        using var halo = new SKPaint
        {
            Color = EsClaro(m.Color) ? new SKColor(0, 0, 0, 110) : new SKColor(255, 255, 255, 120),
            StrokeWidth = grosor * 1.9f, IsStroke = true, IsAntialias = true,
            StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
        };

        // An unknown `Tipo` draws nothing.
        switch (m.Tipo)
        {
            case "libre":
                // A freehand mark with a single point becomes a filled dot whose diameter equals
                // the stroke width.
                if (m.Puntos.Count == 1)
                {
                    using var punto = new SKPaint { Color = col, IsAntialias = true };
                    cv.DrawCircle(P(m.Puntos[0]), grosor / 2, punto);
                    break;
                }
                using (var ruta = new SKPath())
                {
                    ruta.MoveTo(P(m.Puntos[0]));
                    foreach (var pt in m.Puntos.Skip(1)) ruta.LineTo(P(pt));
                    cv.DrawPath(ruta, halo);
                    cv.DrawPath(ruta, pluma);
                }
                break;

            case "circulo" or "rect":
                // The first and last points are opposite corners. Min/max normalizes any drag
                // direction.
                if (m.Puntos.Count < 2) break;
                {
                    var a = P(m.Puntos[0]); var b = P(m.Puntos[^1]);
                    var r = new SKRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
                    if (m.Tipo == "circulo") { cv.DrawOval(r, halo); cv.DrawOval(r, pluma); }
                    else { cv.DrawRect(r, halo); cv.DrawRect(r, pluma); }
                }
                break;

            case "flecha":
                if (m.Puntos.Count < 2) break;
                {
                    var a = P(m.Puntos[0]); var b = P(m.Puntos[^1]);
                    // The path holds the shaft and then a separate sub-path barb–tip–barb, so the
                    // halo and the pen cover both in two calls.
                    var (s, t) = Puntas(a.X, a.Y, b.X, b.Y, grosor);
                    using var ruta = new SKPath();
                    ruta.MoveTo(a); ruta.LineTo(b);
                    ruta.MoveTo((float)s.X, (float)s.Y); ruta.LineTo(b); ruta.LineTo((float)t.X, (float)t.Y);
                    cv.DrawPath(ruta, halo);
                    cv.DrawPath(ruta, pluma);
                }
                break;

            case "texto" or "cuadro":
                {
                    var tam = (float)Letra(m, lado);
                    // Uses the default family in bold, falling back to the default typeface if
                    // none is found.
                    var tf = SKTypeface.FromFamilyName(null, SKFontStyle.Bold) ?? SKTypeface.Default;
                    using var font = new SKFont(tf, tam);
                    var lineas = Lineas(m.Escrito);
                    var o = P(m.Puntos[0]);
                    var avance = tam * 1.25f;
                    font.GetFontMetrics(out var fm);
                    // Ascent is negative in Skia metrics. Negating it gives the distance from the
                    // top of the box to the baseline.
                    var bajada = -fm.Ascent; // línea base a partir del tope de la caja
                    using var relleno = new SKPaint { Color = col, IsAntialias = true };

                    if (m.Tipo == "cuadro")
                    {
                        var pad = tam * 0.4f;
                        // Measures each line with the same typeface and size and keeps the widest.
                        var ancho = lineas.Max(l => { using var pm = new SKPaint { Typeface = tf, TextSize = tam }; return pm.MeasureText(l); });
                        // The height subtracts the leading after the last line (`avance` − `tam`),
                        // matching `Limites`.
                        var caja = new SKRect(o.X, o.Y, o.X + ancho + pad * 2, o.Y + avance * lineas.Length + pad * 2 - (avance - tam));
                        using var fondo = new SKPaint { Color = EsClaro(m.Color) ? new SKColor(33, 33, 33, 235) : new SKColor(255, 255, 255, 240), IsAntialias = true };
                        using var borde = new SKPaint { Color = col, IsStroke = true, StrokeWidth = Math.Max(1, tam * 0.09f), IsAntialias = true };
                        cv.DrawRoundRect(caja, tam * 0.25f, tam * 0.25f, fondo);
                        cv.DrawRoundRect(caja, tam * 0.25f, tam * 0.25f, borde);
                        for (var i = 0; i < lineas.Length; i++)
                            cv.DrawText(lineas[i], o.X + pad, o.Y + pad + i * avance - tam * 0.1f + bajada, font, relleno);
                    }
                    else
                    {
                        // Plain text gets a contrasting outline drawn under the fill, at least 1.5
                        // px wide.
                        using var halot = new SKPaint
                        {
                            Color = EsClaro(m.Color) ? new SKColor(0, 0, 0, 220) : new SKColor(255, 255, 255, 235),
                            IsStroke = true, StrokeWidth = Math.Max(1.5f, tam * 0.16f), IsAntialias = true,
                            StrokeJoin = SKStrokeJoin.Round,
                        };
                        for (var i = 0; i < lineas.Length; i++)
                        {
                            var ybase = o.Y + i * avance - tam * 0.1f + bajada;
                            cv.DrawText(lineas[i], o.X, ybase, font, halot);
                            cv.DrawText(lineas[i], o.X, ybase, font, relleno);
                        }
                    }
                }
                break;
        }
    }
}
