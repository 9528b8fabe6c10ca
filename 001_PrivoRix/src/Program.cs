using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data.Core.Plugins;
using PrivoRix.ViewModels;

namespace PrivoRix;

sealed partial class Program
{
    /// <summary>
    /// Static so the mutex is not collected while the app runs, which would release the
    /// single-instance name.
    /// </summary>
    private static System.Threading.Mutex? _instanciaUnica;

    [STAThread]
    public static void Main(string[] args)
    {
        // Perfil(es) independiente(s) por --perfil (soporta 1 o más perfiles: --perfil=T,H).
        string perfil = (Array.Find(args, a => a.StartsWith("--perfil=", StringComparison.Ordinal))?[9..] ?? "").Trim();
        // Must be set before the key is built, because the cilindros variant gets its own key and
        // can run beside the normal app.
        Services.Session.EsAppCilindros = Array.Exists(args, a => a == "--cilindros");
        // Instancia única por perfil y por app (la variante de cilindros lleva su propia clave).
        string claveUnica = "PrivoRixLite-Instancia" + (perfil.Length > 0
            ? "-" + new string(perfil.ToCharArray().Where(char.IsLetterOrDigit).ToArray()) : "")
            + (Services.Session.EsAppCilindros ? "-Cilindros" : "");
        _instanciaUnica = new System.Threading.Mutex(true, claveUnica, out bool creada);
        // Buzón del archivo abierto desde el escritorio (ver ArchivoAbierto.FijarBuzon/Recibir).
        Services.ArchivoAbierto.FijarBuzon(claveUnica);
        string? archivoAbierto = Services.ArchivoAbierto.DeArgumentos(args);
        // Only the mutex owner continues; later launches leave their file in the mailbox and
        // return.
        if (!creada)
        {
            if (archivoAbierto != null)
                Services.ArchivoAbierto.DejarEnBuzon(archivoAbierto);
            return; // ya abierta: deja el archivo en el buzón y sale
        }
        if (archivoAbierto != null) Services.ArchivoAbierto.Recibir(archivoAbierto);
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new AvaloniaNativePlatformOptions
            {
                RenderingMode = ModoDeDibujoMac()
            })
            .WithInterFont()
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);

    /// <summary>Cómo dibuja la ventana en macOS: Metal si lo hay, si no OpenGL y, en último
    /// caso, por software (en las otras plataformas no se usa).</summary>
    private static AvaloniaNativeRenderingMode[] ModoDeDibujoMac() =>
        [AvaloniaNativeRenderingMode.Metal, AvaloniaNativeRenderingMode.OpenGl, AvaloniaNativeRenderingMode.Software];
} 

/// <summary>
/// Views are found by type name through reflection, so trimming can remove views that nothing
/// references directly.
/// </summary>
[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;
        
        // "X.ViewModels.FooViewModel" becomes "X.Views.FooView"; every "ViewModel" in the full
        // name is replaced, namespace included.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        // The view needs a public parameterless constructor; if none matches, a text block names
        // the missing type.
        if (type != null) 
            return (Control)Activator.CreateInstance(type)!;
        
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
