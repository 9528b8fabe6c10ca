/*
 * Wires the cost table's pointer and keyboard behavior to the view model: a chevron button or a
 * tap elsewhere on a row opens that row's detail, Enter walks focus through "costo" text boxes,
 * Escape closes the open dialog, and opening the detail focuses its first cost field. Each handler
 * reads DataContext when the event fires, so nothing runs without a CostosOtViewModel.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CostosOtView : UserControl
{
    public CostosOtView()
    {
        InitializeComponent();

        // Chevron derecho: el botón abre el detalle de la fila indicada en su Tag.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not CostosOtViewModel vm) return;
            // The source may be an inner visual of the button, such as its icon, so the nearest
            // Button is found by climbing.
            var boton = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton == null) return;
            if (boton.Classes.Contains("chev") && boton.Tag is CostoFilaVm f1)
                vm.AbrirDetalle(f1);
        }, RoutingStrategies.Bubble);

        // Clic (o toque) en cualquier parte de la fila -> abrir detalle
        TablaCostos.Tapped += (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not CostosOtViewModel vm) return;
            var ancestros = v.GetSelfAndVisualAncestors().ToList();
            // Taps inside buttons, checkboxes or text boxes are left to those controls, so a
            // chevron click does not open the detail a second time here.
            if (ancestros.OfType<Button>().Any() || ancestros.OfType<CheckBox>().Any()
                || ancestros.OfType<TextBox>().Any()) return;
            // The row is the nearest ancestor whose DataContext is a CostoFilaVm.
            var fila = ancestros.OfType<Control>()
                .Select(c => c.DataContext).OfType<CostoFilaVm>().FirstOrDefault();
            if (fila != null) vm.AbrirDetalle(fila);
        };

        // Navegación en la grilla con Enter: saltar a la celda siguiente
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Tunnel routing lets this handler see Enter before the TextBox itself does.
            if (e.Key != Key.Enter || e.Source is not TextBox tb
                || !tb.Classes.Contains("costo")) return;
            var raiz = tb.GetVisualAncestors().OfType<ItemsControl>().FirstOrDefault();
            if (raiz == null) return;
            // Cells are taken in visual order inside the nearest ItemsControl; with three cells,
            // Enter in the second focuses the third.
            var celdas = raiz.GetVisualDescendants().OfType<TextBox>()
                .Where(t => t.Classes.Contains("costo")).ToList();
            int i = celdas.IndexOf(tb);
            if (i >= 0 && i + 1 < celdas.Count)
            {
                celdas[i + 1].Focus();
                celdas[i + 1].SelectAll();
            }
            // Enter is consumed even in the last cell, where focus stays put.
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // Escape cierra: primero un diálogo de filtro abierto, luego el detalle
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not CostosOtViewModel vm) return;
            // The filter confirmation is closed before the detail, so one Escape closes only the
            // topmost.
            if (vm.ConfirmAbierto) vm.CancelarFiltroCommand.Execute(null);
            else if (vm.DetalleAbierto) vm.CerrarDetalleCommand.Execute(null);
            else return;
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Al abrir el detalle, enfocar el primer campo de costo del modal
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not CostosOtViewModel vm) return;
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CostosOtViewModel.DetalleAbierto)
                    && vm.DetalleAbierto)
                {
                    // Posting at Background priority runs the search after higher-priority queued
                    // work, so the modal's fields can be present first.
                    Dispatcher.UIThread.Post(() =>
                    {
                        var primero = LineasModal.GetVisualDescendants().OfType<TextBox>()
                            .FirstOrDefault(t => t.Classes.Contains("costo"));
                        if (primero != null)
                        {
                            primero.Focus();
                            primero.SelectAll();
                        }
                        else ModalDetalle.Focus();
                    }, DispatcherPriority.Background);
                }
            };
        };
    }
}
