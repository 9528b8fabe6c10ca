/*
 * Builds, in code, the controls for the transfer view's cells: stretched buttons showing a
 * description or name with a code beside it, a trash-icon remove button, and right-aligned
 * quantity and price boxes. Every control binds through paths relative to its DataContext, so it
 * fills in only under a row item exposing those properties. CrearContenidoGuia and
 * CrearCajaNumerica hold the shared layout, and the other builders differ only in classes, paths
 * and widths.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class TraspasosView : UserControl
{
    private Button CrearBotonGuiaAgregar()
    {
        var boton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6)
        };
        boton.Classes.Add("plano");
        boton.Classes.Add("guia-agregar");
        // A Binding with no path gives Tag the DataContext itself, so the clicked button carries
        // its row item.
        boton.Bind(TagProperty, new Binding());
        boton.Content = CrearContenidoGuia("Descripcion", "Codigo");
        return boton;
    }

    private Button CrearBotonQuitar()
    {
        var boton = new Button
        {
            Margin = new Thickness(0, 2, 0, 2)
        };
        boton.Classes.Add("icono");
        boton.Classes.Add("basurero");
        boton.Classes.Add("guia-quitar");
        // As with the other buttons, Tag holds the row item itself.
        boton.Bind(TagProperty, new Binding());
        ToolTip.SetTip(boton, "Quitar");

        var icono = new PathIcon();
        // If the resource is missing or is not a Geometry, the icon has no data and the button
        // shows without a glyph.
        if (this.TryFindResource("IconBasurero", out var recurso) && recurso is Geometry geometria)
        {
            icono.Data = geometria;
        }
        boton.Content = icono;
        return boton;
    }

    private TextBox CrearCajaCantidad()
    {
        // Quantity gets a 76-wide box, 14 narrower than price's 90.
        return CrearCajaNumerica("Cantidad", 76);
    }

    private TextBox CrearCajaPrecio()
    {
        return CrearCajaNumerica("Precio", 90);
    }

    private Button CrearBotonGuiaCliente()
    {
        var boton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6)
        };
        boton.Classes.Add("plano");
        boton.Classes.Add("guia-cliente");
        boton.Bind(TagProperty, new Binding());
        boton.Content = CrearContenidoGuia("Nombre", "Codigo");
        return boton;
    }

    private static Grid CrearContenidoGuia(string rutaTexto, string rutaEtiqueta)
    {
        var grilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var texto = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        texto.Bind(TextBlock.TextProperty, new Binding(rutaTexto));
        grilla.Children.Add(texto);

        var etiqueta = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(etiqueta, 1);
        etiqueta.Classes.Add("label");
        etiqueta.Bind(TextBlock.TextProperty, new Binding(rutaEtiqueta));
        grilla.Children.Add(etiqueta);

        return grilla;
    }

    private static TextBox CrearCajaNumerica(string ruta, double ancho)
    {
        var caja = new TextBox
        {
            Width = ancho,
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(4, 2, 4, 2)
        };
        // The path resolves against the row item, so an item without that property leaves the box
        // empty.
        caja.Bind(TextBox.TextProperty, new Binding(ruta));
        return caja;
    }
}
