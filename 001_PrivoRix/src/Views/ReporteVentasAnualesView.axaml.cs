/*
 * Keeps the headers of the comparison grid's second to fourth columns in step with three header
 * texts from the view model, repainting them when the data context changes or the view model
 * reports new comparison rows.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteVentasAnualesView : UserControl
{
    private readonly DataGrid _comparativo;

    public ReporteVentasAnualesView()
    {
        InitializeComponent();
        _comparativo = this.FindControl<DataGrid>("TablaComparativo")!;

        DataContextChanged += (_, _) =>
        {
            // Detaching from the previous view model stops it from repainting this view and avoids
            // attaching the handler twice.
            if (_vm != null) _vm.PropertyChanged -= AlCambiarVm;
            _vm = DataContext as ReporteVentasAnualesViewModel;
            if (_vm != null) _vm.PropertyChanged += AlCambiarVm;
            PintarEncabezados();
        };
    }

    private ReporteVentasAnualesViewModel? _vm;

    private void AlCambiarVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReporteVentasAnualesViewModel.FilasComparativo))
            PintarEncabezados();
    }

    private void PintarEncabezados()
    {
        // Indexes 1 to 3 are written, so at least four columns are required; column 0 keeps its
        // header.
        if (_vm == null || _comparativo.Columns.Count < 4) return;
        _comparativo.Columns[1].Header = _vm.Encabezado1;
        _comparativo.Columns[2].Header = _vm.Encabezado2;
        _comparativo.Columns[3].Header = _vm.Encabezado3;
    }
}
