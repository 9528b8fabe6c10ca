using System;
using System.Collections.Generic;
using System.Linq;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Compras (libro de compras): guardar una compra completa con costo promedio ponderado (WAC),
/// agregarle líneas y anularla revirtiendo el inventario.
/// </summary>
public static class CompraService
{
    public static readonly string[] TiposDoc = { "Factura", "Boleta", "Guía", "Otro" };
    public static readonly string[] Pagos = { "PAGADO", "DEBE" };
    public static readonly string[] MediosPago = { "EFECTIVO", "TRANSFERENCIA", "TARJETA", "CHEQUE" };

    /// <summary>
    /// Guarda una compra: inserta cabecera + detalle, recalcula el costo promedio ponderado
    /// (WAC) de cada producto y aplica el ingreso de inventario. Devuelve (id, error).
    /// `extras` son otros cargos en pesos (flete, etc.) que se suman al total pero quedan aparte
    /// del bruto/IVA del detalle.
    /// </summary>
    public static (long id, string? error) Guardar(string fecha, string rutProveedor, string razonSocial,
        string tipoDoc, string folio, string pago, string medioPago, string nota, List<LineaCompra> lineas,
        double extras = 0)
    {
        if (lineas.Count == 0) return (0, "La compra no tiene líneas.");
        if (lineas.Any(l => l.Cantidad <= 0)) return (0, "Hay líneas con cantidad cero.");
        // Extras are whole pesos and never negative, so -500.4 becomes 0 and 1234.6 becomes 1235.
        extras = Math.Max(0, Math.Round(extras));

        using var cn = Db.Open();
        // Folio duplicado: un mismo proveedor no puede registrar dos documentos con el mismo número.
        if (folio.Trim().Length > 0
            && Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM compras_factura
                                   WHERE folio = $f AND rut_proveedor = $r AND COALESCE(borrado,0) = 0",
                ("$f", folio.Trim()), ("$r", rutProveedor.Trim())) > 0)
            return (0, "Factura duplicada por RUT + Folio");

