using System;
using System.IO;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.Services;

// ============================================================
//  EL GESCOMLABEL — un producto aparte, con nombre, versión y carpeta propios.
// ============================================================

public static class LabelApp
{
    public const string Nombre = "GescomLabel";
    public const string Version = "1.0.3";
    public const string UrlApi = "https://ventas.example/puntodeventas/pdv_label_api.php";
    public const string UrlDescargas = "https://descargas.example/gescomlabel.php";
    public const string UrlVersion = "https://descargas.example/gescomlabel/version.json";
    const string PrefCarpeta = "label_carpeta";

    /// <summary>
    /// La URL del aviso de versión. Si el entorno trae en GESCOMLABEL_VERSION_URL
    /// una URL http a la máquina local, se usa esa (para probar en local);
    /// si no, la de producción.
    /// </summary>
    public static string UrlVersionVigente
    {
        get
        {
            try
            {
                string env = Environment.GetEnvironmentVariable("GESCOMLABEL_VERSION_URL") ?? "";
                // Only plain http to a loopback host is accepted; any other value, including https
                // or a remote host, falls back to the production address.
                if (Uri.TryCreate(env, UriKind.Absolute, out var u)
                    && u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)
                    return env;
            }
            catch { }
            return UrlVersion;
        }
    }

    /// <summary>La carpeta por defecto: Documentos/GescomLabel.</summary>
    public static string CarpetaPorDefecto =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Nombre);

    /// <summary>
    /// La carpeta de trabajo del Label. Se guarda en las preferencias; si no hay
    /// ninguna o ya no existe, se usa la carpeta por defecto.
    /// </summary>
    public static string Carpeta
    {
        get
        {
            try
            {
                string q = Prefs.GetTexto(PrefCarpeta, "").Trim();
                // A saved folder that has since been removed is ignored rather than recreated.
                if (q.Length > 0 && Directory.Exists(q)) return q;
            }
            catch { }
            return CarpetaPorDefecto;
        }
        set => Prefs.SetTexto(PrefCarpeta, (value ?? "").Trim());
    }

    /// <summary>La carpeta de trabajo para mostrarla, con ~ si cuelga de la carpeta
    /// del usuario.</summary>
    public static string CarpetaCorta()
    {
        string carpeta = Carpeta;
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A home of one character or less, such as "/", would match every path, so it is skipped.
        // The prefix check is case-insensitive and does not require a separator, so "/home/ana2/x"
        // under home "/home/ana" would show as "~2/x".
        if (home.Length <= 1 || !carpeta.StartsWith(home, StringComparison.OrdinalIgnoreCase))
            return carpeta;
        return "~" + carpeta.Substring(home.Length);
    }

    /// <summary>
    /// Abre las etiquetas en la carpeta de trabajo; si falla, lo anota y usa la
    /// carpeta por defecto.
    /// </summary>
    public static void AbrirAlmacen()
    {
        try
        {
            Etiquetador.Archivos     = new EtiquetasEnArchivos(Carpeta);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("GescomLabel: carpeta de trabajo", ex);
            // The fallback is not wrapped, so if the default folder also fails, the exception
            // propagates to the caller.
            Etiquetador.Archivos     = new EtiquetasEnArchivos(CarpetaPorDefecto);
        }
    }

    /// <summary>Pone otra carpeta de trabajo, tras comprobar que se puede guardar en
    /// ella. Devuelve null si todo va bien, o el mensaje de error.</summary>
    public static string? UsarCarpeta(string ruta)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ruta))
                return "Elige una carpeta.";
            Directory.CreateDirectory(ruta);
            // The probe file gets a random suffix so it cannot clash with an existing file;
            // writing and deleting it proves the folder accepts new files before the preference is
            // changed.
            string probe = Path.Combine(ruta, ".gescomlabel-" + Guid.NewGuid().ToString("N")[..6]);
            File.WriteAllText(probe, "");
            File.Delete(probe);
            // The preference is saved only after the probe succeeds, so a failed check leaves the
            // previous folder in place.
            Carpeta = ruta;
            Etiquetador.Archivos     = new EtiquetasEnArchivos(ruta);
            return null;
        }
        catch (Exception ex)
        {
            return "No se puede guardar en esa carpeta: " + ex.Message;
        }
    }

    /// <summary>
    /// Both strings must parse as versions; "1.0.3" against "1.0.10" gives false, since 3 is less
    /// than 10, and an unparsable string gives false too.
    /// </summary>
    public static bool MasNueva(string a, string b)
        => System.Version.TryParse(a.Trim(), out var va) && System.Version.TryParse(b.Trim(), out var vb) && va > vb;
}
