/*
 * Builds, in code, the cell controls for each row of a below-minimum stock grid, with every
 * binding resolved against the row's DataContext. The row actions are three icon buttons that
 * carry the row item in Tag and are told apart by style classes. Code and description are
 * read-only text, and the minimum, maximum and reorder-point levels are editable text boxes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace PrivoRix.Views;

public partial class StockBajoMinimoView : UserControl
{
    internal static Control CrearAccionesFila()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4.0,
            Margin = new Thickness(6.0, 0.0, 6.0, 0.0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each button is shown only while the row property named by its third argument is true.
        panel.Children.Add(CrearBotonAccion("azul", "accion-compra", "PuedeIngresarCompra", "Ingresar compra", "IconCompras"));
        panel.Children.Add(CrearBotonAccion("verde", "accion-mov", "PuedeIngresarMovimiento", "Ingresar movimiento inventario", "IconTraspasos"));
        panel.Children.Add(CrearBotonAccion("rojo", "accion-noinv", "PuedeMarcarNoInventariable", "Marcar como No inventariable (quitar de inventario)", "IconAnular"));
        return panel;
    }

    private static Button CrearBotonAccion(string color, string accion, string propiedadVisible, string tip, string recursoIcono)
    {
        var boton = new Button();
        boton.Classes.Add("icono");
        boton.Classes.Add(color);
        boton.Classes.Add("fila-accion");
        boton.Classes.Add(accion);
        // An empty Binding binds Tag to the DataContext itself, so whatever reads the clicked
        // button gets the row item.
        boton.Bind(Control.TagProperty, new Binding());
        // The string is a property path on the row item, so visibility follows that row's flag.
        boton.Bind(Visual.IsVisibleProperty, new Binding(propiedadVisible));
        ToolTip.SetTip(boton, tip);
        var icono = new PathIcon
        {
            Width = 13.0,
            Height = 13.0
        };
        // The icon geometry is looked up by resource key from the icon's place in the tree, and
        // the binding updates if that resource changes.
        icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable(recursoIcono));
        boton.Content = icono;
        return boton;
    }

    internal static Control CrearTextoCodigo()
    {
        var texto = new TextBlock
        {
            FontSize = 11.0,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6.0, 0.0, 6.0, 0.0)
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Codigo"));
        return texto;
    }

    internal static Control CrearTextoDescripcion()
    {
        var texto = new TextBlock
        {
            FontSize = 11.0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6.0, 0.0, 6.0, 0.0)
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        return texto;
    }

    internal static Control CrearNivelStockMinimo()
    {
        return CrearCampoNivel("StockMinimo");
    }

    internal static Control CrearNivelStockMaximo()
    {
        return CrearCampoNivel("StockMaximo");
    }

    internal static Control CrearNivelPuntoPedido()
    {
        return CrearCampoNivel("PuntoPedido");
    }

    /// <summary>
    /// TextBox.Text binds two-way by default, so edits in these level fields are written back to
    /// the named row property.
    /// </summary>
    private static TextBox CrearCampoNivel(string propiedad)
    {
        var campo = new TextBox
        {
            Margin = new Thickness(4.0, 2.0, 4.0, 2.0)
        };
        campo.Classes.Add("nivel");
        campo.Bind(TextBox.TextProperty, new Binding(propiedad));
        return campo;
    }
}
