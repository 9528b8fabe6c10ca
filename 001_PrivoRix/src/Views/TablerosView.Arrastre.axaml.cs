using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Views;

/// <summary>
/// Arrastrar tarjetas entre columnas. El puntero se captura en la vista
/// entera: así `PointerMoved` y `PointerReleased` siguen llegando aunque
/// el cursor salga de la tarjeta, y los huecos del hueco-grid por donde
/// debería pasar la trayectoria no frenan nada. La columna destino se
/// calcula por posición — `GetVisualsAt` solo devolvería la columna
/// justo debajo del puntero.
/// </summary>
public partial class TablerosView : UserControl
{
    void Click(object? s, RoutedEventArgs e)
    {
        if (e.Source is not Visual v) return;
        if (DataContext is not TablerosViewModel vm) return;

        var boton = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        // Galería por Tag (laboratorio): el Tag del botón (o de un
        // ancestro, p.ej. StackPanel) lleva el DefTablero (ReflectedEvent
        // .Tag está obsoleto y siempre es null).
        if (boton?.Tag is DefTablero def && boton.Classes.Contains("elegir-tablero"))
        {
            vm.Elegir(def);
            e.Handled = true;
            return;
        }
        // Tarjetas de la vista calendario (AXAML genérico): las
        // arrastrables abren el evento (un toque sin movimiento); las
        // demás enseñan en la franja lateral.
        if (boton?.Tag is TarjetaTablero t
            && boton.Classes.Contains("cal-tarjeta"))
        {
            if (t.Arrastrable) vm.AbrirEvento(t);
            else { vm.Tocar(t); Detalle.Animar(); }
            e.Handled = true;
            return;
        }
        // Día del calendario (vista Mes): salta a la vista Semana.
        if (boton?.Tag is DiaCalendario dia
            && boton.Classes.Contains("cal-dia"))
        {
            vm.IrAlDia(dia);
            e.Handled = true;
            return;
        }
        // Filtros de la barra fina del calendario: alternan la visibilidad
        // de su tipo y sus eventos en la vista activa.
        if (boton?.Tag is FiltroCalendario flc
            && boton.Classes.Contains("cal-filtro"))
        {
            flc.Activo = !flc.Activo;
            e.Handled = true;
            return;
        }
        // Cumplimiento: línea de la tabla → abre el documento.
        if (boton?.Tag is FilaCumplimiento fCum
            && boton.Classes.Contains("kpi-abrir"))
        {
            vm.AbrirDesdeTabla(fCum);
            e.Handled = true;
            return;
        }
        // Timeline de montaje (Gantt de obras): abre el evento programado.
        if (boton?.Tag is FilaGantt fGt && fGt.Tarjeta is { } tGt
            && boton.Classes.Contains("gt-fila"))
        {
            vm.AbrirEvento(tGt);
            e.Handled = true;
            return;
        }
        // Leyenda de color por obra: filtra por esa obra (toggle).
        if (boton?.Tag is OpcionObraColor ooc
            && boton.Classes.Contains("leyenda-obra"))
        {
            vm.FiltrarPorObra(ooc);
            e.Handled = true;
            return;
        }
    }

    void Pulsado(object? s, PointerPressedEventArgs e)
    {
        if (e.Source is not Visual v || DataContext is not TablerosViewModel) return;
        var ancestros = v.GetSelfAndVisualAncestors().ToList();
        // Los botones de la tarjeta (adjuntos) no inician arrastre.
        if (ancestros.Any(l => l is Button)) return;
        var tarjeta = ancestros.OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("tarjeta"))
            ?.Tag as TarjetaTablero;
        if (tarjeta is null) return;
        // Solo botón izquierdo (o toque): el clic derecho no inicia el
        // arrastre.
        var punto = e.GetCurrentPoint(this);
        // Touch is accepted whatever the button flags say. Any other pointer needs the left
        // button.
        if (!punto.Properties.IsLeftButtonPressed
            && e.Pointer.Type != PointerType.Touch) return;

