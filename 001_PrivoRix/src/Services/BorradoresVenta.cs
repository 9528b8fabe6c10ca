using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using static PrivoRix.Data.Db;

namespace PrivoRix.Services;

/// <summary>Borradores de venta (cotización / nota de entrega / pedido).
/// Guardan todo lo de la pantalla de venta, con el usuario y la sucursal conectada, para
/// retomarlo donde se quedó. Se borran al completar la venta o al borrarlos a mano; los
/// automáticos, además, a los <see cref="DiasAutomaticos"/> días.</summary>
public static class BorradoresVenta
{
    public const string OrigenManual = "manual";
    public const string OrigenFactura = "factura";

    /// <summary>Días que se conservan los borradores automáticos de venta.</summary>
    public const int DiasAutomaticos = 30;

    /// <summary>
    /// Called before every access so the table exists on first use of any method.
    /// </summary>
    internal static void Asegurar(SqliteConnection cn)
        => Execute(cn, """
            CREATE TABLE IF NOT EXISTS ventas_borradores (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            guardado TEXT NOT NULL DEFAULT (datetime('now','localtime')),
            usuario TEXT NOT NULL DEFAULT '',
            sucursal_id INTEGER NOT NULL DEFAULT 0,
            cliente TEXT NOT NULL DEFAULT '',
            tipo TEXT NOT NULL DEFAULT '',
            lineas INTEGER NOT NULL DEFAULT 0,
            total REAL NOT NULL DEFAULT 0,
            origen TEXT NOT NULL DEFAULT 'manual',
            datos TEXT NOT NULL DEFAULT '')
            """);

    /// <summary>Guarda (o actualiza, si <paramref name="id"/> > 0) un borrador con todo lo
    /// de la pantalla de venta. Devuelve el id.</summary>
    public static long Guardar(long id, Datos d, double total, string origen)
    {
        using var cn = Open();
        Asegurar(cn);
        var json = JsonSerializer.Serialize(d);
        // The list shows the business name, or the RUT when the name is blank; both can be empty.
        string quien = d.RazonSocial.Trim().Length > 0 ? d.RazonSocial.Trim() : d.Rut.Trim();
        // An id that no longer exists (e.g. purged after 30 days) falls through to INSERT, so the
        // caller gets a new id rather than a silent no-op update.
        if (id > 0 && Scalar<long>(cn, "SELECT COUNT(*) FROM ventas_borradores WHERE id = $id",
                ("$id", id)) > 0)
        {
            // Once a draft is manual it stays manual: a later automatic save cannot demote it, so
            // it is never purged. An automatic draft becomes manual when saved by hand. The branch
            // is not changed on update.
            Execute(cn, """
                UPDATE ventas_borradores SET guardado = datetime('now','localtime'), usuario = $u, cliente = $c, tipo = $t, lineas = $n,
                                    total = $tot, datos = $d, origen = CASE WHEN origen = 'manual' THEN 'manual' ELSE $o END WHERE id = $id
                """,
                ("$u", Session.Usuario ?? ""), ("$c", quien), ("$t", d.Tipo), ("$n", d.Lineas.Count),
                ("$tot", total), ("$d", json), ("$o", origen), ("$id", id));
            return id;
        }
        Execute(cn, """
            INSERT INTO ventas_borradores (usuario, sucursal_id, cliente, tipo, lineas, total, origen, datos)
                         VALUES ($u, $s, $c, $t, $n, $tot, $o, $d)
            """,
            ("$u", Session.Usuario ?? ""), ("$s", Session.SucursalId), ("$c", quien),
            ("$t", d.Tipo), ("$n", d.Lineas.Count), ("$tot", total), ("$o", origen), ("$d", json));
        return LastInsertId(cn);
    }

    /// <summary>Lista de borradores, más recientes primero (purga antes los automáticos
    /// de más de <see cref="DiasAutomaticos"/> días).</summary>
    public static List<Borrador> Lista()
    {
        using var cn = Open();
        Asegurar(cn);
        // Purge runs on every listing, not on a timer. Only non-manual rows go; OrigenFactura
        // drafts are purged like any automatic one. Both sides are local-time text from SQLite, so
        // the comparison is a string compare of the same format.
        Execute(cn, $"DELETE FROM ventas_borradores WHERE origen <> '{OrigenManual}' " +
                    $"AND guardado < datetime('now','localtime','-{DiasAutomaticos} days')");
        var lista = new List<Borrador>();
        // Ties on the same second are broken by id so the newest insert comes first.
        foreach (var r in Query(cn,
            "SELECT id, guardado, usuario, cliente, tipo, lineas, total, origen, datos " +
            "FROM ventas_borradores ORDER BY guardado DESC, id DESC"))
        {
            Datos? d;
            // A row whose JSON fails to parse or yields null is skipped rather than failing the
            // whole list; it stays in the table and still counts in Cuantos.
            try { d = JsonSerializer.Deserialize<Datos>(Convert.ToString(r["datos"]) ?? ""); }
            catch { d = null; }
            if (d is null) continue;
            lista.Add(new Borrador(
                Convert.ToInt64(r["id"]),
                DateTime.TryParse(Convert.ToString(r["guardado"]), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var fe) ? fe : DateTime.Now,
                Convert.ToString(r["usuario"]) ?? "", Convert.ToString(r["cliente"]) ?? "",
                Convert.ToString(r["tipo"]) ?? "", Convert.ToInt32(r["lineas"]),
                Convert.ToDouble(r["total"]), Convert.ToString(r["origen"]) ?? OrigenManual, d));
        }
        return lista;
    }

    /// <summary>Cuántos borradores hay (para el aviso al entrar al módulo).</summary>
    public static int Cuantos()
    {
        // Used only for a notice, so any database error reads as zero drafts.
        try
        {
            using var cn = Open();
            Asegurar(cn);
            return (int)Scalar<long>(cn, "SELECT COUNT(*) FROM ventas_borradores");
        }
        catch { return 0; }
    }

    public static void Borrar(long id)
    {
        // Ids from AUTOINCREMENT start at 1, so zero or negative means a draft never saved.
        if (id <= 0) return;
        try
        {
            using var cn = Open();
            Asegurar(cn);
            Execute(cn, "DELETE FROM ventas_borradores WHERE id = $id", ("$id", id));
        }
        catch (Exception ex) { Bitacora.Escribir("BorradoresVenta.Borrar", ex); }
    }

    /// <summary>Una línea tal como la tenía la pantalla de venta.</summary>
    public sealed record Linea(long ProductoId, string Codigo, string Nombre, double Cantidad,
        double PrecioUnitario, double DescuentoPct, string Detalle, bool CantidadFija);

    /// <summary>Todo lo que llenaba la pantalla de venta (cliente, precios, datos del
    /// documento, líneas).</summary>
    public sealed record Datos(string Tipo, long IdCliente, string Rut, string RazonSocial,
        string Direccion, string DocNumero, string Atencion, string DetalleAdicional,
        string Condiciones, string ValidezDoc, long ListaId, long MedioId, string MedioNombre,
        bool ModoFactura, long FactClienteId, List<Linea> Lineas);

    /// <summary>Una fila de la lista de borradores.</summary>
    public sealed record Borrador(long Id, DateTime Guardado, string Usuario, string Cliente,
        string Tipo, int Lineas, double Total, string Origen, Datos Datos);
}
