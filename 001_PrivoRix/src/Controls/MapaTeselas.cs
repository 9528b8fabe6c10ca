/*
 * Renders an interactive tile map and turns pointer input into view changes and pin, group,
 * territory, drawing and geofence events. All projection goes through the fractional zoom _z and
 * the CentroLat/CentroLng properties: APantalla and AGeo convert between geographic points and
 * control pixels, and FijarVista is the single place that writes the view and publishes Vista.
 * Zooming and panning move through three sources stepped in Cuadro, driven by animation frames
 * that PedirCuadro requests: a timed animation (_anim), a follower that accumulates zoom steps
 * (_seg) and pan inertia. A fractional zoom is later settled to a stable level after a short
 * delay. Render draws the layers in a fixed order, and DibujarPines rebuilds _grupos, which Tocar
 * then uses so hit testing matches the last frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls
{
    /// <summary>Mapa de teselas con pines, territorios, ruta, mapa de calor, dibujo de polígonos y geocerca.</summary>
    public partial class MapaTeselas : Control
    {
        /// <summary>
        /// Delay after a fractional zoom before the settle animation may start, and the length of
        /// that settle animation (used in Cuadro).
        /// </summary>
        public const double EsperaAjusteMs = 220d;
        public const double DuracionAjusteMs = 180d;

        /// <summary>
        /// CentroLat, CentroLng and ZoomExacto describe the current view; FijarVista writes them
        /// with SetCurrentValue from _z, and Zoom holds _z rounded to an integer.
        /// </summary>
        public static readonly StyledProperty<double> CentroLatProperty;
        public static readonly StyledProperty<double> CentroLngProperty;
        public static readonly StyledProperty<int> ZoomProperty;
        public static readonly StyledProperty<double> ZoomExactoProperty;
        public static readonly StyledProperty<CapaMapa> CapaProperty;
        public static readonly StyledProperty<IEnumerable<PinMapa>?> PinesProperty;
        public static readonly StyledProperty<IEnumerable<TerritorioMapa>?> TerritoriosProperty;
        public static readonly StyledProperty<IReadOnlyList<GeoPunto>?> RutaProperty;
        public static readonly StyledProperty<bool> RutaRectaProperty;
        public static readonly StyledProperty<bool> MapaCalorProperty;
        public static readonly StyledProperty<bool> DibujandoProperty;
        public static readonly StyledProperty<PinMapa?> PinSeleccionadoProperty;
        public static readonly StyledProperty<PinMapa?> PinMoviendoProperty;
        public static readonly StyledProperty<EncuadreMapa?> EncuadreProperty;
        public static readonly StyledProperty<GeoCaja> VistaProperty;
        public static readonly StyledProperty<bool> AgruparProperty;
        public static readonly StyledProperty<bool> SinTeselasProperty;
        public static readonly StyledProperty<string?> TextoMoviendoProperty;
        public static readonly StyledProperty<bool> PinesArrastrablesProperty;
        public static readonly StyledProperty<double> MargenAvisoSuperiorProperty;

        /// <summary>
        /// Lower bound applied to every zoom path. RadioGrupo is the clustering radius in pixels at
        /// the integer zoom level, passed to AgrupadorPines.Agrupar.
        /// </summary>
        public const int ZoomMinimo = 2;
        public const double RadioGrupo = 50d;

        /// <summary>
        /// Client pins as drawn in the last frame, in screen coordinates, each with a hit radius of
        /// 21; cleared and refilled by DibujarPines and read by Tocar.
        /// </summary>
        private readonly List<(Point Centro, double Radio, List<PinMapa> Pines)> _grupos;
        /// <summary>
        /// Committed vertices of the polygon being drawn, in geographic coordinates; _cursorGeo,
        /// when set, is appended as a trailing rubber-band point only while drawing the draft.
        /// </summary>
        private readonly List<GeoPunto> _vertices;
        private GeoPunto? _cursorGeo;
        /// <summary>
        /// Position where the pointer went down, or null when there is no press; while it is set,
        /// no zoom settle is allowed to start.
        /// </summary>
        private Point? _presion;
        private Point _ultimo;
        private bool _arrastrando;
        private bool _moviendoPin;
        private PinMapa? _pinArrastrado;
        private INotifyCollectionChanged? _coleccionPines;
        private EncuadreMapa? _encuadrePendiente;
        /// <summary>
        /// Fractional zoom actually used for projection; ZoomExacto and Zoom are always derived
        /// from it.
        /// </summary>
        private double _z;
        /// <summary>
        /// True only while this control writes its own view properties, so those writes can be told
        /// apart from outside changes.
        /// </summary>
        private bool _interno;
        private static readonly Stopwatch Reloj;
        /// <summary>
        /// _anim runs a timed zoom toward Hasta; _seg chases an accumulated target (Objetivo) and
        /// is stepped with the stiffness in _omegaSeguidor.
        /// </summary>
        private readonly AnimacionZoom _anim;
        private readonly SeguidorZoom _seg;
        private double _omegaSeguidor;
        /// <summary>
        /// Offset of the zoom anchor from the control centre, and the geographic point that must
        /// stay under that offset while the zoom changes.
        /// </summary>
        private (double X, double Y) _anclaRel;
        private GeoPunto _geoAncla;
        private Inercia? _inercia;
        /// <summary>
        /// _ultimoCuadroMs is the time of the previous frame, used to compute elapsed time per
        /// frame; _cuadroPedido marks an outstanding frame request.
        /// </summary>
        private double _ultimoCuadroMs;
        private bool _cuadroPedido;
        /// <summary>
        /// Time after which a settle to a stable level may begin; NaN means no settle is pending.
        /// </summary>
        private double _ajusteEnMs;
        /// <summary>
        /// Signed size of the last zoom request, passed to NivelEstable so the settle can take the
        /// direction of travel into account.
        /// </summary>
        private double _direccionZoom;
        private readonly List<(double, double, double)> _muestras;
        private readonly ClasificadorRueda _rueda;
        /// <summary>
        /// Bumped when the pin collection changes or a dragged pin is dropped; part of the cluster
        /// cache key.
        /// </summary>
        private int _versionPines;
        private List<(double X, double Y, List<PinMapa> Pines)>? _cacheGrupos;
        private (int Version, int Nivel, PinMapa? Moviendo) _claveGrupos;
        /// <summary>
        /// _pedidoEnMs is when the last frame was requested; _generacionCuadro increments on each
        /// request so only the latest callback runs Cuadro.
        /// </summary>
        private double _pedidoEnMs;
        private int _generacionCuadro;
        private DispatcherTimer? _relojAjuste;
        /// <summary>
        /// Brush cache keyed by hex colour plus opacity, shared by all instances.
        /// </summary>
        private static readonly Dictionary<string, IBrush> Pinceles;
        /// <summary>
        /// Droplet pin size: the round head of radius RadioGota is centred AltoGota pixels above
        /// the anchor point.
        /// </summary>
        private const double RadioGota = 15d;
        private const double AltoGota = 21d;
        /// <summary>
        /// When set, a plain click with no drag does nothing except settle the zoom, unless a
        /// polygon is being drawn.
        /// </summary>
        private bool _detenidoAlTocar;

        public static readonly StyledProperty<double> GeocercaLatProperty;
        public static readonly StyledProperty<double> GeocercaLngProperty;
        public static readonly StyledProperty<double> GeocercaRadioProperty;
        public static readonly StyledProperty<bool> GeocercaEditableProperty;
        /// <summary>
        /// Range that radius edits in GeocercaMover are clamped to, in metres.
        /// </summary>
        public const double GeocercaRadioMin = 20d;
        public const double GeocercaRadioMax = 5000d;
        private AgarreGeocerca _agarre;

        /// <summary>
        /// Static, so turning animations off affects every map instance at once.
        /// </summary>
        public static bool AnimacionesActivas { get; set; }
        public static ModoRuedaMapa ModoRueda { get; set; }

        public double CentroLat { get => GetValue(CentroLatProperty); set => SetValue(CentroLatProperty, value); }
        public double CentroLng { get => GetValue(CentroLngProperty); set => SetValue(CentroLngProperty, value); }
        public int Zoom { get => GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }
        public double ZoomExacto { get => GetValue(ZoomExactoProperty); set => SetValue(ZoomExactoProperty, value); }
        public CapaMapa Capa { get => GetValue(CapaProperty); set => SetValue(CapaProperty, value); }
        public IEnumerable<PinMapa>? Pines { get => GetValue(PinesProperty); set => SetValue(PinesProperty, value); }
        public IEnumerable<TerritorioMapa>? Territorios { get => GetValue(TerritoriosProperty); set => SetValue(TerritoriosProperty, value); }
        public IReadOnlyList<GeoPunto>? Ruta { get => GetValue(RutaProperty); set => SetValue(RutaProperty, value); }
        public bool RutaRecta { get => GetValue(RutaRectaProperty); set => SetValue(RutaRectaProperty, value); }
        public bool MapaCalor { get => GetValue(MapaCalorProperty); set => SetValue(MapaCalorProperty, value); }
        public bool Dibujando { get => GetValue(DibujandoProperty); set => SetValue(DibujandoProperty, value); }
        public PinMapa? PinSeleccionado { get => GetValue(PinSeleccionadoProperty); set => SetValue(PinSeleccionadoProperty, value); }
        public PinMapa? PinMoviendo { get => GetValue(PinMoviendoProperty); set => SetValue(PinMoviendoProperty, value); }
        public EncuadreMapa? Encuadre { get => GetValue(EncuadreProperty); set => SetValue(EncuadreProperty, value); }
        public GeoCaja Vista { get => GetValue(VistaProperty); set => SetValue(VistaProperty, value); }
        public bool Agrupar { get => GetValue(AgruparProperty); set => SetValue(AgruparProperty, value); }
        public bool SinTeselas { get => GetValue(SinTeselasProperty); set => SetValue(SinTeselasProperty, value); }
        public string? TextoMoviendo { get => GetValue(TextoMoviendoProperty); set => SetValue(TextoMoviendoProperty, value); }
        public bool PinesArrastrables { get => GetValue(PinesArrastrablesProperty); set => SetValue(PinesArrastrablesProperty, value); }
        public double MargenAvisoSuperior { get => GetValue(MargenAvisoSuperiorProperty); set => SetValue(MargenAvisoSuperiorProperty, value); }

        public event Action<PinMapa>? PinPulsado;
        public event Action<TerritorioMapa>? TerritorioPulsado;
        public event Action<List<GeoPunto>>? DibujoTerminado;
        public event Action<PinMapa, GeoPunto>? PinMovido;
        public event Action? VistaCambiada;
        public event Action? FondoPulsado;
        public event Action<GeoPunto, PinMapa?>? ClicEnMapa;

        /// <summary>
        /// Monotonic milliseconds from the shared stopwatch; all animation, frame and settle
        /// timestamps use this clock.
        /// </summary>
        private static double AhoraMs => Reloj.Elapsed.TotalMilliseconds;

        private void Repintar() => InvalidateVisual();

        /// <summary>
        /// Changing the version invalidates the cached clusters in GruposDelNivel on the next
        /// render.
        /// </summary>
        private void AlCambiarPines(object? sender, NotifyCollectionChangedEventArgs e)
        {
            _versionPines++;
            InvalidateVisual();
        }

        /// <summary>
        /// Map centre in world pixels at the current fractional zoom; both projections are offsets
        /// from this.
        /// </summary>
        private (double X, double Y) CentroPixel => GeoMat.APixel(CentroLat, CentroLng, _z);

        private GeoPunto Centro => new GeoPunto(CentroLat, CentroLng);

        public Point APantalla(GeoPunto p) => APantalla(p, Bounds.Size);

        /// <summary>
        /// Projects into world pixels at _z, then shifts so the centre lands in the middle of the
        /// given size. Example: a point 10 world pixels east of the centre in an 800-wide control
        /// gives X = 10 + 400 = 410.
        /// </summary>
        private Point APantalla(GeoPunto p, Size tam)
        {
            var (cx, cy) = CentroPixel;
            var (px, py) = GeoMat.APixel(p.Lat, p.Lng, _z);
            return new Point(px - cx + tam.Width / 2, py - cy + tam.Height / 2);
        }

        /// <summary>
        /// Inverse of APantalla: the offset from the control middle is added to the centre's world
        /// pixel and converted back at _z.
        /// </summary>
        public GeoPunto AGeo(Point p)
        {
            var (cx, cy) = CentroPixel;
            return GeoMat.APunto(p.X - Bounds.Width / 2 + cx, p.Y - Bounds.Height / 2 + cy, _z);
        }

        /// <summary>Publica la caja visible en <see cref="Vista"/> y avisa del cambio.</summary>
        private void PublicarVista(Size? tam = null)
        {
            // A control that has not been laid out has no visible box, so nothing is published.
            var t = tam ?? Bounds.Size;
            if (t.Width <= 0 || t.Height <= 0)
                return;
            var (cx, cy) = CentroPixel;
            var noroeste = GeoMat.APunto(cx - t.Width / 2, cy - t.Height / 2, _z);
            var sureste = GeoMat.APunto(cx + t.Width / 2, cy + t.Height / 2, _z);
            // Corner order is south, west, north, east, the same order EncuadrarGeocerca uses;
            // north-west gives north and west, south-east gives south and east.
            var caja = new GeoCaja(sureste.Lat, noroeste.Lng, noroeste.Lat, sureste.Lng);
            if (caja != Vista)
                SetCurrentValue(VistaProperty, caja);
            // Subscribers are notified on every call, even when the box did not change.
            VistaCambiada?.Invoke();
        }

        private int ZoomMaximo => CacheTeselas.ZoomMaximo(Capa);

        /// <summary>
        /// Stops all motion first so a running animation or inertia cannot move the view away from
        /// the fitted box, then jumps without animation.
        /// </summary>
        public void Encuadrar(EncuadreMapa enc, Size? tam = null)
        {
            DetenerMovimiento(false);
            var (centro, zoom) = CalcularEncuadre(enc, tam ?? Bounds.Size);
            FijarVista(centro, zoom);
        }

        /// <summary>
        /// The zoom is capped by the request's own maximum and by the layer's tile maximum. A box
        /// with a near-zero diagonal, such as a single point, gets its centre at that cap;
        /// otherwise the padded box picks an integer zoom and the centre is the midpoint of its
        /// corners in pixel space, which under Mercator differs from the midpoint of the latitudes.
        /// </summary>
        private (GeoPunto Centro, int Zoom) CalcularEncuadre(EncuadreMapa enc, Size t)
        {
            int tope = Math.Min(enc.ZoomMaximo, ZoomMaximo);
            if (enc.Caja.Diagonal < 1e-07)
                return (enc.Caja.Centro, tope);
            var caja = enc.Caja.Ampliar(enc.Relleno);
            int zoom = GeoMat.ZoomParaEncuadrar(caja, t.Width, t.Height, ZoomMinimo, tope);
            var (x1, y1) = GeoMat.APixel(caja.Norte, caja.Oeste, zoom);
            var (x2, y2) = GeoMat.APixel(caja.Sur, caja.Este, zoom);
            return (GeoMat.APunto((x1 + x2) / 2, (y1 + y2) / 2, zoom), zoom);
        }

        /// <summary>
        /// All view writes go through here: _z is clamped, Zoom is _z rounded half up (12.5 becomes
        /// 13, 12.49 becomes 12), latitude is clamped to the Web Mercator range and longitude is
        /// wrapped, and only then is Vista published and a repaint requested.
        /// </summary>
        private void FijarVista(GeoPunto centro, double zoom)
        {
            _interno = true;
            try
            {
                _z = Math.Clamp(zoom, ZoomMinimo, ZoomMaximo);
                SetCurrentValue(ZoomExactoProperty, _z);
                SetCurrentValue(ZoomProperty, (int)Math.Floor(_z + 0.5));
                SetCurrentValue(CentroLatProperty, Math.Clamp(centro.Lat, -85.05112878, 85.05112878));
                SetCurrentValue(CentroLngProperty, Envolver(centro.Lng));
            }
            finally
            {
                _interno = false;
            }
            PublicarVista();
            InvalidateVisual();
        }

        /// <summary>
        /// Brings a longitude into -180..180, for example 190 becomes -170; exactly 180 and -180
        /// are left unchanged.
        /// </summary>
        private static double Envolver(double lng)
        {
            while (lng > 180)
                lng -= 360;
            while (lng < -180)
                lng += 360;
            return lng;
        }

        private (double X, double Y) Relativo(Point p) => (p.X - Bounds.Width / 2, p.Y - Bounds.Height / 2);

        /// <summary>
        /// Keeps the geographic point under the anchor at the same screen position across the zoom
        /// change; with no anchor the offset is zero, so the centre itself stays put.
        /// </summary>
        public void FijarZoomExacto(double zoom, Point? ancla = null)
        {
            double destino = Math.Clamp(zoom, ZoomMinimo, ZoomMaximo);
            var (rx, ry) = ancla is { } a ? Relativo(a) : (0d, 0d);
            var bajoAncla = ZoomMapa.GeoBajo(Centro, _z, rx, ry);
            FijarVista(ZoomMapa.CentroParaAncla(bajoAncla, destino, rx, ry), destino);
        }

        public void CambiarZoom(int delta, Point? ancla = null) => ZoomAnimado(delta, ancla);

        /// <summary>
        /// Animation needs the global switch, no reduced-motion setting, a window to request frames
        /// from and a laid-out control.
        /// </summary>
        private bool Animar =>
            AnimacionesActivas && !MovimientoReducido.Activo && TopLevel.GetTopLevel(this) is not null && Bounds.Width > 0;

        /// <summary>
        /// Discrete zoom steps. Any inertia and pending settle are cancelled. Without animation the
        /// step counts from the running animation's target if there is one, so quick repeated steps
        /// accumulate, and it lands directly on a stable level. With animation the step is added to
        /// the follower's target and chased with stiffness 11.
        /// </summary>
        private void ZoomAnimado(double niveles, Point? ancla, double duracionMs = 220d)
        {
            if (Math.Abs(niveles) < 1e-09)
                return;
            _inercia = null;
            _ajusteEnMs = double.NaN;
            _direccionZoom = niveles;
            if (!Animar)
            {
                double desde = _anim.Activa ? _anim.Hasta : _z;
                _anim.Detener();
                double destino = ZoomMapa.NivelEstable(desde + niveles, niveles, ZoomMinimo, ZoomMaximo);
                FijarZoomExacto(destino, ancla);
                return;
            }
            FijarAncla(ancla);
            _anim.Detener();
            _seg.Sumar(niveles, _z, ZoomMinimo, ZoomMaximo);
            _omegaSeguidor = 11d;
            // If the follower did not become active, for example because the target is already at
            // a zoom limit, no frame is needed.
            if (!_seg.Activo)
                return;
            PedirCuadro();
        }

        private void FijarAncla(Point? ancla)
        {
            _anclaRel = ancla is { } a ? Relativo(a) : (0d, 0d);
            _geoAncla = ZoomMapa.GeoBajo(Centro, _z, _anclaRel.X, _anclaRel.Y);
        }

        private void AplicarZoomAnclado(double z)
        {
            z = Math.Clamp(z, ZoomMinimo, ZoomMaximo);
            FijarVista(ZoomMapa.CentroParaAncla(_geoAncla, z, _anclaRel.X, _anclaRel.Y), z);
        }

        /// <summary>
        /// Continuous zoom, as from a pinch. It uses the same follower as ZoomAnimado but with a
        /// stiffer 17, and it does not clear a pending settle. On the non-animated path the anchor
        /// is still recorded so a later ProgramarAjuste settles around the same screen point.
        /// </summary>
        private void ZoomContinuo(double niveles, Point ancla)
        {
            if (Math.Abs(niveles) < 1e-09)
                return;
            _inercia = null;
            _direccionZoom = niveles;
            if (!Animar)
            {
                FijarZoomExacto(_z + niveles, ancla);
                _anclaRel = Relativo(ancla);
                return;
            }
            FijarAncla(ancla);
            _anim.Detener();
            _seg.Sumar(niveles, _z, ZoomMinimo, ZoomMaximo);
            _omegaSeguidor = 17d;
            if (_seg.Activo)
                PedirCuadro();
        }

        /// <summary>Tras un zoom fraccionario, lleva el mapa a un nivel estable (al momento si no hay animaciones).</summary>
        private void ProgramarAjuste()
        {
            // Already on an integer level: nothing to settle and any pending settle is cleared.
            if (ZoomMapa.EsEntero(_z))
            {
                _ajusteEnMs = double.NaN;
                return;
            }
            // Without animation, the settle happens at once, with the stored relative anchor
            // turned back into control coordinates so the same point stays fixed.
            if (!Animar)
            {
                _ajusteEnMs = double.NaN;
                FijarZoomExacto(ZoomMapa.NivelEstable(_z, _direccionZoom, ZoomMinimo, ZoomMaximo),
                    new Point(_anclaRel.X + Bounds.Width / 2, _anclaRel.Y + Bounds.Height / 2));
                return;
            }
            // With animation, only a deadline is set; the timer in EsperarAjuste and Cuadro start
            // the settle once it passes.
            _ajusteEnMs = AhoraMs + EsperaAjusteMs;
            EsperarAjuste();
        }

        /// <summary>
        /// Animated flight to a centre and zoom. AnclaFija supplies the screen offset whose
        /// geographic point can stay fixed during the zoom; when there is none, or animation is
        /// off, the view simply jumps. Otherwise a 450 ms timed zoom runs around that anchor.
        /// </summary>
        private void VolarA(GeoPunto centro, double zoom)
        {
            zoom = Math.Clamp(zoom, ZoomMinimo, ZoomMaximo);
            var anclaFija = ZoomMapa.AnclaFija(Centro, _z, centro, zoom);
            DetenerMovimiento(false);
            if (!Animar || anclaFija is not { } rel)
            {
                FijarVista(centro, zoom);
                return;
            }
            _anclaRel = rel;
            _geoAncla = ZoomMapa.GeoBajo(Centro, _z, rel.Item1, rel.Item2);
            _direccionZoom = zoom - _z;
            _anim.Iniciar(_z, zoom, AhoraMs, 450d);
            PedirCuadro();
        }

        /// <summary>
        /// Reacts to an outside change of Zoom from anterior to nuevo.
        /// </summary>
        private void PedidoDeZoomExterno(int anterior, int nuevo)
        {
            // Without layout or a window nothing can animate, so _z is set directly. Zoom is
            // rewritten only when clamping changed the value; for example a request for 1 with a
            // minimum of 2 sets Zoom back to 2.
            if (Bounds.Width <= 0 || TopLevel.GetTopLevel(this) is null)
            {
                _anim.Detener();
                _interno = true;
                try
                {
                    _z = Math.Clamp(nuevo, ZoomMinimo, ZoomMaximo);
                    SetCurrentValue(ZoomExactoProperty, _z);
                    if (_z != nuevo)
                        SetCurrentValue(ZoomProperty, (int)_z);
                }
                finally
                {
                    _interno = false;
                }
                return;
            }
            // Otherwise the difference is animated. When no timed animation is running, the view
            // is republished right away at the current centre and _z.
            ZoomAnimado(nuevo - anterior, null);
            if (!_anim.Activa)
                FijarVista(Centro, _z);
        }

        /// <summary>
        /// Cancels every motion source and any pending settle; with posar true, a settle is
        /// scheduled again from the current _z.
        /// </summary>
        private void DetenerMovimiento(bool posar)
        {
            _anim.Detener();
            _seg.Detener();
            _inercia = null;
            _ajusteEnMs = double.NaN;
            if (posar)
                ProgramarAjuste();
        }

        /// <summary>
        /// Requests one animation frame. A request younger than 250 ms is not repeated; an older
        /// one is treated as lost and replaced, and the generation check makes any late callback of
        /// the old request do nothing.
        /// </summary>
        private void PedirCuadro()
        {
            if (_cuadroPedido && AhoraMs - _pedidoEnMs < 250)
                return;
            var nivelSuperior = TopLevel.GetTopLevel(this);
            if (nivelSuperior is null)
            {
                // Sin ventana no hay cuadros: se salta directamente al destino.
                if (_anim.Activa)
                {
                    double hasta = _anim.Hasta;
                    _anim.Detener();
                    AplicarZoomAnclado(hasta);
                }
                if (_seg.Activo)
                {
                    double objetivo = _seg.Objetivo;
                    _seg.Detener();
                    AplicarZoomAnclado(objetivo);
                }
                _inercia = null;
                return;
            }
            // Restarting a frame chain resets the frame clock, so the first frame's elapsed time
            // is measured from this request and not from a long-finished earlier chain.
            if (!_cuadroPedido)
                _ultimoCuadroMs = AhoraMs;
            _cuadroPedido = true;
            _pedidoEnMs = AhoraMs;
            _generacionCuadro++;
            int generacion = _generacionCuadro;
            nivelSuperior.RequestAnimationFrame(t =>
            {
                if (generacion == _generacionCuadro)
                    Cuadro(t);
            });
            InvalidateVisual();
        }

        private void EsperarAjuste()
        {
            // A 40 ms render-priority timer polls the settle deadline. It stops when the settle is
            // cancelled, keeps waiting while the deadline has not passed, the pointer is down or a
            // timed animation runs, and otherwise requests a frame so Cuadro can start the settle.
            _relojAjuste ??= new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Render, (_, _) =>
            {
                if (double.IsNaN(_ajusteEnMs))
                {
                    _relojAjuste!.Stop();
                    return;
                }
                if (AhoraMs < _ajusteEnMs || _presion.HasValue || _anim.Activa)
                    return;
                _relojAjuste!.Stop();
                PedirCuadro();
            });
            if (!_relojAjuste.IsEnabled)
                _relojAjuste.Start();
        }

        /// <summary>
        /// One animation step, in order: timed animation, follower, inertia, then settle. The
        /// elapsed time since the previous frame drives the follower and inertia. If anything is
        /// still moving another frame is requested; otherwise only a repaint.
        /// </summary>
        private void Cuadro(TimeSpan _)
        {
            _cuadroPedido = false;
            double ahora = AhoraMs;
            double transcurrido = ahora - _ultimoCuadroMs;
            _ultimoCuadroMs = ahora;
            bool seguir = false;

            if (_anim.Activa)
            {
                if (_anim.Terminada(ahora))
                {
                    double hasta = _anim.Hasta;
                    _anim.Detener();
                    AplicarZoomAnclado(hasta);
                    // A timed animation that ended on a fractional zoom, such as a flight, is
                    // followed by a settle.
                    if (!ZoomMapa.EsEntero(hasta))
                        ProgramarAjuste();
                }
                else
                {
                    AplicarZoomAnclado(_anim.Valor(ahora));
                    seguir = true;
                }
            }

            if (_seg.Activo)
            {
                AplicarZoomAnclado(_seg.Paso(transcurrido, _omegaSeguidor));
                seguir |= _seg.Activo;
            }

            var inercia = _inercia;
            if (inercia is not null)
            {
                var (dx, dy) = inercia.Paso(transcurrido);
                FijarVista(ZoomMapa.Desplazar(Centro, _z, dx, dy), _z);
                if (inercia.Detenida)
                    _inercia = null;
                else
                    seguir = true;
            }

            // A settle starts only when its deadline has passed, the pointer is up and nothing
            // else is moving. It becomes a 180 ms timed animation to the stable level, with the
            // anchor's geographic point taken again at the current _z.
            if (!double.IsNaN(_ajusteEnMs) && !_presion.HasValue && ahora >= _ajusteEnMs && !_anim.Activa && !_seg.Activo && _inercia is null)
            {
                _ajusteEnMs = double.NaN;
                double estable = ZoomMapa.NivelEstable(_z, _direccionZoom, ZoomMinimo, ZoomMaximo);
                if (Math.Abs(estable - _z) > 1e-06)
                {
                    _geoAncla = ZoomMapa.GeoBajo(Centro, _z, _anclaRel.X, _anclaRel.Y);
                    _anim.Iniciar(_z, estable, ahora, DuracionAjusteMs);
                    seguir = true;
                }
            }
            else if (!double.IsNaN(_ajusteEnMs) && !seguir)
            {
                EsperarAjuste();
            }

            if (seguir)
            {
                PedirCuadro();
                return;
            }
            InvalidateVisual();
        }

        /// <summary>
        /// True while any of the three motion sources is active; a pending settle alone does not
        /// count.
        /// </summary>
        public bool Animando => _anim.Activa || _seg.Activo || _inercia is not null;

        private bool Oscuro => ActualThemeVariant == ThemeVariant.Dark;

        /// <summary>
        /// Invalid colour strings fall back to a fixed blue. Brushes are made immutable so the same
        /// instance can be reused across renders and instances.
        /// </summary>
        private static IBrush Pincel(string hex, double opacidad = 1d)
        {
            string clave = hex + "|" + opacidad.ToString(CultureInfo.InvariantCulture);
            if (Pinceles.TryGetValue(clave, out var pincel))
                return pincel;
            if (!Color.TryParse(hex, out var color))
                color = Color.Parse("#1e90ff");
            pincel = new SolidColorBrush(color, opacidad).ToImmutable();
            Pinceles[clave] = pincel;
            return pincel;
        }

        private static FormattedText Texto(string t, double tam, IBrush color, bool negrita = false) =>
            new FormattedText(t, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, negrita ? FontWeight.Bold : FontWeight.Normal, FontStretch.Normal),
                tam, color);

        /// <summary>Color de texto legible sobre el fondo dado.</summary>
        public static string ContrasteDe(string hex)
        {
            if (!Color.TryParse(hex, out var c))
                return "#111111";
            return (c.R * 299 + c.G * 587 + c.B * 114) / 1000d >= 150 ? "#111111" : "#ffffff";
        }

        /// <summary>
        /// Layer order is background, grid, tiles, territories, heat map, route, geofence, pins,
        /// drawing draft, scale bar, attribution and offline notice; each later layer paints over
        /// the earlier ones.
        /// </summary>
        public override void Render(DrawingContext ctx)
        {
            double ancho = Bounds.Width;
            double alto = Bounds.Height;
            if (ancho <= 0 || alto <= 0)
                return;
            var tam = Bounds.Size;
            ctx.FillRectangle(Pincel(Oscuro ? "#26262b" : "#e9e9ee"), new Rect(tam));

            var (cx, cy) = CentroPixel;
            double izquierda = cx - ancho / 2;
            double arriba = cy - alto / 2;
            var rejilla = new Pen(Pincel(Oscuro ? "#32323a" : "#dcdce3"), 1);
            // Grid spacing is one tile of the tile level chosen for _z, scaled to the fractional
            // zoom, so the lines follow tile edges.
            double paso = 256 * ZoomMapa.EscalaTeselas(_z, ZoomMapa.NivelTeselas(_z, 30));
            // Each loop starts at the grid line at or before the viewport's left or top edge, in
            // world pixels, and draws it shifted into control coordinates.
            for (double x = Math.Floor(izquierda / paso) * paso; x < izquierda + ancho; x += paso)
                ctx.DrawLine(rejilla, new Point(x - izquierda, 0), new Point(x - izquierda, alto));
            for (double y = Math.Floor(arriba / paso) * paso; y < arriba + alto; y += paso)
                ctx.DrawLine(rejilla, new Point(0, y - arriba), new Point(ancho, y - arriba));

            if (!SinTeselas)
                DibujarTeselas(ctx, ancho, alto);
            DibujarTerritorios(ctx, tam);
            if (MapaCalor)
                DibujarCalor(ctx, tam);
            DibujarRuta(ctx, tam);
            DibujarGeocerca(ctx, tam);
            DibujarPines(ctx, tam);
            DibujarBorrador(ctx, tam);
            DibujarEscala(ctx, tam);
            DibujarAtribucion(ctx, tam);
            if (SinTeselas || CacheTeselas.SinConexion)
                Pildora(ctx, "Sin conexión: el fondo del mapa no está disponible; los pines sí.", new Point(ancho / 2, alto - 22),
                    11, Oscuro ? "#e6e6ea" : "#3a3a40", Oscuro ? "#cc2c2c32" : "#e6ffffff");
        }

        /// <summary>
        /// Polygons with fewer than three points are skipped in both passes. Fill is the territory
        /// colour at 15% opacity; a highlighted territory gets a 4 px outline instead of 2.
        /// </summary>
        private void DibujarTerritorios(DrawingContext ctx, Size tam)
        {
            if (Territorios is null)
                return;
            foreach (var territorio in Territorios)
            {
                if (territorio.Puntos.Count < 3)
                    continue;
                var geometria = new StreamGeometry();
                using (var g = geometria.Open())
                {
                    g.BeginFigure(APantalla(territorio.Puntos[0], tam), true);
                    foreach (var punto in territorio.Puntos.Skip(1))
                        g.LineTo(APantalla(punto, tam));
                    g.EndFigure(true);
                }
                ctx.DrawGeometry(Pincel(territorio.Color, 0.15), new Pen(Pincel(territorio.Color), territorio.Resaltado ? 4 : 2), geometria);
            }
            // Las etiquetas van encima de todos los polígonos.
            foreach (var territorio in Territorios)
            {
                if (territorio.Puntos.Count < 3)
                    continue;
                // The label sits at the plain average of the vertices, not at the area centroid,
                // so for uneven shapes it can fall off-centre.
                var centro = new GeoPunto(territorio.Puntos.Average(p => p.Lat), territorio.Puntos.Average(p => p.Lng));
                Pildora(ctx, territorio.Etiqueta, APantalla(centro, tam), 11, ContrasteDe(territorio.Color), territorio.Color, true);
            }
        }

        /// <summary>
        /// Only client pins contribute. Each pin within 30 px of the viewport gets four stacked
        /// translucent circles, so overlapping pins build up denser colour.
        /// </summary>
        private void DibujarCalor(DrawingContext ctx, Size tam)
        {
            if (Pines is null)
                return;
            foreach (var pin in Pines.Where(p => p.Tipo == TipoPin.Cliente))
            {
                var c = APantalla(pin.Punto, tam);
                if (c.X < -30 || c.Y < -30 || c.X > tam.Width + 30 || c.Y > tam.Height + 30)
                    continue;
                ctx.DrawEllipse(Pincel("#4fc3f7", 0.16), null, c, 25, 25);
                ctx.DrawEllipse(Pincel("#1e88e5", 0.16), null, c, 17, 17);
                ctx.DrawEllipse(Pincel("#ef5350", 0.16), null, c, 10, 10);
                ctx.DrawEllipse(Pincel("#d81b60", 0.18), null, c, 5, 5);
            }
        }

        private void DibujarRuta(DrawingContext ctx, Size tam)
        {
            // A route needs at least two points; a straight-line route is drawn thinner and
            // dashed, a routed one solid with round caps and joins.
            if (Ruta is null || Ruta.Count < 2)
                return;
            var geometria = new StreamGeometry();
            using (var g = geometria.Open())
            {
                g.BeginFigure(APantalla(Ruta[0], tam), false);
                foreach (var punto in Ruta.Skip(1))
                    g.LineTo(APantalla(punto, tam));
                g.EndFigure(false);
            }
            var lapiz = RutaRecta
                ? new Pen(Pincel("#0a84ff", 0.8), 4, new DashStyle(new[] { 1.5, 2d }, 0))
                : new Pen(Pincel("#0a84ff", 0.85), 5, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            ctx.DrawGeometry(null, lapiz, geometria);
        }

        /// <summary>Agrupa los clientes a un nivel de zoom entero; se reutiliza mientras no cambien los pines.</summary>
        private List<(double X, double Y, List<PinMapa> Pines)> GruposDelNivel(List<PinMapa> todos, int nivel)
        {
            var clave = (_versionPines, nivel, PinMoviendo);
            if (_cacheGrupos is not null
                && clave.Item1 == _claveGrupos.Version && clave.Item2 == _claveGrupos.Nivel
                && ReferenceEquals(clave.Item3, _claveGrupos.Moviendo)
                && (!_arrastrando || !_moviendoPin))
                return _cacheGrupos;

            var clientes = todos.Where(p => p.Tipo == TipoPin.Cliente && !ReferenceEquals(p, PinMoviendo)).ToList();
            var pixeles = clientes.Select(p => GeoMat.APixel(p.Lat, p.Lng, nivel)).ToList();
            _cacheGrupos = AgrupadorPines.Agrupar(pixeles, RadioGrupo)
                .Select(g => (g.X, g.Y, g.Miembros.Select(i => clientes[i]).ToList()))
                .ToList();
            _claveGrupos = clave;
            return _cacheGrupos;
        }

        private void DibujarPines(DrawingContext ctx, Size tam)
        {
            _grupos.Clear();
            if (Pines is null)
                return;
            // Avoids a copy when the source is already a List.
            var todos = Pines as List<PinMapa> ?? Pines.ToList();
            // Clusters are computed at the nearest integer level, matching the rounding of Zoom.
            int nivel = (int)Math.Floor(_z + 0.5);

            // Clustering applies only below level 18; at 18 and above every client is drawn on its
            // own.
            if (Agrupar && nivel < 18)
            {
                double escala = ZoomMapa.EscalaTeselas(_z, nivel);
                var (cx, cy) = GeoMat.APixel(CentroLat, CentroLng, nivel);
                foreach (var (x, y, miembros) in GruposDelNivel(todos, nivel))
                {
                    // A single-member group is drawn at its exact projection. A real cluster's
                    // centre, in integer-level pixels, is offset from the centre at that level and
                    // scaled by EscalaTeselas to the fractional zoom.
                    var punto = miembros.Count == 1
                        ? APantalla(miembros[0].Punto, tam)
                        : new Point((x - cx) * escala + tam.Width / 2, (y - cy) * escala + tam.Height / 2);
                    // Anything more than 60 px outside the control is neither drawn nor
                    // hit-testable.
                    if (punto.X < -60 || punto.Y < -60 || punto.X > tam.Width + 60 || punto.Y > tam.Height + 60)
                        continue;
                    _grupos.Add((punto, 21, miembros));
                }
            }
            else
            {
                foreach (var pin in todos)
                {
                    if (pin.Tipo != TipoPin.Cliente || ReferenceEquals(pin, PinMoviendo))
                        continue;
                    var punto = APantalla(pin.Punto, tam);
                    if (punto.X < -60 || punto.Y < -60 || punto.X > tam.Width + 60 || punto.Y > tam.Height + 60)
                        continue;
                    _grupos.Add((punto, 21, new List<PinMapa> { pin }));
                }
            }

            foreach (var (centro, _, miembros) in _grupos)
            {
                if (miembros.Count == 1)
                    Gota(ctx, centro, miembros[0].Color, ReferenceEquals(miembros[0], PinSeleccionado));
                else
                    Grupo(ctx, centro, miembros.Count);
            }

            // Leads, addresses and stops are never clustered and are drawn over client pins, in
            // that order, so later kinds win visually.
            foreach (var lead in todos.Where(p => p.Tipo == TipoPin.Lead))
                Gota(ctx, APantalla(lead.Punto, tam), lead.Color, ReferenceEquals(lead, PinSeleccionado));

            foreach (var direccion in todos.Where(p => p.Tipo == TipoPin.Direccion))
                Gota(ctx, APantalla(direccion.Punto, tam), direccion.Color, ReferenceEquals(direccion, PinSeleccionado));

            foreach (var parada in todos.Where(p => p.Tipo == TipoPin.Parada))
            {
                var punto = APantalla(parada.Punto, tam);
                ctx.DrawEllipse(Pincel("#000000", 0.25), null, new Point(punto.X, punto.Y + 2), 14, 14);
                ctx.DrawEllipse(Pincel("#0a84ff"), new Pen(Brushes.White, 2), punto, 13, 13);
                var texto = Texto(parada.Texto, 11, Brushes.White, true);
                ctx.DrawText(texto, new Point(punto.X - texto.Width / 2, punto.Y - texto.Height / 2));
            }

            // The pin being moved is drawn last, always enlarged, with an optional caption pill 52
            // px above its anchor.
            var moviendo = PinMoviendo;
            if (moviendo is not null)
            {
                var punto = APantalla(moviendo.Punto, tam);
                Gota(ctx, punto, moviendo.Color, true);
                if (!string.IsNullOrEmpty(TextoMoviendo))
                    Pildora(ctx, TextoMoviendo, new Point(punto.X, punto.Y - 52), 11, "#111111", "#ffcc80", true);
            }
        }

        private static double Distancia(Point a, Point b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

        /// <summary>
        /// Builds a teardrop: a circle of radius r centred h above the anchor, joined to the anchor
        /// by its two tangent lines, whose contact points satisfy sin = r/h. With escala 1, r = 15
        /// and h = 21 give sin ≈ 0.714 and cos ≈ 0.700, so the contact points are 10.5 px either
        /// side at about 10.3 px above the anchor; the large clockwise arc closes over the top.
        /// </summary>
        private static StreamGeometry FormaGota(Point ancla, double escala)
        {
            double radio = RadioGota * escala;
            double alto = AltoGota * escala;
            double seno = radio / alto;
            double coseno = Math.Sqrt(1 - seno * seno);
            var centro = new Point(ancla.X, ancla.Y - alto);
            var izquierda = new Point(centro.X - radio * coseno, centro.Y + radio * seno);
            var derecha = new Point(centro.X + radio * coseno, centro.Y + radio * seno);
            var geometria = new StreamGeometry();
            using (var g = geometria.Open())
            {
                g.BeginFigure(ancla, true);
                g.LineTo(izquierda);
                g.ArcTo(derecha, new Size(radio, radio), 0, true, SweepDirection.Clockwise);
                g.EndFigure(true);
            }
            return geometria;
        }

        /// <summary>
        /// A selected pin is 15% larger and gets a thin dark outline at a further 10%; the white
        /// dot marks the head centre.
        /// </summary>
        private static void Gota(DrawingContext ctx, Point ancla, string color, bool elegido)
        {
            double escala = elegido ? 1.15 : 1;
            ctx.DrawEllipse(Pincel("#000000", 0.3), null, new Point(ancla.X, ancla.Y + 1), 7, 2.5);
            ctx.DrawGeometry(Pincel(color), new Pen(Brushes.White, 2), FormaGota(ancla, escala));
            if (elegido)
                ctx.DrawGeometry(null, new Pen(Pincel("#000000", 0.55), 1), FormaGota(ancla, escala * 1.1));
            ctx.DrawEllipse(Brushes.White, null, new Point(ancla.X, ancla.Y - AltoGota * escala), 5 * escala, 5 * escala);
        }

        /// <summary>
        /// The 21 px radius matches the hit radius stored for clusters in _grupos.
        /// </summary>
        private static void Grupo(DrawingContext ctx, Point c, int cantidad)
        {
            ctx.DrawEllipse(Pincel("#000000", 0.22), null, new Point(c.X, c.Y + 3), 22, 22);
            ctx.DrawEllipse(Pincel("#0a84ff", 0.85), new Pen(Brushes.White, 2), c, 21, 21);
            var texto = Texto(cantidad.ToString(CultureInfo.InvariantCulture), 13, Brushes.White, true);
            ctx.DrawText(texto, new Point(c.X - texto.Width / 2, c.Y - texto.Height / 2));
        }

        private void DibujarBorrador(DrawingContext ctx, Size tam)
        {
            // The usage hint is shown whenever drawing mode is on, even before the first vertex.
            if (!Dibujando)
                return;
            Pildora(ctx, "Haz clic en el mapa para agregar vértices · doble clic para cerrar · ESC para cancelar",
                new Point(tam.Width / 2, MargenAvisoSuperior), 12,
                Oscuro ? "#f4f4f6" : "#111111", Oscuro ? "#e62c2c32" : "#f2ffffff", true);
            if (_vertices.Count == 0)
                return;

            var lapiz = new Pen(Pincel("#0a84ff"), 2, new DashStyle(new[] { 3d, 2d }, 0));
            var puntos = _vertices.Select(v => APantalla(v, tam)).ToList();
            // The cursor point extends the outline to the pointer but gets no vertex square.
            if (_cursorGeo is { } cursor)
                puntos.Add(APantalla(cursor, tam));

            if (puntos.Count >= 2)
            {
                var geometria = new StreamGeometry();
                using (var g = geometria.Open())
                {
                    g.BeginFigure(puntos[0], true);
                    foreach (var punto in puntos.Skip(1))
                        g.LineTo(punto);
                    // The figure is left open, so no closing edge is stroked, but its area is
                    // still filled.
                    g.EndFigure(false);
                }
                ctx.DrawGeometry(Pincel("#0a84ff", 0.12), lapiz, geometria);
            }

            foreach (var vertice in puntos.Take(_vertices.Count))
                ctx.DrawRectangle(Brushes.White, new Pen(Pincel("#0a84ff"), 2), new Rect(vertice.X - 5, vertice.Y - 5, 10, 10));
        }

        /// <summary>
        /// Aims for a bar near 100 px and rounds the distance down to 1, 2 or 5 times a power of
        /// ten. For example 3.2 m/px gives 320 m, power 100 and ratio 3.2, so the bar is 200 m long
        /// and 62.5 px wide, labelled "200 m".
        /// </summary>
        private void DibujarEscala(DrawingContext ctx, Size tam)
        {
            double metrosPorPixel = GeoMat.MetrosPorPixel(CentroLat, _z);
            double objetivo = metrosPorPixel * 100;
            double potencia = Math.Pow(10, Math.Floor(Math.Log10(objetivo)));
            double metros = (objetivo / potencia >= 5 ? 5 : objetivo / potencia >= 2 ? 2 : 1) * potencia;
            double largo = metros / metrosPorPixel;
            string etiqueta = metros >= 1000
                ? (metros / 1000).ToString("0.#", CultureInfo.InvariantCulture) + " km"
                : metros.ToString("0", CultureInfo.InvariantCulture) + " m";

            double x = 12;
            double y = tam.Height - 12;
            ctx.FillRectangle(Pincel("#ffffff", Oscuro ? 0.15 : 0.6), new Rect(x, y - 16, largo, 16));
            var lapiz = new Pen(Pincel(Oscuro ? "#e6e6ea" : "#333333"), 2);
            ctx.DrawLine(lapiz, new Point(x, y - 16), new Point(x, y));
            ctx.DrawLine(lapiz, new Point(x, y), new Point(x + largo, y));
            ctx.DrawLine(lapiz, new Point(x + largo, y - 16), new Point(x + largo, y));
            var texto = Texto(etiqueta, 10, Pincel(Oscuro ? "#e6e6ea" : "#333333"));
            ctx.DrawText(texto, new Point(x + 4, y - 15));
        }

        /// <summary>
        /// The attribution text comes from the active layer and sits in a translucent box in the
        /// bottom-right corner.
        /// </summary>
        private void DibujarAtribucion(DrawingContext ctx, Size tam)
        {
            var texto = Texto(CacheTeselas.Atribucion(Capa), 9, Pincel(Oscuro ? "#c8c8d0" : "#333333"));
            var caja = new Rect(tam.Width - texto.Width - 8, tam.Height - texto.Height - 2, texto.Width + 8, texto.Height + 2);
            ctx.FillRectangle(Pincel(Oscuro ? "#1d1d20" : "#ffffff", 0.7), caja);
            ctx.DrawText(texto, new Point(caja.X + 4, caja.Y + 1));
        }

        /// <summary>
        /// Draws text in a capsule centred on the given point, with 10 px horizontal and 4 px
        /// vertical padding; a corner radius of half the height makes the ends round.
        /// </summary>
        private static void Pildora(DrawingContext ctx, string texto, Point centro, double tam, string colorTexto, string fondo, bool negrita = false)
        {
            var formateado = Texto(texto, tam, Pincel(colorTexto), negrita);
            var caja = new Rect(centro.X - formateado.Width / 2 - 10, centro.Y - formateado.Height / 2 - 4, formateado.Width + 20, formateado.Height + 8);
            ctx.DrawRectangle(Pincel(fondo), new Pen(Pincel("#000000", 0.18), 1), caja, caja.Height / 2, caja.Height / 2);
            ctx.DrawText(formateado, new Point(caja.X + 10, caja.Y + 4));
        }

        /// <summary>Pin o grupo bajo el punto de pantalla (leads y direcciones primero, luego los grupos de clientes).</summary>
        public (PinMapa? Pin, List<PinMapa>? Grupo) Tocar(Point p)
        {
            if (Pines is not null)
            {
                foreach (var pin in Pines.Where(x => x.Tipo is TipoPin.Lead or TipoPin.Direccion).Reverse())
                {
                    if (TocaGota(APantalla(pin.Punto), p))
                        return (pin, null);
                }
            }
            for (int i = _grupos.Count - 1; i >= 0; i--)
            {
                var (centro, radio, miembros) = _grupos[i];
                bool tocado = miembros.Count == 1 ? TocaGota(centro, p) : Distancia(centro, p) <= radio;
                if (!tocado)
                    continue;
                return miembros.Count == 1 ? (miembros[0], null) : (null, miembros);
            }
            return (null, null);
        }

        /// <summary>
        /// A hit is within 18 px of the head centre, or inside a 12 px wide strip from the anchor
        /// up to the head centre.
        /// </summary>
        private static bool TocaGota(Point ancla, Point p) =>
            Distancia(new Point(ancla.X, ancla.Y - AltoGota), p) <= 18
            || (Math.Abs(p.X - ancla.X) <= 6 && p.Y <= ancla.Y && p.Y >= ancla.Y - AltoGota);

        /// <summary>
        /// Release handling. The capture is always dropped, and an active geofence handle drag
        /// consumes the release. Without a recorded press nothing else happens.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            e.Pointer.Capture(null);
            if (GeocercaSoltar())
                return;
            if (_presion is not { } inicio)
                return;

            var posicion = e.GetPosition(this);
            _presion = null;

            // End of a drag. A dragged pin is reported at its current point and the cluster cache
            // is invalidated. A pan, when animation is on, may turn the recorded motion samples
            // into inertia. In both cases a fractional zoom is then settled.
            if (_arrastrando)
            {
                if (_moviendoPin && _pinArrastrado is { } arrastrado)
                {
                    PinMovido?.Invoke(arrastrado, arrastrado.Punto);
                    _versionPines++;
                }
                else if (Animar)
                {
                    var inercia = Inercia.AlSoltar(_muestras, AhoraMs);
                    if (inercia is not null)
                    {
                        _inercia = inercia;
                        PedirCuadro();
                    }
                }
                _arrastrando = false;
                _moviendoPin = false;
                _pinArrastrado = null;
                if (!ZoomMapa.EsEntero(_z))
                    ProgramarAjuste();
                return;
            }

            if (!ZoomMapa.EsEntero(_z))
                ProgramarAjuste();

            // The remaining branches handle a click without a drag, in priority order: geofence
            // placement, polygon vertex, map-click notification, then pin, group, territory and
            // background.
            if (_detenidoAlTocar && !Dibujando)
            {
                _moviendoPin = false;
                _pinArrastrado = null;
                return;
            }

            if (GeocercaPonerCon(posicion))
            {
                _moviendoPin = false;
                _pinArrastrado = null;
                return;
            }

            if (Dibujando)
            {
                // The vertex is taken at the press position, not at the release position.
                _vertices.Add(AGeo(inicio));
                InvalidateVisual();
                return;
            }

            var soltado = _moviendoPin ? _pinArrastrado : null;
            _moviendoPin = false;
            _pinArrastrado = null;

            // ClicEnMapa gets the pin under the pointer, or the pin that was being moved if there
            // is one.
            if (ClicEnMapa is not null)
            {
                var pinBajo = Tocar(posicion).Pin;
                if (soltado is not null)
                    pinBajo = soltado;
                ClicEnMapa.Invoke(AGeo(posicion), pinBajo);
            }

            // While a pin is being relocated, clicks do not select pins, groups or territories.
            if (PinMoviendo is not null)
                return;

            var (pin, grupo) = Tocar(posicion);
            if (pin is not null)
            {
                PinPulsado?.Invoke(pin);
                return;
            }

            // A group whose members share one spot, or a click at zoom 17 or more, opens the first
            // member. Otherwise the map flies to fit the group, with a cap of 18 and 10% padding.
            // GeoCaja.De has a value here because a group always has members.
            if (grupo is not null)
            {
                var caja = GeoCaja.De(grupo.Select(x => x.Punto)).Value;
                if (caja.Diagonal < 1e-06 || _z >= 17)
                {
                    PinPulsado?.Invoke(grupo[0]);
                    return;
                }
                var (centro, zoom) = CalcularEncuadre(new EncuadreMapa(caja, 18, 0.1), Bounds.Size);
                VolarA(centro, zoom);
                return;
            }

            if (Territorios is not null)
            {
                var geo = AGeo(posicion);
                // The last matching territory wins, matching the one drawn on top.
                var territorio = Territorios.LastOrDefault(t => t.Puntos.Count >= 3 && GeoMat.DentroDe(t.Puntos, geo));
                if (territorio is not null)
                {
                    TerritorioPulsado?.Invoke(territorio);
                    return;
                }
            }

            FondoPulsado?.Invoke();
        }

        /// <summary>
        /// Converts the gesture's magnification delta into zoom levels and zooms continuously
        /// around the gesture position; the event is marked handled.
        /// </summary>
        private void AlPellizcar(object? sender, PointerDeltaEventArgs e)
        {
            double niveles = ClasificadorRueda.NivelesDeMagnificacion(e.Delta.Y);
            ZoomContinuo(niveles, e.GetPosition(this));
            e.Handled = true;
        }

        // ---- Geocerca ----

        public double GeocercaLat { get => GetValue(GeocercaLatProperty); set => SetValue(GeocercaLatProperty, value); }
        public double GeocercaLng { get => GetValue(GeocercaLngProperty); set => SetValue(GeocercaLngProperty, value); }
        public double GeocercaRadio { get => GetValue(GeocercaRadioProperty); set => SetValue(GeocercaRadioProperty, value); }
        public bool GeocercaEditable { get => GetValue(GeocercaEditableProperty); set => SetValue(GeocercaEditableProperty, value); }

        public event Action? GeocercaCambiada;

        /// <summary>
        /// A NaN latitude or longitude means there is no geofence: nothing is drawn, and a click
        /// can place one.
        /// </summary>
        private bool HayGeocerca => !double.IsNaN(GeocercaLat) && !double.IsNaN(GeocercaLng);

        private GeoPunto GeocercaCentro => new GeoPunto(GeocercaLat, GeocercaLng);

        /// <summary>
        /// Converts the radius in metres to pixels at the geofence latitude and current zoom;
        /// values under 1 m are treated as 1 m.
        /// </summary>
        private double GeocercaRadioPx => Math.Max(GeocercaRadio, 1) / GeoMat.MetrosPorPixel(GeocercaLat, _z);

        /// <summary>Asa para cambiar el radio, a la derecha del centro.</summary>
        private Point GeocercaManilla(Size tam)
        {
            var centro = APantalla(GeocercaCentro, tam);
            return new Point(centro.X + GeocercaRadioPx, centro.Y);
        }

        /// <summary>
        /// Draws the translucent circle, a centre marker, the dashed handle line and handle only
        /// when editable, and a caption pill 14 px above the circle's top.
        /// </summary>
        private void DibujarGeocerca(DrawingContext ctx, Size tam)
        {
            if (!HayGeocerca)
                return;
            var centro = APantalla(GeocercaCentro, tam);
            double radio = GeocercaRadioPx;
            string azul = "#0a84ff";
            ctx.DrawEllipse(Pincel(azul, 0.16), new Pen(Pincel(azul), 2), centro, radio, radio);
            ctx.DrawEllipse(Pincel("#ffffff"), new Pen(Pincel(azul), 2.5), centro, 6, 6);
            ctx.DrawEllipse(Pincel(azul), null, centro, 2.5, 2.5);
            if (GeocercaEditable)
            {
                var manilla = GeocercaManilla(tam);
                ctx.DrawLine(new Pen(Pincel(azul, 0.7), 1.2, new DashStyle(new[] { 4d, 3d }, 0)), centro, manilla);
                ctx.DrawEllipse(Pincel("#ffffff"), new Pen(Pincel(azul), 2.5), manilla, 7, 7);
            }
            Pildora(ctx, $"Radio {GeocercaRadio:0} m", new Point(centro.X, centro.Y - radio - 14), 11,
                Oscuro ? "#e6e6ea" : "#1c1c1e", Oscuro ? "#e62c2c32" : "#f2ffffff");
        }

        /// <summary>
        /// The handle is tested before the centre, so where both lie within 14 px, as with a tiny
        /// radius on screen, the radius is grabbed.
        /// </summary>
        private bool GeocercaPresionar(Point p)
        {
            _agarre = AgarreGeocerca.Nada;
            if (!GeocercaEditable || !HayGeocerca)
                return false;
            var tam = Bounds.Size;
            if (Distancia(GeocercaManilla(tam), p) <= 14)
                _agarre = AgarreGeocerca.Borde;
            else if (Distancia(APantalla(GeocercaCentro, tam), p) <= 14)
                _agarre = AgarreGeocerca.Centro;
            return _agarre != AgarreGeocerca.Nada;
        }

        /// <summary>
        /// Dragging the centre moves the geofence under the pointer. Dragging the handle sets the
        /// radius to the pointer distance in metres, rounded to a multiple of 5 and then clamped.
        /// For example 137 m becomes round(27.4) × 5 = 135 m.
        /// </summary>
        private bool GeocercaMover(Point p)
        {
            if (_agarre == AgarreGeocerca.Nada)
                return false;
            if (_agarre == AgarreGeocerca.Centro)
            {
                var geo = AGeo(p);
                SetCurrentValue(GeocercaLatProperty, geo.Lat);
                SetCurrentValue(GeocercaLngProperty, geo.Lng);
            }
            else
            {
                double metros = Distancia(APantalla(GeocercaCentro), p) * GeoMat.MetrosPorPixel(GeocercaLat, _z);
                SetCurrentValue(GeocercaRadioProperty, Math.Clamp(Math.Round(metros / 5) * 5, GeocercaRadioMin, GeocercaRadioMax));
            }
            InvalidateVisual();
            return true;
        }

        /// <summary>
        /// GeocercaCambiada fires once at the end of a handle drag, not on each move.
        /// </summary>
        private bool GeocercaSoltar()
        {
            if (_agarre == AgarreGeocerca.Nada)
                return false;
            _agarre = AgarreGeocerca.Nada;
            GeocercaCambiada?.Invoke();
            return true;
        }

        /// <summary>Sin geocerca todavía, el clic la coloca en ese punto.</summary>
        private bool GeocercaPonerCon(Point p)
        {
            if (!GeocercaEditable || HayGeocerca)
                return false;
            var geo = AGeo(p);
            SetCurrentValue(GeocercaLatProperty, geo.Lat);
            SetCurrentValue(GeocercaLngProperty, geo.Lng);
            InvalidateVisual();
            GeocercaCambiada?.Invoke();
            return true;
        }

        /// <summary>
        /// Fits a square around the circle using about 111320 m per degree. Longitude degrees are
        /// widened by 1/cos(latitude), with the cosine floored at 0.05 so high latitudes cannot
        /// blow up the box. For example 500 m at the equator gives about 0.0045° on each side,
        /// fitted with 35% padding and a cap of 18.
        /// </summary>
        public void EncuadrarGeocerca()
        {
            if (!HayGeocerca)
                return;
            double dLat = GeocercaRadio / 111320d;
            double dLng = GeocercaRadio / (111320d * Math.Max(Math.Cos(GeocercaLat * Math.PI / 180), 0.05));
            Encuadrar(new EncuadreMapa(new GeoCaja(GeocercaLat - dLat, GeocercaLng - dLng, GeocercaLat + dLat, GeocercaLng + dLng), 18, 0.35));
        }

        /// <summary>
        /// A newly loaded tile only requires a repaint.
        /// </summary>
        private void AlCargarTesela(object? sender, EventArgs e) => InvalidateVisual();

        /// <summary>
        /// Which part of the geofence the current press holds: nothing, the centre or the radius
        /// handle.
        /// </summary>
        private enum AgarreGeocerca
        {
            Nada,
            Centro,
            Borde,
        }
    }
}
