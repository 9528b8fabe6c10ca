/*
 * Passes Enter presses on this view to the view model's CerrarLoDeArriba, marking the key handled
 * only when that returns true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TerrenoView : UserControl
{
    void TerrenoView_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Without a TerrenoViewModel context, or on a false result, Enter stays unhandled and
            // keeps routing.
            if (DataContext is TerrenoViewModel vm && vm.CerrarLoDeArriba())
                e.Handled = true;
        }
    }
}
