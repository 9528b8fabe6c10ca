using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace PrivoRix.Controls;

/// <summary>
/// Molde de una ventana modal: pone su tarjeta (<see cref="Decorator.Child"/>) en el
/// hueco de la capa, dejando <see cref="EncajeModal.Aire"/> alrededor. Si la tarjeta
/// tiene algo que se desplaza, se le limita el alto y el que se desplaza es el
/// contenido; si no, y no entra de alto, se achica toda por igual (hasta un 55 %).
/// Por eso <see cref="EncajeModal.Seguir"/> no lo sigue: achica por su cuenta.
/// </summary>
public class MarcoModal : Decorator
{
    /// <summary>La escala con que quedó la tarjeta en la última medida.</summary>
    private double _escala = 1;

    protected override Size MeasureOverride(Size disponible)
    {
        var tarjeta = Child;
        if (tarjeta == null)
            return default;
        var aire = EncajeModal.Aire;
        var hueco = new Size(Math.Max(0, disponible.Width - 2 * aire), Math.Max(0, disponible.Height - 2 * aire));
        if (double.IsInfinity(hueco.Height) || Desplaza(tarjeta))
        {
            tarjeta.Measure(hueco);
            _escala = 1;
        }
        else
        {
            // Alto natural, sin el límite de la ventana.
            tarjeta.Measure(new Size(hueco.Width, double.PositiveInfinity));
            var alto = tarjeta.DesiredSize.Height;
            _escala = alto > hueco.Height + 0.5 && alto > 0 ? Math.Max(0.55, hueco.Height / alto) : 1;
        }
        var d = tarjeta.DesiredSize;
        return new Size(Math.Min(d.Width + 2 * aire, disponible.Width),
                        Math.Min(d.Height * _escala + 2 * aire, disponible.Height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var tarjeta = Child;
        if (tarjeta == null)
            return final;
        var hueco = new Rect(final).Deflate(EncajeModal.Aire);
        if (_escala == 1)
        {
            tarjeta.Arrange(hueco);
            if (tarjeta.RenderTransform is ScaleTransform)
                tarjeta.RenderTransform = null;
            return final;
        }
        // Se arregla a su alto natural, centrada en el hueco, y se achica desde su centro.
        var alto = tarjeta.DesiredSize.Height;
        tarjeta.Arrange(new Rect(hueco.X, hueco.Y + (hueco.Height - alto) / 2, hueco.Width, alto));
        tarjeta.RenderTransformOrigin = RelativePoint.Center;
        if (tarjeta.RenderTransform is not ScaleTransform s || Math.Abs(s.ScaleX - _escala) > 0.001)
            tarjeta.RenderTransform = new ScaleTransform(_escala, _escala);
        return final;
    }

    /// <summary>Si la tarjeta tiene una grilla, una lista o un ScrollViewer que no sea el de un TextBox.</summary>
    private static bool Desplaza(Control t)
        => t.GetVisualDescendants().Any(d =>
            d is DataGrid or ListBox || (d is ScrollViewer sv && sv.TemplatedParent is not TextBox));
}
