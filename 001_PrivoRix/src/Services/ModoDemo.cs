using System.Globalization;
using System.IO;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Versión de demostración: corre en su propio perfil de datos (--perfil=demo), con su propia
/// base. Lo que se registra ahí (ventas simuladas incluidas) dura el día: al abrir el programa
/// otro día, la base de la demo se borra y se vuelve a crear con los datos de partida. Nunca
/// toca la base de una empresa: fuera de ese perfil no hace nada.
/// </summary>
public static class ModoDemo
{
    /// <summary>El perfil de datos de la demostración.</summary>
    public const string Perfil = "demo";

    /// <summary>Archivo, al lado de la base, con el día (yyyy-MM-dd) en que se preparó.</summary>
    private const string ArchivoDia = "demo_dia.txt";

    /// <summary>true si ESTA ventana es la demostración (se abrió con --perfil=demo).</summary>
    public static bool Activo => Db.Perfil == Perfil;

    /// <summary>
    /// Al abrir, antes de crear la base: si la base de la demo es de otro día, se borra para que
    /// la creación la deje como nueva. Los errores se anotan y no impiden abrir.
    /// </summary>
    public static void PrepararDia()
    {
        if (!Activo) return;
        try
        {
            var dia = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var carpeta = Path.GetDirectoryName(Db.DbPath)!;
            var marca = Path.Combine(carpeta, ArchivoDia);
            // Sin marca no se sabe de qué día es la base: se trata como de otro día.
            var preparada = File.Exists(marca) ? File.ReadAllText(marca).Trim() : "";
            if (preparada == dia) return;
            // La base con sus archivos del diario de SQLite; los que no están se saltan.
            foreach (var f in new[] { Db.DbPath, Db.DbPath + "-wal", Db.DbPath + "-shm", Db.DbPath + "-journal" })
                if (File.Exists(f)) File.Delete(f);
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(marca, dia);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("ModoDemo.PrepararDia", ex);
        }
    }
}
