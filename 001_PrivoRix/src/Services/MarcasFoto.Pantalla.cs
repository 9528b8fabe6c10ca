using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace PrivoRix.Services;

/// <summary>Una marca dibujada en pantalla (Avalonia), igual que la que se graba en el JPEG con SkiaSharp.</summary>
public static partial class MarcasFoto
{
    private static void Dibujar(DrawingContext dc, Marca m, Rect foto)
    {
        // Las fracciones 0-1 de la foto pasan a píxeles de pantalla, con el desplazamiento de la foto.
        Point P(double[] c) => new(foto.X + c[0] * foto.Width, foto.Y + c[1] * foto.Height);
        if (m.Puntos.Count == 0) return;
        var lado = Math.Min(foto.Width, foto.Height);
        var col = Color.TryParse(m.Color, out var c0) ? c0 : Color.FromRgb(0xE5, 0x39, 0x35);
        var grosor = Trazo(m.Tamano, lado);
        var pincel = new SolidColorBrush(col);
        var pluma = new Pen(pincel, grosor, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        var halo = new Pen(new SolidColorBrush(EsClaro(m.Color) ? Color.FromArgb(110, 0, 0, 0) : Color.FromArgb(120, 255, 255, 255)),
            grosor * 1.9, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);

        switch (m.Tipo)
        {
            case "libre":
                // Un toque sin arrastre queda como un punto relleno del ancho del trazo.
                if (m.Puntos.Count == 1)
                {
                    dc.DrawEllipse(pincel, null, P(m.Puntos[0]), grosor / 2, grosor / 2);
                    break;
                }
                {
                    var ruta = new StreamGeometry();
                    using (var g = ruta.Open())
                    {
                        g.BeginFigure(P(m.Puntos[0]), false);
                        foreach (var pt in m.Puntos.Skip(1)) g.LineTo(P(pt));
                        g.EndFigure(false);
                    }
                    dc.DrawGeometry(null, halo, ruta);
                    dc.DrawGeometry(null, pluma, ruta);
                }
                break;

            case "circulo" or "rect":
                if (m.Puntos.Count < 2) break;
                {
                    var r = new Rect(P(m.Puntos[0]), P(m.Puntos[^1])).Normalize();
                    if (m.Tipo == "circulo") { dc.DrawEllipse(null, halo, r); dc.DrawEllipse(null, pluma, r); }
                    else { dc.DrawRectangle(null, halo, r); dc.DrawRectangle(null, pluma, r); }
                }
                break;

            case "flecha":
                if (m.Puntos.Count < 2) break;
                {
                    var a = P(m.Puntos[0]); var b = P(m.Puntos[^1]);
                    var (s, t) = Puntas(a.X, a.Y, b.X, b.Y, grosor);
                    var ruta = new StreamGeometry();
                    using (var g = ruta.Open())
                    {
                        g.BeginFigure(a, false); g.LineTo(b); g.EndFigure(false);
                        g.BeginFigure(new Point(s.X, s.Y), false); g.LineTo(b); g.LineTo(new Point(t.X, t.Y)); g.EndFigure(false);
                    }
                    dc.DrawGeometry(null, halo, ruta);
                    dc.DrawGeometry(null, pluma, ruta);
                }
                break;

            case "texto" or "cuadro":
                {
                    var tam = Letra(m, lado);
                    var tf = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold);
                    var lineas = Lineas(m.Escrito);
                    var o = P(m.Puntos[0]);
                    var avance = tam * 1.25;
                    FormattedText Texto(string l) => new(l.Length == 0 ? " " : l, CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, tf, tam, pincel);
                    if (m.Tipo == "cuadro")
                    {
                        // La misma caja que se graba con SkiaSharp (ver Limites).
                        var pad = tam * 0.4;
                        var ancho = lineas.Max(l => Texto(l).WidthIncludingTrailingWhitespace);
                        var caja = new Rect(o.X, o.Y, ancho + pad * 2, avance * lineas.Length + pad * 2 - (avance - tam));
                        var fondo = new SolidColorBrush(EsClaro(m.Color) ? Color.FromArgb(235, 33, 33, 33) : Color.FromArgb(240, 255, 255, 255));
                        dc.DrawRectangle(fondo, new Pen(pincel, Math.Max(1, tam * 0.09)), caja, tam * 0.25, tam * 0.25);
                        for (var i = 0; i < lineas.Length; i++)
                            dc.DrawText(Texto(lineas[i]), new Point(o.X + pad, o.Y + pad + i * avance - tam * 0.1));
                    }
                    else
                    {
                        var haloTexto = new Pen(new SolidColorBrush(EsClaro(m.Color) ? Color.FromArgb(220, 0, 0, 0) : Color.FromArgb(235, 255, 255, 255)),
                            Math.Max(1.5, tam * 0.16), lineJoin: PenLineJoin.Round);
                        for (var i = 0; i < lineas.Length; i++)
                        {
                            var ft = Texto(lineas[i]);
                            var arriba = new Point(o.X, o.Y + i * avance - tam * 0.1);
                            // El contorno va primero y el relleno encima, como en la imagen grabada.
                            if (ft.BuildGeometry(arriba) is { } contorno) dc.DrawGeometry(null, haloTexto, contorno);
                            dc.DrawText(ft, arriba);
                        }
                    }
                }
                break;
        }
    }
}
