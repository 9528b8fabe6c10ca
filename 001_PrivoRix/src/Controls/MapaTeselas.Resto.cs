using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls
{
    /// <summary>
    /// Lo que arma el mapa: sus propiedades, el arrastre, la rueda, los cambios que llegan desde
    /// afuera y el fondo de teselas.
    /// </summary>
    public partial class MapaTeselas
    {
        /// <summary>Cuánto se mueve el puntero antes de que un toque pase a ser arrastre.</summary>
        private const double UmbralArrastre = 4d;

        /// <summary>Del punto tocado a la punta del pin que se arrastra: así el pin no salta bajo el puntero.</summary>
        private Vector _desfasePin;

        private readonly Action _alTesela;

        static MapaTeselas()
        {
            // Sin centro dado, el mismo punto por omisión del editor de ubicaciones.
            CentroLatProperty = AvaloniaProperty.Register<MapaTeselas, double>(nameof(CentroLat), -40.574, defaultBindingMode: BindingMode.TwoWay);
            CentroLngProperty = AvaloniaProperty.Register<MapaTeselas, double>(nameof(CentroLng), -73.132, defaultBindingMode: BindingMode.TwoWay);
            ZoomProperty = AvaloniaProperty.Register<MapaTeselas, int>(nameof(Zoom), 12, defaultBindingMode: BindingMode.TwoWay);
            ZoomExactoProperty = AvaloniaProperty.Register<MapaTeselas, double>(nameof(ZoomExacto), 12d, defaultBindingMode: BindingMode.TwoWay);
            CapaProperty = AvaloniaProperty.Register<MapaTeselas, CapaMapa>(nameof(Capa), CapaMapa.OpenStreetMap);
            PinesProperty = AvaloniaProperty.Register<MapaTeselas, IEnumerable<PinMapa>?>(nameof(Pines));
            TerritoriosProperty = AvaloniaProperty.Register<MapaTeselas, IEnumerable<TerritorioMapa>?>(nameof(Territorios));
            RutaProperty = AvaloniaProperty.Register<MapaTeselas, IReadOnlyList<GeoPunto>?>(nameof(Ruta));
            RutaRectaProperty = AvaloniaProperty.Register<MapaTeselas, bool>(nameof(RutaRecta));
            MapaCalorProperty = AvaloniaProperty.Register<MapaTeselas, bool>(nameof(MapaCalor));
            DibujandoProperty = AvaloniaProperty.Register<MapaTeselas, bool>(nameof(Dibujando));
            PinSeleccionadoProperty = AvaloniaProperty.Register<MapaTeselas, PinMapa?>(nameof(PinSeleccionado));
            PinMoviendoProperty = AvaloniaProperty.Register<MapaTeselas, PinMapa?>(nameof(PinMoviendo));
            EncuadreProperty = AvaloniaProperty.Register<MapaTeselas, EncuadreMapa?>(nameof(Encuadre));
            VistaProperty = AvaloniaProperty.Register<MapaTeselas, GeoCaja>(nameof(Vista), defaultBindingMode: BindingMode.TwoWay);
            AgruparProperty = AvaloniaProperty.Register<MapaTeselas, bool>(nameof(Agrupar), true);
            SinTeselasProperty = AvaloniaProperty.Register<MapaTeselas, bool>(nameof(SinTeselas));
            TextoMoviendoProperty = AvaloniaProperty.Register<MapaTeselas, string?>(nameof(TextoMoviendo));
            PinesArrastrablesProperty = AvaloniaProperty.Register<MapaTeselas, bool>(nameof(PinesArrastrables));
            MargenAvisoSuperiorProperty = AvaloniaProperty.Register<MapaTeselas, double>(nameof(MargenAvisoSuperior), 24d);
            GeocercaLatProperty = AvaloniaProperty.Register<MapaTeselas, double>(nameof(GeocercaLat), double.NaN, defaultBindingMode: BindingMode.TwoWay);
            GeocercaLngProperty = AvaloniaProperty.Register<MapaTeselas, double>(nameof(GeocercaLng), double.NaN, defaultBindingMode: BindingMode.TwoWay);
            GeocercaRadioProperty = AvaloniaProperty.Register<MapaTeselas, double>(nameof(GeocercaRadio), 100d, defaultBindingMode: BindingMode.TwoWay);
            GeocercaEditableProperty = AvaloniaProperty.Register<MapaTeselas, bool>(nameof(GeocercaEditable));

            Reloj = Stopwatch.StartNew();
            Pinceles = new Dictionary<string, IBrush>();

            AffectsRender<MapaTeselas>(TerritoriosProperty, RutaProperty, RutaRectaProperty, MapaCalorProperty,
                PinSeleccionadoProperty, PinMoviendoProperty, AgruparProperty, SinTeselasProperty, TextoMoviendoProperty,
                MargenAvisoSuperiorProperty, GeocercaLatProperty, GeocercaLngProperty, GeocercaRadioProperty,
                GeocercaEditableProperty, DibujandoProperty, CapaProperty);
        }

        public MapaTeselas()
        {
            _grupos = new();
            _vertices = new();
            _muestras = new();
            _anim = new AnimacionZoom();
            _seg = new SeguidorZoom();
            _rueda = new ClasificadorRueda();
            _ajusteEnMs = double.NaN;
            _z = Zoom;
            _alTesela = () => AlCargarTesela(this, EventArgs.Empty);
            Focusable = true;
            ClipToBounds = true;
            PointerTouchPadGestureMagnify += AlPellizcar;
        }

        // ---- Ciclo de vida ----

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Cada tesela que llega (de disco o de la red) repinta el mapa.
            CacheTeselas.TeselaLista += _alTesela;
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            CacheTeselas.TeselaLista -= _alTesela;
            DetenerMovimiento(false);
            _relojAjuste?.Stop();
            base.OnDetachedFromVisualTree(e);
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0)
                return;
            // Un encuadre pedido sin tamaño todavía se aplica con el primer tamaño de verdad.
            if (_encuadrePendiente is { } pendiente)
            {
                _encuadrePendiente = null;
                Encuadrar(pendiente, e.NewSize);
                return;
            }
            PublicarVista(e.NewSize);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            var p = change.Property;
            if (p == PinesProperty)
            {
                if (_coleccionPines is not null)
                    _coleccionPines.CollectionChanged -= AlCambiarPines;
                _coleccionPines = change.NewValue as INotifyCollectionChanged;
                if (_coleccionPines is not null)
                    _coleccionPines.CollectionChanged += AlCambiarPines;
                _versionPines++;
                InvalidateVisual();
            }
            else if (p == EncuadreProperty)
            {
                if (change.NewValue is not EncuadreMapa enc)
                    return;
                if (Bounds.Width > 0 && Bounds.Height > 0)
                    Encuadrar(enc);
                else
                    _encuadrePendiente = enc;
            }
            else if (_interno)
            {
                // Lo escribió el propio mapa (FijarVista): nada más que hacer.
            }
            else if (p == ZoomProperty)
            {
                PedidoDeZoomExterno(change.GetOldValue<int>(), change.GetNewValue<int>());
            }
            else if (p == ZoomExactoProperty)
            {
                if (Math.Abs(change.GetNewValue<double>() - _z) > 1e-9)
                    FijarZoomExacto(change.GetNewValue<double>());
            }
            else if (p == CentroLatProperty || p == CentroLngProperty)
            {
                PublicarVista();
                InvalidateVisual();
            }
            else if (p == CapaProperty)
            {
                // Otra capa puede tener menos niveles: el zoom se acota al de ella.
                if (_z > ZoomMaximo)
                    FijarVista(Centro, ZoomMaximo);
            }
            else if (p == DibujandoProperty && !change.GetNewValue<bool>())
            {
                _vertices.Clear();
                _cursorGeo = null;
            }
        }

        // ---- Puntero ----

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            var punto = e.GetCurrentPoint(this);
            if (!punto.Properties.IsLeftButtonPressed)
                return;
            var p = punto.Position;
            Focus();
            e.Pointer.Capture(this);
            e.Handled = true;
            // Tocar un mapa que se mueve solo lo detiene; ese toque no es un clic.
            _detenidoAlTocar = Animando;
            DetenerMovimiento(false);

            if (GeocercaPresionar(p))
                return;

            // Doble clic mientras se dibuja: se cierra el polígono.
            if (Dibujando && e.ClickCount >= 2)
            {
                _presion = null;
                if (_vertices.Count >= 3)
                    DibujoTerminado?.Invoke(new List<GeoPunto>(_vertices));
                _vertices.Clear();
                _cursorGeo = null;
                InvalidateVisual();
                return;
            }

            _presion = p;
            _ultimo = p;
            _arrastrando = false;
            _muestras.Clear();
            _muestras.Add((AhoraMs, p.X, p.Y));

            // El pin que se está ubicando, o cualquiera si los pines se pueden arrastrar.
            _moviendoPin = false;
            _pinArrastrado = null;
            if (Dibujando)
                return;
            PinMapa? bajo = null;
            if (PinMoviendo is { } moviendo && TocaGota(APantalla(moviendo.Punto), p))
                bajo = moviendo;
            else if (PinesArrastrables)
                bajo = Tocar(p).Pin;
            if (bajo is not null)
            {
                _pinArrastrado = bajo;
                _moviendoPin = true;
                _desfasePin = APantalla(bajo.Punto) - p;
            }
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var p = e.GetPosition(this);
            if (GeocercaMover(p))
            {
                e.Handled = true;
                return;
            }
            if (Dibujando)
            {
                // El lado que sigue al puntero, hasta el próximo vértice.
                _cursorGeo = AGeo(p);
                InvalidateVisual();
            }
            if (_presion is not { } inicio)
                return;
            // Sin el botón apretado la suelta no llegó (se perdió la captura): el gesto se da por perdido.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                _presion = null;
                _arrastrando = false;
                _moviendoPin = false;
                _pinArrastrado = null;
                return;
            }
            if (!_arrastrando)
            {
                if (Distancia(inicio, p) < UmbralArrastre)
                    return;
                _arrastrando = true;
            }

            if (_moviendoPin && _pinArrastrado is { } pin)
            {
                var geo = AGeo(p + _desfasePin);
                pin.Lat = geo.Lat;
                pin.Lng = geo.Lng;
                InvalidateVisual();
            }
            else
            {
                // El mapa sigue a la mano: el centro se corre al revés del puntero.
                FijarVista(ZoomMapa.Desplazar(Centro, _z, _ultimo.X - p.X, _ultimo.Y - p.Y), _z);
                double ahora = AhoraMs;
                _muestras.Add((ahora, p.X, p.Y));
                // Para la inercia basta lo último: se descarta lo de hace más de 200 ms.
                while (_muestras.Count > 2 && ahora - _muestras[0].Item1 > 200)
                    _muestras.RemoveAt(0);
            }
            _ultimo = p;
            e.Handled = true;
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            bool modificador = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
            // Con «desplazar sin modificador» la rueda sigue de largo (la lista de al lado se mueve);
            // el zoom queda para Ctrl/Cmd + rueda.
            if (ModoRueda == ModoRuedaMapa.DesplazarSinModificador && !modificador)
                return;
            if (Math.Abs(e.Delta.Y) < 1e-9)
                return;
            var p = e.GetPosition(this);
            if (_rueda.EsContinuo(e.Delta, AhoraMs))
            {
                ZoomContinuo(ClasificadorRueda.NivelesDeDesplazamiento(e.Delta.Y), p);
                if (Animar)
                    ProgramarAjuste();
            }
            else
            {
                ZoomAnimado(Math.Round(e.Delta.Y), p);
            }
            e.Handled = true;
        }

        // ---- Fondo de teselas ----

        /// <summary>
        /// Dibuja las teselas del nivel que corresponde al zoom, escaladas al zoom exacto. Una
        /// tesela que no está en memoria se pide (llega sola y repinta); mientras tanto se usa,
        /// si está, un pedazo agrandado de la tesela de algún nivel de arriba. Sin red ni caché
        /// queda el fondo liso con la rejilla.
        /// </summary>
        private void DibujarTeselas(DrawingContext ctx, double ancho, double alto)
        {
            int nivel = ZoomMapa.NivelTeselas(_z, ZoomMaximo);
            double escala = ZoomMapa.EscalaTeselas(_z, nivel);
            var (cx, cy) = GeoMat.APixel(CentroLat, CentroLng, nivel);
            // La esquina superior izquierda de la pantalla, en píxeles del nivel.
            double x0 = cx - ancho / 2 / escala;
            double y0 = cy - alto / 2 / escala;
            int n = 1 << nivel;
            int tx0 = (int)Math.Floor(x0 / GeoMat.TamTesela);
            int tx1 = (int)Math.Floor((x0 + ancho / escala) / GeoMat.TamTesela);
            int ty0 = Math.Max(0, (int)Math.Floor(y0 / GeoMat.TamTesela));
            int ty1 = Math.Min(n - 1, (int)Math.Floor((y0 + alto / escala) / GeoMat.TamTesela));
            double lado = GeoMat.TamTesela * escala;
            var capa = Capa;

            for (int ty = ty0; ty <= ty1; ty++)
            {
                for (int tx = tx0; tx <= tx1; tx++)
                {
                    // El mundo se repite de este a oeste.
                    int x = ((tx % n) + n) % n;
                    var destino = new Rect((tx * GeoMat.TamTesela - x0) * escala, (ty * GeoMat.TamTesela - y0) * escala, lado, lado);
                    var tesela = CacheTeselas.Obtener(capa, nivel, x, ty);
                    if (tesela is not null)
                    {
                        ctx.DrawImage(tesela, destino);
                        continue;
                    }
                    // Mientras llega: la de un nivel de arriba (hasta tres), recortada y agrandada.
                    for (int arriba = 1; arriba <= 3 && nivel - arriba >= 0; arriba++)
                    {
                        var padre = CacheTeselas.SoloMemoria(capa, nivel - arriba, x >> arriba, ty >> arriba);
                        if (padre is null)
                            continue;
                        int partes = 1 << arriba;
                        double trozo = (double)GeoMat.TamTesela / partes;
                        var origen = new Rect((x % partes) * trozo, (ty % partes) * trozo, trozo, trozo);
                        // La imagen puede venir con otra resolución que 256.
                        double fx = padre.Size.Width / GeoMat.TamTesela, fy = padre.Size.Height / GeoMat.TamTesela;
                        ctx.DrawImage(padre, new Rect(origen.X * fx, origen.Y * fy, origen.Width * fx, origen.Height * fy), destino);
                        break;
                    }
                }
            }
        }
    }
}
