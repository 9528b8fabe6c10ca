using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

public partial class TablerosTests
{
    [AvaloniaFact] // J105 Tableros: la vista carga con su view model (sus columnas) y pasa al calendario
    public void Tableros_LaVistaCargaConSusColumnas()
    {
        BaseNueva();
        var vm = new TablerosViewModel();
        var ventana = new Window { Content = new TablerosView { DataContext = vm }, Width = 1200, Height = 800 };
        ventana.Show();
        var vista = Assert.IsType<TablerosView>(ventana.Content);
        Assert.Same(vm.Columnas, vista.FindControl<ItemsControl>("ColumnasCtl")!.ItemsSource);
        vm.VerModoCommand.Execute("1");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.True(vista.IsLoaded);
        ventana.Close();
    }
}
