/*
 * Handles keyboard and pointer input for the task view and passes it to commands and methods on
 * the TareasViewModel held in DataContext. Folders in ListaTipos are reordered by dragging: a
 * press is stored, the drag starts after the pointer moves far enough, each row crossed moves the
 * folder in the view model, and releasing or losing capture ends the drag and saves the order.
 * Paper drags on the drag layer end through ElegirDestinoPapel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;
using PrivoRix.Controls;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views;

public partial class TareasView : UserControl
{
    /// <summary>
    /// The pressed folder is remembered before any drag starts, the dragged folder only once the
    /// threshold is passed, and the last target so each row crossed triggers one move.
    /// </summary>
    private CarpetaTarea? _tipoPresionado, _tipoArrastrado, _tipoUltimoDestino;
    /// <summary>
    /// _tipoInicio is the press point relative to ListaTipos; _tipoAgarre is the grab offset from
    /// the folder's top-left corner in panel coordinates.
    /// </summary>
    private Point _tipoInicio, _tipoAgarre;
    private TareaFila? _papelPresionada, _papelArrastrada;
    private Point _papelInicio;
    private Border? _fantasma, _tarjetaOrigen;

    /// <summary>
    /// Yields null when no child of the panel is bound to the folder.
    /// </summary>
    private Control? ContenedorTipo(PanelTablero panel, CarpetaTarea c) =>
        panel.Children.FirstOrDefault(x => x.DataContext == c);

    /// <summary>
    /// Doble clic sobre una fila del editor de tipos: abre la edición de ese tipo.
    /// </summary>
    private void Lista_DobleClick(object? fila)
    {
        if (fila is TipoFila t && DataContext is TareasViewModel vm)
            vm.EditarTipoCommand.Execute(t);
    }

    private void Chat_TeclaPulsada(object? a, KeyEventArgs e)
    {
        // Shift+Enter is left unhandled so it can reach the chat box instead of sending.
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
        if (DataContext is TareasViewModel vm) vm.EnviarMensajeCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// ESC: cierra el diálogo, el editor de tipos de tarea o el modal de tarea.
    /// Devuelve false si no había nada abierto.
    /// </summary>
    private bool CerrarModalAbierto()
    {
        if (DataContext is not TareasViewModel vm) return false;
        // Checked from the innermost layer outward, so one ESC closes only the topmost open layer.
        if (vm.Dialogo.Abierto) { vm.Dialogo.NoCommand.Execute(null); return true; }
        if (vm.TipoEditAbierto) { vm.CerrarTipoEditCommand.Execute(null); return true; }
        if (vm.TiposAbierto) { vm.CerrarTiposCommand.Execute(null); return true; }
        if (vm.ModalTareaAbierto) { vm.CerrarModalTareaCommand.Execute(null); return true; }
        return false;
    }

    // ---- arrastre de carpetas: la carpeta arrastrada sigue al puntero
    //      (PanelTablero.Arrastrar/Soltar) ---------------------------------------
    private void ListaTipos_Movimiento(object? origen, PointerEventArgs e)
    {
        if (DataContext is not TareasViewModel vm) return;
        if (ListaTipos.ItemsPanelRoot is not PanelTablero panel) return;
        var puntero = e.GetPosition(panel);
        if (_tipoArrastrado == null)
        {
            if (_tipoPresionado == null) return;
            if (!e.GetCurrentPoint(ListaTipos).Properties.IsLeftButtonPressed) return;   // seguridad
            var d = e.GetPosition(ListaTipos) - _tipoInicio;
            // Manhattan distance threshold: a move of 4 right and 3 down sums to 7 and starts the
            // drag, while 3 and 2 sums to 5 and does not.
            if (Math.Abs(d.X) + Math.Abs(d.Y) < 6) return;
            Control? original = ContenedorTipo(panel, _tipoPresionado);
            if (original == null) return;
            _tipoArrastrado = _tipoPresionado;
            _tipoUltimoDestino   = null;
            // distancia punto-de-agarre→esquina-superior de la carpeta en coordenadas del panel
            _tipoAgarre = puntero - d - original.Bounds.Position;
            e.Pointer.Capture(ListaTipos);
        }
        var otra = panel.Children
            .FirstOrDefault(x => x.IsVisible && x.DataContext != _tipoArrastrado && puntero.Y >= x.Bounds.Top && puntero.Y <= x.Bounds.Bottom)
            ?.DataContext as CarpetaTarea;
        // Fixed folders are never a drop target, and hovering over the same row does not reorder
        // again.
        if (otra != null && otra != _tipoUltimoDestino && otra.EsFija == false)
        {
            _tipoUltimoDestino = otra;
            vm.MoverTipo(_tipoArrastrado, vm.CarpetasTipo.IndexOf(otra));
            // The layout is updated so the moved container's bounds reflect the new order before
            // the offset below is computed.
            panel.UpdateLayout();
        }
        else if (otra == null)
            _tipoUltimoDestino = null;
        if (ContenedorTipo(panel, _tipoArrastrado) is { } movida)
            panel.Arrastrar(movida, new Vector(0, (puntero - _tipoAgarre - movida.Bounds.Position).Y));
        e.Handled = true;
    }

    private void ListaTipos_Suelto()
    {
        _tipoPresionado = null;
        // A press that never became a drag saves nothing.
        if (_tipoArrastrado == null) return;
        _tipoArrastrado = null;
        _tipoUltimoDestino   = null;
        (ListaTipos.ItemsPanelRoot as PanelTablero)?.Soltar();
        (DataContext as TareasViewModel)?.GuardarOrdenTipos();   // nuevo orden → BD
    }

    private void ListaTipos_Soltado(object? origen, PointerReleasedEventArgs e)
    {
        if (_tipoArrastrado != null) { e.Pointer.Capture(null); ListaTipos_Suelto(); e.Handled = true; }
        else _tipoPresionado = null;
    }

    /// <summary>
    /// Losing capture ends the drag the same way as a release, including saving the order.
    /// </summary>
    private void ListaTipos_CapturaPerdida(object? origen, PointerCaptureLostEventArgs e) => ListaTipos_Suelto();

    // ---- arrastre de papeles ---------------------------------------------------
    private void CapaArrastre_Soltado(object? origen, PointerReleasedEventArgs e)
    {
        // The release path passes true to ElegirDestinoPapel, while losing capture passes false.
        if (_papelArrastrada != null) { ElegirDestinoPapel(true); e.Pointer.Capture(null); e.Handled = true; }
        else _papelPresionada = null;
    }

    private void CapaArrastre_CapturaPerdida(object? origen, PointerCaptureLostEventArgs e)
    {
        if (_papelArrastrada != null) ElegirDestinoPapel(false);
    }
}
