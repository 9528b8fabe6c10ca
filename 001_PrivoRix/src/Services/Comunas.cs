/*
 * Reads comuna names from the comunas table, sorted case-insensitively. The active-only list can
 * open its own connection or reuse one the caller already holds, while Todas also returns inactive
 * rows.
 */
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Lista de comunas activas.</summary>
public static class Comunas
{
    public static List<string> Lista()
    {
        // The connection is disposed when this method returns, which happens only after the
        // overload has filled the whole list.
        using var cn = Data.Db.Open();
        return Lista(cn);
    }

    public static List<string> Lista(SqliteConnection cn)
    {
        var lista = new List<string>();
        // Only rows with activo = 1 are returned, and NOCASE keeps differently capitalised names
        // together in the sort.
        foreach (var r in Data.Db.Query(cn, "SELECT comuna FROM comunas WHERE activo = 1 ORDER BY comuna COLLATE NOCASE"))
            lista.Add((string)r["comuna"]!);
        return lista;
    }

    /// <summary>Todas las comunas (incluye inactivas) — para administrarlas.</summary>
    public static List<string> Todas()
    {
        using var cn = Data.Db.Open();
        var lista = new List<string>();
        foreach (var r in Data.Db.Query(cn, "SELECT comuna FROM comunas ORDER BY comuna COLLATE NOCASE"))
            lista.Add((string)r["comuna"]!);
        return lista;
    }
}
