using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Las vistas de Inicio y Configuración cargan su XAML con el view model que les da el menú y se
/// muestran en una ventana sin pantalla (salen los errores del XAML que sólo aparecen al cargarlo).
/// </summary>
public partial class ConfiguracionTests
{
    private static void Mostrar(Control vista, object vm)
    {
        // Sin la App del programa la aplicación de prueba no trae tema: sin él no se arman las
        // plantillas de pestañas y grillas.
        if (Application.Current is { } app && app.Styles.Count == 0)
        {
            app.Styles.Add(new FluentTheme());
            app.Styles.Add(new StyleInclude(new Uri("avares://Gescom.Tests"))
                { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
        }
        vista.DataContext = vm;
        var ventana = new Window { Width = 1280, Height = 800, Content = vista };
        ventana.Show();
        ventana.UpdateLayout();
        ventana.Close();
    }

    [AvaloniaFact] // J001
    public void Vista_Inicio_Carga() { BaseNueva(); Mostrar(new InicioView(), new InicioViewModel(_ => { })); }

    [AvaloniaFact] // J159
    public void Vista_ConfigTienda_Carga() { BaseNueva(); Mostrar(new ConfigTiendaView(), new ConfigTiendaViewModel(_ => { })); }

    [AvaloniaFact] // J160
    public void Vista_PedidosOnline_Carga() { BaseNueva(); Mostrar(new PedidosOnlineView(), new PedidosOnlineViewModel()); }

    [AvaloniaFact] // J161
    public void Vista_Productos_Carga() { BaseNueva(); Mostrar(new ProductosView(), new ProductosViewModel()); }

    [AvaloniaFact] // J164
    public void Vista_PuntosConfig_Carga() { BaseNueva(); Mostrar(new PuntosConfigView(), new PuntosConfigViewModel()); }

    [AvaloniaFact] // J167, J169, J170
    public void Vista_Usuarios_Carga() { BaseNueva(); Mostrar(new UsuariosView(), new UsuariosViewModel()); }

    [AvaloniaFact] // J171
    public void Vista_Parametros_Carga() { BaseNueva(); Mostrar(new ParametrosView(), new ParametrosViewModel()); }

    [AvaloniaFact] // J173
    public void Vista_ConfigImpresion_Carga() { BaseNueva(); Mostrar(new ConfigImpresionView(), new ConfigImpresionViewModel()); }

    [AvaloniaFact] // J122
    public void Vista_AccesoSii_Carga() { BaseNueva(); Mostrar(new AccesoSiiView(), new AccesoSiiViewModel()); }
    [AvaloniaFact]
    public void Vista_VisorFotos_MuestraLaFoto()
    {
        // Una foto PNG de 4×3 escrita en disco y leída como la traen los formularios.
        var ruta = Path.Combine(Directory.CreateTempSubdirectory("gescom-foto-").FullName, "foto.png");
        using (var bmp = new Avalonia.Media.Imaging.WriteableBitmap(new PixelSize(4, 3), new Vector(96, 96)))
            bmp.Save(ruta);
        var vm = new VisorFotosViewModel();
        vm.Abrir("Fotos de la obra", "", [("foto.png", "", File.ReadAllBytes(ruta))]);
        var vista = new VisorFotos { DataContext = vm };
        var ventana = new Window { Width = 1280, Height = 800, Content = vista };
        ventana.Show();
        ventana.UpdateLayout();
        var zoom = vista.FindControl<PrivoRix.Controls.VisorZoom>("Zoom")!;
        Assert.True(vista.IsVisible);
        Assert.Same(vm.Elegida!.Grande, zoom.Fuente);
        Assert.Equal(new PixelSize(4, 3), zoom.Fuente!.PixelSize);
        ventana.Close();
    }
}
