using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PrivoRix.Controls;

/// <summary>
/// Cuentagotas: se toma una foto UNA sola vez al empezar y desde ahí se lee el color del punto
/// indicado sobre los píxeles ya leídos, sin volver a capturar mientras se mueve.
/// </summary>
public partial class Cuentagotas : Control
{
    private const int Lado = 13;
    private const double Radio = 62d;      // radio de la lupa (DIP)

    private RenderTargetBitmap? _foto;
    private byte[] _puntos = Array.Empty<byte>(); // píxeles de 4 bytes, ya leídos de la foto
    /// <summary>
    /// _paso is the byte length of one row, which can be more than _ancho * 4.
    /// </summary>
    private int _ancho, _alto, _paso;
    private double _porUnidad;             // px de foto por DIP
    private bool _rojoPrimero;             // los píxeles traen el rojo como primer canal
    private Point _cursor;
    private bool _conCursor;

    /// <summary>Manda el color elegido.</summary>
    public event Action<string>? Elegido;
    /// <summary>Se cerró el cuentagotas.</summary>
    public event Action? Terminado;

    public bool Activo => IsVisible && _foto != null;

    private void Terminar()
    {
        IsVisible = false;
        _foto?.Dispose();
        _foto = null;
        _puntos = Array.Empty<byte>();
        Terminado?.Invoke();
    }

    /// <summary>Color del punto indicado (null fuera de la foto).</summary>
    public Color? ColorEn(Point p)
    {
        // DIPs are converted to photo pixels. For example, at 2 pixels per DIP, point (10.4, 3)
        // becomes pixel (20, 6).
        int x = (int)(p.X * _porUnidad), y = (int)(p.Y * _porUnidad);
        // Points outside the photo, or after Terminar has cleared the pixels, give null.
        if (x < 0 || y < 0 || x >= _ancho || y >= _alto || _puntos.Length == 0) return null;
        // This is the row offset plus 4 bytes per pixel. For example, y=6, _paso=4000, x=20 gives
        // index 24080.
        int j = y * _paso + x * 4;
        return _rojoPrimero
            ? Color.FromRgb(_puntos[j], _puntos[j + 1], _puntos[j + 2])
            : Color.FromRgb(_puntos[j + 2], _puntos[j + 1], _puntos[j]);
    }
}
