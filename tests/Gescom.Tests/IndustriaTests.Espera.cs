using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Calidad de proveedores (J078): entra al build de pruebas junto con ProveedoresCalidadViewModel,
/// que espera sus filas EvaluacionProveedorRow y RecepcionRow (ViewModels/PrototipoComprasViewModel.FilasProveedor.cs, de compras).
/// </summary>
public partial class IndustriaTests
{
    [Fact]
    public void ProveedoresCalidad_AbreUnaRecepcionNueva()
    {
        BaseNueva();
        var vm = new ProveedoresCalidadViewModel();
        vm.NuevaCommand.Execute(null);
        Assert.True(vm.ModalAbierto);
    }
}
