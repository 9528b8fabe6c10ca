using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class TablerosView : UserControl
    {
        public TablerosView()
        {
            InitializeComponent();

            // Each rule needs both the Tag type and the class, and the first match wins, so a Tag
            // alone never triggers an action.
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Visual origen || DataContext is not TablerosViewModel vm) return;
                // The source may be the text or icon inside a button, so the search walks up to
                // the nearest Button.
                var b = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                if (b?.Tag is DefTablero elegido && b.Classes.Contains("elegir-tablero"))
                {
                    vm.Elegir(elegido);
                    e.Handled = true;
                    return;
                }
                if (b?.Tag is TarjetaTablero tz && b.Classes.Contains("cal-tarjeta"))
                {
                    if (tz.Arrastrable) vm.AbrirEvento(tz);   // calendario: al chinchar se abre
                    else { vm.Tocar(tz); Detalle.Animar(); }  // resto: se abre su detalle
                    e.Handled = true;
                    return;
                }
                if (b?.Tag is DiaCalendario dia && b.Classes.Contains("cal-dia"))
                { vm.IrAlDia(dia); e.Handled = true; return; }
                if (b?.Tag is FiltroCalendario fil && b.Classes.Contains("cal-filtro"))
                { fil.Activo = !fil.Activo; e.Handled = true; return; }
                if (b?.Tag is FilaCumplimiento kpi && b.Classes.Contains("kpi-abrir"))
                { vm.AbrirDesdeTabla(kpi); e.Handled = true; return; }
                // Fila del diagrama de Gantt: cada barra es una tarjeta.
                if (b?.Tag is FilaGantt gt && gt.Tarjeta is { } tg && b.Classes.Contains("gt-fila"))
                { vm.AbrirEvento(tg); e.Handled = true; return; }
                // Una sola pulsación en la leyenda: el filtro queda ya aplicado.
                if (b?.Tag is OpcionObraColor leyObra && b.Classes.Contains("leyenda-obra"))
                { vm.FiltrarPorObra(leyObra); e.Handled = true; }
            }, RoutingStrategies.Bubble);

            // Pinchar la tarjeta y arrastrarla entre columnas. Se pilla en el túnel,
            // así ningún control de dentro de la tarjeta (menús, iconos) se la come.
            AddHandler(PointerPressedEvent, (_, e) =>
            {
                if (e.Source is not Visual origen || DataContext is not TablerosViewModel) return;
                var cadena = origen.GetSelfAndVisualAncestors().ToList();
                // Los botones guardan el dato que pintan, no hay que arrastrarlos.
                if (cadena.Any(v => v is Button)) return;
                var tz = (cadena.OfType<Border>().FirstOrDefault(b => b.Classes.Contains("tarjeta"))?.Tag as TarjetaTablero);
                if (tz is null) return;
                // Touch is accepted even though it does not report the left button.
                if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
                    e.Pointer.Type != PointerType.Touch) return;

                var marco = cadena.OfType<Border>().First(b => b.Classes.Contains("tarjeta"));
                _tarjeta = tz;
                _arrastrando = false;
                _destino = null;
                // La posición relativa al Canvas, y el agarre desde el borde de la tarjeta,
                // para que la fantasma salga justo donde se pinchó y no de golpe bajo el dedo.
                _inicio = e.GetPosition(Raiz);
                // Grip offset from the card's top-left corner. For example, a press at (130,80) on
                // a card whose corner is at (100,60) gives (30,20), so the ghost keeps the card
                // under the same spot. If TranslatePoint returns null, the grip falls back to
                // zero.
                _agarre = _inicio - (marco.TranslatePoint(new Point(0, 0), Raiz) ?? _inicio);
                Fantasma.Width = marco.Bounds.Width;
                e.Pointer.Capture(this);
                e.Handled = true;
            }, RoutingStrategies.Tunnel);

            AddHandler(PointerMovedEvent, (_, e) =>
            {
                if (_tarjeta is null || DataContext is not TablerosViewModel vm) return;
                var p = e.GetPosition(Raiz);

                if (!_arrastrando)
                {
                    // A 6 px threshold separates a click from a drag. A release after 4 px of
                    // travel still counts as a tap. When Movible is false the drag never starts,
                    // so the release opens the detail.
                    if (!vm.Movible || Point.Distance(p, _inicio) < 6) return;  // no se toca: era un clic o un scroll
                    _arrastrando = true;
                    _tarjeta.Arrastrando = true;
                    Fantasma.Content = _tarjeta;
                    CapaArrastre.IsVisible = true;
                }

                // Sigue al puntero manteniendo la posición con la que se cogió.
                Canvas.SetLeft(Fantasma, p.X - _agarre.X);
                Canvas.SetTop(Fantasma, p.Y - _agarre.Y);

                var bajo = ColumnaEn(p);
                if (bajo != _destino)
                {
                    if (_destino is not null) _destino.Resaltada = false;
                    _destino = bajo;
                    // A drag over the card's own column records it as the target without
                    // highlighting it, and the release check skips Mover for it.
                    if (bajo is not null && bajo.Clave != _tarjeta.Columna) bajo.Resaltada = true;
                }

                // Al acercarse al borde del tablero, se va desplazando.
                var zonaBorde = 50;
                var x = e.GetPosition(Desplazador).X;
                // The board scrolls 14 px per move event inside a 50 px edge zone, so scrolling
                // only continues while the pointer keeps moving.
                if (x > Desplazador.Bounds.Width - zonaBorde)
                    Desplazador.Offset += new Vector(14, 0);
                else if (x < zonaBorde)
                    Desplazador.Offset -= new Vector(14, 0);
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            AddHandler(PointerReleasedEvent, (_, e) =>
            {
                if (_tarjeta is null || DataContext is not TablerosViewModel vm) return;
                // Copy the drag state before Terminar, which clears these fields; the decision
                // below needs their values from before the reset.
                var tz = _tarjeta;
                var destino = _destino;
                var arrastrando = _arrastrando;
                Terminar();
                // Releasing capture can raise PointerCaptureLost, which calls Terminar again; that
                // is harmless because the state is already cleared.
                e.Pointer.Capture(null);
                if (!arrastrando) { vm.Tocar(tz); Detalle.Animar(); }
                else if (destino is not null && destino.Clave != tz.Columna) vm.Mover(tz, destino);
                e.Handled = true;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // When capture is lost, the drag is abandoned: the state resets and Mover is never
            // called.
            AddHandler(PointerCaptureLostEvent, (_, _) => { Terminar(); TerminarCal(); }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Escape: lo de más arriba de la pila se cierra primero.
            AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Escape && DataContext is TablerosViewModel vmx)
                {
                    // The detail closes with its animation only when nothing is open above it.
                    // Otherwise CerrarLoDeArriba reports whether it closed something, and Escape
                    // stays unhandled when it returns false.
                    if (vmx.DetalleAbierto && !vmx.PagoAbierto && !vmx.SolAbierta && !vmx.Visor.Abierto)
                    { Detalle.AnimarCierre(() => vmx.CerrarDetalleCommand.Execute(null)); e.Handled = true; }
                    else if (vmx.CerrarLoDeArriba()) e.Handled = true;
                }
            }, RoutingStrategies.Bubble);

            // Calendario: pinchar y arrastrar una chincheta cambia el día de cuándo cae.
            AddHandler(PointerPressedEvent, (_, e) =>
            {
                // Calendar cards are Buttons, and the board press handler returns on any Button
                // ancestor, so the two tunnel handlers never claim the same press.
                if (e.Source is not Visual origen || DataContext is not TablerosViewModel vm || !vm.EsCalendario) return;
                var b = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault(btn => btn.Classes.Contains("cal-tarjeta"));
                if (b?.Tag is not TarjetaTablero tz || !tz.Arrastrable || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
                _calTarjeta = tz;
                _calArrastrando = false;
                _calInicio = e.GetPosition(Raiz);
                _calAgarre = _calInicio - (b.TranslatePoint(new Point(0, 0), Raiz) ?? _calInicio);
                e.Pointer.Capture(this);
                e.Handled = true;
            }, RoutingStrategies.Tunnel);

            AddHandler(PointerMovedEvent, (_, e) =>
            {
                if (_calTarjeta is null) return;
                var p = e.GetPosition(Raiz);
                if (!_calArrastrando)
                {
                    if (Point.Distance(p, _calInicio) < 6) return;
                    _calArrastrando = true;
                    Fantasma.Width = 220;
                    Fantasma.Content = _calTarjeta;
                    CapaArrastre.IsVisible = true;
                }
                // The ghost is fixed at 220 wide, so the grip X is capped at 200. With a grip of
                // 300 on a wide card, the ghost starts 200 left of the pointer and the pointer
                // stays over it.
                Canvas.SetLeft(Fantasma, p.X - Math.Min(_calAgarre.X, 200));
                Canvas.SetTop(Fantasma, p.Y - _calAgarre.Y);
                var bajo = CeldaEn(p);
                // The "destino" class moves from the previous cell to the new one; either cell may
                // be null.
                if (bajo != _calCelda) { _calCelda?.Classes.Remove("destino"); _calCelda = bajo; _calCelda?.Classes.Add("destino"); }
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            AddHandler(PointerReleasedEvent, (_, e) =>
            {
                if (_calTarjeta is null || DataContext is not TablerosViewModel vm) return;
                var tz = _calTarjeta;
                var arrastrando = _calArrastrando;
                var celda = _calCelda;
                TerminarCal();
                e.Pointer.Capture(null);
                // A press on a draggable card with no movement opens the event here instead of
                // moving it.
                if (!arrastrando) { vm.AbrirEvento(tz); }
                else
                {
                    // Las celdas de la semana llevan la hora; las del mes, el día entero.
                    if (celda?.Tag is DiaCalendario dia) vm.MoverAlDia(tz, dia);
                    else if (celda?.Tag is CeldaSemana cel) vm.MoverACelda(tz, cel);
                }
                e.Handled = true;
            }, RoutingStrategies.Tunnel);

            // Doble clic sobre un día: la vista pasa a ese día.
            AddHandler(DoubleTappedEvent, (_, e) =>
            {
                if (e.Source is not Visual origen || DataContext is not TablerosViewModel vm || !vm.EsCalendario) return;
                // Double taps on events or other buttons do not create a new event.
                if (origen.GetSelfAndVisualAncestors().Any(i => i is Button)) return;
                var d = origen.GetSelfAndVisualAncestors().OfType<Border>()
                    .FirstOrDefault(b => b.Classes.Contains("cal-celda"))?.Tag;
                if (d is DiaCalendario dia0) { vm.NuevoEvento(dia0.Fecha); e.Handled = true; }
                else if (d is CeldaSemana cel) { vm.NuevoEnCelda(cel); e.Handled = true; }
            });

            // Pinchar una fila de la tabla de cumplimiento la abre.
            ModalRegistro.AbrirAlPinchar(TablaKpi, o =>
            {
                if (o is FilaCumplimiento f && DataContext is TablerosViewModel vm) vm.AbrirDesdeTabla(f);
            });

            // El detalle: atenuar antes de soltar y animar la salida (por eso no va a través del enlace).
            Detalle.Cerrar += (_, _) =>
                Detalle.AnimarCierre(() => (DataContext as TablerosViewModel)?.CerrarDetalleCommand.Execute(null));

            // El campo de avance del detalle: al perder el foco confirma lo escrito.
            AvanceNumero.LostFocus += (_, _) => (DataContext as TablerosViewModel)?.FijarAvanceEscrito();

            // El telón del menú de actividad cierra al pincharlo
            FondoActividad.PointerPressed += (_, e) =>
            {
                // The press is marked handled so it does not reach the controls under the
                // backdrop.
                if (DataContext is TablerosViewModel vm) vm.CerrarEventoCommand.Execute(null);
                e.Handled = true;
            };

            Detalle.Ir += (_, _) => (DataContext as TablerosViewModel)?.IrDesdeDetalleCommand.Execute(null);
        }

        private TarjetaTablero? _tarjeta;
        private Point _inicio;
        private Vector _agarre;
        private bool _arrastrando;
        private ColumnaTablero? _destino;
        private TablerosViewModel? _vm;

        // Tarjeta de calendario que se está arrastrando hacia otra celda.
        private TarjetaTablero? _calTarjeta;
        private bool _calArrastrando;
        private Point _calInicio;
        private Vector _calAgarre;
        private Border? _calCelda;

        private void TerminarCal()
        {
            _calCelda?.Classes.Remove("destino");
            _calTarjeta = null;
            _calCelda = null;
            _calArrastrando = false;
            CapaArrastre.IsVisible = false;
            Fantasma.Content = null;
        }

        private Border? CeldaEn(Point p)
        {
            // Only effectively visible cells count, so cells of a hidden view cannot catch the
            // drop. The first cell containing the point wins.
            foreach (var c in this.GetVisualDescendants().OfType<Border>()
                .Where(b => b.Classes.Contains("cal-celda") && b.IsEffectivelyVisible))
            {
                var origen = c.TranslatePoint(new Point(0, 0), Raiz);
                if (origen is { } o && new Rect(o, c.Bounds.Size).Contains(p)) return c;
            }
            return null;
        }

        private void Terminar()
        {
            if (_tarjeta is not null) _tarjeta.Arrastrando = false;
            if (_destino is not null) _destino.Resaltada = false;
            _tarjeta = null;
            _destino = null;
            _arrastrando = false;
            CapaArrastre.IsVisible = false;
            Fantasma.Content = null;
        }

        // La columna que hay debajo del punto, comparado en la misma capa que la fantasma.
        private ColumnaTablero? ColumnaEn(Point p)
        {
            foreach (var b in ColumnasCtl.GetVisualDescendants().OfType<Border>()
                .Where(b => b.Classes.Contains("columna")))
            {
                // Columns are measured in Raiz coordinates, the same space as p and the ghost.
                var origen = b.TranslatePoint(new Point(0, 0), Raiz);
                if (origen is { } o && new Rect(o, b.Bounds.Size).Contains(p)) return b.Tag as ColumnaTablero;
            }
            return null;
        }
    }
}
