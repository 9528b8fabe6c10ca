using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// The row builders the code-built tree of <see cref="SeriesView"/> asks for: the list panel, a
/// unit, an event of its history and a product that carries serial numbers.
/// </summary>
public partial class SeriesView
{
    private static Panel CrearPanelSeries() => new StackPanel { Spacing = 2 };

    /// <summary>
    /// A unit: number and product on the left, its warranty on the right; the whole row is a
    /// button with class «se-fila» that opens the unit's card.
    /// </summary>
    private static Control CrearFilaSerie(SerieRow _)
    {
        var numero = new TextBlock { FontWeight = FontWeight.Bold };
        numero.Bind(TextBlock.TextProperty, new Binding(nameof(SerieRow.Numero)));
        var producto = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        producto.Bind(TextBlock.TextProperty, new Binding(nameof(SerieRow.Producto)));
        var detalle = new TextBlock { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
        detalle.Classes.Add("label");
        detalle.Bind(TextBlock.TextProperty, new Binding(nameof(SerieRow.Detalle)));

        var garantia = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        garantia.Bind(TextBlock.TextProperty, new Binding(nameof(SerieRow.Garantia)));
        garantia.Bind(TextBlock.ForegroundProperty, new Binding(nameof(SerieRow.ColorGarantia)));
        Grid.SetColumn(garantia, 1);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(new StackPanel { Spacing = 1, Children = { numero, producto, detalle } });
        grid.Children.Add(garantia);

        var boton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 7),
            Content = grid,
        };
        boton.Classes.Add("plano");
        boton.Classes.Add("se-fila");
        boton.Bind(Control.TagProperty, new Binding());
        return boton;
    }

    /// <summary>An event of the unit's history: date and type, then the detail.</summary>
    private static Control CrearFilaEvento(EventoSerieRow _)
    {
        var titulo = new TextBlock { FontWeight = FontWeight.SemiBold };
        titulo.Bind(TextBlock.TextProperty, new Binding(nameof(EventoSerieRow.Titulo)));
        var detalle = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        detalle.Classes.Add("label");
        detalle.Bind(TextBlock.TextProperty, new Binding(nameof(EventoSerieRow.Detalle)));
        var borde = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(2, 5),
            Child = new StackPanel { Spacing = 1, Children = { titulo, detalle } },
        };
        borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));
        return borde;
    }

    /// <summary>A product that carries serial numbers, with its «Cambiar» and «✕» buttons (SeriesView.6).</summary>
    private static Control CrearFilaConSerie(ConSerieRow _) => CrearFilaSerie();
}
