/*
 * Loads a ClientesViewModel whenever one is assigned as this view's data context.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ClientesView : UserControl
{
    public ClientesView()     { InitializeComponent(); }
    public ClientesView(object vm) : this() { DataContext = vm; }

    /// <summary>
    /// Async void lets the override await loading while the caller resumes at the first await.
    /// </summary>
    protected override async void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ClientesViewModel cvm)
            await cvm.LoadAsync();
    }
}
