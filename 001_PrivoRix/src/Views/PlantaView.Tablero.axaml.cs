using System;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    public partial class PlantaView : UserControl
    {
        private readonly DispatcherTimer _reloj;

        // arrastre propio: la tarjeta sigue al puntero desde los eventos de la vista
        private Point? _prensa;
        private Vector _agarre;
        private TarjetaPlantaRow _tomada;
        private Border _tarjetaCtrl;
        private Control _fantasma;
        private bool _arrastrando;
        private ColumnaPlantaRow _destino;
        private readonly DispatcherTimer _autoScroll;
        private double _velocidadScroll;

        public PlantaView()
        {
            InitializeComponent();
            _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
            _reloj.Tick += (_, _) =>
            {
                if (DataContext is PlantaViewModel vm && vm.PuedeRefrescarSolo) vm.Refrescar();
            };
            AttachedToVisualTree += (_, _) => { _reloj.Start(); Ajustar(); };
            Tablero.SizeChanged += (_, _) => Ajustar();
            Carriles.SizeChanged += (_, _) => AjustarCarriles();
            DataContextChanged += (_, _) => Conectar();
            // Both timers stop when the view leaves the tree, so they do not tick against a
            // detached view.
            DetachedFromVisualTree += (_, _) => { _reloj.Stop(); _autoScroll.Stop(); };

            // mientras se arrastra, el tablero se recorre solo al acercarse a los bordes
            _autoScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _autoScroll.Tick += (_, _) =>
            {
                // The offset is clamped to 0 through Extent minus Viewport, so scrolling never
                // runs past either end.
                if (!_arrastrando || _velocidadScroll == 0 || Tablero is not { } sv) return;
                double max = Math.Max(0, sv.Extent.Width - sv.Viewport.Width);
                sv.Offset = new Vector(Math.Clamp(sv.Offset.X + _velocidadScroll, 0, max), sv.Offset.Y);
            };

            // botones de acción de la ficha
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Visual src || DataContext is not PlantaViewModel vm) return;
                // The click source may be content inside the button, so the nearest Button
                // ancestor is used.
                var b = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                if (b is null) return;
                // The fi- classes act on the open card and need no Tag. The acc- classes below
                // require a TarjetaPlantaRow in Tag.
                foreach (var (clase, accion) in new[] {
                    ("fi-empezar", "empezar"), ("fi-pausar", "pausar"), ("fi-terminar", "terminar"),
                    ("fi-saltar", "saltar"), ("fi-orden", "orden"), ("fi-enviar", "enviar"), ("fi-recibir", "recibir") })
                    if (b.Classes.Contains(clase)) { vm.AccionFicha(accion); e.Handled = true; return; }
                // botón i del pendiente: abre la instrucción
                if (b.Tag is ChecklistItemRow item && b.Classes.Contains("fi-instr"))
                { vm.VerInstruccion(item); e.Handled = true; return; }
                if (b.Tag is not TarjetaPlantaRow t) return;
                if (b.Classes.Contains("acc-empezar"))     vm.Empezar(t);
                else if (b.Classes.Contains("acc-pausar")) vm.Pausar(t);
                else if (b.Classes.Contains("acc-terminar")) vm.TerminarEtapa(t, false);
                else if (b.Classes.Contains("acc-saltar")) vm.TerminarEtapa(t, true);
                else if (b.Classes.Contains("acc-orden"))  vm.TerminarOrden(t);
                else if (b.Classes.Contains("acc-enviar")) vm.Enviar(t);
                else if (b.Classes.Contains("acc-recibir")) vm.Recibir(t);
                else return;
                // Only reached when some acc- class matched. Unmatched clicks keep bubbling.
                e.Handled = true;
            }, Avalonia.Interactivity.RoutingStrategies.Bubble);

            // Enter sobre la caja de escaneo: abre lo escaneado
            if (this.FindControl<TextBox>("CajaEscaneo") is { } cajaScan)
                cajaScan.KeyDown += (_, e) =>
                    { if (e.Key == Key.Enter && DataContext is PlantaViewModel vm)
                        { vm.AbrirEscaneadaCommand.Execute(null); e.Handled = true; } };

            // Tunnel routing lets the view see pointer events before the cards and the scroll
            // viewer handle them.
            AddHandler(InputElement.PointerPressedEvent, AlPresionar, RoutingStrategies.Tunnel);
            AddHandler(InputElement.PointerMovedEvent, AlMover, RoutingStrategies.Tunnel);
            AddHandler(InputElement.PointerReleasedEvent, AlSoltar, RoutingStrategies.Tunnel);
            // If capture is taken away mid-drag, no release will arrive, so the drag is torn down
            // here.
            AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => { if (_arrastrando) Limpiar(); },
                RoutingStrategies.Bubble);
            // Escape: cancela el arrastre o cierra lo que estuviera abierto (instrucción, envíos, mover o ficha)
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Each Escape closes only one thing, in this order: drag, instruction, shipments,
                // move, card.
                if (e.Key != Key.Escape || DataContext is not PlantaViewModel vm) return;
                if (_arrastrando) { Limpiar(); e.Handled = true; return; }
                if (vm.InstruccionAbierta) { vm.CerrarInstruccionCommand.Execute(null); e.Handled = true; return; }
                if (vm.Envio.Abierto) { vm.Envio.Cerrar(); e.Handled = true; return; }
                if (vm.MoverAbierto) { vm.CancelarMoverCommand.Execute(null); e.Handled = true; return; }
                if (vm.FichaAbierta) { vm.CerrarFichaCommand.Execute(null); e.Handled = true; }
            }, RoutingStrategies.Bubble);
        }

        public double Escala { get; private set; } = 1;

        /// <summary>El modelo al que está conectada la vista.</summary>
        private PlantaViewModel _vmConectado;

        private void Conectar()
        {
            if (_vmConectado != null) _vmConectado.Columnas.CollectionChanged -= AlCambiarColumnas;
            _vmConectado = DataContext as PlantaViewModel;
            if (_vmConectado != null)
            {
                _vmConectado.Carriles.CollectionChanged += (_, _) => PedirAjuste();
                _vmConectado.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(PlantaViewModel.Vista)) PedirAjuste();
                };
                _vmConectado.Columnas.CollectionChanged += AlCambiarColumnas;
                foreach (var col in _vmConectado.Columnas)
                {
                    // Removing before adding keeps a column from being subscribed twice when
                    // Conectar runs again.
                    col.Tarjetas.CollectionChanged -= AlCambiarTarjetas;
                    col.Tarjetas.CollectionChanged += AlCambiarTarjetas;
                }
            }
            Ajustar();
        }

        private void AlCambiarColumnas(object s, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (ColumnaPlantaRow c in e.NewItems)
                { c.Tarjetas.CollectionChanged -= AlCambiarTarjetas; c.Tarjetas.CollectionChanged += AlCambiarTarjetas; }
            PedirAjuste();
        }

        private void AlCambiarTarjetas(object s, NotifyCollectionChangedEventArgs e) => PedirAjuste();

        private bool _ajustePendiente;

        /// <summary> El ajuste lee los anchos reales (Bounds): se pide una sola vez y se hace
        /// al acabar la carga, con prioridad de fondo. </summary>
        private void PedirAjuste()
        {
            // Many collection events in one load collapse into a single deferred adjust. It runs
            // at Background priority, once Bounds reflect the new content.
            if (_ajustePendiente) return;
            _ajustePendiente = true;
            Dispatcher.UIThread.Post(() => { _ajustePendiente = false; Ajustar(); AjustarCarriles(); },
                DispatcherPriority.Background);
        }

        /// <summary>Anchura mínima de cada columna con tarjetas.</summary>
        public const double MinColumna = 250;
        /// <summary>Ancho de las columnas vacías con sitio alrededor.</summary>
        public const double Angosta = 150;
        /// <summary>Ancho de la tira de las columnas vacías cuando no cabe ni siquiera eso.</summary>
        public const double Tira = 58;
        /// <summary>Hueco entre columnas.</summary>
        public const double Separacion = 10;
        /// <summary>Ancho mínimo de la ficha.</summary>
        public const double MinTarjeta = 236;
        /// <summary>Ancho de columna de la vista de carriles cuando el carril no tiene columnas.</summary>
        public const double MinColCarril = 170;
        /// <summary>Ancho de ficha de la vista de carriles cuando el carril no tiene columnas.</summary>
        public const double MinCompacta = 200;

        /// <summary>
        /// Reparto del tablero: si cada columna conserva su ancho mínimo, todas se quedan igual;
        /// si no, las columnas vacías se estrechan (primero a <see cref="Angosta"/>, luego a
        /// <see cref="Tira"/>) y las demás se reparten lo que queda sin bajar del mínimo.
        /// El tercer valor: 0 sin estrechar, 1 vacías angostas, 2 vacías en tira.
        /// </summary>
        public static (double Lado, double Tira, int Vacias) Repartir(double disponible, int columnas, int vacias)
        {
            // A zero or negative column count would divide by zero below, so it gets fixed
            // defaults.
            if (columnas <= 0) return (MinColumna, MinColumna, 0);
            double libre = disponible - Separacion * (columnas - 1);
            double entre = libre / columnas;
            // With no empty columns there is nothing to narrow. Columns stay at MinColumna even if
            // the board overflows and scrolls.
            if (entre >= MinColumna || vacias == 0)
                return (Math.Floor(Math.Max(MinColumna, entre)), Math.Floor(Math.Max(MinColumna, entre)), 0);
            // todas vacías
            int automaticas = columnas - vacias;
            // When every column is empty, they share the width equally, never below Tira. Flag 1
            // applies once each gets at least Angosta.
            if (automaticas == 0)
                return (MinColumna, Math.Floor(Math.Max(Tira, entre)), entre >= Angosta ? 1 : 2);
            // Example: disponible 1200, 5 columns, 2 empty gives libre 1160 and entre 232. Empty
            // columns at Angosta leave (1160 - 300) / 3 = 286.67, so the result is (286, Angosta,
            // 1).
            double lado = (libre - Angosta * vacias) / automaticas;
            if (lado >= MinColumna) return (Math.Floor(lado), Angosta, 1);
            // vacías en tira; el tablero hace scroll horizontal cuando hace falta
            double comun = (libre - Tira * vacias) / automaticas;
            return (Math.Floor(Math.Max(MinColumna, comun)), Tira, 2);
        }

        /// <summary>Ancho mínimo que necesita el tablero.</summary>
        public static double AnchoMinimo(int columnas, int vacias)
            => columnas <= 0 ? 0 : (columnas - vacias) * MinColumna + vacias * Tira + Separacion * (columnas - 1);

        /// <summary>Fichas por fila y anchura de ficha de una columna: tantas como quepan
        /// con su ancho mínimo.</summary>
        public static (int Fichas, double Ancho) Tarjetas(double anchoColumna)
        {
            double libre = anchoColumna - 24; // margen de la columna, a cada lado
            // The 8 between cards is added to both sides so the last card needs no trailing gap.
            // Example: column 520 gives libre 496, 504 / 244 = 2 cards, each (496 - 8) / 2 = 244
            // wide.
            int fichas = Math.Max(1, (int)Math.Floor((libre + 8) / (MinTarjeta + 8)));
            return (fichas, Math.Floor((libre - 8 * (fichas - 1)) / fichas));
        }

        /// <summary>
        /// Vista de carriles: reparte la anchura disponible entre las columnas de un carril y
        /// devuelve el ancho de columna, las fichas por fila, el ancho de ficha y el ancho mínimo del carril.
        /// </summary>
        public static (double Col, int Fichas, double AnchoTarjeta, double AnchoMin)
            RepartirCarril(double disponible, int columnas)
        {
            if (columnas <= 0) return (MinColCarril, 1, MinCompacta, 0);
            // Example: 1000 available over 3 columns gives col 327 and libre 315. (315 + 6) / 206
            // = 1 card of width 315. 206 is MinCompacta plus the 6 gap, and cards never drop below
            // 110.
            double col = Math.Floor((disponible - 6 * columnas) / columnas);
            double libre = col - 12;
            int fichas = Math.Max(1, (int)Math.Floor((libre + 6) / 206));
            double tarjeta = Math.Max(110, Math.Floor((libre - 6 * (fichas - 1)) / fichas));
            // AnchoMinimo is always 0 here.
            return (col, fichas, tarjeta, 0);
        }

        /// <summary>Escala automática del tablero (100 %).</summary>
        public static double EscalaAuto(double ancho, double alto) => 1;

        /// <summary>Escala elegida por el usuario con "+" / "−" (%), 0 = automática.</summary>
        public static int TamanoElegido
        {
            get
            {
                // An unparsable value, one outside 70..200, or a failing read all count as 0,
                // meaning automatic.
                try { return int.TryParse(Prefs.GetTexto(PrefTamano, ""), out int v) && v >= 70 && v <= 200 ? v : 0; }
                catch { return 0; }
            }
            set
            {
                // Zero or less is stored as empty text, which fails to parse and reads back as
                // automatic. Write failures are ignored.
                try { Prefs.SetTexto(PrefTamano, value <= 0 ? "" : value.ToString()); } catch { }
            }
        }

        public const string PrefTamano = "planta_tamano";

        /// <summary>Recalcula el reparto según el tamaño de la ventana y la escala elegida (%).</summary>
        public void Ajustar()
        {
            if (this.FindControl<ScrollViewer>("Tablero") is not { } sv
                || this.FindControl<LayoutTransformControl>("Zoom") is not { } zoom) return;
            double ancho = sv.Bounds.Width, alto = sv.Bounds.Height;
            // Skips while the viewer is unmeasured or tiny, since Bounds are 0 before the first
            // layout.
            if (ancho < 100 || alto < 100) return;

            // los anchos se miden en píxeles de pantalla y luego se pasan a escala lógica
            int eleccion = TamanoElegido;
            Escala = eleccion > 0 ? eleccion / 100.0 : EscalaAuto(ancho, alto);
            // The transform is replaced only when the scale really changes, so repeated adjusts do
            // not trigger extra layout passes.
            if (zoom.LayoutTransform is not ScaleTransform t || Math.Abs(t.ScaleX - Escala) > 0.001)
                zoom.LayoutTransform = new ScaleTransform(Escala, Escala);
            if (this.FindControl<Button>("BotonTamano") is { } bt)
                bt.Content = eleccion > 0 ? $"{eleccion} %" : "100 %";

            if (DataContext is not PlantaViewModel vm || vm.Columnas.Count == 0) return;
            int vacias = vm.Columnas.Count(c => c.Vacia);
            // Bounds are screen width, but content sits inside the zoom. For example, 1200 px at
            // 120 % is 1000 logical, minus 4.
            var reparto = Repartir(ancho / Escala - 4, vm.Columnas.Count, vacias);
            foreach (var col in vm.Columnas)
            {
                // Only empty columns take the narrowed width and its Angosta or Tira flag. The
                // card width follows the final column width.
                col.Ancho = col.Vacia ? reparto.Tira : reparto.Lado;
                col.Angosta = col.Vacia && reparto.Vacias == 1;
                col.Tira = col.Vacia && reparto.Vacias == 2;
                col.AnchoTarjeta = Tarjetas(col.Ancho).Ancho;
            }
        }

        /// <summary>Vista de carriles: anchura de las fichas y anchura mínima de cada carril,
        /// repartiendo la anchura disponible entre los carriles.</summary>
        public void AjustarCarriles()
        {
            if (this.FindControl<ScrollViewer>("Carriles") is not { } sv
                || DataContext is not PlantaViewModel vm || sv.Bounds.Width < 100) return;
            double disponible = sv.Bounds.Width - 44;
            foreach (var carril in vm.Carriles)
            {
                var (col, fichas, tarjeta, min) = RepartirCarril(disponible, carril.Columnas.Count);
                foreach (var c in carril.Columnas) c.AnchoTarjeta = tarjeta;
                carril.AnchoMinimo = min;
            }
        }

        /// <summary>Botones − y + de la barra de controles.</summary>
        private void Tamano_Click(object sender, RoutedEventArgs e)
        {
            // With no saved choice, the current scale is rounded to a multiple of Separacion (10),
            // so Escala 1.0 gives 100. A Tag other than "+" or "-" gives 0, which returns to the
            // automatic scale.
            int actual = TamanoElegido > 0 ? TamanoElegido : (int)(Math.Round(Escala * Separacion) * Separacion);
            int nuevo =
                (sender as Button)?.Tag is "+" ? Math.Min(200, actual + 10) :
                (sender as Button)?.Tag is "-" ? Math.Max(70, actual - 10) : 0;
            TamanoElegido = nuevo;
            Ajustar();
        }

        // --------------------------- arrastre propio -----------

        private void AlPresionar(object sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            if (e.Source is not Visual src) return;
            // Presses on a button are left alone, so card buttons still click.
            if (src.GetSelfAndVisualAncestors().OfType<Button>().Any()) return;
            var tarjetaCtrl = src.GetSelfAndVisualAncestors().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("tarjeta"));
            if (tarjetaCtrl?.Tag is not TarjetaPlantaRow t) return;
            _tomada = t;
            _tarjetaCtrl = tarjetaCtrl;
            _prensa = e.GetPosition(this);
            // punto de agarre dentro de la tarjeta
            var pos = e.GetPosition(_tarjetaCtrl);
            // The grip point is in the card's own unscaled coordinates. It is scaled in Empezar.
            _agarre = new Vector(pos.X, pos.Y);
        }

        private void AlMover(object sender, PointerEventArgs e)
        {
            if (_prensa is null || _tomada is null || _tarjetaCtrl is null) return;
            // The button is already up without a release event reaching the view, so the pending
            // drag is dropped.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) { Limpiar(); return; }
            var punto = e.GetPosition(this);
            if (!_arrastrando)
            {
                var d = punto - _prensa.Value;
                // Movement under 6 px on both axes is still treated as a click.
                if (Math.Abs(d.X) < 6 && Math.Abs(d.Y) < 6) return; // aún no es un arrastre, es un clic
                Empezar(e);
            }
            if (this.FindControl<Canvas>("CapaArrastre") is { } cap && _fantasma is not null)
            {
                var p = e.GetPosition(cap);
                // The ghost's corner is the pointer minus the grip, so the card stays under the
                // same spot of the pointer.
                Canvas.SetLeft(_fantasma, p.X - _agarre.X);
                Canvas.SetTop(_fantasma, p.Y - _agarre.Y);
            }
            MarcarDestino(ColumnaEn(punto));
            if (this.FindControl<ScrollViewer>("Tablero") is { } sv)
            {
                double x = e.GetPosition(sv).X;
                // Within 50 px of either edge, the board scrolls 18 px per 30 ms tick. Elsewhere
                // it stops.
                _velocidadScroll = x < 50 ? -18 : x > sv.Bounds.Width - 50 ? 18 : 0;
            }
            // Only reached once dragging, so moves during a drag do not reach child controls.
            e.Handled = true;
        }

        private void Empezar(PointerEventArgs e)
        {
            _arrastrando = true;
            if (DataContext is PlantaViewModel pvm) pvm.Arrastrando = true;
            // fantasma: una imagen de la tarjeta; si no se puede renderizar, un rectángulo
            var origen = _tarjetaCtrl!;
            // Render scaling times Escala gives the pixel density on screen. For example, 1.5 ×
            // 1.2 = 1.8, so a 236 × 100 card renders to 425 × 180 px.
            double dpi = (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1) * Escala;
            // At least 1 so the bitmap size is never zero.
            double anchoCtrl = Math.Max(1, origen.Bounds.Width), altoCtrl = Math.Max(1, origen.Bounds.Height);
            // The ghost is drawn at Escala size, so the grip is scaled to match. This happens once
            // per drag, because each press resets it.
            _agarre *= Escala;
            Control img;
            try
            {
                var rt = new RenderTargetBitmap(
                    new PixelSize((int)Math.Ceiling(anchoCtrl * dpi), (int)Math.Ceiling(altoCtrl * dpi)),
                    new Vector(96 * dpi, 96 * dpi));
                rt.Render(origen);
                img = new Image { Source = rt, Width = anchoCtrl * Escala, Height = altoCtrl * Escala,
                                  Stretch = Stretch.Fill };
            }
            catch
            {
                img = new Rectangle { Width = anchoCtrl * Escala, Height = altoCtrl * Escala,
                                      Fill = Brushes.SteelBlue, Opacity = 0.4 };
            }
            _fantasma = new Border
            {
                Child = img,
                Opacity = 0.96,
                CornerRadius = new CornerRadius(8),
                BoxShadow = new BoxShadows(new BoxShadow
                { OffsetY = 10, Blur = 26, Color = Color.FromArgb(110, 0, 0, 0) }),
                RenderTransform = new RotateTransform(2.5)
            };
            if (this.FindControl<Canvas>("CapaArrastre") is { } cap) cap.Children.Add(_fantasma);
            origen.Opacity = 0.3;
            // Capture keeps moves and the release arriving even when the pointer leaves the view.
            e.Pointer.Capture(this);
            _autoScroll.Start();
        }

        private ColumnaPlantaRow ColumnaEn(Point punto)
        {
            // The point is in view coordinates. Nothing under it, or no "columna" Border above the
            // hit, yields null.
            if (this.InputHitTest(punto) is not Visual v) return null;
            return (v.GetSelfAndVisualAncestors().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("columna")))
                ?.DataContext as ColumnaPlantaRow;
        }

        private void MarcarDestino(ColumnaPlantaRow col)
        {
            // The same column again needs no highlight change.
            if (ReferenceEquals(col, _destino)) return;
            if (_destino != null) _destino.Resaltada = false;
            _destino = col;
            // A card's own stage is never highlighted as a target. A null EtapaId compares as 0.
            if (_destino != null && _tomada != null && _destino.EtapaId != (_tomada.T.EtapaId ?? 0))
                _destino.Resaltada = true;
        }

    }
}
