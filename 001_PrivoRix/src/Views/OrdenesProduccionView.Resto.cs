using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    /// <summary>
    /// Manejadores de OrdenesProduccionView.cs (esa pieza repite RefrescarPildoras de
    /// OrdenesProduccionView.Eventos.cs).
    /// </summary>
    public partial class OrdenesProduccionView : UserControl
    {
        private void OnNotasPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter &&
                DataContext is OrdenesProduccionViewModel vm)
            {
                // Only the first open dialog in this order is closed per Enter press; undo takes
                // priority over delivery, confirmations, then the general modal.
                if (vm.DeshacerAbierto)
                {
                    vm.CancelarDeshacerCommand.Execute(null);
                    // Marking handled stops Enter from reaching the notes control or other
                    // handlers once a dialog was closed.
                    e.Handled = true;
                }
                else if (vm.EntregaAbierta)
                {
                    vm.CerrarEntregaCommand.Execute(null);
                    e.Handled = true;
                }
                else if (vm.ConfirmGenerar)
                {
                    vm.CancelarGenerarCommand.Execute(null);
                    e.Handled = true;
                }
                else if (vm.ConfirmAnular)
                {
                    vm.CancelarAnularCommand.Execute(null);
                    e.Handled = true;
                }
                else if (vm.ConfirmTerminar)
                {
                    vm.CancelarTerminarCommand.Execute(null);
                    e.Handled = true;
                }
                else if (vm.ModalAbierto)
                {
                    vm.CerrarModalCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }

        private void OnNotasTapped(object? sender, TappedEventArgs e)
        {
            // The tap source may be a cell child, so ancestors are walked to the nearest
            // DataGridRow; taps outside a row do nothing.
            if (DataContext is OrdenesProduccionViewModel vm &&
                e.Source is Visual v &&
                v.GetSelfAndVisualAncestors()
                 .OfType<DataGridRow>()
                 .FirstOrDefault() is DataGridRow dgr &&
                dgr.DataContext is OrdenProdRow row)
            {
                vm.Ver(row);
            }
        }

        private void OnOrdenesLoaded(object? sender, EventArgs e)
        {
            if (!(DataContext is OrdenesProduccionViewModel vm))
                return;
            RefrescarPildoras();
            // A new handler is attached on every Loaded event and never removed, so pills refresh
            // on each later Filtro change.
            vm.PropertyChanged += (_, e2) =>
            {
                if (e2.PropertyName == nameof(OrdenesProduccionViewModel.Filtro))
                    RefrescarPildoras();
            };
        }
    }
}
