using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Manejadores de PrefacturaProduccionView.axaml.cs (esa pieza repite Entregar_Click de
/// PrefacturaProduccionView.Eventos.axaml.cs).
/// </summary>
public partial class PrefacturaProduccionView : UserControl
{
    /// <summary>Escape: cierra los popups abiertos.</summary>
    private void OnEscapeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is PrefacturaProduccionViewModel vm)
        {
            // Only one dialog closes per Escape press, checked in this order, so the billing
            // confirmation goes first even when another dialog is also open.
            if (vm.ConfirmAbierto)
            {
                vm.CancelarFacturarCommand.Execute(null);
                // Handled is set only when a dialog was closed, so an Escape that closes nothing
                // keeps propagating.
                e.Handled = true;
            }
            else if (vm.EntregasAbierto)
            {
                vm.CerrarEntregasCommand.Execute(null);
                e.Handled = true;
            }
            else if (vm.AjusteAbierto)
            {
                vm.CancelarAjusteCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    /// <summary>Enter: buscar.</summary>
    private void OnEnterKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is PrefacturaProduccionViewModel vm)
            vm.BuscarCommand.Execute(null);
    }
}
