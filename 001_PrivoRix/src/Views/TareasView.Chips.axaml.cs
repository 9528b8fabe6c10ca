/*
 * Builds the templates for showing a collection of items in code: a horizontal panel that wraps, a
 * chip that shows each item's text with a person icon, and a checkbox for each item's name and
 * selection state. The chip's colours come from the "Acento" and "AcentoSuave" resources.
 */
namespace PrivoRix.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public partial class TareasView : UserControl
{
    public TareasView()
    {
        // Loads the control tree declared in the paired markup.
        InitializeComponent();
    }

    // Panel for the items: a horizontal row that wraps.
    private static ITemplate<Panel?> CrearPanelEnFila()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
    }

    // Chip with a person icon and the text of the item.
    private IDataTemplate CrearPlantillaChip()
    {
        return new FuncDataTemplate<object>((item, scope) =>
        {
            var icono = new PathIcon
            {
                Data = this.FindResource("CrmPersona") as Geometry,
                Width = 10,
                Height = 10
            };
            // Binding to the resource observable, rather than reading the value once, updates the
            // colour when the resource changes.
            icono.Bind(TemplatedControl.ForegroundProperty, icono.GetResourceObservable("Acento"));

            var texto = new TextBlock();
            // A binding with no path targets the DataContext, which is the item itself.
            texto.Bind(TextBlock.TextProperty, new Binding());
            texto.Bind(TextBlock.ForegroundProperty, texto.GetResourceObservable("Acento"));

            var fila = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            fila.Children.Add(icono);
            fila.Children.Add(texto);

            var chip = new Border
            {
                Margin = new Thickness(0, 2, 6, 0),
                Child = fila
            };
            // The "chip" class lets styles target these borders.
            chip.Classes.Add("chip");
            chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("AcentoSuave"));
            return chip;
        });
    }

    // Checkbox bound to the item's name and selection state.
    private static IDataTemplate CrearPlantillaCasilla()
    {
        return new FuncDataTemplate<object>((item, scope) =>
        {
            var casilla = new CheckBox();
            casilla.Bind(ContentControl.ContentProperty, new Binding("Nombre"));
            // IsChecked binds two-way by default, so ticking the box writes back to Seleccionado.
            casilla.Bind(ToggleButton.IsCheckedProperty, new Binding("Seleccionado"));
            casilla.Margin = new Thickness(0, 0, 10, 0);
            return casilla;
        });
    }
}
