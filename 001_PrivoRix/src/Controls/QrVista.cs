using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls;

/// <summary>Dibuja el código QR de <see cref="Texto"/> (módulos negros sobre blanco, con su
/// margen de 4 módulos), del tamaño que se le dé. Sin texto no dibuja nada.</summary>
public class QrVista : DibujoBase
{
    public static readonly StyledProperty<string?> TextoProperty =
        AvaloniaProperty.Register<QrVista, string?>(nameof(Texto));

    public string? Texto
    {
        get => GetValue(TextoProperty);
        set => SetValue(TextoProperty, value);
    }

    static QrVista() => AffectsRender<QrVista>(TextoProperty);

    public override void Render(DrawingContext dc)
    {
        if (string.IsNullOrEmpty(Texto)) return;
        var m = CodigoQr.Matriz(Texto);
        int n = m.GetLength(0);
        double lado = Math.Min(Bounds.Width, Bounds.Height);
        double modulo = lado / (n + 8);
        dc.FillRectangle(Brushes.White, new Rect(0, 0, lado, lado));
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                if (m[y, x])
                    dc.FillRectangle(Brushes.Black, new Rect((x + 4) * modulo, (y + 4) * modulo, modulo, modulo));
    }
}
