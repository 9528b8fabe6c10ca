using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>Las vistas de Obras y Terreno cargan con su view model y pintan sus datos.</summary>
public partial class ObrasTests
{
    private static void Mostrar(Control vista)
    {
        var ventana = new Window { Content = vista, Width = 1200, Height = 800 };
        ventana.Show();
        Assert.NotNull(ventana.CaptureRenderedFrame());
        ventana.Close();
    }

    [AvaloniaFact]
    public void Vistas_DeObrasYTerreno_CarganConSusDatos()
    {
        BaseNueva();
        var (obra, e1) = ObrasService.GuardarObra(null, "OB-1", "Edificio Los Aromos", null, "", null, null, 0, 0, 0, 0, "");
        Assert.Null(e1);
        var (tid, _) = TerrenoService.GuardarTrabajador(null, "", "Pedro Soto", "Maestro", 0, Session.UserId, true);
        var (cid, _) = TerrenoService.GuardarCuadrilla(null, "Equipo 1", "Ductos", new[] { (tid, "M1") });
        TerrenoService.Programar(new[] { DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek) + 6) % 7) }, cid, obra, null, "Montaje de ductos");

        var obras = new ObrasViewModel();
        Mostrar(new ObrasView { DataContext = obras });
        obras.Abrir(obras.Filas[0]);
        Assert.True(obras.FichaAbierta);
        Mostrar(new ObrasView { DataContext = obras });

        var programa = new ProgramaTrabajoViewModel();
        programa.AbrirPanel(programa.Filas.SelectMany(f => f.Celdas).SelectMany(c => c.Actividades).Single());
        Mostrar(new ProgramaTrabajoView { DataContext = programa });

        Mostrar(new MiJornadaView { DataContext = new MiJornadaViewModel() });
        Mostrar(new OperacionView { DataContext = new OperacionViewModel() });
        Mostrar(new DocumentosTerrenoView { DataContext = new DocumentosTerrenoViewModel() });
        Mostrar(new EjecutadoObraView { DataContext = new EjecutadoObraViewModel(obra) });
    }
}
