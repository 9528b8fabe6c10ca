/*
 * Builds, in code, the Avalonia controls for the cells of a row: a cancel button, a PDF guide
 * button, status and type badges, and right-aligned quantity and total texts. Each control binds
 * to properties of the row's DataContext, so it shows the values of whatever row it is placed in.
 * The two buttons bind Tag to the row object and carry style classes, so that a handler elsewhere
 * can tell which button and which row was clicked. The badges and texts share two static helpers
 * that take binding paths.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class MaterialesTerrenoView : UserControl
{
    // Botón de anular de la fila; el Tag lleva la propia fila.
    private Control CrearBotonAnular()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var boton = new Button();
        boton.Classes.Add("fila");
        boton.Classes.Add("rojo");
        boton.Classes.Add("re-anular");
        // A Binding with no path resolves to the DataContext itself, which is how Tag ends up
        // holding the row object.
        boton.Bind(TagProperty, new Binding());
        ToolTip.SetTip(boton, "Anular");
        // When PuedeAnular is false the button is hidden, but the wrapping panel still takes up
        // the cell.
        boton.Bind(IsVisibleProperty, new Binding("PuedeAnular"));
        boton.Content = new PathIcon
        {
            Data = this.FindResource("IconAnular") as Geometry,
            Width = 14,
            Height = 14
        };
        panel.Children.Add(boton);
        return panel;
    }

    /// <summary>
    /// The arguments are property paths on the row: EstadoFondo sets the background, EstadoTexto
    /// the text and EstadoColor the text colour.
    /// </summary>
    private Control CrearInsigniaEstado() =>
        CrearInsignia("EstadoFondo", "EstadoTexto", "EstadoColor");

    private Control CrearTextoCantidad() =>
        CrearTextoDerecha("CantidadTexto", "CantidadColor");

    private Control CrearTextoTotal() =>
        CrearTextoDerecha("TotalTexto", "TotalColor");

    // Botón que abre la guía en PDF; el Tag lleva la propia fila.
    private Control CrearBotonGuia()
    {
        var boton = new Button
        {
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(4, 2, 4, 2)
        };
        boton.Classes.Add("azul");
        boton.Classes.Add("gd-ver");
        boton.Bind(TagProperty, new Binding());
        ToolTip.SetTip(boton, "Ver la guía (PDF)");
        boton.Content = new PathIcon
        {
            Data = this.FindResource("IconDocumentoTexto") as Geometry,
            Width = 13,
            Height = 13
        };
        return boton;
    }

    private Control CrearInsigniaTipo() =>
        CrearInsignia("TipoFondo", "TipoTexto", "TipoColor");

    // Píldora redondeada con fondo, texto y color enlazados a la fila.
    private static Control CrearInsignia(string fondo, string texto, string color)
    {
        var borde = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(6, 0, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Paths are only resolved at runtime, so a misspelled name leaves the property unset
        // instead of causing a compile error.
        borde.Bind(Border.BackgroundProperty, new Binding(fondo));
        var bloque = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        bloque.Bind(TextBlock.TextProperty, new Binding(texto));
        bloque.Bind(TextBlock.ForegroundProperty, new Binding(color));
        borde.Child = bloque;
        return borde;
    }

    /// <summary>
    /// Shared by the quantity and total cells, so numbers line up on the right.
    /// </summary>
    private static Control CrearTextoDerecha(string texto, string color)
    {
        var bloque = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        bloque.Bind(TextBlock.TextProperty, new Binding(texto));
        bloque.Bind(TextBlock.ForegroundProperty, new Binding(color));
        return bloque;
    }
}
