/*
 * Keeps the report grid's column headers in step with the view model's six header strings,
 * refreshing them when the data context becomes an InformesViewModel and whenever one of those six
 * properties changes.
 */
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class InformesView : UserControl
{
    public InformesView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not InformesViewModel vm) return;
            ActualizarEncabezados(vm);
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is "H1" or "H2" or "H3" or "H4" or "H5" or "H6")
                    ActualizarEncabezados(vm);
            };
        };
    }

    private void ActualizarEncabezados(InformesViewModel vm)
    {
        var hs = new[] { vm.H1, vm.H2, vm.H3, vm.H4, vm.H5, vm.H6 };
        // Stops at whichever is shorter, so columns past the sixth keep their headers.
        for (var i = 0; i < hs.Length && i < TablaInforme.Columns.Count; i++)
        {
            TablaInforme.Columns[i].Header = hs[i].ToUpperInvariant();
            // An empty header string hides its column, e.g. H3 set to "" hides the third column.
            TablaInforme.Columns[i].IsVisible = hs[i].Length > 0;
        }
    }
}
