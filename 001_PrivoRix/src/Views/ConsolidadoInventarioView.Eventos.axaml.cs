/*
 * Routes clicks and keystrokes in the inventory view to commands on its view model, and scrolls or
 * focuses controls when that view model reports changes. Handlers added with AddHandler on the
 * control itself catch bubbled button clicks and Escape presses from anywhere inside it, while
 * per-textbox handlers map Enter to search or save. Each handler reads DataContext when the event
 * fires, so nothing happens until a ConsolidadoInventarioViewModel is assigned.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConsolidadoInventarioView : UserControl
{
    public ConsolidadoInventarioView()
    {
        // InitializeComponent must run first so the FindControl lookups below can resolve the
        // named controls; the ! operators assume each exists.
        InitializeComponent();

        // Clic en el lápiz o la lupa de la tabla
        this.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual v) return;
            if (DataContext is not ConsolidadoInventarioViewModel vm) return;
            // The click source can be a visual nested inside the button, so the nearest Button at
            // or above it is taken and its Tag must carry the row.
            var boton = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton?.Tag is not ConsolidadoRow fila) return;
            // The button's style class selects the action; a tagged button with neither class does
            // nothing.
            if (boton.Classes.Contains("accion-lapiz")) vm.LapizFila(fila);
            else if (boton.Classes.Contains("accion-lupa")) vm.VerMovimientos(fila);
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Enter en las cajas de búsqueda dispara el filtro correspondiente
        this.FindControl<TextBox>("CodigoBox")!.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is ConsolidadoInventarioViewModel vm)
                vm.BuscarCommand.Execute(null);
        };
        this.FindControl<TextBox>("ProductoKdxBox")!.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is ConsolidadoInventarioViewModel vm)
                vm.BuscarKardexCommand.Execute(null);
        };

        // En el modal de edición, Enter en cualquiera de los 3 campos guarda
        foreach (var nombre in new[] { "EdProductoBox", "EdStockBox", "EdPrecioBox" })
            this.FindControl<TextBox>(nombre)!.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter || DataContext is not ConsolidadoInventarioViewModel vm) return;
                vm.GuardarEdicionCommand.Execute(null);
                // Marking the key handled stops it bubbling on to ancestor handlers.
                e.Handled = true;
            };

        // Escape cierra el modal de edición o el de movimientos, si está abierto
        this.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not ConsolidadoInventarioViewModel vm) return;
            // The edit modal is checked first, so if both flags are true one Escape closes only
            // the edit modal.
            if (vm.ModalEdicionAbierto) { vm.CancelarEdicionCommand.Execute(null); e.Handled = true; }
            else if (vm.ModalMovAbierto) { vm.CerrarMovimientosCommand.Execute(null); e.Handled = true; }
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Reacciones del VM: scroll a la fila enfocada y foco+seleccionado del stock.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not ConsolidadoInventarioViewModel vm) return;
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ConsolidadoInventarioViewModel.FilaEnfocada) && vm.FilaEnfocada != null)
                {
                    var grid = this.FindControl<DataGrid>("TablaConsolidado")!;
                    var fila = vm.FilaEnfocada;
                    // The row is captured before posting, so the deferred scroll targets the row
                    // that was focused at change time.
                    Dispatcher.UIThread.Post(() => grid.ScrollIntoView(fila, null));
                }
                if (e.PropertyName == nameof(ConsolidadoInventarioViewModel.FilaEdicion) && vm.FilaEdicion != null)
                {
                    // Background priority runs after higher-priority work such as layout of the
                    // newly opened modal, before the box is focused.
                    Dispatcher.UIThread.Post(() =>
                    {
                        var box = this.FindControl<TextBox>("EdStockBox");
                        if (box == null) return;
                        box.Focus();
                        // Selecting all lets typing replace the current stock value.
                        box.SelectAll();
                    }, DispatcherPriority.Background);
                }
            };
        };
    }
}
