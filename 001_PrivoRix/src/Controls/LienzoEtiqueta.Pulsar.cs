using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using static PrivoRix.Services.Etiquetador;

namespace PrivoRix.Controls;

/// <summary>
/// Lo que empieza cada gesto del editor (el resto lo siguen OnPointerMoved y OnPointerReleased):
/// un nudo estira o gira la elegida, los extremos del degradado se mueven, una pieza se elige y
/// se mueve (con Mayús o Ctrl se suma a las elegidas), el grupo elegido se mueve junto y en lo
/// vacío empieza el marco de selección. Doble clic en un texto pide editarlo sobre la etiqueta;
/// Supr o Retroceso piden quitar la elegida.
/// </summary>
public partial class LienzoEtiqueta
{
    public LienzoEtiqueta()
    {
        Focusable = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Plantilla is not { } pl) return;
        var punto = e.GetCurrentPoint(this);
        if (!punto.Properties.IsLeftButtonPressed) return;
        Focus();
        var pt = punto.Position;
        _inicio = pt;
        _seMovio = false;
        _calceX.Clear(); _calceY.Clear();

        // Los extremos del degradado de la elegida, cuando se está editando.
        if (ConDegradado && Seleccion is { } sg)
        {
            var (a, b) = PuntosGradLocal(sg);
            var local = ALocal(sg, pt);
            if (Cerca(local, b, 8)) { Empezar(Modo.GradFin, e); return; }
            if (Cerca(local, a, 8)) { Empezar(Modo.GradInicio, e); return; }
        }

        // Un nudo de la elegida: estirar o, en modo giro, girar.
        if (Seleccion is { } s && !s.Oculta && AsaEn(pt) is var asa and >= 0)
        {
            _asa = asa;
            if (Girando)
            {
                _ang0 = s.Angulo;
                _angInicio = Grados(RectDe(s).Center, pt);
                Empezar(Modo.Girar, e);
                return;
            }
            _x0 = s.X; _y0 = s.Y; _w0 = Math.Max(0.1, s.W); _h0 = Math.Max(0.1, s.H); _pt0 = s.Pt;
            // El ancla es el punto que queda quieto: el lado o la esquina opuesta al nudo (los
            // nudos del medio estiran a lo ancho desde arriba), girado con la pieza.
            bool esquina = asa % 2 == 0, arriba = asa < 2;
            var centro = new Point(s.X + s.W / 2, s.Y + s.H / 2);
            var aLocal = new Point((esquina ? 1 : -1) * s.W / 2, (arriba ? 1 : -1) * s.H / 2);
            var v = Vector(aLocal, s.Angulo);
            _ancla = new Point(centro.X + v.X, centro.Y + v.Y);
            Empezar(Modo.Estirar, e);
            return;
        }

        var pieza = PiezaEn(pt);
        bool suma = e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.KeyModifiers.HasFlag(KeyModifiers.Control)
                    || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        // El grupo elegido con el marco se mueve junto.
        var varias = Varias;
        if (pieza != null && !suma && varias.Count >= 2 && varias.Contains(pieza))
        {
            _grupo0.Clear();
            foreach (var q in varias) _grupo0.Add((q, q.X, q.Y));
            _grupoOcupa0 = varias.Select(Ocupa).Aggregate((x, y) => x.Union(y));
            Empezar(Modo.MoverVarias, e);
            return;
        }

        if (pieza != null)
        {
            if (suma)
            {
                // Con Mayús o Ctrl la pieza entra o sale de las elegidas.
                var elegidas = pl.Piezas.Where(x => x.Elegida && !x.Oculta).ToList();
                if (Seleccion is { } una && !elegidas.Contains(una)) elegidas.Add(una);
                if (!elegidas.Remove(pieza)) elegidas.Add(pieza);
                Elegir(elegidas);
                e.Handled = true;
                InvalidateVisual();
                return;
            }
            _yaElegida = Seleccion == pieza;
            if (!_yaElegida) Elegir(new[] { pieza });
            if (e.ClickCount >= 2 && pieza.Tipo == "texto")
            {
                EditarPedido?.Invoke(pieza);
                e.Handled = true;
                return;
            }
            _x0 = pieza.X; _y0 = pieza.Y;
            Empezar(Modo.Mover, e);
            return;
        }

        EmpezarMarco(e);
    }

    /// <summary>
    /// Empieza el marco azul de selección en el punto pulsado (también desde fuera del lienzo,
    /// en la mesa). Con Mayús o Ctrl lo que recoja se suma a lo ya elegido.
    /// </summary>
    public void EmpezarMarco(PointerPressedEventArgs e)
    {
        if (Plantilla is not { } pl) return;
        _inicio = _marcoFin = e.GetPosition(this);
        _seMovio = false;
        _marcoSuma = e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.KeyModifiers.HasFlag(KeyModifiers.Control)
                     || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        _marcoPrevias = pl.Piezas.Where(x => x.Elegida && !x.Oculta).ToList();
        if (Seleccion is { } una && !_marcoPrevias.Contains(una)) _marcoPrevias.Add(una);
        Empezar(Modo.Marco, e);
    }

    private void Empezar(Modo modo, PointerPressedEventArgs e)
    {
        _modo = modo;
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        if (e.Key is Key.Delete or Key.Back && Seleccion is { } s)
        {
            QuitarPedido?.Invoke(s);
            e.Handled = true;
        }
    }
}
