/*
 * Routes keyboard shortcuts to a LotesViewModel: Enter in the tracking box runs RastrearCommand,
 * and Escape closes the modal while one is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class LotesView : UserControl
{
    public LotesView()
    {
        InitializeComponent();

        // Attached to the control itself, so Escape from any focused child reaches it.
        KeyDown += OnKeyDown;
    }

    private void OnCajaRastreoKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is LotesViewModel vm)
            {
                vm.RastrearCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // With no modal open, Escape stays unhandled and can reach parent handlers.
            if (DataContext is LotesViewModel vm && vm.ModalAbierto)
            {
                vm.CerrarCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
