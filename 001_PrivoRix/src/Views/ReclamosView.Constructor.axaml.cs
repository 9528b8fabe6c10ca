/*
 * Builds the view and makes double-tapping the grid pass the selected row to the view model's
 * Abrir method.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReclamosView : UserControl
{
    public ReclamosView()
    {
        InitializeComponent();

        var grid = this.FindControl<DataGrid>("Grid");
        if (grid != null)
        {
            grid.DoubleTapped += (_, _) =>
            {
                // A double-tap does nothing unless a ReclamoRow is selected and the DataContext is
                // a ReclamosViewModel.
                if (grid.SelectedItem is ReclamoRow r &&
                    DataContext is ReclamosViewModel vm)
                {
                    vm.Abrir(r);
                }
            };
        }
    }
}