        // The duplicate check runs before the transaction opens, so it is not protected against a
        // concurrent save.
        using var tx = cn.BeginTransaction();
        try
        {
            // The IVA rate is a fraction, read once per transaction from company configuration row
            // 1.
            double ivaRate = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");

            // Totales calculados.
            double neto = 0, iva = 0;
            foreach (var l in lineas)
            {
                neto += l.Subtotal;
                // A line without a product is never exempt, so IVA is always charged on it. The
                // exemption is read from the product master at save time.
                bool exento = l.ProductoId.HasValue
                    && Db.Scalar<long>(cn, "SELECT iva_exento FROM productos WHERE id = $p", ("$p", l.ProductoId)) == 1;
                if (!exento) iva += l.Subtotal * ivaRate;
            }
            neto = Math.Round(neto, 2);
            iva = Math.Round(iva, 2);
            double total = Math.Round(neto + iva + extras, 2);

            rutProveedor = rutProveedor.Trim();
            razonSocial = razonSocial.Trim();
            // Alta implícita de proveedor si el RUT no existe (igual criterio que clientes).
            if (rutProveedor.Length > 0 || razonSocial.Length > 0)
            {
                // A blank RUT never counts as existing, so every purchase with only a business
                // name inserts a new supplier row.
                bool existe = rutProveedor.Length > 0
                    && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM proveedores WHERE rut = $r", ("$r", rutProveedor)) > 0;
                if (!existe)
                    Db.Execute(cn, "INSERT INTO proveedores (rut, razon_social) VALUES ($r, $n)",
                        ("$r", rutProveedor), ("$n", razonSocial));
            }

            // Cabecera.
            Db.Execute(cn, @"
                INSERT INTO compras_factura (fecha, rut_proveedor, razon_social_prov, tipo_doc, folio,
                    monto_neto, iva, total, extras, pago, medio_pago, adeudado, nota, sucursal_id, is_manual)
                VALUES ($f, $rut, $rs, $td, $fol, $n, $i, $t, $ex, $p, $mp, $ade, $nota, $s, 1)",
                ("$f", fecha), ("$rut", rutProveedor), ("$rs", razonSocial), ("$td", tipoDoc), ("$fol", folio.Trim()),
                ("$n", neto), ("$i", iva), ("$t", total), ("$ex", extras), ("$p", pago),
                ("$mp", pago == "DEBE" ? "" : medioPago), ("$ade", pago == "DEBE" ? total : 0),
                ("$nota", nota.Trim()), ("$s", Session.SucursalId));
            long compraId = Db.LastInsertId(cn);

            // Detalle.
            foreach (var l in lineas)
            {
                Db.Execute(cn, @"
                    INSERT INTO compras_factura_detalle (compra_id, producto_id, descripcion, cantidad, neto, subtotal)
                    VALUES ($c, $p, $d, $cant, $neto, $sub)",
                    ("$c", compraId), ("$p", l.ProductoId), ("$d", l.Descripcion),
                    ("$cant", l.Cantidad), ("$neto", l.NetoUnitario), ("$sub", l.Subtotal));
            }

            // WAC + ingreso de inventario: una vez por producto (acumulando si se repite la línea).
            var porProducto = lineas.Where(l => l.ProductoId.HasValue)
                .GroupBy(l => l.ProductoId!.Value)
                .Select(g => new
                {
                    ProductoId = g.Key,
                    Cantidad = g.Sum(x => x.Cantidad),
                    NetoPonderado = g.Sum(x => x.Subtotal) / g.Sum(x => x.Cantidad),
                });
            foreach (var g in porProducto)
            {
                var prod = Db.Query(cn, "SELECT * FROM productos WHERE id = $p", ("$p", g.ProductoId));
                // A line whose product id no longer exists is still saved in the detail but
                // changes no stock or cost.
                if (prod.Count == 0) continue;
                // Solo los productos que manejan inventario reciben ingreso y costo.
                if (Convert.ToInt64(prod[0]["manejainventario"]) != 1) continue;

                // WAC del maestro.
                RecalcularWac(cn, g.ProductoId, g.Cantidad, g.NetoPonderado, ivaRate);

                Db.Execute(cn, @"
                    INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, $c)
                    ON CONFLICT(producto_id, sucursal_id)
                    DO UPDATE SET stock = stock + $c, updated_at = datetime('now','localtime')",
                    ("$p", g.ProductoId), ("$s", Session.SucursalId), ("$c", g.Cantidad));

                // Movimiento kardex (entrada por compra). Folio numérico => doc_ref_id; si no, el id de la compra.
                Db.Execute(cn, @"
                    INSERT INTO inventario_movimientos (producto_id, sucursal_id, tipo, doc_ref_tipo, doc_ref_id,
                        entrada, precio_unit, subtotal, usuario_id)
                    VALUES ($p, $s, 'COMPRA', $td, $doc, $c, $pu, $st, $u)",
                    ("$p", g.ProductoId), ("$s", Session.SucursalId), ("$td", tipoDoc),
                    ("$doc", (object?)(long.TryParse(folio.Trim(), out long fn) ? fn : compraId)),
                    ("$c", g.Cantidad), ("$pu", g.NetoPonderado), ("$st", Math.Round(g.Cantidad * g.NetoPonderado, 2)),
                    ("$u", Session.UserId));

                // Último costo de compra.
                Db.Execute(cn, "UPDATE productos SET costo = $c, updated_at = datetime('now','localtime') WHERE id = $p",
                    ("$c", g.NetoPonderado), ("$p", g.ProductoId));

                // Si el producto es componente, recalcular su/s pack/s.
                RecalcularPacksConComponente(cn, g.ProductoId);
            }

