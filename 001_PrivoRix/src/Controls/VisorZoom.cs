using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Controls;

/// <summary>Lienzo que pinta una imagen con zoom y desplazamiento. Con una herramienta activa
/// (<see cref="Herramienta"/>) en vez de mover dibuja marcas encima de la foto; con la herramienta
/// de texto pide lo escrito (evento <see cref="PideTexto"/>).</summary>
public class VisorZoom : Control
{
    /// <summary>Zoom mínimo al que se puede alejar (o menos, si la foto entera lo pide).</summary>
    public const double ZoomMinimo = 0.05;
    /// <summary>Zoom máximo: 8 veces la foto.</summary>
    public const double ZoomMaximo = 8.0;

    /// <summary>Imagen que se pinta.</summary>
    public static readonly StyledProperty<Bitmap?> FuenteProperty =
        AvaloniaProperty.Register<VisorZoom, Bitmap?>(nameof(Fuente));
    /// <summary>Aumento actual. 1 quiere decir la imagen justo como está.</summary>
    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<VisorZoom, double>(nameof(Zoom), 1.0);
    /// <summary>Contador con el que se pide ajustar la foto al lienzo.</summary>
    public static readonly StyledProperty<int> PedidoAjustarProperty =
        AvaloniaProperty.Register<VisorZoom, int>(nameof(PedidoAjustar), 0);
    /// <summary>Lo que da «entero» con la foto en este tamaño.</summary>
    public static readonly StyledProperty<double> ZoomAjustadoProperty =
        AvaloniaProperty.Register<VisorZoom, double>(nameof(ZoomAjustado), 1.0);
    /// <summary>Lo que hay marcado encima de la foto.</summary>
    public static readonly StyledProperty<IList<Marca>?> MarcasProperty =
        AvaloniaProperty.Register<VisorZoom, IList<Marca>?>(nameof(Marcas));
    /// <summary>Herramienta para marcar, o ninguna. Si hay alguna, un clic ya no mueve la foto sino
    /// que va dibujando.</summary>
    public static readonly StyledProperty<string?> HerramientaProperty =
        AvaloniaProperty.Register<VisorZoom, string?>(nameof(Herramienta));
    /// <summary>El color del próximo garabato, por su nombre, que es también el campo
    /// <see cref="Marca.Color"/>.</summary>
    public static readonly StyledProperty<string?> ColorMarcaProperty =
        AvaloniaProperty.Register<VisorZoom, string?>(nameof(ColorMarca));
    /// <summary>El grosor del próximo garabato.</summary>
    public static readonly StyledProperty<int> TamanoProperty =
        AvaloniaProperty.Register<VisorZoom, int>(nameof(Tamano), 3);
    /// <summary>Si está marcado, un toque encima de una marca la deja elegida para moverla,
    /// cambiarla de tamaño o quitarla.</summary>
    public static readonly StyledProperty<bool> EditableProperty =
        AvaloniaProperty.Register<VisorZoom, bool>(nameof(Editable));
    /// <summary>Vale <c>true</c> mientras haya una marca elegida.</summary>
    public static readonly StyledProperty<bool> HayElegidaProperty =
        AvaloniaProperty.Register<VisorZoom, bool>(nameof(HayElegida));
    /// <summary>Contador con el que se pide quitar la marca elegida.</summary>
    public static readonly StyledProperty<int> PedidoQuitarElegidaProperty =
        AvaloniaProperty.Register<VisorZoom, int>(nameof(PedidoQuitarElegida));

    private Marca? _enCurso;
    private Marca? _sel;
    /// <summary>
    /// Holds SinArrastre (-2) when nothing is being dragged, MoverMarca (-1) while the whole chosen
    /// mark moves, or the index (0 or more) of the handle being dragged, in the order Tiradores
    /// returns them.
    /// </summary>
    private int _modoSel = SinArrastre;
    private const int SinArrastre = -2;
    private const int MoverMarca = -1;
    private Point _ultimo;
    private Marca? _tocadoTexto;
    private bool _movioSel;
    private Point _presion;
    /// <summary>
    /// Raised while Sel copies the chosen mark's colour and thickness into ColorMarca and Tamano,
    /// so that echo can be told apart from a change the user asked for.
    /// </summary>
    private bool _sincronizando;
    private Point _anclaTexto;
    private Size _tamTexto;
    private double _escalaTexto;
    private Point _origen;
    private bool _ajustada;
    /// <summary>
    /// Raised around every Zoom write made here, so a Zoom change coming from outside can be told
    /// apart from one this control makes itself.
    /// </summary>
    private bool _moviendoZoom;
    private Point? _arrastre;
    /// <summary>
    /// One position per active pointer, used for two-finger pinch; Distancia reads only the first
    /// two.
    /// </summary>
    private readonly Dictionary<IPointer, Point> _dedos = new();
    private double _distanciaDedos;
    private static readonly IBrush AcentoSel = Brushes.DodgerBlue;

