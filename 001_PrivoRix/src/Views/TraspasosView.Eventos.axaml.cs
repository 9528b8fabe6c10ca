/*
 * The view's code-behind turns keyboard and pointer input into calls on the TraspasosViewModel
 * found in DataContext, and every handler reads DataContext only when the event fires, doing
 * nothing unless it is that view model. Enter in each search box runs that box's search command.
 * Escape closes the topmost open layer, checking the dialog first, then the guide, then the
 * transfer detail. A click on a grid row opens its comprobante unless it landed on a button. One
 * routed Click handler dispatches row buttons by style class and Tag type.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TraspasosView : UserControl
{
    public TraspasosView()
    {
        // It assigns the named controls used below, so it must run before any handler is attached.
        InitializeComponent();

        // ENTER dispara el buscador
        BuscadorBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is TraspasosViewModel vm)
            {
                vm.BuscarProductosCommand.Execute(null);
                // Marking the key handled keeps later bubbling handlers from acting on the same
                // Enter.
                e.Handled = true;
            }
        };
        GuiaBuscadorBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is TraspasosViewModel vm)
            {
                vm.GuiaBuscarProductosCommand.Execute(null);
                e.Handled = true;
            }
        };
        GuiaClienteBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is TraspasosViewModel vm)
            {
                vm.GuiaBuscarClienteCommand.Execute(null);
                e.Handled = true;
            }
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not TraspasosViewModel vm) return;
            // Focus is restored whenever GuiaAbierta changes in either direction, but for
            // GuiaSinCliente only when it becomes false.
            vm.PropertyChanged += (s, pe) =>
            {
                if (pe.PropertyName == nameof(TraspasosViewModel.GuiaAbierta)) RestaurarFocoGuia(vm);
                else if (pe.PropertyName == nameof(TraspasosViewModel.GuiaSinCliente) && !vm.GuiaSinCliente) RestaurarFocoGuia(vm);
            };
            // Also restores focus once right away for the newly set view model.
            RestaurarFocoGuia(vm);
        };

        // ENTER en el buscador de comprobantes
        CompBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is TraspasosViewModel vm)
            {
                vm.BuscarConsultaCommand.Execute(null);
                e.Handled = true;
            }
        };

        // Clic sobre una fila → ver comprobante
        var grid = this.FindControl<DataGrid>("TablaComprobantes")!;
        // With handledEventsToo the handler still sees releases that the grid or its rows have
        // already marked handled.
        grid.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (DataContext is not TraspasosViewModel vm) return;
            if (e.Source is not Visual v) return;
            // A release anywhere inside a button is left to the Click handler below, so a row
            // button does not also open the comprobante.
            if (v.GetSelfAndVisualAncestors().OfType<Button>().Any()) return;
            var row = v.GetSelfAndVisualAncestors().OfType<DataGridRow>().FirstOrDefault();
            // A release outside any row, such as on a header, finds no DataGridRow and does
            // nothing.
            if (row?.DataContext is TraspasoComprobanteRow r) vm.VerComprobante(r);
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        // ENTER sobre la fila del comprobante seleccionado → ver
        grid.KeyDown += (_, e) =>
        {
            // With no selected row, Enter is not consumed.
            if (e.Key == Key.Enter && DataContext is TraspasosViewModel vm && vm.ComprobanteSel != null)
            {
                vm.VerComprobante(vm.ComprobanteSel);
                e.Handled = true;
            }
        };

        // ESC = cerrar el diálogo o panel abierto
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Registered on the whole view without handledEventsToo, so an Escape already handled
            // by a child never reaches this handler.
            if (e.Key != Key.Escape || DataContext is not TraspasosViewModel vm) return;
            if (vm.Dialogo.Abierto)
            {
                // A confirmation dialog treats Escape as No, and any other dialog treats it as Si,
                // acting as an acknowledgement.
                if (vm.Dialogo.EsConfirmacion) vm.Dialogo.NoCommand.Execute(null);
                else vm.Dialogo.SiCommand.Execute(null);
            }
            else if (vm.GuiaAbierta)
            {
                vm.CerrarGuiaCommand.Execute(null);
            }
            else if (vm.DetalleTraspasoAbierto)
            {
                vm.CerrarDetalleTraspasoCommand.Execute(null);
            }
            else return;
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Botones dentro de las filas, sin abrir la fila
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            if (DataContext is not TraspasosViewModel vm) return;
            // The source may be an inner visual such as the button's text, so the nearest Button
            // ancestor is used.
            var b = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (b == null) return;
            // Each branch needs both the class and a Tag of the matching type, and the two
            // GuiaEmitidaRow branches differ only by class. Unmatched buttons are ignored, and the
            // click is never marked handled.
            if (b.Classes.Contains("quitar-destino") && b.Tag is TraspasoDestinoRow dr)
            {
                vm.QuitarDestino(dr);
            }
            else if (b.Classes.Contains("eliminar-comp") && b.Tag is TraspasoComprobanteRow c)
            {
                vm.Eliminar(c);
            }
            else if (b.Classes.Contains("guia-agregar") && b.Tag is GuiaProductoItem gi)
            {
                vm.GuiaAgregar(gi);
            }
            else if (b.Classes.Contains("guia-quitar") && b.Tag is GuiaLineaRow gl)
            {
                vm.GuiaQuitar(gl);
            }
            else if (b.Classes.Contains("guia-cliente") && b.Tag is GuiaClienteItem gcli)
            {
                vm.GuiaElegirCliente(gcli);
            }
            else if (b.Classes.Contains("guia-abrir") && b.Tag is GuiaEmitidaRow gea)
            {
                vm.AbrirGuiaEmitida(gea);
            }
            else if (b.Classes.Contains("guia-anular") && b.Tag is GuiaEmitidaRow gan)
            {
                vm.AnularGuiaEmitida(gan);
            }
        }, RoutingStrategies.Bubble, handledEventsToo: false);
    }
}
