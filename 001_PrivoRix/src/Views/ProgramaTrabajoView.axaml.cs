using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProgramaTrabajoView : UserControl
{
    // constructor: el de ProgramaTrabajoView.Clics.axaml.cs (con los manejadores de clic y toque)

    /// <summary>
    /// Escape marks the event handled only when the view model reports it closed something, so
    /// unused presses keep bubbling.
    /// </summary>
    private void onKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Null DataContext or another view model type skips the close attempt.
            var vm = DataContext as ProgramaTrabajoViewModel;
            if (vm != null && vm.CerrarLoDeArriba())
            {
                e.Handled = true;
            }
        }
    }
}
