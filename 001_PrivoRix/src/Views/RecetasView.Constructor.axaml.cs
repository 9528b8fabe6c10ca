/*
 * Routes input in the recipes view to the RecetasViewModel held in DataContext, which does the
 * actual work. Escape is caught at the view level to close the tree panel or the modal. Two search
 * boxes handle arrow, Enter and Escape keys, and their suggestion lists pick items on pointer
 * release. A single Click handler dispatches row buttons by style class and Tag, and a focus
 * request from the view model moves focus to the ingredient search box.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class RecetasView : UserControl
{
    public RecetasView()
    {
        InitializeComponent();
        // Tunnel routing sees Escape before any child does. The tree panel closes before the
        // modal, and when neither is open the key stays unhandled so children still get it.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not RecetasViewModel vm) return;
            if (vm.ArbolAbierto) vm.CerrarArbolCommand.Execute(null);
            else if (vm.ModalAbierto) vm.CerrarModalCommand.Execute(null);
            else return;
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // If a name is absent from the XAML, FindControl yields null and the handler attachments
        // below fail.
        var tabla = this.FindControl<DataGrid>("TablaRecetas")!;
        var buscadorInsumo = this.FindControl<TextBox>("BuscadorInsumo")!;
        var listaInsumos = this.FindControl<ListBox>("ListaSugerencias")!;
        var buscadorElab = this.FindControl<TextBox>("BuscadorElaborado")!;
        var listaElab = this.FindControl<ListBox>("ListaElaborado")!;
        buscadorInsumo.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (DataContext is not RecetasViewModel vm) return;
            switch (e.Key)
            {
                case Key.Down: vm.MoverSugerencia(1); e.Handled = true; break;
                case Key.Up: vm.MoverSugerencia(-1); e.Handled = true; break;
                case Key.Enter: vm.ElegirConEnter(); e.Handled = true; break;
                // This only runs when the view-level Escape handler left the key unhandled, that
                // is, with no tree or modal open.
                case Key.Escape: vm.CerrarSugerencias(); e.Handled = true; break;
            }
        }, RoutingStrategies.Bubble);
        listaInsumos.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (DataContext is not RecetasViewModel vm) return;
            // Walking up to the enclosing ListBoxItem means a release on any inner element still
            // picks that item's SugerenciaMov.
            if (e.Source is Avalonia.Visual v && v.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()?.DataContext is SugerenciaMov m)
                vm.ElegirInsumo(m);
        }, RoutingStrategies.Tunnel, true);  // handledEventsToo: el clic se consume en el ListBox
        buscadorElab.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (DataContext is not RecetasViewModel vm) return;
            // Enter takes the first suggestion, and only when the list is non-empty. Escape
            // empties the list.
            if (e.Key == Key.Enter && vm.SugerenciasElaborado.Count > 0) { vm.ElegirElaborado(vm.SugerenciasElaborado[0]); e.Handled = true; }
            if (e.Key == Key.Escape) { vm.SugerenciasElaborado.Clear(); e.Handled = true; }
        }, RoutingStrategies.Bubble);
        listaElab.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (DataContext is not RecetasViewModel vm) return;
            if (e.Source is Avalonia.Visual v && v.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()?.DataContext is SugerenciaMov m)
                vm.ElegirElaborado(m);
        }, RoutingStrategies.Tunnel, true);  // handledEventsToo: el clic se consume en el ListBox
        // The class is checked before the Tag type, and the first matching pair wins.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual v || DataContext is not RecetasViewModel vm) return;
            var button = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (button is null) return;
            if (button.Classes.Contains("accion-editar") && button.Tag is RecetaRow r) vm.Editar(r);
            else if (button.Classes.Contains("accion-alternar") && button.Tag is RecetaRow ra) vm.AlternarActiva(ra);
            else if (button.Classes.Contains("accion-arbol") && button.Tag is RecetaRow ar) vm.VerArbol(ar);
            else if (button.Classes.Contains("quitar-linea") && button.Tag is LineaRecetaRow ln) vm.QuitarLinea(ln);
            else if (button.Classes.Contains("quitar-sub") && button.Tag is SubproductoRow su) vm.QuitarSubproducto(su);
            else if (button.Classes.Contains("elegir-sub") && button.Tag is SugerenciaMov mov) vm.ElegirSubproducto(mov);
            else if (button.Classes.Contains("volver-version") && button.Tag is VersionRecetaRow ver) vm.VolverAVersion(ver);
        }, RoutingStrategies.Bubble);
        tabla.DoubleTapped += (_, e) =>
        {
            if (DataContext is not RecetasViewModel vm || e.Source is not Avalonia.Visual v) return;
            // Double taps outside a row, such as on headers, find no RecetaRow and are ignored.
            if (v.GetSelfAndVisualAncestors().OfType<DataGridRow>().FirstOrDefault()?.DataContext is RecetaRow r)
                vm.Editar(r);
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not RecetasViewModel vm) return;
            vm.PropertyChanged += (_, ev) =>
            {
                if (ev.PropertyName == nameof(RecetasViewModel.PedirFocoBuscador))
                    Dispatcher.UIThread.Post(() => buscadorInsumo.Focus());
            };
        };
    }
}
