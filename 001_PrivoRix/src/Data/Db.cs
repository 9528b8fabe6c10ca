using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Data;

public static partial class Db
{
    /// <summary>
    /// Cached database path; stays null until set through UsarRuta or first computed by DbPath, and
    /// is never recomputed afterwards, so later changes to NombreCarpeta or the profile have no
    /// effect.
    /// </summary>
    private static string? _dbPath;

    /// <summary>
    /// Fija explícitamente la ruta del archivo gescom.db. Pensado para probar
    /// contra una copia de producción (UAT) sin tocar la base real. Si nunca se
    /// llama, la ruta sale de <see cref="NombreCarpeta"/> como siempre.
    /// </summary>
    public static void UsarRuta(string ruta) => _dbPath = ruta;

    // Nombre del perfil: por variable de entorno GESCOM_PERFIL o por la línea de
    // comandos --perfil=NOMBRE (la de comandos gana). Si no se da, no hay perfil y se
    // usa siempre la misma carpeta.
    private static string LeerPerfil()
    {
        string perfil = Environment.GetEnvironmentVariable("GESCOM_PERFIL") ?? "";
        // Every matching argument overwrites the previous value, so with repeated --perfil options
        // the last one wins.
        foreach (string arg in Environment.GetCommandLineArgs())
            if (arg.StartsWith("--perfil=", StringComparison.OrdinalIgnoreCase))
                perfil = arg[9..];
        // Only ASCII letters, digits, '-' and '_' survive, in lower case, so " Mi Perfil! "
        // becomes "miperfil" and a name made only of other characters means no profile.
        string limpio = new(perfil.Trim().ToLowerInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return limpio.Length > 30 ? limpio[..30] : limpio;
    }

    /// <summary>
    /// Nombre de la carpeta de datos en %APPDATA%. Lo define cada programa ANTES del
    /// primer acceso a la base: PrivoRix-Comercial para el de ventas, PrivoRix-Almacen
    /// para el de Almacén Mayorista y PrivoRix-Almacen-Minorista para el de Almacén Minorista.
    /// </summary>
    public static string NombreCarpeta { get; set; } = "PrivoRix";

    public static string DbPath
    {
        get
        {
            // The first read creates the folder and fixes the path; a UsarRuta call made
            // afterwards still replaces it.
            if (_dbPath == null)
            {
                string carpeta = string.IsNullOrWhiteSpace(NombreCarpeta) ? "PrivoRix" : NombreCarpeta.Trim();
                // El perfil, si lo hay, añade un sufijo a la carpeta y la base de datos lo
                // acompaña. Así cada perfil es, de cara a los programas, un "entorno" del
                // ordenador independiente. Sin perfil la carpeta queda como siempre.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Perfil.Length == 0 ? carpeta : carpeta + "-" + Perfil);
                Directory.CreateDirectory(dir);
                _dbPath = Path.Combine(dir, "gescom.db");
            }
            return _dbPath;
        }
    }

    /// <summary>
    /// Abre una nueva conexión con configuración ROBUSTA para uso multi-usuario:
    /// - foreign_keys: integridad referencial.
    /// - WAL: varios lectores y un escritor a la vez sin bloqueos largos.
    /// El llamador SIEMPRE debe usar "using" sobre la conexión.
    /// </summary>
    public static SqliteConnection Open()
    {
        var cn = new SqliteConnection($"Data Source={DbPath}");
        cn.Open();
        using (var pragma = cn.CreateCommand())
        {
            // journal_mode=WAL es persistente y solo se aplica la primera vez.
            pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL; PRAGMA synchronous = FULL; PRAGMA temp_store = MEMORY; PRAGMA cache_size = -20000;";
            pragma.ExecuteNonQuery();
        }
        return cn;
    }

    /// <summary>
    /// Vuelca lo que ha ido al archivo aparte (-wal) dentro del principal. Así, mientras
    /// no hay nada en curso, la base son exactamente los dos archivos de siempre y se
    /// pueden copiar o mover uno a uno. Operación barata si no hay nada pendiente.
    /// </summary>
    public static void Checkpoint()
    {
        // Failures are swallowed: a checkpoint that cannot run, for example because a reader is
        // active or the file is locked, must not break the caller.
        try { using var cn = Open(); Execute(cn, "PRAGMA wal_checkpoint(TRUNCATE)"); }
        catch { }
    }

    /// <summary>Notifica la etapa de arranque actual (para mostrarla en la ventana de carga).</summary>
    public static Action<string>? Etapa { get; set; }

    /// <summary>
    /// Indica si el aviso de que falta una migración debe llegar hasta quien usa el programa.
    /// </summary>
    public static bool RecordarEsquemaAlDia { get; set; }

}