        var borde = ancestros.OfType<Border>()
            .First(b => b.Classes.Contains("tarjeta"));
        _tarjeta = tarjeta;
        _arrastrando = false;
        _destino = null;
        _inicio = e.GetPosition(Raiz);
        // Grab offset: the pointer's position inside the card. Pointer at (130, 80) over a card
        // whose corner is at (100, 60) gives (30, 20), so the ghost follows with the same point
        // under the cursor. If TranslatePoint returns null, the offset falls back to zero.
        _agarre = _inicio - (borde.TranslatePoint(new Point(0, 0), Raiz) ?? _inicio);
        Fantasma.Width = borde.Bounds.Width;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    void Moviendo(object? s, PointerEventArgs e)
    {
        if (_tarjeta is null || DataContext is not TablerosViewModel vm) return;
        var p = e.GetPosition(Raiz);

        if (!_arrastrando)
        {
            // Sin permiso de mover (Solo Lectura) no arranca el arrastre:
            // la tarjeta es de solo miras. Umbral mínimo: un clic con la
            // mano algo temblona no arranca el arrastre (solo lo distingue
            // el recuento de píxeles).
            if (!vm.Movible || Point.Distance(p, _inicio) < 6) return;
            _arrastrando = true;
            _tarjeta.Arrastrando = true;
            Fantasma.Content = _tarjeta;
            CapaArrastre.IsVisible = true;
        }
        Canvas.SetLeft(Fantasma, p.X - _agarre.X);
        Canvas.SetTop(Fantasma, p.Y - _agarre.Y);
        var col = ColumnaEn(p);
        if (!ReferenceEquals(col, _destino))
        {
            if (_destino is not null) _destino.Resaltada = false;
            _destino = col;
            // The origin column is never highlighted. Only the column that was last under the
            // pointer is cleared.
            if (col is not null && col.Clave != _tarjeta.Columna)
                col.Resaltada = true;
        }
        // Desplazamiento horizontal al llegar al borde: las columnas
        // pueden empujar más allá del ancho visible.
        var x = e.GetPosition(Desplazador).X;
        // Auto-scroll fires only on pointer moves: 14 px per event while within 50 px of either
        // edge. A pointer held still at the edge does not keep scrolling.
        if (x > Desplazador.Bounds.Width - 50)
            Desplazador.Offset += new Vector(14, 0);
        else if (x < 50)
            Desplazador.Offset -= new Vector(14, 0);
    }

    void Soltado(object? s, PointerReleasedEventArgs e)
    {
        if (_tarjeta is null || DataContext is not TablerosViewModel vm) return;
        var tarjeta = _tarjeta;
        var destino = _destino;
        var arrastrando = _arrastrando;
        // Drag state is read into locals before Terminar(), so the outcome below does not depend
        // on what Terminar() clears.
        Terminar();
        e.Pointer.Capture(null);
        // No movement past the threshold counts as a tap. A drop outside every column, or on the
        // card's own column, moves nothing.
        if (!arrastrando) { vm.Tocar(tarjeta); Detalle.Animar(); }
        else if (destino is not null && destino.Clave != tarjeta.Columna)
            vm.Mover(tarjeta, destino);
        e.Handled = true;
    }

    void PerdidaCaptura(object? s, PointerCaptureLostEventArgs e) => Terminar();

