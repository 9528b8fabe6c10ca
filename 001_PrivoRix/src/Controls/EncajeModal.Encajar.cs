using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace PrivoRix.Controls;

/// <summary>
/// Hace que el contenido de una modal entre en la pantalla, en cualquier tamaño.
///
/// El molde de ventana ya tiene su propio alto máximo y achica por su cuenta, así que
/// no se sigue. El resto de las modales toma como mucho el hueco del panel donde se
/// apoya: si adentro tiene algo que se desplaza, se le limita el alto y el que se
/// desplaza es el contenido; si no, se mide y, si no entra, se achica todo por igual.
/// </summary>
public static class EncajeModal
{
    /// <summary>El hueco, para que la sombra y la careta no toquen los bordes de la pantalla.</summary>
    public const double Aire = 14;

    /// <summary>
    /// The table is keyed by control without keeping it alive, and it holds each card's limits as
    /// they were before any fitting.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, Original> _orig = new();

    /// <summary>
    /// La escala con la que quedó achicado el panel (1 si no se achicó).
    /// </summary>
    public static double Escala(Control tarjeta)
        => _orig.TryGetValue(tarjeta, out var o) ? o.Escala : 1;

    private sealed class Original
    {
        public double MaxW, MaxH, MinH;
        public bool Suscrito;
        public double Escala = 1;
    }

    /// <summary>El punto desde el que se achica, según la alineación vertical del panel.</summary>
    public static RelativePoint Origen(Control t)
        => t.VerticalAlignment switch
        {
            VerticalAlignment.Top => new(0.5, 0, RelativeUnit.Relative),
            VerticalAlignment.Bottom => new(0.5, 1, RelativeUnit.Relative),
            _ => RelativePoint.Center
        };

    /// <summary>
    /// The limits are captured only on the first call. Later calls return the same snapshot, so the
    /// values Encajar writes are never taken as originals.
    /// </summary>
    private static Original De(Control t) => _orig.GetValue(t, c => new Original
    {
        MaxW = c.MaxWidth,
        MaxH = c.MaxHeight,
        MinH = c.MinHeight
    });

    /// <summary>
    /// Si la modal tiene adentro algo que se desplaza: una grilla, una lista o un
    /// ScrollViewer que no sea el de un TextBox.
    /// </summary>
    private static bool Desplaza(Control t)
        => t.GetVisualDescendants().Any(d =>
            d is DataGrid
            || d is ListBox
            || (d is ScrollViewer sv && sv.TemplatedParent is not TextBox));

