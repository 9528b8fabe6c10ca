using PrivoRix.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Las vistas de Terreno cargan su XAML con el view model que les da el menú y se muestran en
/// una ventana sin pantalla: así salen los errores del XAML que sólo aparecen al cargarlo.
/// </summary>
public partial class TerrenoTests
{
    private static void Mostrar(Control vista, object vm)
    {
        // Sin la App del programa (AppPruebas), la aplicación de prueba no trae tema: sin él las
        // pestañas y grillas no arman sus plantillas y sus filas no se llegarían a enlazar.
        if (Application.Current is { } app && app.Styles.Count == 0)
        {
            app.Styles.Add(new FluentTheme());
            app.Styles.Add(new StyleInclude(new Uri("avares://Gescom.Tests"))
                { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
        }
        vista.DataContext = vm;
        var ventana = new Window { Width = 1280, Height = 800, Content = vista };
        ventana.Show();
        // Medir y ordenar arma las plantillas y enlaza las filas; no se dibuja: los pinceles de
        // Paleta nacen en el hilo de la primera prueba que los toca, que no siempre es éste.
        ventana.UpdateLayout();
        ventana.Close();
    }

    [AvaloniaFact] // J103
    public void Vista_ConfigTerreno_Carga()
    {
        BaseNueva();
        Obra();
        Mostrar(new ConfigTerrenoView(), new ConfigTerrenoViewModel { Pestania = 4 });
    }

    [AvaloniaFact] // J106, J108, J110
    public void Vista_Terreno_Carga()
    {
        BaseNueva();
        Obra();
        Mostrar(new TerrenoView(), new TerrenoViewModel { Pestania = TerrenoViewModel.PestaniaInconvenientes });
    }

    [AvaloniaFact] // J109
    public void Vista_PersonalTerreno_Carga()
    {
        BaseNueva();
        Trabajador();
        Mostrar(new PersonalTerrenoView(), new PersonalTerrenoViewModel { Pestania = PersonalTerrenoViewModel.PestaniaBitacora });
    }

    [AvaloniaFact] // J111
    public void Vista_GestionTerreno_Carga()
    {
        BaseNueva();
        var obra = Obra();
        TerrenoService.GuardarTarea(null, obra, Trabajador(), "Moldaje losa piso 3", null, DateTime.Today, 8);
        Mostrar(new GestionTerrenoView(), new GestionTerrenoViewModel { Pestania = 1, Modo = "tareas" });
        Mostrar(new GestionTerrenoView(), new GestionTerrenoViewModel { Pestania = 5, Modo = "peticiones" });
    }

    [AvaloniaFact] // J112
    public void Vista_Maestranza_Carga()
    {
        BaseNueva();
        Obra();
        Mostrar(new MaestranzaView(), new MaestranzaViewModel { Pestania = MaestranzaViewModel.PestaniaAnalisis });
    }

    [AvaloniaFact] // J113, J114, J118, J120
    public void Vista_MaterialesTerreno_Carga()
    {
        BaseNueva();
        Mostrar(new MaterialesTerrenoView(), new MaterialesTerrenoViewModel { Pestania = MaterialesTerrenoViewModel.PestaniaStock });
    }

    [AvaloniaFact] // J115
    public void Vista_FlotaTablero_Carga()
    {
        BaseNueva();
        TerrenoService.GuardarVehiculo(null, "ABCD12", "Camioneta", null, 10_000, null, null, null, true);
        Mostrar(new FlotaTableroView(), new FlotaTableroViewModel());
    }

    [AvaloniaFact] // J115: el tablero muestra la cuenta y la tarjeta del vehículo con su revisión vencida
    public void Vista_FlotaTablero_MuestraLaTarjetaYLaCuenta()
    {
        BaseNueva();
        TerrenoService.GuardarVehiculo(null, "ABCD12", "Camioneta", null, 10_000, DateTime.Today.AddDays(-3), null, null, true);
        var vm = new FlotaTableroViewModel();
        var ventana = new Window { Width = 1280, Height = 800, Content = new FlotaTableroView { DataContext = vm } };
        ventana.Show();
        ventana.UpdateLayout();
        var textos = ventana.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("ABCD12", textos);
        Assert.Contains("Requiere atención", textos);
        Assert.Contains("1", textos);                       // «Vehículos y maquinaria»
        Assert.Contains(textos, t => t?.StartsWith("Revisión técnica") == true);
        ventana.Close();
    }

    [AvaloniaFact] // J116
    public void Vista_FlotaTerreno_Carga()
    {
        BaseNueva();
        TerrenoService.GuardarVehiculo(null, "ABCD12", "Camioneta", null, 10_000, null, null, null, true);
        Mostrar(new FlotaTerrenoView(), new FlotaTerrenoViewModel { Pestania = 2 });
    }

    [AvaloniaFact] // J117, J119
    public void Vista_Rendimiento_Y_Horas_Cargan()
    {
        BaseNueva();
        Obra();
        Mostrar(new RendimientoView(), new RendimientoViewModel());
        Mostrar(new HorasProgramadoRealView(), new HorasProgramadoRealViewModel());
    }
}
