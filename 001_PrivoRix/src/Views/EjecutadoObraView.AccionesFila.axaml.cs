/*
 * Builds, in code rather than markup, the controls shown for each row of the view: a horizontal
 * strip of five icon buttons and a rounded status badge. Both rely on the row's data context. Each
 * button's visibility follows a boolean property named for that button, and the badge takes its
 * text and colours from the row.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PrivoRix.Models;

namespace PrivoRix.Views;

public partial class EjecutadoObraView : UserControl
{
    private Control CrearAccionesFila()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        // Buttons appear left to right in the order they are added. Each gets style classes, the
        // row property that decides whether it shows, a tooltip and an icon resource key.
        panel.Children.Add(CrearBotonFila(new[] { "fila", "azul", "lu-marcar" }, "PuedeMarcar", "Marcar ejecutado", "IconOk"));
        panel.Children.Add(CrearBotonFila(new[] { "fila", "verde", "lu-visar" }, "PuedeVisar", "Visar", "IconEscudoOk"));
        panel.Children.Add(CrearBotonFila(new[] { "fila", "lu-desvisar" }, "PuedeQuitarVisado", "Quitar visado", "IconHistorial"));
        panel.Children.Add(CrearBotonFila(new[] { "fila", "lu-foto" }, "PuedeFoto", "Foto", "IconImagen"));
        panel.Children.Add(CrearBotonFila(new[] { "fila", "rojo", "lu-deshacer" }, "PuedeDeshacer", "Deshacer", "IconAnular"));

        return panel;
    }

    private Button CrearBotonFila(string[] clases, string propiedadVisible, string tip, string icono)
    {
        var boton = new Button();
        foreach (var clase in clases)
            boton.Classes.Add(clase);

        // A Binding with no path targets the data context itself, so Tag holds the row object the
        // button is shown for.
        boton.Bind(Control.TagProperty, new Binding());
        boton.Bind(Visual.IsVisibleProperty, new Binding(propiedadVisible));
        ToolTip.SetTip(boton, tip);

        // If the resource key is not found or is not a Geometry, the cast gives null and the
        // button shows no icon.
        boton.Content = new PathIcon
        {
            Data = this.FindResource(icono) as Geometry,
            Width = 14,
            Height = 14
        };

        return boton;
    }

    private Control CrearEstadoInsignia()
    {
        var borde = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(6, 0, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        borde.Bind(Border.BackgroundProperty, new Binding("EstadoFondo"));

        var texto = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        texto.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("EstadoColor"));

        borde.Child = texto;
        return borde;
    }
}
