/*
 * Builds monthly pre-invoices per client from unpaid, non-cancelled sales dated in a 'YYYY-MM'
 * period. Candidatos groups those sales per client and flags clients that already have a
 * non-cancelled pre-invoice for the period. GenerarPeriodo walks the candidates and calls Generar
 * for each. Generar re-reads the sales inside a transaction, splits the gross sum with Desglose at
 * the rate from Tasa, and writes a header row plus one detail row per sale. The detail rows are
 * what keep a sale from being picked up again. Abonar records payments against a header, and
 * Facturar attaches a unique folio.
 */
using System;
using System.Collections.Generic;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    /// <summary>Prefacturación mensual por cliente.</summary>
    public static class Prefacturacion
    {
        // Los montos de este sistema son BRUTOS (incluyen impuestos): el total
        // es lo que el cliente paga. Por eso la prefactura separa NETO e IVA
        // solo como DESGLOSE del bruto, sin tocar el total — no se cobra IVA
        // encima.

        private const string PedidosPendientes = @"
        SELECT v.id, v.total
          FROM ventas v
         WHERE v.id_cliente = $cli
           AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
           AND UPPER(TRIM(v.estado_pago)) = 'DEBE' AND v.adeudado > 0
           AND strftime('%Y-%m', v.fecha) = $per
           AND v.id NOT IN (SELECT venta_id FROM ventas_prefactura_detalle)
         ORDER BY v.fecha, v.id";

        /// <summary>Desglosa un TOTAL BRUTO (lo que el cliente paga) en
        /// neto + IVA. No altera el total: el precio del sistema ya incluye
        /// impuestos, así que neto + iva = total.</summary>
        public static (double neto, double iva) Desglose(double total, double tasa)
        {
            // A zero or negative rate returns the whole total as net with zero VAT.
            if (tasa <= 0) return (total, 0);
            // Net is rounded to whole units and VAT takes the remainder, so neto + iva always
            // equals the total: 11900 at 0.19 gives 10000 + 1900, and 100 at 0.19 gives 84.03,
            // rounded to 84, plus 16.
            double neto = Math.Round(total / (1 + tasa), MidpointRounding.AwayFromZero);
            return (neto, total - neto);
        }

        /// <summary>
        /// Desglose divides by 1 + this value, so it is used as a fraction, for example 0.19 for
        /// 19%.
        /// </summary>
        public static double Tasa(SqliteConnection cn)
        {
            // Sin fallback: la alícuota se lee siempre de config_empresa.
            return Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
        }

        /// <summary>Periodo = 'YYYY-MM' de una fecha.</summary>
        public static string Periodo(DateTime f)
            => f.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Clientes con pedidos pendientes en el periodo.</summary>
        public static List<CandidatoPrefactura> Candidatos(string periodo)
        {
            using var cn = Db.Open();
            // Uses the same sale filters as PedidosPendientes, so the counts and totals match what
            // Generar would take at this moment. The inner join leaves out clients with no pending
            // sales. "ya" counts the client's pre-invoices for the period whose state is not
            // 'anulado'.
            var rows = Db.Query(cn, @"
            SELECT c.id, c.rut, c.razon_social, c.dias_plazo,
                   COUNT(v.id)                AS docs,
                   IFNULL(SUM(v.total), 0)    AS total,
                   (SELECT COUNT(*) FROM ventas_prefactura p
                     WHERE p.id_cliente = c.id AND p.periodo = $per
                       AND p.estado <> 'anulado') AS ya
              FROM clientes c
              JOIN ventas  v ON v.id_cliente = c.id
             WHERE UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND UPPER(TRIM(v.estado_pago)) = 'DEBE' AND v.adeudado > 0
               AND strftime('%Y-%m', v.fecha) = $per
               AND v.id NOT IN (SELECT venta_id FROM ventas_prefactura_detalle)
             GROUP BY c.id, c.rut, c.razon_social, c.dias_plazo
             ORDER BY total DESC",
                ("$per", periodo));

            var list = new List<CandidatoPrefactura>();
            foreach (var r in rows)
            {
                // Null columns become empty strings or zero, so callers never see nulls.
                list.Add(new CandidatoPrefactura
                {
                    ClienteId      = Convert.ToInt64(r["id"]),
                    Rut            = r["rut"] as string ?? "",
                    RazonSocial    = r["razon_social"] as string ?? "",
                    DiasPlazo      = Convert.ToInt32(r["dias_plazo"] ?? 0),
                    Documentos     = Convert.ToInt32(r["docs"] ?? 0),
                    Total          = Convert.ToDouble(r["total"] ?? 0),
                    YaPrefacturado = Convert.ToInt32(r["ya"] ?? 0) > 0,
                });
            }
            return list;
        }

        /// <summary>Genera UNA prefactura para un cliente. Null si no había
        /// pedidos pendientes (carrera contra una generación en paralelo).</summary>
        public static long? Generar(long clienteId, string periodo, DateTime? emision = null)
        {
            using var cn = Db.Open();
            // The transaction covers the read of pending sales and all inserts, so the header and
            // its detail rows are written together or not at all.
            using var tx = cn.BeginTransaction();

            var pendientes = Db.Query(cn, PedidosPendientes,
                ("$cli", clienteId), ("$per", periodo));
            // The result can be empty even for a listed candidate when another run has already
            // claimed the sales, and then nothing is written.
            if (pendientes.Count == 0)
            {
                tx.Rollback();
                return null;
            }

            // The gross amount comes from the rows re-read here, not from the candidate's earlier
            // total.
            double bruto = 0;
            foreach (var p in pendientes)
                bruto += Convert.ToDouble(p["total"] ?? 0);

            var (neto, iva) = Desglose(bruto, Tasa(cn));

            var cli = Db.Query(cn,
                "SELECT rut, razon_social, dias_plazo FROM clientes WHERE id = $id",
                ("$id", clienteId));
            // If the client row is missing, rut and name stay empty and the term is zero, so the
            // due date equals the issue date.
            string rut    = cli.Count > 0 ? cli[0]["rut"] as string ?? "" : "";
            string razon  = cli.Count > 0 ? cli[0]["razon_social"] as string ?? "" : "";
            int    dias   = cli.Count > 0 ? Convert.ToInt32(cli[0]["dias_plazo"] ?? 0) : 0;

            var emi = emision ?? DateTime.Today;
            // The due date is the issue date plus the client's term, for example a 30-day term
            // puts it 30 days after issue.
            var ven = emi.AddDays(dias);

            // A new header starts with zero payments, the full gross amount owed, and state
            // 'pendiente'.
            Db.Execute(cn, @"
            INSERT INTO ventas_prefactura
                (id_cliente, rut, razon_social, periodo, fecha_emision, fecha_vencimiento,
                 neto, iva, total, abonos, adeudado, estado)
            VALUES ($cli, $rut, $rzn, $per, $emi, $ven, $net, $iva, $tot, 0, $tot, 'pendiente')",
                ("$cli", clienteId), ("$rut", rut), ("$rzn", razon), ("$per", periodo),
                ("$emi", emi.ToString("yyyy-MM-dd")), ("$ven", ven.ToString("yyyy-MM-dd")),
                ("$net", neto), ("$iva", iva), ("$tot", bruto));
            // The id is read on the same connection right after the insert, so it is the header
            // just written.
            long pfId = Db.LastInsertId(cn);

            // Each detail row links one sale to this header, which excludes that sale from later
            // PedidosPendientes and Candidatos queries.
            foreach (var p in pendientes)
                Db.Execute(cn, @"INSERT INTO ventas_prefactura_detalle (prefactura_id, venta_id, total)
                             VALUES ($pf, $vid, $tot)",
                    ("$pf", pfId), ("$vid", Convert.ToInt64(p["id"])),
                    ("$tot", Convert.ToDouble(p["total"] ?? 0)));

            tx.Commit();
            return pfId;
        }

        /// <summary>Genera las prefacturas de TODOS los clientes con pedidos
        /// pendientes. Se salta los que ya tienen prefactura del periodo.</summary>
        public static ResultadoPrefactura GenerarPeriodo(string periodo, DateTime? emision = null)
        {
            var res = new ResultadoPrefactura();
            foreach (var c in Candidatos(periodo))
            {
                // Clients already pre-invoiced are counted and skipped without opening a
                // transaction.
                if (c.YaPrefacturado) { res.YaExistian++; continue; }
                var id = Generar(c.ClienteId, periodo, emision);
                // A null result means another run took the sales between listing and generating.
                if (id == null) { res.SinPedidos++; continue; }
                res.Generadas++;
                // The summary adds the total seen by Candidatos, which Generar may have recomputed
                // from newer rows.
                res.Total += c.Total;
            }
            return res;
        }

        /// <summary>Registra un abono. Devuelve null si quedó bien, o el motivo.
        /// No permite pagar más de lo adeudado (error típico de tipear).</summary>
        public static string? Abonar(long prefacturaId, double monto,
                                     long? medioPagoId = null, string nota = "")
        {
            // All checks run before the transaction opens, and each failure returns a message
            // instead of throwing.
            if (monto <= 0) return "El monto del pago debe ser mayor que cero.";
            using var cn = Db.Open();
            var pref = Db.Query(cn,
                "SELECT total, adeudado, estado FROM ventas_prefactura WHERE id = $id",
                ("$id", prefacturaId));
            if (pref.Count == 0) return "La prefactura no existe.";
            if (pref[0]["estado"] as string == "anulado") return "La prefactura está anulada.";
            double adeudado = Convert.ToDouble(pref[0]["adeudado"] ?? 0);
            // A zero or negative balance means the pre-invoice is already fully paid.
            if (adeudado <= 0) return "Esta prefactura ya está pagada.";
            // A tolerance of 0.5 allows rounding overshoot: with 1000 owed, a payment of 1000.4 is
            // accepted and 1000.6 is rejected.
            if (monto > adeudado + 0.5)
                return $"El pago supera lo adeudado (quedan {Math.Round(adeudado)}).";

            using var tx = cn.BeginTransaction();
            // The user id is stored only when the session holds a positive id, otherwise it is
            // null.
            Db.Execute(cn, @"INSERT INTO ventas_prefactura_abonos
                            (prefactura_id, monto, medio_pago_id, usuario_id, nota)
                         VALUES ($p, $m, $mp, $u, $n)",
                ("$p", prefacturaId), ("$m", monto), ("$mp", medioPagoId),
                ("$u", Session.UserId > 0 ? Session.UserId : null),
                ("$n", nota));
            // Recalcular desde los abonos: fuente única de verdad.
            Db.Execute(cn, @"
            UPDATE ventas_prefactura
               SET abonos = (SELECT IFNULL(SUM(monto),0) FROM ventas_prefactura_abonos
                              WHERE prefactura_id = $id),
                   adeudado = total - (SELECT IFNULL(SUM(monto),0) FROM ventas_prefactura_abonos
                                        WHERE prefactura_id = $id),
                   updated_at = datetime('now','localtime')
             WHERE id = $id",
                ("$id", prefacturaId));
            // Committing here makes the payment insert and the recomputed paid and owed totals
            // land together.
            tx.Commit();
            return null;
        }

        /// <summary>Marca como facturada una prefactura con su folio.</summary>
        public static string? Facturar(long prefacturaId, string folio)
        {
            // The folio is trimmed before both the empty check and the duplicate check, so padded
            // input matches stored folios.
            folio = folio.Trim();
            if (folio.Length == 0) return "Escribe el folio de la factura.";
            using var cn = Db.Open();
            // The current pre-invoice is excluded, so saving the same folio on it again is
            // allowed.
            var dup = Db.Scalar<long>(cn,
                "SELECT COUNT(*) FROM ventas_prefactura WHERE folio = $f AND id <> $id",
                ("$f", folio), ("$id", prefacturaId));
            if (dup > 0) return $"El folio {folio} ya está usado en otra prefactura.";
            Db.Execute(cn, @"UPDATE ventas_prefactura
                            SET folio = $f, estado = 'facturado',
                                updated_at = datetime('now','localtime')
                          WHERE id = $id", ("$f", folio), ("$id", prefacturaId));
            // Null means success, the same convention Abonar uses.
            return null;
        }
    }
}
