using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Cilindros (J038: las siete entradas del menú abren el mismo view model, la etiqueta «cil:n»
/// elige la sección) y la app Gescom Cilindros (J179), a través del view model real.
/// </summary>
[Collection("Db")]
public class CilindrosTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-cil-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    [Fact]
    public void Cilindros_CreaGasYCilindrosYMuestraSuHistoria()
    {
        BaseNueva();
        var vm = new CilindrosViewModel();
        vm.GasNombre = "Oxígeno"; vm.GasCodigo = "OX"; vm.GasValor = "5000";
        vm.CrearGasCommand.Execute(null);
        Assert.False(vm.EstadoEsError, vm.Estado);

        vm.AbrirNuevosCommand.Execute(null);
        vm.NuevosCantidadTxt = "0";
        vm.CrearNuevosCommand.Execute(null);
        Assert.True(vm.NuevosAbierto);                          // 0 no es una cantidad: no crea nada
        vm.NuevosCantidadTxt = "2"; vm.NuevosImprimir = false;
        vm.CrearNuevosCommand.Execute(null);
        Assert.False(vm.NuevosAbierto, vm.NuevosError);
        Assert.Equal("2", vm.KpiDisponibles);
        Assert.Equal(2, vm.Lista.Count);

        vm.Pestania = 6;                                        // «Trazabilidad de cilindros» (cil:6)
        vm.VerTraza(vm.Lista[0].Codigo);
        Assert.True(vm.HayTraza);
        Assert.Equal(vm.Lista[0].Codigo, vm.TrazaCodigo);
    }

    [Fact]
    public void AppCilindros_ClienteNuevoQuedaEnLaRama()
    {
        BaseNueva();
        Session.EsAppCilindros = true;
        try
        {
            var vm = new CilindrosViewModel();
            vm.NuevoClientePistolaCommand.Execute(null);
            Assert.True(vm.ClienteAbierto);
            vm.NcRut = "11.111.111-1"; vm.NcNombre = "Ferretería Sur";
            vm.GuardarClienteNuevoCommand.Execute(null);
            Assert.False(vm.ClienteAbierto, vm.NcError);
            Assert.Contains(vm.Clientes, c => c.Nombre.StartsWith("Ferretería Sur"));
        }
        finally { Session.EsAppCilindros = false; }
    }
}
