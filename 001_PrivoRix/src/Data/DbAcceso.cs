using System.Reflection;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Data;

/// <summary>
/// Acceso básico a SQLite que usa todo el programa: consultas con parámetros nombrados
/// (<c>("$id", valor)</c>), filas leídas por nombre de columna, y la creación de la base.
/// </summary>
public static partial class Db
{
    private static string? _perfil;

    /// <summary>Perfil activo (--perfil=NOMBRE o GESCOM_PERFIL); vacío si no hay.</summary>
    public static string Perfil => _perfil ??= LeerPerfil();

    /// <summary>Crea el esquema si falta y deja la base al día: migraciones, uuid de las tablas que viajan, datos base
    /// y los disparadores de la cola de sincronización (no hace nada si ya están al día).</summary>
    public static void EnsureCreated()
    {
        using var cn = Open();
        Etapa?.Invoke("Preparando la base de datos");
        CrearEsquema(cn);
        Migrate(cn);
        MigrarViajeras(cn);
        Seed(cn);
        MapaSync.AplicarDisparadores(cn);
    }

    public static List<Dictionary<string, object?>> Query(SqliteConnection cn, string sql, params (string, object?)[] args)
    {
        using var cmd = Comando(cn, sql, args);
        using var rd = cmd.ExecuteReader();
        var filas = new List<Dictionary<string, object?>>();
        while (rd.Read())
        {
            var fila = new Dictionary<string, object?>(rd.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rd.FieldCount; i++)
                fila[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            filas.Add(fila);
        }
        return filas;
    }

    public static int Execute(SqliteConnection cn, string sql, params (string, object?)[] args)
    {
        using var cmd = Comando(cn, sql, args);
        return cmd.ExecuteNonQuery();
    }

    public static T Scalar<T>(SqliteConnection cn, string sql, params (string, object?)[] args)
    {
        using var cmd = Comando(cn, sql, args);
        object? v = cmd.ExecuteScalar();
        if (v is null or DBNull) return default!;
        if (v is T t) return t;
        var tipo = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(v, tipo, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static long LastInsertId(SqliteConnection cn) => Scalar<long>(cn, "SELECT last_insert_rowid()");

    // Microsoft.Data.Sqlite exige que el comando lleve la transacción abierta en la conexión.
    private static readonly PropertyInfo? TransaccionActual =
        typeof(SqliteConnection).GetProperty("Transaction", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    private static SqliteCommand Comando(SqliteConnection cn, string sql, (string, object?)[] args)
    {
        var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = TransaccionActual?.GetValue(cn) as SqliteTransaction;
        foreach (var (nombre, valor) in args)
            cmd.Parameters.AddWithValue(nombre, valor switch { null => DBNull.Value, Enum e => Convert.ToInt64(e), _ => valor });
        return cmd;
    }
}
