/*
 * On Escape, runs the view model's close command, but only when the DataContext is that view model
 * and its modal is open.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;
public partial class CentrosTrabajoView : UserControl
{
private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is CentrosTrabajoViewModel vm && vm.ModalAbierto)
        {
            vm.CerrarCommand.Execute(null);
            // Marking it handled stops this Escape from routing further.
            e.Handled = true;
        }
    }
}