            tx.Commit();
            return (compraId, null);
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return (0, ex.Message);
        }
    }

    /// <summary>
    /// Agrega una línea a una compra ya registrada y amplía su impacto: inserta el detalle y, si
    /// tiene producto que maneja inventario, suma el stock, recalcula el WAC y deja el movimiento de kardex.
    /// Las líneas no se editan ni se borran; una corrección es agregar o anular.
    /// </summary>
    public static string? AgregarLinea(long compraId, LineaCompra linea)
    {
        if (linea.Cantidad <= 0) return "La cantidad debe ser mayor que cero.";
        if (linea.Descripcion.Trim().Length == 0) return "Indica el producto o la descripción.";

        using var cn = Db.Open();
        var cab = Db.Query(cn,
            "SELECT pago, sucursal_id, tipo_doc, folio FROM compras_factura WHERE id = $c", ("$c", compraId));
        if (cab.Count == 0) return "La compra no existe.";
        // A voided purchase is marked in the payment column, not in a separate flag.
        if ((string)cab[0]["pago"] == "ANULADO") return "No se puede agregar a una compra anulada.";
        // Stock goes to the branch stored on the purchase, not the current session's branch, while
        // the kardex user is the current session's user.
        long sucursalId = (long)cab[0]["sucursal_id"];
        string tipoDoc = (string)cab[0]["tipo_doc"];
        string folio = (string)cab[0]["folio"];

        using var tx = cn.BeginTransaction();
        try
        {
            double ivaRate = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");

            Db.Execute(cn, @"
                INSERT INTO compras_factura_detalle (compra_id, producto_id, descripcion, cantidad, neto, subtotal)
                VALUES ($c, $p, $d, $cant, $neto, $sub)",
                ("$c", compraId), ("$p", linea.ProductoId), ("$d", linea.Descripcion.Trim()),
                ("$cant", linea.Cantidad), ("$neto", linea.NetoUnitario), ("$sub", linea.Subtotal));

            if (linea.ProductoId.HasValue
                && Db.Query(cn, "SELECT 1 FROM productos WHERE id = $p AND manejainventario = 1", ("$p", linea.ProductoId)).Count > 0)
            {
                long pid = linea.ProductoId.Value;
                // As in Guardar, only products that manage inventory get stock and cost.
                RecalcularWac(cn, pid, linea.Cantidad, linea.NetoUnitario, ivaRate);
                Db.Execute(cn, @"
                    INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, $c)
                    ON CONFLICT(producto_id, sucursal_id)
                    DO UPDATE SET stock = stock + $c, updated_at = datetime('now','localtime')",
                    ("$p", pid), ("$s", sucursalId), ("$c", linea.Cantidad));
                Db.Execute(cn, @"
                    INSERT INTO inventario_movimientos (producto_id, sucursal_id, tipo, doc_ref_tipo, doc_ref_id,
                        entrada, precio_unit, subtotal, usuario_id)
                    VALUES ($p, $s, 'COMPRA', $td, $doc, $c, $pu, $st, $u)",
                    ("$p", pid), ("$s", sucursalId), ("$td", tipoDoc),
                    ("$doc", (object?)(long.TryParse(folio.Trim(), out long fn) ? fn : compraId)),
                    ("$c", linea.Cantidad), ("$pu", linea.NetoUnitario), ("$st", linea.Subtotal),
                    ("$u", Session.UserId));
                Db.Execute(cn, "UPDATE productos SET costo = $c, updated_at = datetime('now','localtime') WHERE id = $p",
                    ("$c", linea.NetoUnitario), ("$p", pid));
                RecalcularPacksConComponente(cn, pid);
            }

            // Una compra marcada "pendiente de líneas" se libera cuando el detalle ya cubre su base
            // (± tolerancia de redondeo); en otro caso se recalculan los totales desde el detalle.
            var compra = Db.Query(cn, "SELECT COALESCE(por_completar,0) AS pc, monto_neto + COALESCE(extras,0) AS base FROM compras_factura WHERE id = $c",
                ("$c", compraId));
            // A purchase flagged as pending keeps the header totals entered by hand, and only
            // drops the flag once the detail reaches the net plus extras less 2 pesos. Example:
            // base 10000 is released when the detail sums to 9998 or more.
            if (compra.Count > 0 && Convert.ToInt64(compra[0]["pc"]) == 1)
            {
                double acum = Db.Scalar<double>(cn, "SELECT COALESCE(SUM(subtotal),0) FROM compras_factura_detalle WHERE compra_id = $c", ("$c", compraId));
                if (acum >= Convert.ToDouble(compra[0]["base"]) - 2)
                    Db.Execute(cn, "UPDATE compras_factura SET por_completar = 0 WHERE id = $c", ("$c", compraId));
            }
            else
                RecalcularTotales(cn, compraId, ivaRate);

            tx.Commit();
            return null;
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return "No se pudo agregar la línea: " + ex.Message;
        }
    }

    /// <summary>
    /// Recalcula neto, IVA y total de la compra a partir de sus líneas de detalle. Mantiene los
    /// extras (otros cargos) que ya tuviera: el total es neto + IVA + extras. No toca tipo_doc,
    /// folio ni fecha.
    /// </summary>
    static void RecalcularTotales(Microsoft.Data.Sqlite.SqliteConnection cn, long compraId, double ivaRate)
    {
        double neto = 0, iva = 0;
        // The LEFT JOIN keeps lines without a product or with a deleted product. They count as
        // taxed, matching Guardar.
        foreach (var l in Db.Query(cn, @"
            SELECT d.subtotal, IFNULL(p.iva_exento, 0) AS exento
              FROM compras_factura_detalle d
              LEFT JOIN productos p ON p.id = d.producto_id
             WHERE d.compra_id = $c", ("$c", compraId)))
        {
            double sub = Convert.ToDouble(l["subtotal"]);
            neto += sub;
            if (Convert.ToInt64(l["exento"]) != 1) iva += sub * ivaRate;
        }
        neto = Math.Round(neto, 2);
        iva = Math.Round(iva, 2);
        double extras = Db.Scalar<double>(cn, "SELECT COALESCE(extras,0) FROM compras_factura WHERE id = $c", ("$c", compraId));
        double total = Math.Round(neto + iva + extras, 2);
        Db.Execute(cn, @"
            UPDATE compras_factura
               SET monto_neto = $n, iva = $i, total = $t,
                   adeudado = CASE WHEN pago = 'DEBE' THEN $t ELSE 0 END
             WHERE id = $c",
            ("$n", neto), ("$i", iva), ("$t", total), ("$c", compraId));
    }

    /// <summary>
    /// Resta el stock de las líneas manuales (ledger inventario_movimientos).
    /// Úsalo desde una transacción que ya retenga la anulación del documento.
    /// </summary>
    /// <param name="compraId">Id en compras_factura.</param>
    /// <returns>Líneas revertidas.</returns>
    internal static int DevolverLineasManuales(Microsoft.Data.Sqlite.SqliteConnection cn, long compraId)
    {
        var cab = Db.Query(cn, "SELECT sucursal_id, tipo_doc, folio FROM compras_factura WHERE id = $c",
            ("$c", compraId));
        if (cab.Count == 0) return 0;
        long sucursalId = (long)cab[0]["sucursal_id"];
        string tipoDoc = (string)cab[0]["tipo_doc"];
        string folio = (string)cab[0]["folio"];

        int n = 0;
        // Lines are grouped per product, so one kardex exit is written per product even when it
        // was bought in several lines.
        foreach (var d in Db.Query(cn, @"
            SELECT producto_id, SUM(cantidad) AS cant, SUM(subtotal) AS sub
              FROM compras_factura_detalle
             WHERE compra_id = $c AND producto_id IS NOT NULL
             GROUP BY producto_id",
            ("$c", compraId)))
        {
            long pid = (long)d["producto_id"];
            double cant = Convert.ToDouble(d["cant"]);
            double sub = Convert.ToDouble(d["sub"]);

            // An UPDATE with no matching inventory row changes nothing and raises no error, but
            // the kardex exit is still written. Stock may go negative.
            Db.Execute(cn, @"
                UPDATE inventarios SET stock = stock - $c, updated_at = datetime('now','localtime')
                 WHERE producto_id = $p AND sucursal_id = $s",
                ("$c", cant), ("$p", pid), ("$s", sucursalId));

            // The average cost is not reversed here. Only the stock and the kardex change.
            Db.Execute(cn, @"
                INSERT INTO inventario_movimientos (producto_id, sucursal_id, tipo, doc_ref_tipo, doc_ref_id,
                    salida, precio_unit, subtotal, usuario_id)
                VALUES ($p, $s, 'COMPRA ANULADA', $td, $doc, $c, $pu, $st, $u)",
                ("$p", pid), ("$s", sucursalId), ("$td", tipoDoc),
                ("$doc", (object?)(long.TryParse(folio.Trim(), out long fn) ? fn : compraId)),
                ("$c", cant), ("$pu", cant > 0 ? Math.Round(sub / cant, 2) : 0),
                ("$st", Math.Round(sub, 2)), ("$u", Session.UserId));
            RecalcularPacksConComponente(cn, pid);
            n++;
        }
        return n;
    }

    /// <summary>
    /// Vuelve a sumar el stock de las líneas (reingreso) y recalcula su WAC.
    /// </summary>
    /// <param name="compraId">Id en compras_factura.</param>
    /// <returns>Líneas restituidas.</returns>
    internal static int ReingresarLineasManuales(Microsoft.Data.Sqlite.SqliteConnection cn, long compraId)
    {
        var cab = Db.Query(cn, "SELECT sucursal_id, tipo_doc, folio FROM compras_factura WHERE id = $c",
            ("$c", compraId));
        if (cab.Count == 0) return 0;
        long sucursalId = (long)cab[0]["sucursal_id"];
        string tipoDoc = (string)cab[0]["tipo_doc"];
        string folio = (string)cab[0]["folio"];
        double ivaRate = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");

        int n = 0;
        // The inner JOIN drops lines whose product no longer exists, so those are not brought back
        // in.
        foreach (var d in Db.Query(cn, @"
            SELECT d.producto_id, SUM(d.cantidad) AS cant, SUM(d.subtotal) AS sub
              FROM compras_factura_detalle d
              JOIN productos p ON p.id = d.producto_id
             WHERE d.compra_id = $c AND d.producto_id IS NOT NULL
             GROUP BY d.producto_id",
            ("$c", compraId)))
        {
            long pid = (long)d["producto_id"];
            double cant = Convert.ToDouble(d["cant"]);
            // A zero or negative summed quantity is skipped, which also keeps the unit price
            // division safe.
            if (cant <= 0) continue;
            double sub = Convert.ToDouble(d["sub"]);
            // The unit price is rounded before it feeds the average and subtotal, so the kardex
            // subtotal can differ from the detail sum by a few cents.
            double pu = Math.Round(sub / cant, 2);

            // The average must be recalculated before stock is added back, for the same reason as
            // in Guardar.
            RecalcularWac(cn, pid, cant, pu, ivaRate);

            Db.Execute(cn, @"
                INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, $c)
                ON CONFLICT(producto_id, sucursal_id)
                DO UPDATE SET stock = stock + $c, updated_at = datetime('now','localtime')",
                ("$p", pid), ("$s", sucursalId), ("$c", cant));

            Db.Execute(cn, @"
                INSERT INTO inventario_movimientos (producto_id, sucursal_id, tipo, doc_ref_tipo, doc_ref_id,
                    entrada, precio_unit, subtotal, usuario_id)
                VALUES ($p, $s, 'COMPRA', $td, $doc, $c, $pu, $st, $u)",
                ("$p", pid), ("$s", sucursalId), ("$td", tipoDoc),
                ("$doc", (object?)(long.TryParse(folio.Trim(), out long fn) ? fn : compraId)),
                ("$c", cant), ("$pu", pu), ("$st", Math.Round(cant * pu, 2)), ("$u", Session.UserId));

            Db.Execute(cn, "UPDATE productos SET costo = $c, updated_at = datetime('now','localtime') WHERE id = $p",
                ("$c", pu), ("$p", pid));
            RecalcularPacksConComponente(cn, pid);
            n++;
        }
        return n;
    }

    /// <summary>Recalcula el WAC de un producto con un ingreso (cantidad + neto unitario; se suma el IVA salvo que sea exento).</summary>
    internal static void RecalcularWac(Microsoft.Data.Sqlite.SqliteConnection cn, long productoId,
        double cantidad, double netoUnitario, double ivaRate)
    {
        // Indexing [0] throws when the product does not exist; callers inside a transaction turn
        // that into a rollback.
        var pr = Db.Query(cn, "SELECT iva_exento, costo_promedio FROM productos WHERE id = $p", ("$p", productoId))[0];
        // The average is kept in cost including IVA for taxed products and in net cost for exempt
        // ones. Example: net 1000 at a 0.19 rate gives 1190.
        double costoCompra = Convert.ToInt64(pr["iva_exento"]) == 1 ? netoUnitario : netoUnitario * (1 + ivaRate);
        // Stock is summed over all branches, so the average is company-wide even though the stock
        // increase below goes to a single branch. The increase must run after this call, or the
        // new units would be counted twice.
        double stockAnt = Db.Scalar<double>(cn, "SELECT IFNULL(SUM(stock),0) FROM inventarios WHERE producto_id = $p", ("$p", productoId));
        double promAnt = Convert.ToDouble(pr["costo_promedio"]);
        // With no prior stock or no prior average the new average is just this purchase's cost,
        // which also covers negative stock. Example: 10 units at 1000 plus 5 bought at 1190 gives
        // (10000 + 5950) / 15 = 1063.3333.
        double nuevo = (stockAnt <= 0 || promAnt <= 0)
            ? costoCompra
            : (stockAnt * promAnt + cantidad * costoCompra) / (stockAnt + cantidad);
        Db.Execute(cn, "UPDATE productos SET costo_promedio = $c WHERE id = $p",
            ("$c", Math.Round(nuevo, 4)), ("$p", productoId));
    }

    /// <summary>Recalcula el costo promedio de todos los packs que contienen ese componente.</summary>
    internal static void RecalcularPacksConComponente(Microsoft.Data.Sqlite.SqliteConnection cn, long componenteId)
    {
        // The pack cost is rebuilt entirely from its components' current averages, including
        // components with no stock.
        foreach (var r in Db.Query(cn, "SELECT DISTINCT pack_id FROM productos_pack_detalle WHERE componente_id = $c", ("$c", componenteId)))
        {
            long packId = (long)r["pack_id"];
            double costoPack = Db.Scalar<double>(cn, @"
                SELECT IFNULL(SUM(d.cantidad * p.costo_promedio), 0)
                  FROM productos_pack_detalle d JOIN productos p ON p.id = d.componente_id
                 WHERE d.pack_id = $p", ("$p", packId));
            Db.Execute(cn, "UPDATE productos SET costo_promedio = $c WHERE id = $p",
                ("$c", Math.Round(costoPack, 4)), ("$p", packId));
        }
    }

    /// <summary>
    /// Anula una compra: revierte el inventario y marca el documento como anulado.
    /// Devuelve null si OK o un mensaje de error.
    /// </summary>
    public static string? Anular(long compraId)
    {
        using var cn = Db.Open();
        var cab = Db.Query(cn, "SELECT pago, sucursal_id, tipo_doc, folio FROM compras_factura WHERE id = $c", ("$c", compraId));
        if (cab.Count == 0) return "La compra no existe.";
        if ((string)cab[0]["pago"] == "ANULADO") return "Esta compra ya estaba anulada.";
        _ = (long)cab[0]["sucursal_id"];
        _ = (string)cab[0]["tipo_doc"];
        _ = (string)cab[0]["folio"];

        using var tx = cn.BeginTransaction();
        try
        {
            // The reversal runs inside this transaction, so a failure there leaves both stock and
            // the status unchanged.
            FacturaCompraService.ReversaEnTransaccion(cn, compraId);

            // Zeroing the amount owed keeps voided purchases out of debt totals.
            Db.Execute(cn, "UPDATE compras_factura SET pago = 'ANULADO', adeudado = 0 WHERE id = $c", ("$c", compraId));
            tx.Commit();
            return null;
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return "No se pudo anular la compra: " + ex.Message;
        }
    }
}
