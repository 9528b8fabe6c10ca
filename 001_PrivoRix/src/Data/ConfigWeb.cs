using Microsoft.Data.Sqlite;

namespace PrivoRix.Data;

/// <summary>
/// Acceso a la tabla <c>config</c> para las claves de la web pública.
/// La lectura devuelve null si la clave aún no existe.
/// </summary>
public static class ConfigWeb
{
    /// <summary>Lee el valor de una clave (null si no existe).</summary>
    public static string? Get(SqliteConnection cn, string clave)
        => Db.Scalar<string>(cn, "SELECT valor FROM config WHERE clave = $c", ("$c", clave));

    /// <summary>Guarda (inserta o actualiza) el valor de una clave.</summary>
    public static void Set(SqliteConnection cn, string clave, string valor)
        => Db.Execute(cn,
            "INSERT INTO config (clave, valor) VALUES ($c, $v)\n" +
            "                         ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor",
            ("$c", clave), ("$v", valor));

    /// <summary>Borra una clave del config (no-op si no existe).</summary>
    public static void Borrar(SqliteConnection cn, string clave)
        => Db.Execute(cn, "DELETE FROM config WHERE clave = $c", ("$c", clave));
}
