/*
 * Builds in code two shared templates for a list of indicators. The first lays the items out in a
 * UniformGrid whose column count is bound to ColumnasIndicadores. The second shows each item's
 * Titulo and Detalle stacked on the left and its Valor on the right. Every binding is resolved
 * against the data context, so the items must expose these property names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;
using PrivoRix.Data;
using PrivoRix.Models;
using Avalonia.Layout;
using Avalonia.Threading;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    private static readonly ITemplate<Panel?> PanelIndicadores = new FuncTemplate<Panel?>(() =>
    {
        var panel = new UniformGrid();
        // The column count follows ColumnasIndicadores at run time instead of being fixed here.
        panel.Bind(UniformGrid.ColumnsProperty, new Binding("ColumnasIndicadores"));
        return panel;
    });

    private static readonly IDataTemplate PlantillaIndicador = new FuncDataTemplate<object>((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 7)
        };

        var textos = new StackPanel { Spacing = 1 };

        var titulo = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        textos.Children.Add(titulo);

        var detalle = new TextBlock
        {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        // The "label" class lets external styles format the detail line.
        detalle.Classes.Add("label");
        textos.Children.Add(detalle);

        grid.Children.Add(textos);

        var valor = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(valor, 1);
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        // The "alerta" class is present only while EnAlerta is true, so styles can highlight
        // values in alert.
        valor.BindClass("alerta", new Binding("EnAlerta"), null);
        grid.Children.Add(valor);

        return grid;
    });
}
