/*
 * Sends column-header sort clicks on the informe and config grids to the view model instead of
 * letting the grid sort itself, then repaints the headers from the view model's current field and
 * direction. On load it paints both grids' headers and scrolls informe to whatever row the view
 * model sets as FilaEnfocada.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class StockBajoMinimoView : UserControl
{
    public StockBajoMinimoView() => InitializeComponent();

    private void OnInformeSorting(object? _, DataGridColumnEventArgs e)
    {
        // Handled is set first so the grid's own sort never runs, even when a check below returns
        // early.
        e.Handled = true;
        if (DataContext is not StockBajoMinimoViewModel vm) return;
        // The column Tag carries the field name, so columns without a string Tag are ignored.
        if (e.Column.Tag is not string campo) return;
        vm.OrdenarInforme(campo);
        PintarEncabezados(informe, _baseInforme, vm.OrdenInforme, vm.OrdenInformeAsc);
    }

    private void OnConfigSorting(object? _, DataGridColumnEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not StockBajoMinimoViewModel vm) return;
        if (e.Column.Tag is not string campo) return;
        vm.OrdenarConfig(campo);
        PintarEncabezados(config, _baseConfig, vm.OrdenConfig, vm.OrdenConfigAsc);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        var vm = DataContext as StockBajoMinimoViewModel;
        if (vm is null) return;
        // Headers are painted on load so they match any ordering the view model already holds.
        PintarEncabezados(informe, _baseInforme, vm.OrdenInforme, vm.OrdenInformeAsc);
        PintarEncabezados(config, _baseConfig, vm.OrdenConfig, vm.OrdenConfigAsc);
        vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(StockBajoMinimoViewModel.FilaEnfocada) || vm.FilaEnfocada is null)
                return;
            var fila = vm.FilaEnfocada;
            // The scroll is posted to run on a later dispatcher pass, and fila is captured so the
            // row used is the one focused when the notification fired.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => informe.ScrollIntoView(fila, null));
        };
    }
}
