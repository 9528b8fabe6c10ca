/*
 * Builds two kinds of row in code: a parameter row with a name above a dimmed description, and a
 * status row with a coloured dot beside a wrapping message. Neither method sets a DataContext, so
 * each binding path is looked up on whatever object the returned control receives and must exist
 * there by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ParametrosView : UserControl
{
    private static Control CrearFilaParametro()
    {
        var panel = new StackPanel { Spacing = 1, Margin = new Thickness(0.0, 2.0, 0.0, 2.0) };

        var nombre = new TextBlock { FontSize = 12.5 };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        panel.Children.Add(nombre);

        var descripcion = new TextBlock { FontSize = 11, Opacity = 0.6 };
        descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        panel.Children.Add(descripcion);

        return panel;
    }

    private static Control CrearFilaEstado()
    {
        // The Auto column takes only the dot's width and the star column takes the rest, so long
        // messages wrap inside the row instead of widening it.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
        };

        var indicador = new TextBlock
        {
            Text = "●",
            FontSize = 13,
            Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
        };
        Grid.SetColumn(indicador, 0);
        // Only the dot's colour changes with Ok, through Converters.OkBrush; the glyph stays the
        // same.
        indicador.Bind(TextBlock.ForegroundProperty, new Binding("Ok") { Converter = Converters.OkBrush });
        grid.Children.Add(indicador);

        var mensaje = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(mensaje, 1);
        mensaje.Bind(TextBlock.TextProperty, new Binding("Mensaje"));
        grid.Children.Add(mensaje);

        return grid;
    }
}
