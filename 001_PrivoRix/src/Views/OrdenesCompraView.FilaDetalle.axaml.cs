/*
 * Builds a single line-item row as a three-column grid: a product selector and two right-aligned
 * text boxes, each bound by relative path to the DataContext the row inherits from where it is
 * placed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class OrdenesCompraView : UserControl
{
    /// <summary>
    /// Static and stateless, so each call returns a new, independent grid.
    /// </summary>
    private static Control CrearFilaDetalle()
    {
        // The star column gets whatever width is left after 110 + 130 pixel columns and two 8
        // pixel gaps, i.e. total minus 256 pixels.
        Grid grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(110.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(130.0, GridUnitType.Pixel))
            },
            ColumnSpacing = 8.0,
            Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
        };

        SelectorProducto selectorProducto = new SelectorProducto();
        // No column is set, so the selector stays in column 0.
        grid.Children.Add(selectorProducto);
        selectorProducto.Bind(SelectorProducto.ProductoProperty, new Binding("Producto"));
        selectorProducto.Titulo = "Producto a comprar";

        TextBox textBoxCantidad = new TextBox();
        grid.Children.Add(textBoxCantidad);
        Grid.SetColumn(textBoxCantidad, 1);
        // Typed text is converted back to the Cantidad property's type by the binding.
        textBoxCantidad.Bind(TextBox.TextProperty, new Binding("Cantidad"));
        textBoxCantidad.TextAlignment = TextAlignment.Right;

        TextBox textBoxPrecio = new TextBox();
        grid.Children.Add(textBoxPrecio);
        Grid.SetColumn(textBoxPrecio, 2);
        textBoxPrecio.Bind(TextBox.TextProperty, new Binding("PrecioUnitario"));
        textBoxPrecio.TextAlignment = TextAlignment.Right;

        // The bindings resolve only once the grid has a DataContext.
        return grid;
    }
}
