/*
 * Loads the view model's data when the view loads, lets Escape close its modal while no dialog is
 * open, and marks the sorted column's header with an arrow.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using System;
using System.Collections.Generic;

namespace PrivoRix.Views;

public partial class ReporteClientesInactivosView : UserControl
{
    static Action<object>? accionPendiente;

    internal static void Pintar(DataGrid grid, Dictionary<DataGridColumn, string> textos,
        string col, bool asc)
    {
        foreach (var c in grid.Columns)
            if (textos.TryGetValue(c, out var limpio))
                c.Header = c.Tag as string == col ? limpio + (asc ? " ↑" : " ↓") : limpio;
    }

    async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ReporteClientesInactivosViewModel vm)
            await vm.CargarAsync();
    }

    void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape &&
            DataContext is ReporteClientesInactivosViewModel vm &&
            !vm.Dialogo.Abierto &&
            vm.ModalAbierto)
        {
            vm.CerrarModalCommand.Execute(null);
            e.Handled = true;
        }
    }
}
