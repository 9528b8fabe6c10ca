using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Lo guarda y lo recupera el host — no la pantalla. El diseño del tablero vive en
/// `inicio_tableros`, y el guardado / lectura / reset los hacen acá. La pantalla queda
/// puro renderizado y eventos de UI.
/// </summary>
public static class TableroInicio
{
    /// <summary>El JSON del tablero o null si nunca se guardó.</summary>
    public static string? Leer(string usuario)
    {
        // A blank user reads as "never saved", with no database access.
        if (string.IsNullOrWhiteSpace(usuario)) return null;
        using var c = PrivoRix.Data.Db.Open();
        return PrivoRix.Data.Db.Scalar<string>(c,
            "SELECT diseno FROM inicio_tableros WHERE usuario = $u ORDER BY id DESC LIMIT 1",
            ("$u", usuario));
    }

    /// <summary>Inserta o actualiza según exista fila previa.</summary>
    public static void Guardar(string usuario, string diseno)
    {
        if (string.IsNullOrWhiteSpace(usuario)) return;
        using var c = PrivoRix.Data.Db.Open();
        // Only the newest row for the user counts. Any older duplicate rows are neither read nor
        // updated.
        var id = PrivoRix.Data.Db.Scalar<long>(c,
            "SELECT id FROM inicio_tableros WHERE usuario = $u ORDER BY id DESC LIMIT 1",
            ("$u", usuario));
        // An id of 0 is treated as "no previous row", so the first save inserts.
        if (id > 0)
        {
            PrivoRix.Data.Db.Execute(c,
                "UPDATE inicio_tableros SET diseno = $d, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$d", diseno), ("$i", id));
        }
        else
        {
            PrivoRix.Data.Db.Execute(c,
                "INSERT INTO inicio_tableros (usuario, diseno, updated_at) VALUES ($u, $d, datetime('now','localtime'))",
                ("$u", usuario), ("$d", diseno));
        }
    }

    /// <summary>Borra el diseño guardado — al reabrir queda el tablero de siempre.</summary>
    public static void Restablecer(string usuario)
    {
        // This removes every row for the user, duplicates included, so Leer returns null and the
        // default dashboard is used. Unlike Leer and Guardar, it does not check for a blank user.
        using var c = PrivoRix.Data.Db.Open();
        PrivoRix.Data.Db.Execute(c,
            "DELETE FROM inicio_tableros WHERE usuario = $u",
            ("$u", usuario));
    }
}
