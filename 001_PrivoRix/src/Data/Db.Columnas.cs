using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Data;

public static partial class Db
{
    /// <summary>
    /// True only when the column exists and its notnull flag is 1; names are compared
    /// case-insensitively, as SQLite identifiers are.
    /// </summary>
    private static bool ColumnaObligatoria(SqliteConnection cn, string tabla, string columna)
        => Query(cn, $"PRAGMA table_info({tabla})").Exists(
            r => string.Equals((string)r["name"], columna, StringComparison.OrdinalIgnoreCase)
                 && Convert.ToInt64(r["notnull"]) == 1);

    /// <summary>NOT NULL no se quita con ALTER: hay que rehacer la tabla (rename → create → copy → drop).
    /// Recrea los índices; los triggers `tg_sync_*` se borran.</summary>
    private static void QuitarObligatoria(SqliteConnection cn, string tabla, string columna)
    {
        string ddl = Scalar<string>(cn,
            "SELECT sql FROM sqlite_master WHERE type='table' AND name=$t",
            ("$t", tabla)) ?? throw new InvalidOperationException($"No existe la tabla {tabla}");
        // Example: "edad INTEGER NOT NULL DEFAULT 0" becomes "edad INTEGER DEFAULT 0"; columns
        // with another declared type do not match.
        string nuevo = Regex.Replace(ddl,
            @"(\b" + columna + @"\s+INTEGER)\s+NOT\s+NULL",
            "$1", RegexOptions.IgnoreCase);
        if (nuevo == ddl) return;                       // ya era nullable
        string tmp = tabla + "_rehecha";
        // Retargets the DDL, e.g. CREATE TABLE IF NOT EXISTS "pagos" becomes CREATE TABLE
        // pagos_rehecha.
        nuevo = Regex.Replace(nuevo,
            @"^CREATE TABLE\s+(IF NOT EXISTS\s+)?""?" + tabla + @"""?",
            $"CREATE TABLE {tmp}", RegexOptions.IgnoreCase);
        // Read before the drop, since dropping the table removes its indexes; automatic indexes
        // have null sql and are skipped.
        var indices = Query(cn,
            "SELECT sql FROM sqlite_master WHERE type='index' AND tbl_name=$t AND sql IS NOT NULL",
            ("$t", tabla)).Select(r => (string)r["sql"]).ToList();
        Execute(cn, "PRAGMA foreign_keys = OFF");
        try
        {
            using var tx = cn.BeginTransaction();
            foreach (var trg in Query(cn,
                         "SELECT name FROM sqlite_master WHERE type='trigger' AND name LIKE 'tg_sync_%'"))
                Execute(cn, $"DROP TRIGGER IF EXISTS {trg["name"]}");
            Execute(cn, $"DROP TABLE IF EXISTS {tmp}");
            Execute(cn, nuevo);
            // SELECT * works because only the constraint changed, so column order is identical.
            Execute(cn, $"INSERT INTO {tmp} SELECT * FROM {tabla}");
            Execute(cn, $"DROP TABLE {tabla}");
            Execute(cn, $"ALTER TABLE {tmp} RENAME TO {tabla}");
            foreach (string ix in indices) Execute(cn, ix);
            tx.Commit();
        }
        finally { Execute(cn, "PRAGMA foreign_keys = ON"); }
    }

    private static bool TieneColumna(SqliteConnection cn, string tabla, string columna)
        => Query(cn, $"PRAGMA table_info({tabla})").Exists(
            r => string.Equals((string)r["name"], columna, StringComparison.OrdinalIgnoreCase));

    /// <summary>Añade una columna únicamente si no existe (ALTER no tiene IF NOT EXISTS en SQLite).</summary>
    private static void EnsureColumn(SqliteConnection cn, string tabla, string columna, string ddl)
    {
        // Repeated calls leave the schema unchanged.
        if (!TieneColumna(cn, tabla, columna))
            Execute(cn, $"ALTER TABLE {tabla} ADD COLUMN {columna} {ddl}");
    }
}
