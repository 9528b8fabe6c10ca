using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace PrivoRix.Controls;

/// <summary>
/// El cuentagotas en marcha: la foto del área que cubre, la lupa que sigue al puntero y el
/// clic que elige (Esc o el botón derecho cancelan).
/// </summary>
public partial class Cuentagotas
{
    /// <summary>Lo fotografiado; los puntos del puntero se pasan a sus coordenadas.</summary>
    private Visual? _origen;
    private string _titulo = "";
    private TaskCompletionSource<string?>? _espera;

    public Cuentagotas()
    {
        IsVisible = false;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    /// <summary>Empieza sobre lo que hay debajo del cuentagotas; termina con el color elegido o null si se canceló.</summary>
    public Task<string?> IniciarAsync(string titulo)
    {
        _titulo = titulo ?? "";
        _espera?.TrySetResult(null);
        _espera = new TaskCompletionSource<string?>();
        var espera = _espera;
        Empezar(Parent as Visual ?? this);
        return espera.Task;
    }

    /// <summary>Toma la foto de <paramref name="origen"/> (una sola vez) y muestra la lupa.</summary>
    public void Empezar(Visual origen)
    {
        _foto?.Dispose();
        _foto = null;
        _puntos = Array.Empty<byte>();
        var tam = origen.Bounds.Size;
        if (tam.Width < 1 || tam.Height < 1)
        {
            Cancelar();
            return;
        }
        _origen = origen;
        // La foto va a la resolución real de la pantalla: 2 px por DIP en una pantalla retina.
        _porUnidad = TopLevel.GetTopLevel(origen)?.RenderScaling ?? 1;
        var px = new PixelSize(Math.Max(1, (int)(tam.Width * _porUnidad)), Math.Max(1, (int)(tam.Height * _porUnidad)));
        var foto = new RenderTargetBitmap(px, new Vector(96 * _porUnidad, 96 * _porUnidad));
        foto.Render(origen);
        _foto = foto;
        _ancho = px.Width;
        _alto = px.Height;
        _paso = _ancho * 4;
        _rojoPrimero = foto.Format == PixelFormat.Rgba8888;
        // Se leen todos los píxeles ahora: mover la lupa no vuelve a tocar la foto.
        _puntos = new byte[_paso * _alto];
        var mano = GCHandle.Alloc(_puntos, GCHandleType.Pinned);
        try { foto.CopyPixels(new PixelRect(px), mano.AddrOfPinnedObject(), _puntos.Length, _paso); }
        finally { mano.Free(); }
        _conCursor = false;
        IsVisible = true;
        Focus();
        InvalidateVisual();
    }

    /// <summary>Cierra sin elegir.</summary>
    private void Cancelar()
    {
        Cerrar(null);
    }

    private void Cerrar(string? hex)
    {
        var espera = _espera;
        _espera = null;
        _origen = null;
        if (hex is not null) Elegido?.Invoke(hex);
        Terminar();
        espera?.TrySetResult(hex);
    }

    /// <summary>El punto del cuentagotas llevado a las coordenadas de lo fotografiado.</summary>
    private Point EnFoto(Point p) => _origen is { } o && this.TranslatePoint(p, o) is { } q ? q : p;

    private static string Hex(Color c) => string.Create(CultureInfo.InvariantCulture, $"#{c.R:X2}{c.G:X2}{c.B:X2}");

    public override void Render(DrawingContext ctx)
    {
        // Transparente, pero recibe el mouse en toda el área.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (!Activo) return;

        if (_titulo.Length > 0)
        {
            var aviso = new FormattedText(_titulo + " · clic para elegir, Esc para cancelar", CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Typeface.Default, 12, Brushes.White);
            var caja = new Rect((Bounds.Width - aviso.Width) / 2 - 10, 8, aviso.Width + 20, aviso.Height + 8);
            ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(200, 30, 30, 34)), null, caja, 6, 6);
            ctx.DrawText(aviso, new Point(caja.X + 10, caja.Y + 4));
        }
        if (!_conCursor) return;

        // La lupa: Lado × Lado píxeles de la foto alrededor del puntero, agrandados en un círculo.
        var centro = _cursor;
        double celda = 2 * Radio / Lado;
        var punto = EnFoto(_cursor);
        var circulo = new EllipseGeometry(new Rect(centro.X - Radio, centro.Y - Radio, 2 * Radio, 2 * Radio));
        using (ctx.PushGeometryClip(circulo))
        {
            int medio = Lado / 2;
            for (int fy = 0; fy < Lado; fy++)
                for (int fx = 0; fx < Lado; fx++)
                {
                    var muestra = new Point(punto.X + (fx - medio) / _porUnidad, punto.Y + (fy - medio) / _porUnidad);
                    var c = ColorEn(muestra) ?? Colors.Black;
                    ctx.FillRectangle(new SolidColorBrush(c),
                        new Rect(centro.X - Radio + fx * celda, centro.Y - Radio + fy * celda, celda + 0.5, celda + 0.5));
                }
        }
        ctx.DrawGeometry(null, new Pen(Brushes.White, 3), circulo);
        ctx.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 1), circulo);
        // El píxel que se elige, marcado al medio.
        var elegido = new Rect(centro.X - celda / 2, centro.Y - celda / 2, celda, celda);
        ctx.DrawRectangle(null, new Pen(Brushes.White, 1.5), elegido);

        if (ColorEn(punto) is { } actual)
        {
            var texto = new FormattedText(Hex(actual), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Typeface.Default, 11, Brushes.White);
            var caja = new Rect(centro.X - texto.Width / 2 - 6, centro.Y + Radio + 6, texto.Width + 12, texto.Height + 4);
            ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(210, 30, 30, 34)), null, caja, 4, 4);
            ctx.DrawText(texto, new Point(caja.X + 6, caja.Y + 2));
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!Activo) return;
        _cursor = e.GetPosition(this);
        _conCursor = true;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _conCursor = false;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!Activo) return;
        e.Handled = true;
        var punto = e.GetCurrentPoint(this);
        // El botón derecho cancela.
        if (!punto.Properties.IsLeftButtonPressed)
        {
            Cancelar();
            return;
        }
        var color = ColorEn(EnFoto(punto.Position));
        if (color is { } c) Cerrar(Hex(c));
        else Cancelar();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape && Activo)
        {
            Cancelar();
            e.Handled = true;
        }
    }
}
