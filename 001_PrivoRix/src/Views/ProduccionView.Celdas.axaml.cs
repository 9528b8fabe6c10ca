/*
 * Builds the production view's cards, cells and buttons in code, with each one reading its values
 * from its own DataContext through bindings by property name. The program card and the remove
 * button also bind Tag to that whole DataContext, so the item behind a press can be read from the
 * button itself. Their style classes such as "editar-programa" and "quitar-prog" tell them apart.
 * The quantity and delivery-time text boxes write edits back through their bindings, and the time
 * box also gets a class that follows the item's validity flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ProduccionView : UserControl
{
    // Tarjeta de un programa de producción; al pulsarla se edita el programa
    private Control CrearBotonPrograma()
    {
        var titulo = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 15
        };
        // Binds to the DataContext's Nombre property, so the card shows whichever program is its
        // current context.
        titulo.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var detalle = new TextBlock
        {
            Classes = { "hint" },
            TextWrapping = TextWrapping.Wrap
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Descripcion"));

        var textos = new StackPanel
        {
            Spacing = 3,
            Children = { titulo, detalle }
        };

        var cantidad = new TextBlock
        {
            Classes = { "label" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0)
        };
        // StringFormat wraps the number in text: a CantidadProductos of 3 shows as "3
        // producto(s)".
        cantidad.Bind(TextBlock.TextProperty, new Binding("CantidadProductos") { StringFormat = "{0} producto(s)" });
        Grid.SetColumn(cantidad, 1);

        var flecha = new TextBlock
        {
            Text = "›",
            FontSize = 22,
            Opacity = 0.4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(flecha, 2);

        // The first column takes all leftover width for the title and description, while the count
        // and the arrow keep only their natural width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Children = { textos, cantidad, flecha }
        };

        var tarjeta = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(16, 12, 16, 12),
            Child = grid
        };

        // Zero padding on the button leaves the card's own padding as the only spacing, and
        // Stretch lets the card fill the full row width.
        var boton = new Button
        {
            Classes = { "plano", "editar-programa" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            Content = tarjeta
        };
        // A Binding with no path binds to the DataContext itself, so Tag holds the whole program
        // object.
        boton.Bind(Control.TagProperty, new Binding());
        return boton;
    }

    // Celda de estado con su color
    private Control CrearCeldaEstado()
    {
        var estado = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        estado.Bind(TextBlock.TextProperty, new Binding("Estado"));
        // The color comes from the item's EstadoColor, so each state can appear in a different
        // color.
        estado.Bind(TextBlock.ForegroundProperty, new Binding("EstadoColor"));
        return estado;
    }

    private Control CrearCeldaTexto()
    {
        var texto = new TextBlock
        {
            FontSize = 12,
            Padding = new Thickness(4, 2, 4, 2)
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        return texto;
    }

    // Botón para quitar el producto del programa
    private Control CrearBotonQuitar()
    {
        var remBtn = new Button
        {
            Classes = { "icono", "rojo", "quitar-prog" },
            Padding = new Thickness(6, 4, 6, 4),
            CornerRadius = new CornerRadius(16),
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = new PathIcon
            {
                Data = (Geometry)this.FindResource("IconBasurero")!,
                Width = 12,
                Height = 12
            }
        };
        // As with the program card, Tag holds the whole row item.
        remBtn.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(remBtn, "Quitar");
        return remBtn;
    }

    private Control CrearCeldaCantidad()
    {
        var caja = new TextBox
        {
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(4, 2, 4, 2)
        };
        // TextBox.Text binds two-way by default in Avalonia, so typed values flow back to
        // Cantidad.
        caja.Bind(TextBox.TextProperty, new Binding("Cantidad"));
        return caja;
    }

    // Hora de entrega; se marca en rojo si no es válida
    private Control CrearCeldaHora()
    {
        var caja = new TextBox
        {
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(4, 2, 4, 2),
            PlaceholderText = "—"
        };
        caja.Bind(TextBox.TextProperty, new Binding("HoraEntrega"));
        // The "hora-mala" class is added while HoraInvalida is true and removed when it turns
        // false.
        caja.BindClass("hora-mala", new Binding("HoraInvalida"), null);
        ToolTip.SetTip(caja, "Hora de entrega: 9, 9:30, 17:30… Vacía = sin hora.");
        return caja;
    }
}
