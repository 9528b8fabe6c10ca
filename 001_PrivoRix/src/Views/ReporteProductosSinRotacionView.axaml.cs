/*
 * Routes header clicks on the Tabla grid to the view model's ordering instead of the grid's own
 * sort, then redraws the headers through ReporteClientesInactivosView.Pintar, also after each data
 * context change.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class ReporteProductosSinRotacionView : UserControl
{
    public ReporteProductosSinRotacionView()
    {
        InitializeComponent();

        var tabla = this.FindControl<DataGrid>("Tabla")!;
        // Original string headers are captured once, before any redraw, so Pintar can rebuild
        // them.
        var textos = tabla.Columns.Where(c => c.Header is string)
                                  .ToDictionary(c => c, c => (string)c.Header!);
        tabla.Sorting += (_, e) =>
        {
            // Stops the built-in sort even when the column has no string Tag.
            e.Handled = true;
            if (DataContext is ReporteProductosSinRotacionViewModel vm && e.Column.Tag is string key)
            {
                vm.Ordenar(key);
                ReporteClientesInactivosView.Pintar(tabla, textos, vm.Orden, vm.OrdenAsc);
            }
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ReporteProductosSinRotacionViewModel vm)
                ReporteClientesInactivosView.Pintar(tabla, textos, vm.Orden, vm.OrdenAsc);
        };
    }
}
