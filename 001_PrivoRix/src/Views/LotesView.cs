/*
 * Builds in code the cells of three lot-list columns: the code with a status badge, a warning, and
 * the action buttons. Each cell's contents come from bindings to properties of the row's data
 * context, looked up by name. Each action button's Tag is bound to the whole row item, and each
 * button gets its own "lo-" style class. Together these let a click be traced to both its action
 * and its row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class LotesView : UserControl
{
    /// <summary>
    /// Shows the row's Codigo followed by a rounded status badge whose background, text, text color
    /// and visibility all come from row bindings.
    /// </summary>
    private Control CrearCeldaCodigo()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6.0,
            Margin = new Thickness(8.0, 0.0, 8.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var codigo = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));
        panel.Children.Add(codigo);

        var insignia = new Border
        {
            CornerRadius = new CornerRadius(8.0),
            Padding = new Thickness(7.0, 1.0, 7.0, 1.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        insignia.Bind(Border.BackgroundProperty, new Binding("EstadoFondo"));
        // When TieneEstado is false the badge is not visible, so the row shows only the code.
        insignia.Bind(Visual.IsVisibleProperty, new Binding("TieneEstado"));

        var estado = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11.5
        };
        estado.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
        estado.Bind(TextBlock.ForegroundProperty, new Binding("EstadoColor"));
        insignia.Child = estado;
        panel.Children.Add(insignia);

        return panel;
    }

    /// <summary>
    /// Caps the warning at 220 units wide and trims it with an ellipsis.
    /// </summary>
    private Control CrearCeldaAviso()
    {
        var aviso = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(8.0, 0.0, 8.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 220.0
        };
        aviso.Bind(TextBlock.TextProperty, new Binding("Aviso"));
        // Follows the TextoPeligro resource through an observable, so the color updates if that
        // resource changes.
        aviso.Bind(TextBlock.ForegroundProperty, aviso.GetResourceObservable("TextoPeligro"));
        // The tooltip binds the same Aviso, so text cut off by the ellipsis can still be read in
        // full.
        aviso.Bind(ToolTip.TipProperty, new Binding("Aviso"));
        return aviso;
    }

    private Control CrearCeldaAcciones()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2.0,
            Margin = new Thickness(4.0, 2.0, 4.0, 2.0)
        };

        var rastrear = new Button
        {
            Padding = new Thickness(7.0, 3.0, 7.0, 3.0)
        };
        rastrear.Classes.Add("icono");
        rastrear.Classes.Add("plano");
        rastrear.Classes.Add("lo-rastrear");
        // A Binding with no path targets the data context itself, so Tag holds the row item rather
        // than one of its properties.
        rastrear.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(rastrear, "Rastrear este lote");
        // If IconBuscar is missing or is not a Geometry, the "as" cast gives null and the button
        // shows no icon.
        rastrear.Content = new PathIcon
        {
            Data = this.FindResource("IconBuscar") as Geometry,
            Width = 12.0,
            Height = 12.0
        };
        panel.Children.Add(rastrear);

        var editar = new Button
        {
            Padding = new Thickness(7.0, 3.0, 7.0, 3.0)
        };
        editar.Classes.Add("icono");
        editar.Classes.Add("plano");
        editar.Classes.Add("lo-editar");
        editar.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(editar, "Abrir");
        editar.Content = new PathIcon
        {
            Data = this.FindResource("IconEditar") as Geometry,
            Width = 12.0,
            Height = 12.0
        };
        panel.Children.Add(editar);

        var retener = new Button
        {
            Padding = new Thickness(8.0, 3.0, 8.0, 3.0)
        };
        retener.Classes.Add("rojo");
        retener.Classes.Add("lo-retener");
        retener.Bind(Control.TagProperty, new Binding());
        // Whether Retener appears depends only on the row's PuedeRetener flag; Liberar below works
        // the same way with PuedeLiberar.
        retener.Bind(Visual.IsVisibleProperty, new Binding("PuedeRetener"));
        ToolTip.SetTip(retener, "Retener por calidad: no se usa hasta liberarlo");
        retener.Content = new TextBlock
        {
            Text = "Retener",
            FontSize = 11.5
        };
        panel.Children.Add(retener);

        var liberar = new Button
        {
            Padding = new Thickness(8.0, 3.0, 8.0, 3.0)
        };
        liberar.Classes.Add("verde");
        liberar.Classes.Add("lo-liberar");
        liberar.Bind(Control.TagProperty, new Binding());
        liberar.Bind(Visual.IsVisibleProperty, new Binding("PuedeLiberar"));
        ToolTip.SetTip(liberar, "Liberar: vuelve a estar disponible");
        liberar.Content = new TextBlock
        {
            Text = "Liberar",
            FontSize = 11.5
        };
        panel.Children.Add(liberar);

        return panel;
    }
}
