using System;
using System.IO;
using System.Linq;

namespace PrivoRix.Services;

/// <summary>
/// El GESCOM abre los archivos .etiqueta por sí mismo.
/// </summary>
public static class ArchivoAbierto
{
    /// <summary>
    /// Compared case-insensitively, so ".ETIQUETA" also counts.
    /// </summary>
    public const string Extension = ".etiqueta";

    /// <summary>
    /// Lo que ha llegado desde fuera, hasta que el shell se asoma a él.
    /// </summary>
    private static string? _pendiente;

    /// <summary>
    /// Aviso para quien ya está escuchando cuando llega un .etiqueta. La
    /// ruta queda además guardada, y el shell la recoge al asomarse.
    /// </summary>
    public static System.Action? AlLlegar { get; set; }

    /// <summary>
    /// ¿Es un nombre que acaba en .etiqueta? Los espacios de los
    /// extremos no cuentan.
    /// </summary>
    public static bool EsEtiqueta(string? ruta) =>
        !string.IsNullOrWhiteSpace(ruta)
        && ruta.Trim().EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>Gescom.exe "C:\Etiquetas\Técnico.etiqueta"</c> — el primer
    /// argumento que no es una opción y es un .etiqueta que existe.
    /// </summary>
    public static string? DeArgumentos(string[] args) =>
        args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)
                                 && EsEtiqueta(a) && File.Exists(a));

    /// <summary>
    /// ¿Hay un archivo esperando a que el escenario exista?
    /// </summary>
    public static bool HayPendiente => _pendiente != null;

    /// <summary>
    /// Recibe un archivo. Guarda la ruta para quien todavía no está y
    /// avisa a quien ya se ha asomado.
    /// </summary>
    public static void Recibir(string? ruta)
    {
        if (!EsEtiqueta(ruta) || !File.Exists(ruta)) return;
        // The stored path is trimmed, matching EsEtiqueta, which ignores surrounding spaces; a
        // newer arrival overwrites an older one not yet taken.
        _pendiente = ruta!.Trim();

        // The path is stored before notifying, so a listener that throws still leaves it for
        // Tomar.
        try { AlLlegar?.Invoke(); }
        catch (Exception ex) { Bitacora.Escribir("Abrir un archivo .etiqueta", ex); }
    }

    /// <summary>
    /// El escenario se lleva la ruta y deja la cola a cero — así, si una
    /// segunda llega mientras se está pintando, no se arrastra dos veces.
    /// </summary>
    public static string? Tomar()
    {
        var ruta = _pendiente;
        _pendiente = null;
        return ruta;
    }

    /// <summary>
    /// Archivo temporal, propio de esta instancia, donde otra invocación
    /// deja la ruta del .etiqueta.
    /// </summary>
    private static string _buzon = "";

    /// <summary>
    /// Only letters, digits and '-' of the instance name reach the file name, so separators or
    /// other path characters in it cannot escape the temp folder.
    /// </summary>
    public static void FijarBuzon(string nombreInstancia)
    {
        _buzon = Path.Combine(Path.GetTempPath(),
                              "gescom-abrir-"
                              + new string(nombreInstancia.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray())
                              + ".txt");
    }

    public static void DejarEnBuzon(string ruta)
    {
        // An empty mailbox name means FijarBuzon was never called; the path is then silently
        // dropped.
        try { if (_buzon.Length > 0) File.WriteAllText(_buzon, ruta); }
        catch { }
    }

    /// <summary>
    /// Si el buzón tiene una ruta, la recoge, lo borra y la recibe.
    /// </summary>
    public static void RevisarBuzon()
    {
        try
        {
            if (_buzon.Length == 0 || !File.Exists(_buzon)) return;
            var ruta = File.ReadAllText(_buzon).Trim();
            // The mailbox is deleted before Recibir, so a path is delivered once even if the
            // handler fails; any failure in reading or deleting is swallowed.
            File.Delete(_buzon);
            Recibir(ruta);
        }
        catch { }
    }
}
