/*
 * Code-behind for a sales query view that connects its controls to a ConsultaVentasViewModel. Each
 * table row's opacity is set from its VentaRow as it loads. One bubbling click handler routes row
 * action buttons by style class and Tag: it either selects the row for editing or opens a send
 * menu. Escape closes the topmost modal. The view also follows DataContext changes so it can focus
 * the detail modal when that modal opens.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConsultaVentasView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handler can be removed when DataContext
    /// changes.
    /// </summary>
    private ConsultaVentasViewModel? _vm;

    public ConsultaVentasView()
    {
        InitializeComponent();

        TablaVentas.LoadingRow += (_, e) =>
        {
            // Rows without a VentaRow context stay fully opaque.
            e.Row.Opacity = (e.Row.DataContext as VentaRow)?.Opacidad ?? 1.0;
        };

        AddHandler(
            Button.ClickEvent,
            (_, e) =>
            {
                if (e.Source is not Visual fuente)
                {
                    return;
                }

                // The click source can be an element inside a button's template, so the nearest
                // Button among itself and its ancestors is used.
                if (fuente.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault() is not { } boton
                    || DataContext is not ConsultaVentasViewModel vm)
                {
                    return;
                }

                if (boton.Classes.Contains("accion-editar") && boton.Tag is VentaRow fila)
                {
                    vm.Seleccionada = fila;
                }
                else if (boton.Classes.Contains("accion-dte") && boton.Tag is VentaRow dte)
                {
                    MenuEnvio.Mostrar(
                        boton,
                        CompartirVenta.Opciones(dte.Id, vm.AvisarEnvio, vm.TextoVerDteDe(dte),
                            () => vm.AbrirFacturaFilaCommand.ExecuteAsync(dte)));
                    // Only the send menu click is marked handled, so edit clicks keep bubbling.
                    e.Handled = true;
                }
            },
            RoutingStrategies.Bubble);

        AddHandler(
            InputElement.KeyDownEvent,
            (_, e) =>
            {
                if (e.Key == Key.Escape
                    && DataContext is ConsultaVentasViewModel vm
                    && vm.CerrarModalSuperior())
                {
                    // Set only when a modal was actually closed, so Escape otherwise reaches other
                    // handlers.
                    e.Handled = true;
                }
            },
            RoutingStrategies.Bubble);

        DataContextChanged += (_, _) =>
        {
            if (_vm != null)
            {
                // Unsubscribing the old view model first keeps one handler per instance and stops
                // events from a replaced view model.
                _vm.PropertyChanged -= AlCambiarVm;
            }

            _vm = DataContext as ConsultaVentasViewModel;

            if (_vm != null)
            {
                _vm.PropertyChanged += AlCambiarVm;
            }
        };
    }

    private void AlCambiarVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ConsultaVentasViewModel.ModalDetalleAbierto)
            || _vm is not { ModalDetalleAbierto: true })
        {
            return;
        }

        // Posted to the UI thread queue so focus runs after the current property-change
        // notification completes.
        Dispatcher.UIThread.Post(() => ModalDetalle.Focus());
    }
}
