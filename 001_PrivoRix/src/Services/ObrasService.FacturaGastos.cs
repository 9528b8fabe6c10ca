/*
 * Handles building works (obras): the audit history of a progress payment (estado de pago),
 * invoicing it, and the works' expenses and material. FacturarEstadoPago checks the payment and
 * the client, then takes the text and total from LineaFacturaEp and the product id from
 * ProductoEstadoPago. It passes them to VentaService.Finalizar and writes the resulting sale id
 * back onto the payment row. Material expenses store deliveries as positive quantities and returns
 * as negative ones in obra_gastos. EnObra, QuitarGasto and MaterialesObra all read that signed
 * quantity, and the stock changes share one transaction with the expense insert or delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    /// <summary>
    /// Obras: facturar el estado de pago en un clic, historial de una estimación
    /// (quién hizo qué), gastos y material en la obra.
    ///
    /// El estado de pago como documento: una línea de factura es de un producto, así
    /// que se factura contra el producto sistémico «OBRA-EP» (no controla inventario).
    /// La descripción lleva la obra y el avance. La venta queda al crédito (DEBE)
    /// del cliente de la obra.
    /// </summary>
    public static partial class ObrasService
    {
        /// <summary>
        /// Collects audit events from three sources: events on the payment itself, obra events
        /// whose reference names this payment number, and events on the sale linked to it. The
        /// FacturarEstadoPago audit uses module "obras", entity "venta" and the sale id, which is
        /// the third branch here. Results come newest first by event id.
        /// </summary>
        public static List<EventoEp> HistorialEp(long epId)
        {
            using var cn = Db.Open();
            var c = CabeceraEp(cn, epId);
            // An unknown payment id gives an empty list, not an error.
            if (c == null) return new List<EventoEp>();
            long obra = c.Value.Item1; var num = c.Value.Item3;
            var venta = Db.Scalar<long?>(cn, "SELECT venta_id FROM obra_estados_pago WHERE id = $i", ("$i", epId));
            // The LIKE patterns end in a space after the number, so payment 1 matches "estado de
            // pago N° 1 " but not "N° 12 ". Two patterns cover both capitalisations. When no sale
            // is linked, -1 is bound instead of NULL. An unparsable created_at becomes the current
            // time, and a missing severity becomes "info".
            return Db.Query(cn, @"SELECT created_at, IFNULL(usuario_nombre,'') AS usuario, IFNULL(referencia,'') AS referencia, severidad FROM auditoria_eventos
                               WHERE (entidad = 'estado_pago' AND entidad_id = $e)
                                  OR (modulo = 'obras' AND entidad = 'obra' AND entidad_id = $o AND (referencia LIKE $p1 OR referencia LIKE $p2))
                                  OR (modulo = 'obras' AND entidad = 'venta' AND entidad_id = $v)
                               ORDER BY id DESC",
                ("$e", epId), ("$o", obra), ("$p1", $"%estado de pago N° {num} %"), ("$p2", $"%Estado de pago N° {num} %"), ("$v", venta ?? -1L))
                .Select(r => new EventoEp(DateTime.TryParse(Convert.ToString(r["created_at"]), out var d) ? d : DateTime.Now,
                                          Convert.ToString(r["usuario"]) ?? "", Convert.ToString(r["referencia"]) ?? "", Convert.ToString(r["severidad"]) ?? "info")).ToList();
        }

        // ---------- producto sistémico y línea de factura ----------

        /// <summary>Id del producto «Estado de pago de obra»; lo crea si no está. La
        /// unidad es la de menor id registrada.</summary>
        public static long ProductoEstadoPago(SqliteConnection cn)
        {
            // IFNULL turns "no row" into 0. Products marked deleted are ignored, so a deleted
            // system product leads to a new one being created.
            var id = Db.Scalar<long>(cn, "SELECT IFNULL((SELECT id FROM productos WHERE codigo = $c AND IFNULL(borrado,0) = 0 LIMIT 1), 0)",
                ("$c", CodigoProductoEp));
            if (id > 0) return id;
            // manejainventario = 0 keeps invoicing from touching stock. The unit is the smallest
            // id in unidades, and all prices start at 0 because the real price goes on each sale
            // line.
            Db.Execute(cn, @"INSERT INTO productos (codigo, nombre, unidad_id, costo, costo_promedio, precio_venta, manejainventario, activo)
                         VALUES ($c, 'Estado de pago de obra', (SELECT MIN(id) FROM unidades), 0, 0, 0, 0, 1)", ("$c", CodigoProductoEp));
            return Db.LastInsertId(cn);
        }

        /// <summary>Una línea de factura por el estado de pago: nombre de venta
        /// «Estado de pago N° x», descripción con obra y avance, neto y total con
        /// IVA de la empresa.</summary>
        public static (string nombre, string desc, double neto, double total) LineaFacturaEp(long epId)
        {
            using var cn = Db.Open();
            // Reads the payment and its obra in one join; a missing payment throws instead of
            // returning defaults.
            var e = Db.Query(cn, @"SELECT e.numero, e.fecha, e.monto, e.retencion, e.anticipo_desc, e.neto, o.codigo, o.nombre
                                 FROM obra_estados_pago e JOIN obras o ON o.id = e.obra_id WHERE e.id = $i", ("$i", epId)).FirstOrDefault()
                ?? throw new InvalidOperationException("El estado de pago no existe.");
            // A missing date falls back to today, so the description never lacks the progress
            // date.
            var fecha = LeerFecha(e["fecha"]) ?? DateTime.Today;
            var neto = Convert.ToDouble(e["neto"]);
            // The anticipo part is added only when it is above zero, so a payment with no advance
            // deduction ends after the retention amount.
            var desc = $"Obra {e["codigo"]} {e["nombre"]} · avance al {fecha:dd-MM-yyyy} · monto ${InvComun.N0(Convert.ToDouble(e["monto"]))} - retención ${InvComun.N0(Convert.ToDouble(e["retencion"]))}"
                + (Convert.ToDouble(e["anticipo_desc"]) > 0 ? " - anticipo $" + InvComun.N0(Convert.ToDouble(e["anticipo_desc"])) : "");
            // The total is the net amount times one plus the company VAT, rounded to cents. With
            // neto 1000 and a VAT of 0.19, the total is 1190.
            return ($"Estado de pago N° {e["numero"]}", desc, neto, Math.Round(neto * (1 + Iva(cn)), 2));
        }

        /// <summary>
        /// Emite la factura del estado de pago por la venta común, al crédito del
        /// cliente de la obra. Devuelve (0, mensaje) si falla; el estado de pago
        /// queda enlazado a la venta.
        /// </summary>
        public static (long ventaId, string? error) FacturarEstadoPago(long epId, string folio)
        {
            // A null folio counts as empty, so the user gets the same prompt.
            folio = (folio ?? "").Trim();
            if (folio.Length == 0) return (0, "Escribe el N° (folio) de la factura.");
            try
            {
                using var cn = Db.Open();
                var ep = Db.Query(cn, "SELECT obra_id, numero, estado, neto FROM obra_estados_pago WHERE id = $i", ("$i", epId)).FirstOrDefault();
                if (ep == null) return (0, "El estado de pago no existe.");
                long obra = Convert.ToInt64(ep["obra_id"]);
                if (Convert.ToString(ep["estado"]) == "ANULADO") return (0, "El estado de pago está anulado.");
                // Whether the payment is already invoiced comes from the EstadosPago list for the
                // obra, not from reading venta_id here.
                if (EstadosPago(cn, obra).Any(x => x.Id == epId && x.Facturado)) return (0, "Este estado de pago ya está facturado.");
                var o = ObraPorId(cn, obra);
                // The pattern match both rejects an obra with no client and unwraps the id for the
                // later queries.
                if (o.ClienteId is not long clienteId) return (0, "La obra no tiene cliente: elígelo en «Datos» para poder facturarle.");
                var cli = Db.Query(cn, "SELECT razon_social, rut FROM clientes WHERE id = $c", ("$c", clienteId)).FirstOrDefault();
                if (cli == null) return (0, "El cliente de la obra no existe.");
                if (Convert.ToDouble(ep["neto"]) <= 0) return (0, "El estado de pago no tiene monto a facturar.");
                // A folio is taken only by a non-deleted document whose type starts with FACTURA
                // and whose state, trimmed and upper-cased, is not ANULADO. An annulled invoice
                // therefore frees its number.
                if (Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM ventas WHERE doc_numero = $n AND IFNULL(borrado,0) = 0
                                        AND tipo_documento LIKE 'FACTURA%' AND UPPER(TRIM(estado_documento)) <> 'ANULADO'", ("$n", folio)) > 0)
                    return (0, $"Ya existe una factura N° {folio}: revisa el número.");

                // LineaFacturaEp opens its own connection and rereads the payment. Only the name,
                // description and total with VAT are used here.
                var (nombre, desc, _, total) = LineaFacturaEp(epId);
                var productoId = ProductoEstadoPago(cn);
                // Línea única por el estado de pago: la descripción va en la línea
                // (LineaVenta.Descripcion).
                var lineas = new List<LineaVenta> { new() { ProductoId = productoId, Codigo = CodigoProductoEp, Nombre = nombre,
                    Cantidad = 1, PrecioUnitario = total, Descripcion = desc } };
                // The sale is issued as a FACTURA with the folio, on credit ("DEBE") to the obra's
                // client, with the client's name and RUT.
                var r = VentaService.Finalizar(lineas, "FACTURA", folio, null,
                    "DEBE", clienteId, Convert.ToString(cli["razon_social"]) ?? "", Convert.ToString(cli["rut"]) ?? "",
                    "", "", "",
                    $"Obra {o.Codigo}: estado de pago N° {ep["numero"]}", null, true, null,
                    null, 0L, 0L, true);
                // If the sale fails, its error is returned and the payment row stays without
                // venta_id or factura.
                if (r.Error != null) return (0, r.Error);
                // The link is written only after the sale succeeds; this venta_id is what
                // HistorialEp later uses to find the sale's events.
                Db.Execute(cn, "UPDATE obra_estados_pago SET venta_id = $v, factura = $f, updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$v", r.VentaId), ("$f", folio), ("$i", epId));
                ConsultaVentaService.Auditar("obras", "facturar_estado_pago", "venta", r.VentaId,
                    $"FACTURA N° {folio}: obra {o.Codigo}, estado de pago N° {ep["numero"]}", "info", new { o.Codigo, numero = ep["numero"], folio });
                return (r.VentaId, null);
            }
            catch (Exception e) { return (0, e.Message); }
        }

        // ---------- gastos (mo / subcontrato / material / varios) ----------

        public static List<Gasto> Gastos(long obraId)
        {
            // Each expense joins its non-annulled pickup (retiro) and the worker. The guide number
            // comes from the retiro's own guide if that guide is not annulled. Otherwise it is the
            // newest non-annulled, non-deleted guide with the same obra, the same day (first 10
            // characters of the retiro date) and a transporter equal to the worker's name. An
            // expense with several retiros yields several rows, and the grouping by id keeps the
            // first. An expense without a date throws InvalidDataException.
            using var cn = Db.Open();
            return Db.Query(cn, @"SELECT g.*, IFNULL(p.item || ' ' || p.descripcion, '') AS partida,
                                     r.id AS retiro_id, IFNULL(t.nombre, '') AS retiro_quien,
                                     COALESCE((SELECT gu.numero FROM terr_guias gu WHERE gu.id = r.guia_id AND gu.estado <> 'ANULADA'),
                                              (SELECT g2.numero FROM terr_guias g2 WHERE r.id IS NOT NULL AND g2.obra_id = r.obra_id AND g2.fecha = substr(r.fecha,1,10)
                                                  AND g2.transportista = t.nombre AND g2.estado <> 'ANULADA' AND IFNULL(g2.borrado,0) = 0 ORDER BY g2.id DESC LIMIT 1)) AS guia_numero
                                FROM obra_gastos g LEFT JOIN obra_partidas p ON p.id = g.partida_id
                                LEFT JOIN terr_retiros r ON r.gasto_id = g.id AND r.anulado = 0
                                LEFT JOIN terr_trabajadores t ON t.id = r.trabajador_id
                               WHERE g.obra_id = $o ORDER BY g.fecha DESC, g.id DESC", ("$o", obraId))
                .Select(r => new Gasto(Convert.ToInt64(r["id"]), Id(r["partida_id"]),
                    PartidaTxt(Convert.ToString(r["partida"])),
                    LeerFecha(r["fecha"]) ?? throw new InvalidDataException("El gasto no tiene fecha."),
                    Convert.ToString(r["tipo"])!, Convert.ToString(r["descripcion"])!, Convert.ToString(r["proveedor"])!, Convert.ToString(r["documento"])!,
                    Convert.ToDouble(r["monto"]), Id(r["producto_id"]), r["cantidad"] == null ? null : Convert.ToDouble(r["cantidad"]))
                    { RetiroId = Id(r["retiro_id"]), Retiro = Convert.ToString(r["retiro_quien"])!, GuiaNumero = Id(r["guia_numero"]) })
                .GroupBy(g => g.Id).Select(g => g.First()).ToList();
        }

        /// <summary>Un id que puede venir NULL de la base.</summary>
        private static long? Id(object? v) => v is null or DBNull ? null : Convert.ToInt64(v, Inv);

        /// <summary>El texto «ítem descripción» de la partida; vacío si el gasto no tiene partida.</summary>
        private static string PartidaTxt(string? s) => (s ?? "").Trim();

        /// <summary>
        /// Validates the form input (a known type, a description of two or more characters, a
        /// positive amount) before any connection is opened.
        /// </summary>
        public static string? AgregarGasto(long obraId, long? partidaId, DateTime fecha, string tipo, string descripcion,
            string proveedor, string documento, double monto)
        {
            if (Tipos.All(t => t.Item1 != tipo)) return "Elige el tipo de gasto.";
            if ((descripcion ?? "").Trim().Length < 2) return "Escribe qué es el gasto.";
            if (monto <= 0) return "Indica el monto (neto, mayor que 0).";
            return AgregarGastoInterno(obraId, partidaId, fecha, tipo, descripcion, proveedor, documento, monto);
        }

        /// <summary>
        /// Rejects missing or annulled obras. A partida id of zero or less is stored as NULL, the
        /// amount is rounded to cents, and empty supplier or document text becomes an empty string.
        /// </summary>
        private static string? AgregarGastoInterno(long obraId, long? partidaId, DateTime fecha, string tipo,
            string descripcion, string proveedor, string documento, double monto)
        {
            using var cn = Db.Open();
            var o = ObraPorId(cn, obraId);
            if (o == null || o.Anulada) return "La obra no existe o está anulada.";
            Db.Execute(cn, @"INSERT INTO obra_gastos (obra_id, partida_id, fecha, tipo, descripcion, proveedor, documento, monto, usuario_id)
                         VALUES ($o, $p, $f, $t, $d, $pr, $do, $m, $u)",
                ("$o", obraId), ("$p", partidaId is > 0 ? partidaId : null), ("$f", F(fecha)), ("$t", tipo),
                ("$d", descripcion.Trim()), ("$pr", (proveedor ?? "").Trim()), ("$do", (documento ?? "").Trim()),
                ("$m", Math.Round(monto, 2)), ("$u", Usuario));
            return null;
        }

        /// <summary>
        /// Envía material (bodega -> obra): descuenta stock (con kardex) y anota el
        /// costo en obra al costo vigente; es un gasto Material. Sin sucursal
        /// indicada, usa la de la sesión.
        /// </summary>
        public static string? EnviarMaterial(long obraId, long? partidaId, long productoId, double cantidad, DateTime fecha,
            long? sucursalId = null)
        {
            // Both checks run before opening the database. The quantity must be positive because
            // negative quantities in obra_gastos mean returns.
            if (productoId <= 0) return "Elige el material.";
            if (cantidad <= 0) return "Indica la cantidad (mayor que 0).";
            long suc = sucursalId ?? Session.SucursalId;
            using var cn = Db.Open();
            var o = ObraPorId(cn, obraId);
            if (o == null || o.Anulada) return "La obra no existe o está anulada.";
            var p = Db.Query(cn, "SELECT nombre, manejainventario FROM productos WHERE id = $p", ("$p", productoId)).FirstOrDefault();
            if (p == null) return "El material no existe.";
            // The current cost is read before the transaction. The stored amount is quantity times
            // that cost, for example 2.5 × 1200 = 3000.
            var pu = ProduccionService.CostoNeto(cn, productoId); // costo vigente
            using var t = cn.BeginTransaction();
            // Only products that track inventory move stock and write a kardex entry. Others are
            // still recorded as a MATERIAL expense at cost.
            if (Convert.ToInt64(p["manejainventario"]) == 1)
            {
                InvComun.SumarStock(cn, productoId, suc, -cantidad);
                // The kardex entry records cantidad as going out at the current cost. QuitarGasto
                // writes the mirror entry with the quantity in the other slot.
                InvComun.Kardex(cn, productoId, suc, $"OBRA {o.Codigo}", "OBRA", obraId, 0, cantidad, pu);
            }
            // The branch is stored with the expense so that QuitarGasto can put stock back into
            // the same branch. The quantity keeps four decimals.
            Db.Execute(cn, @"INSERT INTO obra_gastos (obra_id, partida_id, fecha, tipo, descripcion, proveedor, documento, monto, producto_id, cantidad, sucursal_id, usuario_id)
                         VALUES ($o, $pa, $f, 'MATERIAL', $d, 'Bodega', '', $m, $pr, $c, $s, $u)",
                ("$o", obraId), ("$pa", partidaId is > 0 ? partidaId : null), ("$f", F(fecha)), ("$d", Convert.ToString(p["nombre"])),
                ("$m", Math.Round(cantidad * pu, 2)), ("$pr", productoId), ("$c", Math.Round(cantidad, 4)), ("$s", suc), ("$u", Usuario));
            // If anything throws before this line, the transaction is disposed uncommitted and
            // rolled back, so stock and expense never diverge.
            t.Commit();
            return null;
        }

        /// <summary>Edita un gasto: para los de material solo partida, fecha y
        /// descripción; para los sueltos, todos los campos.</summary>
        public static string? EditarGasto(long gastoId, long? partidaId, DateTime fecha, string tipo, string descripcion,
            string proveedor, string documento, double monto)
        {
            // The description rule applies to every expense. The type and amount rules apply only
            // to expenses without a product.
            if ((descripcion ?? "").Trim().Length < 2) return "Escribe qué es el gasto.";
            using var cn = Db.Open();
            var g = Db.Query(cn, "SELECT producto_id FROM obra_gastos WHERE id = $i", ("$i", gastoId)).FirstOrDefault();
            if (g == null) return "El gasto no existe.";
            long? pid = partidaId is > 0 ? partidaId : null;
            // Material rows (with producto_id) keep their type, amount, quantity and supplier,
            // since those are tied to stock and kardex. The tipo, proveedor, documento and monto
            // arguments are ignored for them.
            if (g["producto_id"] != null)
                Db.Execute(cn, "UPDATE obra_gastos SET partida_id = $p, fecha = $f, descripcion = $d, updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$p", pid), ("$f", F(fecha)), ("$d", descripcion.Trim()), ("$i", gastoId));
            else
            {
                if (Tipos.All(t => t.Item1 != tipo)) return "Elige el tipo de gasto.";
                if (monto <= 0) return "Indica el monto (neto, mayor que 0).";
                Db.Execute(cn, @"UPDATE obra_gastos SET partida_id = $p, fecha = $f, tipo = $t, descripcion = $d, proveedor = $pr, documento = $do, monto = $m,
                         updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$p", pid), ("$f", F(fecha)), ("$t", tipo), ("$d", descripcion.Trim()), ("$pr", (proveedor ?? "").Trim()),
                    ("$do", (documento ?? "").Trim()), ("$m", Math.Round(monto, 2)), ("$i", gastoId));
            }
            return null;
        }

        /// <summary>Borra un gasto, deshaciendo la salida de bodega si era de material.
        /// Bloquea si esa cantidad ya se devolvió (saca antes la devolución).</summary>
        public static string? QuitarGasto(long gastoId)
        {
            using var cn = Db.Open();
            var g = Db.Query(cn, "SELECT g.*, o.codigo FROM obra_gastos g JOIN obras o ON o.id = g.obra_id WHERE g.id = $i", ("$i", gastoId)).FirstOrDefault();
            // A missing expense returns null, the same result as a successful delete.
            if (g == null) return null;
            // This blocks removing a delivery when the obra's net quantity for that product would
            // go below zero. With deliveries of 10 and 4 and a return of -6, the net is 8.
            // Removing the 10 leaves -2 and is blocked; removing the 4 leaves 4 and is allowed.
            // The 1e-9 absorbs floating-point noise.
            if (g["producto_id"] != null && g["cantidad"] != null && Convert.ToDouble(g["cantidad"]) > 0
                && EnObra(cn, Convert.ToInt64(g["obra_id"]), Convert.ToInt64(g["producto_id"])) - Convert.ToDouble(g["cantidad"]) < -1e-9)
                return "Parte de ese material ya se devolvió: quita primero la devolución.";
            using var t = cn.BeginTransaction();
            // Without a branch, or without a product and quantity, only the expense row is deleted
            // and stock is left alone.
            if (g["producto_id"] != null && g["cantidad"] != null && g["sucursal_id"] != null)
            {
                var prod = Convert.ToInt64(g["producto_id"]); var c = Convert.ToDouble(g["cantidad"]);
                if (Db.Scalar<long>(cn, "SELECT manejainventario FROM productos WHERE id = $p", ("$p", prod)) == 1)
                {
                    var suc = Convert.ToInt64(g["sucursal_id"]);
                    // Adding c undoes the original movement. A delivery (c > 0) returns stock to
                    // the branch, and a return row (c < 0) takes it back out. The kardex price is
                    // the stored amount divided by c.
                    InvComun.SumarStock(cn, prod, suc, c);
                    if (c > 0) InvComun.Kardex(cn, prod, suc, $"DEVOLUCIÓN OBRA {g["codigo"]}", "OBRA", Convert.ToInt64(g["obra_id"]), c, 0, Convert.ToDouble(g["monto"]) / c);
                    else InvComun.Kardex(cn, prod, suc, $"OBRA {g["codigo"]} (se deshace devolución)", "OBRA", Convert.ToInt64(g["obra_id"]), 0, -c, Convert.ToDouble(g["monto"]) / c);
                }
                // For return rows, the linked obra_devoluciones entries are deleted whether or not
                // the product tracks inventory.
                if (c < 0) Db.Execute(cn, "DELETE FROM obra_devoluciones WHERE gasto_id = $i", ("$i", gastoId));
            }
            Db.Execute(cn, "DELETE FROM obra_gastos WHERE id = $i", ("$i", gastoId));
            // The stock restore, the devolution cleanup and the expense delete commit together.
            t.Commit();
            return null;
        }

        /// <summary>
        /// Net quantity of a product at an obra: deliveries count as positive and returns as
        /// negative. It is 0 when there are no rows.
        /// </summary>
        private static double EnObra(SqliteConnection cn, long obraId, long productoId)
            => Db.Scalar<double>(cn, "SELECT IFNULL(SUM(cantidad),0) FROM obra_gastos WHERE obra_id = $o AND producto_id = $p",
                ("$o", obraId), ("$p", productoId));

        // ---------- material en la obra ----------

        /// <summary>Materiales de obra_gastos agrupados por producto, con lo
        /// entregado, lo devuelto, el costo y la última fecha.</summary>
        public static List<MaterialObra> MaterialesObra(long obraId)
        {
            // Only rows with both a product and a quantity count. Delivered sums the positive
            // quantities, returned sums the negative ones as positive numbers, and cost is the net
            // sum of amounts. The name falls back to the latest description text if the product
            // row is gone. The unit falls back from abbreviation to name to empty. A missing last
            // date shows as today.
            using var cn = Db.Open();
            return Db.Query(cn, @"SELECT g.producto_id, IFNULL(p.codigo,'') AS codigo, IFNULL(p.nombre, MAX(g.descripcion)) AS nombre, IFNULL(NULLIF(u.abreviatura,''), IFNULL(u.nombre,'')) AS unidad,
                                     SUM(CASE WHEN g.cantidad > 0 THEN g.cantidad ELSE 0 END) AS entregado,
                                     SUM(CASE WHEN g.cantidad < 0 THEN -g.cantidad ELSE 0 END) AS devuelto,
                                     SUM(g.monto) AS costo, MAX(g.fecha) AS ultimo
                                FROM obra_gastos g LEFT JOIN productos p ON p.id = g.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                               WHERE g.obra_id = $o AND g.producto_id IS NOT NULL AND g.cantidad IS NOT NULL
                               GROUP BY g.producto_id ORDER BY nombre COLLATE NOCASE", ("$o", obraId))
                .Select(r => new MaterialObra(Convert.ToInt64(r["producto_id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["unidad"]) ?? "",
                    Convert.ToDouble(r["entregado"]), Convert.ToDouble(r["devuelto"]), Convert.ToDouble(r["costo"]), LeerFecha(r["ultimo"]) ?? DateTime.Today)).ToList();
        }
    }
}
