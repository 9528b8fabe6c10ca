/*
 * Builds in code a small rounded chip that shows an item's Nombre next to a ✕ button, with both
 * parts bound to whatever data context the chip receives. The button carries the whole item in its
 * Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace PrivoRix.Views
{
    public partial class ProcesoView : UserControl
    {
        private static Control ConstruirChipProducto()
        {
            Border border = new Border
            {
                CornerRadius = new CornerRadius(9.0, 9.0, 9.0, 9.0),
                Padding = new Thickness(8.0, 2.0, 2.0, 2.0),
                Margin = new Thickness(0.0, 0.0, 5.0, 5.0)
            };
            // The resource observable re-applies the background whenever the FondoSuave resource
            // changes, not just once at build time.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("FondoSuave"));

            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4.0
            };
            border.Child = stackPanel;

            TextBlock nombre = new TextBlock
            {
                FontSize = 12.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Resolves against the data context the chip inherits.
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            stackPanel.Children.Add(nombre);

            Button button = new Button();
            button.Classes.Add("plano");
            button.Classes.Add("chico");
            button.Classes.Add("pr-quitar-producto");
            // A path-less Binding targets the data context itself, so Tag holds the entire item
            // rather than one of its properties.
            button.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(button, "Este producto ya no usa este camino");
            button.Content = new TextBlock
            {
                Text = "✕",
                FontSize = 10.0
            };
            stackPanel.Children.Add(button);

            // Only the Border is returned; the panel, text and button reach the tree through it.
            return border;
        }
    }
}
