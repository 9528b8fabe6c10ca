/*
 * Builds item templates in code for a panel of named block buttons and for groups of markers.
 * Block buttons flow in a wrap panel and each keeps its whole data item in Tag. A group shows its
 * title above a nested list of markers, and each marker row shows a code, a detail and a coloured
 * status pill. All templates are static, so every instance of the control shares them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ContratosModales : UserControl
{
    public ContratosModales() => InitializeComponent();

    private static readonly FuncTemplate<Panel?> PanelBloques = new(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> PlantillaBloque = new((item, _) =>
    {
        // A Binding with no path binds Tag to the item itself, so code holding the button can
        // reach the full item and not just its shown name.
        var boton = new Button
        {
            [!Control.TagProperty] = new Binding(),
            [!ContentControl.ContentProperty] = new Binding("Nombre"),
        };
        boton.Classes.Add("bloque");
        return boton;
    });

    private static readonly FuncDataTemplate<object> PlantillaGrupo = new((item, _) =>
    {
        var titulo = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Titulo"),
        };
        titulo.Classes.Add("grupo");

        // PlantillaMarcador is declared below, but the lambda reads it only when a group is built,
        // after static initialization has finished, so it is not null here.
        return new StackPanel
        {
            Children =
            {
                titulo,
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Marcadores"),
                    ItemTemplate = PlantillaMarcador,
                },
            },
        };
    });

    private static readonly FuncDataTemplate<MarcadorContratoItem> PlantillaMarcador = new((item, _) =>
    {
        var textos = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Codigo"),
                    FontSize = 11,
                    FontFamily = new FontFamily("Menlo, Consolas, monospace"),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Detalle"),
                    FontSize = 10.5,
                    Opacity = 0.65,
                },
            },
        };
        Grid.SetColumn(textos, 0);

        var pastilla = new Border
        {
            [!Border.BackgroundProperty] = new Binding("Fondo"),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Estado"),
            },
        };
        pastilla.Classes.Add("pill");
        Grid.SetColumn(pastilla, 1);

        // With "*,Auto" the texts take all remaining width and the pill sizes to its status text
        // at the right edge; the bottom margin of 3 spaces consecutive rows.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 3),
            Children = { textos, pastilla },
        };
    });
}
