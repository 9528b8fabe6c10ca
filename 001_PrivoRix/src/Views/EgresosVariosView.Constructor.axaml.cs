/*
 * Routes input on this expenses view to its view model. Escape closes one open panel per press,
 * button clicks bubbling up from rows are dispatched by class and Tag, and double-tapping a grid
 * row calls VerBoleta. Every handler does nothing unless DataContext is an EgresosVariosViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class EgresosVariosView : UserControl
{
    public EgresosVariosView()
    {
        // Must run before the DoubleTapped subscription, which uses the TablaEgresos control it
        // sets up.
        InitializeComponent();

        // Handler global de Escape: cierra el panel abierto.
        // Sólo aplica si hay un panel abierto.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            if (DataContext is not EgresosVariosViewModel vm) return;

            // Prioridad: Abono > Detalle > Ingreso.
            if (vm.AbonoAbierto) vm.CerrarAbonoCommand.Execute(null);
            else if (vm.DetalleAbierto) vm.CerrarDetalleCommand.Execute(null);
            else if (vm.IngresoAbierto) vm.CerrarIngresoCommand.Execute(null);
            else return;

            // Marked handled only when a panel was closed, so Escape with no panel open still
            // reaches other handlers.
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Botones Ver boleta / Visar en la lista — rutean por DataContext.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            if (DataContext is not EgresosVariosViewModel vm) return;
            // The source may be content inside the button, so the nearest Button ancestor is used.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (btn is null) return;
            if (btn.Classes.Contains("ver-boleta") && btn.Tag is EgresoRow ver) vm.VerBoleta(ver);
            if (btn.Classes.Contains("visar-boleta") && btn.Tag is EgresoRow visar) vm.VisarEgreso(visar.Id);
        }, RoutingStrategies.Bubble);

        // Doble-click en una fila: abre la boleta.
        TablaEgresos.DoubleTapped += (_, e) =>
        {
            if (DataContext is not EgresosVariosViewModel vm) return;
            if (e.Source is not Visual v) return;
            // Taps landing on a row button are skipped, so double-clicking a button doesn't also
            // open the row.
            if (v.GetSelfAndVisualAncestors().OfType<Button>().Any()) return;
            var row = v.GetSelfAndVisualAncestors().OfType<DataGridRow>().FirstOrDefault();
            if (row?.DataContext is EgresoRow eg) vm.VerBoleta(eg);
        };
    }
}
