using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Fotos con marcas: las columnas *_original guardan la foto SIN marcar y *_marcas
/// el JSON de las anotaciones, para poder reeditarlas después del guardado sin perder el
/// original. Cuando una foto no tiene marcas, el *_original queda NULL y la foto final es la
/// original.
/// </summary>
public static class FotosMarcadas
{
    /// <summary>Columnas con marcas — whitelist única para tablas e identificadores interpolados.</summary>
    public static readonly IReadOnlyList<(string Tabla, string Columna)> Columnas =
    [
        ("terr_maestranza_revisiones", "foto1"),
        ("terr_maestranza_revisiones", "foto2"),
        ("terr_maestranza_revisiones", "foto3"),
        ("terr_avances", "foto"),
        ("terr_inconvenientes", "foto"),
    ];

    private static void Validar(string tabla, string columna)
    {
        // Columnas is the only guard before table and column names are interpolated into SQL, so
        // every public entry point must call this first.
        if (!Columnas.Contains((tabla, columna)))
            throw new ArgumentException($"{tabla}.{columna} no lleva marcas.");
    }

    /// <summary>Lee una foto guardada; null si no hay. Si tiene marcas reabre el original.</summary>
    public static FotoGuardada? Leer(SqliteConnection cn, string tabla, long id, string columna)
    {
        Validar(tabla, columna);
        var r = Db.Query(cn,
            $"SELECT {columna} AS f, {columna}_original AS o, IFNULL({columna}_marcas,'') AS m, " +
            $"IFNULL({columna}_obs,'') AS ob FROM {tabla} WHERE id = $i",
            ("$i", id)).FirstOrDefault();
        var fin = r?["f"] as byte[];
        // A NULL or zero-length final image counts as no photo, even if an original or note is
        // stored.
        if (fin is null || fin.Length == 0) return null;
        string marcas = Convert.ToString(r!["m"]) ?? "";
        // The stored original is used only when there are annotation marks too; otherwise the
        // final image doubles as the original, so an empty marcas string never reopens a stale
        // original.
        byte[] original = r["o"] as byte[] is { Length: > 0 } o && marcas.Length > 0 ? o : fin;
        return new FotoGuardada(fin, original, marcas, Convert.ToString(r["ob"]) ?? "");
    }

    /// <summary>Lee TODAS las columnas de fotos del registro (en orden de <see cref="Columnas"/>
    /// filtrado por tabla), las que tengan imagen. Devuelve (columna, foto).</summary>
    public static List<(string Col, FotoGuardada Foto)> LeerTodas(SqliteConnection cn, string tabla, long id) =>
        Columnas.Where(c => c.Tabla == tabla)
            .Select(c => (c.Columna, Foto: Leer(cn, tabla, id, c.Columna)))
            .Where(x => x.Foto is not null)
            .Select(x => (x.Columna, x.Foto!))
            .ToList();

    /// <summary>Guarda foto final + (si hubo marcas) el original, el JSON de anotaciones y la
    /// observación recortada. Sin marcas el *_original queda NULL.</summary>
    public static void Guardar(SqliteConnection cn, string tabla, long id, string columna, FotoParaGuardar f)
    {
        Validar(tabla, columna);
        // A null note is saved as an empty string, never NULL, and surrounding whitespace is
        // dropped.
        string obs = (f.Observacion ?? "").Trim();
        Db.Execute(cn,
            $"UPDATE {tabla} SET {columna} = $f, {columna}_original = $o, {columna}_marcas = $m, {columna}_obs = $ob,\n" +
            "                              updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", f.Final), ("$o", f.TieneMarcas ? (object?)f.Original : null), ("$m", f.Marcas),
            ("$ob", obs), ("$i", id));
    }

    /// <summary>Guarda las fotos del registro en las columnas de su tabla (en orden de
    /// <see cref="Columnas"/>), solo las que tengan marcas u observación. El orden de
    /// <paramref name="fotos"/> es el de la galería.</summary>
    public static void GuardarExtras(SqliteConnection cn, string tabla, long id,
        IReadOnlyList<FotoParaGuardar>? fotos)
    {
        if (fotos is null || id <= 0) return;
        var columnas = Columnas.Where(c => c.Tabla == tabla).Select(c => c.Columna).ToList();
        // Gallery photos map positionally onto this table's columns; extra photos beyond the
        // column count are ignored, and missing ones leave their columns untouched.
        for (int i = 0; i < fotos.Count && i < columnas.Count; i++)
        {
            // Unmarked photos without a note are skipped, so existing column values stay as they
            // are for them.
            if (!fotos[i].TieneMarcas && (fotos[i].Observacion ?? "").Trim().Length <= 0)
                continue;
            Guardar(cn, tabla, id, columnas[i], fotos[i]);
        }
    }

    /// <summary>Fotos FINALES de las fotos que tienen original, es decir, de las que fueron
    /// marcadas.</summary>
    public static List<byte[]> Finales(IReadOnlyList<FotoParaGuardar>? fotos)
    {
        var finales = new List<byte[]>();
        foreach (var f in fotos ?? Array.Empty<FotoParaGuardar>())
        {
            // Only photos carrying a non-empty original, meaning they were marked, contribute
            // their final image.
            if (f.Original is not { Length: > 0 }) continue;
            finales.Add(f.Final);
        }
        return finales;
    }
}
