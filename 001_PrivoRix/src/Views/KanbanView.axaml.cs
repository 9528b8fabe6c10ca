/*
 * Code-behind for a kanban view that creates its own view model and turns bubbling button clicks
 * and key presses into view-model calls. Clicks are dispatched by the type of the button's Tag and
 * its CommandParameter string. Escape closes the open card, and Enter in the text box named
 * "Lector" runs the scan command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class KanbanView : UserControl
    {
        public KanbanView()
        {
            InitializeComponent();
            DataContext = new KanbanViewModel();
            // The final true lets key presses that a child, such as a TextBox, already handled
            // still reach this handler.
            AddHandler(KeyDownEvent, AlPresionarTecla, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            AddHandler(Button.ClickEvent, AlHacerClic, Avalonia.Interactivity.RoutingStrategies.Bubble);
        }

        // Los botones de cada kanban y de las sugerencias de producto llevan su fila en Tag.
        private void AlHacerClic(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not KanbanViewModel vm || e.Source is not Button b) return;
            switch (b.Tag)
            {
                case LazoKanbanRow r when b.CommandParameter is "vaciar": vm.Vaciar(r); break;
                case LazoKanbanRow r when b.CommandParameter is "reponer": vm.Reponer(r); break;
                case LazoKanbanRow r when b.CommandParameter is "imprimir": vm.ImprimirTarjetas(r); break;
                case LazoKanbanRow r when b.CommandParameter is "editar": vm.Editar(r); break;
                case SugerenciaMov s: vm.ElegirProducto(s); break;
                // Unmatched buttons return without setting Handled, so their click keeps bubbling
                // to outer handlers.
                default: return;
            }
            e.Handled = true;
        }

        private void AlPresionarTecla(object? sender, KeyEventArgs e)
        {
            if (DataContext is not KanbanViewModel vm) return;
            // Escape is consumed only while the card is open; otherwise the check falls through to
            // Enter.
            if (e.Key == Key.Escape && vm.FichaAbierta) { vm.FichaAbierta = false; e.Handled = true; return; }
            if (e.Key == Key.Enter && e.Source is TextBox tb && tb.Name == "Lector")
            { vm.EscanearCommand.Execute(null); e.Handled = true; }
        }
    }
}
