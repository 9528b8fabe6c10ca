using Avalonia.Controls;
using Avalonia.Input;

namespace PrivoRix.Views;

public partial class AprobacionesView : UserControl
{
    /// <summary>
    /// Enter submits the sign-off dialog only while it is open; otherwise the key passes through.
    /// </summary>
    private void EnTecla(object? s, KeyEventArgs e)
    {
        // Marking handled keeps Enter from also reaching the focused box or button.
        if (e.Key == Avalonia.Input.Key.Enter && DataContext is ViewModels.AprobacionesViewModel vm
            && vm.ModalFirma)
        { vm.CerrarFirmaCommand.Execute(null); e.Handled = true; }
    }
}
