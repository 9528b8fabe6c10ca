using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    /// <summary>Widget que se está arrastrando reordenando el tablero (null cuando no).</summary>
    private WidgetInicio? _arrastrado;

    /// <summary>Último widget sobre el que se pasó el ratón: el orden del tablero sólo
    /// se toca al cruzar a un widget distinto, no en cada movimiento del puntero.</summary>
    private WidgetInicio? _ultimoDestino;

    /// <summary>Desplazamiento entre el puntero y el origen del contenedor que se arrastra.</summary>
    private Vector _agarre;
    private InicioViewModel? _vm;

    // Contenedor cuyo DataContext es el widget, dentro del panel del tablero.
    private static Control? Contenedor(Panel panel, WidgetInicio w)
        => panel.Children.FirstOrDefault(c => ReferenceEquals(c.DataContext, w));

    public InicioView()
    {
        InitializeComponent();

        // Clic sobre un widget → detalle. Sólo es tapping (no drag). Con modo
        // personalizar activo no se abren detalles.
        AddHandler(InputElement.TappedEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not InicioViewModel vm || vm.Personalizando)
                return;
            var cadena = v.GetSelfAndVisualAncestors().ToList();
            // Un control interactivo (botón de acción, combo, fila de tabla) no abre el
            // detalle: deja que él gestione su propio clic.
            if (cadena.Any(g => g is Button or ComboBox or ComboBoxItem or DataGrid)) return;
            // The nearest panel with the "widget" class carries the tapped widget as its
            // DataContext.
            var w = cadena.OfType<Panel>().FirstOrDefault(p => p.Classes.Contains("widget"))?.DataContext as WidgetInicio;
            if (w != null)
            {
                vm.TocarWidget(w);
                e.Handled = true;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Acciones del catálogo y del modo personalizar atrapan el clic.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not InicioViewModel vm) return;
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // Each action is identified by both the Tag type and the button class.
            if (btn?.Tag is WidgetInicio w && btn.Classes.Contains("quitar-widget"))
            {
                vm.QuitarWidget(w);
                e.Handled = true;
            }
            else if (btn?.Tag is WidgetInicio ancho && btn.Classes.Contains("ancho-widget"))
            {
                vm.CambiarAncho(ancho);
                // A size change needs the panel to measure again. A reorder does not call this.
                Rearmar();
                e.Handled = true;
            }
            else if (btn?.Tag is WidgetInicio alto && btn.Classes.Contains("alto-widget"))
            {
                vm.CambiarAlto(alto);
                Rearmar();
                e.Handled = true;
            }
            else if (btn?.Tag is OpcionCatalogo opcion && btn.Classes.Contains("opcion-catalogo"))
            {
                vm.AgregarWidget(opcion);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);

        // Reordenar los widgets arrastrándolos en modo personalizar. Se pulsa sobre el
        // borde de edición (clase "edicion") y se arrastra por el tablero; el widget
        // sigue al puntero mediante un desplazamiento en el panel a medida que se
        // intercambia con los que se cruzan.
        // Túnel: se atrapa el pulso antes que los controles hijos.
        Tablero.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (base.DataContext is not InicioViewModel vm || !vm.Personalizando
                || e.Source is not Visual v) return;
            var cadena = v.GetSelfAndVisualAncestors().ToList();
            // Buttons inside the edit border keep their own clicks and do not start a drag.
            if (cadena.Any(x => x is Button)) return;
            var w = (cadena.OfType<Border>().FirstOrDefault(b => b.Classes.Contains("edicion"))?.Tag
                as WidgetInicio);
            if (w == null) return;
            if (Tablero.ItemsPanelRoot is not PanelTablero panel) return;
            var cont = panel.Children.FirstOrDefault(c => ReferenceEquals(c.DataContext, w));
            if (cont == null) return;
            _arrastrado = w;
            _ultimoDestino = null;
            // The grip is the pointer's offset from the container's origin. For example, a press
            // at (130,50) on a container at (100,40) gives (30,10), so the widget keeps the same
            // point under the pointer throughout the drag.
            _agarre = (Vector)(e.GetPosition(panel) - cont.Bounds.Position);
            w.Arrastrando = true;
            // Dragging starts with a zero offset, with the widget in place.
            panel.Arrastrar(cont, default);
            // Capturing keeps move and release events coming to the board even when the pointer
            // leaves it.
            e.Pointer.Capture(Tablero);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        Tablero.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (_arrastrado == null || DataContext is not InicioViewModel vm
                || Tablero.ItemsPanelRoot is not PanelTablero panel) return;
            var pos = e.GetPosition(panel);
            // Hidden containers and the dragged one are skipped, so the widget never targets
            // itself.
            var destino = panel.Children
                .FirstOrDefault(c => c.IsVisible
                    && !ReferenceEquals(c.DataContext, _arrastrado)
                    && c.Bounds.Contains(pos))?.DataContext as WidgetInicio;
            // Por debajo del último contenedor visible: al final del tablero.
            var finColumna = destino == null
                && (panel.Children.Where(c => c.IsVisible).Select(c => c.Bounds.Bottom).DefaultIfEmpty(0).Max()
                    < pos.Y)
                && !ReferenceEquals(vm.Widgets.LastOrDefault(), _arrastrado);
            // A move happens only when the pointer crosses into a different widget. Otherwise the
            // widget would be moved again on every pointer move while it stays over the same
            // target.
            if (destino != null && !ReferenceEquals(destino, _ultimoDestino))
            {
                _ultimoDestino = destino;
                vm.MoverWidget(_arrastrado, vm.Widgets.IndexOf(destino));
                // This forces layout now so that the container bounds reflect the new order before
                // the offset below and the next hit test use them.
                panel.UpdateLayout();
            }
            else if (finColumna)
            {
                _ultimoDestino = null;
                // Moving to the last index places the widget at the end of the board.
                vm.MoverWidget(_arrastrado, vm.Widgets.Count - 1);
                panel.UpdateLayout();
            }
            else if (destino == null)
            {
                // En un hueco no se considera cruce: soltar ahí mantiene la posición.
                _ultimoDestino = null;
            }
            // Que el widget quede bajo el puntero pase lo que pase (también en el hueco).
            var cont = Contenedor(panel, _arrastrado);
            if (cont != null)
                panel.Arrastrar(cont, (Vector)(pos - _agarre - cont.Bounds.Position));
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        Tablero.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (_arrastrado != null)
            {
                e.Pointer.Capture(null);
                SoltarArrastre();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Si otro control roba la captura, el arrastre no se quedaría atascado.
        Tablero.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => SoltarArrastre(),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Teclado: Escape cierra el detalle (con animación) o el catálogo.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not InicioViewModel vm) return;
            if (vm.DetalleAbierto)
            {
                // The command runs only after the closing animation finishes.
                Detalle.AnimarCierre(() => vm.CerrarDetalleCommand.Execute(null));
                e.Handled = true;
            }
            else if (vm.CatalogoAbierto)
            {
                vm.CerrarCatalogoCommand.Execute(null);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);
        Detalle.Cerrar += (_, _) => Detalle.AnimarCierre(() =>
            (DataContext as InicioViewModel)?.CerrarDetalleCommand.Execute(null));
        Detalle.Ir += (_, _) => (DataContext as InicioViewModel)?.IrDesdeDetalleCommand.Execute(null);

        // Al abrirse el detalle se anima su llegada: se sigue el cambio del ViewModel.
        DataContextChanged += (_, _) =>
        {
            // The view unsubscribes from the previous view model so that it no longer reacts to
            // it.
            if (_vm != null) _vm.PropertyChanged -= CambioVm;
            _vm = DataContext as InicioViewModel;
            if (_vm != null) _vm.PropertyChanged += CambioVm;
        };
    }

    /// <summary>Rearma el tablero tras cambiar el tamaño de un widget: el panel
    /// recalcula la disposición.</summary>
    private void Rearmar()
        => (Tablero.ItemsPanelRoot as Avalonia.Layout.Layoutable)?.InvalidateMeasure();

    private void CambioVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The panel is animated only when the detail opens, not when it closes.
        if (e.PropertyName == nameof(InicioViewModel.DetalleAbierto) && _vm?.DetalleAbierto == true)
            Detalle.Animar();
    }

    /// <summary>Cierra el gesto de arrastre: suelta el widget en su posición y guarda.</summary>
    private void SoltarArrastre()
    {
        // Both release and capture loss lead here. This guard makes the second call do nothing, so
        // the layout is saved once per gesture.
        if (_arrastrado == null) return;
        _arrastrado.Arrastrando = false;
        _arrastrado = null;
        _ultimoDestino = null;
        (Tablero.ItemsPanelRoot as PanelTablero)?.Soltar();
        (DataContext as InicioViewModel)?.GuardarDiseno();
    }
}
