/*
 * Builds, in code, the row used for each suggestion in a list: a button whose content is a
 * five-column grid showing a score, product code, product name, stock text and price. Every text
 * is bound to the item's DataContext, so the returned control is meant to be reused as an item
 * template. Clicking runs ElegirSugerenciaCommand from the list's own DataContext, passing the
 * clicked item. BuildScoreText makes the three score variants that share the first column.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PrivoRix.Controls;

public partial class SmartMatchSiiModal : UserControl
{
    private static Control BuildSugerenciaItem()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 7),
            CornerRadius = new CornerRadius(0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Classes.Add("sii-sug");
        // The item's DataContext is the suggestion itself, so the command is looked up on the
        // DataContext of the nearest ancestor ItemsControl instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ElegirSugerenciaCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A path-less Binding yields the whole item, so the command receives the clicked
        // suggestion.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("44,90,*,Auto,Auto")
        };
        button.Content = grid;

        var scorePanel = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(scorePanel, 0);
        grid.Children.Add(scorePanel);

        // The three TextBlocks overlap in one Panel cell and all show PctTexto; each one's
        // IsVisible follows its own property (PctAlto, PctMedio, PctBajo). PctBajo has no brush
        // key and is dimmed to 0.6 instead.
        scorePanel.Children.Add(BuildScoreText("PctAlto", "TextoExito", 1.0));
        scorePanel.Children.Add(BuildScoreText("PctMedio", "TextoAdvertencia", 1.0));
        scorePanel.Children.Add(BuildScoreText("PctBajo", null, 0.6));

        var codigo = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.65,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        codigo.Bind(TextBlock.TextProperty, new Binding("Producto.Codigo"));
        Grid.SetColumn(codigo, 1);
        grid.Children.Add(codigo);

        var nombre = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Producto.Nombre"));
        Grid.SetColumn(nombre, 2);
        grid.Children.Add(nombre);

        var detalle = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("StockTexto"));
        Grid.SetColumn(detalle, 3);
        grid.Children.Add(detalle);

        var precio = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            MinWidth = 70,
            TextAlignment = TextAlignment.Right,
        };
        precio.Bind(TextBlock.TextProperty, new Binding("PrecioTexto"));
        Grid.SetColumn(precio, 4);
        grid.Children.Add(precio);

        return button;
    }

    private static TextBlock BuildScoreText(string visiblePath, string? foregroundKey, double opacity)
    {
        var text = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
        };
        // Opacity is assigned only below 1.0, leaving the default untouched otherwise.
        if (opacity < 1.0)
            text.Opacity = opacity;
        text.Bind(TextBlock.TextProperty, new Binding("PctTexto"));
        if (foregroundKey != null)
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(foregroundKey));
        text.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        return text;
    }
}
