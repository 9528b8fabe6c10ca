/*
 * Keyboard and view-model glue for an inventory count screen. Key handlers send Enter and Escape
 * to the view model's search, save, cancel and back commands. A DataContext watcher keeps this
 * view subscribed to the current view model's focus requests and property changes. When the finish
 * modal opens, IrAContados is queued on the UI thread.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ConteoInventarioView : UserControl
    {
        /// <summary>
        /// Remembers which view model's events are subscribed, so they can be detached when the
        /// DataContext changes.
        /// </summary>
        private ConteoInventarioViewModel? _vm;

        public ConteoInventarioView()
        {
            InitializeComponent();
            // Subscriptions happen here on each DataContext change rather than in the constructor,
            // because the view model may be assigned later or replaced.
            DataContextChanged += Cuando_CambiePDatoEnlazado;
        }

        // Enter en el buscador: BUSCAR ahora.
        private void AlPresionarTecla(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (DataContext is not ConteoInventarioViewModel vm) return;
            // Handled is set only once a view model is present, so without one Enter passes
            // through untouched.
            e.Handled = true;
            vm.BuscarAhora();
        }

        // Cuerpo del modal (registrar o marcar nula) con Enter del lector/PDA: Guardar.
        private void AlPresionarTeclaModal(object? sender, KeyEventArgs e)
        {
            if (DataContext is not ConteoInventarioViewModel vm) return;
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                vm.GuardarConteoCommand.Execute(null);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                vm.CancelarSeleccionCommand.Execute(null);
            }
        }

        // Esc desvincula el producto siempre y en cualquier momento: en el modal de finalizar
        // vuelve a la grilla y en la grilla quita la selección (para poder escanear o buscar otro).
        private void AlPresionarEscape(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            if (DataContext is not ConteoInventarioViewModel vm) return;
            // The finish modal wins over a selection. If neither applies, Escape is left unhandled
            // for other handlers.
            if (vm.ModalFinalizarAbierto)
                vm.VolverFinalizarCommand.Execute(null);
            else if (vm.HaySeleccion)
                vm.CancelarSeleccionCommand.Execute(null);
            else
                return;
            e.Handled = true;
        }

        private void Cuando_CambiePDatoEnlazado(object? sender, EventArgs e)
        {
            // Detaching from the previous view model first stops it from calling into this view
            // and prevents duplicate handlers piling up.
            if (_vm != null)
            {
                _vm.EnfocarCantidad -= AlEnfocarCantidad;
                _vm.EnfocarBuscador -= AlEnfocarBuscador;
                _vm.PropertyChanged -= AlCambiarVm;
            }
            _vm = DataContext as ConteoInventarioViewModel;
            if (_vm != null)
            {
                _vm.EnfocarCantidad += AlEnfocarCantidad;
                _vm.EnfocarBuscador += AlEnfocarBuscador;
                _vm.PropertyChanged += AlCambiarVm;
            }
        }

        private void AlCambiarVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only when ModalFinalizarAbierto becomes true. Background priority lets
            // higher-priority queued UI work run before IrAContados.
            if (e.PropertyName == nameof(ConteoInventarioViewModel.ModalFinalizarAbierto) && _vm?.ModalFinalizarAbierto == true)
                Avalonia.Threading.Dispatcher.UIThread.Post(IrAContados, Avalonia.Threading.DispatcherPriority.Background);
        }
    }
}
