using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix;

public partial class App : Application
{
    private Views.ArranqueWindow? _arranque;
    private const string PasoLabelPreparar = "Preparar GescomLabel";
    private const string PasoLabelActualizar = "Buscar actualizaciones";
    private const string PasoLabelAbrir = "Abrir el diseñador";

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // En GescomLabel la aplicación lleva su propio nombre.
        if (Services.Session.EsAppLabel) Name = "GescomLabel";
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A partir de aquí todo error queda anotado en la bitácora.
        Services.Bitacora.Instalar();
        Controls.TablasDesplazables.Instalar();
        Controls.TransicionModal.Instalar();
        Controls.PillsVivos.Instalar();
        Controls.ColorFijoMac.Enganchar();
        // La paleta se aplica antes que ninguna ventana y se vuelve a aplicar al cambiar el tema.
        Paleta.AplicarTema(ActualThemeVariant == ThemeVariant.Dark);
        ActualThemeVariantChanged += (_, _) => Paleta.AplicarTema(ActualThemeVariant == ThemeVariant.Dark);
        // Lifetimes that are not desktop skip the whole startup and open no window.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktopInicial)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }
        // GescomLabel: arranque propio, sin pantalla de ingreso.
        if (Services.Session.EsAppLabel) { EngancharArchivosAbiertos(); base.OnFrameworkInitializationCompleted(); IniciarLabel(desktopInicial); return; }
        // Doble clic sobre un archivo nuestro: la app se abre (o pasa al frente) y ese archivo puede abrirse en el acto.
        EngancharArchivosAbiertos();
        // Gescom: la ventana de arranque se abre de inmediato y los tres pasos — base, licencia y nube, apertura — se muestran dentro de ella.
        var arranque = new Views.ArranqueWindow(new[] { "Preparar la base de datos", "Licencia y nube", "Abrir Gescom" });
        arranque.Show();
        // Called after Show so the startup window is already visible while the framework finishes
        // starting.
        base.OnFrameworkInitializationCompleted();
        arranque.EnCurso("Preparar la base de datos", "Revisando la estructura de la base…");
        // The database is prepared off the UI thread so the startup window keeps repainting while
        // it shows progress.
        Task.Run(() =>
        {
            Services.ModoDemo.PrepararDia();
            try { Db.EnsureCreated(); } catch (Exception ex) { Services.Bitacora.Escribir("EnsureCreated al abrir", ex); }
        }).ContinueWith(_ => Dispatcher.UIThread.Post(() => ContinuarArranque(arranque)));
    }

    /// <summary>Recibe los archivos con que se activa la aplicación (doble clic sobre un archivo nuestro) y los pasa a <see cref="Services.ArchivoAbierto"/>.</summary>
    private void EngancharArchivosAbiertos()
    {
        try
        {
            // If the lifetime does not offer activation, nothing is hooked and files opened by
            // double click are not received.
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime abrible) abrible.Activated += (_, e) =>
            {
                if (e is not FileActivatedEventArgs rutas) return;
                foreach (var archivo in rutas.Files)
                {
                    // Entries with no local path are skipped.
                    if (archivo.TryGetLocalPath() is { } ruta) Services.ArchivoAbierto.Recibir(ruta);
                }
            };
        }
        catch (Exception ex) { Services.Bitacora.Escribir("App: abrir archivos con doble clic", ex); }
    }


    /// <summary>Ventana del arranque para quien necesite mostrar avance (se arma en <see cref="ContinuarArranque(Views.ArranqueWindow)"/>).</summary>
    public static Views.ArranqueWindow? Arranque => (Current as App)?._arranque;

    private void ConectarPlataforma()
    {
        // Enganchar la plataforma para que los servicios (sin Avalonia) abran las ventanas.
        Services.Plataforma.ReiniciarAplicacion = () => { var exe = Environment.ProcessPath; if (exe != null) { var inicio = new ProcessStartInfo(exe) { UseShellExecute = true }; if (Db.Perfil.Length > 0) inicio.ArgumentList.Add("--perfil=" + Db.Perfil); Process.Start(inicio); } (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(); };
        Services.Plataforma.MostrarVoucherTexto = Views.VoucherWindow.MostrarTexto;
        Services.Plataforma.MostrarVoucherVenta = Views.VoucherWindow.Mostrar;
        Services.Plataforma.MostrarVistaPreviaImpresion = Views.VistaPreviaImpresionWindow.Mostrar;
        Services.Plataforma.CrearCliente = async () => await Views.ClienteWindow.Mostrar();
        Services.Plataforma.CrearProveedor = async () => await Views.ProveedorWindow.Mostrar();
        Services.Plataforma.CerrarAplicacion = () => (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        // Abrir un archivo con la app del sistema.
        Services.Plataforma.AbrirEnSistema = ruta =>
        {
            try { Process.Start(new ProcessStartInfo { FileName = ruta, UseShellExecute = true }); }
            catch (Exception ex) { Services.Bitacora.Escribir("AbrirEnSistema: " + ruta, ex); }
        };
        Services.Plataforma.ElegirArchivos = async (titulo, ext) =>
        {
            var ventana = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            // With no main window there is no parent for the picker, so the result is the same as
            // a cancel.
            if (ventana == null) return Array.Empty<string>();
            var provider = ventana.StorageProvider;
            var archivos = await provider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = titulo, AllowMultiple = true,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Archivos compatibles") { Patterns = ext.Split(',').Select(e => "*." + e.Trim()).ToArray() } }
            });
            // Cancelling the dialog gives an empty array, not null.
            return archivos.Select(f => f.Path.LocalPath).ToArray();
        };
        // Lo mismo, pero de a uno.
        Services.Plataforma.ElegirArchivo = async (titulo, ext) =>
        {
            var ventana = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (ventana == null) return null;
            var elegidos = await ventana.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = titulo, AllowMultiple = false,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Archivos compatibles") { Patterns = ext.Split(',').Select(e => "*." + e.Trim()).ToArray() } }
            });
            // Returns null when the user picks nothing.
            return elegidos.Count > 0 ? elegidos[0].Path.LocalPath : null;
        };
        // Dónde guardar un archivo nuevo: diálogo de guardar del sistema.
        Services.Plataforma.ElegirDondeGuardar = async (titulo, nombre) =>
        {
            var ventana = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (ventana == null) return null;
            var elegido = await ventana.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions { Title = titulo, SuggestedFileName = nombre, DefaultExtension = "db" });
            // Returns null when the save dialog is cancelled.
            return elegido?.Path.LocalPath;
        };
    }

    /// <summary>GescomLabel: muestra la ventana de arranque, busca una versión nueva y, si la hay, la instala y se reinicia; si no, abre el diseñador.</summary>
    private void IniciarLabel(IClassicDesktopStyleApplicationLifetime desktop)
    {
        Name = "GescomLabel";
        var arranque = new Views.ArranqueWindow(new[] { PasoLabelPreparar, PasoLabelActualizar, PasoLabelAbrir }) { Title = "GescomLabel" };
        arranque.Show();
        arranque.EnCurso(PasoLabelPreparar, "Revisando lo necesario para abrir…");
        // La búsqueda de la actualización corre en paralelo a preparar la base.
        var busca = Services.BoletaSii.ModoPruebas ? Task.FromResult<Services.Actualizador.Info?>(null) : Services.Actualizador.Chequear();
        Task.Run(() => { try { Db.EnsureCreated(); } catch (Exception ex) { Services.Bitacora.Escribir("GescomLabel: preparar al abrir", ex); } }).ContinueWith(_ => Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                arranque.EnCurso(PasoLabelActualizar, "Revisando si hay una versión nueva…");
                Services.Actualizador.Info? info = null;
                // Waits at most 3 seconds (3000 ms) for the update check. If it is slower or
                // throws, the designer opens with no update, so a slow or failed check never
                // blocks startup.
                try { if (await Task.WhenAny(busca, Task.Delay(3000)) == busca) info = await busca; }
                catch { }
                if (info != null && Services.Actualizador.PuedeAutoInstalar())
                    if (await ActualizarLabel(desktop, arranque, info)) return; // sigue el reinicio
            }
            catch (Exception ex) { Services.Bitacora.Escribir("GescomLabel: actualizar al abrir", ex); }
            AbrirLabel(desktop, arranque);
        }));
    }

    private static async Task<bool> ActualizarLabel(IClassicDesktopStyleApplicationLifetime desktop, Views.ArranqueWindow arranque, Services.Actualizador.Info info)
    {
        // The token source is disposed when this method ends, and the button that uses it is
        // removed before that.
        using var despues = new CancellationTokenSource();
        string titulo = $"Hay una versión nueva: GescomLabel {info.Version} (tienes la 1.0.3).";
        arranque.EnCurso(PasoLabelActualizar, titulo + " Descargando…", 0);
        // Pressing the button cancels the token. The download then returns a non-null result, this
        // method returns false, and the caller opens the designer as usual.
        arranque.Boton("Actualizar después", () => despues.Cancel());
        // p is a fraction from 0 to 1. For example, 0.42 shows as "42 %" in the text and as 42 on
        // the progress bar.
        var error = await Services.Actualizador.DescargarEInstalar(info, p => arranque.EnCurso(PasoLabelActualizar, $"{titulo} Descargando… {p:P0}", p * 100), automatico: true, cancelar: despues.Token);
        arranque.QuitarBoton();
        if (error != null)
        {
            // The "leave it for later" result comes from the user's choice, so only other errors
            // go to the log.
            if (error != "Actualización dejada para después.") Services.Bitacora.Escribir("GescomLabel: actualizar al abrir", new Exception(error));
            return false; // abre igual
        }
        arranque.EnCurso(PasoLabelActualizar, "Instalando GescomLabel " + info.Version + "… Se vuelve a abrir solo.", 100);
        await Task.Delay(900); // que alcance a leerse
        // Returning true makes the caller return without opening the designer. The relaunch after
        // installing is requested with automatico: true.
        desktop.Shutdown();
        return true;
    }

    private void AbrirLabel(IClassicDesktopStyleApplicationLifetime desktop, Views.ArranqueWindow arranque)
    {
        arranque.EnCurso(PasoLabelAbrir, "Abriendo GescomLabel…");
        try
        {
            // La plataforma se engancha antes de abrir la ventana.
            ConectarPlataforma();
            desktop.MainWindow = new Views.LabelWindow { DataContext = new LabelRootViewModel() };
            desktop.MainWindow.Show();
        }
        catch (Exception ex) { Services.Bitacora.Escribir("GescomLabel: abrir la ventana", ex); throw; }
        finally { arranque.Terminar(); }
    }

    private void ContinuarArranque(Views.ArranqueWindow arranque)
    {
        // Mientras dura el arranque, su ventana queda disponible en Arranque.
        _arranque = arranque;
        arranque.EnCurso("Licencia y nube", "Revisando la licencia y la conexión con la nube…");
        // In practice mode, sync, backups and the other background services are not started.
        if (!Services.PlantaPractica.Activa)
        {
            Services.SiiBridge.ArrancarEnSegundoPlanoAsync();
            if (Services.NubeService.Conectada) Services.NubeService.Arrancar(cadaSegundos: 5);
            Services.SiiEjecutor.Arrancar();
            Services.Respaldo.Automatico();
        }
        arranque.EnCurso("Abrir Gescom", "Abriendo la pantalla de ingreso…");
        // Los sensores, si corresponde.
        try { Services.LectorSensores.ArrancarSiCorresponde(); }
        catch (Exception ex) { Services.Bitacora.Escribir("Sensores al abrir", ex); }
        // Lo mismo para la tablet de planta.
        try { Services.TabletPlanta.ArrancarSiCorresponde(); }
        catch (Exception ex) { Services.Bitacora.Escribir("Tablet de planta al abrir", ex); }
        // The hooks must be in place before RootViewModel is created, for the same reason as in
        // AbrirLabel.
        ConectarPlataforma();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
        {
            d.MainWindow = new Views.MainWindow { DataContext = new RootViewModel() };
            d.MainWindow.Show();
        }
        arranque.Terminar();
        // Once startup ends, Arranque returns null, and callers must handle that.
        _arranque = null;
    }
}