    public Bitmap? Fuente
    {
        get => GetValue(FuenteProperty);
        set => SetValue(FuenteProperty, value);
    }

    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public int PedidoAjustar
    {
        get => GetValue(PedidoAjustarProperty);
        set => SetValue(PedidoAjustarProperty, value);
    }

    public double ZoomAjustado
    {
        get => GetValue(ZoomAjustadoProperty);
        set => SetValue(ZoomAjustadoProperty, value);
    }

    public IList<Marca>? Marcas
    {
        get => GetValue(MarcasProperty);
        set => SetValue(MarcasProperty, value);
    }

    public string? Herramienta
    {
        get => GetValue(HerramientaProperty);
        set => SetValue(HerramientaProperty, value);
    }

    public string? ColorMarca
    {
        get => GetValue(ColorMarcaProperty);
        set => SetValue(ColorMarcaProperty, value);
    }

    public int Tamano
    {
        get => GetValue(TamanoProperty);
        set => SetValue(TamanoProperty, value);
    }

    /// <summary>Al soltar un garabato ya acabado, es la vista la que lo apunta.</summary>
    public event Action<Marca>? MarcaTerminada;
    /// <summary>Pide el texto que se quiera poner sobre la foto; la respuesta llega con
    /// <see cref="CambiarTexto"/>.</summary>
    public event Action<double, double, Avalonia.Point, bool>? PideTexto;

    public bool Editable
    {
        get => GetValue(EditableProperty);
        set => SetValue(EditableProperty, value);
    }

    public bool HayElegida
    {
        get => GetValue(HayElegidaProperty);
        set => SetValue(HayElegidaProperty, value);
    }

    public int PedidoQuitarElegida
    {
        get => GetValue(PedidoQuitarElegidaProperty);
        set => SetValue(PedidoQuitarElegidaProperty, value);
    }

    /// <summary>Se lanza cuando una marca ya hecha cambia (se mueve, se redimensiona o se reescribe).</summary>
    public event Action? MarcaCambiada;

    /// <summary>La marca elegida. Al elegirla, el color y el grosor pasan a ser los suyos.</summary>
    private Marca? Sel
    {
        get => _sel;
        set
        {
            _sel = value;
            HayElegida = value != null;
            if (value != null)
            {
                // The try/finally resets the flag even if setting a property throws, so later
                // colour or size changes are not mistaken for this sync.
                _sincronizando = true;
                try
                {
                    SetCurrentValue(ColorMarcaProperty, value.Color);
                    SetCurrentValue(TamanoProperty, value.Tamano);
                }
                finally
                {
                    _sincronizando = false;
                }
            }
            InvalidateVisual();
        }
    }

    /// <summary>Pide editar el texto de una marca, con el punto donde se tocó.</summary>
    public event Action<Marca, Point>? EditarTexto;

    /// <summary>Las marcas que se pueden redimensionar con tiradores: las geométricas y los textos.</summary>
    private static bool ConTiradores(Marca m)
    {
        return m.Tipo is "circulo" or "rect" or "flecha" || m.EsTexto;
    }

    /// <summary>Si hay una herramienta elegida, un toque o arrastre sobre el lienzo pinta y, sin ella, mueve como siempre. Se mira también que la imagen exista, para no engancharse con una herramienta puesta y sin foto.</summary>
    private bool Dibujando => !string.IsNullOrEmpty(Herramienta) && Fuente != null;

    /// <summary>Tamaño de la imagen, en píxeles de la página de la que viene.</summary>
    private Size TamanoFoto => Fuente?.Size ?? default;

