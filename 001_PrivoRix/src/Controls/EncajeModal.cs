using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace PrivoRix.Controls
{
    /// <summary>
    /// Encaja la tarjeta de un cuadro de diálogo en el espacio de la ventana:
    /// limita su ancho y su alto al disponible y, si su contenido no cabe en
    /// la altura, la reduce en bloque.
    /// </summary>
    public static class EncajeModal
    {
        /// <summary>Aire mínimo alrededor de la tarjeta, en píxeles.</summary>
        public const double Aire = 14;

        /// <summary>La escala con que se encajó la tarjeta (1 si nunca se encajó).</summary>
        public static double Escala(Control tarjeta)
            => _orig.TryGetValue(tarjeta, out var o) ? o.Escala : 1;

        /// <summary>
        /// Capturas previas de cada tarjeta: su ancho máximo, el alto máximo
        /// y el mínimo que trajo del XAML, y la escala actual.
        /// </summary>
        private sealed class Original
        {
            public double MaxW, MaxH, MinH;
            public bool Suscrito;
            public double Escala = 1;
        }

        /// <summary>
        /// The table holds each card weakly, so its captured original limits are freed along with
        /// the card. The first capture fixes the XAML values for good, because later fits overwrite
        /// the card's own MaxWidth and MaxHeight.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, Original> _orig = new();

        private static Original De(Control t) => _orig.GetValue(t, c => new Original
        {
            MaxW = c.MaxWidth,
            MaxH = c.MaxHeight,
            MinH = c.MinHeight
        });

        /// <summary>Si la tarjeta contiene una lista o una zona que se desplaza.</summary>
        private static bool Desplaza(Control t)
        {
            foreach (var d in t.GetVisualDescendants())
                if (d is DataGrid or ListBox
                    || (d is ScrollViewer sv && sv.TemplatedParent is not TextBox))
                    return true;
            return false;
        }

        /// <summary>
        /// Encaja la tarjeta en el espacio de la ventana.
        /// </summary>
        /// <param name="tarjeta">La tarjeta del cuadro de diálogo.</param>
        /// <param name="espacio">Ancho y alto disponibles en la ventana.</param>
        /// <param name="aire">Aire a cada lado, en píxeles.</param>
        public static void Encajar(Control tarjeta, Size espacio, double aire = Aire)
        {
            // An unbounded or tiny space, under 50 px, is no basis for fitting, so the card keeps
            // its current limits.
            if (double.IsInfinity(espacio.Width) || double.IsInfinity(espacio.Height)
                || espacio.Width < 50 || espacio.Height < 50)
                return;
            var o = De(tarjeta);
            // Su propio margen cuenta dentro del aire.
            var m = tarjeta.Margin;

            // The card's own margin counts toward the air on each side, and only the missing part
            // is added. For example, with width 800, air 14 and margins of 4 on each side, the
            // result is 800 - 8 - (28 - 8) = 772, and it never drops below 120.
            double maxW = Math.Max(120, espacio.Width - m.Left - m.Right - Math.Max(0, 2 * aire - m.Left - m.Right));
            double maxH = Math.Max(120, espacio.Height - m.Top - m.Bottom - Math.Max(0, 2 * aire - m.Top - m.Bottom));
            // Como el MaxWidth de XAML si cabe, pero de la ventana si es más angosta.
            // Si ya estaba fijado, no se reapunta el layout al mismo valor.
            double w = Math.Min(o.MaxW, maxW);
            if (!Igual(tarjeta.MaxWidth, w))
                tarjeta.MaxWidth = w;
            double escala = 1;
            if (Desplaza(tarjeta))
            {
                double alto = Math.Min(o.MaxH, maxH);
                if (!Igual(tarjeta.MaxHeight, alto))
                    tarjeta.MaxHeight = alto;
                if (!Igual(tarjeta.MinHeight, o.MinH))
                    tarjeta.MinHeight = o.MinH;
            }
            else
            {
                // Sin lista que use el alto liberado, la tarjeta pide su natural
                // y se reduce en bloque solo si aun así se pasa de la ventana.
                if (!Igual(tarjeta.MaxHeight, o.MaxH))
                    tarjeta.MaxHeight = o.MaxH;
                if (!Igual(tarjeta.MinHeight, o.MinH))
                    tarjeta.MinHeight = o.MinH;
                // The card is measured with unbounded height to get its natural height without the
                // window's limit.
                tarjeta.Measure(new Size(espacio.Width, double.PositiveInfinity));
                double natural = tarjeta.DesiredSize.Height - m.Top - m.Bottom;
                if (natural > maxH + .5)
                {
                    // The scale never goes below 0.55. MinHeight is held at the natural height so
                    // layout does not squeeze the content before the transform shrinks it.
                    escala = Math.Max(.55, maxH / natural);
                    tarjeta.MinHeight = Math.Max(o.MinH, natural);
                }
            }

            // Si la tarjeta se está animando, la escala queda anotada y no se
            // toca su transformación.
            if (Math.Abs(o.Escala - escala) > .001 || (escala != 1 && tarjeta.RenderTransform == null))
            {
                o.Escala = escala;
                if (!TransicionModal.Animando(tarjeta))
                {
                    tarjeta.RenderTransformOrigin = Origen(tarjeta);
                    tarjeta.RenderTransform = escala == 1 ? null : new ScaleTransform(escala, escala);
                }
            }
        }

        private static bool Igual(double a, double b)
            => a == b || Math.Abs(a - b) < .5
               || (double.IsInfinity(a) && double.IsInfinity(b));

        /// <summary>
        /// El punto desde el que se achica: el ancla vertical de la tarjeta,
        /// para que se contraiga donde estaba; si no, el centro.
        /// </summary>
        public static RelativePoint Origen(Control t)
        {
            return t.VerticalAlignment switch
            {
                VerticalAlignment.Top => new RelativePoint(.5, 0, RelativeUnit.Relative),
                VerticalAlignment.Bottom => new RelativePoint(.5, 1, RelativeUnit.Relative),
                _ => RelativePoint.Center
            };
        }

        /// <summary>
        /// Vigila el tamaño del panel y vuelve a encajar la tarjeta cada vez
        /// que cambia.
        /// </summary>
        public static void Seguir(Panel panel, Control tarjeta)
        {
            // MarcoModal cards are left out of this automatic fitting.
            if (tarjeta is MarcoModal)
                return;
            var o = De(tarjeta);
            // Only one size subscription is made per card; repeated calls just queue another fit.
            if (!o.Suscrito)
            {
                o.Suscrito = true;
                IDisposable sub = Suscribir();
                tarjeta.DetachedFromVisualTree += (_, _) => sub.Dispose();
                tarjeta.AttachedToVisualTree += (_, _) =>
                {
                    sub.Dispose();
                    sub = Suscribir();
                };
            }
            Post(panel, tarjeta);

            IDisposable Suscribir()
                => panel.GetObservable(Visual.BoundsProperty).Subscribe(
                    new Observador(() => Post(panel, tarjeta)));
        }

        private static void Encajar(Panel panel, Control tarjeta)
        {
            // A hidden panel may report stale or zero bounds, so fitting waits until it is shown.
            if (!panel.IsEffectivelyVisible)
                return;
            var area = panel.Bounds.Size;
            Encajar(tarjeta, area, Aire);
            // Pide volver a medir la tarjeta con los límites nuevos.
            tarjeta.InvalidateMeasure();
        }

        private static void Post(Panel panel, Control tarjeta)
            => Dispatcher.UIThread.Post(() => Encajar(panel, tarjeta), DispatcherPriority.Loaded);

        private sealed class Observador : IObserver<Rect>
        {
            private readonly Action _alCambiar;
            private Size _ultimo;

            public Observador(Action alCambiar) => _alCambiar = alCambiar;

            public void OnNext(Rect r)
            {
                // Position-only changes to the bounds do not trigger a refit; only a change in
                // size does.
                if (r.Size == _ultimo)
                    return;
                _ultimo = r.Size;
                _alCambiar();
            }

            public void OnError(Exception e) { }
            public void OnCompleted() { }
        }
    }
}
