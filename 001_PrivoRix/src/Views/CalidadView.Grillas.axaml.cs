/*
 * Wires double-taps on the points grid and the nonconformities grid to open the selected row for
 * editing through the view's CalidadViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PrivoRix.Data;
using PrivoRix.Protocolo;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CalidadView : UserControl
{
    public CalidadView()
    {
        // Must run before FindControl, which can only find controls once the markup has been
        // loaded.
        InitializeComponent();

        var gridPuntos = this.FindControl<DataGrid>("GridPuntos");
        var gridNoConformidades = this.FindControl<DataGrid>("GridNoConformidades");

        // FindControl returns null when no control has that name, so that grid simply gets no
        // double-tap handler.
        if (gridPuntos != null)
        {
            gridPuntos.DoubleTapped += (object? sender, TappedEventArgs e) =>
            {
                // Acts on the grid's current selection rather than on the tapped cell, and does
                // nothing if no row is selected or the DataContext is not a CalidadViewModel.
                if (gridPuntos.SelectedItem is PuntoRow punto && DataContext is CalidadViewModel vm)
                    vm.EditarPunto(punto);
            };
        }

        if (gridNoConformidades != null)
        {
            gridNoConformidades.DoubleTapped += (object? sender, TappedEventArgs e) =>
            {
                if (gridNoConformidades.SelectedItem is NoConformidadRow nc && DataContext is CalidadViewModel vm)
                    vm.EditarNc(nc);
            };
        }
    }
}
