/*
 * Builds the per-row controls of a list in this view in code: a strip of four icon buttons and a
 * status badge. Buttons and badge read the row's DataContext through bindings by property name, so
 * the row item must expose EsPendiente, PuedeReabrir, EstadoFondo, EstadoTexto and EstadoColor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class GestionTerrenoView : UserControl
{
    private Control CrearAccionesFila()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        panel.Children.Add(CrearBotonFila(new[] { "fila", "re-abrir" }, "Ver", "IconConsulta", null));
        // Aprobar and Rechazar share the EsPendiente path, so they always show or hide together.
        panel.Children.Add(CrearBotonFila(new[] { "fila", "verde", "re-aprobar" }, "Aprobar", "IconOk", "EsPendiente"));
        panel.Children.Add(CrearBotonFila(new[] { "fila", "rojo", "re-rechazar" }, "Rechazar", "IconQuitar", "EsPendiente"));
        panel.Children.Add(CrearBotonFila(new[] { "fila", "re-reabrir" }, "Reabrir", "IconConsulta", "PuedeReabrir"));

        return panel;
    }

    private Button CrearBotonFila(string[] clases, string tip, string icono, string? rutaVisible)
    {
        var boton = new Button();
        foreach (var clase in clases)
            boton.Classes.Add(clase);

        // An empty Binding puts the whole DataContext in Tag, so the button carries its row item.
        boton.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(boton, tip);

        // A null path leaves the button always visible, as for Ver.
        if (rutaVisible != null)
            boton.Bind(Visual.IsVisibleProperty, new Binding(rutaVisible));

        // A missing key or a resource that is not a Geometry leaves Data null, giving an empty
        // icon.
        boton.Content = new PathIcon
        {
            Data = this.FindResource(icono) as Geometry,
            Width = 14,
            Height = 14
        };

        return boton;
    }

    private static Control CrearInsigniaEstado()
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
