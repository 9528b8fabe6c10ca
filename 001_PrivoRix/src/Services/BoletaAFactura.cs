/*
 * Converts a sale that was issued as a boleta into one or more facturas, and records the credit
 * note (type 61) that cancels the boleta. NoSePuede checks the sale first and returns a reason, or
 * null when conversion is allowed. GuardarConversion turns the sale into the first factura. When
 * several facturas were issued, Repartir moves groups of detail lines into new sales. It then
 * attaches each PDF and registers the pending credit note. The pending note lives in Prefs as
 * JSON, with its PDF as base64 under a key derived from the sale id, until GuardarConversion
 * registers and clears it.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// BOLETA ELECTRÓNICA → FACTURA ELECTRÓNICA: el cliente de una boleta pide
/// factura. La boleta se anula con Nota de Crédito SII (61) y la MISMA venta
/// se convierte en factura.
/// </summary>
public static partial class BoletaAFactura
{
    /// <summary>Por qué una boleta NO se puede pasar a factura; null si se puede.</summary>
    public static string? NoSePuede(long ventaId)
    {
        using var con = Db.Open();
        // Rows marked borrado are excluded, so a deleted sale gets the same "does not exist"
        // answer as a missing one.
        var v = Db.Query(con, "SELECT tipo_documento, doc_numero, estado_documento FROM ventas WHERE id = $id AND borrado = 0",
            ("$id", ventaId)).FirstOrDefault();
        if (v == null) return "La venta no existe.";
        // A null or blank document type becomes an empty string, so it fails this check instead of
        // throwing.
        if (!string.Equals((v["tipo_documento"] as string ?? "").Trim(), "BOLETA", StringComparison.OrdinalIgnoreCase))
            return "Solo una boleta se pasa a factura.";
        if (string.Equals((v["estado_documento"] as string ?? "").Trim(), "ANULADO", StringComparison.OrdinalIgnoreCase))
            return "La venta está anulada.";
        var folio = (v["doc_numero"] as string ?? "").Trim();
        // The folio must be non-empty and made only of digits, and a SII document must already be
        // attached to the sale. A folio such as "12A" is rejected.
        if (folio.Length == 0 || !folio.All(char.IsDigit) || !FacturaAdjunta.Tiene(con, ventaId))
            return "La boleta no está emitida en el SII.";
        // Parte de la boleta resuelta por forma de pago tipo máquina: su
        // voucher se imprimió como boleta y NO existe boleta en el SII que anular.
        if (BoletaSii.MontoTarjeta(con, ventaId) > 0.5)
            return "Parte se pagó con una forma de pago cuyo voucher de la máquina vale como boleta " +
                   "(Impuestos → Configuración SII → «Boleta según la forma de pago»): esa parte no tiene " +
                   "boleta del SII que anular. Si en este local esa forma de pago lleva boleta del SII, " +
                   "cámbiala allí a «Boleta del SII».";
        // In remote mode the conversion is refused here, before any later step runs.
        if (SiiPuente.EsADistancia) return "Se hace desde un computador con el puente SII.";
        // Null signals that every check passed.
        return null;
    }

    public sealed record Resultado(string? Error, long NuevaVentaId, string? Mensaje);

    /// <summary>
    /// Credit note already issued at the SII but not yet registered against the sale. It is stored
    /// as JSON between steps.
    /// </summary>
    private sealed record NcPendiente(string Folio, string Fecha, double Neto, double Iva, double Total);

    /// <summary>
    /// For sale 57 the key is "boleta_a_factura_nc_57", and its PDF is stored under
    /// "boleta_a_factura_nc_57_pdf".
    /// </summary>
    private static string ClavePendiente(long ventaId) => "boleta_a_factura_nc_" + ventaId;

    /// <summary>Guarda la conversión ya hecha por la vía estándar: adjunta el
    /// PDF SII de cada factura emitida, reparte la venta si va en varias
    /// facturas y registra la NC pendiente (si la hubo) que anula la boleta.
    /// </summary>
    public static (List<long> Ids, string? Error) GuardarConversion(long ventaId, IReadOnlyList<FacturaEmitida> facturas,
        long clienteId, string rutCliente, string razonSocial)
    {
        var ids = new List<long>();
        // The pending note is read before the sale changes, so its folio is available both for
        // registering and for the audit text.
        var nc = LeerPendiente(ventaId);
        // The sale takes the folio of the first factura. The list must hold at least one factura,
        // or this indexing throws.
        var conv = ConsultaVentaService.ConvertirAFactura(ventaId, facturas[0].Folio,
            clienteId, rutCliente, razonSocial);
        // On a conversion error nothing is attached or registered, and the returned id list is
        // empty.
        if (conv.Error != null) return (ids, conv.Error);
        ids.Add(conv.NuevaVentaId);

        if (facturas.Count > 1)
        {
            // Repartir appends the new sale ids in factura order, so ids[i] matches facturas[i] in
            // the attachment loop below.
            var msRep = Repartir(conv.NuevaVentaId, facturas, ids);
            if (msRep != null) return (ids, msRep);
        }

        // Both bounds keep the index valid when there are fewer ids than facturas.
        for (var i = 0; i < facturas.Count && i < ids.Count; i++)
            if (facturas[i].Pdf != null)
                FacturaAdjunta.Guardar(ids[i], "Factura_" + facturas[i].Folio + ".pdf", facturas[i].Pdf, true);

        if (nc != null)
        {
            var reg = NotasSii.Registrar(ventaId, 61, nc.Folio, nc.Fecha,
                nc.Neto, nc.Iva, nc.Total, "anula", BoletaAFactura.LeerPdfPendiente(ventaId), false, null, null);
            // A registration error is only logged. The conversion still counts as done, and the
            // pending entry is cleared on the next line.
            if (reg.Error != null) Bitacora.Escribir("BoletaAFactura.GuardarConversion", new Exception(reg.Error));
            BoletaAFactura.BorrarPendiente(ventaId);
        }

        // When there was no pending note, the folio in the text and the data is empty or null.
        ConsultaVentaService.Auditar("ventas", "boleta_a_factura_sii", "venta", ids[0],
            $"Venta {ventaId} anulada con NC SII N° {nc?.Folio} y facturada: " +
            string.Join(", ", facturas.Select(f => "N° " + f.Folio)), "info",
            new { ventaId, nc = nc?.Folio, facturas = facturas.Select(f => f.Folio).ToArray(), ids });
        return (ids, null);
    }

    /// <summary>Distribuye las líneas de la venta nueva entre todas las facturas:
    /// la primera se queda con sus líneas; el resto, en ventas propias con su
    /// folio, copiadas de la venta. Lo adeudado se prorratea por la proporción
    /// adeudada de la venta y los totales se recalculan.</summary>
    private static string? Repartir(long ventaFactura, IReadOnlyList<FacturaEmitida> facturas, List<long> ids)
    {
        using var con = Db.Open();

        using var tx = con.BeginTransaction();
        try
        {
            var v = Db.Query(con, "SELECT * FROM ventas WHERE id = $id", ("$id", ventaFactura)).First();
            var total = Convert.ToDouble(v["total"] ?? 0.0);
            // The share still owed is carried over to every split. For example, a total of 10000
            // with 2500 owed gives a ratio of 0.25.
            var ratio = total > 0 ? Convert.ToDouble(v["adeudado"] ?? 0.0) / total : 0.0;
            // Details are taken in id order, and consecutive runs are assigned by each factura's
            // line count. The first factura keeps its own count of rows, the next factura takes
            // the following rows, and so on.
            var dets = Db.Query(con, "SELECT id, subtotal FROM ventas_detalles WHERE venta_id = $v ORDER BY id",
                ("$v", ventaFactura))
                .Select(r => (id: Convert.ToInt64(r["id"]), sub: Convert.ToDouble(r["subtotal"] ?? 0.0))).ToList();
            var idx = facturas[0].Lineas.Count;
            foreach (var f in facturas.Skip(1))
            {
                var grupo = dets.Skip(idx).Take(f.Lineas.Count).ToList();
                idx += f.Lineas.Count;
                // Example: subtotals of 5950 give a neto of round(5950/1.19) = 5000 and an IVA of
                // 950. With a ratio of 0.25, the amount owed is round(1487.5) = 1488, because
                // Math.Round rounds to even, and abonos are 4462.
                var t = Math.Round(grupo.Sum(p => p.sub));
                var neto = Math.Round(t / 1.19);
                var ade = Math.Round(t * ratio);
                // The new sale copies the header fields of the converted sale. It is marked
                // FACTURA with its own folio and es_venta 1.
                Db.Execute(con,
                    @"INSERT INTO ventas (usuario_id, sucursal_id, id_cliente, tipo_documento, doc_numero, razon_social, rut_cliente,
                                     total, neto, iva, abonos, adeudado, estado_pago, medio_pago_id, es_venta, estado_documento, caja_id,
                                     fecha_vencimiento, atencion, condiciones, validez_doc, detalle, lista_precio_id, fecha)
                                 SELECT usuario_id, sucursal_id, id_cliente, 'FACTURA', $doc, razon_social, rut_cliente,
                                     $tot, $net, $iva, $ab, $ade, estado_pago, medio_pago_id, 1, 'FACTURA', caja_id,
                                     fecha_vencimiento, atencion, condiciones, validez_doc, detalle, lista_precio_id, fecha
                                   FROM ventas WHERE id = $v",
                    ("$doc", f.Folio), ("$tot", t), ("$net", neto), ("$iva", t - neto),
                    ("$ab", t - ade), ("$ade", ade), ("$v", ventaFactura));
                var nuevaId = Db.LastInsertId(con);
                // The detail rows are moved rather than copied, so each line ends up in exactly
                // one sale.
                foreach (var d in grupo)
                    Db.Execute(con, "UPDATE ventas_detalles SET venta_id = $n WHERE id = $d", ("$n", nuevaId), ("$d", d.id));
                ids.Add(nuevaId);
            }

            // The first factura's totals are recomputed from the rows it kept, with the same
            // rounding and ratio as the others.
            var pri = facturas[0].Lineas.Count;
            var tot0 = Math.Round(dets.Take(pri).Sum(p => p.sub));
            var net0 = Math.Round(tot0 / 1.19);
            var ade0 = Math.Round(tot0 * ratio);
            Db.Execute(con, "UPDATE ventas SET total = $t, neto = $n, iva = $i, adeudado = $a, abonos = $ab WHERE id = $v",
                ("$t", tot0), ("$n", net0), ("$i", tot0 - net0), ("$a", ade0), ("$ab", tot0 - ade0), ("$v", ventaFactura));
            tx.Commit();
            return null;
        }
        catch (Exception ex)
        {
            // The rollback undoes all the new sales and moved lines. The facturas are already
            // issued at the SII, which is why the message says so.
            tx.Rollback();
            Bitacora.Escribir("BoletaAFactura.Repartir", ex);
            return "Las facturas quedaron emitidas, pero no se pudo repartir la venta en Gescom: " + ex.Message;
        }
    }

    /// <summary>Espera a que una emisión del puente quede emitida, con estado y
    /// folio. Mensaje de error o null.</summary>
    private static async Task<(string? Err, SiiBridge.EmisionFactura? Em)> EsperarEmision(string id, string que, Action<string> avance, CancellationToken ct)
    {
        // The wait lasts 15 minutes, with one query every 3 seconds, which is about 300 checks at
        // most.
        var fin = DateTime.UtcNow.AddMinutes(15);
        while (DateTime.UtcNow < fin)
        {
            // A cancelled token makes Task.Delay throw, which ends the wait with an exception
            // rather than an error message.
            await Task.Delay(3000, ct);
            SiiBridge.EmisionFactura em;
            try
            {
                em = await SiiBridge.ConsultarEmisionAsync(id, ct);
            }
            catch (Exception ex)
            {
                // A failed query is reported through the progress callback and retried on the next
                // round.
                avance($"Esperando {que}… ({ex.Message})");
                continue;
            }
            // An "emitida" state counts as done only once a folio is present.
            if (em.Estado == "emitida" && em.Folio.Length > 0)
            {
                return (null, em);
            }
            // These states end the wait with an error. Any other state keeps polling.
            if (em.Estado is "cerrada" or "vencida" or "cancelada")
            {
                return ("La ventana del SII se cerró sin emitir " + que + ".", null);
            }
        }
        return ("El SII no confirmó " + que + " en 15 minutos.", null);
    }


    /// <summary>
    /// Builds the bridge lines from the sale details in id order, the same order Repartir uses to
    /// group them.
    /// </summary>
    private static List<SiiBridge.LineaFactura> LineasDeVenta(long ventaId)
    {
        using var con = Db.Open();
        // The name falls back to the product name and then to 'Producto'. Lines without a product
        // get an empty code and unit.
        return Db.Query(con, @"SELECT IFNULL(p.codigo, '') AS codigo,
                                     COALESCE(NULLIF(TRIM(d.descripcion), ''), p.nombre, 'Producto') AS nombre,
                                     d.cantidad, d.precio_unitario, IFNULL(d.descuento, 0) AS descuento,
                                     IFNULL(p.iva_exento, 0) AS exento, IFNULL(u.nombre, '') AS unidad
                                FROM ventas_detalles d
                                LEFT JOIN productos p ON p.id = d.producto_id
                                LEFT JOIN unidades u ON u.id = p.unidad_id
                               WHERE d.venta_id = $v ORDER BY d.id",
            ("$v", ventaId))
            .Select(r =>
            {
                var precio = Convert.ToDouble(r["precio_unitario"] ?? 0.0);
                // A line counts as exempt only when iva_exento is exactly 1. Exempt prices pass
                // through unchanged, while a 1190 taxed price becomes 1000.00 net.
                var exento = Convert.ToInt64(r["exento"] ?? 0L) == 1;
                // La venta guarda el precio con IVA (19 %); el DTE va neto.
                var net = exento ? precio : Math.Round(precio / 1.19, 2);
                return new SiiBridge.LineaFactura(r["codigo"] as string ?? "",
                    r["nombre"] as string ?? "", "", Convert.ToDouble(r["cantidad"] ?? 0.0),
                    PrivoRix.ViewModels.VentasViewModel.UnidadSii(r["unidad"] as string ?? ""),
                    net, Convert.ToDouble(r["descuento"] ?? 0.0));
            }).ToList();
    }

    /// <summary>
    /// Any read or JSON error is treated the same as having no pending note.
    /// </summary>
    private static NcPendiente? LeerPendiente(long ventaId)
    {
        try
        {
            var raw = Prefs.GetTexto(ClavePendiente(ventaId), "");
            return string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<NcPendiente>(raw);
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing entry or bad base64 yields null, so the credit note is registered without a PDF.
    /// </summary>
    private static byte[]? LeerPdfPendiente(long ventaId)
    {
        try
        {
            var raw = Prefs.GetTexto(ClavePendiente(ventaId) + "_pdf", "");
            return string.IsNullOrEmpty(raw) ? null : Convert.FromBase64String(raw);
        }
        catch { return null; }
    }

    /// <summary>
    /// The PDF entry is written only when a PDF exists.
    /// </summary>
    private static void GuardarPendiente(long ventaId, NcPendiente nc, byte[]? pdf)
    {
        Prefs.SetTexto(ClavePendiente(ventaId), JsonSerializer.Serialize(nc));
        if (pdf != null)
            Prefs.SetTexto(ClavePendiente(ventaId) + "_pdf", Convert.ToBase64String(pdf));
    }

    /// <summary>
    /// Both entries are cleared by writing empty strings, which the two readers treat as absent.
    /// </summary>
    private static void BorrarPendiente(long ventaId)
    {
        Prefs.SetTexto(ClavePendiente(ventaId), "");
        Prefs.SetTexto(ClavePendiente(ventaId) + "_pdf", "");
    }

    /// <summary>Folio de la NC SII pendiente que anula la boleta (null si ninguna).</summary>
    public static string? NcPendienteFolio(long ventaId) => LeerPendiente(ventaId)?.Folio;
}
