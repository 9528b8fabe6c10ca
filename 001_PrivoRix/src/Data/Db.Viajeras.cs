/*
 * Adds uuid, update-time and soft-delete columns to each table in MapaSync.Propias, fills blank
 * uuids with random values, then makes uuid unique.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using PrivoRix.Models;

namespace PrivoRix.Data
{
    public static partial class Db
    {
        private static void MigrarViajeras(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            foreach (var c in MapaSync.Propias)
            {
                EnsureColumn(cn, c, "uuid", "TEXT NOT NULL DEFAULT ''");
                EnsureColumn(cn, c, "actualizado_en", "TEXT");
                EnsureColumn(cn, c, "borrado", "INTEGER NOT NULL DEFAULT 0");
                // This backfill must run before the unique index, because rows that already exist
                // all get the same empty default uuid; hex(randomblob(16)) gives 32 lowercase hex
                // characters.
                Execute(cn, "UPDATE " + c + @" SET uuid = lower(hex(randomblob(16)))
                            WHERE uuid IS NULL OR uuid = ''");
                Execute(cn, $"CREATE UNIQUE INDEX IF NOT EXISTS ux_{c}_uuid ON {c}(uuid)");
            }
        }
    }
}
