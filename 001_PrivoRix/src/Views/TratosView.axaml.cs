using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class TratosView : UserControl
    {
        // Escape dentro del modal = Cerrar.
        private void AlKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape only closes the dialog while it is open; otherwise the key passes through to
            // other handlers.
            if (e.Key == Key.Escape
                && DataContext is TratosViewModel vm && vm.ModalAbierto)
            {
                vm.CerrarCommand.Execute(null);
                // Marking it handled stops the same Escape from reaching parent controls.
                e.Handled = true;
            }
        }
    }
}
