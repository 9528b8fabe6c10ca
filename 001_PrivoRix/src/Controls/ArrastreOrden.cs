using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;

namespace PrivoRix.Controls;

/// <summary>
/// Reordenar arrastrando sobre un Panel (StackPanel / WrapPanel) sin librerías: al mover el
/// hijo tomado se captura el puntero, y el resto se desplaza con una transición. Al soltar,
/// se avisa el movimiento (índice de origen e índice de destino) a quien creó el arrastre.
/// </summary>
public sealed class ArrastreOrden
{
    private readonly Panel _panel;
    private readonly bool _vertical;
    private readonly Action<int, int> _alMover;
    private readonly Func<Visual, bool>? _ignorar;

    private Control? _hijo;          // el que se arrastra
    private int _desde, _hasta;      // por dónde iba y a dónde va (índices en el panel)
    private Point _inicio;
    private bool _arrastrando;
    private List<Rect> _cajas = [];  // cajas originales, congeladas al empezar
    private double _paso;            // cuánto se recorre cada hermano por donde cruza

    public ArrastreOrden(Panel panel, bool vertical, Action<int, int> alMover, Func<Visual, bool>? ignorar = null)
    {
        _panel = panel; _vertical = vertical; _alMover = alMover; _ignorar = ignorar;
        // Túnel: antes de que cada hijo se coma el evento.
        panel.AddHandler(InputElement.PointerPressedEvent, AlPresionar, RoutingStrategies.Tunnel);
        panel.AddHandler(InputElement.PointerMovedEvent, AlMover, RoutingStrategies.Tunnel);
        panel.AddHandler(InputElement.PointerReleasedEvent, AlSoltar, RoutingStrategies.Tunnel);
        // Captura perdida por causa ajena: la caja corrida no puede quedarse pegada para siempre.
        panel.AddHandler(InputElement.PointerCaptureLostEvent, AlPerderCaptura, RoutingStrategies.Tunnel);
    }

    private void AlPresionar(object? s, PointerPressedEventArgs e)
    {
        // The target is cleared on every press, so a press that is ignored or lands outside any
        // child never reuses the previous target.
        _hijo = null;
        if (!e.GetCurrentPoint(_panel).Properties.IsLeftButtonPressed) return;
        if (e.Source is not Visual nodo) return;
        if (_ignorar != null
            && nodo.GetSelfAndVisualAncestors().TakeWhile(x => x != _panel).Any(_ignorar)) return;
        // El hijo directo del panel que contiene lo clicado.
        if (nodo.GetSelfAndVisualAncestors().OfType<Control>()
            .FirstOrDefault(c => c.GetVisualParent() == _panel) is not { } hijo) return;
        _hijo = hijo;
        // Origin and target start equal, so a drag that crosses no centre reports nothing.
        _desde = _hasta = _panel.Children.IndexOf(hijo);
        _inicio = e.GetPosition(_panel);
        // No se captura todavía: un clic simple no tiene por qué adueñarse del puntero.
    }

    private static TransformOperations Correr(double x, double y)
        => TransformOperations.Parse(
            string.Create(CultureInfo.InvariantCulture, $"translate({x:0.##}px, {y:0.##}px)"));

