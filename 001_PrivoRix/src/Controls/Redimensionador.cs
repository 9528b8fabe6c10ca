using Avalonia.Controls;
using Avalonia.Input;

namespace PrivoRix.Controls;

/// <summary>
/// Una manija para cambiar el ancho de un panel lateral arrastrándola: el panel está a la derecha
/// de la manija, así que arrastrar hacia la izquierda lo ensancha.
/// </summary>
public static class Redimensionador
{
    public static void Configurar(Control manija, Control panel, double minimo = 260, double maximo = 900)
    {
        double? inicioX = null;
        double anchoInicial = 0;
        manija.Cursor = new Cursor(StandardCursorType.SizeWestEast);
        manija.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(manija).Properties.IsLeftButtonPressed) return;
            inicioX = e.GetPosition(null).X;
            // Sin ancho fijo todavía, se parte del que tiene en pantalla.
            anchoInicial = double.IsNaN(panel.Width) ? panel.Bounds.Width : panel.Width;
            e.Pointer.Capture(manija);
            e.Handled = true;
        };
        manija.PointerMoved += (_, e) =>
        {
            if (inicioX is not { } x0) return;
            panel.Width = Math.Clamp(anchoInicial - (e.GetPosition(null).X - x0), minimo, maximo);
        };
        manija.PointerReleased += (_, e) =>
        {
            if (inicioX is null) return;
            inicioX = null;
            e.Pointer.Capture(null);
        };
        manija.PointerCaptureLost += (_, _) => inicioX = null;
    }
}
