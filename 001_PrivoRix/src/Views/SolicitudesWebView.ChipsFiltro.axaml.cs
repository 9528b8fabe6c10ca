/*
 * Builds the request view's row and filter-chip controls in code, and moves focus to the reply box
 * when the view model starts drafting. The constructor watches for each new
 * SolicitudesWebViewModel data context and listens for Redactando turning true. The static
 * factories create unbound controls whose bindings resolve by property name against whatever data
 * context each control later receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class SolicitudesWebView : UserControl
{
    public SolicitudesWebView()
    {
        InitializeComponent();
        // Each time the data context becomes a SolicitudesWebViewModel, a new PropertyChanged
        // handler is attached to that view model.
        DataContextChanged += (_, __) =>
        {
            if (DataContext is SolicitudesWebViewModel vm)
            {
                vm.PropertyChanged += (_, a) =>
                {
                    // Only a change to true triggers focusing; the call is queued on the UI thread
                    // rather than run inside the change notification.
                    if (a.PropertyName == nameof(vm.Redactando) && vm.Redactando)
                    {
                        // GOTCHA: cuando se abre el editor de respuesta, el foco debe ir
                        // al TextBox de respuesta.
                        Dispatcher.UIThread.Post(() => RespuestaBox.Focus());
                    }
                };
            }
        };
    }

    // Panel de los chips de filtro.
    internal static Control CrearPanelChips() => new WrapPanel();

    // Chip de filtro: nombre y contador con color de estado.
    internal static Control CrearChip()
    {
        // The right and bottom margins space the chips apart as they wrap inside the panel from
        // CrearPanelChips.
        var chip = new Button { Margin = new Thickness(0, 0, 8, 4) };
        chip.Classes.Add("chip");
        chip.BindClass("activo", new Binding("Activo"), null);
        chip.Bind(Button.CommandProperty, new Binding("SeleccionarCommand"));

        var nombre = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var pill = new Border();
        pill.Classes.Add("pill");
        // Each Estilo flag toggles its own colour class independently, so the pill's colour comes
        // from whichever flags are true.
        pill.BindClass("ambar", new Binding("Estilo.Ambar"), null);
        pill.BindClass("azul", new Binding("Estilo.Azul"), null);
        pill.BindClass("verde", new Binding("Estilo.Verde"), null);
        pill.BindClass("rojo", new Binding("Estilo.Rojo"), null);
        pill.BindClass("gris", new Binding("Estilo.Gris"), null);

        var cuenta = new TextBlock();
        cuenta.Bind(TextBlock.TextProperty, new Binding("Cuenta"));
        pill.Child = cuenta;

        chip.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children = { nombre, pill }
        };
        return chip;
    }

    // Casilla de selección de fila.
    internal static Control CrearCasillaSeleccion()
    {
        var casilla = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MinHeight = 18,
            Padding = new Thickness(0),
            Margin = new Thickness(0)
        };
        // IsChecked binds two-way by default in Avalonia, so ticking the box writes back to
        // Seleccionado.
        casilla.Bind(CheckBox.IsCheckedProperty, new Binding("Seleccionado"));
        return casilla;
    }

    // Entrada con título y detalle atenuado.
    internal static Control CrearEntrada()
    {
        var titulo = new TextBlock { FontSize = 12 };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));

        // The smaller size and 0.6 opacity make the detail line visibly secondary to the title.
        var detalle = new TextBlock { FontSize = 10.5, Opacity = 0.6 };
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));

        return new StackPanel
        {
            Margin = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { titulo, detalle }
        };
    }
}
