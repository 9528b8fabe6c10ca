using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>Programa de trabajo: su view model espera RecordatoriosViewModel (PersonaDia/PartidaPanel).</summary>
public partial class ObrasTests
{
    [Fact]
    public void ProgramaDeTrabajo_ProgramaUnaActividadDeLaCuadrilla()
    {
        BaseNueva();
        long obra = ObraNueva();
        var (tid, e1) = TerrenoService.GuardarTrabajador(null, "", "Pedro Soto", "Maestro", 0, null, true);
        Assert.Null(e1);
        var (cid, e2) = TerrenoService.GuardarCuadrilla(null, "Equipo 1", "Ductos", new[] { (tid, "M1") });
        Assert.Null(e2);
        var vm = new ProgramaTrabajoViewModel();
        vm.NuevaCommand.Execute(null);
        vm.NCuadrilla = vm.CuadrillasCombo.First(c => c.Id == cid);
        vm.NObra = vm.ObrasCombo.First(o => o.Id == obra);
        vm.NActividad = "Montaje de ductos";
        vm.GuardarNuevoCommand.Execute(null);
        Assert.Equal("", vm.NError);
        Assert.False(vm.EstadoEsError, vm.Estado);
        using var cn = Db.Open();
        Assert.Equal(1L, Db.Scalar<long>(cn, "SELECT COUNT(*) FROM terr_programa WHERE obra_id = $o AND cuadrilla_id = $c AND actividad = 'Montaje de ductos'",
            ("$o", obra), ("$c", cid)));

        // El panel de la actividad guarda su observación y la gente del día.
        vm.AbrirPanel(vm.Filas.SelectMany(f => f.Celdas).SelectMany(c => c.Actividades).Single());
        vm.EObs = "Llevar andamio";
        vm.GuardarPanelCommand.Execute(null);
        Assert.Equal("", vm.EError);
        Assert.Equal("Llevar andamio", Db.Scalar<string>(cn, "SELECT observacion FROM terr_programa WHERE obra_id = $o", ("$o", obra)));
    }
}
