/*
 * Lets Escape clear one open flag on the view model per press, checking MedAbierto before
 * IncAbierto.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EnergiaSeguridadView : UserControl
{
    private void OnKey(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not EnergiaSeguridadViewModel vm) return;
        // The event is marked handled only when a flag is cleared, so Escape passes on when
        // neither is set.
        if (vm.MedAbierto) { vm.MedAbierto = false; e.Handled = true; }
        else if (vm.IncAbierto) { vm.IncAbierto = false; e.Handled = true; }
    }
}
