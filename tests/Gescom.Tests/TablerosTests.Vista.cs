using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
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

    [AvaloniaFact] // Panel de detalle: tocar la tarjeta de un inconveniente abre su detalle con sus filas
    public void Tableros_ElDetalleDeUnInconvenienteMuestraSusFilas()
    {
        BaseNueva();
        var (obra, err) = PrivoRix.Services.TerrenoService.GuardarObra(null, "", "Edificio Los Aromos", null, "Av. Central 100",
            -33.45, -70.66, 120, "A", 10, null, 50_000_000);
        Assert.Null(err);
        Assert.Null(PrivoRix.Services.TerrenoService.RegistrarInconveniente(obra, null, "", 0, "Falta moldaje en losa", null, null).error);
        var vm = new TablerosViewModel();
        vm.Elegir(TablerosViewModel.Catalogo.First(d => d.Clave == "inconvenientes"));
        var ventana = new Window { Content = new TablerosView { DataContext = vm }, Width = 1200, Height = 800 };
        ventana.Show();
        vm.Tocar(vm.Columnas.SelectMany(c => c.Tarjetas).Single());
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        ventana.UpdateLayout();
        var panel = ventana.GetVisualDescendants().OfType<PanelDetalle>().Single();
        var textos = panel.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("Falta moldaje en losa", textos);   // el título del detalle
        Assert.Contains("Todavía sin solución", textos);    // el subtítulo de una fila
        Assert.Contains("Abrir Inconvenientes", textos);    // el botón de destino
        ventana.Close();
    }
}
