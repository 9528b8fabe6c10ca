/*
 * Routes this view's input to its view model. Double-clicking a table row opens that order, Escape
 * closes the topmost open modal, and clicks from the action buttons are sent to commands according
 * to each button's class and Tag. Each handler reads DataContext when the event fires, so it does
 * nothing until a PedidosOnlineViewModel is set.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using PrivoRix.Controls;

namespace PrivoRix.Views;

/// <summary>
/// Doble clic sobre una fila → abrir modal "Ficha de Envío".
/// </summary>
public partial class PedidosOnlineView : UserControl
{
    public PedidosOnlineView()
    {
        // Must run before the handlers below, because they reference Tabla, which the loaded
        // markup creates.
        InitializeComponent();

        // Doble clic sobre una fila → abrir modal edición (Ficha de Envío).
        ModalRegistro.AbrirAlPinchar(Tabla, fila =>
        {
            if (fila is FilaPedido fp && DataContext is PedidosOnlineViewModel vm)
                vm.AbrirCommand.Execute(fp);
        });

        // Esc → cierre balanceado del modal superior visible.
        ModalRegistro.CerrarConEscape(this, () =>
        {
            if (DataContext is not PedidosOnlineViewModel vm) return false;
            // The check order sets priority: batch, then payment, then cancellation, and the main
            // modal last. Only the first open one is closed, and false means none was open.
            if (vm.ModalLoteAbierto)  { vm.CancelarLoteCommand.Execute(null);   return true; }
            if (vm.ModalPagoAbierto)  { vm.CancelarPagoCommand.Execute(null);   return true; }
            if (vm.ModalAnularAbierto){ vm.CancelarAnularCommand.Execute(null); return true; }
            if (vm.ModalAbierto)      { vm.CerrarModalCommand.Execute(null);    return true; }
            return false;
        });

        // Despachar acciones de la columna "Acciones" (Ver/Descargar/Borrar).
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v)
            {
                return;
            }

            // The click source can be an element inside the button, so the code walks up to the
            // nearest Button, starting with the source itself.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (btn is null || DataContext is not PedidosOnlineViewModel vm)
            {
                return;
            }

            // A button runs a command only if its Tag has the type that matches its class.
            // Otherwise the click is ignored.
            if (btn.Classes.Contains("accion-ver") && btn.Tag is FilaPedido fp)
            {
                vm.AbrirCommand.Execute(fp);
            }
            else if (btn.Classes.Contains("accion-descargar") && btn.Tag is Services.AdjuntoPedido aj)
            {
                vm.DescargarAdjuntoCommand.Execute(aj);
            }
            else if (btn.Classes.Contains("accion-borrar-adjunto") && btn.Tag is Services.AdjuntoPedido ajb)
            {
                vm.EliminarAdjuntoCommand.Execute(ajb);
            }
        }, RoutingStrategies.Bubble);
    }
}
