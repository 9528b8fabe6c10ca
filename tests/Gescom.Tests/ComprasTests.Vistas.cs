using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Las vistas de Compras e Inventario (J019–J022, J029, J034 y el consolidado) cargan su XAML con su
/// view model real y se muestran en una ventana.
/// </summary>
[Collection("Db")]
public class ComprasVistasTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-comv-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    private static Window Mostrar(Control vista, object vm)
    {
        vista.DataContext = vm;
        var ventana = new Window { Content = vista, Width = 1280, Height = 800 };
        ventana.Show();
        Dispatcher.UIThread.RunJobs();
        return ventana;
    }

    [AvaloniaFact]
    public void Facturas_MuestraSuGrilla()
    {
        BaseNueva();
        var ventana = Mostrar(new ComprasView(), new ComprasViewModel());
        Assert.Contains(ventana.GetVisualDescendants().OfType<DataGrid>(), g => g.Name == "FacturasGrid");
        ventana.Close();
    }

    [AvaloniaFact]
    public void BandejaFacturas_Carga()
    {
        BaseNueva();
        var vm = new BandejaFacturasViewModel();
        var ventana = Mostrar(new BandejaFacturasView(), vm);
        Assert.Same(vm, ventana.GetVisualDescendants().OfType<BandejaFacturasView>().Single().DataContext);
        ventana.Close();
    }

    [AvaloniaFact]
    public void PrototipoCompras_LaFacturaDeEjemploSeVe()
    {
        BaseNueva();
        var vm = new PrototipoComprasViewModel();
        var ventana = Mostrar(new PrototipoComprasView(), vm);
        vm.FacturaDeEjemploCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(ventana.GetVisualDescendants().OfType<TextBox>(), t => t.Text == "CARGADOR USB-C 20W BLANCO");
        ventana.Close();
    }

    [AvaloniaFact]
    public void ConciliacionCompras_Carga()
    {
        BaseNueva();
        Mostrar(new ConciliacionComprasView(), new ConciliacionComprasViewModel()).Close();
    }

    [AvaloniaFact]
    public void AuditoriaInventario_Carga()
    {
        BaseNueva();
        Mostrar(new AuditoriaInventarioView(), new AuditoriaInventarioViewModel()).Close();
    }

    [AvaloniaFact]
    public void InventarioPlanta_Carga()
    {
        BaseNueva();
        Mostrar(new InventarioPlantaView(), new InventarioPlantaViewModel()).Close();
    }

    [AvaloniaFact]
    public void ConsolidadoInventario_ElLapizAbreLaEdicion()
    {
        BaseNueva();
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo, precio_venta, costo, manejainventario) VALUES ('TORN', 'Tornillo', 1, 1190, 500, 1)");
            Db.Execute(cn, "INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, 10)",
                ("$p", Db.LastInsertId(cn)), ("$s", Session.SucursalId));
        }
        var vm = new ConsolidadoInventarioViewModel();
        var ventana = Mostrar(new ConsolidadoInventarioView(), vm);
        vm.Codigo = "TORN";
        vm.BuscarCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var lapiz = ventana.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("accion-lapiz"));
        lapiz.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.True(vm.ModalEdicionAbierto);
        ventana.Close();
    }
}
