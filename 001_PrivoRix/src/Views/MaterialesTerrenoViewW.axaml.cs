/*
 * Builds one editable row for a list of materials being removed: a three-column Grid holding a
 * product selector, a right-aligned quantity box and a hint-styled origin label, each bound to a
 * property of the row's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class MaterialesTerrenoView : UserControl
{
    /// <summary>
    /// Takes no arguments, so all three bindings resolve against the inherited DataContext, which
    /// must expose Producto, Cantidad and Origen.
    /// </summary>
    private static Control ConstruirFilaMaterial()
    {
        // The star column gets what remains after the fixed 120 and 130 plus two 8-pixel gaps: a
        // 500-pixel row leaves 234 for the selector.
        return new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(120)),
                new ColumnDefinition(new GridLength(130))
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 2),
            Children =
            {
                new SelectorProducto
                {
                    // No Grid.Column is set here, so the selector stays in column 0.
                    Titulo = "Material que se retira",
                    [!SelectorProducto.ProductoProperty] = new Binding("Producto")
                },
                new TextBox
                {
                    TextAlignment = TextAlignment.Right,
                    [Grid.ColumnProperty] = 1,
                    [!TextBox.TextProperty] = new Binding("Cantidad")
                },
                new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 2,
                    [!TextBlock.TextProperty] = new Binding("Origen"),
                    Classes = { "hint" }
                }
            }
        };
    }
}
