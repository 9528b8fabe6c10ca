/*
 * Builds the view and makes a double tap on the Tabla grid open its selected HerramentalRow
 * through the view model's Abrir method.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class HerramentalesView : UserControl
{
    public HerramentalesView()
    {
        InitializeComponent();
        var t = this.FindControl<DataGrid>("Tabla");
        if (t is not null)
            t.AddHandler(InputElement.DoubleTappedEvent, (_, _) =>
            {
                // The DataContext is read at tap time; a tap does nothing unless a HerramentalRow
                // is selected and the DataContext is a HerramentalesViewModel.
                if (t.SelectedItem is HerramentalRow r && DataContext is HerramentalesViewModel vm)
                    vm.Abrir(r);
            });
    }
}
