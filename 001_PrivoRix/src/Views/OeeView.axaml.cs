using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class OeeView : UserControl
{
    // Esc cierra el modal de registrar una parada.
    private void Tecla(object? sender, KeyEventArgs e)
    {
        // Only acts while the modal is open; otherwise Esc passes on untouched.
        if (e.Key == Key.Escape && DataContext is OeeViewModel vm && vm.ModalAbierto)
        {
            vm.CerrarCommand.Execute(null);
            // Handled stops parent controls from also reacting to this Esc.
            e.Handled = true;
        }
    }
}
