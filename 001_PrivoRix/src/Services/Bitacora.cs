using System;
using System.IO;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Anota, en una línea en <c>gescom_errores.log</c> al lado de la base, cada error que no se pudo atender.</summary>
public static class Bitacora
{
    /// <summary>
    /// The log sits in the folder of the database. If that folder cannot be obtained, this throws,
    /// and that is caught inside Escribir.
    /// </summary>
    private static string Ruta => Path.Combine(Path.GetDirectoryName(Db.DbPath)!, "gescom_errores.log");

    /// <summary>Una vez en el arranque: toda excepción sin atender del proceso o de una tarea se anota con el
    /// lugar y el aviso.</summary>
    public static void Instalar()
    {
        // If the thrown object is not an Exception, the line carries only the origin and leaves
        // the type, message and stack empty.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Escribir("NO CONTROLADA", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => Escribir("TAREA", e.Exception);
    }

    public static void Escribir(string origen, Exception? ex = null)
    {
        // Ruta is evaluated inside the try, so a bad path is also swallowed.
        try
        {
            string ruta = Ruta;
            File.AppendAllText(ruta,
                $"[{DateTime.Now:dd-MM-yyyy HH:mm:ss}] {origen}: {ex?.GetType().Name}: {ex?.Message}\n{ex?.StackTrace}\n\n");
        }
        catch { } // anotar nunca tumba el programa
    }
}
