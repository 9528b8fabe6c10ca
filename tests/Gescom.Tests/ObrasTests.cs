using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Obras y Terreno (J099 Obras, J100 Mi jornada, J101 Inicio de operación, J102 Estados de avance y
/// procedimientos, J104 Programa de trabajo, J107 Ejecutado de la obra): cada pantalla a través de su
/// view model real, sobre una base nueva con el admin conectado.
/// </summary>
[Collection("Db")]
public partial class ObrasTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-obras-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    [Fact]
    public void MiJornada_ElTrabajadorDeLaSesionVeSusEventosYLeeUnProcedimiento()
    {
        BaseNueva();
        var (tid, err) = TerrenoService.GuardarTrabajador(null, "11.111.111-1", "Juan Pérez", "Maestro", 5000, Session.UserId, true);
        Assert.Null(err);
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO terr_procedimientos (codigo, titulo, activo) VALUES ('P-01', 'Montaje de ductos', 1)");
            long pid = Db.LastInsertId(cn);
            Db.Execute(cn, "INSERT INTO terr_procedimiento_pasos (procedimiento_id, orden, titulo, texto) VALUES ($p, 1, 'Trazar', 'Marcar ejes')", ("$p", pid));
        }

        var vm = new MiJornadaViewModel();

        Assert.True(vm.HayTrabajador);
        Assert.Equal("Juan Pérez", vm.Nombre);
        Assert.True(vm.EnInicio);
        Assert.Equal(new[] { "ENTRADA", "COLACION_INICIO", "COLACION_FIN", "SALIDA" }, vm.EventosHoy.Select(e => e.Clave));
        Assert.True(vm.EventosHoy[0].Activo);

        vm.IrAProcedimientosCommand.Execute(null);
        Assert.True(vm.EnProcedimientos);
        var proc = Assert.Single(vm.ProcedimientosLista);
        vm.AbrirProcedimiento(proc);
        Assert.True(vm.EnProcedimiento);
        Assert.Equal("Montaje de ductos", vm.ProcTitulo);
        Assert.Equal("Trazar", Assert.Single(vm.ProcPasos).Titulo);
    }

    [Fact]
    public void EjecutadoObra_SinAvanceMuestraLaObraSinPartidas()
    {
        BaseNueva();
        var (id, err) = ObrasService.GuardarObra(null, "OB-9", "Galpón Norte", null, "", null, null, 0, 0, 0, 0, "");
        Assert.Null(err);
        var vm = new EjecutadoObraViewModel(id);
        Assert.Equal(id, vm.Obra?.Id);
        Assert.Empty(vm.Partidas);
    }
}
