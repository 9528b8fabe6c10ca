/*
 * Builds, in code, the pieces for showing boards as chips: two panel templates that lay items out
 * either wrapping or in one horizontal row, and an item template that makes one button per item.
 * The button takes all its data through bindings against the item's Elegido flag and Tablero
 * properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class TablerosView : UserControl
{
    public TablerosView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static readonly FuncTemplate<Panel?> PanelTablerosEnRejilla =
        new(() => new WrapPanel());

    /// <summary>
    /// Both lambda arguments are ignored, so each chip is built the same way and gets its values
    /// only from bindings on its DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaChipTablero =
        new((_, _) => CrearChipTablero());

    private static readonly FuncTemplate<Panel?> PanelTablerosEnFila =
        new(() => CrearPanelEnFila());

    private static Control CrearChipTablero()
    {
        var boton = new Button();
        boton.Classes.Add("chip-tablero");
        boton.Classes.Add("elegir-tablero");
        // Adds the "elegido" class while the bound Elegido is true, so styles can mark the chosen
        // board.
        boton.BindClass("elegido", new Binding("Elegido"), null!);
        // Tag holds the board object itself, so code handling the button can tell which board it
        // stands for.
        boton.Bind(TagProperty, new Binding("Tablero"));
        boton.Bind(ToolTip.TipProperty, new Binding("Tablero.Descripcion"));

        var icono = new PathIcon { Width = 13, Height = 13 };
        icono.Bind(PathIcon.DataProperty, new Binding("Tablero.Icono"));

        var texto = new TextBlock { FontSize = 12.5 };
        texto.Bind(TextBlock.TextProperty, new Binding("Tablero.Nombre"));

        boton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children = { icono, texto }
        };
        return boton;
    }

    private static Panel CrearPanelEnFila()
    {
        var panel = new StackPanel();
        // Template priority lets a style or local value still override the horizontal orientation.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }
}
