/*
 * Grid edits are cancelled except on manual movement rows, and the new-movement button opens a
 * separate window bound to the same view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;
using PrivoRix.Views;

namespace PrivoRix.Views;

public partial class CajaView : UserControl
{
    public CajaView()
    {
        InitializeComponent();

        // Only allow editing MANUAL movements — all others are silently blocked
        DataGrid.BeginningEdit += (_, e) =>
        {
            // Rows whose data isn't a MovDiaRow are cancelled as well.
            if (e.Row.DataContext is not MovDiaRow row || !row.EsManual)
                e.Cancel = true;
        };
    }

    private void OnNuevoClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CajaViewModel vm) return;
        // The window reuses this view's model instance rather than creating its own.
        var win = new MovimientoCajaWindow { DataContext = vm };
        win.Show(VisualRoot as Window);
    }
}
