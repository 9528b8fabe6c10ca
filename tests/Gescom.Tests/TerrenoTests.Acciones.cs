using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>Lo que ofrecen los botones de las pantallas de Terreno, a través de sus comandos.</summary>
public partial class TerrenoTests
{
    [Fact] // J111 Tareas del personal: «Nueva tarea» y «Guardar»
    public void GestionTerreno_NuevaTareaSeGuardaYSeLista()
    {
        BaseNueva();
        Obra();
        var trab = Trabajador();
        var vm = new GestionTerrenoViewModel { Pestania = 1, Modo = "tareas" };
        vm.NuevaTareaCommand.Execute(null);
        Assert.True(vm.TareaAbierta, vm.Estado);
        vm.TTrabajador = vm.TrabajadoresActivos.First(t => t.Id == trab);
        vm.TTitulo = "Descimbre losa piso 2";
        vm.THoras = "6";
        vm.GuardarTareaCommand.Execute(null);
        Assert.False(vm.TareaAbierta, vm.TError);
        Assert.Contains(vm.Tareas, t => t.Titulo == "Descimbre losa piso 2");
    }

    [Fact] // J109 Bitácora del personal: «Anotar en la bitácora» y «Guardar»
    public void PersonalTerreno_NovedadAnotadaApareceEnLaBitacora()
    {
        BaseNueva();
        var trab = Trabajador();
        var vm = new PersonalTerrenoViewModel { Pestania = PersonalTerrenoViewModel.PestaniaBitacora };
        vm.NuevaNovedadCommand.Execute(null);
        Assert.True(vm.NovedadAbierta, vm.Estado);
        vm.NTrabajador = vm.TodosTrabajadores.First(t => t.Id == trab);
        vm.NNota = "Vacaciones de verano";
        vm.GuardarNovedadCommand.Execute(null);
        Assert.False(vm.NovedadAbierta, vm.NError);
        Assert.Contains(vm.Novedades, n => n.Trabajador == "Pedro Soto");
    }

    [Fact] // J116 Vehículos y maquinaria: «Nuevo vehículo» y «Guardar»
    public void FlotaTerreno_NuevoVehiculoSeGuardaYSeLista()
    {
        BaseNueva();
        var vm = new FlotaTerrenoViewModel();
        vm.NuevoVehiculoCommand.Execute(null);
        Assert.True(vm.VehAbierto, vm.Estado);
        vm.VPatente = "KLMN34";
        vm.VNombre = "Camión tolva";
        vm.VKmInicial = "120000";
        vm.GuardarVehCommand.Execute(null);
        Assert.False(vm.VehAbierto, vm.VError);
        Assert.Contains(vm.Vehiculos, v => v.Patente == "KLMN34");
    }

    [Fact] // J116: un costo por km mal escrito se corrige y el vehículo nuevo se guarda una sola vez
    public void FlotaTerreno_CostoMalEscrito_AlCorregirloSeGuardaElMismoVehiculo()
    {
        BaseNueva();
        var vm = new FlotaTerrenoViewModel();
        vm.NuevoVehiculoCommand.Execute(null);
        vm.VPatente = "KLMN34";
        vm.VKmInicial = "120000";
        vm.VCostoKm = "ciento veinte";
        vm.GuardarVehCommand.Execute(null);
        Assert.True(vm.VehAbierto);
        vm.VCostoKm = "120";
        vm.GuardarVehCommand.Execute(null);
        Assert.False(vm.VehAbierto, vm.VError);
        Assert.Single(vm.Vehiculos, v => v.Patente == "KLMN34");
    }

    [Fact] // J116 Maestro de mantenciones: el intervalo editado es el que se guarda
    public void FlotaTerreno_PlanEditadoGuardaElNuevoIntervalo()
    {
        BaseNueva();
        Assert.Null(TerrenoService.GuardarPlan(null, "Cambio de aceite", 10_000, 0, true).error);
        var vm = new FlotaTerrenoViewModel();
        vm.EditarPlan(vm.Planes.Single());
        vm.PCadaKm = "5000";
        vm.GuardarPlanCommand.Execute(null);
        Assert.Equal(5000, vm.Planes.Single().P.CadaKm);
    }
}
