using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace PrivoRix.Services;

/// <summary>
/// Servicio de ObraTerreno: bodega, retiros y control de consumo en terreno.
/// Lo que esté escrito aquí accede a la base compartida del escritorio, así que respeta las
/// convenciones habituales: dinero y cantidades con ROUND, consultas parametrizadas, transacción
/// en todo lo que escribe varias filas.
///
/// <para>El retiro descuenta del mismo inventario que ya usan las compras, las ventas y el módulo
/// «Inventario por obra» (<see cref="InvComun"/>), deja su rastro en el kárdex y, además, deja el
/// material como gasto de la obra. Así coinciden el costeo de la obra y el control en terreno.</para>
/// </summary>
public static partial class TerrenoService
{
    // ---------- Consultas ----------

    public static List<Retiro> Retiros(SqliteConnection cn, DateTime? desde, DateTime? hasta,
        long obraId = 0, long trabajadorId = 0, long productoId = 0, bool conAnulados = false)
    {
        // An empty date string or a zero id disables that filter. The result is capped at the 5000
        // newest rows, so long ranges are truncated silently.
        const string sql = @"SELECT r.*, o.codigo || ' · ' || o.nombre AS obra, t.nombre AS trabajador, p.codigo, p.nombre AS producto,
                              IFNULL(u.abreviatura,'') AS unidad, IFNULL(pi.nombre,'') AS item
                         FROM terr_retiros r JOIN obras o ON o.id = r.obra_id JOIN terr_trabajadores t ON t.id = r.trabajador_id
                         JOIN productos p ON p.id = r.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                         LEFT JOIN terr_protocolo_items pi ON pi.id = r.item_id
                        WHERE ($d = '' OR r.fecha >= $d) AND ($h = '' OR r.fecha <= $h) AND ($o = 0 OR r.obra_id = $o)
                          AND ($t = 0 OR r.trabajador_id = $t) AND ($p = 0 OR r.producto_id = $p) AND ($a = 1 OR r.anulado = 0)
                        ORDER BY r.fecha DESC, r.id DESC LIMIT 5000";
        return Db.Query(cn, sql,
            ("$d", desde.HasValue ? F(desde.Value) : ""), ("$h", hasta.HasValue ? F(hasta.Value) : ""),
            ("$o", obraId), ("$t", trabajadorId), ("$p", productoId), ("$a", conAnulados ? 1 : 0))
            .Select(r => new Retiro(
                L(r["id"]), L(r["obra_id"]), S(r["obra"]), L(r["trabajador_id"]), S(r["trabajador"]),
                L(r["producto_id"]), S(r["codigo"]), S(r["producto"]), S(r["unidad"]), D(r["cantidad"]), D(r["costo_unit"]),
                Fecha(r["fecha"]) ?? DateTime.MinValue, S(r["item"]), S(r["torre"]), (int)L(r["piso"]), L(r["anulado"]) == 1))
            .ToList();
    }

