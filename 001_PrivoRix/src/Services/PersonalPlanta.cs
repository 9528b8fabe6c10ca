using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Avalonia.Media.Imaging;
using SkiaSharp;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Piezas de la Fábrica tomadas del personal, sin duplicar datos:
///
/// · Operario ↔ Personal. La misma persona es a la vez un
///   <c>fabrica_operarios</c> (quién trabaja, con costo por hora) y una
///   fila de <c>personal</c>. El operario guarda su <c>personal_id</c>,
///   que es el cruce real.
///
/// · Foto. Personal ya guarda <c>foto_base64</c> por persona. Acá se
///   comprime antes de guardarla — un JPEG de celular pesa varios MB y
///   eso sería demasiado para una imagen de perfil. Se trabaja con
///   SkiaSharp.
/// </summary>
public static class PersonalPlanta
{
    public const int LadoFoto = 192;  // lado del avatar en px

    // ── sincronización operario ↔ personal ────────────────────────────────

    /// <summary>
    /// Engancha el operario de un empleado.
    /// </summary>
    /// <remarks>
    /// Cuándo crea: la persona trabaja en planta Y está activa. Un flexible
    /// no es operario; tampoco uno que ya se fue. Lo que hay en fábrica hoy es
    /// la <i>lista de pago</i> completa (todo el que cobra por producción),
    /// no solo la gente que trabaja en planta — por eso nunca se borra.
    ///
    /// Cuándo engancha una fila que llega sola: solo si la que ya hay con ese
    /// nombre no tiene empleado asignado. No se confía en la coincidencia de
    /// nombre del todo: el sueldo es por hora, dos personas con el mismo
    /// nombre no ganan lo mismo.
    /// </remarks>
    public static void SincronizarOperario(SqliteConnection cn, long personalId, string nombre, bool planta, bool activa)
    {
        // The name is trimmed first so both the length rule and the name match ignore surrounding
        // spaces.
        nombre = nombre.Trim();

        // The row already linked to this person wins; only if none exists, and the person should
        // have a worker, is a same-name row with no person adopted, matching names
        // case-insensitively and taking the lowest id.
        var ya = Db.Query(cn,
            "SELECT id FROM fabrica_operarios WHERE personal_id = $p ORDER BY id LIMIT 1",
            ("$p", personalId)).FirstOrDefault()
            ?? (planta && activa && nombre.Length >= 2
                ? Db.Query(cn,
                   "SELECT id FROM fabrica_operarios WHERE personal_id IS NULL AND lower(nombre) = lower($n) ORDER BY id LIMIT 1",
                   ("$n", nombre)).FirstOrDefault()
                : null);

        // A worker is created or reactivated only for a plant, active person whose trimmed name
        // has at least two characters; otherwise an existing row is only deactivated.
        bool flota   = planta && activa && nombre.Length >= 2;
        bool hecho   = ya is not null;

        if (!hecho && !flota)
            return;

        if (!hecho)
        {
            Db.Execute(cn,
                "INSERT INTO fabrica_operarios (nombre, costo_hora, activo, personal_id) " +
                "VALUES ($n, 0, 1, $p)",
                ("$n", nombre), ("$p", personalId));
            // A newly created worker starts with cost per hour 0 and active.
            return;
        }

        // Si ya estaba mapeado y ahora no corresponde, se desactiva pero se
        // conserva la fila: se le cargaron pagos, romperla perdería la historia.
        Db.Execute(cn,
            "UPDATE fabrica_operarios SET nombre = $n, activo = $a, personal_id = $p, updated_at = datetime('now','localtime') WHERE id = $id",
            ("$n", flota ? nombre : Db.Scalar<string>(cn, "SELECT nombre FROM fabrica_operarios WHERE id = $id", ("$id", ya!["id"])) ?? nombre),
            ("$a", flota ? 1 : 0), ("$p", personalId), ("$id", ya!["id"]));
    }

    /// <summary>¿Esta persona trabaja en planta? (la marca en Personal).</summary>
    public static bool TrabajaEnPlanta(SqliteConnection cn, long personalId)
        => Db.Scalar<long>(cn, "SELECT IFNULL(planta,0) FROM personal WHERE id = $p", ("$p", personalId)) == 1;