    private void AlMover(object? s, PointerEventArgs e)
    {
        if (_hijo == null) return;
        var p = e.GetPosition(_panel);
        double delta = _vertical ? p.Y - _inicio.Y : p.X - _inicio.X;
        if (!_arrastrando)
        {
            // A move of under 6 pixels along the axis still counts as a click. There is no capture
            // and no transform, and the event is left unhandled so the child still receives it.
            if (Math.Abs(delta) < 6) return;     // clic simple: se deja pasar
            _arrastrando = true;
            // Cajas ORIGINALES congeladas en cualquier orientación: tomadas en vivo se
            // correrían con sus propios transforms (realimentación).
            _cajas = _panel.Children.Select(c => c.Bounds).ToList();
            var cajaD = _cajas[_desde];
            // Each crossed sibling shifts by one step. For example, a dragged child 40 high with
            // an 8 gap gives a step of 48. With a single child there is no second box to measure,
            // so the gap is 0, and a negative gap is clamped to 0.
            _paso = (_vertical ? cajaD.Height : cajaD.Width) + (_cajas.Count > 1 ? Math.Max(0, Separacion()) : 0);
            // La transición va SOLO en los hermanos, nunca en el hijo arrastrado,
            // que sigue al puntero sin retraso.
            foreach (Control c in _panel.Children)
                if (c != _hijo) c.Transitions = [new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(160),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                }];
            _hijo.ZIndex = 10;
            _hijo.Opacity = 0.92;
            // The pointer is captured on the panel so that moves and the release keep arriving
            // even when the pointer leaves the dragged child or the panel.
            e.Pointer.Capture(_panel);
        }
        _hijo.RenderTransform = _vertical ? Correr(0, delta) : Correr(delta, 0);
        // Hacia dónde está cayendo ahora: cuenta cuántos centros (congelados) quedaron antes.
        var caja = _cajas[_desde];
        // This is the dragged child's centre at its frozen position, plus the pointer offset.
        double centroHijo = (_vertical ? caja.Center.Y : caja.Center.X) + delta;
        int hasta = 0;
        for (int i = 0; i < _cajas.Count; i++)
            if (i != _desde && (_vertical ? _cajas[i].Center.Y : _cajas[i].Center.X) < centroHijo)
                hasta++;
        // Worked example: boxes centred at 20, 68 and 116, with index 0 dragged by +60, give a
        // centre of 80. Only 68 lies before it, so _hasta is 1.
        _hasta = hasta;
        // Los demás hacen su hueco con animación en RenderTransform.
        for (int i = 0; i < _panel.Children.Count; i++)
        {
            if (i == _desde) continue;
            // Siblings between origin and target move one step toward the gap left by the origin.
            // When dragging forward they shift back by -_paso, and when dragging backward they
            // shift forward. All others go back to 0, so reversing the drag closes the gap again.
            double recorrido = _desde < i && i <= _hasta ? -_paso
                             : _hasta <= i && i < _desde ? _paso : 0;
            _panel.Children[i].RenderTransform = _vertical ? Correr(0, recorrido) : Correr(recorrido, 0);
        }
        e.Handled = true;
    }

    // Separación real entre hermanos consecutivos (margen+spacing del panel): la estima la
    // diferencia entre origenes de las cajas ordenadas, descontando su propio ancho.
    private double Separacion()
    {
        // The boxes are sorted by position, not by child index. This needs at least two boxes,
        // which the caller ensures before calling.
        var ord = _cajas.OrderBy(c => _vertical ? c.Y : c.X).ToList();
        return _vertical
            ? ord[1].Y - ord[0].Bottom
            : ord[1].X - ord[0].Right;
    }

    private void AlSoltar(object? s, PointerReleasedEventArgs e)
    {
        // Sin arrastre (clic simple): no se reordena, ni se marca el evento como
        // manejado, ni se toca la captura. Solo se suelta el blanco.
        if (!_arrastrando) { _hijo = null; return; }
        e.Handled = true;
        e.Pointer.Capture(null);
        Terminar(avisar: true);
    }

    /// <summary>
    /// Termina el arrastre. <paramref name="avisar"/> false cuando el evento que
    /// lo acaba no es un soltado (la captura se perdió): en ese caso el orden se
    /// queda como estaba.
    /// </summary>
    private void Terminar(bool avisar)
    {
        if (!_arrastrando) { _hijo = null; return; }   // sólo hubo clic: nada cambió
        _arrastrando = false;
        int desde = _desde, hasta = _hasta;
        // Every child is reset, including the dragged one, so no offset, z-order or opacity
        // survives into the relayout with the new order.
        foreach (Control c in _panel.Children)
        {
            c.Transitions = null;
            c.RenderTransform = null;
            c.ZIndex = 0;
            c.Opacity = 1;
        }
        _hijo = null;
        // Only the indices are reported; moving the element is up to the callback. There is no
        // call when the child is dropped back in its own slot.
        if (avisar && desde != hasta && desde >= 0) _alMover(desde, hasta);
    }

    // Ver Terminar: si la captura se pierde durante el arrastre, se regresa todo
    // sin convertirlo en un reordenamiento.
    private void AlPerderCaptura(object? a, PointerCaptureLostEventArgs b)
        => Terminar(avisar: false);
}
