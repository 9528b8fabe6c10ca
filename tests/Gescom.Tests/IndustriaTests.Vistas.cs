using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Las vistas de Industria cargan: el view model real, tal como lo arma el menú, se muestra en una
/// ventana y el ViewLocator de la App halla su vista (un error del XAML salta al mostrarla).
/// </summary>
[Collection("Db")]
public class IndustriaVistasTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-indv-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    /// <summary>Muestra el view model en una ventana y devuelve su vista, ya cargada.</summary>
    private static TVista Mostrar<TVista>(object vm) where TVista : Control
    {
        var ventana = new Window { Content = vm, Width = 1280, Height = 800 };
        ventana.Show();
        try
        {
            var vista = ventana.GetVisualDescendants().OfType<TVista>().FirstOrDefault();
            Assert.NotNull(vista);
            Assert.Same(vm, vista.DataContext);
            Assert.NotNull(ventana.CaptureRenderedFrame());
            return vista;
        }
        finally { ventana.Close(); }
    }

    [AvaloniaFact]
    public void Andon_SeMuestra()
    {
        BaseNueva();
        Mostrar<AndonView>(new AndonViewModel(false));
    }

    [AvaloniaFact]
    public void Ingenieria_SeMuestra()
    {
        BaseNueva();
        Mostrar<IngenieriaView>(new IngenieriaViewModel());
    }

    [AvaloniaFact]
    public void Diagramas_SeMuestra()
    {
        BaseNueva();
        Mostrar<ProcesoView>(new ProcesoViewModel(_ => { }));
    }

    [AvaloniaFact]
    public void Planta_ConIndustria_SeRefrescaEnPantallaConSuFiltroDeProcesos()
    {
        BaseNueva();
        using (var cn = Db.Open())
            Db.Execute(cn, "UPDATE config_empresa SET modulos = @m WHERE id = 1", ("@m", (object?)"produccion,fabrica,industria"));
        var vm = new PlantaViewModel();
        var ventana = new Window { Content = vm };
        ventana.Show();
        // Cada carga arma de nuevo la lista de procesos: el combo en pantalla no vuelve a cargar.
        vm.Refrescar();
        Assert.Equal(0, vm.PerfilFiltroSel?.Id);
        Assert.NotNull(ventana.GetVisualDescendants().OfType<PlantaView>().FirstOrDefault());
        ventana.Close();
    }

    [AvaloniaFact]
    public void Series_SeMuestra()
    {
        BaseNueva();
        Mostrar<SeriesView>(new SeriesViewModel());
    }

    [AvaloniaFact]
    public void Calidad_SeMuestra_YElSpcAbreEnSuPestana()
    {
        BaseNueva();
        Mostrar<CalidadView>(new CalidadViewModel());
        var spc = new CalidadViewModel { Pestania = 6, TituloPantalla = "¿Mi proceso va bien?", TecnicoPantalla = "CONTROL ESTADÍSTICO DEL PROCESO · SPC" };
        Mostrar<CalidadView>(spc);
        Assert.Equal(6, spc.Pestania);
    }

    [AvaloniaFact]
    public void Rotulado_SeMuestra()
    {
        BaseNueva();
        Mostrar<RotuladoView>(new RotuladoViewModel());
    }

    [AvaloniaFact]
    public void Auditorias_SeMuestra()
    {
        BaseNueva();
        Mostrar<AuditoriasView>(new AuditoriasViewModel());
    }

    [AvaloniaFact]
    public void ProveedoresCalidad_SeMuestra()
    {
        BaseNueva();
        Mostrar<ProveedoresCalidadView>(new ProveedoresCalidadViewModel());
    }

    [AvaloniaFact]
    public void Sensores_SeMuestra()
    {
        BaseNueva();
        Mostrar<SensoresView>(new SensoresViewModel());
    }

    [AvaloniaFact]
    public void SensoresEnVivo_SeMuestra()
    {
        BaseNueva();
        Mostrar<SensoresEnVivoView>(new SensoresEnVivoViewModel());
    }

    [AvaloniaFact]
    public void FichaSensor_SeMuestra()
    {
        BaseNueva();
        Mostrar<FichaSensorView>(new FichaSensorViewModel());
    }

    [AvaloniaFact]
    public void Jornada_SeMuestra()
    {
        BaseNueva();
        Mostrar<JornadaView>(new JornadaViewModel());
    }

    [AvaloniaFact]
    public void Jornada_MuestraLaMediaHoraTrabajada_YAyerNada()
    {
        BaseNueva();
        Assert.Null(FabricaService.GuardarOperario(null, "Ana Soto", 5000, true));
        Assert.Null(FabricaService.GuardarEtapa(null, "Corte", "#E67E22", true));
        long operario, etapa, producto;
        using (var cn = Db.Open())
        {
            operario = Db.Scalar<long>(cn, "SELECT id FROM fabrica_operarios WHERE nombre = 'Ana Soto'");
            etapa = Db.Scalar<long>(cn, "SELECT id FROM fabrica_etapas WHERE nombre = 'Corte'");
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo) VALUES ('M1', 'Mesa', 1)");
            producto = Db.LastInsertId(cn);
        }
        var (orden, _, error) = ProduccionService.CrearOrden(0, DateTime.Today, [(producto, 1)], "");
        Assert.Null(error);
        Assert.Null(TerminalPlantaService.Empezar(operario, orden, etapa, DateTime.Today.AddHours(9)).Error);
        Assert.Null(TerminalPlantaService.Pausar(operario, DateTime.Today.AddHours(9.5)));

        var ventana = new Window { Content = new JornadaViewModel(), Width = 1280, Height = 800 };
        ventana.Show();
        try
        {
            List<string?> Textos() => ventana.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("30 min", Textos());
            Assert.Contains("Empezó Corte", Textos());
            Assert.Contains(Textos(), t => t?.StartsWith("Ana trabajó 30 min en 1 orden(es)") == true);

            var ayer = ventana.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Ayer");
            ayer.Command!.Execute(ayer.CommandParameter);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.Contains("Ana no registró nada en ese día.", Textos());
        }
        finally { ventana.Close(); }
    }

    [AvaloniaFact]
    public void AsientosProduccion_SeMuestra()
    {
        BaseNueva();
        Mostrar<AsientosProduccionView>(new AsientosProduccionViewModel());
    }

    [AvaloniaFact]
    public void ProductosMedida_SeMuestra()
    {
        BaseNueva();
        Mostrar<ProductosMedidaView>(new ProductosMedidaViewModel());
    }

    // Auditoría Interna (J126, Reportes) usa las mismas ayudas.
    [AvaloniaFact]
    public void ReporteAuditoriaInterna_SeMuestra()
    {
        BaseNueva();
        Mostrar<ReporteAuditoriaInternaView>(new ReporteAuditoriaInternaViewModel());
    }
}
