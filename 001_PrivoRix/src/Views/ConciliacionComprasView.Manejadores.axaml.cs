using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    /// <summary>
    /// Handlers que gobiernan toda la vista de conciliación: Esc cierra el modal
    /// abierto, los botones de la grilla y de las sugerencias se despachan por
    /// clases, y el teclado del buscador de cada fila mueve/elige sugerencias.
    /// </summary>
    public partial class ConciliacionComprasView : UserControl
    {
        private TextBox? _cajaActiva;
        private bool armando;

        public ConciliacionComprasView()
        {
            InitializeComponent();

            // Esc con un modal de la conciliación abierto = cerrarlo (como el
            // botón Cancelar).
            AddHandler(
                KeyDownEvent,
                (_, e) =>
                {
                    // Only marks Esc handled when a dialog actually closed; otherwise it keeps
                    // bubbling. An Esc already handled by the search box's tunnel handler never
                    // reaches here, so it closes suggestions and not the dialog.
                    if (e.Key != Key.Escape) return;
                    if (DataContext is not ConciliacionComprasViewModel vm) return;
                    // The confirmation is checked first, so with it open over another dialog each
                    // Esc closes only the top one.
                    if (vm.ConfirmAbierto)
                        vm.CancelarConfirmacionCommand.Execute(null);
                    else if (vm.ModalNoInvAbierto)
                        vm.CerrarNoInvCommand.Execute(null);
                    else if (vm.ModalProveedoresAbierto)
                        vm.CerrarProveedoresCommand.Execute(null);
                    else
                        return;
                    e.Handled = true;
                },
                RoutingStrategies.Bubble,
                handledEventsToo: false);

            // Capa y lista de sugerencias (overlay sobre la tabla).
            var capa    = this.FindControl<Canvas>("CapaSugerencias")!;
            var lista   = this.FindControl<Border>("ListaSugerencias")!;

            // Clic en los botones de la grilla y de las sugerencias: se
            // despacha según las clases del botón.
            AddHandler(
                Button.ClickEvent,
                (_, e) =>
                {
                    if (e.Source is not Visual src) return;
                    if (DataContext is not ConciliacionComprasViewModel vm) return;
                    // El botón destino, subiendo desde lo clickeado.
                    var btn = src.GetSelfAndVisualAncestors()
                    .OfType<Button>().FirstOrDefault();
                    if (btn is null) return;

                    // The button's class and its Tag type must both match, otherwise the click
                    // does nothing.
                    if (btn.Classes.Contains("sugerencia")
                    && btn.Tag is SugerenciaConciliacion s)
                        vm.ElegirSugerencia(s);
                    else if (btn.Classes.Contains("mas")
                         && btn.Tag is FilaConciliacion fMas)
                        vm.AgregarProducto(fMas);
                    else if (btn.Classes.Contains("quitar")
                         && btn.Tag is FilaConciliacion fQ)
                        vm.QuitarOReversar(fQ);
                    else if (btn.Classes.Contains("usar-prop")
                         && btn.Tag is FilaConciliacion fP)
                        vm.UsarPropuesta(fP);
                    else if (btn.Classes.Contains("noinv")
                         && btn.Tag is FilaConciliacion fN)
                        vm.PedirNoInventario(fN);
                },
                RoutingStrategies.Bubble);

            // Teclas del buscador de la fila (Enter, Esc, flechas) y Enter del
            // editor de cantidad.
            AddHandler(
                KeyDownEvent,
                (_, e) =>
                {
                    if (DataContext is not ConciliacionComprasViewModel vm) return;
                    if (e.Source is not Visual src) return;
                    var tb = src.GetSelfAndVisualAncestors()
                                .OfType<TextBox>().FirstOrDefault();
                    if (tb?.DataContext is not FilaConciliacion fila) return;

                    if (tb.Classes.Contains("ta-input"))
                    {
                        switch (e.Key)
                        {
                            case Key.Enter:
                                if (vm.SugerenciasVisibles)
                                    vm.ElegirConEnter();
                                // Enter is consumed even with no suggestions open, so it never
                                // reaches the grid.
                                e.Handled = true;
                                break;
                            case Key.Escape:
                                vm.CerrarSugerencias();
                                e.Handled = true;
                                break;
                            case Key.Down or Key.Up:
                                // con las sugerencias cerradas y texto en la
                                // caja, se vuelven a abrir antes de moverse
                                if (!vm.SugerenciasVisibles && fila.BuscarTexto.Trim().Length > 0)
                                    vm.EnfocarBuscador(fila);
                                // Down moves +1 and Up moves -1; the new index is then scrolled
                                // into view.
                                vm.MoverSugerencia(e.Key == Key.Down ? +1 : -1);
                                AlIndice();
                                e.Handled = true;
                                break;
                        }
                    }
                    else if (tb.Classes.Contains("ci-edit") && e.Key == Key.Enter)
                    {
                        // Enter en el editor: aplica y cierra la búsqueda
                        fila.Aplicar(Equals(tb.Tag, "cant"), true);
                        e.Handled = true;
                    }
                },
                RoutingStrategies.Tunnel);

            // Al recibir el foco se arma el editor de la fila y queda el texto
            // seleccionado; al perderlo se aplica lo editado.
            AddHandler(GotFocusEvent, AlGanarFoco, RoutingStrategies.Bubble);
            AddHandler(LostFocusEvent, AlPerderFoco, RoutingStrategies.Bubble);

            // Girar la rueda sobre la tabla cierra las sugerencias abiertas.
            var bandeja = this.FindControl<DataGrid>("TablaBandeja")!;
            bandeja.AddHandler(
                InputElement.PointerWheelChangedEvent,
                (_, _) =>
                {
                    // Tunnel, so this runs before the grid scrolls.
                    if (DataContext is ConciliacionComprasViewModel vm && vm.SugerenciasVisibles)
                        vm.CerrarSugerencias();
                },
                RoutingStrategies.Tunnel);

            // Ordenar por columna (clic en el encabezado): las sugerencias se
            // cierran.
            bandeja.Sorting += (_, _) =>
            {
                if (DataContext is ConciliacionComprasViewModel vm)
                    vm.CerrarSugerencias();
            };

            // Al cambiar la conciliación, las sugerencias abiertas se cierran
            // si la tabla quedó desplazada hacia abajo.
            this.DataContextChanged += (_, _) =>
            {
                if (DataContext is ConciliacionComprasViewModel vm
                    && Raiz.TranslatePoint(new Avalonia.Point(0, -24), this) is { } t
                    && (vm.FiladoraCoords ?? t) is { Y: < -20 } abajo
                    && vm.SugerenciasVisibles)
                    vm.CerrarSugerencias();
            };
        }

        /// <summary>
        /// Al enfocar un editor de la fila: aplica lo pendiente, arma el editor
        /// y deja seleccionado el texto (escribir reemplaza).
        /// </summary>
        private void AlGanarFoco(object? _, FocusChangedEventArgs e)
        {
            // Focus events raised while IniciarEdicion is running return here, so the row is not
            // applied or set up again mid-setup.
            if (armando || DataContext is not ConciliacionComprasViewModel vm) return;
            if (e.Source is not Visual src) return;
            if (src.DataContext is FilaConciliacion fila)
            {
                fila.TopScore = false;
                // A Tag of "cant" marks the quantity editor; any other source applies as the
                // non-quantity case.
                fila.Aplicar(Equals(e.Source is Control c ? c.Tag : null, "cant"));
            }
            // A null editor continues; only an editor explicitly out of edit mode stops here.
            if (vm.Editor is { ModoEdicion: false }) return;

            void FijarSeleccion()
            {
                // By the time the posted call runs, the editor may have left the visual tree; then
                // nothing is set.
                if (!src.IsAttachedToVisualTree()) return;
                if (src.GetValue(TextBox.TextProperty) is string t && t.Length > 0)
                    src.SetValue(TextBox.SelectionStartProperty, 0);
            }
            // Posted at Background so it runs after the focus change and the text binding settle.
            Dispatcher.UIThread.Post(FijarSeleccion, DispatcherPriority.Background);
            if (src.DataContext is FilaConciliacion f)
            {
                armando = true;
                // A Tag of "bulto" starts editing in that mode.
                try { f.IniciarEdicion(Equals((src as Control)?.Tag, "bulto")); }
                finally { armando = false; }
                // el texto llega despues del foco: se reaplica la seleccion
                Dispatcher.UIThread.Post(FijarSeleccion, DispatcherPriority.Background);

                f.PausarDeriva();
            }
        }

        private void AlPerderFoco(object? s, FocusChangedEventArgs e)
        {
            if (e.Source is Control c && c.DataContext is FilaConciliacion fila)
                fila.Aplicar(Equals(c.Tag, "cant"));
        }

        /// <summary>
        /// Clic izquierdo en la caja de cantidad de una fila en edición: el clic
        /// se corta antes de que el foco se mueva y el foco pasa a la vista.
        /// </summary>
        private void ClicEnCasilleroTirante(object? s, PointerPressedEventArgs args)
        {
            var src = args.Source as Control;
            src ??= s as Control;
            var props = args.GetCurrentPoint(this).Properties;
            // Only a left press counts; other buttons fall through to normal handling.
            if (!props.IsLeftButtonPressed) return;

            if (src is not TextBox tb) return;
            if (tb.DataContext is not FilaConciliacion fr) return;
            if (!tb.Classes.Contains("ci-edit") || !Equals(tb.Tag, "cant"))
                return;
            // Rows not in edit mode keep the normal click-to-focus behaviour.
            if (!fr.ModoEdicion) return;

            // Marking the press handled keeps the box from taking focus, and focus moves to the
            // view instead.
            this.Focus();
            args.Handled = true;
        }

        private void BanderitoPalote(object? s, RoutedEventArgs e)
        {
            if (s is CheckBox cb
                && cb.DataContext is FilaConciliacion fila
                && DataContext is ConciliacionComprasViewModel vm)
                vm.QuitarBanderaDe(fila);
        }

        /// <summary>
        /// Trae a la vista la sugerencia marcada después de moverla con las
        /// flechas.
        /// </summary>
        private void AlIndice()
        {
            // A negative index means no suggestion is marked, so there is nothing to scroll to.
            if (DataContext is not ConciliacionComprasViewModel vm || vm.IndiceSugerencia < 0)
                return;
            var items = this.FindControl<ItemsControl>("ItemsSugerencias")!;
            Dispatcher.UIThread.Post(() =>
            {
                // The container only exists once the list has laid it out. If it is not there yet,
                // nothing is scrolled.
                if (items.ContainerFromIndex(vm.IndiceSugerencia) is not Control box)
                    return;
                box.BringIntoView();
            }, DispatcherPriority.Background);
        }
    }
}
