/*
 * Routes a row button click and the Escape and Enter keys to view-model commands, closing one open
 * popup per Escape press.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PrefacturaProduccionView : UserControl
{
    private void Entregar_Click(object? sender, RoutedEventArgs e)
    {
        // The clicked control's DataContext is the row it displays; nothing runs unless both it
        // and the view's DataContext have the expected types.
        if (sender is Control c && c.DataContext is PrefacturaRow r &&
            DataContext is PrefacturaProduccionViewModel vm)
            vm.AbrirEntregasCommand.Execute(r);
    }

    /// <summary>Escape: cierra los popups abiertos.</summary>
    private void OnEscapeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is PrefacturaProduccionViewModel vm)
        {
            // If several popups are open, one Escape closes only the first in this order: confirm,
            // deliveries, adjustment.
            if (vm.ConfirmAbierto)
            {
                vm.CancelarFacturarCommand.Execute(null);
                // Escape is marked handled only when a popup was closed.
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
        // Enter is never marked handled, so it keeps propagating after the search runs.
        if (e.Key == Key.Enter && DataContext is PrefacturaProduccionViewModel vm)
            vm.BuscarCommand.Execute(null);
    }
}
