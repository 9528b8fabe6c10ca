/*
 * Wires the production view's keyboard and mouse input to its ProduccionViewModel, which each
 * handler checks for as DataContext at event time before doing anything. Two search boxes each
 * pair with a suggestion list: keys in a box steer or pick suggestions, and a click on a list item
 * picks that item. View-level handlers send Enter to whichever modal is open and send row-button
 * clicks to view-model actions by class and Tag. The view model can also ask for the main search
 * box to get focus back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class ProduccionView : UserControl
    {
        public ProduccionView()
        {
            InitializeComponent();

            // Teclado + selección del buscador multi-modelo.
            var buscador = this.FindControl<TextBox>("BuscadorBox")!;
            var lista = this.FindControl<ListBox>("ListaSugerencias")!;
            var buscadorProg = this.FindControl<TextBox>("BuscadorProg")!;
            var listaProg = this.FindControl<ListBox>("ListaProg")!;

            // Tunnel routing runs this before the TextBox acts on the key, so marking it handled
            // also keeps Enter from reaching the view-level Enter handler below.
            buscador.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (DataContext is not ProduccionViewModel vm) return;
                switch (e.Key)
                {
                    case Key.Down:
                        vm.MoverSugerencia(1); e.Handled = true; break;
                    case Key.Up:
                        vm.MoverSugerencia(-1); e.Handled = true; break;
                    case Key.Enter:
                        vm.ElegirConEnter(); e.Handled = true; break;
                    case Key.Escape:
                        vm.CerrarSugerencias(); e.Handled = true; break;
                }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            // handledEventsToo keeps this running even if the ListBox already marked the release
            // handled; walking up from the clicked visual to its ListBoxItem finds the suggestion
            // wherever inside the item the click landed.
            lista.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
            {
                if (DataContext is not ProduccionViewModel vm) return;
                if (e.Source is Visual v && v.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault() is { } item
                    && item.DataContext is SugerenciaMov s)
                    vm.ElegirSugerencia(s);
            }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);

            // Buscador de programa (solo Enter y clic).
            buscadorProg.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (DataContext is not ProduccionViewModel vm) return;
                if (e.Key == Key.Enter) { vm.ElegirProgConEnter(); e.Handled = true; }
                // Escape here empties the program suggestions collection directly rather than
                // calling a view-model method.
                if (e.Key == Key.Escape) { vm.ProgSugerencias.Clear(); e.Handled = true; }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            listaProg.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
            {
                if (DataContext is not ProduccionViewModel vm) return;
                if (e.Source is Visual v && v.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault() is { } item
                    && item.DataContext is SugerenciaMov s)
                    vm.ElegirProgSugerencia(s);
            }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);

            // Enter con un modal abierto: en el de fecha, "Seguir corrigiendo"; en los demás, cerrar o cancelar.
            AddHandler(KeyDownEvent, (_, e) =>
            {
                // Only one modal is acted on per press, checked in this order, so the date
                // confirmation wins when several flags are true; if none is open the key stays
                // unhandled.
                if (e.Key != Key.Enter || DataContext is not ProduccionViewModel vm) return;
                if (vm.PedidosDia.ConfirmFechaAbierto) vm.PedidosDia.SeguirEditandoCommand.Execute(null);
                else if (vm.ImprimirAbierto) vm.CerrarImprimirCommand.Execute(null);
                else if (vm.ConfirmGenerarAbierto) vm.CancelarGenerarCommand.Execute(null);
                else if (vm.ConfirmAbierto) vm.CancelarGuardarCommand.Execute(null);
                else if (vm.ModalProgramaAbierto) vm.CerrarProgramaCommand.Execute(null);
                else return;
                e.Handled = true;
            }, RoutingStrategies.Bubble);

            // Quitar/editar por Tag (line-formas idiom; sin comandos parametrizados).
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Visual src || DataContext is not ProduccionViewModel vm) return;
                // A click inside a button's content reports an inner visual as source, so the
                // nearest Button ancestor is looked up; its class picks the action and its Tag
                // must hold the matching row type or nothing happens.
                var btn = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                if (btn == null) return;
                if (btn.Classes.Contains("quitar-linea") && btn.Tag is LineaProdRow l) vm.QuitarLinea(l);
                else if (btn.Classes.Contains("quitar-prog") && btn.Tag is ProgramaLineaRow pl) vm.QuitarProgLinea(pl);
                else if (btn.Classes.Contains("editar-programa") && btn.Tag is ProgramaClienteRow pc) vm.ElegirClientePrograma(pc);
            }, RoutingStrategies.Bubble, handledEventsToo: false);

            // Pedido del vm de devolver el foco (tras confirmar un modal).
            DataContextChanged += (_, _) =>
            {
                if (DataContext is not ProduccionViewModel vm) return;
                // A subscription is added each time a ProduccionViewModel becomes the DataContext;
                // only the property name is checked, not its value.
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ProduccionViewModel.PedirFocoBuscador))
                        Dispatcher.UIThread.Post(() => buscador.Focus());
                };
            };

            // Foco al buscador al abrir (render completo, como LineaFormas).
            AttachedToVisualTree += (_, _) =>
                Dispatcher.UIThread.Post(() => buscador.Focus(), DispatcherPriority.Background);
        }
    }
}
