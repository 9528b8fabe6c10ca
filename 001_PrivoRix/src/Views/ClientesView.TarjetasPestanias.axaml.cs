using System;
using Avalonia;
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ClientesView : UserControl
{
    // Coloca las tarjetas justo a la derecha de la última pestaña y centradas
    // verticalmente con ella, cada vez que se recalcula el diseño.
    private void ColocarTarjetasJuntoAPestanias(TabControl pestanias, StackPanel tarjetas)
    {
        pestanias.LayoutUpdated += (a, b) =>
        {
            // Null when there are no items or the last tab has no container yet.
            var ultima = pestanias.ContainerFromIndex(pestanias.ItemCount - 1);
            if (ultima == null) return;

            var pos = ultima.TranslatePoint(new Point(ultima.Bounds.Width, 0), pestanias);
            if (pos == null) return;

            double x = Math.Round(pos.Value.X + 28);
            // Max clamps to 0 so cards taller than the tab don't get a negative top margin.
            double y = Math.Max(0, Math.Round(pos.Value.Y + (ultima.Bounds.Height - tarjetas.Bounds.Height) / 2));

            if (Math.Abs(tarjetas.Margin.Left - x) > 0.5 || Math.Abs(tarjetas.Margin.Top - y) > 0.5)
            {
                // Margin is only set when it moves by more than half a pixel; setting it again
                // triggers another layout pass, which would fire LayoutUpdated repeatedly.
                tarjetas.Margin = new Thickness(x, y, 0, 0);
            }
        };
    }
}