    /// <summary>Retira material de la bodega de la obra (descuenta el inventario, deja el rastro y el gasto).</summary>
    public static (long Id, string? Error) RetirarMaterial(long obraId, long trabajadorId, long productoId, double cantidad,
        long? itemId = null, string torre = "", int piso = 0, DateTime? fecha = null, long? sucursalId = null)
    {
        if (productoId <= 0) return (0, "Elige el material.");
        if (cantidad <= 0) return (0, "Indica la cantidad (mayor que 0).");
        long s = sucursalId ?? Session.SucursalId;
        using var cn = Db.Open();
        var o = Obra(cn, obraId);
        // A voided work is rejected with the same message as a missing one.
        if (o == null || o.Estado == "ANULADA") return (0, "Elige la obra.");
        var t = Trabajadores(cn, false).FirstOrDefault(x => x.Id == trabajadorId);
        if (t == null) return (0, "Elige el trabajador.");
        var prod = Db.Query(cn, "SELECT nombre, manejainventario FROM productos WHERE id = $p", ("$p", productoId)).FirstOrDefault();
        if (prod == null) return (0, "El material no existe.");
        // Any value other than 1 counts as a service. Services skip the stock check and the kardex
        // but are still booked as an expense.
        bool servicio = L(prod["manejainventario"]) != 1;
        if (!servicio)
        {
            // Si no alcanza, se rechaza (no se deja el stock en negativo).
            double stock = InvComun.StockEn(cn, productoId, s);
            // The 0.0001 tolerance absorbs floating-point residue, so withdrawing exactly the
            // remaining 2.5 is not rejected when the stock is stored as 2.49999…
            if (cantidad > stock + 0.0001)
                return (0, $"En la bodega quedan {InvComun.NumOGuion(stock)} de {S(prod["nombre"])}: no alcanza para retirar {InvComun.NumOGuion(cantidad)}.");
        }
        // The unit cost is read before the transaction and stored on the withdrawal. A void later
        // reuses that stored cost, not the product's current cost.
        double costo = ProduccionService.CostoNeto(cn, productoId);
        DateTime d = fecha ?? DateTime.Today;
        using var tx = cn.BeginTransaction();
        if (!servicio)
        {
            // The stock is reduced, the kardex line written, the expense inserted and the
            // withdrawal inserted in one transaction. If any step throws before Commit, the
            // disposal rolls all of them back.
            InvComun.SumarStock(cn, productoId, s, -cantidad);
            InvComun.Kardex(cn, productoId, s, $"OBRA {o.Codigo} · {t.Nombre}", "OBRA", obraId, 0, cantidad, costo);
        }
        // El material retirado queda como gasto de la obra (el mismo registro donde todo lo demás asigna).
        Db.Execute(cn, @"INSERT INTO obra_gastos (obra_id, fecha, tipo, descripcion, proveedor, documento, monto, producto_id, cantidad, sucursal_id, usuario_id)
                         VALUES ($o, $f, 'MATERIAL', $d, 'Bodega', $doc, $m, $pr, $c, $s, $u)",
            ("$o", obraId), ("$f", F(d)), ("$d", S(prod["nombre"])), ("$doc", $"Retiro de {t.Nombre}"),
            ("$m", Math.Round(cantidad * costo, 2)), ("$pr", productoId), ("$c", Math.Round(cantidad, 4)), ("$s", s), ("$u", Usuario));
        // The expense id must be read right after its INSERT, because the next INSERT replaces the
        // last inserted id.
        long gastoId = Db.LastInsertId(cn);
        Db.Execute(cn, @"INSERT INTO terr_retiros (obra_id, trabajador_id, producto_id, cantidad, costo_unit, fecha, item_id, torre, piso, sucursal_id, gasto_id, usuario_id)
                         VALUES ($o, $t, $p, $c, $cu, $f, $i, $to, $pi, $s, $g, $u)",
            ("$o", obraId), ("$t", trabajadorId), ("$p", productoId), ("$c", Math.Round(cantidad, 4)), ("$cu", costo), ("$f", F(d)),
            ("$i", itemId is > 0 ? itemId : null), ("$to", (torre ?? "").Trim()), ("$pi", piso), ("$s", s), ("$g", gastoId), ("$u", Usuario));
        long id = Db.LastInsertId(cn);
        tx.Commit();
        return (id, null);
    }

    /// <summary>Saca de un jalón varios materiales (puede incluir el mismo dos veces y juntarlos).
    /// Primero revisa que alcance TODO y no retira nada si falta algo: se vendría abajo a la mitad.</summary>
    public static (int Retirados, string? Error) RetirarVarios(long obraId, long trabajadorId,
        IReadOnlyList<(long Producto, double Cantidad)> lineas, DateTime? fecha = null, string torre = "", int piso = 0, long? sucursalId = null)
    {
        // Lines for the same material are summed before the stock check, so two lines of 3 and 4
        // against a stock of 5 are rejected together as 7. Checking each line alone would pass
        // both and leave the second withdrawal short. Lines with product id 0 or less are dropped
        // without an error.
        var juntas = lineas.Where(l => l.Producto > 0).GroupBy(l => l.Producto)
            .Select(g => (g.Key, Cantidad: g.Sum(x => x.Cantidad))).ToList();
        if (juntas.Count == 0) return (0, "Agrega al menos un material con su cantidad.");
        if (juntas.Any(l => l.Cantidad <= 0)) return (0, "Todas las cantidades deben ser mayores que 0.");
        long s = sucursalId ?? Session.SucursalId;
        using (var cn = Db.Open())
        {
            var o = Obra(cn, obraId);
            if (o == null || o.Estado == "ANULADA") return (0, "Elige la obra.");
            if (!Trabajadores(cn, false).Any(x => x.Id == trabajadorId)) return (0, "Elige quién retira.");
            var falta = new List<string>();
            foreach (var l in juntas)
            {
                var p = Db.Query(cn, "SELECT nombre, manejainventario FROM productos WHERE id = $p", ("$p", l.Key)).FirstOrDefault();
                if (p == null) return (0, "Uno de los materiales ya no existe.");
                if (L(p["manejainventario"]) != 1) continue;
                double st = InvComun.StockEn(cn, l.Key, s);
                if (l.Cantidad > st + 0.0001) falta.Add($"{S(p["nombre"])} (hay {InvComun.NumOGuion(st)}, se piden {InvComun.NumOGuion(l.Cantidad)})");
            }
            // All shortages are collected before returning, so the message names every missing
            // material at once rather than only the first one.
            if (falta.Count > 0) return (0, "No alcanza en la bodega: " + string.Join("; ", falta) + ". No se retiró nada.");
        }
        int hechas = 0;
        foreach (var l in juntas)
        {
            // Each material is withdrawn in its own connection and transaction, so a failure here
            // leaves the earlier materials already withdrawn. The returned count tells the caller
            // how many went through. The stock was checked on a connection that is already closed,
            // so another withdrawal can land in between.
            var (_, e) = RetirarMaterial(obraId, trabajadorId, l.Key, l.Cantidad, null, torre, piso, fecha, s);
            if (e != null) return (hechas, e);
            hechas++;
        }
        return (hechas, null);
    }

