using System.Globalization;
using Microsoft.Data.Sqlite;
namespace PrivoRix.Services;

/// <summary>
/// Documentos adjuntos a un registro: protocolo, procedimiento, obra, guía
/// o maestranza. <see cref="Agregar(string, long, string)"/> rechaza los que
/// pasan de <see cref="TopeBytes"/> y explica cómo guardarlo más liviano.
/// </summary>
public static class Adjuntos
{
    public const string Protocolo = "protocolo";
    public const string Procedimiento = "procedimiento";
    public const string Obra = "obra";
    public const string Guia = "guia";
    public const string Maestranza = "maestranza";

    /// <summary>Tope por archivo, en bytes (2,5 MB).</summary>
    public const int TopeBytes = 2_500_000;
    private static readonly CultureInfo Cl = new("es-CL");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The owner type becomes a column name inside the SQL text, so only these five fixed names can
    /// reach a query. Any other value throws ArgumentException before the database is touched.
    /// </summary>
    private static string Columna(string de) => de switch
    {
        Protocolo => "protocolo_id",
        Procedimiento => "procedimiento_id",
        Obra => "obra_id",
        Guia => "guia_id",
        Maestranza => "maestranza_id",
        _ => throw new ArgumentException("Tipo de dueño desconocido: " + de),
    };

    /// <summary>Adjuntos de un registro, sin contenido (pesa más).</summary>
    public static List<Adjunto> De(string de, long id)
    {
        using var cn = Data.Db.Open();
        return De(cn, de, id);
    }

    public static List<Adjunto> De(SqliteConnection cn, string de, long id)
    {
        // An id of zero or less means the record is not saved yet, so there is nothing to list and
        // no query runs.
        if (id <= 0) return [];
        return Data.Db.Query(cn,
            $"SELECT id, nombre, tamano, momento, quien FROM adjuntos "
            + $"WHERE {Columna(de)} = $i AND IFNULL(borrado,0) = 0 ORDER BY id",
            ("$i", id))
            .Select(r => new Adjunto(
                Convert.ToInt64(r["id"]),
                Convert.ToString(r["nombre"]) ?? "",
                Convert.ToInt64(r["tamano"] ?? 0L),
                DateTime.TryParse(Convert.ToString(r["momento"]),
                    Inv, DateTimeStyles.None, out var m) ? m : DateTime.MinValue,
                Convert.ToString(r["quien"]) ?? ""))
            .ToList();
    }

    /// <summary>
    /// This uses the same filter as De, so the count matches the length of the list, and it is 0
    /// for unsaved records.
    /// </summary>
    public static int Cuantos(SqliteConnection cn, string de, long id)
        => id > 0 ? (int)Data.Db.Scalar<long>(cn,
            $"SELECT COUNT(*) FROM adjuntos WHERE {Columna(de)} = $i "
            + "AND IFNULL(borrado,0) = 0", ("$i", id)) : 0;

    /// <summary>Toma un archivo y lo guarda como adjunto del registro.
    /// Devuelve el error (texto) o null si quedó bien.</summary>
    public static string? Agregar(string de, long id, string ruta)
    {
        // Every failure is returned as a message for the user, and exceptions are also logged, so
        // callers only need to check for null.
        try
        {
            if (id <= 0)
                return "Primero guarda el registro; después se le adjuntan sus documentos.";
            if (!File.Exists(ruta)) return "No se encontró el archivo.";
            var fi = new FileInfo(ruta);
            if (fi.Length == 0) return "«" + fi.Name + "» está vacío.";
            // The size is shown in es-CL with a decimal comma. For example, 3,200,000 bytes shows
            // "3,2 MB y el tope es 2,5 MB".
            if (fi.Length > TopeBytes)
                return $"«{fi.Name}» pesa {(fi.Length / 1_000_000.0).ToString("0.0", Cl)} MB y el tope es "
                    + $"{(TopeBytes / 1_000_000.0).ToString("0.0", Cl)} MB, para que pueda viajar a los demás "
                    + "equipos y al teléfono. Guárdalo más liviano (por ejemplo, como PDF "
                    + "reducido) y vuelve a adjuntarlo.";
            // The bytes overload checks id, emptiness and size again, because it can also be
            // called directly.
            return Agregar(de, id, fi.Name, File.ReadAllBytes(ruta));
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Adjuntos.Agregar", ex);
            return "No se pudo adjuntar: " + ex.Message;
        }
    }

