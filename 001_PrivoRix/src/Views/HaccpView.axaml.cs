/*
 * Pressing Escape in TablaPeligros closes one open panel on the HaccpViewModel, checking
 * PelAbierto, then PccAbierto, then DesvAbierta.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace PrivoRix.Views;

public partial class HaccpView : UserControl
{
    private void TablaPeligros_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not ViewModels.HaccpViewModel vm) return;
        if (vm.PelAbierto) { vm.PelAbierto = false; }
        else if (vm.PccAbierto) { vm.PccAbierto = false; }
        else if (vm.DesvAbierta) { vm.DesvAbierta = false; }
        else { return; }  // Ninguno abierto → no hacer nada
        // Handled is set only when a panel was closed, so an unused Escape still reaches other
        // handlers.
        e.Handled = true;
    }
}
