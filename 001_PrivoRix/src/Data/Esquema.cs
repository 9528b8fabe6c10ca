using Microsoft.Data.Sqlite;

namespace PrivoRix.Data;

/// <summary>Esquema base: las tablas en su forma mínima; Migrate añade después las columnas que faltan.</summary>
public static partial class Db
{
    private static void CrearEsquema(SqliteConnection cn)
    {
        Execute(cn, @"
CREATE TABLE IF NOT EXISTS ui_prefs (clave TEXT PRIMARY KEY, valor TEXT);
");
    }
}
