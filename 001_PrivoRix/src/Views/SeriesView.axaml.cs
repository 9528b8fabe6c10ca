/*
 * Escape handler that closes at most one open panel per keypress, checking ConfigAbierta, then
 * NumerarAbierto, then FichaAbierta.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class SeriesView : UserControl
{
    private void OnCajaSerieKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is SeriesViewModel vm)
        {
            if (vm.ConfigAbierta)
            {
                vm.CerrarConfigCommand.Execute(null);
                // Marking Escape handled stops it bubbling further; when no panel is open it stays
                // unhandled for other handlers.
                e.Handled = true;
                return;
            }
            if (vm.NumerarAbierto)
            {
                vm.CerrarNumerarCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (vm.FichaAbierta)
            {
                vm.CerrarFichaCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }
    }
}
