/*
 * Opens the detail view for a row when the user double-taps the grid, passing the selected row to
 * the view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class AuditoriaInventarioView : UserControl
{
    public AuditoriaInventarioView()
    {
        InitializeComponent();
        var tabla = this.FindControl<DataGrid>("TablaRegroupada");
        if (tabla != null)
            tabla.DoubleTapped += (_, _) =>
            {
                // Does nothing unless the data context is the expected view model and a row is
                // selected.
                if (DataContext is AuditoriaInventarioViewModel vm &&
                    tabla.SelectedItem is AuditoriaFilaRow fila)
                    vm.AbrirDetalle(fila);
            };
    }
}
