using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Facturas, Subida masiva y Bandeja de facturas (J019–J021): entran al build de pruebas junto con
/// ComprasViewModel, que espera ResultadoBusqueda (las filas de VentasViewModel.Filas.cs).
/// </summary>
[Collection("Db")]
public class ComprasEsperaTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-com2-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    [Fact]
    public void Facturas_BuscarSinComprasDejaLaListaVacia()
    {
        BaseNueva();
        var vm = new ComprasViewModel();
        vm.BuscarFacturasCommand.Execute(null);
        Assert.False(vm.FacEstadoEsError, vm.FacEstado);
        Assert.Empty(vm.Facturas);
    }

    [Fact]
    public void Facturas_IngresarAManoRegistraLaCompraYLaLista()
    {
        BaseNueva();
        var vm = new ComprasViewModel();
        vm.IngresarFacturaManualCommand.Execute(null);
        vm.RazonProveedor = "Ferretería Uno";
        vm.Folio = "771";
        vm.LibreDescripcion = "Flete";
        vm.AgregarLibreCommand.Execute(null);
        vm.Lineas[0].NetoUnitario = 10000;
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);
        vm.BuscarFacturasCommand.Execute(null);
        Assert.Contains(vm.Facturas, f => f.Folio == "771");
    }

    [Fact]
    public void PrototipoCompras_LaFacturaDeEjemploSeRevisaYSeIngresa()
    {
        BaseNueva();
        var vm = new PrototipoComprasViewModel();
        vm.FacturaDeEjemploCommand.Execute(null);
        Assert.Equal(4, vm.Lineas.Count);
        vm.IngresarCommand.Execute(null);
        Assert.Equal("", vm.RevisionError);
        Assert.True(vm.ResultadoAbierto);
        Assert.Contains("4 líneas", vm.ResultadoResumen);
    }

    [Fact]
    public void BandejaFacturas_SinFacturasLasColumnasQuedanVacias()
    {
        BaseNueva();
        var vm = new BandejaFacturasViewModel();
        vm.Refrescar();
        Assert.Empty(vm.Llegaron);
        Assert.Empty(vm.Listas);
        Assert.Equal("0", vm.ListasN);
    }
}
