/*
 * Reads a text file four directories above the program's base directory and returns its last
 * trimmed line starting with a lowercase "v". An empty file, no matching line or any read error
 * gives "—", and FechaActual formats the current local time as day/month/year hours:minutes.
 */
using System;
using System.IO;

namespace PrivoRix.Services;

/// <summary>
/// Lee la última línea que empieza por "v" de version_continental.txt para saber
/// la versión actual.
/// </summary>
public class VersionService
{
    private static readonly string ArchivoVersiones = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "..", "..", "..", "..", "version_continental.txt");

    public static string LeerVersion()
    {
        try
        {
            string path = Path.GetFullPath(ArchivoVersiones);
            string[] lineas = File.ReadAllLines(path);
            if (lineas.Length == 0) return "—";
            string ultima = "—";
            foreach (var linea in lineas)
                if (linea.Trim().StartsWith("v")) ultima = linea.Trim();
            return ultima;
        }
        catch { return "—"; }
    }
    public static string FechaActual()
    {
        return DateTime.Now.ToString("dd/MM/yyyy HH:mm");
    }
}
