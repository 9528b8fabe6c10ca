/*
 * Escape in a text box closes the view model's open step panel, or else its open audit panel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MejoraContinuaView : UserControl
{
    private void TxtSNPaso_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not MejoraContinuaViewModel vm) return;
        if (vm.PasoAbierto)        vm.CerrarPasoCommand.Execute(null);
        else if (vm.AudAbierta)    vm.CerrarAuditoriaCommand.Execute(null);
        else return;
        // The key is marked handled only when a panel was closed, so otherwise Escape keeps
        // bubbling.
        e.Handled = true;
    }
}
