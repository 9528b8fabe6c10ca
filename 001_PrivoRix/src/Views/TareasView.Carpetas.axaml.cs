/*
 * Builds, in code, the buttons that show folders in the central panel. Each button binds its icon,
 * colour, name and optional counter to its data item, so it follows changes to that item. There is
 * a variant with a counter chip, one without it, and a panel that lays the buttons out with no
 * gap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class TareasView : UserControl
{
    // Carpeta (lista / filtro del panel central) con icono, nombre y contador.
    private static Control CrearCarpetaConContador()
    {
        var boton = new Button();
        boton.Classes.Add("carpeta");
        // The "activa" style class is added or removed as the item's Activa value changes, so
        // styles can highlight the selected folder.
        boton.BindClass("activa", new Binding("Activa"), null!);
        // A Binding with no path binds to the data context itself, so Tag holds the folder item.
        boton.Bind(Control.TagProperty, new Binding());

        // The star column gives the name the leftover width, and its ellipsis trimming shortens it
        // before it can push the chip aside.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        boton.Content = grid;

        var fondoIcono = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(7), Margin = new Thickness(0, 0, 9, 0) };
        fondoIcono.Bind(Border.BackgroundProperty, new Binding("Color"));
        var icono = new PathIcon { Width = 12, Height = 12, Foreground = Brushes.White };
        icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
        fondoIcono.Child = icono;
        grid.Children.Add(fondoIcono);

        var nombre = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(nombre, 1);
        nombre.Classes.Add("nombre");
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        grid.Children.Add(nombre);

        var chip = new Border();
        Grid.SetColumn(chip, 2);
        chip.Classes.Add("chip");
        // When TieneContador is false the chip is hidden and its Auto column shrinks to zero
        // width.
        chip.Bind(Visual.IsVisibleProperty, new Binding("TieneContador"));
        var contador = new TextBlock { FontWeight = FontWeight.SemiBold };
        contador.Bind(TextBlock.TextProperty, new Binding("ContadorTx"));
        chip.Child = contador;
        grid.Children.Add(chip);

        return boton;
    }

    // Carpeta sin contador: solo icono y nombre.
    private static Control CrearCarpeta()
    {
        var boton = new Button();
        boton.Classes.Add("carpeta");
        boton.BindClass("activa", new Binding("Activa"), null!);
        boton.Bind(Control.TagProperty, new Binding());

        // This is the same layout without the chip column, and the name has no trimming here.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        boton.Content = grid;

        var fondoIcono = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(7), Margin = new Thickness(0, 0, 9, 0) };
        fondoIcono.Bind(Border.BackgroundProperty, new Binding("Color"));
        var icono = new PathIcon { Width = 12, Height = 12, Foreground = Brushes.White };
        icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
        fondoIcono.Child = icono;
        grid.Children.Add(fondoIcono);

        var nombre = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(nombre, 1);
        nombre.Classes.Add("nombre");
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        grid.Children.Add(nombre);

        return boton;
    }

    // Panel que reparte las carpetas, pegadas unas a otras.
    private static Control CrearPanelCarpetas()
    {
        var panel = new PanelTablero();
        // At Template priority, the zero gap is only a default that a local value can still
        // override.
        panel.SetValue(PanelTablero.SeparacionProperty, 0d, BindingPriority.Template);
        return panel;
    }
}