    /// <summary>
    /// <paramref name="aire"/> es el margen mínimo que se deja alrededor del panel.
    /// </summary>
    public static void Encajar(Control tarjeta, Size espacio, double aire = Aire)
    {
        // An unbounded space, or one under 50 px, is left alone, and the card keeps whatever it
        // had.
        if (double.IsInfinity(espacio.Width) || double.IsInfinity(espacio.Height)
            || espacio.Width < 50 || espacio.Height < 50)
        {
            return;
        }

        Original o = De(tarjeta);
        var m = tarjeta.Margin;

        // The margin already counts toward the breathing room, so only the shortfall up to 2 ×
        // aire is subtracted. For example, 800 wide with margins of 4 and aire 14 gives 800 − 8 −
        // 20 = 772. The floor is 120.
        double anchoUtil = Math.Max(120, espacio.Width - m.Left - m.Right
                                         - Math.Max(0, 2 * aire - m.Left - m.Right));
        double altoUtil = Math.Max(120, espacio.Height - m.Top - m.Bottom
                                        - Math.Max(0, 2 * aire - m.Top - m.Bottom));

        // Siempre achica si hay de más. El límite es el hueco del padre, así que no se
        // sale aunque lo pidan en píxels fijos.
        double anchoQueda = Math.Min(o.MaxW, anchoUtil);
        // A tolerance of 0.5 px avoids rewriting the limit on sub-pixel changes, which would
        // trigger another layout.
        if (!Igual(tarjeta.MaxWidth, anchoQueda))
        {
            tarjeta.MaxWidth = anchoQueda;
        }

        double escala = 1;
        if (Desplaza(tarjeta))
        {
            // Puede desplazarse: la medida con el alto que da la ventana.
            double altoQueda = Math.Min(o.MaxH, altoUtil);
            if (!Igual(tarjeta.MaxHeight, altoQueda))
            {
                tarjeta.MaxHeight = altoQueda;
            }

            // El alto mínimo vuelve al original.
            if (!Igual(tarjeta.MinHeight, o.MinH))
            {
                // The other branch may have raised MinHeight, and a leftover value would keep the
                // scroller from shrinking.
                tarjeta.MinHeight = o.MinH;
            }
        }
        else
        {
            // The originals are restored before measuring, so a previous pass's MinHeight does not
            // inflate the natural height.
            if (!Igual(tarjeta.MaxHeight, o.MaxH))
            {
                tarjeta.MaxHeight = o.MaxH;
            }
            if (!Igual(tarjeta.MinHeight, o.MinH))
            {
                tarjeta.MinHeight = o.MinH;
            }

            // Se mide al ancho que hay y, si no entra de alto, se achica todo por igual,
            // hasta un 55 % como mucho.
            tarjeta.Measure(new Size(espacio.Width, double.PositiveInfinity));
            // DesiredSize includes the margin, so it is taken off here to compare against
            // altoUtil.
            double alto = tarjeta.DesiredSize.Height - m.Top - m.Bottom;
            if (alto > altoUtil + 0.5)
            {
                // For example, altoUtil 600 and alto 1000 give 0.6. With alto 2000 the result is
                // clamped to 0.55, and the card still overflows.
                escala = Math.Max(0.55, altoUtil / alto);
                // The layout keeps the full natural height, and only the render transform shrinks
                // it visually.
                tarjeta.MinHeight = Math.Max(o.MinH, alto);
            }
        }

        // The pass is skipped when the scale is unchanged, unless a scale other than 1 is stored
        // with no transform applied, as happens when an earlier pass returned during the
        // animation.
        if (Math.Abs(o.Escala - escala) <= 0.001 && !(escala != 1 && tarjeta.RenderTransform == null))
        {
            return;
        }
        // The scale is stored even during the animation, so Escala reports it.
        o.Escala = escala;
        // No se escala encima de la animación de entrada.
        if (TransicionModal.Animando(tarjeta))
        {
            return;
        }
        // A top-aligned card shrinks toward its top edge, and a bottom-aligned one toward its
        // bottom edge.
        tarjeta.RenderTransformOrigin = Origen(tarjeta);
        tarjeta.RenderTransform = escala == 1 ? null : new ScaleTransform(escala, escala);
    }

    private static bool Igual(double a, double b)
        => a == b || Math.Abs(a - b) < 0.5 || (double.IsInfinity(a) && double.IsInfinity(b));

    /// <summary>
    /// Encaja la modal una pasada después, y de nuevo cada vez que el hueco del panel
    /// cambia de tamaño. El molde de ventana no se sigue: achica por su cuenta.
    /// </summary>
    public static void Seguir(Panel panel, Control tarjeta)
    {
        if (tarjeta is MarcoModal)
        {
            return;
        }

        Original o = De(tarjeta);
        // The subscription is made once per card and tied to the first panel passed, so repeated
        // calls do not stack observers.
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
        // Loaded priority runs this after the pending layout, once the panel's Bounds hold the new
        // size.
        Dispatcher.UIThread.Post(Aplicar, DispatcherPriority.Loaded);

        IDisposable Suscribir()
            => panel.GetObservable(Visual.BoundsProperty)
                .Subscribe(new Observador(() => Dispatcher.UIThread.Post(Aplicar, DispatcherPriority.Loaded)));

        void Aplicar()
        {
            if (!panel.IsEffectivelyVisible)
            {
                return;
            }
            Encajar(tarjeta, panel.Bounds.Size, Aire);
            tarjeta.InvalidateMeasure();
        }
    }

    /// <summary>Avisa sólo cuando cambia el tamaño, no la posición.</summary>
    private sealed class Observador : IObserver<Rect>
    {
        private readonly Action _alCambiar;
        private Size _ultimo;

        public Observador(Action alCambiar)
        {
            _alCambiar = alCambiar;
        }

        public void OnNext(Rect r)
        {
            // The last size starts at 0×0, so the first non-empty bounds always trigger a fit.
            if (r.Size != _ultimo)
            {
                _ultimo = r.Size;
                _alCambiar();
            }
        }

        public void OnError(Exception e)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
