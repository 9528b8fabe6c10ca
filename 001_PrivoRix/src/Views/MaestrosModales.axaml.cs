/*
 * Keeps this view subscribed to property changes of whichever CategoriasViewModel is its data
 * context.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MaestrosModales : UserControl
{
    private CategoriasViewModel? _vm;

    public MaestrosModales()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detach from the previous view model first, so it stops invoking the handler.
            if (_vm is not null) _vm.PropertyChanged -= AlCambiar;
            // Any other context type yields null, leaving nothing subscribed.
            _vm = DataContext as CategoriasViewModel;
            if (_vm is not null) _vm.PropertyChanged += AlCambiar;
        };
    }
}
