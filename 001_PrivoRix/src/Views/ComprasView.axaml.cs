/*
 * Code-behind for the purchases view that turns key presses and double-taps from its grids and
 * text boxes into calls on the ComprasViewModel held in DataContext. Every handler first checks
 * that DataContext is that view model and does nothing otherwise. Enter adds a purchase line, adds
 * by text or searches invoices. Escape closes one open modal or panel. Double-taps open a detail
 * or invoice, or add the selected search result.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ComprasView : UserControl
{
    private static Action<object>? siiFilaAccion;

    private async void HistorialGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Acts only when a CompraRow is selected, and passes that row to the async command.
        if (DataContext is ComprasViewModel vm && HistorialGrid.SelectedItem is CompraRow row)
            await vm.VerDetalleCommand.ExecuteAsync(row);
    }

    // Enter agrega la línea de compra
    private void AgregarLineaBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        if (DataContext is ComprasViewModel vm)
        {
            vm.AgregarLineaCompraCommand.Execute(null);
            // Enter is marked handled only when the view model is present, so otherwise it keeps
            // bubbling.
            e.Handled = true;
        }
    }

    // Escape cierra el modal o panel abierto
    private void ComprasView_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not ComprasViewModel vm) return;

        // Prioridad: modal superior al panel
        if (vm.EscAbierto)
            vm.EscCerrarCommand.Execute(null);
        else if (vm.SiiAbierto)
            vm.CerrarSiiCommand.Execute(null);
        else if (vm.DescargarAbierto)
            vm.CerrarDescargarFacturasCommand.Execute(null);
        else if (vm.MlAbierto)
            vm.CerrarMercadoLibreCommand.Execute(null);
        else if (vm.MlApareoAbierto)
            vm.CerrarApareoMlCommand.Execute(null);
        else if (vm.ImportAbierto)
            vm.CerrarImportCommand.Execute(null);
        else if (vm.AbonoAbierto)
            vm.CerrarAbonoCommand.Execute(null);
        else if (vm.DetalleCompraAbierto)
            vm.CerrarDetalleCompraCommand.Execute(null);
        else if (vm.FdAbierto)
            vm.CerrarFacturaCommand.Execute(null);
        else
            return;

        // Reached only when something was closed, so an unused Escape stays unhandled.
        e.Handled = true;
    }

    /// Enter en el buscador: agrega por texto.
    private void AddBuscarBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        if (DataContext is ComprasViewModel vm)
        {
            vm.AgregarPorTexto();
            e.Handled = true;
        }
    }

    private void FacturasGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ComprasViewModel vm) return;
        // Passes only the invoice Id, not the item itself.
        if (FacturasGrid.SelectedItem is FacturaCompraItem f)
            vm.VerFactura(f.Id);
    }

    private void FacturaBuscarEnter(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        if (DataContext is ComprasViewModel vm)
        {
            vm.BuscarFacturasCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void SiiFila_Click(object? fila)
    {
        if (DataContext is not ComprasViewModel vm) return;
        // Any argument that is not a DocSiiItem, including null, is ignored.
        if (fila is DocSiiItem it)
            vm.AlternarSii(it);
    }

    private void TryAdd_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Adds the view model's current ResultadoSel rather than the tapped element, and does
        // nothing when no result is selected.
        if (DataContext is ComprasViewModel vm && vm.ResultadoSel != null)
            vm.AgregarResultado(vm.ResultadoSel);
    }
}
