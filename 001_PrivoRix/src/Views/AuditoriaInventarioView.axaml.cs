/*
 * Keyboard handlers that turn Enter and Escape presses into view-model commands, ignoring keys
 * when the DataContext is not the audit view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class AuditoriaInventarioView : UserControl
{
    private void OnBuscarAuditoriaOperariosKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter refreshes the list; the event is left unhandled.
        if (e.Key == Key.Enter && DataContext is AuditoriaInventarioViewModel vm)
        {
            vm.ActualizarCommand.Execute(null);
        }
    }

    private void OnCentroAuditoriaKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not AuditoriaInventarioViewModel vm) return;

        if (e.Key == Key.Escape)
        {
            // Each Escape closes one layer, the confirmation before the detail; otherwise the key
            // keeps bubbling.
            if (vm.ConfirmAplicarAbierto) { vm.CancelarAplicarCommand.Execute(null); e.Handled = true; }
            else if (vm.DetalleAbierto) { vm.CerrarDetalleCommand.Execute(null); e.Handled = true; }
        }
    }
}
