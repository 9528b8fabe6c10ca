/*
 * Builds, in code, the control tree for one row of the series list: a bottom-bordered grid with
 * two stacked texts on the left and two buttons on the right. The texts bind to Descripcion and
 * Detalle of the row's data context. Each button binds its Tag to that data context and carries
 * its own class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.Views;

/// <summary>
/// Fila de series de un ítem.
/// </summary>
public partial class SeriesView : UserControl
{
    /// <summary>
    /// Item and scope are ignored. Every row gets a fresh tree from CrearFilaSerie, and the item
    /// reaches it only through the DataContext bindings.
    /// </summary>
    private static readonly FuncDataTemplate<object> FilaSerieTemplate =
        new FuncDataTemplate<object>((item, scope) => CrearFilaSerie());

    private static Control CrearFilaSerie()
    {
        var borde = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(2, 5, 2, 5)
        };
        // Binding to the resource observable keeps the brush in step with the "LineaSuave"
        // resource. With only a bottom thickness, it draws a separator under each row.
        borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));

        // The star column takes the leftover width for the texts, and the two Auto columns shrink
        // to fit their buttons.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        borde.Child = grid;

        var textos = new StackPanel { Spacing = 1 };
        grid.Children.Add(textos);

        var descripcion = new TextBlock { FontWeight = FontWeight.SemiBold };
        descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        textos.Children.Add(descripcion);

        var detalle = new TextBlock { FontSize = 11.5 };
        detalle.Classes.Add("label");
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        textos.Children.Add(detalle);

        var editar = new Button
        {
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "Cambiar", FontSize = 12 }
        };
        Grid.SetColumn(editar, 1);
        editar.Classes.Add("chico");
        editar.Classes.Add("se-editar");
        // A path-less Binding yields the DataContext itself, so Tag holds the row's item.
        editar.Bind(Control.TagProperty, new Binding());
        grid.Children.Add(editar);

        var quitar = new Button
        {
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "✕" }
        };
        Grid.SetColumn(quitar, 2);
        quitar.Classes.Add("plano");
        quitar.Classes.Add("se-quitar");
        // Same whole-item Tag as the edit button. The class differs, se-quitar instead of
        // se-editar.
        quitar.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(quitar, "Deja de numerar este producto (las unidades ya numeradas se quedan)");
        grid.Children.Add(quitar);

        return borde;
    }
}
