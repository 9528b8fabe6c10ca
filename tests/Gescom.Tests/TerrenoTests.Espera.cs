using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Las pantallas de Terreno que esperan sus view models (Obras, Mi jornada, Inicio de operación,
/// Estados de avance, Programa de trabajo, Tableros): entran al build de pruebas con ellos.
/// </summary>
public partial class TerrenoTests
{
    [Fact] // J099 Obras
    public void Obras_ListaLaObraYFiltraPorTexto()
    {
        BaseNueva();
        Obra("Edificio Los Aromos");
        Obra("Casa Quilicura");
        var vm = new ObrasViewModel();
        Assert.Equal(2, vm.Filas.Count);
        vm.Buscar = "Aromos";
        Assert.Equal("Edificio Los Aromos", Assert.Single(vm.Filas).Nombre);
    }

    [Fact] // J100 Mi jornada
    public void MiJornada_OfreceLasObrasParaMarcar()
    {
        BaseNueva();
        Obra();
        var vm = new MiJornadaViewModel();
        Assert.Contains(vm.ObrasMarcar, o => o.Texto.Contains("Edificio Los Aromos"));
    }

    [Fact] // J101 Inicio de operación (OperacionViewModel)
    public void InicioDeOperacion_ArmaSusSecciones()
    {
        BaseNueva();
        Obra();
        string? destino = null;
        var vm = new OperacionViewModel(d => destino = d);
        Assert.NotEmpty(vm.Secciones);
        var paso = vm.Secciones.SelectMany(s => s.Pasos).First(p => p.Destino.Length > 0);
        vm.Abrir(paso);
        Assert.Equal(paso.Destino, destino);
    }

    [Fact] // J102 Estados de avance y procedimientos
    public void Documentos_MuestraLosEstadosDeAvanceGuardados()
    {
        BaseNueva();
        var (id, err) = TerrenoService.GuardarProtocolo(null, "Obra gruesa", true);
        Assert.Null(err);
        var vm = new DocumentosTerrenoViewModel();
        Assert.Contains(vm.Tarjetas, t => t.Titulo == "Obra gruesa");
    }

    [Fact] // J104 Programa de trabajo (ProgramaTrabajoViewModel)
    public void ProgramaDeTrabajo_ArmaLaSemanaDeLunesASabado()
    {
        BaseNueva();
        var vm = new ProgramaTrabajoViewModel();
        Assert.NotEmpty(vm.Dias);
        Assert.Equal(DayOfWeek.Monday, vm.Dias[0].Fecha.DayOfWeek);
    }

    [Fact] // J105 Tableros
    public void Tableros_AbreConSusColumnas()
    {
        BaseNueva();
        Obra();
        var vm = new TablerosViewModel();
        Assert.NotEmpty(vm.Columnas);
    }
}