    // ── foto ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Foto base64 de cada operario, ya cruzada a través de <c>personal_id</c>.
    /// </summary>
    public static Dictionary<long, string> FotosDeOperarios(SqliteConnection cn)
        => Db.Query(cn,
            "SELECT o.id, p.foto_base64 FROM fabrica_operarios o " +
            "JOIN personal p ON p.id = o.personal_id WHERE IFNULL(p.foto_base64,'') <> ''")
          .ToDictionary(
              r => Convert.ToInt64(r["id"]),
              r => Convert.ToString(r["foto_base64"]) ?? "");

    public static byte[]? FotoDeOperario(SqliteConnection cn, long operarioId)
        => Decodificar(Db.Scalar<string>(cn,
            "SELECT p.foto_base64 FROM fabrica_operarios o " +
            "JOIN personal p ON p.id = o.personal_id WHERE o.id = $o", ("$o", operarioId)));

    public static byte[]? Decodificar(string? b64)
    {
        if (string.IsNullOrWhiteSpace(b64)) return null;
        // Malformed base64 gives null rather than an exception, the same as an empty value.
        try { return Convert.FromBase64String(b64); }
        catch { return null; }
    }

    /// <summary>Cache de bitmaps por operario.</summary>
    private static readonly ConcurrentDictionary<long, (string key, Bitmap? bmp)> Cache = new();

    public static Bitmap? BitmapDe(long operarioId, string? b64)
    {
        // An empty photo drops any cached bitmap so the operator falls back to no image.
        if (string.IsNullOrEmpty(b64)) { Cache.TryRemove(operarioId, out _); return null; }
        // The cache key is the length plus the last 24 characters (or fewer if the string is
        // shorter), so a changed photo with the same length and tail would keep serving the old
        // bitmap.
        string key = b64.Length + ":" + b64[^Math.Min(24, b64.Length)..];
        if (Cache.TryGetValue(operarioId, out var hit) && hit.key == key) return hit.bmp;
        var bmp = BitmapDe(b64);
        // A failed decode is cached as null too, so the same bad string is not decoded again.
        Cache[operarioId] = (key, bmp);
        return bmp;
    }

    public static Bitmap? BitmapDe(string? b64)
    {
        var bytes = Decodificar(b64);
        if (bytes is null) return null;
        try
        {
            using var ms = new MemoryStream(bytes);
            return new Bitmap(ms);
        }
        catch { return null; }
    }

    /// <summary>
    /// Recorta al centro, cuadrado, a <see cref="LadoFoto"/> px y comprime a JPEG.
    /// <para>
    /// Recortar al centro (y no achicar la imagen entera) es a propósito: la
    /// foto es un <i>avatar</i>, no un documento. Estirar una foto
    /// rectangular al cuadrado la deformaría.
    /// </para>
    /// </summary>
    public static string? ComprimirFoto(string ruta)
    {
        // An unreadable file and an undecodable image both yield null, so callers need only one
        // check.
        try { return ComprimirFoto(File.ReadAllBytes(ruta)); }
        catch { return null; }
    }

    public static string? ComprimirFoto(byte[] bytes)
    {
        using var original = SKBitmap.Decode(bytes);
        if (original is null) return null;

        // For a 4000x3000 photo the square side is 3000 and the crop starts at x = 500, y = 0,
        // keeping the centre.
        int lado = Math.Min(original.Width, original.Height);
        int x = (original.Width  - lado) / 2;
        int y = (original.Height - lado) / 2;

        using var recorte = new SKBitmap(lado, lado, false);
        using (var canvas = new SKCanvas(recorte))
            canvas.DrawBitmap(original, new SKRect(x, y, x + lado, y + lado), new SKRect(0, 0, lado, lado));

        // Solo se reduce. Una imagen chica pasa tal cual.
        using var salida = lado > LadoFoto
            ? recorte.Resize(new SKImageInfo(LadoFoto, LadoFoto), SKFilterQuality.High)
            : recorte.Copy();
        if (salida is null) return null;

        using var img = SKImage.FromBitmap(salida);
        // JPEG at quality 82 carries no alpha, so transparent areas do not survive.
        using var data = img.Encode(SKEncodedImageFormat.Jpeg, 82);
        return Convert.ToBase64String(data.ToArray());
    }

    /// <summary>Iniciales del nombre — 1 o 2 letras.</summary>
    public static string Iniciales(string nombre)
        => string.Concat(nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                               .Take(2)
                               .Select(p => char.ToUpperInvariant(p[0])));
}
