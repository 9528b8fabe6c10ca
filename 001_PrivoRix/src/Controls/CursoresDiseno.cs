using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRix.Controls
{
    /// <summary>
    /// Cursores propios dibujados a mano: puño de agarrar, flecha doble y giro.
    /// Cada uno se rasteriza una vez y se cachea por clave; las formas llevan un
    /// contorno blanco, así se distinguen sobre cualquier fondo.
    /// </summary>
    public static class CursoresDiseno
    {
        private const int Lado = 32;
        private static readonly Dictionary<string, Cursor> Hechos = new();

        /// <summary>Dibujos registrados por clave, para poder exportarlos como PNG.</summary>
        private static readonly Dictionary<string, Action<DrawingContext>> Dibujos = new();

        /// <summary>
        /// Renders at veces times size over a solid backdrop so the white outline shows. Example:
        /// veces 8 gives a 256×256 px image at 768 dpi. Returns null for a key no cursor has
        /// registered yet.
        /// </summary>
        public static byte[]? Png(string clave, int veces = 8)
        {
            if (!Dibujos.TryGetValue(clave, out var d)) return null;
            var dibujo = new Dibujo(dc =>
            {
                dc.FillRectangle(
                    new SolidColorBrush(Color.Parse("#8FA3B8")), new Rect(0, 0, Lado, Lado));
                d(dc);
            });
            dibujo.Measure(new Size(Lado, Lado));
            dibujo.Arrange(new Rect(0, 0, Lado, Lado));
            using var bmp = new RenderTargetBitmap(
                new PixelSize(Lado * veces, Lado * veces), new Vector(96 * veces, 96 * veces));
            bmp.Render(dibujo);
            using var ms = new MemoryStream();
            bmp.Save(ms);
            return ms.ToArray();
        }

        private static readonly IPen Halo =
            new Pen(Brushes.White, 3.4, null, PenLineCap.Flat, PenLineJoin.Round);

        /// <summary>Cursor con punto caliente al centro (16,16).</summary>
        private static Cursor Hacer(string clave, Action<DrawingContext> dibujar, StandardCursorType siFalla)
        {
            // The drawing is registered before the cache check so that Png can export it even when
            // the cursor was already built.
            Dibujos[clave] = dibujar;
            if (Hechos.TryGetValue(clave, out var ya)) return ya;
            try
            {
                var vista = new Dibujo(dibujar);
                vista.Measure(new Size(Lado, Lado));
                vista.Arrange(new Rect(0, 0, Lado, Lado));
                var bmp = new RenderTargetBitmap(new PixelSize(Lado, Lado), new Vector(96, 96));
                bmp.Render(vista);
                // The hotspot sits at the centre (16,16), matching the AlCentro translation the
                // drawings use.
                ya = new Cursor(bmp, new PixelPoint(Lado / 2, Lado / 2));
            }
            catch
            {
                // Sin render disponible (headless): el del sistema antes que nada.
                ya = new Cursor(siFalla);
            }
            // A fallback system cursor is cached too, so a failed render is not retried for that
            // key.
            return Hechos[clave] = ya;
        }

        // Coordenadas en torno al centro del cursor, giradas y escaladas.
        private static Matrix AlCentro(double grados, double escala = 1)
            => Matrix.CreateScale(escala, escala)
               * Matrix.CreateRotation(grados * Math.PI / 180)
               * Matrix.CreateTranslation(Lado / 2, Lado / 2);

        /// <summary>Punto a la distancia dada del centro, en el ángulo dado (radianes).</summary>
        internal static Point Polar(double angulo, double radio = 7.5)
            => new Point(radio * Math.Cos(angulo), radio * Math.Sin(angulo));

        /// <summary>Puño cerrado: cursor de agarrar.</summary>
        public static Cursor ManoCerrada
        {
            get
            {
                return Hacer("mano", dc =>
                {
                    // Puño visto de perfil, centrado.
                    var puno = StreamGeometry.Parse(
                        "M8.6 21.4 L8.6 19.4 C6.6 17.6 5.2 15.6 4.4 13.4 L3.3 11.5 C2.7 10.4 3.3 9.2 4.4 8.9 C5.3 8.7 6.2 9.1 6.7 9.9 L7 10.4 " +
                        "L7 6.4 A1.8 1.8 0 0 1 10.6 6.4 L10.6 5.8 A1.8 1.8 0 0 1 14.2 5.8 L14.2 6.4 A1.8 1.8 0 0 1 17.8 6.4 L17.8 8.2 A1.8 1.8 0 0 1 21.4 8.2 L21.4 14 C21.4 16.4 20.6 18.2 19.4 19.6 L19.4 21.4 Z");
                    // Moves the fist path's own centre (about 12.4,12.8) to the origin, scales it
                    // to 90%, then places it at the cursor centre.
                    using (dc.PushTransform(Matrix.CreateTranslation(-12.4, -12.8)
                        * Matrix.CreateScale(0.9, 0.9) * Matrix.CreateTranslation(Lado / 2, Lado / 2)))
                    {
                        // The thick white stroke goes first so the black outline drawn after it
                        // sits on top, leaving a white halo around it.
                        dc.DrawGeometry(null, Halo, puno);
                        dc.DrawGeometry(Brushes.White, new Pen(Brushes.Black, 1.6, null,
                            PenLineCap.Flat, PenLineJoin.Round), puno);
                        // Los tres nudillos del dorso.
                        var junta = new Pen(Brushes.Black, 1.5, null, PenLineCap.Round, PenLineJoin.Miter);
                        foreach (var x in new[] { 10.6, 13.4, 16.2 })
                            dc.DrawLine(junta, new Point(x, 10.8), new Point(x, 15.6));
                    }
                },
                    StandardCursorType.SizeAll);
            }
        }

        /// <summary>Flecha doble negra con contorno blanco, rotada al rumbo pedido.
        /// Cacheada cada 15°.</summary>
        public static Cursor FlechaDoble(double grados)
        {
            // Rounds to the nearest 15° and folds into 0..165, since a double arrow looks the same
            // at g and g+180. Example: -100 → -105 → 75. The inner % keeps the sign, hence the
            // +180 and a second %.
            var g = ((int)Math.Round(grados / 15.0) * 15 % 180 + 180) % 180;
            return Hacer("doble" + g, dc =>
            {
                var brazo = StreamGeometry.Parse("M-10 0 L-4.5 -5 L-4.5 -1.4 L4.5 -1.4 L4.5 -5 L10 0 L4.5 5 L4.5 1.4 L-4.5 1.4 L-4.5 5 Z");
                using (dc.PushTransform(AlCentro(g)))
                {
                    // The white outline is drawn before the black fill so the fill covers its
                    // inner half.
                    dc.DrawGeometry(null, new Pen(Brushes.White, 2.6, null,
                        PenLineCap.Flat, PenLineJoin.Round), brazo);
                    dc.DrawGeometry(Brushes.Black, null, brazo);
                }
            }, StandardCursorType.SizeAll);
        }

        /// <summary>
        /// Flecha curva de giro: arco de radio 7.5 con una punta en cada extremo.
        /// Con borde, el arco y las puntas llevan primero el contorno; después
        /// se pinta la tinta encima.
        /// </summary>
        public static void DibujarGiro(DrawingContext dc, IBrush tinta, IBrush? borde)
        {
            // Extremos del arco: 205° y 335°.
            var a = 205.0 * Math.PI / 180.0;
            var b = 335.0 * Math.PI / 180.0;

            var arco = new StreamGeometry();
            using (var c = arco.Open())
            {
                c.BeginFigure(Polar(a, 7.5), false);
                c.ArcTo(Polar(b, 7.5), new Size(7.5, 7.5), 0, false, SweepDirection.Clockwise);
                c.EndFigure(false);
            }

            StreamGeometry Punta(double ang, int sentido)
            {
                // Triángulo tangente al extremo del arco, con la punta en su
                // sentido y la base cruzando el arco.
                var p = Polar(ang, 7.5);
                // Tangent to the circle at that angle; sentido -1 points the start arrowhead back
                // along the arc, +1 points the end arrowhead forward.
                var tan = new Point(-Math.Sin(ang) * sentido, Math.Cos(ang) * sentido);
                var rad = new Point(Math.Cos(ang), Math.Sin(ang));
                var g = new StreamGeometry();
                using (var c = g.Open())
                {
                    // Tip 5.2 units ahead along the tangent; the base spans 3.6 each side across
                    // the arc.
                    c.BeginFigure(new Point(p.X + tan.X * 5.2, p.Y + tan.Y * 5.2), true);
                    c.LineTo(new Point(p.X + rad.X * 3.6, p.Y + rad.Y * 3.6), true);
                    c.LineTo(new Point(p.X - rad.X * 3.6, p.Y - rad.Y * 3.6), true);
                    c.EndFigure(true);
                }
                return g;
            }

            var tres = new[] { Punta(a, -1), Punta(b, +1) };

            if (borde != null)
            {
                // The wider border strokes (4.6 on the arc, 2.6 on the heads) go down first so the
                // ink drawn after leaves only a rim of border showing.
                dc.DrawGeometry(null, new Pen(borde, 4.6, null,
                    PenLineCap.Round, PenLineJoin.Miter), arco);
                foreach (var t in tres)
                    dc.DrawGeometry(null, new Pen(borde, 2.6, null,
                        PenLineCap.Flat, PenLineJoin.Round), t);
            }
            dc.DrawGeometry(null, new Pen(tinta, 2.2, null,
                PenLineCap.Round, PenLineJoin.Miter), arco);
            foreach (var t in tres) dc.DrawGeometry(tinta, null, t);
        }

        /// <summary>
        /// Cursor de giro, rotado al rumbo pedido y cacheado cada 15°.
        /// </summary>
        public static Cursor Giro(double grados)
        {
            // Same rounding as the double arrow, but over 0..345, because the rotate arrow is not
            // symmetric after half a turn. Example: -30 → 330.
            var g = ((int)Math.Round(grados / 15.0) * 15 % 360 + 360) % 360;
            return Hacer("giro" + g, dc =>
            {
                using (dc.PushTransform(AlCentro(g)))
                    DibujarGiro(dc, Brushes.Black, Brushes.White);
            }, StandardCursorType.SizeAll);
        }

        /// <summary>Control de 32×32 que pinta el dibujo recibido.</summary>
        private sealed class Dibujo : Control
        {
            private readonly Action<DrawingContext> _d;

            public Dibujo(Action<DrawingContext> d)
            {
                _d = d;
                Width = Lado;
                Height = Lado;
            }

            public override void Render(DrawingContext dc) => _d(dc);
        }
    }
}