    /// <summary>Lo que hay que multiplicar por la foto para que quepa entera en el lienzo, centrada.
    /// Si el lienzo todavía no tiene tamaño (o no hay foto), vale 1 para no pintar nada al revés.</summary>
    private double CalcularAjuste()
    {
        Size f = TamanoFoto;
        // Returns 1 before layout or with no image, so nothing is divided by zero. Example: a
        // 1000x2000 image on a 500x500 canvas gives min(0.5, 0.25) = 0.25.
        if (f.Width <= 0 || f.Height <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
            return 1;
        return Math.Min(Bounds.Width / f.Width, Bounds.Height / f.Height);
    }

    /// <summary>Pone la foto entera y centrada, y apunta ese zoom como el de «entero».</summary>
    private void Ajustar()
    {
        double ajuste = CalcularAjuste();
        ZoomAjustado = ajuste;
        _ajustada = true;
        // The flag marks this Zoom write as internal, and Centrar runs only after it because it
        // reads the new Zoom.
        _moviendoZoom = true;
        SetCurrentValue(ZoomProperty, ajuste);
        _moviendoZoom = false;
        Centrar();
        InvalidateVisual();
    }

    /// <summary>Pone la imagen centrada en el lienzo al zoom actual.</summary>
    private void Centrar()
    {
        Size f = TamanoFoto;
        _origen = new Point(
            (Bounds.Width - f.Width * Zoom) / 2,
            (Bounds.Height - f.Height * Zoom) / 2);
    }

    /// <summary>Impide que la imagen se salga del lienzo: si es más ancha o más alta, deja que
    /// el lienzo se recorra entero; si no, la pone centrada.</summary>
    private void Contener()
    {
        Size f = TamanoFoto;
        double ancho = f.Width * Zoom;
        double alto = f.Height * Zoom;
        double x = _origen.X, y = _origen.Y;
        // When the image is smaller than the canvas on an axis it is centred. When it is larger,
        // the origin stays between (canvas - image) and 0, so no empty band shows at an edge.
        // Example: image 1200 wide on a canvas 800 wide keeps x in [-400, 0].
        x = ancho <= Bounds.Width ? (Bounds.Width - ancho) / 2 : Math.Clamp(x, Bounds.Width - ancho, 0);
        y = alto <= Bounds.Height ? (Bounds.Height - alto) / 2 : Math.Clamp(y, Bounds.Height - alto, 0);
        _origen = new Point(x, y);
    }

    /// <summary>Cambia el zoom dejando quieto el punto <paramref name="hacia"/> del lienzo.</summary>
    private void ZoomHacia(double nuevo, Point hacia)
    {
        if (Fuente == null) return;
        // The lower bound drops below ZoomMinimo when fitting the whole image needs a smaller
        // zoom, so the fitted view is always reachable.
        nuevo = Math.Clamp(nuevo, Math.Min(ZoomMinimo, CalcularAjuste()), ZoomMaximo);
        double actual = Zoom;
        if (Math.Abs(nuevo - actual) < 1e-9) return;
        // Scales the origin's offset from the fixed point by the zoom ratio, so the image pixel
        // under hacia stays put. Example: hacia (100,100), origin (0,0), zoom 1 to 2 gives origin
        // (-100,-100).
        _origen = hacia - (hacia - _origen) * (nuevo / actual);
        // Once the user zooms by hand, the view no longer counts as fitted.
        _ajustada = false;
        _moviendoZoom = true;
        SetCurrentValue(ZoomProperty, nuevo);
        _moviendoZoom = false;
        Contener();
        InvalidateVisual();
    }

    /// <summary>Recuadro discontinuo alrededor de la marca elegida y sus tiradores.</summary>
    private void DibujarSeleccion(DrawingContext dc, Marca m, Rect destino)
    {
        Rect caja = MarcasFoto.Limites(m, destino);
        dc.DrawRectangle(null, new Pen(AcentoSel, 1.5, new DashStyle(new double[] { 4, 3 }, 0)), caja.Inflate(6));
        foreach (Point t in Tiradores(m, destino))
            dc.DrawEllipse(Brushes.White, new Pen(AcentoSel, 2), t, 6.5, 6.5);
    }

    /// <summary>Los tiradores de una marca en el lienzo: las cuatro esquinas de un texto, los dos
    /// extremos de una flecha o las esquinas y los lados de un círculo o rectángulo (en el sentido de
    /// las agujas del reloj, desde la esquina de arriba a la izquierda).</summary>
    private static List<Point> Tiradores(Marca m, Rect destino)
    {
        Point P(double[] k) => new(destino.X + k[0] * destino.Width, destino.Y + k[1] * destino.Height);
        if (!ConTiradores(m)) return new List<Point>();
        if (m.EsTexto)
        {
            Rect caja = MarcasFoto.Limites(m, destino);
            return new List<Point> { caja.TopLeft, caja.TopRight, caja.BottomRight, caja.BottomLeft };
        }
        // Geometric marks need a start and an end point; with fewer there are no handles and
        // nothing to resize.
        if (m.Puntos.Count < 2) return new List<Point>();
        if (m.Tipo == "flecha")
            return new List<Point> { P(m.Puntos[0]), P(m.Puntos[^1]) };
        // The indices 0 to 7 built here are the same ones the switch in ArrastrarElegida uses, so
        // their order has to match it.
        Point a = P(m.Puntos[0]), b = P(m.Puntos[^1]);
        double x0 = a.X, y0 = a.Y, x1 = b.X, y1 = b.Y;
        double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
        return new List<Point>
        {
            new(x0, y0), new(mx, y0), new(x1, y0), new(x1, my),
            new(x1, y1), new(mx, y1), new(x0, y1), new(x0, my)
        };
    }

    /// <summary>Dónde queda la foto en el lienzo, al zoom actual.</summary>
    private Rect Destino()
    {
        Size f = TamanoFoto;
        return new Rect(_origen, new Size(f.Width * Zoom, f.Height * Zoom));
    }

    /// <summary>El tirador de la marca elegida sobre el que está el puntero, o SinArrastre si no toca ninguno. El toque al dedo va un poco más holgado que con el ratón.</summary>
    private int TiradorEn(Point p, bool tactil)
    {
        if (_sel == null) return SinArrastre;
        var tiradores = Tiradores(_sel, Destino());
        // Both the hit distance and the tolerance are measured separately on each axis, giving a
        // square hit area.
        int alcance = tactil ? 20 : 11;
        for (int i = 0; i < tiradores.Count; i++)
            if (Math.Abs(tiradores[i].X - p.X) <= alcance && Math.Abs(tiradores[i].Y - p.Y) <= alcance)
                return i;
        return SinArrastre;
    }
    /// <summary>La marca que hay bajo el puntero, empezando por la última hecha. Tolerancia más holgada al dedo que al ratón.</summary>
    private Marca? MarcaEn(Point p, bool tactil)
    {
        var ms = Marcas;
        if (ms == null || ms.Count == 0) return null;
        Size map = Fuente?.Size ?? default;
        double ancho = map.Width * Zoom, alto = map.Height * Zoom;
        Point aFoto(double[] r) => new(_origen.X + r[0] * ancho, _origen.Y + r[1] * alto);
        int tol = tactil ? 16 : 9;
        // Walks from the newest mark back, so where marks overlap the one drawn on top is picked.
        for (int i = ms.Count - 1; i >= 0; i--)
        {
            Marca m = ms[i];
            if (m.Puntos.Count == 0) continue;
            if (m.Tipo is "flecha" or "libre")
            {
                // una línea: el punto tiene que caer lo bastante cerca del trazo
                if (m.Puntos.Count == 1)
                    if (Math.Abs(aFoto(m.Puntos[0]).X - p.X) + Math.Abs(aFoto(m.Puntos[0]).Y - p.Y) <= tol) return m;
                for (int j = 1; j < m.Puntos.Count; j++)
                    if (MarcasFoto.DistanciaASegmento(p, aFoto(m.Puntos[j - 1]), aFoto(m.Puntos[j])) <= tol) return m;
            }
            else
            {
                // el resto: dentro de su caja, con la tolerancia de margen
                Rect box = MarcasFoto.Limites(m, new Rect(_origen, new Size(ancho, alto)));
                box = box.Inflate(tol);
                if (box.Contains(p)) return m;
            }
        }
        return null;
    }

    /// <summary>Pone el texto escrito en la marca; si llega vacío, la marca se quita.</summary>
    public void CambiarTexto(Marca m, string texto)
    {
        // Text that is empty or only whitespace removes the mark. Sel is cleared before Remove, so
        // HayElegida is already false when collection observers run.
        if (texto.Trim().Length == 0)
        {
            if (Marcas != null) { Sel = null; Marcas.Remove(m); }
            return;
        }
        m.Escrito = texto;
        InvalidateVisual();
        MarcaCambiada?.Invoke();
    }

    /// <summary>Quita la marca elegida, si se puede editar.</summary>
    private void QuitarElegida()
    {
        if (_sel != null && Editable && Marcas != null)
        { Marca m = _sel; Sel = null; Marcas.Remove(m); }
    }

    /// <summary>Mueve la marca elegida entera o, si se arrastra un tirador, la cambia de tamaño.</summary>
    private void ArrastrarElegida(Point p)
    {
        if (_sel == null) return;
        Size map = Fuente?.Size ?? default;
        double ancho = map.Width * Zoom, alto = map.Height * Zoom;
        // Returns early with no image or zero zoom, which also avoids dividing by zero below.
        if (ancho <= 0 || alto <= 0) return;
        if (_modoSel == -1)
        {
            // mover entera, sin que ningún punto se salga de la foto
            double ddx = (p.X - _ultimo.X) / ancho, ddy = (p.Y - _ultimo.Y) / alto;
            // Min and Max throw on an empty Puntos list.
            double minX = _sel.Puntos.Min(q => q[0]), maxX = _sel.Puntos.Max(q => q[0]);
            double minY = _sel.Puntos.Min(q => q[1]), maxY = _sel.Puntos.Max(q => q[1]);
            // Limits the shift so the mark's outermost points stay inside 0..1. Example: with maxX
            // 0.9, ddx can be at most 0.1.
            ddx = Math.Clamp(ddx, -minX, 1.0 - maxX);
            ddy = Math.Clamp(ddy, -minY, 1.0 - maxY);
            foreach (var r in _sel.Puntos) { r[0] += ddx; r[1] += ddy; }
        }
        else if (_modoSel >= 0)
        {
            // Points are stored in image-relative coordinates (0..1), so they stay valid at any
            // zoom.
            double[] f = EnFoto(p);
            if (_sel.EsTexto)
            {
                // texto: cuanto más se separa el dedo del ancla, mayor es la letra (relativo al tamaño del principio)
                double dd = Math.Max(Math.Abs(p.X - _anclaTexto.X) / Math.Max(1, _tamTexto.Width),
                                     Math.Abs(p.Y - _anclaTexto.Y) / Math.Max(1, _tamTexto.Height));
                dd = Math.Clamp(dd, 0.15, 12);
                _sel.Escala = Math.Clamp(_escalaTexto * dd, 0.2, 8);
                // la caja crece desde el ancla hacia donde esté el dedo
                Rect nueva = MarcasFoto.Limites(_sel, Destino());
                // Rebuilds the top-left corner so the anchor stays fixed while the pointer sits on
                // either side of it.
                double px = p.X >= _anclaTexto.X ? _anclaTexto.X : _anclaTexto.X - nueva.Width;
                double py = p.Y >= _anclaTexto.Y ? _anclaTexto.Y : _anclaTexto.Y - nueva.Height;
                _sel.Puntos[0] = EnFoto(new Point(px, py));
            }
            else if (_sel.Tipo == "flecha")
            {
                if (_modoSel == 0) _sel.Puntos[0] = f; else _sel.Puntos[^1] = f;
            }
            else
            {
                // cuadrado: el tirador que se toca se queda donde está el dedo y el que hace de ancla aguanta quieto
                double x0 = _sel.Puntos[0][0], y0 = _sel.Puntos[0][1];
                double x1 = _sel.Puntos[^1][0], y1 = _sel.Puntos[^1][1];
                switch (_modoSel)
                {
                    case 0: x0 = f[0]; y0 = f[1]; break;
                    case 1: y0 = f[1]; break;
                    case 2: x1 = f[0]; y0 = f[1]; break;
                    case 3: x1 = f[0]; break;
                    case 4: x1 = f[0]; y1 = f[1]; break;
                    case 5: y1 = f[1]; break;
                    case 6: x0 = f[0]; y1 = f[1]; break;
                    case 7: x0 = f[0]; break;
                }
                // Corners can cross here, for example when dragging past the opposite side; they
                // are put back in order on release.
                _sel.Puntos.Clear();
                _sel.Puntos.Add(new double[] { x0, y0 });
                _sel.Puntos.Add(new double[] { x1, y1 });
            }
        }
        _ultimo = p;
        InvalidateVisual();
    }

    /// <summary>Si la marca elegida ya no está entre las marcas, deja de estar elegida.</summary>
    private void MarcasCambiaron(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_sel != null)
        {
            if (Marcas?.Contains(_sel) != true) Sel = null;
        }
        InvalidateVisual();
    }

