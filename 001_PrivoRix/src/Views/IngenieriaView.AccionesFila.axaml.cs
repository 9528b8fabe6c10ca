/*
 * Builds each row's action cell as a data template, creating a new horizontal panel of open,
 * approve and remove buttons whose Tag holds the row's item, with approve and remove visibility
 * bound to the item's PuedeAprobar and EsBorrador.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace PrivoRix.Views;

public partial class IngenieriaView : UserControl
{
    // Acciones de cada fila: abrir, aprobar y quitar el borrador.
    public static readonly FuncDataTemplate<object> PlantillaAccionesFila =
        new((_, _) => CrearAccionesFila());

    /// <summary>
    /// Each call returns a fresh control tree, so rows share no buttons; the template ignores its
    /// arguments and relies on the inherited data context.
    /// </summary>
    private static Control CrearAccionesFila()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(4, 2, 4, 2)
        };

        var abrir = new Button
        {
            Padding = new Thickness(8, 3, 8, 3),
            Content = new TextBlock { Text = "Abrir", FontSize = 11.5 }
        };
        abrir.Classes.Add("ig-abrir");
        // A path-less binding targets the data context itself, so Tag holds the whole row item
        // rather than one property.
        abrir[!Control.TagProperty] = new Binding();
        panel.Children.Add(abrir);

        var aprobar = new Button
        {
            Padding = new Thickness(8, 3, 8, 3),
            Content = new TextBlock { Text = "Aprobar", FontSize = 11.5 }
        };
        aprobar.Classes.Add("verde");
        aprobar.Classes.Add("ig-aprobar");
        aprobar[!Control.TagProperty] = new Binding();
        aprobar[!Visual.IsVisibleProperty] = new Binding("PuedeAprobar");
        panel.Children.Add(aprobar);

        var icono = new PathIcon { Width = 11, Height = 11 };
        // Binding to the resource observable keeps the icon's geometry updated if that resource
        // changes after creation.
        icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconQuitar"));

        var quitar = new Button
        {
            Padding = new Thickness(6, 2, 6, 2),
            Content = icono
        };
        quitar.Classes.Add("icono");
        quitar.Classes.Add("plano");
        quitar.Classes.Add("ig-quitar-r");
        quitar[!Control.TagProperty] = new Binding();
        quitar[!Visual.IsVisibleProperty] = new Binding("EsBorrador");
        ToolTip.SetTip(quitar, "Quitar el borrador");
        panel.Children.Add(quitar);

        return panel;
    }
}
