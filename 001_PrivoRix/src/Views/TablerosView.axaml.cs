using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Tableros. Las TARJETAS se mueven entre columnas arrastrándolas. Un toque SIN
/// arrastre abre la tarjeta. Cuando se arrastra, se monta una COPIA FANTASMA en una
/// capa encima de todo que sigue al cursor; las columnas destino se resaltan al
/// pasar. Al arrastrar cerca de los bordes izquierdo/derecho, el tablero se
/// desplaza en horizontal.
/// </summary>
public partial class TablerosView : UserControl
{
    // ===== ESTADO DEL ARRASTRE DE TARJETAS =====
    private TarjetaTablero _tarjeta;
    private ColumnaTablero _destino;
    private Point _inicio;          // posición en Raiz donde se pulsó
    private Vector _agarre;         // dónde se pulsó dentro de la tarjeta
    private bool _arrastrando;

    // ===== ESTADO DEL ARRASTRE DEL CALENDARIO (mensual y semanal) =====
    // Mismo patrón que el tablero: un toque abre el evento y arrastrar lo mueve
    // a otro día (o a otra celda de la semana).
    private TarjetaTablero _calTarjeta;
    private Border _calCelda;
    private Point _calInicio;
    private Vector _calAgarre;
    private bool _calArrastrando;

    private TablerosViewModel _vm;

    private static System.Action<object> _abrirFila;

    // Termina cualquier arrastre en curso (suelta o pérdida de captura) y limpia la capa.
    private void Terminar()
    {
        if (_tarjeta is not null) _tarjeta.Arrastrando = false;
        if (_destino is not null) _destino.Resaltada = false;
        _tarjeta = null;
        _destino = null;
        _arrastrando = false;
        CapaArrastre.IsVisible = false;
        Fantasma.Content = null;
    }

    private void Raiz_PointerMoved(object s, PointerEventArgs e)
    {
        if (_tarjeta is null || DataContext is not TablerosViewModel vm) return;
        var p = e.GetPosition(Raiz);

        if (!_arrastrando)
        {
            // Hasta sobrepasar el umbral es un toque; si el tablero está fijado,
            // no arrastra y el toque abre la tarjeta.
            if (!vm.Movible || Point.Distance(p, _inicio) < 6) return;
            _arrastrando = true;
            _tarjeta.Arrastrando = true;
            Fantasma.Content = _tarjeta;
            CapaArrastre.IsVisible = true;
        }

        // The ghost is offset by the grab point, so it keeps the cursor at the same spot inside
        // the card. For example, a grab at (20,10) and the cursor at (300,200) put the ghost at
        // (280,190).
        Canvas.SetLeft(Fantasma, p.X - _agarre.X);
        Canvas.SetTop(Fantasma, p.Y - _agarre.Y);

        // Columna bajo el cursor.
        var bajo = ColumnaEn(p);
        if (!ReferenceEquals(bajo, _destino))
        {
            if (_destino is not null) _destino.Resaltada = false;
            _destino = bajo;
            // The card's own column is never highlighted, which matches the release rule that
            // ignores a drop there.
            if (bajo is not null && bajo.Clave != _tarjeta.Columna) bajo.Resaltada = true;
        }

        // Si el cursor se acerca al borde izquierdo/derecho del tablero, lo
        // desplaza en horizontal para poder dejar la tarjeta dos o más
        // columnas más allá.
        const double zona = 50, velocidad = 14;
        double cx = e.GetPosition(Desplazador).X;
        // Each move event within 50 units of an edge scrolls 14 units. Scrolling happens only
        // while the pointer keeps moving, not while it rests near the edge.
        if (cx > Desplazador.Bounds.Width - zona)
            Desplazador.Offset += new Vector(velocidad, 0);
        else if (cx < zona)
            Desplazador.Offset -= new Vector(velocidad, 0);
    }

    private void Raiz_PointerReleased(object s, PointerReleasedEventArgs e)
    {
        if (_tarjeta is null || DataContext is not TablerosViewModel vm) return;
        var t = _tarjeta;
        var destino = _destino;
        // A release without crossing the threshold counts as a tap, and the card opens instead of
        // moving.
        var arrastro = _arrastrando;
        // Terminar clears the drag fields, so the card, target column and drag flag are copied
        // first; the decision below uses those copies.
        Terminar();
        e.Pointer.Capture(null);

        if (!arrastro)
        {
            vm.Tocar(t);
            Detalle.Animar();
        }
        else if (destino is not null && destino.Clave != t.Columna)
        {
            vm.Mover(t, destino);
        }

        e.Handled = true;
    }

    // El pointer puede perderse si el SO/ventana secundaria roba la captura:
    // limpiamos para que la tarjeta no se quede "pegada" pendiente.
    private void Raiz_PointerCaptureLost(object s, PointerCaptureLostEventArgs _) => Terminar();

    // Esc cierra el detalle de la tarjeta con su animación si no hay nada abierto
    // encima; si no, cierra lo que esté más arriba.
    private void Raiz_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not TablerosViewModel vm) return;
        // The detail closes only when no payment, request or viewer panel is open over it.
        // Otherwise the topmost open panel is closed.
        if (vm.DetalleAbierto && !vm.PagoAbierto && !vm.SolAbierta && !vm.Visor.Abierto)
        {
            // The close command runs only after the animation ends, so the panel stays bound while
            // it animates.
            Detalle.AnimarCierre(() => vm.CerrarDetalleCommand.Execute(null));
            e.Handled = true;
        }
        else if (vm.CerrarLoDeArriba()) e.Handled = true;
    }

    // ===== CALENDARIO: toque abre, arrastre mueve =====

    // Suelta: si no hubo arrastre, abre el evento (toque normal); si hubo, el
    // evento se mueve al día (vista mensual) o a la celda (vista semanal)
    // marcada durante el arrastre.
    private void CalTarjeta_ReleasedCal(object s, PointerReleasedEventArgs e)
    {
        if (_calTarjeta is null || DataContext is not TablerosViewModel vm) return;
        var t = _calTarjeta;
        var arrastro = _calArrastrando;
        var celda = _calCelda;
        // The captured card, drag flag and cell are read before TerminarCal, mirroring the board
        // release.
        TerminarCal();
        e.Pointer.Capture(null);

        if (!arrastro) vm.AbrirEvento(t);
        else if (celda?.Tag is DiaCalendario dc) vm.MoverAlDia(t, dc);
        else if (celda?.Tag is CeldaSemana cs) vm.MoverACelda(t, cs);
        e.Handled = true;
    }

    // Abre la tarjeta correspondiente a una fila de la tabla de cumplimiento.
    private void AbrirFilaKpi(object o)
    {
        if (o is FilaCumplimiento fila && DataContext is TablerosViewModel vm)
            vm.AbrirDesdeTabla(fila);
    }

    // Al perder el foco, el avance escrito se fija.
    private void AvanceNumero_LostFocus(object s, FocusChangedEventArgs e)
        => (DataContext as TablerosViewModel)?.FijarAvanceEscrito();

    // Pulsar fuera del evento abierto lo cierra.
    private void FondoEvento_PointerPressed(object s, PointerPressedEventArgs e)
    {
        if (DataContext is TablerosViewModel vm)
            vm.CerrarEventoCommand.Execute(null);
        // The press is marked handled so it doesn't also reach the controls underneath.
        e.Handled = true;
    }
}
