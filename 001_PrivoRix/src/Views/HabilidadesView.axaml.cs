using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class HabilidadesView : UserControl
{
    // Escape con una celda de turno o un turno abierto: lo cierra.
    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not HabilidadesViewModel vm) return;
        // The cell is checked before the shift, so one Escape closes only the innermost open item,
        // and a second press closes the shift.
        if (vm.CeldaAbierta)
            vm.CerrarCeldaCommand.Execute(null);
        else if (vm.TurnoAbierto)
            vm.CerrarTurnoCommand.Execute(null);
        else
            return;
        // This is reached only when something was closed, so otherwise Escape keeps routing to
        // other handlers.
        e.Handled = true;
    }
}
