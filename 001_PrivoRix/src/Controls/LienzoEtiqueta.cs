using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using static PrivoRix.Services.Etiquetador;
using static PrivoRix.Services.Etiquetador.PlantillaEtiqueta;

namespace PrivoRix.Controls;

/// <summary>
/// Editor de la etiqueta: el papel a escala en mm reales con las piezas dibujadas
/// tal como salen. Arrastrar una pieza la mueve y la calza (líneas rosas) con los
/// bordes y el centro del papel y de las demás piezas; sus nudos la estiran o, en
/// modo giro, la giran. Con el marco azul se recogen varias piezas para moverlas
/// juntas.
/// </summary>
public partial class LienzoEtiqueta : Control
{
    public static readonly StyledProperty<Plantilla?> PlantillaProperty =
        AvaloniaProperty.Register<LienzoEtiqueta, Plantilla?>(nameof(Plantilla));

    public static readonly StyledProperty<IReadOnlyDictionary<string, string>?> DatosProperty =
        AvaloniaProperty.Register<LienzoEtiqueta, IReadOnlyDictionary<string, string>?>(nameof(Datos));

    /// <summary>La pieza seleccionada; al cambiarla se cancela un posible giro en curso.</summary>
    public static readonly StyledProperty<Pieza?> SeleccionProperty =
        AvaloniaProperty.Register<LienzoEtiqueta, Pieza?>(nameof(Seleccion));

    public static readonly StyledProperty<int> VersionProperty =
        AvaloniaProperty.Register<LienzoEtiqueta, int>(nameof(Version));

    /// <summary>
    /// Zoom del usuario (1 = ajustar la etiqueta al espacio disponible).
    /// </summary>
    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<LienzoEtiqueta, double>(nameof(Zoom), 1.0);

    /// <summary>
    /// El tamaño del hueco donde cabe la etiqueta; con él se calcula la escala.
    /// </summary>
    public static readonly StyledProperty<Size> EspacioProperty =
        AvaloniaProperty.Register<LienzoEtiqueta, Size>(nameof(Espacio));

    /// <summary>
    /// True cuando el panel pide editar el degradado de la pieza: en lugar de
    /// estirarla se arrastran los dos extremos del degradado.
    /// </summary>
    public static readonly StyledProperty<bool> EditaDegradadoProperty =
        AvaloniaProperty.Register<LienzoEtiqueta, bool>(nameof(EditaDegradado));

    /// <summary>
    /// True mientras está activo el giro a mano de la pieza seleccionada: los
    /// nudos de estirar desaparecen y salen los de girar.
    /// </summary>
    public static readonly StyledProperty<bool> GirandoProperty =
        AvaloniaProperty.Register<LienzoEtiqueta, bool>(nameof(Girando));

    private static readonly IReadOnlyDictionary<string, string> SinDatos = new Dictionary<string, string>();

    static LienzoEtiqueta()
    {
        PlantillaProperty.Changed.AddClassHandler<LienzoEtiqueta>((l, _) => l.Escuchar());
        SeleccionProperty.Changed.AddClassHandler<LienzoEtiqueta>((l, _) =>
        {
            // Any change of selection ends manual rotation, and a single selection clears the
            // other chosen pieces.
            l.Girando = false;
            if (l.Seleccion is { } sel && l.Plantilla is { } pl)
                foreach (var otra in pl.Piezas)
                    if (otra != sel && otra.Elegida) otra.Elegida = false;
        });
    }

    public event Action<Pieza>? QuitarPedido;

    public event Action<Pieza>? EditarPedido;

    /// <summary>Cuántos calces hay ahora en cada eje.</summary>
    public (int X, int Y) Calces => (_calceX.Count, _calceY.Count);

    private IReadOnlyDictionary<string, string> D => Datos ?? SinDatos;
    private Plantilla? _escuchada;

    // Cualquier cambio en la lista de piezas o en una pieza redibuja el lienzo.
    private void Escuchar()
    {
        if (_escuchada != null)
        {
            // Handlers are removed from the old template and its pieces, so an old template no
            // longer triggers redraws.
            _escuchada.Piezas.CollectionChanged -= AlCambiarLista;
            foreach (var vieja in _escuchada.Piezas) vieja.PropertyChanged -= AlCambiarPieza;
        }
        _escuchada = Plantilla;
        if (_escuchada != null)
        {
            _escuchada.Piezas.CollectionChanged += AlCambiarLista;
            foreach (var nueva in _escuchada.Piezas) nueva.PropertyChanged += AlCambiarPieza;
        }
        InvalidateMeasure(); InvalidateVisual();
    }
    private void AlCambiarLista(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Added and removed pieces are hooked and unhooked one by one, so every piece in the list
        // gets exactly one handler.
        if (e.OldItems != null) foreach (Pieza p in e.OldItems) p.PropertyChanged -= AlCambiarPieza;
        if (e.NewItems != null) foreach (Pieza p in e.NewItems) p.PropertyChanged += AlCambiarPieza;
        InvalidateVisual();
    }
    private void AlCambiarPieza(object? s, System.ComponentModel.PropertyChangedEventArgs e) => InvalidateVisual();

    public Plantilla? Plantilla { get => GetValue(PlantillaProperty); set => SetValue(PlantillaProperty, value); }

