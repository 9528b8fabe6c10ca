/*
 * Builds in code the visual for one counted row: a button whose two-column grid shows name and
 * code on the left, and a colored badge above a difference text on the right. Every text and style
 * class comes from a binding, so one call yields a row that follows whatever item becomes its data
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace PrivoRix.Views;

public partial class ConteoInventarioView : UserControl
{
    private static Control CrearFilaContada()
    {
        var boton = new Button();
        boton.Classes.Add("fila");
        boton.Classes.Add("contado");
        // A binding with no path targets the whole data context, so the row's item can be read
        // back from the button's Tag.
        boton.Bind(Control.TagProperty, new Binding());

        var grid = new Grid();
        boton.Content = grid;
        // The star column takes the leftover width; the auto column fits the badge and difference.
        grid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(1.0D, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(0.0D, GridUnitType.Auto))
        };

        var datos = new StackPanel();
        grid.Children.Add(datos);
        Grid.SetColumn(datos, 0);
        datos.Spacing = 1.0D;

        var nombre = new TextBlock();
        datos.Children.Add(nombre);
        nombre.Classes.Add("nm");
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var codigo = new TextBlock();
        datos.Children.Add(codigo);
        codigo.Classes.Add("cd");
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));

        var estado = new StackPanel();
        grid.Children.Add(estado);
        Grid.SetColumn(estado, 1);
        estado.Margin = new Thickness(10.0D, 0.0D, 2.0D, 0.0D);
        estado.Spacing = 2.0D;
        estado.VerticalAlignment = VerticalAlignment.Center;

        var badge = new Border();
        estado.Children.Add(badge);
        badge.Classes.Add("badge");
        // Each class is toggled by its own boolean property, with no converter, so two true flags
        // apply both classes.
        badge.BindClass("rojo", new Binding("EsRojo"), null);
        badge.BindClass("verde", new Binding("EsVerde"), null);
        badge.BindClass("ambar", new Binding("EsAmbar"), null);

        var textoBadge = new TextBlock();
        badge.Child = textoBadge;
        textoBadge.Bind(TextBlock.TextProperty, new Binding("Badge"));

        var diferencia = new TextBlock();
        estado.Children.Add(diferencia);
        diferencia.Classes.Add("dif");
        diferencia.BindClass("neg", new Binding("EsNegativa"), null);
        diferencia.BindClass("pos", new Binding("EsPositiva"), null);
        diferencia.BindClass("cero", new Binding("EsCero"), null);
        diferencia.Bind(TextBlock.TextProperty, new Binding("DifTexto"));

        return boton;
    }
}
