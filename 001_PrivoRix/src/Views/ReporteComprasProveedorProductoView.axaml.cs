/*
 * Forwards taps on the summary and detail tables to the view model, acting on each table's
 * currently selected row.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteComprasProveedorProductoView : UserControl
{
    private void OnRowTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ReporteComprasProveedorProductoViewModel vm) return;
        // Summary rows whose TieneAccion is false are ignored, so only actionable rows reach
        // Tocar.
        if (TablaResumen.SelectedItem is FilaCompraProvProd fila && fila.TieneAccion)
            vm.Tocar(fila);
    }

    private void OnDetalleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ReporteComprasProveedorProductoViewModel vm) return;
        // A tap with no detail row selected does nothing.
        if (TablaDetalle.SelectedItem is LineaCompraProvProd ln)
            vm.VerDocumento(ln);
    }
}
