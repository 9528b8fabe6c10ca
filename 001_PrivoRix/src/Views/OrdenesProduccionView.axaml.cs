/*
 * Code-behind for a production orders view that shows one set of grid columns or the other
 * according to the view model's RefrescarVivoOps flag, and sends a toggle to the view model's
 * ApagarRefrescoStockCommand. Column visibility is set once when a view model is attached, then
 * again each time that flag changes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class OrdenesProduccionView : UserControl
{
    public OrdenesProduccionView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            if (DataContext is not OrdenesProduccionViewModel vm) return;
            void Apply()
            {
                if (GridViveOps is null) return;
                foreach (var c in GridViveOps.Columns)
                {
                    // Columns are matched by header text, so renaming either header in the markup
                    // moves that column into the other group.
                    bool esStock = c.Header as string is "Total neto" or "Facturada";
                    // With the flag on, only these two columns show; with it off, every other
                    // column shows instead.
                    c.IsVisible = vm.RefrescarVivoOps
                                  ? esStock
                                  : !esStock;
                }
            }
            Apply();
            vm.PropertyChanged += (_, pe) =>
            {
                if (pe.PropertyName == nameof(OrdenesProduccionViewModel.RefrescarVivoOps))
                    Apply();
            };
        };
    }

    private async void OnToggleModoHistorico(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrdenesProduccionViewModel vm) return;
        if (vm.ApagarRefrescoStockCommand.CanExecute(null))
            await vm.ApagarRefrescoStockCommand.ExecuteAsync(null);
    }

    private void OnEditarCliente(object? sender, RoutedEventArgs e)
    {
    }
}
