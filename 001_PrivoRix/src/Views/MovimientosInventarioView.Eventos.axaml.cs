using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class MovimientosInventarioView : UserControl
    {
        public MovimientosInventarioView()
        {
            InitializeComponent();

            // Esc cancela el diálogo de confirmación de guardado mientras está
            // abierto.
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Escape is only consumed while the save confirmation is open; otherwise it keeps
                // bubbling. Escape typed in the search box never gets here, because the box's
                // tunnel handler marks it handled first.
                if (e.Key != Key.Escape || DataContext is not MovimientosInventarioViewModel vm) return;
                if (vm.ConfirmAbierto)
                {
                    vm.CancelarGuardarCommand.Execute(null);
                    e.Handled = true;
                }
            }, Avalonia.Interactivity.RoutingStrategies.Bubble);

            var buscador = this.FindControl<TextBox>("BuscadorBox")!;
            var lista = this.FindControl<ListBox>("ListaSugerencias")!;

            // El buscador hace de combobox con typeahead: ?/? navegan la lista,
            // Intro escoge lo resaltado, Esc cierra.
            buscador.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (DataContext is not MovimientosInventarioViewModel vm) return;
                // Tunnel routing lets these keys reach the view model before the TextBox handles
                // them itself (Up/Down would move the caret). Any other key falls through to
                // normal typing.
                switch (e.Key)
                {
                    case Key.Down:
                        vm.MoverSugerencia(1);
                        e.Handled = true;
                        break;
                    case Key.Up:
                        vm.MoverSugerencia(-1);
                        e.Handled = true;
                        break;
                    case Key.Enter:
                        vm.ElegirConEnter();
                        e.Handled = true;
                        break;
                    case Key.Escape:
                        vm.CerrarSugerencias();
                        e.Handled = true;
                        break;
                }
            }, RoutingStrategies.Tunnel);

            // Clic en una sugerencia elige ese art?culo.
            lista.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
            {
                if (DataContext is not MovimientosInventarioViewModel vm) return;
                // The pointer source is usually a visual inside the item, so walk up to the
                // ListBoxItem. The handler also receives releases that were already marked
                // handled.
                if (e.Source is Avalonia.Visual src &&
                    src.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()
                       is { } item && item.DataContext is SugerenciaMov sug)
                {
                    vm.ElegirSugerencia(sug);
                }
            }, RoutingStrategies.Bubble, handledEventsToo: true);

            // Quitar la relación de un origen. Enganchado al padre por bubbling
            // para capturar el Click de cualquier Button.quitar-origen.
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Avalonia.Visual src) return;
                if (DataContext is not MovimientosInventarioViewModel vm) return;
                // The click source may be content inside the button. The row to remove travels in
                // the button's Tag.
                if (src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault() is { } btn
                    && btn.Classes.Contains("quitar-origen")
                    && btn.Tag is OrigenMovRow row)
                {
                    vm.QuitarOrigen(row);
                }
            }, RoutingStrategies.Bubble);

            // Normalizar la cantidad de un origen al perder el foco. Bubbling
            // único en el padre.
            AddHandler(InputElement.LostFocusEvent, (_, e) =>
            {
                // Only quantity boxes whose DataContext is an origin row are normalized; every
                // other lost focus is ignored.
                if (e.Source is TextBox tb && tb.DataContext is OrigenMovRow row
                    && tb.Classes.Contains("qty-origen"))
                {
                    row.Normalizar();
                }
            }, RoutingStrategies.Bubble);

            // Intro en la cabecera (n?mero o detalle) lanza el filtro sin
            // tener que pulsar el bot?n Filtrar.
            foreach (var nombreBox in new[] { "NumMovBox", "DetalleFiltroBox" })
            {
                this.FindControl<TextBox>(nombreBox)!.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Enter && DataContext is MovimientosInventarioViewModel vm)
                        vm.FiltrarCommand.Execute(null);
                };
            }

            // Cuando el ViewModel pide el foco para el buscador
            // (PedirFocoBuscador), el buscador lo recibe.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is not MovimientosInventarioViewModel vm) return;
                // The focus is posted to the dispatcher so it runs after the current property
                // change has finished.
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(MovimientosInventarioViewModel.PedirFocoBuscador))
                        Avalonia.Threading.Dispatcher.UIThread.Post(
                            () => buscador.Focus());
                };
            };

            // Al abrir la pantalla el focus va al buscador (no a la tabla), y
            // desde ah? la navegaci?n es con el teclado.
            AttachedToVisualTree += (_, _) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => buscador.Focus(),
                    Avalonia.Threading.DispatcherPriority.Background);
        }
    }
}
