using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>El arranque: sin licencia se queda en la activación; detrás de ella, el ingreso y la
/// ventana principal con su menú.</summary>
[Collection("Db")]
public class InicioTests
{
    /// <summary>Base nueva en una carpeta propia (sin licencia en ella).</summary>
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-inicio-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Session.Clear();
    }

    /// <summary>Entra como admin/admin por la pantalla de ingreso (la instalación nueva pide
    /// clave propia) y devuelve la vista principal que arma RootViewModel al entrar.</summary>
    private static MainViewModel Entrar(Action alSalir)
    {
        var login = new LoginViewModel { Usuario = "admin", Password = "admin" };
        MainViewModel? principal = null;
        login.OnSuccess = () => principal = new MainViewModel(alSalir);
        login.IngresarCommand.Execute(null);
        Assert.True(login.PideCambioClave);
        login.ClaveNueva = login.ClaveNueva2 = "clave-propia-1";
        login.ConfirmarClaveNuevaCommand.Execute(null);
        Assert.Equal("", login.Error);
        return Assert.IsType<MainViewModel>(principal);
    }

    [AvaloniaFact]
    public async Task SinLicencia_QuedaEnLaActivacion_YElCodigoVacioLoContestaLaPantalla()
    {
        BaseNueva();
        var raiz = new RootViewModel();
        var act = Assert.IsType<ActivacionViewModel>(raiz.CurrentView);
        bool entro = false;
        act.OnSuccess = () => entro = true;

        await act.ActivarCommand.ExecuteAsync(null);

        Assert.Equal("Escribe el código de instalación.", act.Error);
        Assert.False(entro);
        Assert.IsType<ActivacionViewModel>(raiz.CurrentView);

        // La ventana principal muestra la activación (vista hallada por el ViewLocator).
        var ventana = new MainWindow { DataContext = raiz };
        ventana.Show();
        Assert.NotNull(ventana.GetVisualDescendants().OfType<ActivacionView>().FirstOrDefault());
        ventana.Close();
    }

    [AvaloniaFact]
    public void AdminAdmin_AbreLaPrincipal_ConElMenuDeSusPermisos()
    {
        BaseNueva();
        var principal = Entrar(() => { });
        var titulos = principal.Items.Select(i => i.Titulo).ToList();

        Assert.Equal("Inicio", titulos[0]);
        Assert.Equal("Ayuda", titulos[^1]);
        Assert.Contains("Ventas", titulos);
        // «Permisos» es solo del administrador, y admin lo es.
        var config = principal.Items.Single(i => i.Titulo == "Configuración");
        Assert.Contains(config.Hijos, h => h.Titulo == "Permisos");
        // Sin los módulos de producción no hay grupo de Producción.
        Assert.DoesNotContain("Producción", titulos);

        // La vista principal se arma con ese menú.
        var ventana = new Window { Content = new MainView { DataContext = principal } };
        ventana.Show();
        var menu = ventana.GetVisualDescendants().OfType<ListBox>().First(l => l.Name == "navegacion");
        Assert.Equal(principal.Items.Count, menu.ItemCount);
        ventana.Close();
        principal.Detener();
    }

    [Fact]
    public void ClaveEquivocada_SeRechaza()
    {
        BaseNueva();
        bool entro = false;
        var login = new LoginViewModel { Usuario = "admin", Password = "otra", OnSuccess = () => entro = true };

        login.IngresarCommand.Execute(null);

        Assert.Equal("Usuario o clave incorrectos.", login.Error);
        Assert.False(entro);
        Assert.Equal(0, Session.UserId);
    }

    [AvaloniaFact]
    public void UnaEntradaDelMenu_AbreSuPantalla()
    {
        BaseNueva();
        var principal = Entrar(() => { });

        principal.IrA("Usuarios");

        Assert.IsType<UsuariosViewModel>(principal.CurrentPage);
        Assert.Equal("Configuración", principal.SelectedItem?.Padre?.Titulo);
        principal.Detener();
    }

    [AvaloniaFact]
    public void CerrarSesion_VuelveAlIngreso()
    {
        BaseNueva();
        ViewModelBase? vista = null;
        // Lo mismo que hace RootViewModel al cerrar la sesión.
        var principal = Entrar(() => { Session.Clear(); vista = new LoginViewModel(); });

        principal.CerrarSesionCommand.Execute(null);

        Assert.IsType<LoginViewModel>(vista);
        Assert.Equal(0, Session.UserId);
        principal.Detener();
    }
}
