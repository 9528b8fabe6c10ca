/*
 * Marks a BOLETA sale as waiting for issue by setting ventas.estado_documento to "POR EMITIR".
 * Marcar, Esta and Resolver work on the marker, and AlSaldar starts background issuing when the
 * marker is present. Resolver and AlSaldar open their own connection and log errors instead of
 * throwing.
 */
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

public static class DocumentoPendiente
{
    public const string Estado = "POR EMITIR";
    public const string PrefVentasDebe = "boleta_pendiente_debe";

    public static bool EnVentasDebe
    {
        // The preference turns this on only when it equals "1". Any exception while reading it
        // yields false.
        get { try { return Prefs.GetTexto(PrefVentasDebe, "") == "1"; } catch { return false; } }
    }

    /// <summary>
    /// Only sale rows of type BOLETA that are not annulled are marked. The type and status are
    /// compared trimmed and uppercased.
    /// </summary>
    public static void Marcar(SqliteConnection cn, long ventaId) =>
        Db.Execute(cn, @"UPDATE ventas SET estado_documento = $e
                          WHERE id = $id AND es_venta = 1 AND UPPER(TRIM(tipo_documento)) = 'BOLETA'
                            AND UPPER(TRIM(IFNULL(estado_documento, ''))) <> 'ANULADO'",
            ("$e", Estado), ("$id", ventaId));

    public static bool Esta(SqliteConnection cn, long ventaId) =>
        string.Equals((Db.Scalar<string>(cn,
            "SELECT IFNULL(estado_documento, '') FROM ventas WHERE id = $id", ("$id", ventaId)) ?? "").Trim(),
            Estado, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Puts tipo_documento back into estado_documento. Only a row still holding the exact marker is
    /// changed, so calling this again does nothing.
    /// </summary>
    public static void Resolver(long ventaId)
    {
        try
        {
            using var cn = Db.Open();
            Db.Execute(cn, "UPDATE ventas SET estado_documento = tipo_documento WHERE id = $id AND estado_documento = $e",
                ("$id", ventaId), ("$e", Estado));
        }
        catch (Exception ex) { Bitacora.Escribir("DocumentoPendiente.Resolver", ex); }
    }

    public static void AlSaldar(long ventaId)
    {
        try
        {
            // The connection is disposed before issuing starts, so it is not held while the boleta
            // is sent.
            using (var cn = Db.Open())
            {
                if (!Esta(cn, ventaId)) return;
            }
            BoletaSii.EmitirEnSegundoPlano(ventaId, "BOLETA");
        }
        catch (Exception ex) { Bitacora.Escribir("DocumentoPendiente.AlSaldar", ex); }
    }
}
