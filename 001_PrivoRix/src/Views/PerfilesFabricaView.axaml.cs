using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PrivoRix.Views;

public partial class PerfilesFabricaView : UserControl
{
    /// <summary>
    /// Closes the modal on Escape. Other keys, or no open modal, leave the event unhandled for
    /// other handlers.
    /// </summary>
    private void Tecla(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is ViewModels.PerfilesFabricaViewModel vm && vm.ModalAbierto)
        { vm.CerrarCommand.Execute(null); e.Handled = true; }
    }
}
