using PrivoRix.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Preferencias de interfaz persistidas en la tabla ui_prefs (clave/valor).
/// Acceso por clave libre. Los números se guardan en cultura invariante.
/// </summary>
public static class Prefs
{
    /// <summary>Devuelve el valor numérico guardado, o el por defecto si falta o
    /// no es un número válido.</summary>
    public static double GetDouble(string clave, double porDefecto)
    {
        using var cn = Db.Open();
        var v = Db.Scalar<string>(cn, "SELECT valor FROM ui_prefs WHERE clave = $k", ("$k", clave));
        // Zero and negative values also fall back to the default, so a stored "0" can never be
        // read back as zero.
        return double.TryParse(v, System.Globalization.NumberStyles.Float,
                               CultureInfo.InvariantCulture, out var d) && d > 0
            ? d : porDefecto;
    }

    /// <summary>Devuelve el texto guardado, o el por defecto si falta o está
    /// vacío.</summary>
    public static string GetTexto(string clave, string porDefecto = "")
    {
        using var cn = Db.Open();
        var v = Db.Scalar<string>(cn, "SELECT valor FROM ui_prefs WHERE clave = $k", ("$k", clave));
        // An empty stored string counts as unset, so SetTexto with "" reads back as the default
        // rather than as empty.
        return string.IsNullOrEmpty(v) ? porDefecto : v;
    }

    /// <summary>Guarda un texto.</summary>
    public static void SetTexto(string clave, string valor)
    {
        using var cn = Db.Open();
        // On conflict the value and updated_at are rewritten; a fresh insert leaves updated_at to
        // the table default.
        Db.Execute(cn, @"
            INSERT INTO ui_prefs (clave, valor) VALUES ($k, $v)
            ON CONFLICT(clave) DO UPDATE SET valor = $v, updated_at = datetime('now','localtime')",
                   ("$k", clave), ("$v", valor));
    }

    /// <summary>Borra una preferencia.</summary>
    public static void Borrar(string clave)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "DELETE FROM ui_prefs WHERE clave = $k", ("$k", clave));
    }

    /// <summary>Guarda un valor numérico (cultura invariante).</summary>
    public static void Set(string clave, double valor)
    {
        using var cn = Db.Open();
        Db.Execute(cn, @"
            INSERT INTO ui_prefs (clave, valor) VALUES ($k, $v)
            ON CONFLICT(clave) DO UPDATE SET valor = $v, updated_at = datetime('now','localtime')",
                   ("$k", clave),
                   ("$v", valor.ToString("0.##", CultureInfo.InvariantCulture)));
    }
}
