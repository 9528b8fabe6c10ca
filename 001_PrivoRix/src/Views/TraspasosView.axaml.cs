using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class TraspasosView : UserControl
    {
        // Enter filtra en el buscador de productos (dentro del modal de nuevo traspaso o pedido)
        private void OnBuscadorKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is TraspasosViewModel vm)
            {
                vm.BuscarProductosCommand.Execute(null);
                // Marking Enter handled keeps it from reaching parent controls after the search
                // runs.
                e.Handled = true;
            }
        }

        // Enter filtra en el buscador de productos dentro de la guía
        private void OnGuiaBuscadorKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is TraspasosViewModel vm)
            {
                vm.GuiaBuscarProductosCommand.Execute(null);
                e.Handled = true;
            }
        }

        // Enter filtra en el buscador de cliente dentro de la guía
        private void OnGuiaClienteKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is TraspasosViewModel vm)
            {
                vm.GuiaBuscarClienteCommand.Execute(null);
                e.Handled = true;
            }
        }

        // Se dispara cuando el control se carga. Guardamos referencia al VM y nos suscribimos
        // a PropertyChanged para reaccionar al flag SoloMensajeError siempre que cambie —
        // tanto si el flag ya estaba puesto antes de cargar como si cambia después.
        private void OnViewAttached(object? sender, System.EventArgs e)
        {
            // If the DataContext is not yet a TraspasosViewModel when the control attaches,
            // neither the subscription nor the initial hiding is applied.
            if (DataContext is not TraspasosViewModel vm) return;
            vm.PropertyChanged += (_, arg) =>
            {
                // PropertyChanged fires for every property, so only SoloMensajeError changes
                // re-apply the hiding.
                if (arg.PropertyName == nameof(TraspasosViewModel.SoloMensajeError))
                    AplicarOcultacionTelegram(vm.SoloMensajeError);
            };
            // Estado inicial (por si el flag ya estaba puesto antes de cargar)
            AplicarOcultacionTelegram(vm.SoloMensajeError);
        }

        // Enter en el campo de búsqueda de consultas anteriores
        private void OnConsultaBuscadorKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is TraspasosViewModel vm)
            {
                vm.BuscarConsultaCommand.Execute(null);
                e.Handled = true;
            }
        }

        // Enter sobre una fila del historial de control → mostrar el detalle del comprobante
        private void OnComprobanteRowKeyDown(object? sender, KeyEventArgs e)
        {
            // Without a selected receipt, Enter is left unhandled and the grid's default Enter
            // behavior still runs.
            if (e.Key == Key.Enter && DataContext is TraspasosViewModel vm && vm.ComprobanteSel != null)
            {
                vm.VerComprobante(vm.ComprobanteSel);
                e.Handled = true;
            }
        }

        // Escape en un diálogo → botón No (confirmación) o Aceptar (aviso); si no hay diálogo,
        // cierra la guía o el detalle del traspaso
        private void OnDialogoKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || DataContext is not TraspasosViewModel vm) return;
            // An open dialog takes priority over the guide and the transfer detail, so one Escape
            // press closes only the topmost layer.
            if (vm.Dialogo.Abierto)
            {
                // A confirmation's Escape means No. A warning has only one button, so Escape
                // accepts it through SiCommand.
                if (vm.Dialogo.EsConfirmacion) vm.Dialogo.NoCommand.Execute(null);
                else vm.Dialogo.SiCommand.Execute(null);
            }
            else if (vm.GuiaAbierta)
                vm.CerrarGuiaCommand.Execute(null);
            else if (vm.DetalleTraspasoAbierto)
                vm.CerrarDetalleTraspasoCommand.Execute(null);
            else return;
            // Handled is set only when Escape actually closed something. If no dialog, guide or
            // detail is open, the key keeps bubbling to parent controls.
            e.Handled = true;
        }
    }
}