    /// <summary>Escape: si el panel de detalle está abierto y no hay encima
    /// pago, solicitud ni visor, lo pliega con su animación; si no, cierra
    /// lo que esté abierto arriba.</summary>
    void KeyDownRaiz(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not TablerosViewModel vm) return;
        // Primero se pliega el panel de detalle con su animación de salida;
        // un segundo Escape, con el panel ya cerrado, hace lo de siempre.
        if (vm.DetalleAbierto && !vm.PagoAbierto && !vm.SolAbierta
            && !vm.Visor.Abierto)
        {
            // The close command runs only when the exit animation ends. The key is marked handled
            // at once, so nothing else closes meanwhile.
            Detalle.AnimarCierre(
                () => vm.CerrarDetalleCommand.Execute(null));
            e.Handled = true;
            return;
        }
        // Handled is set only when something actually closed, so an unused Escape keeps bubbling.
        if (vm.CerrarLoDeArriba()) e.Handled = true;
    }

    void CalPulsado(object? s, PointerPressedEventArgs e)
    {
        if (e.Source is not Visual v
            || DataContext is not TablerosViewModel { EsCalendario: true }) return;
        var boton = v.GetSelfAndVisualAncestors().OfType<Button>()
            .FirstOrDefault(b => b.Classes.Contains("cal-tarjeta"));
        // Cards that cannot be dragged return without marking the press handled, so Click still
        // reaches them and shows them in the side strip.
        if (boton?.Tag is not TarjetaTablero t || !t.Arrastrable) return;
        var p = e.GetCurrentPoint(this);
        if (!p.Properties.IsLeftButtonPressed) return;
        _calTarjeta = t;
        _calArrastrando = false;
        _calInicio = e.GetPosition(Raiz);
        _calAgarre = _calInicio - (boton.TranslatePoint(new Point(0, 0), Raiz) ?? _calInicio);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    void CalMoviendo(object? s, PointerEventArgs e)
    {
        if (_calTarjeta is null) return;
        var p = e.GetPosition(Raiz);
        if (!_calArrastrando)
        {
            if (Point.Distance(p, _calInicio) < 6) return;
            _calArrastrando = true;
            Fantasma.Width = 220; // tarjeta, no fila de Por montar
            Fantasma.Content = _calTarjeta;
            CapaArrastre.IsVisible = true;
        }
        // The ghost is 220 wide here. Capping the offset at 200 keeps the cursor over it even when
        // the grab was further right on a wider button. A grab at x = 350 puts the cursor 200 px
        // into the ghost.
        Canvas.SetLeft(Fantasma, p.X - Math.Min(_calAgarre.X, 200));
        Canvas.SetTop(Fantasma, p.Y - _calAgarre.Y);
        var celda = CeldaEn(p);
        if (!ReferenceEquals(celda, _calCelda))
        {
            // The "destino" class moves from the previous cell to the new one. A null cell leaves
            // no cell marked.
            _calCelda?.Classes.Remove("destino");
            _calCelda = celda;
            _calCelda?.Classes.Add("destino");
        }
    }

    void CalSoltado(object? s, PointerReleasedEventArgs e)
    {
        if (_calTarjeta is null || DataContext is not TablerosViewModel vm) return;
        var tarjeta = _calTarjeta;
        var arrastrando = _calArrastrando;
        var celda = _calCelda;
        TerminarCal();
        e.Pointer.Capture(null);
        // No movement opens the event. A drop outside any day or week cell changes nothing.
        if (!arrastrando) vm.AbrirEvento(tarjeta);
        else
        {
            if (celda?.Tag is DiaCalendario dia) vm.MoverAlDia(tarjeta, dia);
            else if (celda?.Tag is CeldaSemana cel) vm.MoverACelda(tarjeta, cel);
        }
        e.Handled = true;
    }

    void DobleClickCalendario(object? s, TappedEventArgs e)
    {
        if (e.Source is not Visual v
            || DataContext is not TablerosViewModel { EsCalendario: true } vm) return;
        var ancestros = v.GetSelfAndVisualAncestors().ToList();
        // A double tap on a card must not also create an event in the cell beneath it.
        if (ancestros.Any(i => i is Button)) return; // sobre una tarjeta: no es celda
        var celda = ancestros.OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("cal-celda"))?.Tag;
        if (celda is DiaCalendario dia)
        {
            vm.NuevoEvento(dia.Fecha);
            e.Handled = true;
        }
        else if (celda is CeldaSemana cel)
        {
            vm.NuevoEnCelda(cel);
            e.Handled = true;
        }
    }

    void VerDetalle(object? o)
    {
        if (o is FilaCumplimiento f && DataContext is TablerosViewModel vm)
            vm.AbrirDesdeTabla(f);
    }

    void CerrarDetalle(object? a, EventArgs e) =>
        Detalle.AnimarCierre(() => (DataContext as TablerosViewModel)
            ?.CerrarDetalleCommand.Execute(null));

    void PerdiendoFoco(object? a, FocusChangedEventArgs e) =>
        (DataContext as TablerosViewModel)?.FijarAvanceEscrito();

    // Clic en el panel de fondo de un evento: lo cierra (el panel tiene
    // que estar bajo la tarjeta, no puede tragarse sus clics).
    void FondoPanel(object? a, PointerPressedEventArgs e)
    {
        if (DataContext is TablerosViewModel vm)
            vm.CerrarEventoCommand.Execute(null);
        // The press is marked handled even without a view model, so it never reaches what lies
        // behind the panel.
        e.Handled = true;
    }

    // Desde el panel de detalle: ir al documento de origen.
    void DobleTocarDetalle(object? a, EventArgs e) =>
        (DataContext as TablerosViewModel)?.IrDesdeDetalleCommand.Execute(null);
}
