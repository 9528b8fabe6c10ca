/*
 * Avalonia code-behind that loads its generated layout and lets the Escape key clear the view
 * model's AnotarAbierto flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CostoCalidadView : UserControl
{
    public CostoCalidadView()
    {
        InitializeComponent();
    }

    // Escape con la ventana de anotar abierta la cierra.
    private void Keys_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // If the DataContext is another type or the flag is already false, Escape stays unhandled
        // for other handlers.
        if (DataContext is not CostoCalidadViewModel vm || !vm.AnotarAbierto) return;
        vm.AnotarAbierto = false;
        e.Handled = true;
    }
}
