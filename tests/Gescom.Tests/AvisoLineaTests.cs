using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// La línea de aviso (AvisoLinea) en Compras › Bandeja de facturas: el aviso que pone la página se
/// ve, la x lo cierra y el siguiente aviso lo vuelve a mostrar.
/// </summary>
[Collection("Db")]
public class AvisoLineaTests
{
    [AvaloniaFact]
    public async Task BandejaFacturas_TraerDelSiiSinRut_ElAvisoSeVe_LaXLoCierra_YElSiguienteVuelve()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-aviso-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
        var vm = new BandejaFacturasViewModel();
        var ventana = new Window { Content = new BandejaFacturasView { DataContext = vm }, Width = 1280, Height = 800 };
        ventana.Show();

        async Task<AvisoLinea> Traer()
        {
            // La primera carga de la bandeja (con velo) termina antes de que se pueda traer.
            for (int i = 0; i < 100 && vm.Ocupada; i++) await Task.Delay(50);
            await vm.TraerDelSiiCommand.ExecuteAsync(null);
            Assert.NotNull(ventana.CaptureRenderedFrame());
            var texto = ventana.GetVisualDescendants().OfType<TextBlock>()
                .Single(t => t.Text?.StartsWith("Del SII: no se pudo traer: Falta el RUT") == true);
            Assert.True(texto.IsEffectivelyVisible && texto.Bounds.Width > 0);
            return texto.FindAncestorOfType<AvisoLinea>()!;
        }

        var aviso = await Traer();
        aviso.GetVisualDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.False(aviso.IsVisible);
        Assert.Equal("", vm.Estado);
        Assert.Same(aviso, await Traer());
        ventana.Close();
    }
}
