/*
 * Builds, in code, two pieces of the customer points view: a detail button and a card for one
 * points movement. The button runs VerDetalleCommand, taken from the DataContext of the nearest
 * enclosing UserControl, and passes it the data item the button is bound to. The card shows the
 * Fecha, Tipo, Puntos, Usuario and Concepto values of its own data item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PuntosClientesView : UserControl
{
    public PuntosClientesView()
    {
        InitializeComponent();
    }

    private Control CrearBotonDetalle()
    {
        var boton = new Button
        {
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        boton.Classes.Add("icono");
        boton.Classes.Add("azul");
        // The button's own DataContext is the row item, so the command is looked up on the
        // DataContext of the enclosing UserControl through FindAncestor.
        boton.Bind(Button.CommandProperty, new Binding("DataContext.VerDetalleCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty Binding takes the whole current DataContext, so the row item itself becomes the
        // command parameter.
        boton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(boton, "Ver el detalle");
        AutomationProperties.SetName(boton, "Ver el detalle");

        var icono = new PathIcon();
        icono.Classes.Add("btn-icon");
        // If IconBuscar is missing or is not a Geometry, the icon is left without data and no
        // error is raised.
        if (this.TryFindResource("IconBuscar", out var recurso) && recurso is Geometry geometria)
        {
            icono.Data = geometria;
        }
        boton.Content = icono;

        return boton;
    }

    private static Control CrearTarjetaMovimiento()
    {
        var borde = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 10, 6)
        };
        // Binding to the resource observable lets the background follow later changes to
        // SuperficieSuave instead of reading it once.
        borde.Bind(Border.BackgroundProperty, borde.GetResourceObservable("SuperficieSuave"));

        var panel = new StackPanel { Spacing = 3 };
        borde.Child = panel;

        var cabecera = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12.5
        };
        var fecha = new Run();
        fecha.Bind(Run.TextProperty, new Binding("Fecha"));
        // The header joins three bound runs with literal " · " separators, giving text such as
        // "Fecha · Tipo · Puntos".
        cabecera.Inlines!.Add(fecha);
        cabecera.Inlines.Add(new Run { Text = " · " });
        var tipo = new Run();
        tipo.Bind(Run.TextProperty, new Binding("Tipo"));
        cabecera.Inlines.Add(tipo);
        cabecera.Inlines.Add(new Run { Text = " · " });
        var puntos = new Run();
        puntos.Bind(Run.TextProperty, new Binding("Puntos"));
        cabecera.Inlines.Add(puntos);
        panel.Children.Add(cabecera);

        var usuario = new TextBlock
        {
            FontSize = 11.5,
            Opacity = 0.65
        };
        usuario.Bind(TextBlock.TextProperty, new Binding("Usuario"));
        panel.Children.Add(usuario);

        // Wrapping lets a long concept run onto several lines instead of being cut off.
        var concepto = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Opacity = 0.85
        };
        concepto.Bind(TextBlock.TextProperty, new Binding("Concepto"));
        panel.Children.Add(concepto);

        return borde;
    }
}
