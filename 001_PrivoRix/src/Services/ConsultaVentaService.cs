/*
 * Handles sales that have already been issued: it writes audit events, counts today's voids by the
 * session user, edits a sale's free fields and replaces a BOLETA with a new FACTURA. Auditar and
 * AuditarComo each open their own connection and catch every exception, so a failed log never
 * interrupts the caller. ConvertirAFactura runs its checks outside a transaction. Inside one
 * transaction it inserts the new sale, copies the detail lines with reversing and fresh inventory
 * movements, moves payments and cash-close entries, and voids the original. Points and the audit
 * entry run only after the commit. Session supplies the user, the branch and the permissions
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services
{
    /// <summary>
    /// Operaciones de la Consulta de Ventas sobre una venta ya emitida.
    /// </summary>
    public static class ConsultaVentaService
    {
        /// <summary>
        /// Registra un evento en la bitácora operativa (auditoria_eventos).
        /// No impide la operación auditada: nunca lanza.
        /// </summary>
        public static void Auditar(string modulo, string accion, string entidad,
            long? entidadId, string? referencia, string severidad, object? datos = null)
        {
            // The whole body is guarded, including opening the database, so any failure is written
            // to Bitacora and the method still returns normally.
            try
            {
                using var cn = Db.Open();
                string sucursal = Session.SucursalNombre;
                // When the session has a branch id but no name, the name is read from sucursales;
                // a missing row leaves an empty string.
                if (string.IsNullOrWhiteSpace(sucursal) && Session.SucursalId > 0)
                    sucursal = Db.Scalar<string>(cn, "SELECT nombre FROM sucursales WHERE id = $s",
                        ("$s", Session.SucursalId)) ?? "";

                // User and branch ids of 0 or less are stored as NULL, and datos is stored as
                // JSON. A severity outside info, warning or danger is stored as info, so "error"
                // becomes "info".
                Db.Execute(cn, @"
                INSERT INTO auditoria_eventos (usuario_id, usuario_nombre, sucursal_id, sucursal_nombre,
                    modulo, accion, entidad, entidad_id, referencia, datos_json, severidad)
                VALUES ($u, $un, $s, $sn, $m, $a, $e, $eid, $r, $d, $sev)",
                    ("$u", Session.UserId > 0 ? Session.UserId : null),
                    ("$un", Session.Usuario), ("$s", Session.SucursalId > 0 ? Session.SucursalId : null),
                    ("$sn", sucursal),
                    ("$m", modulo), ("$a", accion), ("$e", entidad),
                    ("$eid", entidadId), ("$r", referencia),
                    ("$d", datos is null ? null : JsonSerializer.Serialize(datos)),
                    ("$sev", severidad is "info" or "warning" or "danger" ? severidad : "info"));
                // The alert receives the severidad exactly as passed, not the normalized value
                // written to the table.
                AuditoriaService.AlertarEvento(modulo, accion, severidad, Session.Usuario,
                    sucursal ?? "", referencia ?? "");
            }
            catch (Exception ex) { Bitacora.Escribir("AUDITORÍA", ex); }
        }

        /// <summary>
        /// Como Auditar, pero el usuario que ejecuta la acción lo indica el llamador,
        /// no la sesión global; el evento queda sin sucursal.
        /// </summary>
        public static void AuditarComo(long? usuarioId, string usuarioNombre,
            string modulo, string accion, string entidad,
            long? entidadId, string? referencia, string severidad, object? datos = null)
        {
            // Uses the same swallow-and-log handling as Auditar.
            try
            {
                using var cn = Db.Open();
                // The branch is always stored as NULL with an empty name, and a null or
                // non-positive usuarioId is stored as NULL.
                Db.Execute(cn, @"
                INSERT INTO auditoria_eventos (usuario_id, usuario_nombre, sucursal_id, sucursal_nombre,
                    modulo, accion, entidad, entidad_id, referencia, datos_json, severidad)
                VALUES ($u, $un, NULL, '', $m, $a, $e, $eid, $r, $d, $sev)",
                    ("$u", usuarioId is > 0 ? usuarioId : (object?)null),
                    ("$un", usuarioNombre),
                    ("$m", modulo), ("$a", accion), ("$e", entidad),
                    ("$eid", entidadId), ("$r", referencia),
                    ("$d", datos is null ? null : JsonSerializer.Serialize(datos)),
                    ("$sev", severidad is "info" or "warning" or "danger" ? severidad : "info"));
                AuditoriaService.AlertarEvento(modulo, accion, severidad, usuarioNombre, "", referencia ?? "");
            }
            catch (Exception ex) { Bitacora.Escribir("AUDITORÍA", ex); }
        }

        /// <summary>Anulaciones y eliminaciones de ventas registradas hoy en la bitácora
        /// por el usuario en sesión. Ante cualquier error devuelve 0.</summary>
        public static long ConteoAnulacionesHoy()
        {
            // Any exception yields 0, which looks the same to the caller as a real count of zero.
            try
            {
                using var cn = Db.Open();
                // Counts only rows for the session user with module ventas and action anular or
                // eliminar, created on today's local date. ConvertirAFactura logs its conversions
                // as anular, so each conversion is counted here.
                return Db.Scalar<long>(cn, @"
                SELECT COUNT(*) FROM auditoria_eventos
                 WHERE usuario_id = $u AND modulo = 'ventas' AND accion IN ('anular','eliminar')
                   AND date(created_at) = date('now','localtime')", ("$u", Session.UserId));
            }
            catch { return 0; }
        }

        // ── Actualizar campos ──
        /// <summary>Devuelve un error legible o null si OK.</summary>
        public static string? ActualizarCampos(long ventaId, string docNumero, string atencion, string? detalle)
        {
            // Either of the two permissions is enough to edit.
            if (!Session.HasPerm("consv_estado_pago") && !Session.HasPerm("consv_editar"))
                return "No tienes permiso para editar la venta.";
            // A null number becomes empty, and empty means "keep the current folio" in the UPDATE
            // below.
            docNumero = (docNumero ?? "").Trim();
            using var cn = Db.Open();
            var v = Db.Query(cn, "SELECT tipo_documento, estado_documento, estado_pago FROM ventas WHERE id = $id",
                ("$id", ventaId));
            if (v.Count == 0) return "ID de venta inválido";
            var r = v[0];

            // Both states are compared exactly, so only the literal value ANULADO blocks editing.
            if ((string)r["estado_documento"] == "ANULADO" || (string)r["estado_pago"] == "ANULADO")
                return "La venta está ANULADA y no puede modificarse.";

            string tipo = ((string)r["tipo_documento"]).ToUpperInvariant();
            // The type is upper-cased and matched by prefix, so any type starting with FACTURA, in
            // any case, requires a number.
            if (tipo.StartsWith("FACTURA") && docNumero.Length == 0)
                return "El N° de Documento es obligatorio para FACTURA ELECTRÓNICA";

            // The duplicate check runs only when a number was given. It looks for the same type
            // and folio on another sale and skips voided sales after trimming and upper-casing
            // their state.
            if (docNumero.Length > 0 && Db.Scalar<long>(cn, @"
                SELECT COUNT(*) FROM ventas
                 WHERE tipo_documento = $t AND doc_numero = $n AND id <> $id
                   AND UPPER(TRIM(estado_documento)) <> 'ANULADO'",
                ("$t", (string)r["tipo_documento"]), ("$n", docNumero), ("$id", ventaId)) > 0)
                return $"Ya existe una {(string)r["tipo_documento"]} con folio {docNumero}.";

            // The CASE keeps the stored doc_numero when the new one is empty. Atencion and detalle
            // are always overwritten, with null becoming an empty string.
            Db.Execute(cn, @"UPDATE ventas SET atencion = $at, detalle = $det,
                             doc_numero = CASE WHEN $doc = '' THEN doc_numero ELSE $doc END
                          WHERE id = $id",
                ("$at", (atencion ?? "").Trim()), ("$det", (detalle ?? "").Trim()),
                ("$doc", docNumero), ("$id", ventaId));
            // Null is the success signal; every other return value is a message for the user.
            return null;
        }

        // ── Convertir BOLETA → FACTURA ──
        public class ResultadoConversion
        {
            /// <summary>
            /// Set only on success, and left at 0 when Error is filled.
            /// </summary>
            public long NuevaVentaId { get; init; }
            /// <summary>
            /// Null on success; on failure it holds a validation message or the exception text.
            /// </summary>
            public string? Error { get; init; }
        }

        public static ResultadoConversion ConvertirAFactura(long ventaId, string docNumero,
            long idCliente, string rutCliente, string razonSocial)
        {
            if (!Session.HasPerm("consv_estado_pago"))
                return new ConsultaVentaService.ResultadoConversion { Error = "No tienes permiso para cambiar el documento de la venta." };
            docNumero = (docNumero ?? "").Trim();
            // A zero or negative id is rejected before opening the database.
            if (ventaId <= 0) return new ConsultaVentaService.ResultadoConversion { Error = "ID de venta inválido" };
            if (docNumero.Length == 0) return new ConsultaVentaService.ResultadoConversion { Error = "N° de documento es obligatorio" };

            using var cn = Db.Open();
            var rows = Db.Query(cn, "SELECT * FROM ventas WHERE id = $id", ("$id", ventaId));
            if (rows.Count == 0) return new ConsultaVentaService.ResultadoConversion { Error = "Venta no encontrada." };
            var orig = rows[0];
            // Voided sales cannot be converted because the transaction below voids the original
            // itself.
            if ((string)orig["estado_documento"] == "ANULADO" || (string)orig["estado_pago"] == "ANULADO")
                return new ConsultaVentaService.ResultadoConversion { Error = "La venta ya está ANULADA." };
            // Only BOLETA is accepted, in any case.
            if (((string)orig["tipo_documento"]).ToUpperInvariant() != "BOLETA")
                return new ConsultaVentaService.ResultadoConversion { Error = "Solo se pueden convertir BOLETAS." };

            // The folio must be unused by non-voided sales of either FACTURA spelling. This check
            // runs before the transaction begins.
            if (Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM ventas
                                   WHERE tipo_documento IN ('FACTURA','FACTURA ELECTRÓNICA') AND doc_numero = $n
                                     AND UPPER(TRIM(estado_documento)) <> 'ANULADO'",
                ("$n", docNumero)) > 0)
                return new ConsultaVentaService.ResultadoConversion { Error = $"Ya existe una FACTURA con folio {docNumero}." };

            long newVentaId;

            // Every step from the insert to voiding the boleta shares this transaction, so an
            // exception anywhere undoes all of them.
            using var tx = cn.BeginTransaction();
            try
            {
                // The new sale and every inventory movement use the original sale's branch, not
                // the session's.
                long newSucursalId = (long)orig["sucursal_id"];
                // Amounts, payment state, cash register and texts are copied from the boleta.
                // Client, RUT and razón social are replaced only when non-empty or positive values
                // are given. Type and document state are both FACTURA.
                Db.Execute(cn, @"
                INSERT INTO ventas (usuario_id, sucursal_id, id_cliente, tipo_documento, doc_numero,
                    razon_social, rut_cliente, total, neto, iva, abonos, adeudado, estado_pago,
                    medio_pago_id, es_venta, estado_documento, caja_id, fecha_vencimiento,
                    atencion, condiciones, validez_doc, detalle, lista_precio_id)
                VALUES ($u, $s, $cli, 'FACTURA', $doc, $rs, $rut, $tot, $net, $iva, $ab, $ade, $ep,
                    $mp, 1, 'FACTURA', $caja, $fv, $at, $cond, $val, $det, $lista)",
                    ("$u", orig["usuario_id"]), ("$s", newSucursalId),
                    ("$cli", idCliente > 0 ? idCliente : orig["id_cliente"]),
                    ("$doc", docNumero),
                    ("$rs", string.IsNullOrWhiteSpace(razonSocial) ? orig["razon_social"] : razonSocial.Trim()),
                    ("$rut", string.IsNullOrWhiteSpace(rutCliente) ? orig["rut_cliente"] : rutCliente.Trim()),
                    ("$tot", orig["total"]), ("$net", orig["neto"]),
                    ("$iva", orig["iva"]), ("$ab", orig["abonos"]),
                    ("$ade", orig["adeudado"]), ("$ep", orig["estado_pago"]),
                    ("$mp", orig["medio_pago_id"]), ("$caja", orig["caja_id"]),
                    ("$fv", orig["fecha_vencimiento"]),
                    ("$at", orig["atencion"]), ("$cond", orig["condiciones"]),
                    ("$val", orig["validez_doc"]), ("$det", orig["detalle"]),
                    ("$lista", orig.TryGetValue("lista_precio_id", out var lp) ? lp : null));
                // Read immediately after the insert on the same connection, so it is the id of the
                // new sale.
                newVentaId = Db.LastInsertId(cn);

                // Copiar detalles, reconstruyendo el kardex.
                foreach (var d in Db.Query(cn, "SELECT * FROM ventas_detalles WHERE venta_id = $v ORDER BY id",
                    ("$v", ventaId)))
                {
                    long pid = (long)d["producto_id"];
                    double qty = Convert.ToDouble(d["cantidad"]);
                    double pu = Convert.ToDouble(d["precio_unitario"]);
                    Db.Execute(cn, @"
                    INSERT INTO ventas_detalles (venta_id, producto_id, cantidad, precio_unitario,
                        descuento, costo_unitario, subtotal, descripcion)
                    VALUES ($v, $p, $c, $pu, $d, $cu, $st, $desc)",
                        ("$v", newVentaId), ("$p", pid),
                        ("$c", qty), ("$pu", pu),
                        ("$d", d["descuento"]), ("$cu", d["costo_unitario"]),
                        ("$st", d["subtotal"]), ("$desc", d["descripcion"]));

                    // Stock neto 0 entre la venta y su anulación: el movimiento de
                    // anulación compensa la SALIDA de la boleta y el nuevo documento
                    // emite la suya propia. Si el producto es un PACK se mueve cada
                    // componente por su propio producto_id.
                    var prod = Db.Query(cn, "SELECT es_pack, manejainventario FROM productos WHERE id = $p",
                        ("$p", pid));
                    // A line whose product no longer exists is still copied, but it produces no
                    // stock movement.
                    if (prod.Count == 0) continue;

                    var lineas = new List<(long prodId, double qty)>();
                    // For a pack each component moves by its per-pack quantity times the line
                    // quantity, so 2 per pack × 3 packs gives 6. A non-pack product that does not
                    // track inventory adds no lines.
                    if (Convert.ToInt64(prod[0]["es_pack"]) == 1)
                    {
                        foreach (var comp in Db.Query(cn, "SELECT componente_id, cantidad FROM productos_pack_detalle WHERE pack_id = $p",
                            ("$p", pid)))
                            lineas.Add(((long)comp["componente_id"],
                                Convert.ToDouble(comp["cantidad"]) * qty));
                    }
                    else if (Convert.ToInt64(prod[0]["manejainventario"]) == 1)
                    {
                        lineas.Add((pid, qty));
                    }

                    // Each line produces an entrada that references the original sale id and a
                    // salida that references the new folio. The folio is stored only if it parses
                    // as a number, otherwise as NULL. The salida subtotal is quantity × unit price
                    // rounded to 2 decimals.
                    foreach (var (pip, lineQty) in lineas)
                    {
                        // Reversa del movimiento de salida de la venta original
                        Db.Execute(cn, @"
                        INSERT INTO inventario_movimientos (producto_id, sucursal_id, tipo, doc_ref_tipo, doc_ref_id, entrada, usuario_id)
                        VALUES ($p, $s, 'ANULACIÓN VENTA', 'VENTA', $doc, $c, $u)",
                            ("$p", pip), ("$s", newSucursalId),
                            ("$doc", ventaId), ("$c", lineQty), ("$u", Session.UserId));
                        // Salida corriente de la nueva factura
                        Db.Execute(cn, @"
                        INSERT INTO inventario_movimientos (producto_id, sucursal_id, tipo, doc_ref_tipo, doc_ref_id,
                            salida, precio_unit, subtotal, usuario_id)
                        VALUES ($p, $s, 'VENTA', 'FACTURA', $doc, $c, $pu, $st, $u)",
                            ("$p", pip), ("$s", newSucursalId),
                            ("$doc", long.TryParse(docNumero, out var dn) ? dn : null),
                            ("$c", lineQty), ("$pu", pu),
                            ("$st", Math.Round(lineQty * pu, 2)), ("$u", Session.UserId));
                    }
                }

                // Transferir abonos
                Db.Execute(cn, "UPDATE ventas_abonos SET venta_id = $n WHERE venta_id = $v",
                    ("$n", newVentaId), ("$v", ventaId));

                // Transferir entradas de cierre de caja (resumen de cierre)
                Db.Execute(cn, "UPDATE cierres_caja_detalle SET venta_id = $n WHERE venta_id = $v",
                    ("$n", newVentaId), ("$v", ventaId));

                // Marcar boleta como ANULADO (reemplazada por factura)
                Db.Execute(cn, @"UPDATE ventas SET estado_documento = 'ANULADO', estado_pago = '-',
                                 adeudado = 0, abonos = 0 WHERE id = $id", ("$id", ventaId));

                // The commit happens only after the boleta is voided with its balances at zero,
                // since its payments now belong to the factura.
                tx.Commit();
            }
            catch (Exception ex)
            {
                // Rolls back every insert and update made since BeginTransaction.
                tx.Rollback();
                // Returns the exception message as Error, with NuevaVentaId left at 0.
                return new ConsultaVentaService.ResultadoConversion { Error = ex.Message };
            }

            // La factura asume los puntos de la boleta. Va después del commit:
            // si la transacción de arriba se revierte, acá no se toca nada.
            PuntosService.MoverVenta(ventaId, newVentaId);

            // Logged as an anular on the original sale, with the new id in the JSON data.
            Auditar("ventas", "anular", "venta", ventaId,
                $"Anulación VENTA N° {ventaId} por conversión a FACTURA N° {docNumero} (venta {newVentaId})",
                "warning", new { ventaId, accion = "convertirAFactura", nuevaVentaId = newVentaId });
            return new ConsultaVentaService.ResultadoConversion { NuevaVentaId = newVentaId };
        }

        // ── Factura electrónica adjunta ──
        public static bool TieneFacturaPdf(SqliteConnection cn, long ventaId)
            => FacturaAdjunta.Tiene(cn, ventaId);

        /// <summary>Descarga sin lanzarlo: la carpeta la abre el llamador (carpetas con alcance).</summary>
        public static (string carpeta, string archivo) GuardarFacturaPdf(long ventaId, string nombreBase)
            => FacturaAdjunta.Descargar(ventaId, nombreBase, false);
    }
}
