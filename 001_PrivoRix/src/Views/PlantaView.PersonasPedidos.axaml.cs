/*
 * Builds the view's reusable pieces in code instead of markup: a horizontal panel for chips, a
 * colored bar, a selectable person row and an order line. Each factory returns a new, unattached
 * control whose bindings name paths only, so every value is read from whatever DataContext the
 * control inherits once placed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class PlantaView : UserControl
{
    // Panel horizontal donde se acomodan las fichas.
    private static Control CrearPanelFichas() =>
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };

    // Barrita de color con su ancho, colores y texto de ayuda enlazados.
    private static Control CrearBarra()
    {
        // Height 7 with a corner radius of 4 makes the bar a pill with fully rounded ends.
        var barra = new Border
        {
            Height = 7,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1.2),
        };
        // The bar has no width of its own; without Ancho on the data context it collapses to zero
        // and only its border shows.
        barra.Bind(Border.WidthProperty, new Binding("Ancho"));
        barra.Bind(Border.BackgroundProperty, new Binding("Fondo"));
        barra.Bind(Border.BorderBrushProperty, new Binding("Borde"));
        barra.Bind(ToolTip.TipProperty, new Binding("Detalle"));
        return barra;
    }

    // Persona seleccionable: avatar, nombre y rol.
    private static Control CrearPersona()
    {
        // Tamano 26 keeps the avatar close to the height of the text beside it.
        var avatar = new Avatar
        {
            Tamano = 26,
            VerticalAlignment = VerticalAlignment.Center,
        };
        avatar.Bind(Avatar.FotoProperty, new Binding("Foto"));
        avatar.Bind(Avatar.InicialesProperty, new Binding("Iniciales"));

        var nombre = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var rol = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The "label" class lets shared styles render the role as secondary text.
        rol.Classes.Add("label");
        rol.Bind(TextBlock.TextProperty, new Binding("Rol"));

        var contenido = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        contenido.Children.Add(avatar);
        contenido.Children.Add(nombre);
        contenido.Children.Add(rol);

        var check = new CheckBox
        {
            Margin = new Thickness(0, 3, 0, 3),
            Content = contenido,
        };
        // IsChecked binds two-way by default, so ticking the box writes back to Seleccionado.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("Seleccionado"));
        return check;
    }

    // Renglón de un pedido: producto, número de pedido, cantidad editable y unidad.
    private static Control CrearRenglonPedido()
    {
        var producto = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        producto.Bind(TextBlock.TextProperty, new Binding("Producto"));

        var pedido = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // Producto stays in column 0 by default, the star column that absorbs leftover width and
        // lets it wrap.
        Grid.SetColumn(pedido, 1);
        pedido.Classes.Add("label");
        // For example, a Numero of 42 is shown as "pedido 42".
        pedido.Bind(TextBlock.TextProperty, new Binding("Numero") { StringFormat = "pedido {0}" });

        var cantidad = new TextBox { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(cantidad, 2);
        // TextBox.Text also binds two-way by default, so edits flow back into Cantidad.
        cantidad.Bind(TextBox.TextProperty, new Binding("Cantidad"));

        var unidad = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 30,
        };
        Grid.SetColumn(unidad, 3);
        unidad.Bind(TextBlock.TextProperty, new Binding("Unidad"));

        // The number and unit columns size to their content, while the quantity box gets a fixed
        // 120 pixels.
        var grilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,120,Auto"),
            ColumnSpacing = Separacion,
        };
        grilla.Children.Add(producto);
        grilla.Children.Add(pedido);
        grilla.Children.Add(cantidad);
        grilla.Children.Add(unidad);

        var renglon = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 7, 0, 7),
            Child = grilla,
        };
        // The border color follows the BotonBorde resource found from the control's place in the
        // tree and updates if that resource changes.
        renglon.Bind(Border.BorderBrushProperty, renglon.GetResourceObservable("BotonBorde"));
        return renglon;
    }
}
