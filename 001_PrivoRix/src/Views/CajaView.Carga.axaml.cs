/*
 * Loads a CajaViewModel whenever one becomes this view's data context.
 */
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CajaView : UserControl
{
    public CajaView() { InitializeComponent(); }
    public CajaView(object vm) : this() { DataContext = vm; }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The task is discarded, so loading runs without this handler waiting for it.
        if (DataContext is CajaViewModel vm)
            _ = vm.LoadAsync();
    }
}
