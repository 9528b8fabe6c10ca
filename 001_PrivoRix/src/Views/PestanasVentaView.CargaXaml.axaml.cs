using Avalonia.Controls; // Button, ItemsControl, ScrollViewer, StackPanel, TextBlock, PathIcon, DockPanel, ToolTip
using Avalonia;
using Avalonia.Controls.Presenters; // ContentPresenter
using Avalonia.Layout; // HorizontalAlignment, VerticalAlignment, Orientation
using Avalonia.Markup.Xaml;
using Avalonia.Media; // FontWeight

namespace PrivoRix.Views;

// Barra horizontal de pestañas de ventas. Bindea al VentasViewModel: Ventas (cada venta abierta),
// CambiarVentaCommand / NuevaVentaCommand / CerrarVentaCommand, más los comandos de borradores.
// No usa Grid, así que se puede referenciar desde cualquier tarjeta sin problemas de escopiado.
public partial class PestanasVentaView : UserControl
{
    public PestanasVentaView() { InitializeComponent(); }

    /// <summary>
    /// Passing false skips the XAML load, so the bar shows no tabs or buttons; the public
    /// constructor always loads it.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
#pragma warning disable CS0436
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
#pragma warning restore CS0436
    }
}
