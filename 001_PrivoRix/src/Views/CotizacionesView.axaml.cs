using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using PrivoRix.ViewModels;
using Avalonia;
using Avalonia.Interactivity;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class CotizacionesView : UserControl
    {
        private static System.Action<object>? _accionCompartida;

        // Aplica el estado "marcado" segun la eleccion actual del ViewModel
        // (tipo y medio de la venta). Se llama al cargar y cada vez que el
        // VM cambia, para que el boton activo siempre se vea resaltado.
        private void RefrescarMarcados()
        {
            // Without the expected view model there is nothing to mirror, so the buttons keep
            // their current state.
            if (DataContext is not CotizacionesViewModel vm) return;
            SetMarcado("BtnTipoBoleta",    vm.TipoElegido == "BOLETA");
            SetMarcado("BtnTipoFactura",   vm.TipoElegido == "FACTURA");
            SetMarcado("BtnMedioEfectivo", vm.MedioElegido == "EFECTIVO");
            // These strings must match the view model's values exactly, or no payment button is
            // highlighted.
            SetMarcado("BtnMedioTarjetas", vm.MedioElegido == "TARJETAS (DEB. CRED.)");
            SetMarcado("BtnMedioCheque",   vm.MedioElegido == "CHEQUE");
            SetMarcado("BtnMedioTransfer", vm.MedioElegido == "TRANSFERENCIA");
            SetMarcado("BtnMedioDebe",     vm.MedioElegido == "DEBE");
        }

        // ESC cierra primero el cuadro SmartMatch y luego el modal de
        // edicion (en ese orden, para que un ESC no cierre todo de una vez).
        // Arriba de todo hay una confirmacion propia ("¿seguro?") que gana
        // sobre todo: ESC la cancela sin cerrar nada mas.
        private void OnEditorKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && DataContext is CotizacionesViewModel vm)
            {
                // The checks run from the topmost layer down, so one Escape closes only one layer:
                // confirmation, match box, suggestions, then the edit dialog.
                if (vm.ConfirmAbierto)
                    vm.CancelarConfirmacionCommand.Execute(null);
                else if (vm.SmartMatch.Abierto)
                    vm.SmartMatch.CerrarCommand.Execute(null);
                else if (vm.ModalAbierto && vm.Sugerencias.Count > 0)
                    vm.Sugerencias.Clear();
                else if (vm.ModalAbierto)
                    vm.CerrarEdicionCommand.Execute(null);
                else
                    return;
                // This is set only when something was closed; with nothing open the key passes on
                // to other handlers.
                e.Handled = true;
            }
        }

        // Enter descarga precio+cantidad del tramo armado en el panel izq.
        // al acumulador de filas.
        private void OnCantidadKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is CotizacionesViewModel vm)
            {
                vm.AgregarPorTexto();
                // Marking Enter as handled stops it from also triggering a default button or
                // moving focus.
                e.Handled = true;
            }
        }

        // El panel de lineas tiene ancho fijo (no se entera del ancho del
        // scroll): cada vez que el visor cambia de tamao le copio el viewport
        // a su Width — asi, si el modal se estrecha, aparece la barra horizontal
        // y nunca se esconde la columna de botones.
        private void OnEditorBoundsChanged()
        {
            // Prefer the viewport width and fall back to the control's bounds, because the
            // viewport can still be 0 before the first layout pass; if both are 0, the width is
            // left as it is.
            double vw = LineasScroll.Viewport.Width > 0 ? LineasScroll.Viewport.Width : LineasScroll.Bounds.Width;
            if (vw > 0)
                LineasPanel.Width = System.Math.Max(700, vw);
        }

        private void OnEditorLayoutPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Both the viewer's Bounds and the ScrollViewer Viewport can change on their own, so
            // either one recomputes the panel width.
            if (e.Property == BoundsProperty || e.Property == ScrollViewer.ViewportProperty)
                OnEditorBoundsChanged();
        }
    }
}
