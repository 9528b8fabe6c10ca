using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Tableros (J105): el view model real sobre una base nueva con el admin conectado.
/// </summary>
[Collection("Db")]
public partial class TablerosTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-tab-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    // En el hilo de la interfaz, como en el programa: las pinturas de ColorWidget son estáticas y de un solo hilo.
    [AvaloniaFact] // J105 Tableros
    public void Tableros_LaObraApareceEnSuColumna_YElCalendarioSeArma()
    {
        BaseNueva();
        var (id, err) = TerrenoService.GuardarObra(null, "", "Edificio Los Aromos", null, "Av. Central 100",
            -33.45, -70.66, 120, "A", 10, null, 50_000_000);
        Assert.Null(err);

        var vm = new TablerosViewModel();   // como lo crea el menú
        Assert.Equal("obras", vm.Elegido?.Clave);
        Assert.Contains(vm.Columnas.SelectMany(c => c.Tarjetas), t => t.Titulo.Contains("Edificio Los Aromos"));

        vm.VerModoCommand.Execute("1");     // el calendario de obras
        Assert.True(vm.EsCalendario);
        Assert.NotEmpty(vm.Dias);
        Assert.False(vm.AvisoEsError, vm.Aviso);
    }
}
