/*
 * Code-behind for the field-management view that routes user gestures to the view model held in
 * DataContext. A single bubbling click handler matches each row button by its Tag row type and
 * style class and calls the matching view model action. Separate handlers attach a photo to a
 * report, open a task or report on double tap, and pass Escape to the view model. Every handler
 * checks DataContext when it fires, so a view without a GestionTerrenoViewModel ignores these
 * gestures.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class GestionTerrenoView : UserControl
{
    public GestionTerrenoView()
    {
        // Must run before the FindControl calls below, which only find the named controls once the
        // markup is loaded.
        InitializeComponent();

        // Un único manejador de clics para las acciones de cada fila —editar,
        // terminar, reabrir, aprobar, etc.—: cada botón se marca con una clase
        // y un Tag (la fila) y aquí se decide qué hacer.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // The source can be an element nested inside a button, such as its text, so the button
            // is looked up from here.
            if (e.Source is not Visual visual || DataContext is not GestionTerrenoViewModel vm)
                return;
            // Walks up from the clicked element, including itself, and takes the nearest Button,
            // so a click on inner content resolves to its own button.
            var boton = visual.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // A case matches only when both the Tag's row type and the class agree; a TareaRow on
            // a button with an "re-" class falls through to default.
            switch (boton?.Tag)
            {
                case CentroCostoRow cc when boton.Classes.Contains("cc-terminar"):
                    vm.PedirTerminarObra(cc);
                    break;
                case CentroCostoRow cc when boton.Classes.Contains("cc-reabrir"):
                    vm.ReabrirObra(cc);
                    break;
                case TareaRow ta when boton.Classes.Contains("ta-editar"):
                    vm.EditarTarea(ta);
                    break;
                case TareaRow ta when boton.Classes.Contains("ta-terminar"):
                    vm.PedirTerminar(ta);
                    break;
                case RendicionRow r when boton.Classes.Contains("re-abrir"):
                    vm.AbrirRendicion(r);
                    break;
                case RendicionRow r when boton.Classes.Contains("re-aprobar"):
                    vm.Aprobar(r);
                    break;
                case RendicionRow r when boton.Classes.Contains("re-rechazar"):
                    vm.PedirRechazar(r);
                    break;
                case RendicionRow r when boton.Classes.Contains("re-reabrir"):
                    vm.ReabrirRendicion(r);
                    break;
                case GuiaRow g when boton.Classes.Contains("gu-ver"):
                    vm.VerGuia(g);
                    break;
                case GuiaRow g when boton.Classes.Contains("gu-recibir"):
                    vm.AbrirRecepcion(g);
                    break;
                case GuiaRow g when boton.Classes.Contains("gu-anular"):
                    vm.PedirAnularGuia(g);
                    break;
                // Fila del listado de requisiciones.
                case RequisicionRow rq when boton.Classes.Contains("rq-ver"):
                    vm.VerRequisicion(rq);
                    break;
                case RequisicionRow rq when boton.Classes.Contains("rq-entregar"):
                    vm.PedirEntregarRequisicion(rq);
                    break;
                case RequisicionRow rq when boton.Classes.Contains("rq-bodega"):
                    vm.PedirEntregarDeBodega(rq);
                    break;
                case RequisicionRow rq when boton.Classes.Contains("rq-listado"):
                    vm.GenerarListado(rq);
                    break;
                case RequisicionRow rq when boton.Classes.Contains("rq-aprobar"):
                    vm.AbrirRevisionReq(rq);
                    break;
                case RequisicionRow rq when boton.Classes.Contains("rq-rechazar"):
                    vm.PedirRechazarRequisicion(rq);
                    break;
                case RequisicionRow rq when boton.Classes.Contains("rq-anular"):
                    vm.PedirAnularRequisicion(rq);
                    break;
                default:
                    // Returns without setting Handled, so clicks on unrelated buttons keep
                    // bubbling to other handlers.
                    return;
            }
            // Reached only after an action ran; marks the click handled so it stops bubbling past
            // this view.
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Adjuntar foto: elige la imagen y se la pasa al modelo de la vista.
        var botonFoto = this.FindControl<Button>("BotonFotoRendicion");
        // If the named button is absent from the markup, no photo handler is attached.
        if (botonFoto != null)
            botonFoto.Click += async (_, _) =>
            {
                // Continues only when Elegir yields a non-null path; a null result leaves the
                // current photo unchanged.
                if (DataContext is GestionTerrenoViewModel vm
                    && await TerrenoFotos.Elegir(this) is { } ruta)
                    vm.FijarFotoRend(ruta);
            };

        // Doble clic en una tarea la abre como hoja de proceso (cerrar con Escape).
        var tareas = this.FindControl<DataGrid>("TablaTareas");
        if (tareas != null)
            tareas.DoubleTapped += (_, _) =>
            {
                // Uses the grid's current selection rather than the tapped cell, so it opens
                // whichever task row is selected.
                if (tareas.SelectedItem is TareaRow t && DataContext is GestionTerrenoViewModel vm)
                    vm.EditarTarea(t);
            };

        // …y doble clic en una rendición la abre para gestionarla (aprobar, rechazar, cerrar...).
        var rend = this.FindControl<DataGrid>("TablaRendiciones");
        if (rend != null)
            rend.DoubleTapped += (_, _) =>
            {
                if (rend.SelectedItem is RendicionRow r && DataContext is GestionTerrenoViewModel vm)
                    vm.AbrirRendicion(r);
            };

        // Escape cierra la sub-ventana de arriba; si había alguna, el evento
        // se da por atendido.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // CerrarLoDeArriba reports whether something was closed; when nothing was open, Escape
            // stays unhandled and keeps bubbling to ancestors.
            if (e.Key == Key.Escape
                && DataContext is GestionTerrenoViewModel vm
                && vm.CerrarLoDeArriba())
                e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
