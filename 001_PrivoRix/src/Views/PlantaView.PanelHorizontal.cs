using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using PrivoRix.Services;
using Avalonia;
using Avalonia.Controls.Primitives;

namespace PrivoRix.Views
{
    public partial class PlantaView : UserControl
    {
        // Panel de elementos en fila horizontal con la separación estándar de la vista
        private StackPanel CrearPanelHorizontal()
        {
            // Each call builds a new panel; Spacing adds gaps only between children, never before
            // the first or after the last.
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = Separacion
            };
        }
    }
}
