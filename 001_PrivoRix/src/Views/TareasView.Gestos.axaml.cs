/*
 * Handles the task view's pointer and key gestures. Right-clicking a non-fixed list opens a delete
 * menu, and tapping a card opens its task. Enter sends a note, and CerrarCapa closes one open
 * layer per call. Two drags share one pattern: a press stores a candidate and a start point, and a
 * move past a 6-unit threshold captures the pointer. Release or capture loss then clears the
 * shared fields. List drags reorder rows through MoverTipo and save with GuardarOrdenTipos, while
 * card drags show a ghost and hand the task to MoverA for the folder under the pointer.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Lista de tareas con arrastre: suelta una tarjeta sobre una carpeta de la barra izquierda para moverla.</summary>
public partial class TareasView : UserControl
{
    //menú contextual de una lista en la barra izquierda: eliminarla
    private void MenuLista(object? a, Avalonia.Input.ContextRequestedEventArgs e)
    {
        // Without list management rights the event stays unhandled and default handling continues.
        if (e.Source is not Visual origen || DataContext is not TareasViewModel vm || !vm.PuedeGestionarTipos) return;
        // The nearest Button above the clicked element carries the folder in its Tag.
        var dv = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        var col = dv?.Tag as CarpetaTarea;
        // Only non-fixed folders whose Clase is "tipo" get the menu.
        if (col is null || col.Clase != "tipo" || col.EsFija) return;
        var eliminar = new MenuItem { Header = $"Eliminar lista «{col.Titulo}»",
            Icon = new PathIcon { Data = (Geometry)this.FindResource("IconBasurero")!, Width = 13, Height = 13 } };
        // The lambda captures col, so the item deletes the folder the menu was opened on, by its
        // Valor.
        eliminar.Click += (_, _) => vm.EliminarLista(col.Valor);
        // dv cannot be null here, because col came from its Tag.
        new ContextMenu { ItemsSource = new[] { eliminar } }.Open(dv!);
        e.Handled = true;
    }

    /// <summary>Abre la ventana de la tarea tocada.
    /// No actúa si el toque cae en un botón, una caja de texto o un combo.</summary>
    private void TareaTocada(object? a, TappedEventArgs e)
    {
        if (e.Source is not Visual origen || DataContext is not TareasViewModel vm) return;
        foreach (var padre in origen.GetSelfAndVisualAncestors())
        {
            // Reaching Lista means the walk has left the cards without finding one, so nothing
            // opens.
            if (padre == Lista) return;
            // Controls inside a card keep their own click behaviour instead of opening the task.
            if (padre is Button or TextBox or ComboBox) return;
            if (padre is Border b && b.Tag is TareaFila fila) { vm.AbrirTareaCommand.Execute(fila); return; }
        }
    }

    //el lápiz de una lista: abrir el modo edición con la lista ya elegida
    private void EditarTipo(object? fila)
    {
        if (fila is TipoFila f && DataContext is TareasViewModel vm) vm.EditarTipoCommand.Execute(f);
    }

    //observaciones de la tarea: Enter envía la nota; Mayús+Enter no
    private void ObservacionesTecla(object? a, KeyEventArgs e)
    {
        // Shift+Enter returns unhandled, so the key still reaches the text box.
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
        if (DataContext is TareasViewModel vm) vm.EnviarMensajeCommand.Execute(null);
        // Plain Enter is marked handled even without a view model.
        e.Handled = true;
    }

    /// <summary>Cierra lo más inmediato: confirmación,
    /// edición de lista, el selector y luego la ventana de la tarea.</summary>
    private bool CerrarCapa()
    {
        // Checks run from innermost layer outward, and only the first open one is closed; true
        // means a layer was closed.
        if (DataContext is not TareasViewModel vm) return false;
        if (vm.Dialogo.Abierto) { vm.Dialogo.NoCommand.Execute(null); return true; }
        if (vm.TipoEditAbierto) { vm.CerrarTipoEditCommand.Execute(null); return true; }
        if (vm.TiposAbierto) { vm.CerrarTiposCommand.Execute(null); return true; }
        if (vm.ModalTareaAbierto) { vm.CerrarModalTareaCommand.Execute(null); return true; }
        return false;
    }

    //===================== arrastre de LISTAS por la barra izquierda =====================
    private void TipoPresionado(object? a, PointerPressedEventArgs e)
    {
        // Cleared on every press, so a stale candidate from an earlier press cannot start a drag.
        _tipoPresionado = null;
        if (!e.GetCurrentPoint(ListaTipos).Properties.IsLeftButtonPressed) return;
        if (e.Source is not Visual origen) return;
        var col = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault()?.Tag as CarpetaTarea;
        if (col is null || col.EsFija) return;
        _tipoPresionado = col;
        // Start point in ListaTipos coordinates, used by TipoMovido for the drag threshold.
        _tipoInicio = e.GetPosition(ListaTipos);
    }

    private void TipoMovido(object? a, PointerEventArgs e)
    {
        // Hit tests and offsets are computed in the PanelTablero's coordinates.
        if (DataContext is not TareasViewModel vm || ListaTipos.ItemsPanelRoot is not PanelTablero panel) return;
        var p = e.GetPosition(panel);

        if (_tipoArrastrado is null)
        {
            if (_tipoPresionado is null || !e.GetCurrentPoint(ListaTipos).Properties.IsLeftButtonPressed) return;
            var q = e.GetPosition(ListaTipos) - _tipoInicio;
            // Manhattan distance under 6 is still a click: a move of (3,2) sums to 5 and waits,
            // while (4,3) sums to 7 and starts the drag.
            if (Math.Abs(q.X) + Math.Abs(q.Y) < 6) return;
            var contenedor = ContenedorTipo(panel, _tipoPresionado);
            if (contenedor is null) return;
            _tipoArrastrado = _tipoPresionado;
            _tipoUltimoDestino = null;
            // p - q is the press point in panel coordinates, so the grab is its offset inside the
            // row: press at y 40 on a row topped at 30 gives 10.
            _tipoAgarre = p - q - contenedor.Bounds.Position;
            // Capture keeps move and release events coming after the pointer leaves the list.
            e.Pointer.Capture(ListaTipos);
        }

        // The row under the pointer is the first visible child spanning its Y, skipping the
        // dragged row itself.
        var destino = panel.Children
            .FirstOrDefault(x => x.IsVisible && !ReferenceEquals(x.DataContext, _tipoArrastrado)
                                 && p.Y >= x.Bounds.Top && p.Y <= x.Bounds.Bottom)?.DataContext as CarpetaTarea;
        // Moving only when the target changes stops repeated moves while hovering one row; fixed
        // folders never receive a drop.
        if (destino is not null && !ReferenceEquals(destino, _tipoUltimoDestino) && !destino.EsFija)
        {
            _tipoUltimoDestino = destino;
            vm.MoverTipo(_tipoArrastrado!, vm.CarpetasTipo.IndexOf(destino));
            // Refreshes bounds so the offset below uses the new order.
            panel.UpdateLayout();
        }
        else if (destino is null) _tipoUltimoDestino = null;

        var soltado = ContenedorTipo(panel, _tipoArrastrado!);
        if (soltado is not null)
            panel.Arrastrar(soltado, new Vector(0, (p - _tipoAgarre - soltado.Bounds.Position).Y));
        e.Handled = true;
    }
    /// <summary>
    /// Release and capture loss both call this; once _tipoArrastrado is null a repeat call only
    /// clears the press.
    /// </summary>
    private void TerminarArrastreTipo()
    {
        _tipoPresionado = null;
        if (_tipoArrastrado is null) return;
        _tipoArrastrado = null;
        _tipoUltimoDestino = null;
        (ListaTipos.ItemsPanelRoot as PanelTablero)?.Soltar();
        (DataContext as TareasViewModel)?.GuardarOrdenTipos();
    }
    private void TipoSoltado(object? a, PointerReleasedEventArgs e)
    {
        if (_tipoArrastrado is not null) { e.Pointer.Capture(null); TerminarArrastreTipo(); e.Handled = true; }
        else _tipoPresionado = null;
    }
    private void TipoCapturaPerdida(object? a, PointerCaptureLostEventArgs e) => TerminarArrastreTipo();

    //=============================== arrastre de tarjetas ===============================
    private void TarjetaPresionada(object? a, PointerPressedEventArgs e)
    {
        _papelPresionada = null;
        if (!e.GetCurrentPoint(Lista).Properties.IsLeftButtonPressed) return;
        if (e.Source is not Visual origen) return;
        var camino = origen.GetSelfAndVisualAncestors().ToList();
        // Any button in the chain blocks the drag.
        if (camino.Any(v => v is Button)) return;                 //botones de la tarjeta: no arrastran
        var tarjeta = camino.OfType<Border>().FirstOrDefault(b => b.Tag is TareaFila);
        if (tarjeta?.Tag is not TareaFila fila) return;
        _papelPresionada = fila;
        _tarjetaOrigen = tarjeta;
        // View coordinates, because the ghost and the folder hit tests are placed relative to the
        // whole view.
        _papelInicio = e.GetPosition(this);
    }

    private void TarjetaMovida(object? a, PointerEventArgs e)
    {
        var p = e.GetPosition(this);

        if (_papelArrastrada is null)
        {
            if (_papelPresionada is null || !e.GetCurrentPoint(Lista).Properties.IsLeftButtonPressed) return;
            var q = p - _papelInicio;
            if (Math.Abs(q.X) + Math.Abs(q.Y) < 6) return;
            _papelArrastrada = _papelPresionada;
            e.Pointer.Capture(Lista);
            // Marks the source card with the "arrastrada" class while its ghost follows the
            // pointer.
            _tarjetaOrigen?.Classes.Add("arrastrada");
            _fantasma = new Border
            {
                Classes = { "fantasma-tarea" },
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = _papelArrastrada.Titulo, FontSize = 12.5, FontWeight = FontWeight.SemiBold,
                                        TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = _papelArrastrada.Eliminada ? "Suéltala en una carpeta para recuperarla"
                                                                          : "Suéltala en una carpeta para moverla",
                                        FontSize = 10.5, Opacity = 0.7 }
                    }
                }
            };
            CapaArrastre.Children.Add(_fantasma);
        }

        // The ghost sits 12 right and 8 below the pointer.
        if (_fantasma is not null) { Canvas.SetLeft(_fantasma, p.X + 12); Canvas.SetTop(_fantasma, p.Y + 8); }

        // Every folder button in the view is tested against the pointer in its own coordinates;
        // the first hit in visual order wins.
        var carpeta = this.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.Tag is CarpetaTarea c && new Rect(b.Bounds.Size).Contains(e.GetPosition(b)));
        // Highlight classes change only when the target changes.
        if (!ReferenceEquals(carpeta, _carpetaDestino))
        {
            _carpetaDestino?.Classes.Remove("destino");
            _carpetaDestino = carpeta;
            _carpetaDestino?.Classes.Add("destino");
        }
        e.Handled = true;
    }

    private void TerminarArrastreTarjeta(bool soltar)
    {
        // Row and folder are read before the fields are cleared, since clearing loses them.
        var fila = _papelArrastrada;
        var col = _carpetaDestino?.Tag as CarpetaTarea;
        _papelPresionada = null;
        _papelArrastrada = null;
        _carpetaDestino?.Classes.Remove("destino");
        _carpetaDestino = null;
        _tarjetaOrigen?.Classes.Remove("arrastrada");
        _tarjetaOrigen = null;
        if (_fantasma is not null) { CapaArrastre.Children.Remove(_fantasma); _fantasma = null; }
        // Passing false (capture loss) cleans up without moving the task.
        if (soltar && fila is not null && col is not null)
            (DataContext as TareasViewModel)?.MoverA(fila, col);
    }

    private void TarjetaSoltada(object? a, PointerReleasedEventArgs e)
    {
        // The drag ends before capture is released, so the capture-lost handler then finds no drag
        // and does nothing.
        if (_papelArrastrada is not null) { TerminarArrastreTarjeta(true); e.Pointer.Capture(null); e.Handled = true; }
        else _papelPresionada = null;
    }
    private void TarjetaCapturaPerdida(object? a, PointerCaptureLostEventArgs e) { if (_papelArrastrada is not null) TerminarArrastreTarjeta(false); }
}
