/*
 * Builds in code a button whose content is a horizontal row: two badges, a name and a warning
 * text. Every part takes its text, visibility or style from a binding on the button's data
 * context, so one builder serves any item that exposes these properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ComparadorPreciosView : UserControl
{
    /// <summary>
    /// Botón de sugerencia: marca la entrada activa, muestra las insignias
    /// de producto y de facturas, el nombre y un aviso opcional.
    /// </summary>
    private static Button CrearBotonSugerencia()
    {
        var boton = new Button();
        boton.Classes.Add("sugerencia");
        // Adds or removes the "activa" style class as the item's Activa value changes, so styles
        // can mark the active entry.
        boton.BindClass("activa", new Binding("Activa"), null!);
        // The empty binding path puts the whole item into Tag.
        boton.Bind(Control.TagProperty, new Binding());

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        boton.Content = panel;

        var insigniaProducto = new Border { Background = Paleta.RellenoVerde };
        insigniaProducto.Classes.Add("insignia");
        insigniaProducto.Bind(Visual.IsVisibleProperty, new Binding("EsProducto"));
        insigniaProducto.Child = new TextBlock
        {
            Text = "producto",
            Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
        };
        panel.Children.Add(insigniaProducto);

        var insigniaFacturas = new Border { BorderThickness = new Thickness(1) };
        insigniaFacturas.Classes.Add("insignia");
        insigniaFacturas.Bind(Visual.IsVisibleProperty, new Binding("EnFacturas"));
        // Following the resource as an observable keeps the border colour in step if "BotonBorde"
        // changes.
        insigniaFacturas.Bind(Border.BorderBrushProperty, insigniaFacturas.GetResourceObservable("BotonBorde"));
        insigniaFacturas.Child = new TextBlock { Text = "en facturas" };
        panel.Children.Add(insigniaFacturas);

        var nombre = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        panel.Children.Add(nombre);

        var aviso = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        aviso.Bind(TextBlock.TextProperty, new Binding("Aviso"));
        // Visibility comes from TieneAviso, not from whether Aviso has text.
        aviso.Bind(Visual.IsVisibleProperty, new Binding("TieneAviso"));
        aviso.Bind(TextBlock.ForegroundProperty, aviso.GetResourceObservable("TextoPeligro"));
        panel.Children.Add(aviso);

        return boton;
    }
}
