/*
 * Gives the view a new view model and turns a double tap on either grid's selected row into an
 * edit call on that model.
 */
using Avalonia.Controls;
using PrivoRix.ViewModels;
using Avalonia.Input;

namespace PrivoRix.Views;

public partial class ConfigTerrenoView : UserControl
{
    public ConfigTerrenoView()
    {
        InitializeComponent();
        DataContext = new ConfigTerrenoViewModel();

        // The ! assumes both named grids exist in the markup; if one is missing, attaching its
        // handler fails.
        var obras = this.FindControl<DataGrid>("EtiqObra")!;
        var trab = this.FindControl<DataGrid>("EtiqTrab")!;

        obras.DoubleTapped += (object? sender, TappedEventArgs e) =>
        {
            // DataContext is checked at tap time, so nothing happens if no row is selected, the
            // row is another type, or the model has been replaced.
            if (obras.SelectedItem is ObraTerrenoRow obra && DataContext is ConfigTerrenoViewModel vm)
                vm.EditarObra(obra);
        };

        trab.DoubleTapped += (object? sender, TappedEventArgs e) =>
        {
            if (trab.SelectedItem is TrabajadorRow trabajador && DataContext is ConfigTerrenoViewModel vm)
                vm.EditarTrabajador(trabajador);
        };
    }
}
