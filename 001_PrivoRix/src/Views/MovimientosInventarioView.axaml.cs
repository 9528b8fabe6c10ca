/*
 * Routes keyboard and pointer input from the inventory-movements view to its view model. Escape
 * cancels an open save confirmation, search-box keys drive the suggestion list, a click picks a
 * suggestion, and Enter runs the filter. Every handler does nothing unless DataContext is the view
 * model.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MovimientosInventarioView : UserControl
{
    private void OnPreviewKeyDown(object? s, KeyEventArgs e)
    {
        // With no confirmation open, Escape is left unhandled so other handlers still receive it.
        if (e.Key != Key.Escape) return;
        if (DataContext is not MovimientosInventarioViewModel vm) return;

        // Prioridad: modal de confirmacion (cancelar guardado).
        if (vm.ConfirmAbierto)
        {
            vm.CancelarGuardarCommand.Execute(null);
            e.Handled = true;
            return;
        }
    }

    private void OnBuscadorKey(object? s, KeyEventArgs e)
    {
        if (DataContext is not MovimientosInventarioViewModel vm) return;

        switch (e.Key)
        {
            case Key.Down:
                // +1 and -1 step the highlighted suggestion, and marking the key handled stops it
                // from routing further.
                vm.MoverSugerencia(+1);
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
    }

    private void OnSugerenciaClick(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not MovimientosInventarioViewModel vm) return;
        // The click source can be a visual nested inside the item template, so its ancestors are
        // walked up to the enclosing ListBoxItem.
        if (e.Source is not Visual visual) return;
        var item = visual.GetSelfAndVisualAncestors()
                         .OfType<ListBoxItem>().FirstOrDefault();
        // Clicks outside any item, or on an item whose data is not a suggestion, do nothing.
        if (item?.DataContext is SugerenciaMov s) vm.ElegirSugerencia(s);
    }

    // Enter -> Filtrar
    private void OnKeyDown(object? s, KeyEventArgs e)
    {
        // Enter is not marked handled here, so it keeps routing after the filter runs.
        if (e.Key == Avalonia.Input.Key.Enter &&
            this.DataContext is PrivoRix.ViewModels.MovimientosInventarioViewModel vm)
            vm.FiltrarCommand.Execute(null);
    }
}
