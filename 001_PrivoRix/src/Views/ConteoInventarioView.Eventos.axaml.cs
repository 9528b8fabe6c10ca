/*
 * Connects clicks and keys in the inventory count view to its view model, and moves focus when the
 * view model asks. A single bubbling click handler finds the button that was pressed and picks the
 * view model call from the type of that button's Tag. Enter and Escape on the search box and the
 * three edit boxes run commands. A view-level Escape handler closes the finish confirmation or
 * clears the selection. Each DataContext change moves the focus subscriptions to the new view
 * model, and every focus change is posted at Background priority.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.ComponentModel;
using System.Linq;

namespace PrivoRix.Views;

public partial class ConteoInventarioView : UserControl
{
    private ConteoInventarioViewModel? _vm;

    public ConteoInventarioView()
    {
        InitializeComponent();
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual origen || DataContext is not ConteoInventarioViewModel vm)
            {
                return;
            }
            // The click source can be an inner element of the button, such as its text, so the
            // search walks up from the source itself to the nearest Button.
            var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton?.Tag is ResultadoConteoRow fila)
            {
                vm.ElegirResultado(fila);
            }
            else if (boton?.Tag is ContadoRow chip)
            {
                vm.ElegirContado(chip);
            }
        }, RoutingStrategies.Bubble);

        // Enter en el buscador busca de verdad.
        Buscador.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is ConteoInventarioViewModel vm)
            {
                e.Handled = true;
                vm.BuscarAhora();
            }
        };

        // Enter en una caja ES guardar; Esc quita la selección (y con ella la tarjeta).
        foreach (string nombreCaja in new[] { "CajaContado", "CajaMerma", "CajaNota" })
        {
            // The three boxes must exist under these names; if one is missing, the KeyDown
            // subscription on the next line throws.
            var c = this.FindControl<TextBox>(nombreCaja)!;
            c.KeyDown += (_, e) =>
            {
                if (DataContext is not ConteoInventarioViewModel vm)
                {
                    return;
                }
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    vm.GuardarConteoCommand.Execute(null);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    vm.CancelarSeleccionCommand.Execute(null);
                }
            };
        }

        // Esc global: cierra la confirmación de cierre o, si no está abierta,
        // quita la selección, sin tener que pasar por las cajas.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not ConteoInventarioViewModel vm)
            {
                return;
            }
            if (vm.ModalFinalizarAbierto)
            {
                vm.VolverFinalizarCommand.Execute(null);
            }
            else if (vm.HaySeleccion)
            {
                vm.CancelarSeleccionCommand.Execute(null);
            }
            else
            {
                // Escape with nothing to close stays unhandled, so it keeps bubbling to parent
                // controls.
                return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        DataContextChanged += (_, _) =>
        {
            // The old view model is unhooked first; otherwise it could still move focus in this
            // view and would keep holding a reference to it.
            if (_vm != null)
            {
                _vm.EnfocarCantidad -= AlEnfocarCantidad;
                _vm.EnfocarBuscador -= AlEnfocarBuscador;
                _vm.PropertyChanged -= AlCambiarVm;
            }
            _vm = DataContext as ConteoInventarioViewModel;
            if (_vm != null)
            {
                _vm.EnfocarCantidad += AlEnfocarCantidad;
                _vm.EnfocarBuscador += AlEnfocarBuscador;
                _vm.PropertyChanged += AlCambiarVm;
            }
        };
    }

    private void AlCambiarVm(object? sender, PropertyChangedEventArgs e)
    {
        // Only the opening of the modal moves focus; closing it does nothing here.
        if (e.PropertyName == nameof(ConteoInventarioViewModel.ModalFinalizarAbierto)
            && _vm?.ModalFinalizarAbierto == true)
        {
            // Posting lets pending higher-priority work, such as the layout that shows the modal,
            // finish before focusing.
            Dispatcher.UIThread.Post(() =>
                this.FindControl<TextBox>("CajaHallazgos")?.Focus(), DispatcherPriority.Background);
        }
    }

    // BringIntoView primero y el foco después, los dos en la misma pasada.
    private void AlEnfocarCantidad() => Dispatcher.UIThread.Post(() =>
    {
        if (this.FindControl<Border>("PanelProducto") is { } panel)
        {
            panel.BringIntoView();
        }
        if (this.FindControl<TextBox>("CajaContado") is { } c)
        {
            c.Focus();
            // Selecting all means typing replaces the previous count instead of appending to it.
            c.SelectAll();
        }
    }, DispatcherPriority.Background);

    private void AlEnfocarBuscador() => Dispatcher.UIThread.Post(() =>
    {
        if (this.FindControl<TextBox>("Buscador") is { } b)
        {
            b.BringIntoView();
            b.Focus();
        }
    }, DispatcherPriority.Background);
}