    public IReadOnlyDictionary<string, string>? Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }

    public Pieza? Seleccion { get => GetValue(SeleccionProperty); set => SetValue(SeleccionProperty, value); }

    public int Version { get => GetValue(VersionProperty); set => SetValue(VersionProperty, value); }

    public double Zoom { get => GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }

    public Size Espacio { get => GetValue(EspacioProperty); set => SetValue(EspacioProperty, value); }

    public bool EditaDegradado { get => GetValue(EditaDegradadoProperty); set => SetValue(EditaDegradadoProperty, value); }

    /// <summary>True con los puntos del degradado listos para tirar de ellos.</summary>
    private bool ConDegradado => EditaDegradado && Seleccion is { Tipo: "caja" or "elipse" } s && !string.IsNullOrEmpty(s.Relleno) && !string.IsNullOrEmpty(s.Relleno2) && !s.Oculta;

    /// <summary>Los dos puntos del degradado de la pieza, en pantalla.</summary>
    private (Point a, Point b) PuntosGradLocal(Pieza s)
    {
        var r = RectDe(s); var (esx, esy, eex, eey) = s.GradPuntos();
        return (new Point(r.X + esx * r.Width, r.Y + esy * r.Height), new Point(r.X + eex * r.Width, r.Y + eey * r.Height));
    }

    public bool Girando { get => GetValue(GirandoProperty); set => SetValue(GirandoProperty, value); }

    public double Escala => _escala;

    /// <summary>
    /// Las piezas recogidas con el marco azul: sólo con dos o más y sin ninguna
    /// seleccionada sola.
    /// </summary>
    public IReadOnlyList<Pieza> Varias =>
        Seleccion == null && Plantilla?.Piezas.Where(x => x.Elegida && !x.Oculta).ToList() is { Count: >= 2 } varias
            ? varias
            : Array.Empty<Pieza>();

    /// <summary>True mientras se está trazando el marco de selección.</summary>
    public bool TrazandoMarco => _modo == Modo.Marco && _seMovio;

    /// <summary>
    /// Deja elegidas estas piezas (las visibles de la plantilla): una sola queda
    /// como selección; varias, como selección múltiple.
    /// </summary>
    public void Elegir(IEnumerable<Pieza> piezas)
    {
        if (Plantilla is not { } p) return;
        // Hidden pieces, pieces from another template and duplicates are dropped. An empty list
        // clears the whole selection.
        var mias = piezas.Where(x => !x.Oculta && p.Piezas.Contains(x)).Distinct().ToList();
        Seleccion = mias.Count == 1 ? mias[0] : null;
        foreach (var s in p.Piezas)
        {
            bool el = mias.Contains(s);
            if (s.Elegida != el) s.Elegida = el;
        }
        InvalidateVisual();
    }

    /// <summary>Huella de un grupo de piezas: la unión de sus huellas.</summary>
    private static Rect OcupaGrupo(IEnumerable<Pieza> piezas) => piezas.Select(Ocupa).Aggregate((a, b) => a.Union(b));

    private Rect APantalla(Rect mm) => new(Margen + mm.X * _escala, Margen + mm.Y * _escala, mm.Width * _escala, mm.Height * _escala);

    // ---------------------------------------------------------------- geometría

    private Rect MarcoMm()
    {
        double x = Math.Min(_inicio.X, _marcoFin.X), y = Math.Min(_inicio.Y, _marcoFin.Y);
        // The frame is stored in screen pixels and turned into mm here, whichever way it was
        // dragged.
        return new Rect((x - Margen) / _escala, (y - Margen) / _escala, Math.Abs(_marcoFin.X - _inicio.X) / _escala, Math.Abs(_marcoFin.Y - _inicio.Y) / _escala);
    }

    /// <summary>
    /// Limita el desplazamiento del grupo para que su huella no salga del papel.
    /// </summary>
    private (double X, double Y) LimitarGrupo(Plantilla p, Rect ocupa, double dx, double dy)
    {
        // The allowed range runs from the shift that brings the left/top edge to 0 to the one that
        // brings the right/bottom edge to the paper size. When the group is already larger than
        // the paper, the two ends swap, hence Min/Max before Clamp.
        double ix = -ocupa.X, dxn = p.Ancho - ocupa.Right, iy = -ocupa.Y, dyn = p.Alto - ocupa.Bottom;
        return (Math.Clamp(dx, Math.Min(ix, dxn), Math.Max(ix, dxn)),
                Math.Clamp(dy, Math.Min(iy, dyn), Math.Max(iy, dyn)));
    }

    /// <summary>
    /// Escala en píxeles por mm: la que ajusta la etiqueta al espacio (entre 1,2
    /// y 16), multiplicada por el zoom.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        if (Plantilla is not { } p) return new Size(200, 120);
        // Below 80 px the space is treated as unknown and a 640×430 default is used. Otherwise the
        // margin on both sides and 26 px of slack are subtracted.
        double anchoUtil = Espacio.Width > 80 ? Espacio.Width - Margen * 2 - 26 : 640;
        double altoUtil = Espacio.Height > 80 ? Espacio.Height - Margen * 2 - 26 : 430;
        // The fit scale is kept between 1.2 and 16 px/mm before the zoom. For example, a 100 mm
        // wide label in 640 px gives 6.4 px/mm.
        double escalaBase = Math.Clamp(Math.Min(anchoUtil / p.Ancho, altoUtil / p.Alto), 1.2, 16);
        // The zoom is clamped here as well, so a Zoom value outside ZoomMin..8 never reaches the
        // scale.
        _escala = escalaBase * Math.Clamp(Zoom, ZoomMin, 8);
        return new Size(p.Ancho * _escala + Margen * 2, p.Alto * _escala + Margen * 2);
    }

    /// <summary>
    /// El rectángulo en pantalla de una pieza, sin girar.
    /// </summary>
    public Rect RectDe(Pieza p) =>
        new(Margen + p.X * _escala, Margen + p.Y * _escala, Math.Max(3, p.W * _escala), Math.Max(3, p.H * _escala));

    private static Point Rotar(Point p, Point c, double grados)
    {
        // Angles under 0.05° count as no rotation. The same threshold is used across the control
        // to decide whether a piece is rotated.
        if (Math.Abs(grados) < 0.05) return p;
        double r = grados * Math.PI / 180, s = Math.Sin(r), co = Math.Cos(r);
        double dx = p.X - c.X, dy = p.Y - c.Y;
        return new Point(c.X + dx * co - dy * s, c.Y + dx * s + dy * co);
    }

    /// <summary>Gira un vector dirección (sin centro).</summary>
    private static Point Vector(Point v, double grados) => Rotar(v, default, grados);

    /// <summary>Transformar un punto de PANTALLA al local de la pieza (deshace el giro).</summary>
    private Point ALocal(Pieza p, Point pt) => Rotar(pt, RectDe(p).Center, -p.Angulo);

    /// <summary>Nudo i del estirado: las 4 esquinas y los puntos medios de los lados (4 y 5).</summary>
    private Point Esquina(Pieza p, int cual)
    {
        var r = RectDe(p);
        // Even indices sit on the left and odd ones on the right. 0 and 1 are on top, 2 and 3 at
        // the bottom, and 4 and 5 are at mid-height.
        var l = new Point(cual % 2 == 0 ? r.X : r.Right, cual >= 4 ? r.Center.Y : (cual < 2 ? r.Y : r.Bottom));
        return Rotar(l, r.Center, p.Angulo);
    }

    /// <summary>Cuántos nudos lleva el estirado de esta pieza.</summary>
    private int Asas(Pieza s) =>
        Girando || s.Tipo is not ("texto" or "barras") || ConDegradado                         ? 4
        : 6;

    private int AsaEn(Point pt)
    {
        if (Seleccion is { } s)
            for (int i = 0; i < Asas(s); i++)
                if (Cerca(pt, Esquina(s, i), Girando ? 11 : i >= 4 ? 7 : 8)) return i;
        return -1;
    }

    /// <summary>El cursor según lo que hay bajo el punto: un nudo (estirar o girar), una pieza (mover) o nada.</summary>
    private void PonerCursor(Point pt)
    {
        var asa = AsaEn(pt);
        if (asa >= 0 && Seleccion is { } s)
            Cursor = Girando ? CursoresDiseno.Giro(Diagonal(asa) + 90 + s.Angulo) : CursoresDiseno.FlechaDoble(Diagonal(asa) + s.Angulo);
        else if (PiezaEn(pt) != null)
            Cursor = new Cursor(StandardCursorType.SizeAll);
        else
            Cursor = Cursor.Default;
    }

    /// <summary>La matriz que gira alrededor del centro del rectángulo.</summary>
    private static Matrix Giro(Rect r, double grados) => Math.Abs(grados) < 0.05 ? Matrix.Identity
        : Matrix.CreateTranslation(-r.Center.X, -r.Center.Y) * Matrix.CreateRotation(grados * Math.PI / 180)
          * Matrix.CreateTranslation(r.Center.X, r.Center.Y);

    /// <summary>Ángulo hacia el que apunta cada nudo.</summary>
    private static double Diagonal(int cual) => cual switch { 0 => -135, 1 => -45, 2 => 135, 4 => 180, 5 => 0, _ => 45 };

    private static bool Cerca(Point a, Point b, double radio) =>
        Math.Abs(a.X - b.X) <= radio && Math.Abs(a.Y - b.Y) <= radio;

    /// <summary>Un punto de pantalla en fracciones de la caja de la pieza (de -1 a 2).</summary>
    private (double X, double Y) EnCaja(Pieza s, Point pt)
    {
        var r = RectDe(s);
        var l = ALocal(s, pt);
        // Gradient points may fall outside the box, up to one box size beyond each side. The
        // result is rounded to 4 decimals.
        return (Math.Round(Math.Clamp((l.X - r.X) / r.Width, -1, 2), 4),
                Math.Round(Math.Clamp((l.Y - r.Y) / r.Height, -1, 2), 4));
    }

    /// <summary>La pieza visible de más arriba bajo el punto (con 3 px de holgura).</summary>
    private Pieza? PiezaEn(Point pt)
    {
        if (Plantilla is not { } pl) return null;
        // The pieces are searched in reverse order, so the one drawn last, which sits on top,
        // wins. The test is made in the piece's own unrotated frame.
        return Enumerable.Reverse(pl.Piezas).FirstOrDefault(p => !p.Oculta && RectDe(p).Inflate(3).Contains(ALocal(p, pt)));
    }

    /// <summary>True si el punto cae sobre las letras de un texto.</summary>
    private bool SobreLetras(Pieza p, Point pt)
    {
        if (p.Tipo != "texto") return false;
        var t = LimitesTexto(p, D);
        return new Rect(Margen + t.X * _escala, Margen + t.Y * _escala, t.Width * _escala, t.Height * _escala).Contains(ALocal(p, pt));
    }

    private static double Grados(Point desde, Point hasta) =>
        Math.Atan2(hasta.Y - desde.Y, hasta.X - desde.X) * 180 / Math.PI;

    // ---------------------------------------------------------------- dibuja

    public override void Render(DrawingContext dc)
    {
        // A transparent fill makes the whole control take hit tests, including the margin outside
        // the paper.
        dc.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (Plantilla is not { } p) return;
        var r = new Rect(Margen, Margen, p.Ancho * _escala, p.Alto * _escala);

        // el papel con su silueta
        double rv = p.RadioVisible * _escala;
        DibujarPapel(dc, r, rv, p.Redonda, 1);

        // líneas guía finísimas cada 5 mm y las piezas, sólo dentro del papel
        using (dc.PushGeometryClip(Silueta(r, rv, p.Redonda)))
        {
            var guia = new SolidColorBrush(Color.Parse("#0E000000"));
            for (double x = 5; x < p.Ancho; x += 5) dc.FillRectangle(guia, new Rect(Margen + x * _escala, Margen, 1, r.Height));
            for (double y = 5; y < p.Alto; y += 5) dc.FillRectangle(guia, new Rect(Margen, Margen + y * _escala, r.Width, 1));
            // The pieces are drawn in mm space moved by the margin, so they line up with RectDe.
            using (dc.PushTransform(Matrix.CreateTranslation(Margen, Margen)))
                PlantillaEtiqueta.Dibujar(dc, p, D, _escala, true, 203);
        }

        // el margen de 1,5 mm: en rojo el lado por el que la seleccionada lo pisa
        var s = Seleccion is { Oculta: false } si && p.Piezas.Contains(si) ? si : null;
        double f = 1.5;
        // The 1.5 mm guide lines are drawn only when the paper is more than 6 mm on each side,
        // otherwise they would cross each other.
        if (p.Ancho > 4 * f && p.Alto > 4 * f)
        {
            var q = s == null ? default : Ocupa(s);
            var av = new Pen(new SolidColorBrush(Color.Parse("#9906B6D4")), 1, new DashStyle(new[] { 5d, 4 }, 0));
            var ro = new Pen(new SolidColorBrush(Color.Parse("#EF4444")), 1.5);
            double xi = Margen + f * _escala, xd = Margen + (p.Ancho - f) * _escala;
            double yi = Margen + f * _escala, yd = Margen + (p.Alto - f) * _escala;
            const double Asita = 9;
            // A 0.01 mm allowance keeps a piece sitting exactly on the margin from showing red.
            dc.DrawLine(s != null && q.X < f - 0.01 ? ro : av, new Point(xi, r.Y - Asita), new Point(xi, r.Bottom + Asita));
            dc.DrawLine(s != null && q.Right > p.Ancho - f + 0.01 ? ro : av, new Point(xd, r.Y - Asita), new Point(xd, r.Bottom + Asita));
            dc.DrawLine(s != null && q.Y < f - 0.01 ? ro : av, new Point(r.X - Asita, yi), new Point(r.Right + Asita, yi));
            dc.DrawLine(s != null && q.Bottom > p.Alto - f + 0.01 ? ro : av, new Point(r.X - Asita, yd), new Point(r.Right + Asita, yd));
        }

        // calces del arrastre en curso, en rosa
        if (_calceX.Count + _calceY.Count > 0)
        {
            var cal = new Pen(new SolidColorBrush(Color.Parse("#EC4899")), 1);
            foreach (double x in _calceX)
                dc.DrawLine(cal, new Point(Margen + x * _escala, r.Y - 6), new Point(Margen + x * _escala, r.Bottom + 6));
            foreach (double y in _calceY)
                dc.DrawLine(cal, new Point(r.X - 6, Margen + y * _escala), new Point(r.Right + 6, Margen + y * _escala));
        }

        // la selección múltiple: cada pieza con su marco y sus esquinas, y el
        // grupo entero en una caja discontinua
        var azul = new SolidColorBrush(Color.Parse("#0A6ED1"));
        var varias = Varias;
        if (varias.Count > 0)
        {
            foreach (var v in varias)
            {
                var rv2 = RectDe(v);
                using (dc.PushTransform(Giro(rv2, v.Angulo)))
                {
                    dc.DrawRectangle(null, new Pen(azul, 1.2), rv2.Inflate(1));
                    for (int i = 0; i < 4; i++)
                    {
                        var pc = new Point(i % 2 == 0 ? rv2.X : rv2.Right, i < 2 ? rv2.Y : rv2.Bottom);
                        dc.DrawRectangle(Brushes.White, new Pen(azul, 1.4), new Rect(pc.X - 3.5, pc.Y - 3.5, 7, 7));
                    }
                }
            }
            var oc = APantalla(OcupaGrupo(varias));
            dc.DrawRectangle(new SolidColorBrush(Color.Parse("#120A6ED1")), new Pen(azul, 1.2, new DashStyle(new[] { 5d, 3 }, 0)), oc.Inflate(6), 4, 4);
        }

        // el marco que se está trazando
        if (TrazandoMarco)
        {
            var x = Math.Min(_inicio.X, _marcoFin.X); var y = Math.Min(_inicio.Y, _marcoFin.Y);
            dc.DrawRectangle(new SolidColorBrush(Color.Parse("#330A6ED1")), new Pen(azul), new Rect(x, y, Math.Abs(_marcoFin.X - _inicio.X), Math.Abs(_marcoFin.Y - _inicio.Y)));
        }

        // la seleccionada
        if (Seleccion is not { } sel || sel.Oculta || !p.Piezas.Contains(sel)) return;
        var rs = RectDe(sel);
        using (dc.PushTransform(Giro(rs, sel.Angulo)))
        {
            dc.DrawRectangle(null, new Pen(azul, ConDegradado ? 1 : 1.5), rs.Inflate(1));
            if (ConDegradado)
            {
                // los dos extremos del degradado, unidos por una línea
                var (a, b) = PuntosGradLocal(sel);
                dc.DrawLine(new Pen(Brushes.White, 4), a, b);
                dc.DrawLine(new Pen(azul, 2), a, b);
                dc.DrawEllipse(Brushes.White, new Pen(azul, 2), a, 6, 6);
                dc.DrawEllipse(azul, new Pen(Brushes.White, 2), b, 6, 6);
            }
            else if (!Girando)
            {
                // las 4 esquinas
                for (int i = 0; i < 4; i++)
                {
                    var c = new Point(i % 2 == 0 ? rs.X : rs.Right, i < 2 ? rs.Y : rs.Bottom);
                    dc.DrawRectangle(azul, new Pen(Brushes.White), new Rect(c.X - 4.5, c.Y - 4.5, 9, 9));
                }
                // textos y códigos de barras llevan además los nudos del ancho
                if (sel.Tipo is "texto" or "barras")
                    foreach (double nx in new[] { rs.X, rs.Right })
                        dc.DrawRectangle(azul, new Pen(Brushes.White), new Rect(nx - 3, rs.Center.Y - Math.Min(7, rs.Height / 2 - 1), 6, Math.Min(14, rs.Height - 2)), 2, 2);
            }
        }
        if (Girando && !ConDegradado)
        {
            // un control de giro en cada esquina, orientado hacia fuera
            for (int i = 0; i < 4; i++)
            {
                Point c = Esquina(sel, i);
                // Each rotation glyph is turned to face outward from its corner and follows the
                // piece's own angle.
                using (dc.PushTransform(Matrix.CreateRotation((Diagonal(i) + 90 + sel.Angulo) * Math.PI / 180) * Matrix.CreateTranslation(c.X, c.Y)))
                    CursoresDiseno.DibujarGiro(dc, azul, Brushes.White);
            }
            // el eje del giro
            dc.DrawEllipse(Brushes.White, new Pen(azul, 1.5), rs.Center, 3.5, 3.5);
            // y los grados que lleva mientras se gira
            if (_modo == Modo.Girar)
            {
                var grados = new FormattedText($"{sel.Angulo:0.#}°", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal), 12, Brushes.White);
                var tag = new Rect(rs.Center.X - grados.Width / 2 - 8, rs.Center.Y - 34, grados.Width + 16, 22);
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(235, 20, 20, 24)), null, tag, 11, 11);
                dc.DrawText(grados, new Point(tag.X + 8, tag.Y + (tag.Height - grados.Height) / 2));
            }
        }
    }

    // ---------------------------------------------------------------- ratón

    private enum Modo { Nada, Mover, Estirar, GradInicio, GradFin, Girar, Marco, MoverVarias }
    private Modo _modo = Modo.Nada;
    private int _asa;
    private Point _inicio, _ancla;
    private double _x0, _y0, _w0, _h0, _pt0, _ang0, _angInicio;
    private bool _yaElegida, _seMovio;
    private Point _marcoFin;
    private bool _marcoSuma;
    private List<Pieza> _marcoPrevias = new();
    /// <summary>
    /// Piezas de la selección múltiple con su posición de antes del arrastre.
    /// </summary>
    private readonly List<(Pieza P, double X, double Y)> _grupo0 = new();
    /// <summary>La huella del grupo antes del arrastre.</summary>
    private Rect _grupoOcupa0;
    private readonly List<double> _calceX = new(), _calceY = new();
    private double _escala = 6;

    public const double ZoomMin = 0.25, ZoomMax = 8;

    private const double Margen = 18;
    private const double Asa = 9;

    /// <summary>
    /// Rounds to the nearest 0.5 mm. For example, 3.26 becomes 3.5 and 3.24 becomes 3.0.
    /// </summary>
    private static double Medio(double mm) => Math.Round(mm * 2) / 2;

    private static (List<double> X, List<double> Y) Lineas(Plantilla p, Pieza s) => Lineas(p, new[] { s });

    /// <summary>
    /// Líneas de calce: bordes y centro del papel, el margen de 1,5 mm y los
    /// bordes y centros de las demás piezas visibles.
    /// </summary>
    private static (List<double> X, List<double> Y) Lineas(Plantilla p, IReadOnlyCollection<Pieza> mias)
    {
        var lx = new List<double> { 0, p.Ancho / 2, p.Ancho, 1.5, p.Ancho - 1.5 };
        var ly = new List<double> { 0, p.Alto / 2, p.Alto, 1.5, p.Alto - 1.5 };
        foreach (var q in p.Piezas.Where(z => !z.Oculta && !mias.Contains(z)))
        {
            var o = Ocupa(q);
            lx.Add(o.X); lx.Add(o.Center.X); lx.Add(o.Right);
            ly.Add(o.Y); ly.Add(o.Center.Y); ly.Add(o.Bottom);
        }
        return (lx, ly);
    }

    /// <summary>
    /// El calce más cercano dentro de la tolerancia: los mm a sumar y la línea en
    /// la que cae.
    /// </summary>
    private static (double D, double Linea)? Mejor(IEnumerable<double> lineas, double[] mios, double tol)
    {
        (double D, double Linea)? mejor = null;
        foreach (double li in lineas)
            foreach (double my in mios)
            {
                double d = li - my;
                // Returns the shift (line minus own edge) with the smallest size within tolerance.
                // When two are equally close, the first one found stays.
                if (Math.Abs(d) <= tol && (mejor == null || Math.Abs(d) < Math.Abs(mejor.Value.D))) mejor = (d, li);
            }
        return mejor;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var pt = e.GetPosition(this);

        if (_modo == Modo.Marco)
        {
            if (Math.Abs(pt.X - _inicio.X) + Math.Abs(pt.Y - _inicio.Y) > 3) _seMovio = true;
            _marcoFin = pt;
            InvalidateVisual();
            return;
        }

        if (_modo == Modo.MoverVarias && Plantilla is { } gp)
        {
            if (Math.Abs(pt.X - _inicio.X) + Math.Abs(pt.Y - _inicio.Y) > 3) _seMovio = true;
            if (!_seMovio) return;
            // Screen pixels become mm here. At a scale of 6 px/mm, a 30 px drag is 5 mm.
            double bdx = (pt.X - _inicio.X) / _escala, bdy = (pt.Y - _inicio.Y) / _escala;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                if (Math.Abs(bdx) >= Math.Abs(bdy)) bdy = 0; else bdx = 0;
            }
            // The offset is rounded to half millimetres before clamping, so each piece moves on a
            // 0.5 mm grid relative to where it started, not to the paper.
            var (dx, dy) = LimitarGrupo(gp, _grupoOcupa0, Medio(bdx), Medio(bdy));
            _calceX.Clear(); _calceY.Clear();
            // Snap tolerance is a fixed 5 screen pixels, so in mm it shrinks as the zoom grows. At
            // 10 px/mm that is 0.5 mm.
            double tolab = 5.0 / _escala;
            var och = _grupoOcupa0;
            // The moving pieces are left out of the snap lines, or the group would snap to its own
            // edges.
            var (lx, ly) = Lineas(gp, _grupo0.Select(z => z.P).ToList());
            // A snap is kept only if the snapped offset survives LimitarGrupo unchanged, so
            // snapping never pushes the group off the paper.
            if (Math.Abs(bdx) > 0.01 && Mejor(lx, new[] { och.X + dx, och.Center.X + dx, och.Right + dx }, tolab) is { } m1
                && (LimitarGrupo(gp, och, dx + m1.D, 0).X == dx + m1.D)) { dx += m1.D; _calceX.Add(m1.Linea); }
            if (Math.Abs(bdy) > 0.01 && Mejor(ly, new[] { och.Y + dy, och.Center.Y + dy, och.Bottom + dy }, tolab) is { } m2
                && (LimitarGrupo(gp, och, 0, dy + m2.D).Y == dy + m2.D)) { dy += m2.D; _calceY.Add(m2.Linea); }
            foreach (var (P, px, py) in _grupo0)
            {
                // Positions are rebuilt from the start-of-drag copy on every move rather than
                // added up, so rounding never accumulates.
                P.X = Math.Round(px + dx, 3);
                P.Y = Math.Round(py + dy, 3);
            }
            InvalidateVisual();
            return;
        }

        if (_modo == Modo.Nada || Seleccion is not { } s || Plantilla is not { } pl)
        {
            PonerCursor(pt);
            return;
        }
        if (Math.Abs(pt.X - _inicio.X) + Math.Abs(pt.Y - _inicio.Y) > 3) _seMovio = true;

        if (_modo == Modo.Girar)
        {
            // Sigue al puntero desde el centro de la pieza: los códigos van a
            // saltos de 90° y, con Mayús, el resto a saltos de 15°.
            double grados = _ang0 + Grados(RectDe(s).Center, pt) - _angInicio;
            // Barcodes and QR codes always snap to multiples of 90°. Other pieces snap to 15°
            // steps only while Shift is held.
            if (s.Tipo is "barras" or "qr" || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                grados = Math.Round(grados / (s.Tipo is "barras" or "qr" ? 90.0 : 15)) * (s.Tipo is "barras" or "qr" ? 90 : 15);
            s.Angulo = Math.Round(Normal(grados), 1);
            Cursor = CursoresDiseno.Giro(Diagonal(_asa) + 90 + s.Angulo);
            InvalidateVisual();
            return;
        }

        bool gira = Math.Abs(s.Angulo) > 0.05;
        double dxS = (pt.X - _inicio.X) / _escala, dyS = (pt.Y - _inicio.Y) / _escala;

        if (_modo == Modo.Mover)
        {
            if (!_seMovio) return;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))   // con Mayús, sólo por un eje
            {
                if (Math.Abs(dxS) >= Math.Abs(dyS)) dyS = 0; else dxS = 0;
            }
            // girada puede salir hasta la mitad; si no, queda dentro del papel
            double minMs = gira ? -s.W / 2 : 0;
            double maxMs = gira ? pl.Ancho - s.W / 2 : Math.Max(0, pl.Ancho - s.W);
            double minMsv = gira ? -s.H / 2 : 0;
            double maxMsv = gira ? pl.Alto - s.H / 2 : Math.Max(0, pl.Alto - s.H);
            double hx = Math.Clamp(_x0 + Medio(dxS), minMs, maxMs);
            double hy = Math.Clamp(_y0 + Medio(dyS), minMsv, maxMsv);
            // calce por la huella de la pieza en su nueva posición
            _calceX.Clear(); _calceY.Clear();
            double tol = 5.0 / _escala;
            var oc = Ocupa(s);
            // The snap uses the piece's footprint moved to the new position: the footprint offset
            // from X/Y stays constant while hx/hy change.
            double izq = oc.X - s.X + hx, sup = oc.Y - s.Y + hy, foc = oc.Right - s.X + hx, inf = oc.Bottom - s.Y + hy;
            var (lx, ly) = Lineas(pl, s);
            // A snap is applied on an axis only after real movement along it, so constraining with
            // Shift never snaps the locked axis.
            if (Math.Abs(dxS) > 0.01
                && Mejor(lx, new[] { izq, izq + oc.Width / 2, foc }, tol) is { } m1
                && (hx + m1.D >= minMs - 0.001 && hx + m1.D <= maxMs + 0.001)) { hx += m1.D; _calceX.Add(m1.Linea); }
            if (Math.Abs(dyS) > 0.01
                && Mejor(ly, new[] { sup, sup + oc.Height / 2, inf }, tol) is { } m2
                && (hy + m2.D >= minMsv - 0.001 && hy + m2.D <= maxMsv + 0.001)) { hy += m2.D; _calceY.Add(m2.Linea); }
            s.X = Math.Round(hx, 3);
            s.Y = Math.Round(hy, 3);
            InvalidateVisual();
            return;
        }

        if (_modo is Modo.GradInicio or Modo.GradFin)
        {
            var (ex, ey) = EnCaja(s, pt);
            if (_modo == Modo.GradInicio) { s.GradX1 = ex; s.GradY1 = ey; }
            else { s.GradX2 = ex; s.GradY2 = ey; }
            return;
        }

        // estiramiento: en local, deshaciendo el giro de la pieza
        bool esquina = _asa % 2 == 0, izquierda = _asa < 2;
        // The pointer movement is turned back into the piece's own axes, so stretching works along
        // its sides even when it is rotated.
        var delta = Vector(new Point(dxS, dyS), -s.Angulo);
        // Even handles sit on the left, so dragging right shrinks the width there. The anchor is
        // the opposite side, set on press.
        double ninguno = esquina ? _w0 - delta.X : _w0 + delta.X;
        double nalt = izquierda ? _h0 - delta.Y : _h0 + delta.Y;
        // A rotated piece is limited only to 600 mm. Otherwise the size is limited by the distance
        // from the anchor to the paper edge.
        double maxw = gira ? 600 : (esquina ? _ancla.X : pl.Ancho - _ancla.X);
        double maxh = gira ? 600 : (izquierda ? _ancla.Y : pl.Alto - _ancla.Y);
        bool unidimensional = _asa >= 4; // los nudos del centro sólo estiran a lo ancho

        if (unidimensional && !_seMovio) return;
        // líneas y cajas (o cualquiera con Mayús) se estiran libres; el resto, en proporción
        bool porDistancia = !unidimensional && (s.Tipo is "linea" or "caja" || e.KeyModifiers.HasFlag(KeyModifiers.Shift));

        double f = 1.0;
        if (unidimensional)
        {
            // Side handles keep the width at 3 mm or more. Barcodes then take the nearest width
            // they can actually have, and text recalculates its height and fixes its width.
            ninguno = Math.Clamp(Medio(ninguno), 3, Math.Max(3, maxw));
            if (s.Tipo == "barras")
            {
                ninguno = AnchoBarrasCerca(s, D, ninguno, maxw);
                nalt = _h0;
            }
            else
            {
                nalt = AltoTexto(s, D, ninguno);
                s.AnchoFijo = true;
            }
        }
        else if (porDistancia)
        {
            double mino = s.Tipo == "linea" ? 0.2 : 2;
            ninguno = Math.Clamp(s.Tipo == "linea" && ninguno < 2 ? Math.Round(ninguno * 10) / 10.0 : Medio(ninguno), mino, Math.Max(mino, maxw));
            nalt = Math.Clamp(s.Tipo == "linea" && nalt < 2 ? Math.Round(nalt * 10) / 10.0 : Medio(nalt), mino, Math.Max(mino, maxh));
        }
        else
        {
            // proporcional: manda la medida que más ha cambiado
            double ratio = ninguno / _w0, ratioAltura = nalt / _h0;
            // Whichever of width or height changed more by ratio sets the factor for both. For
            // example, 20→30 wide (1.5) beats 10→12 tall (1.2).
            f = Math.Abs(ratio - 1) > Math.Abs(ratioAltura - 1) ? ratio : ratioAltura;
            if (s.Tipo == "texto")
            {
                // sin bajar de 3 pt ni salirse del papel
                f = Math.Clamp(f, 3 / Math.Max(3, _pt0), Math.Max(0.05, maxh / _h0));
                ninguno = Math.Round(Math.Min(_w0 * f, maxw), 2);
                nalt = Math.Round(Math.Min(_h0 * f, maxh), 2);
            }
            else
            {
                // Other pieces keep both sides at 2 mm or more and within the paper, while keeping
                // their proportion.
                f = Math.Clamp(f, Math.Max(2 / _w0, 2 / _h0), Math.Max(0.05, Math.Min(maxw / _w0, maxh / _h0)));
                ninguno = Math.Round(_w0 * f, 2);
                nalt = Math.Round(_h0 * f, 2);
            }
            if (s.Tipo is "texto" or "barras") s.Pt = Math.Round(Math.Clamp(_pt0 * f, 3, 300), 1);
        }

        // calce del borde que se estira (sólo sin giro)
        _calceX.Clear(); _calceY.Clear();
        if (!gira)
        {
            double tol = 5.0 / _escala;
            var (lx, ly) = Lineas(pl, s);
            var cX = Mejor(lx, new[] { esquina ? _ancla.X - ninguno : _ancla.X + ninguno }, tol);
            var cY = Mejor(ly, new[] { nalt2(izquierda) }, tol);
            double nalt2(bool izq) => izq ? _ancla.Y - nalt : _ancla.Y + nalt;
            if (unidimensional)
            {
                if (s.Tipo != "barras" && cX is { } qw)
                {
                    double aw = Math.Abs(_ancla.X - qw.Linea);
                    if (aw >= 3 && aw <= maxw + 0.001) { ninguno = Math.Round(aw, 3); nalt = AltoTexto(s, D, ninguno); _calceX.Add(qw.Linea); }
                }
            }
            else if (porDistancia)
            {
                if (cX is { } qx)
                {
                    double aw = Math.Abs(_ancla.X - qx.Linea);
                    if (aw >= 0.2 && aw <= maxw + 0.001) { ninguno = Math.Round(aw, 3); _calceX.Add(qx.Linea); }
                }
                if (cY is { } qy)
                {
                    double aw = Math.Abs(_ancla.Y - qy.Linea);
                    if (aw >= 0.2 && aw <= maxh + 0.001) { nalt = Math.Round(aw, 3); _calceY.Add(qy.Linea); }
                }
            }
            else
            {
                // proporcional: sólo cuenta la medida que no quedó recortada, y
                // manda el calce más cercano
                if (Math.Abs(ninguno - _w0 * f) > 0.02) cX = null;
                if (Math.Abs(nalt - _h0 * f) > 0.02) cY = null;
                if (cX != null || cY != null)
                {
                    bool porX = cX != null && (cY == null || Math.Abs(cX.Value.D) <= Math.Abs(cY.Value.D));
                    // The snap factor comes from the anchor-to-line distance. For example, the
                    // anchor at 10 and the line at 40 with a 20 mm starting width gives 1.5.
                    double fs = porX ? Math.Abs(_ancla.X - cX!.Value.Linea) / _w0 : Math.Abs(_ancla.Y - cY!.Value.Linea) / _h0;
                    bool txt = s.Tipo == "texto";
                    double nw = _w0 * fs, nhh = _h0 * fs;
                    if (txt)
                    {
                        nw = Math.Min(nw, maxw);
                        nhh = Math.Min(nhh, maxh);
                    }
                    if (fs > 0.05 && nw <= maxw + 0.001 && nhh <= maxh + 0.001 && nw >= 2 && nhh >= (txt ? 1 : 2)
                        && (s.Tipo is not ("texto" or "barras") || _pt0 * fs is >= 3 and <= 300))
                    {
                        ninguno = Math.Round(nw, 3);
                        nalt = Math.Round(nhh, 3);
                        if (s.Tipo is "texto" or "barras") s.Pt = Math.Round(_pt0 * fs, 1);
                        if (porX) _calceX.Add(cX!.Value.Linea); else _calceY.Add(cY!.Value.Linea);
                    }
                }
            }
        }
        InvalidateVisual();

        // el lado opuesto al nudo se queda quieto
        var sig = Vector(new Point((esquina ? -1 : 1) * ninguno / 2, (izquierda ? -1 : 1) * nalt / 2), s.Angulo);
        s.W = ninguno;
        s.H = nalt;
        s.X = Math.Round(_ancla.X + sig.X - ninguno / 2, 2);
        s.Y = Math.Round(_ancla.Y + sig.Y - nalt / 2, 2);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // The mode is saved and then reset before anything else, so no later move event continues
        // the drag.
        var modo = _modo; _modo = Modo.Nada; _calceX.Clear(); _calceY.Clear();
        e.Pointer.Capture(null);

        if (modo == Modo.Marco && Plantilla is { } mp)
        {
            if (_seMovio)
            {
                // A piece is picked only when the frame, widened by 0.2 mm, fully contains it.
                var marco = MarcoMm().Inflate(0.2);
                var cogidas = mp.Piezas.Where(x => !x.Oculta && marco.Contains(Ocupa(x)));
                Elegir(_marcoSuma ? _marcoPrevias.Concat(cogidas) : cogidas);
            }
            else if (!_marcoSuma) Elegir(Array.Empty<Pieza>());
            _seMovio = false;
            PonerCursor(e.GetPosition(this));
            InvalidateVisual();
            return;
        }

        if (modo == Modo.MoverVarias)
        {
            if (!_seMovio)
            {
                // A click on the group without dragging leaves only the piece under the pointer
                // selected.
                var bp = PiezaEn(e.GetPosition(this));
                Elegir(bp != null ? new[] { bp } : Array.Empty<Pieza>());
            }
            _grupo0.Clear();
            PonerCursor(e.GetPosition(this));
            InvalidateVisual();
            return;
        }

        // Clicking again on a piece that was already selected, without moving it, switches between
        // stretch and rotate handles.
        if (modo == Modo.Mover && _yaElegida && !_seMovio && !ConDegradado) Girando = !Girando;
        if (modo == Modo.Estirar && Seleccion is { } s && Plantilla is { } p)
        {
            // The centre is recorded before the barcode or text is adjusted, so a rotated piece
            // can be put back around it.
            var centro = new Point(s.X + s.W / 2, s.Y + s.H / 2);
            if (s.Tipo == "barras")
            {
                AjustarBarras(s, D, Math.Abs(s.Angulo) > 0.05 ? 600 : p.Ancho, false);
                // An unrotated barcode is realigned to the anchor after its width changes, so the
                // side that was not dragged stays in place.
                if (Math.Abs(s.Angulo) <= 0.05) { s.X = Math.Round(_asa % 2 == 0 ? _ancla.X - s.W : _ancla.X, 3); Contener(s, p); }
            }
            else if (s.Tipo == "texto")
            {
                AjustarTexto(s, D, Math.Abs(s.Angulo) > 0.05 ? s.X + s.W : p.Ancho, false);
            }
            // girada, se recoloca conservando su centro
            if (Math.Abs(s.Angulo) > 0.05) { s.X = Math.Round(centro.X - s.W / 2, 2); s.Y = Math.Round(centro.Y - s.H / 2, 2); }
        }
        PonerCursor(e.GetPosition(this));
        InvalidateVisual();
    }
}
