/*
 * Builds two grid-cell controls in code, an editable right-aligned quantity box and a bold value
 * label, both bound by name to properties of the row's data item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class OrdenesProduccionView : UserControl
{
    private static Control CreateCantidadEditor()
    {
        var textBox = new TextBox
        {
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(4, 2, 4, 2)
        };
        textBox.Bind(TextBox.TextProperty, new Binding("Cantidad"));
        // Enabling comes from PuedeEditar on the nearest enclosing UserControl's DataContext, not
        // from the row item, so one flag switches editing for every row.
        textBox.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.PuedeEditar")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        return textBox;
    }

    private static Control CreateValorLabel()
    {
        var textBlock = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.Bind(TextBlock.TextProperty, new Binding("Valor"));
        // ValorColor must provide something Avalonia can convert to a brush, or the text keeps its
        // default foreground.
        textBlock.Bind(TextBlock.ForegroundProperty, new Binding("ValorColor"));
        return textBlock;
    }
}
