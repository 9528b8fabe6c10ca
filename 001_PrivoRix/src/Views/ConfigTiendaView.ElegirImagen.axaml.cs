/*
 * Passes image-selection clicks to the view model, along with the window that hosts the view.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConfigTiendaView : UserControl
{
    private void OnElegirImagen(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the view is in a Window and bound to this view model.
        if (VisualRoot is Window w && DataContext is ConfigTiendaViewModel vm)
            vm.ElegirImagen(w);
    }
}
