using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PrivoRix.Controls;

/// <summary>
/// Avatar circular: la foto recortada a un círculo, o las iniciales sobre un círculo de
/// color si no hay foto. La foto se dibuja estirada al cuadro y se recorta a la elipse por
/// geometría.
/// </summary>
public class Avatar : Avalonia.Controls.Control
{
    public static readonly StyledProperty<Bitmap?> FotoProperty =
        AvaloniaProperty.Register<Avatar, Bitmap?>(nameof(Foto));
    public static readonly StyledProperty<string> InicialesProperty =
        AvaloniaProperty.Register<Avatar, string>(nameof(Iniciales), "");
    public static readonly StyledProperty<IBrush?> PincelProperty =
        AvaloniaProperty.Register<Avatar, IBrush?>(nameof(Pincel));
    public static readonly StyledProperty<double> TamanoProperty =
        AvaloniaProperty.Register<Avatar, double>(nameof(Tamano), 40d);

    public Bitmap? Foto { get => GetValue(FotoProperty); set => SetValue(FotoProperty, value); }
    public string Iniciales { get => GetValue(InicialesProperty); set => SetValue(InicialesProperty, value); }
    public IBrush? Pincel { get => GetValue(PincelProperty); set => SetValue(PincelProperty, value); }
    public double Tamano { get => GetValue(TamanoProperty); set => SetValue(TamanoProperty, value); }

    static Avatar()
    {
        AffectsRender<Avatar>(FotoProperty, InicialesProperty, PincelProperty, TamanoProperty);
        AffectsMeasure<Avatar>(TamanoProperty);
    }

    /// <summary>
    /// The control always asks for a square of side Tamano, whatever space is available.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(Tamano, Tamano);

    public override void Render(DrawingContext dc)
    {
        double d = Tamano;
        if (d <= 0) return;
        var b = new Rect(0, 0, d, d);
        // Without Pincel, a fixed grey fills the circle, or rings the photo when there is one.
        var pincel = Pincel ?? new SolidColorBrush(Color.Parse("#8A8F98"));
        if (Foto is { } img)
        {
            // Recorte circular por geometría.
            using (dc.PushGeometryClip(new EllipseGeometry(b)))
                dc.DrawImage(img, new Rect(0, 0, img.PixelSize.Width, img.PixelSize.Height), b);
            // The radius is reduced by half of the 1.5 pen width so the ring stays inside the
            // square.
            dc.DrawEllipse(null, new Pen(pincel, 1.5), b.Center, d / 2 - 0.75, d / 2 - 0.75);
        }
        else
        {
            dc.DrawEllipse(pincel, null, b.Center, d / 2, d / 2);
            if (Iniciales.Length > 0)
            {
                var t = new FormattedText(Iniciales, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold),
                    d * 0.38, Brushes.White);
                // The text is centred using its measured width and height.
                dc.DrawText(t, new Point((d - t.Width) / 2, (d - t.Height) / 2));
            }
        }
    }
}
