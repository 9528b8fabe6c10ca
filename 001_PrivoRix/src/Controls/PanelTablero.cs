using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace PrivoRix.Controls;

/// <summary>
/// Tablero de fichas que se reordenan arrastrándolas: las pone de izquierda a
/// derecha, pasando a la fila siguiente cuando no caben, con <see cref="Separacion"/>
/// entre ellas. La vista mueve la ficha tomada con <see cref="Arrastrar"/> (sigue
/// al puntero sin dejar su lugar en el orden) y la deja con <see cref="Soltar"/>.
/// Con <see cref="Temblor"/> las fichas tiemblan: el tablero está en edición.
/// Con <see cref="AnchoColumna"/> cada ficha ocupa las <see cref="ColumnasProperty"/> columnas
/// que pide, sin pasar del ancho del tablero; sin él, cada ficha lleva su propio ancho.
/// </summary>
public class PanelTablero : Panel
{
    public static readonly StyledProperty<double> SeparacionProperty =
        AvaloniaProperty.Register<PanelTablero, double>(nameof(Separacion), 12);

    public static readonly StyledProperty<bool> TemblorProperty =
        AvaloniaProperty.Register<PanelTablero, bool>(nameof(Temblor));

    public static readonly StyledProperty<double> AnchoColumnaProperty =
        AvaloniaProperty.Register<PanelTablero, double>(nameof(AnchoColumna));

    /// <summary>Columnas que ocupa una ficha (se pone en el contenedor de cada elemento).</summary>
    public static readonly AttachedProperty<int> ColumnasProperty =
        AvaloniaProperty.RegisterAttached<PanelTablero, Control, int>("Columnas", 1);

    public static int GetColumnas(Control c) => c.GetValue(ColumnasProperty);
    public static void SetColumnas(Control c, int valor) => c.SetValue(ColumnasProperty, valor);

    /// <summary>Ancho de una columna (0: cada ficha con su propio ancho).</summary>
    public double AnchoColumna { get => GetValue(AnchoColumnaProperty); set => SetValue(AnchoColumnaProperty, value); }

    /// <summary>Espacio entre fichas, a lo ancho y a lo alto.</summary>
    public double Separacion { get => GetValue(SeparacionProperty); set => SetValue(SeparacionProperty, value); }

    /// <summary>Las fichas tiemblan (modo edición).</summary>
    public bool Temblor { get => GetValue(TemblorProperty); set => SetValue(TemblorProperty, value); }

    static PanelTablero()
    {
        AffectsMeasure<PanelTablero>(SeparacionProperty, AnchoColumnaProperty);
        AffectsParentMeasure<PanelTablero>(ColumnasProperty);
        TemblorProperty.Changed.AddClassHandler<PanelTablero>((p, _) => p.CambioTemblor());
    }

    /// <summary>La ficha que se está arrastrando (null si ninguna).</summary>
    private Control? _arrastrada;

    private DispatcherTimer? _reloj;
    private readonly Stopwatch _tiempo = new();

    /// <summary>
    /// Desplaza la ficha tomada respecto de su lugar en el tablero; queda por encima de las demás.
    /// Su lugar (Bounds) no cambia: el desplazamiento es solo de dibujo.
    /// </summary>
    public void Arrastrar(Control ficha, Vector desplazamiento)
    {
        if (_arrastrada != null && !ReferenceEquals(_arrastrada, ficha))
            Soltar();
        _arrastrada = ficha;
        ficha.ZIndex = 1;
        ficha.RenderTransform = new TranslateTransform(desplazamiento.X, desplazamiento.Y);
    }

    /// <summary>Deja la ficha tomada en su lugar del tablero.</summary>
    public void Soltar()
    {
        if (_arrastrada == null)
            return;
        _arrastrada.ZIndex = 0;
        _arrastrada.RenderTransform = null;
        _arrastrada = null;
        InvalidateArrange();
    }

    protected override Size MeasureOverride(Size disponible)
    {
        var ancho = disponible.Width;
        foreach (var hijo in Children)
            hijo.Measure(new Size(AnchoDe(hijo, ancho), double.PositiveInfinity));
        return Repartir(ancho, arreglar: false);
    }

    protected override Size ArrangeOverride(Size final)
    {
        Repartir(final.Width, arreglar: true);
        return final;
    }

    /// <summary>Pone las fichas visibles en filas; devuelve el tamaño que ocupan.</summary>
    private Size Repartir(double ancho, bool arreglar)
    {
        double sep = Separacion, x = 0, y = 0, altoFila = 0, anchoMax = 0;
        foreach (var hijo in Children)
        {
            if (!hijo.IsVisible)
                continue;
            var d = AnchoColumna > 0 ? hijo.DesiredSize.WithWidth(AnchoDe(hijo, ancho)) : hijo.DesiredSize;
            // No cabe en lo que queda de la fila: pasa a la siguiente (salvo si es la primera).
            if (x > 0 && x + d.Width > ancho)
            {
                x = 0;
                y += altoFila + sep;
                altoFila = 0;
            }
            if (arreglar)
                hijo.Arrange(new Rect(x, y, d.Width, d.Height));
            x += d.Width + sep;
            altoFila = Math.Max(altoFila, d.Height);
            anchoMax = Math.Max(anchoMax, x - sep);
        }
        return new Size(anchoMax, y + altoFila);
    }

    /// <summary>Ancho de la ficha: sus columnas y las separaciones entre ellas, sin pasar del tablero.</summary>
    private double AnchoDe(Control hijo, double ancho)
    {
        if (AnchoColumna <= 0)
            return ancho;
        var n = Math.Max(1, GetColumnas(hijo));
        return Math.Min(ancho, n * AnchoColumna + (n - 1) * Separacion);
    }

    private void CambioTemblor()
    {
        if (Temblor)
        {
            _reloj ??= new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) => Temblar());
            _tiempo.Restart();
            _reloj.Start();
            return;
        }
        _reloj?.Stop();
        // Las fichas quedan derechas; la arrastrada conserva su desplazamiento.
        foreach (var hijo in Children)
            if (!ReferenceEquals(hijo, _arrastrada) && hijo.RenderTransform is RotateTransform)
                hijo.RenderTransform = null;
    }

    /// <summary>Un paso del temblor: cada ficha gira un poco, desfasada de sus vecinas.</summary>
    private void Temblar()
    {
        // Fuera de la ventana no se anima: el reloj se apaga hasta que vuelva el temblor.
        if (!Temblor || VisualRoot == null)
        {
            _reloj?.Stop();
            return;
        }
        var t = _tiempo.Elapsed.TotalSeconds;
        for (var i = 0; i < Children.Count; i++)
        {
            var hijo = Children[i];
            if (ReferenceEquals(hijo, _arrastrada))
                continue;
            var angulo = 0.8 * Math.Sin(t * 2 * Math.PI * 3 + i * 1.7);
            if (hijo.RenderTransform is RotateTransform r)
                r.Angle = angulo;
            else
                hijo.RenderTransform = new RotateTransform(angulo);
        }
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (Temblor)
            CambioTemblor();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _reloj?.Stop();
    }
}
