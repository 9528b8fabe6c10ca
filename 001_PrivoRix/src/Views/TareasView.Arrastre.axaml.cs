/*
 * Wires up the task view's input handling in the constructor. A bubbling click dispatcher turns a
 * button's class and Tag type into a ViewModel command. Taps on task cards open the task, Enter
 * sends the chat message, and Escape closes the first open overlay. Two pointer-drag state
 * machines each run press, then movement past a 6-unit threshold, then release or capture loss.
 * One reorders non-fixed folder pills in a PanelTablero through MoverTipo; the other floats a
 * ghost card over CapaArrastre and highlights the folder button under the pointer, keeping its
 * state in private fields between handlers.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TareasView : UserControl
{
    /// <summary>
    /// Handlers are attached after InitializeComponent, because the named controls used below
    /// (Lista, ListaTipos, TablaTipos, CajaMensaje, CapaArrastre) are assigned there.
    /// </summary>
    public TareasView()
    {
        InitializeComponent();
        // Los botones de acción (carpetas, tarjetas, tipos y adjuntos) disparan
        // el comando del ViewModel que corresponde a su clase y a su Tag.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // The click source may be an inner element such as text, so the code climbs to the
            // nearest Button ancestor. Without a TareasViewModel as DataContext nothing runs.
            if (e.Source is not Visual v || DataContext is not TareasViewModel vm) return;
            var boton = v.GetSelfAndVisualAncestors()
                .OfType<Avalonia.Controls.Button>().FirstOrDefault();
            if (boton is null) return;
            // Each case needs both the class and the matching Tag type, and the first match
            // executes and returns. A button tagged "carpeta" whose Tag is a TareaFila matches no
            // case and does nothing.
            if (boton.Classes.Contains("carpeta") &&
                boton.Tag is CarpetaTarea carpeta)
            { vm.AbrirCarpetaCommand.Execute(carpeta); return; }
            if (boton.Classes.Contains("marcar") &&
                boton.Tag is TareaFila hecha) { vm.AlternarCompletadaCommand.Execute(hecha); return; }
            if (boton.Classes.Contains("borrar-tarea") &&
                boton.Tag is TareaFila borrable) { vm.BorrarDesdeListaCommand.Execute(borrable); return; }
            if (boton.Classes.Contains("tipo-editar") &&
                boton.Tag is TipoFila tipo) { vm.EditarTipoCommand.Execute(tipo); return; }
            if (boton.Classes.Contains("tipo-eliminar") &&
                boton.Tag is TipoFila borrado) { vm.EliminarTipoFilaCommand.Execute(borrado); return; }
            if (boton.Classes.Contains("tipo-estado") &&
                boton.Tag is TipoFila estado) { vm.AlternarTipoCommand.Execute(estado); return; }
            if (boton.Classes.Contains("adj-bajar") &&
                boton.Tag is AdjuntoFila bajado) { vm.DescargarAdjuntoCommand.Execute(bajado); return; }
            if (boton.Classes.Contains("adj-borrar") &&
                boton.Tag is AdjuntoFila adjunto)
                vm.EliminarAdjuntoCommand.Execute(adjunto);
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: false);

        OrdenarTiposArrastrando();
        // MenuLista receives context requests raised directly on the folder list or bubbling up
        // from its items.
        ListaTipos.AddHandler(InputElement.ContextRequestedEvent, MenuLista,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: false);
        RecuperarArrastrando();

        // Tocar una tarjeta abre su tarea. Los controles internos (botones,
        // cajas de texto y desplegables) se saltan: tienen su propio manejo.
        Lista.AddHandler(InputElement.TappedEvent, (_, e) =>
        {
            // The handler is registered with handledEventsToo, so a tap still arrives after an
            // inner element has marked it handled.
            if (e.Source is not Visual v || DataContext is not TareasViewModel vm) return;
            // The walk climbs from the tapped element and stops at Lista, so elements outside the
            // list never count. Any button, text box or combo box met before the card cancels the
            // open.
            foreach (var anc in v.GetSelfAndVisualAncestors())
            {
                if (ReferenceEquals(anc, Lista)) break;          // llegamos a la lista
                if (anc is Avalonia.Controls.Button or Avalonia.Controls.TextBox
                    or Avalonia.Controls.ComboBox) return;       // es un control interno
                // A card is recognised as a Border whose Tag holds a TareaFila, the same test the
                // card drag uses.
                if (anc is Border b && b.Tag is TareaFila t)
                { vm.AbrirTareaCommand.Execute(t); break; }      // la tarjeta
            }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);

        // Click en la tabla de tipos → abre el modal de editar.
        PrivoRix.Controls.ModalRegistro.AbrirAlPinchar(TablaTipos, fila =>
        {
            // Rows that are not a TipoFila are ignored.
            if (fila is TipoFila t && DataContext is TareasViewModel vm)
                vm.EditarTipoCommand.Execute(t);
        });

        // Enter envía el mensaje del chat; Shift+Enter inserta un salto de
        // línea. En Tunnel: la caja de varias líneas se come el Enter en su
        // propio handler.
        CajaMensaje.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Shift+Enter returns without marking the key handled, so the multiline box inserts
            // the line break itself.
            if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
            if (DataContext is TareasViewModel vm)
                vm.EnviarMensajeCommand.Execute(null);
            e.Handled = true;   // que no meta ningún salto de línea
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);

        // Escape: cierra el diálogo, el editor o el modal abiertos, en ese
        // orden; si no hay ninguno, deja pasar la tecla.
        ModalRegistro.CerrarConEscape(this, () =>
        {
            // Returning true consumes the key, and only one layer closes per press. With the
            // dialog open over the type editor, the first Escape answers No and the second closes
            // the editor.
            if (DataContext is not TareasViewModel vm) return false;
            if (vm.Dialogo.Abierto) { vm.Dialogo.NoCommand.Execute(null); return true; }
            if (vm.TipoEditAbierto) { vm.CerrarTipoEditCommand.Execute(null); return true; }
            if (vm.TiposAbierto) { vm.CerrarTiposCommand.Execute(null); return true; }
            if (vm.ModalTareaAbierto) { vm.CerrarModalTareaCommand.Execute(null); return true; }
            return false;
        });
    }

    // ---- Ordenar las carpetas ARRASTRANDO cada pastilla (motor PanelTablero,
    //      que trabaja sobre coordenadas LOCALES del panel). ----
    private CarpetaTarea? _tipoPresionado, _tipoArrastrado, _tipoUltimoDestino;
    /// <summary>
    /// _tipoInicio is the press point in ListaTipos coordinates. _tipoAgarre is the offset from the
    /// pill's top-left corner to the grab point, in panel coordinates.
    /// </summary>
    private Avalonia.Point _tipoInicio, _tipoAgarre;

    // Busca en el panel la pastilla de la carpeta dada.
    private Avalonia.Controls.Control? ContenedorTipo(Controls.PanelTablero panel, CarpetaTarea c) =>
        panel.Children.FirstOrDefault(x => ReferenceEquals(x.DataContext, c));

    /// <summary>
    /// The folder drag has three states: idle, pressed (_tipoPresionado set) and dragging
    /// (_tipoArrastrado set). All handlers tunnel, so the list sees the pointer before the pill
    /// buttons do.
    /// </summary>
    private void OrdenarTiposArrastrando()
    {
        ListaTipos.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Every press clears the previous candidate, so a press on a fixed folder or on empty
            // space never starts a drag.
            _tipoPresionado = null;
            if (!e.GetCurrentPoint(ListaTipos).Properties.IsLeftButtonPressed
                || e.Source is not Visual v) return;
            var boton = v.GetSelfAndVisualAncestors().OfType<Avalonia.Controls.Button>().FirstOrDefault();
            if (boton?.Tag is CarpetaTarea c && !c.EsFija)   // las fijas no se mueven
            { _tipoPresionado = c; _tipoInicio = e.GetPosition(ListaTipos); }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        ListaTipos.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (DataContext is not TareasViewModel vm
                || ListaTipos.ItemsPanelRoot is not Controls.PanelTablero panel) return;
            var p = e.GetPosition(panel);   // coordenadas LOCALES del panel

            if (_tipoArrastrado is null)
            {
                if (_tipoPresionado is null || !e.GetCurrentPoint(ListaTipos).Properties.IsLeftButtonPressed) return;
                var delta = e.GetPosition(ListaTipos) - _tipoInicio;
                // The threshold uses the sum of absolute offsets. A delta of (3,2) sums to 5 and
                // stays a press; (4,2) sums to 6 and starts the drag.
                if (System.Math.Abs(delta.X) + System.Math.Abs(delta.Y) < 6) return;
                var contenedor = ContenedorTipo(panel, _tipoPresionado);
                if (contenedor is null) return;
                _tipoArrastrado = _tipoPresionado;
                _tipoUltimoDestino = null;
                // p minus delta recovers the press point in panel space. Example: the pointer is
                // now at Y 47 with delta Y 7 on a pill whose top is 30, so 47 - 7 - 30 gives a
                // grab offset of 10.
                _tipoAgarre = p - delta - contenedor.Bounds.Position;
                // Capturing the pointer keeps moves and the release coming to ListaTipos even when
                // the pointer leaves it.
                e.Pointer.Capture(ListaTipos);
            }

            // Hueco de inserción = pastilla que cubre la posición del puntero.
            var destino = panel.Children
                .FirstOrDefault(x => x.IsVisible
                    && !ReferenceEquals(x.DataContext, _tipoArrastrado)
                    && p.Y >= x.Bounds.Top && p.Y <= x.Bounds.Bottom)
                ?.DataContext as CarpetaTarea;
            // The target is the first visible pill, other than the dragged one, whose vertical
            // span holds the pointer's Y; X is not compared. Remembering the last target avoids
            // calling MoverTipo again while the pointer stays on one pill. A gap clears it, so
            // re-entering the same pill moves again. Fixed folders are never targets.
            if (destino is not null && !ReferenceEquals(destino, _tipoUltimoDestino) && !destino.EsFija)
            {
                _tipoUltimoDestino = destino;
                // The dragged folder is moved to the target's index in CarpetasTipo.
                vm.MoverTipo(_tipoArrastrado, vm.CarpetasTipo.IndexOf(destino));
                panel.UpdateLayout();   // recoloca antes de mover la pastilla arrastrada
            }
            else if (destino is null) _tipoUltimoDestino = null;

            var fantasma = ContenedorTipo(panel, _tipoArrastrado);
            // Only a vertical offset is passed. Example: grab offset 10, pointer Y 80 and a
            // laid-out pill top of 60 give 80 - 10 - 60 = 10, drawing the pill 10 below its slot.
            if (fantasma is not null) panel.Arrastrar(fantasma, new Avalonia.Vector(0, (p - _tipoAgarre - fantasma.Bounds.Position).Y));
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        ListaTipos.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // A release with no drag only drops the candidate, so the next press starts clean.
            if (_tipoArrastrado is not null)
            { e.Pointer.Capture(null); TerminarArrastreTipo(); e.Handled = true; }
            else _tipoPresionado = null;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Capture loss also calls TerminarArrastreTipo, including after the release above lets go
        // of capture.
        ListaTipos.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => TerminarArrastreTipo(),
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    // ---- Tareas: llevar su tarjeta ARRASTRANDO a una carpeta la mueve o,
    //      si está eliminada, la recupera. ----
    private TareaFila? _papelPresionada, _papelArrastrada;
    private Avalonia.Point _papelInicio;
    /// <summary>
    /// _tarjetaOrigen is the pressed card, which gets the "arrastrada" class once the drag starts.
    /// _fantasma is the floating preview added to CapaArrastre.
    /// </summary>
    private Border? _fantasma, _tarjetaOrigen;
    // La carpeta bajo el puntero mientras se arrastra una tarjeta (resaltada con la clase «destino»).
    private Avalonia.Controls.Button? _carpetaDestino;

    /// <summary>
    /// This follows the same press, threshold and capture pattern as the folder drag. Positions are
    /// taken relative to the whole view, because the ghost and the folder hit test span the whole
    /// view rather than the list.
    /// </summary>
    private void RecuperarArrastrando()
    {
        Lista.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            _papelPresionada = null;
            if (!e.GetCurrentPoint(Lista).Properties.IsLeftButtonPressed
                || e.Source is not Visual v) return;
            // The ancestor chain is built once and used both for the button check and for the card
            // lookup.
            var cadena = v.GetSelfAndVisualAncestors().ToList();
            // Los botones de la tarjeta tienen su propio manejo:
            // ésos mandan sobre el arrastre.
            if (cadena.Any(x => x is Avalonia.Controls.Button)) return;
            // Enganche sobre la tarjeta: el Border que lleva la fila en su Tag.
            var tarjeta = cadena.OfType<Border>()
                .FirstOrDefault(b => b.Tag is TareaFila);
            // A press on list space outside any card leaves the candidate null, so no drag can
            // begin.
            if (tarjeta?.Tag is TareaFila papel)
            { _papelPresionada = papel; _tarjetaOrigen = tarjeta; _papelInicio = e.GetPosition(this); }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        Lista.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            var p = e.GetPosition(this);
            if (_papelArrastrada is null)
            {
                if (_papelPresionada is null || !e.GetCurrentPoint(Lista).Properties.IsLeftButtonPressed) return;
                var delta = p - _papelInicio;
                if (System.Math.Abs(delta.X) + System.Math.Abs(delta.Y) < 6) return;   // aún no es arrastre
                _papelArrastrada = _papelPresionada;
                e.Pointer.Capture(Lista);
                _tarjetaOrigen?.Classes.Add("arrastrada");
                // The hint text depends on Eliminada: a deleted task is recovered by the drop, any
                // other task is moved.
                _fantasma = new Border { Classes = { "fantasma-tarea" }, Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = _papelArrastrada.Titulo, FontSize = 12.5,
                            FontWeight = Avalonia.Media.FontWeight.SemiBold,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                        new TextBlock
                        {
                            Text = _papelArrastrada.Eliminada
                                ? "Suéltala en una carpeta para recuperarla"
                                : "Suéltala en una carpeta para moverla",
                            FontSize = 10.5, Opacity = 0.7
                        }
                    }
                }};
                CapaArrastre.Children.Add(_fantasma);
            }
            if (_fantasma is not null)
            {
                // The ghost sits 12 right of and 8 below the pointer. A pointer at (200,150)
                // places it at (212,158).
                Avalonia.Controls.Canvas.SetLeft(_fantasma, p.X + 12);
                Avalonia.Controls.Canvas.SetTop(_fantasma, p.Y + 8);
            }
            // On every move, each Button in the view tagged with a CarpetaTarea has its origin
            // translated into view coordinates. The first one whose rectangle contains the pointer
            // wins, and the result is null over no folder.
            var carpeta = this.GetVisualDescendants().OfType<Avalonia.Controls.Button>()
                              .FirstOrDefault(b => b.Tag is CarpetaTarea
                                  && b.TranslatePoint(new Avalonia.Point(), this) is { } origen
                                  && new Rect(origen, b.Bounds.Size).Contains(p));
            // Classes change only when the target changes. The old folder loses "destino" before
            // the new one gains it, and leaving all folders clears the highlight.
            if (!ReferenceEquals(carpeta, _carpetaDestino))
            {
                _carpetaDestino?.Classes.Remove("destino");
                _carpetaDestino = carpeta;
                _carpetaDestino?.Classes.Add("destino");
            }
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        Lista.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // A release passes true to TerminarArrastreTarjeta before letting go of capture.
            // Capture loss passes false, and only while a drag is still recorded.
            if (_papelArrastrada is not null)
            { TerminarArrastreTarjeta(true); e.Pointer.Capture(null); e.Handled = true; }
            else _papelPresionada = null;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        Lista.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) =>
        { if (_papelArrastrada is not null) TerminarArrastreTarjeta(false); },
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    // Reparte el clic de un botón de acción: según su clase y el tipo de su
    // Tag, ejecuta el comando del ViewModel que le toca.
    private void Boton_Click(object? sender, RoutedEventArgs e)
    {
        // This dispatch table matches the constructor's click handler but uses else-if, so at most
        // one command runs per click.
        if (e.Source is not Visual origen || DataContext is not TareasViewModel vm) return;
        var b = origen.GetSelfAndVisualAncestors().OfType<Avalonia.Controls.Button>().FirstOrDefault();
        if (b is null) return;
        bool Es(string clase) => b.Classes.Contains(clase);

        if (Es("carpeta") && b.Tag is CarpetaTarea carpeta) vm.AbrirCarpetaCommand.Execute(carpeta);
        else if (Es("marcar") && b.Tag is TareaFila marcada) vm.AlternarCompletadaCommand.Execute(marcada);
        else if (Es("borrar-tarea") && b.Tag is TareaFila borrada) vm.BorrarDesdeListaCommand.Execute(borrada);
        else if (Es("tipo-editar") && b.Tag is TipoFila editado) vm.EditarTipoCommand.Execute(editado);
        else if (Es("tipo-eliminar") && b.Tag is TipoFila eliminado) vm.EliminarTipoFilaCommand.Execute(eliminado);
        else if (Es("tipo-estado") && b.Tag is TipoFila alternado) vm.AlternarTipoCommand.Execute(alternado);
        else if (Es("adj-bajar") && b.Tag is AdjuntoFila descarga) vm.DescargarAdjuntoCommand.Execute(descarga);
        else if (Es("adj-borrar") && b.Tag is AdjuntoFila quitado) vm.EliminarAdjuntoCommand.Execute(quitado);
    }
}
