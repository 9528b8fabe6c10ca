using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProveedoresCalidadView : UserControl
{
    public ProveedoresCalidadView()
    {
        InitializeComponent();
    }

    // Escape mientras el formulario de inspección está abierto lo cierra.
    private void ManejarEscape(object? s, KeyEventArgs e)
    {
        // Other keys, a missing view model or a closed form fall through untouched, so Escape
        // still reaches other handlers then.
        if (e.Key != Key.Escape || DataContext is not ProveedoresCalidadViewModel vm ||
            !vm.ModalAbierto) return;
        vm.ModalAbierto = false;
        // Marking it handled stops this Escape from also reaching ancestor controls.
        e.Handled = true;
    }
}
