using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

/// <summary>
/// Fusión MANUAL de productos duplicados. Se elige el producto a MANTENER y los
/// duplicados; todas sus referencias se reasignan al que queda, el stock de cada sucursal se
/// suma al del que queda y los duplicados se eliminan del catálogo (borrado lógico).
///
/// Con esto el kardex, las existencias, ventas, compras conciliadas, traslados, auditorías,
/// packs e imágenes del duplicado los hereda el producto que queda.
/// La lógica vive aquí, independiente de la interfaz, para que se pruebe sola.
/// </summary>
public static class FusionProductosService
{
    public const string DocRefTipo = "FUS. DUP.";

    /// <summary>
    /// Funde los productos duplicados (códigos distintos que son la misma referencia) en un
    /// maestro y cambia en las tablas relacionadas su ID por el del que queda, y elimina los
    /// duplicados del catálogo (borrado lógico). Todo ocurre en una transacción.
    /// El stock de cada sucursal se SUMA al que hubiera en esa sucursal, y su histórico
    /// (movimientos) se reasigna.
    /// <para>Tablas cubiertas: productos, ventas_detalles, compras_factura_detalle,
    /// inventarios (stock), movimientos_inventario, inventario_movimientos, traslados_detalle,
    /// inventario_auditoria_detalles, proveedor_producto_map, productos_pack_detalle y
    /// productos_imagenes.</para>
    /// <para>Devuelve null si todo fue bien o el mensaje de error.</para>
    /// </summary>
    public static string? Fusionar(long keepId, IEnumerable<long> eliminarIds)
    {
        // Non-positive and repeated ids are dropped first, so each duplicate is merged at most
        // once.
        var ids = eliminarIds.Where(i => i > 0).Distinct().ToList();
        if (keepId <= 0 || ids.Count == 0) return "Datos incompletos";
        if (ids.Contains(keepId)) return "El producto a mantener no puede estar también entre los productos a eliminar.";

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            // The kept product must exist and not be soft-deleted; its pack flag decides later
            // whether it inherits the duplicate's composition.
            var kp = Db.Query(cn, "SELECT es_pack FROM productos WHERE id = $k AND borrado = 0", ("$k", keepId));
            if (kp.Count == 0) throw new InvalidOperationException("El producto a mantener no existe.");
            bool keepEsPack = Convert.ToInt64(kp[0]["es_pack"]) == 1;

            foreach (var delId in ids)
            {
                // Checked inside the transaction, so an id already merged or deleted aborts
                // everything and rolls back all prior merges.
                var existe = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE id = $d AND borrado = 0", ("$d", delId));
                if (existe == 0) throw new InvalidOperationException($"El producto ID {delId} no existe o ya fue eliminado.");
                FusionarUno(cn, keepId, keepEsPack, delId);
            }
            tx.Commit();
            return null;
        }
        catch (Exception ex) { tx.Rollback(); return ex.Message; }
    }

    private static void FusionarUno(SqliteConnection cn, long keep, bool keepEsPack, long del)
    {
        // Stock actual y saldo del histórico del duplicado en cada sucursal donde tiene
        // inventario o movimientos.
        var filas = Db.Query(cn, @"
                SELECT sucursal_id FROM inventarios WHERE producto_id = $d
                UNION
                SELECT sucursal_id FROM inventario_movimientos WHERE producto_id = $d",
            ("$d", del)).Select(r => Convert.ToInt64(r["sucursal_id"])).ToList();
        // Stock and history balance are read before any reassignment, since the movements are
        // moved to the kept product right after.
        var porSucursal = filas.Select(s =>
            (Suc: s,
             Stock: InvComun.StockEn(cn, del, s),
             Hist: Db.Scalar<double>(cn, @"SELECT IFNULL(SUM(entrada - salida), 0) FROM inventario_movimientos
                                             WHERE producto_id = $d AND sucursal_id = $s",
                 ("$d", del), ("$s", s)))).ToList();

        // El histórico pasa a ser del que queda (no se pierde ninguna existencia).
        Db.Execute(cn, "UPDATE inventario_movimientos SET producto_id = $k WHERE producto_id = $d",
            ("$k", keep), ("$d", del));
        // El stock del duplicado se suma al del que queda en cada sucursal.
        foreach (var (suc, stock, hist) in porSucursal)
        {
            // Near-zero stock is not added, avoiding noise rows from floating-point residue.
            if (Math.Abs(stock) > 1e-6) InvComun.SumarStock(cn, keep, suc, stock);
            // Kardex: se registra la diferencia entre el stock sumado y el saldo de los
            // movimientos ya reasignados.
            double suma = Math.Round(stock - hist, 4);
            InvComun.Kardex(cn, keep, suc, $"Fusión duplicado desde ID {del}",
                DocRefTipo, del, suma > 0 ? suma : 0, suma < 0 ? -suma : 0, 0);
        }
        // The duplicate's stock rows are zeroed and soft-deleted after their amounts were added to
        // the kept product.
        Db.Execute(cn, @"UPDATE inventarios SET stock = 0, borrado = 1, updated_at = datetime('now','localtime')
                          WHERE producto_id = $d", ("$d", del));

        // Referencias del resto de tablas.
        Reasignar(cn, "ventas_detalles", "producto_id", keep, del);
        Reasignar(cn, "compras_factura_detalle", "producto_id", keep, del);
        // Reconciled purchase lines point at products through a second column, which also has to
        // follow the merge.
        Reasignar(cn, "compras_factura_detalle", "producto_id_conciliado", keep, del);
        Reasignar(cn, "movimientos_inventario", "producto_id", keep, del);
        Reasignar(cn, "traslados_detalle", "producto_id", keep, del);
        Reasignar(cn, "proveedor_producto_map", "producto_id", keep, del);

        // Composición de packs: donde el duplicado es componente pasa a serlo el que queda; se
        // descarta si el pack es el propio producto que queda y, si ese pack ya tenía al que
        // queda como componente, se suma la cantidad. Si el que queda es pack sin composición
        // propia, hereda la del duplicado.
        foreach (var r in Db.Query(cn, "SELECT id, pack_id, cantidad FROM productos_pack_detalle WHERE componente_id = $d", ("$d", del)))
        {
            long rid = Convert.ToInt64(r["id"]);
            long packId = Convert.ToInt64(r["pack_id"]);
            // A line where the kept product is a pack with the duplicate as component would make
            // it contain itself after the merge, so it is removed.
            if (packId == keep)
            {
                Db.Execute(cn, "DELETE FROM productos_pack_detalle WHERE id = $i", ("$i", rid));
                continue;
            }
            long dup = Db.Scalar<long>(cn, @"SELECT IFNULL(MIN(id), 0) FROM productos_pack_detalle
                                                   WHERE pack_id = $p AND componente_id = $k",
                ("$p", packId), ("$k", keep));
            // If the pack already lists the kept product, quantities are added into that line
            // instead of leaving two lines for the same component.
            if (dup > 0)
            {
                Db.Execute(cn, "UPDATE productos_pack_detalle SET cantidad = cantidad + $c WHERE id = $e",
                    ("$c", Convert.ToDouble(r["cantidad"])), ("$e", dup));
                Db.Execute(cn, "DELETE FROM productos_pack_detalle WHERE id = $i", ("$i", rid));
            }
            else Db.Execute(cn, "UPDATE productos_pack_detalle SET componente_id = $k WHERE id = $i", ("$k", keep), ("$i", rid));
        }
        // Composition is inherited only when the kept pack has none of its own, so an existing
        // composition is never mixed with the duplicate's.
        if (keepEsPack && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos_pack_detalle WHERE pack_id = $k", ("$k", keep)) == 0)
        {
            Db.Execute(cn, "UPDATE productos_pack_detalle SET pack_id = $k WHERE pack_id = $d", ("$k", keep), ("$d", del));
            // El pack no es componente de sí mismo.
            Db.Execute(cn, "DELETE FROM productos_pack_detalle WHERE pack_id = $k AND componente_id = $k", ("$k", keep));
        }

        // Auditorías: una sola línea por producto y auditoría. Si el que queda ya tenía línea,
        // se le suman las cantidades y se borra la del duplicado.
        foreach (var r in Db.Query(cn, "SELECT id, auditoria_id, stock_sistema, stock_contado, merma, stock_real, diferencia FROM inventario_auditoria_detalles WHERE producto_id = $d", ("$d", del)))
        {
            long rid = Convert.ToInt64(r["id"]);
            long ya = Db.Scalar<long>(cn, @"SELECT IFNULL(MIN(id), 0) FROM inventario_auditoria_detalles
                                                   WHERE auditoria_id = $a AND producto_id = $k",
                ("$a", Convert.ToInt64(r["auditoria_id"])), ("$k", keep));
            // Audit lines are merged by adding every quantity column, keeping one line per product
            // and audit.
            if (ya > 0)
            {
                Db.Execute(cn, @"UPDATE inventario_auditoria_detalles
                                    SET stock_sistema = stock_sistema + $ss, stock_contado = stock_contado + $sc,
                                        merma = merma + $m, stock_real = stock_real + $sr, diferencia = diferencia + $df,
                                        updated_at = datetime('now','localtime')
                                  WHERE id = $e",
                    ("$ss", Convert.ToDouble(r["stock_sistema"])), ("$sc", Convert.ToDouble(r["stock_contado"])),
                    ("$m", Convert.ToDouble(r["merma"])), ("$sr", Convert.ToDouble(r["stock_real"])),
                    ("$df", Convert.ToDouble(r["diferencia"])), ("$e", ya));
                Db.Execute(cn, "DELETE FROM inventario_auditoria_detalles WHERE id = $i", ("$i", rid));
            }
            else
                Db.Execute(cn, "UPDATE inventario_auditoria_detalles SET producto_id = $k WHERE id = $i", ("$k", keep), ("$i", rid));
        }

        // Imágenes: si el que queda no tiene ninguna, se queda con las del duplicado; si no,
        // quedan en el duplicado.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos_imagenes WHERE producto_id = $k AND borrado = 0", ("$k", keep)) == 0)
            Reasignar(cn, "productos_imagenes", "producto_id", keep, del);

        // The duplicate is hidden last, after all its references were moved.
        Db.Execute(cn, @"UPDATE productos SET activo = 0, borrado = 1, updated_at = datetime('now','localtime')
                          WHERE id = $d", ("$d", del));
    }

    /// <summary>
    /// tabla and columna are interpolated into SQL, so only fixed names from this class may be
    /// passed.
    /// </summary>
    private static void Reasignar(SqliteConnection cn, string tabla, string columna, long keep, long del)
        => Db.Execute(cn, $"UPDATE {tabla} SET {columna} = $k WHERE {columna} = $d",
            ("$k", keep), ("$d", del));
}
