/*
 * Creates its own view model as the DataContext, calls CargarAsync on every Loaded event, and
 * starts CompletarTerceroDesdePadronAsync from a click handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class AuditoriasView : UserControl
{
    private readonly AuditoriasViewModel _vm;

    public AuditoriasView()
    {
        InitializeComponent();
        _vm = new AuditoriasViewModel();
        DataContext = _vm;
        Loaded += async (_, _) => await _vm.CargarAsync();
    }

    /// <summary>
    /// Discards the returned task, so the handler returns at once without awaiting completion or
    /// observing exceptions.
    /// </summary>
    private void OnCompletarTerceroClick(object? sender, RoutedEventArgs e)
        => _ = _vm.CompletarTerceroDesdePadronAsync();
}
