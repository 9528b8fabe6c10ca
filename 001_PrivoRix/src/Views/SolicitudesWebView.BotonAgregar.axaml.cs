/*
 * Builds in code a flat button that shows a bound title and a dimmed detail side by side, with a
 * bound value at its right edge; all three texts and its tag resolve against the data context the
 * button receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views;

public partial class SolicitudesWebView : UserControl
{
    public SolicitudesWebView()
    {
        // Loads the paired XAML markup for this control.
        this.InitializeComponent();
    }

    private static Control CrearBotonAgregar()
    {
        var boton = new Button();
        boton.Classes.Add("plano");
        boton.Classes.Add("accion-agregar");
        // A binding with no path puts the data context object itself into Tag, where code handling
        // the click can read it.
        boton.Bind(Control.TagProperty, new Binding());
        boton.HorizontalAlignment = HorizontalAlignment.Stretch;
        boton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        boton.Padding = new Thickness(10, 6, 10, 6);

        // Since the button and its content stretch, the star column fills the width the auto
        // column leaves, pushing the value to the right edge.
        var rejilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        boton.Content = rejilla;

        var fila = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        rejilla.Children.Add(fila);

        var titulo = new TextBlock();
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        fila.Children.Add(titulo);

        var detalle = new TextBlock();
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Opacity = 0.6;
        detalle.FontSize = 11;
        detalle.VerticalAlignment = VerticalAlignment.Center;
        fila.Children.Add(detalle);

        var valor = new TextBlock();
        Grid.SetColumn(valor, 1);
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        rejilla.Children.Add(valor);

        return boton;
    }
}
