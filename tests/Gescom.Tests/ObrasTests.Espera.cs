using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>Las pantallas de Obras y Terreno cuyos view models esperan piezas de otras partes.</summary>
public partial class ObrasTests
{
    private static long ObraNueva(string nombre = "Edificio Los Aromos")
    {
        var (id, err) = ObrasService.GuardarObra(null, "OB-1", nombre, null, "Av. Central 100",
            DateTime.Today.AddDays(-10), DateTime.Today.AddDays(90), 10, 8, 5, 0, "");
        Assert.Null(err);
        return id;
    }

    [Fact]
    public void Obras_ListaLaObraGuardada()
    {
        BaseNueva();
        ObraNueva();
        var vm = new ObrasViewModel();
        var fila = Assert.Single(vm.Filas);
        Assert.Equal("Edificio Los Aromos", fila.Nombre);
    }

    [Fact]
    public void InicioDeOperacion_CuentaLasObrasYAbreElPaso()
    {
        BaseNueva();
        ObraNueva();
        string? abierto = null;
        var vm = new OperacionViewModel(d => abierto = d);
        Assert.NotEmpty(vm.Secciones);
        var paso = vm.Secciones.SelectMany(s => s.Pasos).First(p => p.Destino == "Estados de avance y procedimientos");
        vm.Abrir(paso);
        Assert.Equal("Estados de avance y procedimientos", abierto);
    }

    [Fact]
    public void EstadosDeAvance_GuardaUnProcedimiento()
    {
        BaseNueva();
        var vm = new DocumentosTerrenoViewModel();
        vm.VerProcedimientos = true;
        vm.NuevoCommand.Execute(null);
        vm.FCodigo = "P-02";
        vm.FNombre = "Soldadura de ductos";
        vm.GuardarFichaCommand.Execute(null);
        Assert.Equal("", vm.FichaError);
        Assert.Contains(vm.Tarjetas, t => t.Id > 0);
    }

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
    }
}
