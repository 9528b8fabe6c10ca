/*
 * Makes the prediction grid span the available width with a minimum, and turns clicks, pointer
 * presses and Escape into calls on the PredictorPedidosViewModel. Clicks route to an action by
 * walking up the visual tree from the event source: a selection CheckBox found there wins, and
 * otherwise the nearest Button's style classes and Tag pick the view-model method. Escape closes
 * one open layer per press, in a fixed order. When the view-model reports DetalleAbierto turning
 * true, keyboard focus moves to the ModalDetalle control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class PredictorPedidosView : UserControl
{
    // Ancho mínimo de la grilla. Por debajo de ese ancho aparece la barra horizontal.
    public const double TablaMinima = 1100;

    public PredictorPedidosView()
    {
        InitializeComponent();

        // La tabla ocupa todo el ancho disponible, pero nunca menos que el mínimo: por debajo,
        // la barra horizontal aporta el espacio.
        var scroll = this.FindControl<ScrollViewer>("TablaScroll");
        var tabla = this.FindControl<Grid>("TablaPred");
        // The width tracks the ScrollViewer's new size on every resize, so the grid shrinks again
        // when the window narrows, but never below TablaMinima.
        scroll.SizeChanged += (_, e) => tabla.Width = System.Math.Max(TablaMinima, e.NewSize.Width);

        // Un único handler para los clics de la vista: primero el CheckBox de selección (por su clase
        // y su Tag) y, si no, el Button más cercano según sus Classes y su Tag.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual origen || DataContext is not PredictorPedidosViewModel vm) return;
            // The walk starts at the source itself and goes upward, so FirstOrDefault returns the
            // innermost CheckBox around the click.
            var checkPred = origen.GetSelfAndVisualAncestors().OfType<CheckBox>().FirstOrDefault();
            // A CheckBox lacking the nodo-check class or a PredNodo Tag does not stop the handler,
            // which then looks for a Button.
            if (checkPred is not null && checkPred.Classes.Contains("nodo-check") && checkPred.Tag is PredNodo nodoChk)
            {
                // A null Marcado counts as false, so clicking a node whose state is null marks it
                // true.
                vm.MarcarNodo(nodoChk, !nodoChk.Marcado.GetValueOrDefault());
                return;
            }
            var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton is null) return;
            // The branches are tested in order and only the first match runs, so a Button with
            // several of these classes takes the earliest one.
            var c2 = boton.Classes;
            if (c2.Contains("accion-ficha"))
            {
                // The Tag's type decides which record supplies the client id; a Tag of any other
                // type makes the click do nothing.
                if (boton.Tag is PredFilaCliente f) vm.AbrirFicha(f.C.ClienteId);
                else if (boton.Tag is PredPerdidoFila p) vm.AbrirFicha(p.P.ClienteId);
            }
            else if (c2.Contains("accion-doc") && boton.Tag is PredDocumentoFila d)
            {
                vm.AbrirDocumento(d.Id);
            }
            else if (c2.Contains("accion-wsp"))
            {
                if (boton.Tag is PredFilaCliente f) vm.WhatsApp(f.C.Telefono);
                else if (boton.Tag is PredPerdidoFila p) vm.WhatsApp(p.P.Telefono);
            }
            else if (c2.Contains("accion-tel"))
            {
                if (boton.Tag is PredFilaCliente f) vm.Llamar(f.C.Telefono);
                else if (boton.Tag is PredPerdidoFila p) vm.Llamar(p.P.Telefono);
            }
            else if (c2.Contains("accion-mail") && boton.Tag is PredPerdidoFila p)
            {
                vm.Correo(p.P.Email);
            }
            else if (c2.Contains("atajo") && boton.Tag is PredAtajo a)
            {
                vm.IrA(a);
            }
            else if (c2.Contains("nodo-chevron") && boton.Tag is PredNodo n)
            {
                vm.AlternarNodo(n);
            }
            else if (c2.Contains("fila-grupo") && boton.Tag is PredFilaGrupo grupo)
            {
                vm.AlternarGrupo(grupo);
            }
            else if (c2.Contains("fila-cliente"))
            {
                // fila-cliente is tested last, so a button carrying both a row class and an action
                // class runs the action instead of opening the detail.
                if (boton.Tag is PredFilaCliente f) vm.AbrirDetalle(f);
            }
        }, RoutingStrategies.Bubble);

        // Escape cierra lo abierto, documento primero (el de debajo).
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Every other key, or a DataContext of another type, passes through untouched.
            if (e.Key != Key.Escape || DataContext is not PredictorPedidosViewModel vm) return;
            // One press closes only the first open layer in this order: document, then ficha, then
            // detail; the detail is closed through its command, not by setting the property.
            if (vm.DocAbierto) vm.DocAbierto = false;
            else if (vm.FichaAbierta) vm.FichaAbierta = false;
            else if (vm.DetalleAbierto) vm.CerrarDetalleCommand.Execute(null);
            else return;
            // The event is marked handled only when something was closed; the bare return above
            // lets Escape keep bubbling when nothing is open.
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Al abrir la tarjeta, el foco pasa al modal para que el teclado actúe sobre él y no
        // sobre la grilla de atrás.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not PredictorPedidosViewModel vm) return;
            // Each DataContext change that yields a view-model adds another listener to that
            // view-model's PropertyChanged.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PredictorPedidosViewModel.DetalleAbierto) &&
                    vm.DetalleAbierto)
                {
                    // Post queues the focus call on the UI thread to run after the current
                    // property-change handling returns, not inside it.
                    Dispatcher.UIThread.Post(
                        () => ModalDetalle.Focus());
                }
            };
        };
    }

    /// <summary>
    /// Applies the same checkbox-first, class-and-Tag routing as the click handler, driven by a
    /// pointer press on the grid.
    /// </summary>
    private void TablaPred_CellPointerPressed(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Visual origen || DataContext is not PredictorPedidosViewModel vm) return;

        // CheckBox de selección tiene prioridad sobre el Button (más hijo en el árbol visual):
        // si el origen está dentro de un CheckBox con clase nodo-check, tratar como toggle y salir.
        var checkPred = origen.GetSelfAndVisualAncestors().OfType<CheckBox>().FirstOrDefault();
        // The same innermost-CheckBox test applies, with null Marcado again read as false.
        if (checkPred is not null && checkPred.Classes.Contains("nodo-check") && checkPred.Tag is PredNodo nodoChk)
        {
            vm.MarcarNodo(nodoChk, !nodoChk.Marcado.GetValueOrDefault());
            return;
        }

        var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        if (boton is null) return;
        var c = boton.Classes;
        // Branch order matches the click handler, so the first matching class wins.
        if (c.Contains("accion-ficha"))
        {
            if (boton.Tag is PredFilaCliente f) vm.AbrirFicha(f.C.ClienteId);
            else if (boton.Tag is PredPerdidoFila p) vm.AbrirFicha(p.P.ClienteId);
        }
        else if (c.Contains("accion-doc") && boton.Tag is PredDocumentoFila d)
        {
            vm.AbrirDocumento(d.Id);
        }
        else if (c.Contains("accion-wsp"))
        {
            if (boton.Tag is PredFilaCliente f) vm.WhatsApp(f.C.Telefono);
            else if (boton.Tag is PredPerdidoFila p) vm.WhatsApp(p.P.Telefono);
        }
        else if (c.Contains("accion-tel"))
        {
            if (boton.Tag is PredFilaCliente f) vm.Llamar(f.C.Telefono);
            else if (boton.Tag is PredPerdidoFila p) vm.Llamar(p.P.Telefono);
        }
        else if (c.Contains("accion-mail") && boton.Tag is PredPerdidoFila p)
        {
            vm.Correo(p.P.Email);
        }
        else if (c.Contains("atajo") && boton.Tag is PredAtajo a)
        {
            vm.IrA(a);
        }
        else if (c.Contains("nodo-chevron") && boton.Tag is PredNodo n)
        {
            vm.AlternarNodo(n);
        }
        else if (c.Contains("fila-grupo") && boton.Tag is PredFilaGrupo grupo)
        {
            vm.AlternarGrupo(grupo);
        }
        else if (c.Contains("fila-cliente"))
        {
            // Only a PredFilaCliente Tag opens the detail; other Tags on a fila-cliente button are
            // ignored.
            if (boton.Tag is PredFilaCliente f)
            {
                vm.AbrirDetalle(f);
            }
        }
    }


    private void TablaPred_KeyDown(object? sender, KeyEventArgs e)
    {
        // Closes one layer per Escape, document first, and leaves Handled false when nothing is
        // open.
        if (e.Key != Key.Escape || DataContext is not PredictorPedidosViewModel vm) return;
        if (vm.DocAbierto) vm.DocAbierto = false;
        else if (vm.FichaAbierta) vm.FichaAbierta = false;
        else if (vm.DetalleAbierto) vm.CerrarDetalleCommand.Execute(null);
        else return;
        e.Handled = true;
    }

    private void Vista_DataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is not PredictorPedidosViewModel vm) return;
        // Focuses ModalDetalle once DetalleAbierto becomes true, queued on the UI thread like the
        // constructor's listener.
        vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(PredictorPedidosViewModel.DetalleAbierto) &&
                vm.DetalleAbierto)
            {
                Dispatcher.UIThread.Post(
                    () => ModalDetalle.Focus());
            }
        };
    }

    private void EnfocarModal()
    {
        // Focuses the modal at once, without queueing the call on the dispatcher.
        ModalDetalle.Focus();
    }
}
