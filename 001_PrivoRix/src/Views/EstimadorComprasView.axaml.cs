/*
 * Forwards user input on this Avalonia control to its view model: a double-clicked row opens its
 * detail, Enter runs the query, and a helper closes the topmost open layer. Each handler does
 * nothing unless DataContext is an EstimadorComprasViewModel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class EstimadorComprasView : UserControl
    {
        private static Action<object>? _accionFila;

        private void OnDoubleClick(object? fila)
        {
            if (fila is EstimadorRow er)
            {
                if (DataContext is EstimadorComprasViewModel vm) vm.AbrirDetalle(er);
            }
        }

        // Devuelve true si cerró algo y debe consumirse el evento.
        private bool CerrarCapaSuperior()
        {
            if (DataContext is not EstimadorComprasViewModel vm) return false;
            // Checks run from the top layer down: dialog, then sub-purchase, sub-entry, and modal.
            // Only the first open one closes, so repeated calls peel layers one at a time.
            if (vm.Dialogo.Abierto) { vm.Dialogo.NoCommand.Execute(null); return true; }
            if (vm.SubCompraAbierta) { vm.CerrarSubCompraCommand.Execute(null); return true; }
            if (vm.SubEntradaAbierta) { vm.CerrarSubEntradaCommand.Execute(null); return true; }
            if (vm.ModalAbierto) { vm.CerrarModalCommand.Execute(null); return true; }
            return false;
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is EstimadorComprasViewModel vm)
            {
                vm.ConsultarCommand.Execute(null);
                // Marking the event handled keeps Enter from reaching other handlers once the
                // query has run.
                e.Handled = true;
            }
        }
    }
}
