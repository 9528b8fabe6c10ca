/*
 * Starts EspecialesViewModel loading whenever that view model is set as data context; any other
 * data context type is ignored.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EspecialesView : UserControl
{
    public EspecialesView()     { InitializeComponent(); }
    public EspecialesView(object vm) : this() { DataContext = vm; }

    protected override async void OnDataContextChanged(System.EventArgs e)
    {
        // Base handling runs first, before loading begins.
        base.OnDataContextChanged(e);
        if (DataContext is EspecialesViewModel evm)
        {
            await evm.LoadAsync();
        }
    }
}
