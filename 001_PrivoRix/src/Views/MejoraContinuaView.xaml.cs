/*
 * Builds in code, not XAML, the row shown for one action: a three-column grid whose check box,
 * texts and remove button all bind to the row's data context. The row therefore shows nothing
 * until it is given a data context, such as an item of a list. Handlers can recover the action
 * from the Tag of the check box or the button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class MejoraContinuaView : UserControl
{
    /// <summary>
    /// Fila de una acción de la idea: casilla de hecha, texto con su
    /// color, detalle (solo si lo hay) y botón para quitarla. La casilla
    /// y el botón llevan en Tag la propia acción.
    /// </summary>
    private Control ConstruirFilaAccion()
    {
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var hecha = new CheckBox();
        fila.Children.Add(hecha);
        hecha.Classes.Add("mc-hecha");
        // A binding with no path gives the data context itself, not one of its properties.
        hecha.Bind(Control.TagProperty, new Binding());
        // One-way, so a click never writes Hecha back; the box follows the source.
        hecha.Bind(ToggleButton.IsCheckedProperty, new Binding("Hecha") { Mode = BindingMode.OneWay });
        hecha.VerticalAlignment = VerticalAlignment.Center;

        var textos = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(textos, 1);
        fila.Children.Add(textos);

        var texto = new TextBlock();
        textos.Children.Add(texto);
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
        texto.TextWrapping = TextWrapping.Wrap;

        var detalle = new TextBlock();
        textos.Children.Add(detalle);
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Classes.Add("label");
        detalle.Bind(Visual.IsVisibleProperty, new Binding("Detalle.Length"));

        var quitar = new Button();
        Grid.SetColumn(quitar, 2);
        fila.Children.Add(quitar);
        quitar.Classes.Add("icono");
        quitar.Classes.Add("plano");
        quitar.Classes.Add("mc-quitar-acc");
        quitar.Bind(Control.TagProperty, new Binding());
        quitar.Padding = new Thickness(6, 2, 6, 2);
        ToolTip.SetTip(quitar, "Quitar");

        var icono = new PathIcon { Width = 11, Height = 11 };
        // If the resource is missing or is not a Geometry, the icon stays empty, but the button
        // still has its tooltip.
        if (this.TryFindResource("IconQuitar", out var recurso) && recurso is Geometry geometria)
            icono.Data = geometria;
        quitar.Content = icono;

        return fila;
    }
}
