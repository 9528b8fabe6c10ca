using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Pantallas y enlaces que abrían otra cosa o nada: las entradas del menú y los saltos
/// entre pantallas llegan a la suya, y sus botones hacen lo que dicen.
/// </summary>
[Collection("Db")]
public class EnlacesTests
{
    private static void BaseNueva(string modulos = "")
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-enl-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        using (var cn = Db.Open())
            Db.Execute(cn, "UPDATE config_empresa SET modulos = $m, rut = '76.543.210-3', ciudad_sii = 'Temuco' WHERE id = 1", ("$m", modulos));
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    private static Window Mostrar(Control vista)
    {
        var ventana = new Window { Content = vista, Width = 1400, Height = 900 };
        ventana.Show();
        Dispatcher.UIThread.RunJobs();
        return ventana;
    }

    private static List<string> Textos(Window v) =>
        v.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "").ToList();

    /// <summary>Da el paso (menú o enlace) y comprueba que la ventana muestra la vista T.</summary>
    private static void Pagina<T>(Window ventana, Action abrir) where T : Control
    {
        abrir();
        Dispatcher.UIThread.RunJobs();
        Assert.Single(ventana.GetVisualDescendants().OfType<T>());
    }

    [AvaloniaFact] // J018, J052, J099
    public void Menu_RentabilidadSusSaltosCalidadYObras_AbrenSuPantalla()
    {
        BaseNueva("ot,produccion,fabrica,industria,obras");
        Assert.Null(ObrasService.GuardarObra(null, "OB-1", "Edificio Los Aromos", null, "", null, null, 0, 0, 0, 0, "").Error);
        var principal = new MainViewModel(() => { });
        var ventana = Mostrar(new MainView { DataContext = principal });

        // Ventas › Rentabilidad Servicio Técnico, y de ahí a Costos de OT y de vuelta.
        Pagina<RentabilidadOtView>(ventana, () => principal.IrA("Rentabilidad Servicio Técnico"));
        var rent = Assert.IsType<RentabilidadOtViewModel>(principal.CurrentPage);
        Pagina<CostosOtView>(ventana, () => rent.RevisarAquiCommand.Execute(null));
        var costos = Assert.IsType<CostosOtViewModel>(principal.CurrentPage);
        Pagina<RentabilidadOtView>(ventana, () => costos.VerRentabilidadCommand.Execute(null));

        // Industria › Tu planta hoy: la tarjeta de Calidad abre Calidad.
        Pagina<TuPlantaHoyView>(ventana, () => principal.IrA("Tu planta hoy"));
        var planta = Assert.IsType<TuPlantaHoyViewModel>(principal.CurrentPage);
        Pagina<CalidadView>(ventana, () => planta.Ir(planta.Areas.Single(a => a.Area.Clave == "Calidad").Destino));

        // Obras: «Nueva obra» y «Editar datos» abren la ficha.
        Pagina<ObrasView>(ventana, () => principal.IrA("Obras"));
        var obras = Assert.IsType<ObrasViewModel>(principal.CurrentPage);
        obras.NuevaObraCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("(Sin cliente)", obras.DCliente?.Nombre);
        Assert.Contains("Nueva obra", Textos(ventana));
        obras.CerrarDatosCommand.Execute(null);
        obras.Obra = obras.Filas.Single().O;
        obras.EditarDatosCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Datos de OB-1", Textos(ventana));
        ventana.Close();
        principal.Detener();
    }

    [AvaloniaFact] // J098
    public void PlantaPractica_EmpezarDeNuevo_BorraLaPlantaYReinicia()
    {
        BaseNueva();
        var perfil = typeof(Db).GetField("_perfil", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var antes = (perfil.GetValue(null), Plataforma.ReiniciarAplicacion);
        bool reinicio = false;
        try
        {
            // Esta es la ventana de práctica (--perfil=planta-practica); reiniciar solo se anota.
            perfil.SetValue(null, PlantaPractica.Perfil);
            Plataforma.ReiniciarAplicacion = () => reinicio = true;
            var ventana = Mostrar(new PlantaPracticaView { DataContext = new PlantaPracticaViewModel() });
            Button Boton(string texto) => ventana.GetVisualDescendants().OfType<Button>()
                .Single(b => b.IsEffectivelyVisible && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == texto));
            Boton("Empezar de nuevo").Command!.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Boton("Sí, empezar de nuevo").Command!.Execute(null);
            ventana.Close();
        }
        finally { perfil.SetValue(null, antes.Item1); Plataforma.ReiniciarAplicacion = antes.ReiniciarAplicacion; }
        Assert.True(reinicio);
        Assert.False(File.Exists(Db.DbPath));
    }

    [AvaloniaFact] // J119
    public void HhProgramado_CuentaLaGenteDeLaCuadrilla()
    {
        BaseNueva();
        var (obra, e) = TerrenoService.GuardarObra(null, "", "Edificio Los Aromos", null, "", -33.45, -70.66, 120, "A", 10, null, 0);
        Assert.Null(e);
        var gente = new[] { ("Pedro Soto", "M1"), ("Juan Rojas", "A1") }
            .Select(p => (TerrenoService.GuardarTrabajador(null, "", p.Item1, "Maestro", 9000, null, true).Id, p.Item2)).ToList();
        Assert.Null(TerrenoService.GuardarCuadrilla(null, "Equipo Alfa", "Ductos", gente).Error);

        // Programa de trabajo: la cuadrilla, la obra y de lunes a viernes.
        var programa = new ProgramaTrabajoViewModel(_ => { });
        programa.NuevaCommand.Execute(null);
        programa.NCuadrilla = programa.CuadrillasCombo.Single(c => c.Nombre.StartsWith("Equipo Alfa"));
        programa.NObra = programa.ObrasCombo.Single(o => o.Id == obra);
        programa.NActividad = "Montaje de ductos";
        programa.TodaLaSemanaCommand.Execute(null);
        programa.GuardarNuevoCommand.Execute(null);
        Assert.Equal("", programa.NError);

        var ventana = Mostrar(new HorasProgramadoRealView { DataContext = new HorasProgramadoRealViewModel() });
        double horas = 2 * 5 * RecordatoriosService.HorasJornada();
        Assert.Contains(horas.ToString("#,##0.#", InvComun.Cl) + " h", Textos(ventana));
        ventana.Close();
    }

    [AvaloniaFact] // J122
    public void ConfiguracionSii_MuestraLaEmpresaSinCajasParaEditarla()
    {
        BaseNueva();
        var ventana = Mostrar(new AccesoSiiView { DataContext = new AccesoSiiViewModel() });
        Assert.Contains("Temuco", Textos(ventana));
        Assert.DoesNotContain(ventana.GetVisualDescendants().OfType<TextBox>(), t => t.Text is "Temuco" or "76.543.210-3" && !t.IsReadOnly);
        ventana.Close();
    }
}
