/*
 * Routes user input from this view to the FlotaTerrenoViewModel in DataContext along three paths:
 * one bubbling click handler that dispatches template-defined row buttons by Tag type and style
 * class, a double-tap on the vehicle grid that edits the selected vehicle, and an Escape key
 * handler. Each path does nothing while DataContext is not that view model.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class FlotaTerrenoView : UserControl
{
    public FlotaTerrenoView()
    {
        InitializeComponent();

        // Botones de las tablas de la flota (definidos por plantilla): un
        // manejador compartido resuelve el botón y la fila.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            Visual? src = e.Source as Visual;
            if (src is null || DataContext is not FlotaTerrenoViewModel vm)
                return;
            // Walks up from the click source, which may be content inside the button, and takes
            // the nearest Button.
            Button? btn = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (btn?.Tag is null)
                return;

            switch (btn.Tag)
            {
                case VehiculoRow ve when btn.Classes.Contains("ve-editar"):
                    vm.EditarVehiculo(ve);
                    break;
                case KmRow km when btn.Classes.Contains("km-quitar"):
                    vm.PedirQuitarKm(km);
                    break;
                case MantencionRow mt when btn.Classes.Contains("mt-quitar"):
                    vm.PedirQuitarMant(mt);
                    break;
                // MantencionRow matches two cases, so the class decides: a row tagged with
                // "mt-editar" skips the removal case and lands here.
                case MantencionRow mt when btn.Classes.Contains("mt-editar"):
                    vm.EditarMant(mt);
                    break;
                case InsumoFlotaRow ins when btn.Classes.Contains("in-quitar"):
                    vm.QuitarInsumo(ins);
                    break;
                case PlanFlotaRow pl when btn.Classes.Contains("pl-editar"):
                    vm.EditarPlan(pl);
                    break;
                case CierreFlotaRow ci when btn.Classes.Contains("ci-reabrir"):
                    vm.PedirReabrir(ci);
                    break;
                default:
                    // Unmatched tag and class pairs leave the event unhandled, so it keeps
                    // bubbling.
                    return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        var tabla = this.FindControl<DataGrid>("TablaVehiculos");
        // Without a grid named TablaVehiculos, double-tap editing is simply not wired.
        if (tabla is not null)
            tabla.DoubleTapped += (_, _) =>
            {
                if (tabla.SelectedItem is VehiculoRow ve && DataContext is FlotaTerrenoViewModel vm)
                    vm.EditarVehiculo(ve);
            };

        // Esc cierra de a un paso lo que esté arriba.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Handled only when CerrarLoDeArriba reports it closed something, so an idle Escape
            // still propagates.
            if (e.Key == Key.Escape && DataContext is FlotaTerrenoViewModel vm
                && vm.CerrarLoDeArriba())
                e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
