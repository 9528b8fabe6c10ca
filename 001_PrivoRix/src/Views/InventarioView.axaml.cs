/*
 * Two key handlers pass Escape and Enter on to commands of the InventarioViewModel in DataContext,
 * and they mark the key handled only when a command runs.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class InventarioView : UserControl
    {
        public InventarioView() => InitializeComponent();

        /// <summary>Esc cierra el panel de detalle si está abierto.</summary>
        private void CerrarPanelConEscape(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // If DataContext is null or another type, or the panel is already closed, the handler
            // does nothing and leaves Escape unhandled for other handlers.
            if (DataContext is not InventarioViewModel vm || !vm.PanelAbierto) return;
            vm.CerrarPanelCommand.Execute(null);
            e.Handled = true;
        }

        /// <summary>Enter aplica el ajuste de stock.</summary>
        private void AjustarConEnter(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (DataContext is not InventarioViewModel vm) return;
            vm.AjustarCommand.Execute(null);
            e.Handled = true;
        }
    }
}
