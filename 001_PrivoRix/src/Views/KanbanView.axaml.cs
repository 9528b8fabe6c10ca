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
            // Registered with handledEventsToo, so Escape and Enter still arrive after a child
            // control such as the scanner TextBox has already marked the key event handled.
            AddHandler(KeyDownEvent, AlPresionarTecla, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        }

        private void AlPresionarTecla(object? sender, KeyEventArgs e)
        {
            if (DataContext is not KanbanViewModel vm) return;
            // Escape closes the form only while it is open; otherwise it passes through unhandled.
            if (e.Key == Key.Escape && vm.FichaAbierta) { vm.FichaAbierta = false; e.Handled = true; return; }
            // Enter runs the scan only when it comes from the box named "Lector", so Enter in the
            // form's fields never triggers a scan.
            if (e.Key == Key.Enter && e.Source is TextBox tb && tb.Name == "Lector")
            { vm.EscanearCommand.Execute(null); e.Handled = true; }
        }
    }
}
