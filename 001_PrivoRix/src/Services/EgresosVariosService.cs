/*
 * Reads and writes purchase rows in the compras_boleta table through the Db helper, opening a new
 * connection for each call. Listar and Obtener skip rows whose borrado flag is set and map columns
 * into EgresoVario, with IFNULL turning missing values into empty strings or zero. Guardar inserts
 * one row and derives adeudado from the payment state, while AplicarPago and Abonar update many
 * rows inside a single transaction. The pago column (DEBE, PAGADO, ANULADO) and adeudado are kept
 * in step by every write path.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

public class EgresoVario
{
    public long Id { get; init; }
    public string Fecha { get; init; } = "";
    public string Folio { get; init; } = "";
    public string ProductoComprado { get; init; } = "";
    public double Total { get; init; }
    public string Pago { get; init; } = "";
    public double Adeudado { get; init; }
    public string Visado { get; init; } = "";
    public string TipoGasto { get; init; } = "";
    /// <summary>
    /// True only for the exact value "PENDIENTE"; a missing visado arrives as an empty string and
    /// gives false.
    /// </summary>
    public bool PorVisar => Visado == "PENDIENTE";
}

/// <summary>
/// Gestión de Compras (Egresos Varios) sobre compras_boleta.
/// </summary>
public static class EgresosVariosService
{
    /// <summary>
    /// AplicarPago accepts only these values, compared exactly and case-sensitively through
    /// Array.IndexOf.
    /// </summary>
    public static readonly string[] Acciones = { "DEBE", "PAGADO", "ANULADO" };

    public static List<EgresoVario> Listar(string pago, DateTime? desde, DateTime? hasta)
    {
        using var conn = Db.Open();
        var lista = new List<EgresoVario>();
        // An empty parameter turns its filter off, so null arguments list everything; both date
        // bounds are inclusive because date(fecha) is compared with the same yyyy-MM-dd text
        // format.
        foreach (var r in Db.Query(conn, @"
            SELECT id, fecha, IFNULL(folio,'') AS folio, IFNULL(producto_comprado,'') AS producto_comprado,
                   IFNULL(total,0) AS total, IFNULL(pago,'') AS pago, IFNULL(adeudado,0) AS adeudado,
                   IFNULL(visado,'') AS visado, IFNULL(tipo_gasto,'') AS tipo_gasto
              FROM compras_boleta
             WHERE COALESCE(borrado,0) = 0
               AND ($pg = '' OR pago = $pg)
               AND ($d = '' OR date(fecha) >= $d)
               AND ($h = '' OR date(fecha) <= $h)
             ORDER BY date(fecha) DESC, id DESC",
            ("$pg", pago ?? ""),
            ("$d", desde?.ToString("yyyy-MM-dd") ?? ""),
            ("$h", hasta?.ToString("yyyy-MM-dd") ?? "")))
        {
            // Voided rows are reported with Total and Adeudado of zero whatever is stored; Obtener
            // below returns the stored amounts unchanged.
            var anulado = (string)r["pago"] == "ANULADO";
            lista.Add(new EgresoVario
            {
                Id = (long)r["id"],
                Fecha = Convert.ToString(r["fecha"]) ?? "",
                Folio = (string)r["folio"],
                ProductoComprado = (string)r["producto_comprado"],
                Total = anulado ? 0 : Convert.ToDouble(r["total"]),
                Pago = (string)r["pago"],
                Adeudado = anulado ? 0 : Convert.ToDouble(r["adeudado"]),
                Visado = Convert.ToString(r["visado"]) ?? "",
                TipoGasto = Convert.ToString(r["tipo_gasto"]) ?? ""
            });
        }
        return lista;
    }

    public static EgresoVario? Obtener(long id)
    {
        using var conn = Db.Open();
        var rows = Db.Query(conn, @"
            SELECT id, fecha, IFNULL(folio,'') AS folio, IFNULL(producto_comprado,'') AS producto_comprado,
                   IFNULL(total,0) AS total, IFNULL(pago,'') AS pago, IFNULL(adeudado,0) AS adeudado,
                   IFNULL(visado,'') AS visado, IFNULL(tipo_gasto,'') AS tipo_gasto
              FROM compras_boleta WHERE id = $id AND COALESCE(borrado,0) = 0", ("$id", id));
        // Null covers both an unknown id and a row marked borrado.
        if (rows.Count == 0) return null;
        var r = rows[0];
        return new EgresoVario
        {
            Id = (long)r["id"],
            Fecha = Convert.ToString(r["fecha"]) ?? "",
            Folio = (string)r["folio"],
            ProductoComprado = (string)r["producto_comprado"],
            Total = Convert.ToDouble(r["total"]),
            Pago = (string)r["pago"],
            Adeudado = Convert.ToDouble(r["adeudado"]),
            Visado = Convert.ToString(r["visado"]) ?? "",
            TipoGasto = Convert.ToString(r["tipo_gasto"]) ?? ""
        };
    }

    public static (long id, string? error) Guardar(DateTime? fecha, string folio, string productoComprado,
        double total, string pago)
    {
        // Nothing is written and the id is 0 whenever an error message is returned.
        if (fecha == null) return (0, "Fecha inválida o vacía.");
        // Worked cases for total 150: DEBE stores adeudado 150; ANULADO stores total 0 and
        // adeudado 0; PAGADO or a blank pago stores 150 and 0. Any other non-blank text is stored
        // as given with adeudado 0.
        pago = string.IsNullOrWhiteSpace(pago) ? "PAGADO" : pago;
        var adeudado = 0.0;
        if (pago == "DEBE") adeudado = total;
        else if (pago == "ANULADO") total = 0;
        try
        {
            using var conn = Db.Open();
            Db.Execute(conn, @"INSERT INTO compras_boleta (fecha, folio, producto_comprado, total, pago, adeudado)
                             VALUES ($f, $fol, $prod, $tot, $pg, $ad)",
                ("$f", fecha.Value.ToString("yyyy-MM-dd")), ("$fol", folio ?? ""), ("$prod", productoComprado ?? ""),
                ("$tot", total), ("$pg", pago), ("$ad", adeudado));
            // LastInsertId must run on the same connection that did the insert to return the new
            // row's id.
            return (Db.LastInsertId(conn), null);
        }
        catch (Exception ex) { return (0, ex.Message); }
    }

    /// <summary>DEBE / PAGADO / ANULADO para varias compras a la vez.</summary>
    public static string? AplicarPago(IEnumerable<long> ids, string accion)
    {
        // An invalid action returns before any connection is opened.
        if (Array.IndexOf(Acciones, accion) < 0) return "Acción no válida.";
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            foreach (var id in ids)
            {
                // The lookup uses id alone, so rows marked borrado are updated too; unknown ids
                // are passed over without an error.
                var rows = Db.Query(conn, "SELECT IFNULL(total,0) AS total FROM compras_boleta WHERE id = $id", ("$id", id));
                if (rows.Count == 0) continue;
                var total = Convert.ToDouble(rows[0]["total"]);
                var ahora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                switch (accion)
                {
                    case "DEBE":
                        // The debt is reset to the full stored total, so earlier partial payments
                        // are dropped: with total 200 and adeudado 50, DEBE sets adeudado back to
                        // 200. A row voided earlier has total 0 and ends as DEBE with adeudado 0.
                        Db.Execute(conn, "UPDATE compras_boleta SET pago = 'DEBE', adeudado = $ad, updated_at = $u WHERE id = $id",
                            ("$ad", total), ("$u", ahora), ("$id", id));
                        break;
                    case "PAGADO":
                        Db.Execute(conn, "UPDATE compras_boleta SET pago = 'PAGADO', adeudado = 0, updated_at = $u WHERE id = $id",
                            ("$u", ahora), ("$id", id));
                        break;
                    case "ANULADO":
                        Db.Execute(conn, "UPDATE compras_boleta SET pago = 'ANULADO', total = 0, adeudado = 0, updated_at = $u WHERE id = $id",
                            ("$u", ahora), ("$id", id));
                        break;
                }
            }
            // The commit happens only after every id is processed; any exception rolls back the
            // whole batch and returns its message, and null means success.
            tx.Commit();
            return null;
        }
        catch (Exception ex) { tx.Rollback(); return ex.Message; }
    }

    /// <summary>
    /// Abono a una compra: descuenta del adeudado; si llega a cero pasa a PAGADO.
    /// </summary>
    public static string? Abonar(IEnumerable<(long id, double monto)> abonos)
    {
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            foreach (var (id, monto) in abonos)
            {
                var rows = Db.Query(conn, "SELECT IFNULL(adeudado,0) AS adeudado, IFNULL(pago,'') AS pago FROM compras_boleta WHERE id = $id", ("$id", id));
                // Unknown and voided purchases are skipped, so a payment cannot reopen a voided
                // row.
                if (rows.Count == 0 || (string)rows[0]["pago"] == "ANULADO") continue;
                // With adeudado 100, a payment of 30 leaves 70 and DEBE, and a payment of 120
                // gives -20, which is clamped to 0 and PAGADO. A negative amount raises the debt.
                var nuevo = Convert.ToDouble(rows[0]["adeudado"]) - monto;
                if (nuevo < 0) nuevo = 0;
                Db.Execute(conn, "UPDATE compras_boleta SET pago = $pg, adeudado = $ad, updated_at = $u WHERE id = $id",
                    ("$pg", nuevo == 0 ? "PAGADO" : "DEBE"), ("$ad", nuevo),
                    ("$u", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), ("$id", id));
            }
            // As in AplicarPago, all payments are committed together or none are.
            tx.Commit();
            return null;
        }
        catch (Exception ex) { tx.Rollback(); return ex.Message; }
    }
}
