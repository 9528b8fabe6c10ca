using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class RootViewModel : ViewModelBase
{
    [ObservableProperty]
    private ViewModelBase _currentView;

    public RootViewModel()
    {
        // La licencia se revisa antes que nada: sin ella tampoco se abre la planta de práctica.
        var licencia = Licencia.Verificar();
        if (PlantaPractica.Activa && licencia.Valida)
        {
            // Modo práctica: en vez del login, una ventana que prepara los datos y abre el sistema.
            // Al cerrar sesión se cierra la aplicación.
            var prep = new PreparandoPracticaViewModel();
            // Assigned to the field, not the property, because nothing is bound yet while the
            // constructor runs.
            _currentView = prep;
            prep.Listo = () => CurrentView = new MainViewModel(() =>
            {
                Session.Clear();
                // On logout in practice mode the main view is replaced by a preparing screen whose
                // callback does nothing, then closing is posted so the view switch is handled
                // first.
                CurrentView = new PreparandoPracticaViewModel { Listo = () => { } };
                Dispatcher.UIThread.Post(() => Plataforma.CerrarAplicacion());
            });
            // Dispatcher: la preparación arranca después de terminar este constructor.
            Dispatcher.UIThread.Post(async () => await prep.PrepararAsync());
            return;
        }
        // The license is checked even when a preconfiguration is present, since module review and
        // cloud sync below depend on it in both cases.
        // Con preconfiguración, la activación arranca sola.
        if (Preconfiguracion.Leer() != null)
        {
            var act = CrearActivacion("preconfig");
            _currentView = act;
            Dispatcher.UIThread.Post(async () => await act.PrepararAsync());
        }
        else
            _currentView = !licencia.Valida ? CrearActivacion(licencia.Motivo) : CrearLogin();
        // Both run only with a valid license, including when activation was started by a
        // preconfiguration.
        if (licencia.Valida) Licencia.RevisarModulos(true);
        if (licencia.Valida) NubePendiente.Iniciar();
    }

    /// <summary>Cierra la sesión y vuelve al login.</summary>
    void CerrarSesion()
    {
        // La vista que se deja apaga sus relojes y suelta la nube antes de volver al ingreso.
        (CurrentView as MainViewModel)?.Detener();
        Session.Clear();
        CurrentView = CrearLogin();
    }

    private ActivacionViewModel CrearActivacion(string motivo) => new(motivo)
    {
        OnSuccess = () => CurrentView = CrearLogin()
    };

    private LoginViewModel CrearLogin()
    {
        var login = new LoginViewModel();
        login.OnSuccess = async () =>
        {
            // Primero la revisión con la consola (con tope de tiempo), después el menú.
            login.EntrandoTexto = "Revisando tu empresa en la consola…";
            // WhenAny caps the wait at ten seconds; if the review is slower the menu opens anyway
            // and the review keeps running.
            await EsperarConsola(TimeSpan.FromSeconds(10));
            login.EntrandoTexto = "";
            CurrentView = new MainViewModel(CerrarSesion);
        };
        return login;
    }

    /// <summary>Espera la revisión de módulos hasta el tope. El catch loguea para que una
    /// falla no quede invisible.</summary>
    public static async Task EsperarConsola(TimeSpan tope)
    {
        // En modo práctica no se espera la revisión.
        if (PlantaPractica.Activa) return;
        // An exception thrown by the review task is not rethrown by WhenAny, so this catch only
        // sees errors raised while starting the review.
        try { await Task.WhenAny(Licencia.RevisarModulos(true), Task.Delay(tope)); }
        catch (Exception ex) { Bitacora.Escribir("RootViewModel.EsperarConsola", ex); }
    }
}
