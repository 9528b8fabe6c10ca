/*
 * Escape closes one open panel per key press, trying the abono panel, then detalle, then ingreso.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EgresosVariosView : UserControl
{
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not EgresosVariosViewModel vm) return;
        // Only one panel closes per press, so further presses close the rest in this order;
        // marking the event handled keeps Escape from passing on.
        if (vm.AbonoAbierto)   { vm.CerrarAbonoCommand.Execute(null);   e.Handled = true; return; }
        if (vm.DetalleAbierto) { vm.CerrarDetalleCommand.Execute(null); e.Handled = true; return; }
        if (vm.IngresoAbierto) { vm.CerrarIngresoCommand.Execute(null); e.Handled = true; return; }
    }
}
