using System;
using System.Linq;
using Avalonia;

namespace PrivoRix;

/// <summary>
/// Arranque de la aplicación Label, compañera de PrivoRix: usa su propia carpeta de
/// datos y su propia instancia única por perfil.
/// </summary>
public static class LabelInicio
{
    /// <summary>
    /// Field keeps the mutex referenced for the whole run; the name is held only while this process
    /// owns the handle.
    /// </summary>
    private static System.Threading.Mutex? _instanciaUnica;

    public static void Abrir(string[] args)
    {
        // Debe fijarse antes de que App.Inicializar() lea los ajustes y abra la base.
        Data.Db.NombreCarpeta = "GescomLabel";
        // Marca la app Label.
        Services.Session.EsAppLabel = true;

        // Perfil(es) independiente(s) por --perfil (soporta 1 o más: --perfil=T,H).
        string perfil = (Array.Find(args, a => a.StartsWith("--perfil=", StringComparison.Ordinal))?[9..] ?? "").Trim();
        // Only letters and digits of the profile go into the name, so "--perfil=T,H" gives
        // "GescomLabel-Instancia-TH".
        string claveUnica = "GescomLabel-Instancia" + (perfil.Length > 0
            ? "-" + new string(perfil.ToCharArray().Where(char.IsLetterOrDigit).ToArray()) : "");
        // With no profile the key is just "GescomLabel-Instancia", distinct from the main app's
        // key.
        _instanciaUnica = new System.Threading.Mutex(true, claveUnica, out bool creada);

        // Buzón del archivo abierto desde el escritorio (ver ArchivoAbierto.FijarBuzon/Recibir).
        Services.ArchivoAbierto.FijarBuzon(claveUnica);
        string? archivoAbierto = Services.ArchivoAbierto.DeArgumentos(args);
        // A second launch with the same key hands its file to the running copy through the mailbox
        // and exits without opening a window.
        if (!creada)
        {
            if (archivoAbierto != null)
                Services.ArchivoAbierto.DejarEnBuzon(archivoAbierto);
            return; // ya abierta: deja el archivo en el buzón y sale
        }
        // The first instance takes its own file before the UI starts.
        if (archivoAbierto != null) Services.ArchivoAbierto.Recibir(archivoAbierto);

        Program.BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }
}
