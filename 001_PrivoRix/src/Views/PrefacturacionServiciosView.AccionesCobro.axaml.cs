/*
 * Builds the charge-action cell in code: a centered horizontal row of three icon buttons, each
 * made by CrearBotonAccion. Every button runs a command from the enclosing UserControl's data
 * context and passes its own data context as the parameter. The first button shows only while
 * PuedeRegistrarSinDte is true.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class PrefacturacionServiciosView : UserControl
{
    public PrefacturacionServiciosView()
    {
        InitializeComponent();
    }

    private Control CrearAccionesCobro()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var botonSinDte = CrearBotonAccion(
            "ambar",
            "RegistrarVentaSinDteCommand",
            "Registrar como venta sin DTE (cliente sin RUT, ya pagado en la consola)",
            "Registrar como venta sin DTE",
            "IconReciboDinero");
        // This binding has no source set, so it reads PuedeRegistrarSinDte from the button's own
        // data context, not the UserControl's.
        botonSinDte.Bind(Visual.IsVisibleProperty, new Binding("PuedeRegistrarSinDte"));
        panel.Children.Add(botonSinDte);

        panel.Children.Add(CrearBotonAccion(
            "azul",
            "VerCobroCommand",
            "Ver y revisar este cobro",
            "Ver y revisar este cobro",
            "IconBuscar"));

        panel.Children.Add(CrearBotonAccion(
            "verde",
            "GestionarPagoCommand",
            "Registrar, editar o quitar el pago",
            "Registrar, editar o quitar el pago",
            "IconDinero"));

        return panel;
    }

    private Button CrearBotonAccion(string color, string comando, string tooltip, string nombreAccesible, string icono)
    {
        var boton = new Button
        {
            Padding = new Thickness(8, 6, 8, 6)
        };
        boton.Classes.Add("icono");
        boton.Classes.Add(color);

        // The path goes through the nearest UserControl ancestor, so the command is looked up
        // there rather than on the button's own data context.
        boton.Bind(Button.CommandProperty, new Binding($"DataContext.{comando}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty binding passes the button's whole data context as the command parameter.
        boton.Bind(Button.CommandParameterProperty, new Binding());

        ToolTip.SetTip(boton, tooltip);
        AutomationProperties.SetName(boton, nombreAccesible);

        // The `as` cast gives null if the key names no Geometry, which leaves the icon blank.
        var icon = new PathIcon
        {
            Data = this.FindResource(icono) as Geometry
        };
        icon.Classes.Add("btn-icon");
        boton.Content = icon;

        return boton;
    }
}