    /// <summary>Anula un retiro: devuelve el material a la bodega y borra el gasto que dejó.</summary>
    public static string? AnularRetiro(long retiroId)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, @"SELECT r.*, o.codigo, p.manejainventario FROM terr_retiros r JOIN obras o ON o.id = r.obra_id JOIN productos p ON p.id = r.producto_id
                               WHERE r.id = $i", ("$i", retiroId)).FirstOrDefault();
        if (r == null) return "El retiro no existe.";
        if (L(r["anulado"]) == 1) return "Ese retiro ya está anulado.";
        // Stock is returned to the branch recorded on the withdrawal, not to the current session's
        // branch. The session branch is used only when the row has no branch.
        long s = Ln(r["sucursal_id"]) ?? Session.SucursalId;
        using var tx = cn.BeginTransaction();
        // Only materials that track inventory get their stock back, matching RetirarMaterial,
        // which only discounted those. Services restore just the expense.
        if (L(r["manejainventario"]) == 1)
        {
            InvComun.SumarStock(cn, L(r["producto_id"]), s, D(r["cantidad"]));
            InvComun.Kardex(cn, L(r["producto_id"]), s, $"ANULA RETIRO OBRA {S(r["codigo"])}", "OBRA", L(r["obra_id"]), D(r["cantidad"]), 0, D(r["costo_unit"]));
        }
        // gasto_id is cleared in the same transaction that deletes the expense row, so a voided
        // withdrawal never points to an expense that no longer exists.
        Db.Execute(cn, "UPDATE terr_retiros SET anulado = 1, gasto_id = NULL, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", retiroId));
        if (Ln(r["gasto_id"]) is long gastoId) Db.Execute(cn, "DELETE FROM obra_gastos WHERE id = $g", ("$g", gastoId));
        tx.Commit();
        return null;
    }

    /// <summary>Lo que se ha llevado cada trabajador, agrupado por trabajador y material, con el
    /// costo que ha significado y el promedio de todos los trabajadores para ese material (para ver dónde se concentra el consumo).</summary>
    public static List<ConsumoTrabajador> ConsumoPorTrabajador(SqliteConnection cn, DateTime desde, DateTime hasta, long obraId = 0)
    {
        // Because it relies on Retiros, this only sees the 5000 newest rows and excludes voided
        // withdrawals.
        var filas = Retiros(cn, desde, hasta, obraId).GroupBy(r => (r.TrabajadorId, r.ProductoId))
            .Select(g => (Trab: g.Key.TrabajadorId, Prod: g.Key.ProductoId, g.First().Trabajador, g.First().Producto, g.First().Unidad,
                          Cant: g.Sum(x => x.Cantidad), Costo: g.Sum(x => x.Costo), Veces: g.Count())).ToList();
        // The average is taken per material over the workers who withdrew it. Workers with no
        // withdrawals of that material do not lower it. For example, totals of 10 and 20 give 15.
        var promedio = filas.GroupBy(g => g.Prod).ToDictionary(g => g.Key, g => g.Average(x => x.Cant));
        // Rows are sorted by number of withdrawals first, then by cost.
        return filas.Select(g => new ConsumoTrabajador(g.Trab, g.Trabajador, g.Prod, g.Producto, g.Unidad, g.Cant, g.Costo, g.Veces, promedio[g.Prod]))
            .OrderByDescending(c => c.Veces).ThenByDescending(c => c.Costo).ToList();
    }

    /// <summary>Lo que en la bodega de esta sucursal está por debajo de su nivel mínimo (el stock crítico
    /// registrado, o el stock mínimo común si no tiene uno propio). Así el bodeguero sabe qué pedir.</summary>
    public static List<StockCritico> StockCriticoDe(SqliteConnection cn, long sucursalId)
        => Db.Query(cn, @"SELECT * FROM (
                         SELECT p.id, p.codigo, p.nombre, IFNULL(u.abreviatura,'') AS unidad, IFNULL(i.stock,0) AS stock,
                                CASE WHEN p.stock_critico > 0 THEN p.stock_critico ELSE p.stock_minimo END AS nivel
                           FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
                           LEFT JOIN inventarios i ON i.producto_id = p.id AND i.sucursal_id = $s
                          WHERE p.activo = 1 AND p.manejainventario = 1)
                        WHERE nivel > 0 AND stock <= nivel ORDER BY (nivel - stock) DESC, nombre", ("$s", sucursalId))
            .Select(r => new StockCritico(L(r["id"]), S(r["codigo"]), S(r["nombre"]), S(r["unidad"]),
                                          D(r["stock"]), D(r["nivel"])))
            .ToList();

}
