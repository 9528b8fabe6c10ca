/*
 * Code-behind that passes row openings and Escape presses to the PedidosOnlineViewModel in
 * DataContext.
 */
using Avalonia.Controls;
using PrivoRix.ViewModels;
using System;

namespace PrivoRix.Views;

/// <summary>
/// Vista de Pedidos Online.
/// </summary>
public partial class PedidosOnlineView : UserControl
{
    private static Action<object>? _accionFila;

    /// <summary>
    /// Ignores rows that are not FilaPedido, and does nothing when DataContext is not the expected
    /// view model.
    /// </summary>
    private void AbrirFila(object fila)
    {
        if (fila is FilaPedido filaPedido)
        {
            if (DataContext is PedidosOnlineViewModel vm)
                vm.AbrirCommand.Execute(filaPedido);
        }
    }

    /// <summary>
    /// Returns true only when a modal was closed, so the host can tell the key was handled.
    /// </summary>
    private bool OnEscapeForHost()
    {
        if (!(DataContext is PedidosOnlineViewModel vm)) return false;
        // Checked in this order, so the batch, payment and void modals close before the main
        // modal, one per press.
        if (vm.ModalLoteAbierto) { vm.CancelarLoteCommand.Execute(null); return true; }
        if (vm.ModalPagoAbierto) { vm.CancelarPagoCommand.Execute(null); return true; }
        if (vm.ModalAnularAbierto) { vm.CancelarAnularCommand.Execute(null); return true; }
        if (vm.ModalAbierto) { vm.CerrarModalCommand.Execute(null); return true; }
        return false;
    }
}