    /// <summary>Guarda un adjunto a partir de bytes ya leídos.</summary>
    public static string? Agregar(string de, long id, string nombre, byte[] contenido)
    {
        if (id <= 0) return "Primero guarda el registro; después se le adjuntan sus documentos.";
        // Only the file name is kept, with any directory part removed. Extraer later uses this
        // name as the temporary file name.
        nombre = Path.GetFileName((nombre ?? "").Trim());
        if (nombre.Length == 0 || contenido.Length == 0) return "El archivo está vacío.";
        if (contenido.Length > TopeBytes)
            return $"«{nombre}» supera el tope de {(TopeBytes / 1_000_000.0).ToString("0.0", Cl)} MB.";
        using var cn = Data.Db.Open();
        Data.Db.Execute(cn,
            $"INSERT INTO adjuntos ({Columna(de)}, nombre, tamano, contenido, momento, quien, usuario_id)\n"
            + "                          VALUES ($i, $n, $t, $c, $m, $q, $u)",
            ("$i", id), ("$n", nombre), ("$t", (long)contenido.Length), ("$c", contenido),
            ("$m", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv)),
            ("$q", Session.NombreCompleto.Length > 0 ? Session.NombreCompleto : Session.Usuario),
            ("$u", Session.UserId > 0 ? Session.UserId : null));
        return null;
    }

    /// <summary>Contenido de un adjunto no borrado, o null.</summary>
    public static byte[]? Contenido(long id)
    {
        using var cn = Data.Db.Open();
        return Data.Db.Scalar<byte[]>(cn, "SELECT contenido FROM adjuntos WHERE id = $i "
            + "AND IFNULL(borrado,0) = 0", ("$i", id));
    }

    /// <summary>Escribe el adjunto en una carpeta temporal y devuelve su ruta,
    /// para abrirlo con la app del sistema.</summary>
    public static (string? ruta, string? error) Extraer(long id)
    {
        try
        {
            string nombre;
            byte[]? contenido;
            using (var cn = Data.Db.Open())
                nombre = Data.Db.Scalar<string>(cn,
                    "SELECT nombre FROM adjuntos WHERE id = $i", ("$i", id)) ?? "";
            // Contenido skips rows marked as deleted and rows whose content is NULL. Either case
            // gives the same "not synced yet" message.
            contenido = Contenido(id);
            if (contenido is null || nombre.Length == 0)
                return (null, "Este documento todavía no llega a este equipo: llegará solo cuando termine de sincronizar con la nube.");
            // Each attachment gets its own subfolder named by id, so two attachments with the same
            // name do not overwrite each other's temporary file.
            var dir = Path.Combine(Path.GetTempPath(), "gescom-adjuntos",
                id.ToString(Inv));
            Directory.CreateDirectory(dir);
            var ruta = Path.Combine(dir, nombre);
            File.WriteAllBytes(ruta, contenido);
            return (ruta, null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Adjuntos.Extraer", ex);
            return (null, "No se pudo abrir el documento: " + ex.Message);
        }
    }

    /// <summary>Abre el adjunto con la app del sistema (PDF, foto, documento…).
    /// Devuelve el error (texto) o <c>null</c> si lo abrió.</summary>
    public static string? Abrir(long id)
    {
        var (ruta, error) = Extraer(id);
        if (ruta is null) return error;
        Plataforma.AbrirEnSistema(ruta);
        return null;
    }

    /// <summary>Quita un adjunto (baja lógica + se libera el contenido).</summary>
    public static void Quitar(long id)
    {
        using var cn = Data.Db.Open();
        // This is a soft delete. The row stays but its content is set to NULL to free space, and
        // the update time is refreshed.
        Data.Db.Execute(cn,
            "UPDATE adjuntos SET borrado = 1, contenido = NULL, "
            + "actualizado_en = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    /// <summary>Pasa a la tabla de adjuntos los archivos registrados en
    /// <c>terr_maestranza_adjuntos</c> que existen y no pasan del tope, y los
    /// saca de esa tabla. Devuelve cuántos pasó; 0 si no había nada.</summary>
    public static int TraerDeMaestranza(SqliteConnection cn)
    {
        int pasados = 0;
        try
        {
            // The old table may not exist. In that case nothing is moved and the result is 0.
            if (Data.Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sqlite_master "
                + "WHERE type = 'table' AND name = 'terr_maestranza_adjuntos'") == 0)
                return 0;
            // Rows are read into a list first, because the loop deletes from the same table it is
            // reading.
            foreach (var r in Data.Db.Query(cn,
                "SELECT * FROM terr_maestranza_adjuntos ORDER BY id").ToList())
            {
                var ruta = Convert.ToString(r["ruta"]) ?? "";
                if (!File.Exists(ruta)) continue;
                var fi = new FileInfo(ruta);
                // Missing, empty or oversized files are skipped and stay in the old table, so a
                // later run can try them again.
                if (fi.Length == 0 || fi.Length > TopeBytes) continue;
                Data.Db.Execute(cn,
                    "INSERT INTO adjuntos (maestranza_id, nombre, tamano, contenido, momento, "
                    + "quien, usuario_id)\n"
                    + "                                 VALUES ($o, $n, $t, $c, $m, $q, $u)",
                    ("$o", r["orden_id"]),
                    ("$n", Convert.ToString(r["nombre"]) ?? fi.Name),
                    ("$t", fi.Length), ("$c", File.ReadAllBytes(ruta)),
                    ("$m", Convert.ToString(r["momento"]) ?? ""),
                    ("$q", Convert.ToString(r["quien"]) ?? ""),
                    ("$u", r["usuario_id"]));
                // Se saca de la tabla vieja.
                Data.Db.Execute(cn, "DELETE FROM terr_maestranza_adjuntos WHERE id = $i", ("$i", r["id"]));
                // A failure part way through is logged and the method returns the number already
                // moved. Earlier rows stay moved.
                pasados++;
            }
        }
        catch (Exception ex) { Bitacora.Escribir("Adjuntos.TraerDeMaestranza", ex); }
        return pasados;
    }

    /// <summary>Adjunto de un registro, sin su contenido.</summary>
    public sealed record Adjunto(long Id, string Nombre, long Tamano, DateTime Momento, string Quien)
    {
        /// <summary>
        /// KB uses 1024 and MB uses 1,000,000, with a minimum of 1 KB. For example, 512,000 bytes
        /// shows "500 KB", 300 bytes shows "1 KB", and 1,500,000 bytes shows "1,5 MB".
        /// </summary>
        public string TamanoTexto => Tamano < 1_000_000
            ? Math.Max(1L, Tamano / 1024).ToString("#,##0", Cl) + " KB"
            : (Tamano / 1_000_000.0).ToString("0.0", Cl) + " MB";

        public string Detalle => $"{TamanoTexto} · {Momento:dd-MM-yyyy}"
            + (Quien.Length > 0 ? " · " + Quien : "");

        public string Extension => Path.GetExtension(Nombre).TrimStart('.').ToUpperInvariant();
    }
}