    /// <summary>Un punto del lienzo en coordenadas de la foto (0..1 en cada eje).</summary>
    private double[] EnFoto(Point p)
    {
        Size f = TamanoFoto;
        double ancho = f.Width * Zoom, alto = f.Height * Zoom;
        if (ancho <= 0 || alto <= 0) return new double[2];
        return new[]
        {
            Math.Clamp((p.X - _origen.X) / ancho, 0, 1),
            Math.Clamp((p.Y - _origen.Y) / alto, 0, 1)
        };
    }

    /// <summary>Si el punto del lienzo cae encima de la foto.</summary>
    private bool DentroDeFoto(Point p)
    {
        Size f = TamanoFoto;
        return new Rect(_origen, new Size(f.Width * Zoom, f.Height * Zoom)).Contains(p);
    }

    /// <summary>Distancia entre los dos primeros dedos, o 0 si no hay dos.</summary>
    private double Distancia()
    {
        Point[] d = _dedos.Values.Take(2).ToArray();
        if (d.Length >= 2)
            return Math.Sqrt(Math.Pow(d[0].X - d[1].X, 2) + Math.Pow(d[0].Y - d[1].Y, 2));
        return 0;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dedos.Remove(e.Pointer);
        if (_modoSel != SinArrastre)
        {
            // se soltó una marca elegida que se estaba moviendo o redimensionando
            bool cambio = _sel != null && _movioSel;
            _movioSel = false;
            _modoSel = SinArrastre;
            // Reorders circle and rectangle corners to top-left then bottom-right after a resize,
            // because dragging may have swapped them.
            if (cambio && (_sel!.Tipo is "circulo" or "rect") && _sel.Puntos.Count >= 2)
            {
                double[] a = _sel.Puntos[0], b = _sel.Puntos[^1];
                _sel.Puntos.Clear();
                _sel.Puntos.Add(new[] { Math.Min(a[0], b[0]), Math.Min(a[1], b[1]) });
                _sel.Puntos.Add(new[] { Math.Max(a[0], b[0]), Math.Max(a[1], b[1]) });
            }
            // MarcaCambiada fires only if the drag actually moved something; a plain click raises
            // nothing.
            if (cambio) MarcaCambiada?.Invoke();
            e.Pointer.Capture(null);
            InvalidateVisual();
            return;
        }
        Marca? hecha = _enCurso;
        if (hecha != null)
        {
            _enCurso = null;
            Size f = TamanoFoto;
            // un trazo libre vale siempre; el resto solo si se ha arrastrado algo más que un toque
            bool vale = hecha.Tipo == "libre"
                || (hecha.Puntos.Count >= 2
                    && Math.Abs(hecha.Puntos[^1][0] - hecha.Puntos[0][0]) * f.Width * Zoom
                     + Math.Abs(hecha.Puntos[^1][1] - hecha.Puntos[0][1]) * f.Height * Zoom > 8);
            if (vale)
            {
                // Normalized before MarcaTerminada fires, so the receiver always gets the corners
                // in order.
                if ((hecha.Tipo is "circulo" or "rect") && hecha.Puntos.Count >= 2)
                {
                    double[] a = hecha.Puntos[0], b = hecha.Puntos[^1];
                    hecha.Puntos.Clear();
                    hecha.Puntos.Add(new[] { Math.Min(a[0], b[0]), Math.Min(a[1], b[1]) });
                    hecha.Puntos.Add(new[] { Math.Max(a[0], b[0]), Math.Max(a[1], b[1]) });
                }
                MarcaTerminada?.Invoke(hecha);
                // Selects the new mark only if the handler actually added it to Marcas.
                if (ConTiradores(hecha) && Marcas?.Contains(hecha) == true)
                    Sel = hecha;
            }
            InvalidateVisual();
        }
        // Clears the pinch baseline once fewer than two fingers remain, so the next pinch does not
        // start from an old distance.
        if (_dedos.Count < 2) _distanciaDedos = 0;
        _arrastre = null;
        e.Pointer.Capture(null);
    }

    /// <summary>Zoom con el gesto de desplazamiento, hacia donde está el puntero.</summary>
    private void AlDesplazar(object? sender, PointerDeltaEventArgs e)
    {
        // One wheel notch of Delta.Y = 1 doubles the zoom; a negative delta zooms out. ZoomHacia
        // clamps the result.
        ZoomHacia(Zoom * Math.Pow(2, e.Delta.Y), e.GetPosition(this));
        e.Handled = true;
    }
}
