/*
 * Turns a boleta already issued to the SII into a factura. The SII credit note (NC) that cancels
 * the boleta is issued first, and then the replacement factura is issued and the sale is
 * converted. Between those two steps the issued NC is kept in Prefs under a per-sale key, as JSON
 * plus a base64 PDF. A retry finds that entry and skips reissuing the NC. The pending entry is
 * turned into a registered NC and cleared only after the sale is converted, either by
 * ConvertirAsync or by GuardarConversion for facturas issued elsewhere. When GuardarConversion
 * gets more than one factura, Repartir splits the converted sale's detail lines across them.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// «A Factura» desde la ficha de una boleta:
/// 1) emite una nota de crédito SII que ANULA la boleta;
/// 2) emite la factura con la misma venta y los mismos ítems.
/// La NC y la factura son dos emisiones separadas; si la NC ya salió y la factura
/// no, se guarda pendiente y basta con reintentar «A Factura» (no la repite).
/// </summary>
public static class BoletaAFactura
{
    // ---------------------------------------------------------------- estado
    private static string ClavePendiente(long ventaId) => "boleta_a_factura_nc_" + ventaId;

    // ---------------------------------------------------------------- check
    /// <summary>Texto de por qué no se puede, o null si se puede.</summary>
    public static string? NoSePuede(long ventaId)
    {
        // Opens its own connection, so any caller can run this check on its own; ConvertirAsync
        // and EmitirNcAsync both repeat it before doing anything.
        using var db = Data.Db.Open();
        // Rows with borrado = 1 are filtered out here, so a soft-deleted sale gets the same "does
        // not exist" answer as a missing id.
        var v = Data.Db.Query(db, "SELECT tipo_documento, doc_numero, estado_documento FROM ventas WHERE id = $id AND borrado = 0",
            ("$id", ventaId)).FirstOrDefault();
        if (v is null) return "La venta no existe.";
        // A null column is read as an empty string, so a sale with no document type fails this
        // test; case and surrounding spaces are ignored.
        if (!string.Equals((v["tipo_documento"] as string ?? "").Trim(), "BOLETA", StringComparison.OrdinalIgnoreCase))
            return "Solo una boleta se pasa a factura.";
        if (string.Equals((v["estado_documento"] as string ?? "").Trim(), "ANULADO", StringComparison.OrdinalIgnoreCase))
            return "La venta está anulada.";
        var num = (v["doc_numero"] as string ?? "").Trim();
        // The folio must be non-empty and all digits, and the sale must have an attached document;
        // for example "00123" passes, while "" or "B-12" is treated as not issued.
        if (num.Length == 0 || !num.All(char.IsDigit) || !FacturaAdjunta.Tiene(db, ventaId))
            return "La boleta no está emitida en el SII.";
        // Cobro mixto con forma de pago «boleta según la forma de pago» (voucher de
        // la máquina): esa parte no tiene boleta del SII que anular.
        if (BoletaSii.MontoTarjeta(db, ventaId) > 0.5)
            return "Parte se pagó con una forma de pago cuyo voucher de la máquina vale como "
                 + "boleta (Impuestos → Configuración SII → «Boleta según la forma de pago»): "
                 + "esa parte no tiene boleta del SII que anular. Si en este local esa forma "
                 + "de pago lleva boleta del SII, cámbiala allí a «Boleta del SII».";
        // The remote-bridge check comes last, so problems with the sale's own data are reported
        // before this one.
        if (SiiPuente.EsADistancia)
            return "Se hace desde un computador con el puente SII.";
        // Null is the only "can convert" answer; every refusal is a user-facing sentence.
        return null;
    }

    // -------------------------------------------------------------- emisión
    /// <summary>Emite la NC que anula la boleta y la factura de reemplazo.</summary>
    public static async Task<Resultado> ConvertirAsync(long ventaId, long clienteId,
        string rutCliente, string razonSocial, string motivo, Action<string> avance,
        CancellationToken ct = default)
    {
        // Failures return a Resultado with NuevaVentaId 0 and an empty message; the reason is
        // carried only in Error.
        if (NoSePuede(ventaId) is { } no) return new Resultado(no, 0, "");

        string rut, ciudad, folioBoleta;
        using (var db = Data.Db.Open())
        {
            // Company data comes from the config_empresa row with id 1; if that row is missing,
            // rut and ciudad become empty strings and the checks below reject them.
            var emp = Data.Db.Query(db, "SELECT rut, ciudad_sii FROM config_empresa WHERE id = 1").FirstOrDefault();
            rut = Convert.ToString(emp?["rut"]) ?? "";
            ciudad = Convert.ToString(emp?["ciudad_sii"]) ?? "";
            folioBoleta = Data.Db.Scalar<string>(db, "SELECT doc_numero FROM ventas WHERE id = $id",
                ("$id", ventaId)) ?? "";
        }
        if (rut.Trim().Length == 0) return new Resultado("Falta el RUT de la empresa en Parámetros → Empresa.", 0, "");
        if (ciudad.Trim().Length == 0) return new Resultado("Falta la ciudad de la empresa para el SII (Impuestos → Configuración SII).", 0, "");

        // Everything that talks to the SII sits inside this try, so any exception, including
        // cancellation thrown by the polling delay, ends in the catch that reports an already
        // issued NC.
        try
        {
            avance("Comprobando la sesión del SII…");
            var inicio = await SiiBridge.AsegurarInicioAsync();
            var estado = await SiiBridge.ComprobarSesionRealAsync();
            // Both checks must pass: the bridge must be available and the SII session must really
            // be active.
            if (!inicio.Disponible || !estado.SesionActiva)
                return new Resultado("Inicia la sesión del SII en Impuestos → Configuración SII y vuelve a intentar.", 0, "");

            // La NC de un reintento es la MISMA: jamás queda crédito doble ni dos NC.
            var pend = LeerPendiente(ventaId);
            // No pending NC means none was issued in an earlier attempt; if one exists, its folio
            // is reused and the NC step is skipped entirely.
            if (pend is null)
            {
                var dat = BoletaSii.DatosParaNota(ventaId);
                avance("Emitiendo en el SII la nota de crédito que anula la boleta N° " + folioBoleta + "…");
                var nota = await SiiBridge.AbrirNotaBoletaAsync(rut, folioBoleta, dat.Refide, dat.Neto,
                    dat.Fecha, motivo.Length <= 55 ? motivo : motivo[..55], rutCliente, ciudad, dat.Notas, ct);
                // An unsigned result is not a failure; it only produces a progress message, and
                // the polling below keeps waiting for the user to finish in the SII.
                if (nota.Firma is { Firmada: false } fNota)
                    avance("El SII necesita a la persona: " + fNota.Mensaje + " Gescom espera la nota de crédito…");
                var emi = await EsperarEmision(nota.EmisionId, "la nota de crédito", avance, ct);
                if (emi.Error is not null) return new Resultado(emi.Error, 0, "");
                var d = emi.Datos!.Representacion;
                // Missing representation values fall back to today's date in yyyy-MM-dd, zero net
                // and IVA, and a total equal to dat.Neto.
                pend = new NcPendiente(emi.Datos.Folio,
                    d?.FechaIso ?? DateTime.Today.ToString("yyyy-MM-dd"),
                    d?.Neto ?? 0, d?.Iva ?? 0, d?.Total ?? dat.Neto);
                // Saved before the factura is attempted, so any later failure or exception leaves
                // the NC recorded for the next retry.
                GuardarPendiente(ventaId, pend, emi.Datos.Pdf);
            }
            avance($"Nota de crédito N° {pend.Folio} emitida. Emitiendo la factura a {razonSocial}…");

            var lineas = LineasDeVenta(ventaId);
            // The factura uses today's date, "contado" terms, the city in upper case, and the
            // sale's current detail lines.
            var sol = new SiiBridge.SolicitudFactura(rut, ciudad.ToUpperInvariant(), rutCliente,
                DateTime.Today, "contado", lineas, "", null, null);
            var fact = await SiiBridge.LlenarFacturaAsync(sol, ct);
            if (fact.Firma is { Firmada: false } f)
                avance("El SII necesita a la persona: " + f.Mensaje + " Gescom espera la factura…");
            var factEmi = await EsperarEmision(fact.EmisionId, "la factura", avance, ct);
            // On this path the pending NC is left untouched, which is what lets the next «A
            // Factura» go straight to the factura.
            if (factEmi.Error is not null)
                return new Resultado("La nota de crédito N° " + pend.Folio + " quedó emitida, pero la factura no: "
                    + factEmi.Error + " Vuelve a «A Factura» para emitirla (la nota no se repite).", 0, "");

            avance("Guardando la factura en Gescom…");
            // Conversion happens only after the SII confirms a folio; the new sale id it returns
            // is where the PDF and audit entry are attached.
            var conv = ConsultaVentaService.ConvertirAFactura(ventaId, factEmi.Datos!.Folio, clienteId, rutCliente, razonSocial);
            if (conv.Error is not null)
                return new Resultado($"La factura N° {factEmi.Datos.Folio} y la nota de crédito N° {pend.Folio} "
                    + "quedaron emitidas en el SII, pero Gescom no pudo convertir la venta: " + conv.Error, 0, "");
            if (factEmi.Datos.Pdf is not null)
                FacturaAdjunta.Guardar(conv.NuevaVentaId, "Factura " + factEmi.Datos.Folio + ".pdf", factEmi.Datos.Pdf, preferido: true);
            // The NC is registered with document type 61 against the original boleta's sale id,
            // not the new factura sale, using the values captured when it was issued.
            var pdfNc = LeerPdfPendiente(ventaId);
            var ncReg = NotasSii.Registrar(ventaId, 61, pend.Folio, pend.Fecha, pend.Neto, pend.Iva, pend.Total, "anula", pdfNc);
            // The pending entry is cleared whether or not Registrar reported an error; that error
            // is only appended to the success message as a warning.
            BorrarPendiente(ventaId);
            ConsultaVentaService.Auditar("ventas", "boleta_a_factura_sii", "venta", conv.NuevaVentaId,
                $"Boleta N° {folioBoleta} anulada con NC SII N° {pend.Folio} y facturada con la factura N° {factEmi.Datos.Folio}",
                detalle: new { boletaId = ventaId, nc = pend.Folio, factura = factEmi.Datos.Folio });
            var listo = $"Listo: nota de crédito N° {pend.Folio} (anula la boleta N° {folioBoleta}) y factura N° {factEmi.Datos.Folio} emitidas en el SII.";
            return new Resultado(null, conv.NuevaVentaId, listo + (ncReg.Error is null ? "" : " Ojo: " + ncReg.Error));
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("BoletaAFactura", ex);
            // Re-reading the pending entry tells the user whether an NC already exists, so the
            // exception text is prefixed with its folio when it does.
            var pend = LeerPendiente(ventaId);
            return new Resultado((pend is null ? "" : "La nota de crédito N° " + pend.Folio + " ya está emitida. ") + ex.Message, 0, "");
        }
    }

    /// <summary>Solo la NC 61 que anula la boleta, sin factura.</summary>
    public static async Task<string?> EmitirNcAsync(long ventaId, string rutCliente,
        Action<string> avance, CancellationToken ct = default)
    {
        // Only the NC step is done here; the factura and the sale conversion are left to the
        // caller, who is expected to finish through GuardarConversion.
        if (NoSePuede(ventaId) is { } no) return no;
        // An existing pending NC counts as success, so calling this twice never issues a second
        // note.
        if (LeerPendiente(ventaId) is not null)
            return null; // ya está emitida: nada que repetir.
        // Issuer data comes from EmisionFacturas instead of config_empresa, and any problem is
        // reported through datos.Error.
        var datos = EmisionFacturas.DatosEmisor();
        var rut = datos.Rut!;
        var ciudad = datos.Ciudad!;
        if (datos.Error is not null) return datos.Error;
        string folioBoleta;
        using (var db = Data.Db.Open())
            folioBoleta = Data.Db.Scalar<string>(db, "SELECT doc_numero FROM ventas WHERE id = $id",
                ("$id", ventaId)) ?? "";
        avance("Comprobando la sesión del SII…");
        var inicio = await SiiBridge.AsegurarInicioAsync();
        var estado = await SiiBridge.ComprobarSesionRealAsync();
        if (!inicio.Disponible || !estado.SesionActiva)
            return "Inicia la sesión del SII en Impuestos → Configuración SII y vuelve a intentar.";
        var dat = BoletaSii.DatosParaNota(ventaId);
        avance("Emitiendo en el SII la nota de crédito que anula la boleta N° " + folioBoleta + "…");
        // The reason is a fixed text here, not a value supplied by the user.
        var nota = await SiiBridge.AbrirNotaBoletaAsync(rut, folioBoleta, dat.Refide, dat.Neto,
            dat.Fecha, "Se emite factura en su reemplazo", rutCliente, ciudad, dat.Notas, ct);
        if (nota.Firma is { Firmada: false } f)
            avance("El SII necesita a la persona: " + f.Mensaje + " Gescom espera la nota de crédito…");
        // Polling goes through EmisionFacturas.EsperarEmisionAsync instead of the local
        // EsperarEmision.
        var emi = await EmisionFacturas.EsperarEmisionAsync(nota.EmisionId, "la nota de crédito", avance, ct);
        if (emi.Error is not null) return emi.Error;
        var d = emi.Datos!.Representacion;
        var pend = new NcPendiente(emi.Datos.Folio,
            d?.FechaIso ?? DateTime.Today.ToString("yyyy-MM-dd"),
            d?.Neto ?? 0, d?.Iva ?? 0, d?.Total ?? dat.Neto);
        // The NC is stored as pending and not registered; registration and clearing happen later
        // in GuardarConversion.
        GuardarPendiente(ventaId, pend, emi.Datos.Pdf);
        avance($"Nota de crédito N° {emi.Datos.Folio} emitida (anula la boleta N° {folioBoleta}).");
        return null;
    }

    /// <summary>
    /// Index i of facturas matches index i of the returned ids; the first id is the converted
    /// original sale, and later ids are the sales Repartir creates.
    /// </summary>
    public static (List<long> Ids, string? Error) GuardarConversion(long ventaId, IReadOnlyList<FacturaEmitida> facturas,
        long clienteId, string rutCliente, string razonSocial)
    {
        var ids = new List<long>();
        var pend = LeerPendiente(ventaId);
        // Factura principal = la primera; si son más, el resto se reparte en adenda,
        // por línea íntegra, proporcional al total.
        var r = ConsultaVentaService.ConvertirAFactura(ventaId, facturas[0].Folio, clienteId, rutCliente, razonSocial);
        // If the first conversion fails, the ids list is still empty, and nothing else is
        // attempted.
        if (r.Error is not null) return (ids, r.Error);
        ids.Add(r.NuevaVentaId);
        if (facturas.Count > 1)
        {
            var error = Repartir(r.NuevaVentaId, facturas, ids);
            if (error is not null) return (ids, error);
        }
        // The loop is bounded by both counts, so a factura without a matching sale id gets no PDF.
        for (var i = 0; i < facturas.Count && i < ids.Count; i++)
            if (facturas[i].Pdf is not null)
                FacturaAdjunta.Guardar(ids[i], "Factura_" + facturas[i].Folio + ".pdf", facturas[i].Pdf!, preferido: true);
        // La NC ya emitida queda registrada a la venta original.
        if (pend is not null)
        {
            var pdfNc = LeerPdfPendiente(ventaId);
            // Unlike ConvertirAsync, a registration error here is only logged, and the pending
            // entry is cleared anyway.
            var onc = NotasSii.Registrar(ventaId, 61, pend.Folio, pend.Fecha, pend.Neto, pend.Iva, pend.Total, "anula", pdfNc);
            if (onc.Error is not null) Bitacora.Escribir("BoletaAFactura.GuardarConversion", new Exception(onc.Error));
            BorrarPendiente(ventaId);
        }
        // When there was no pending NC, pend?.Folio is null and the audit text shows an empty
        // folio.
        ConsultaVentaService.Auditar("ventas", "boleta_a_factura_sii", "venta", ids[0],
            $"Venta {ventaId} anulada con NC SII N° {pend?.Folio} y facturada: {string.Join(", ", facturas.Select(f => "N° " + f.Folio))}",
            detalle: new { boletaId = ventaId, nc = pend?.Folio, facturas = facturas.Select(f => f.Folio).ToArray(), ventas = ids });
        return (ids, null);
    }

    // -------------------------------------------------------------- reparto
    private static string? Repartir(long ventaFactura, IReadOnlyList<FacturaEmitida> facturas, List<long> ids)
    {
        using var db = Data.Db.Open();
        // All inserts and updates run in one transaction, so any exception rolls back the whole
        // split.
        using var tx = db.BeginTransaction();
        try
        {
            var venta = Data.Db.Query(db, "SELECT * FROM ventas WHERE id = $id", ("$id", ventaFactura)).First();
            var totalVenta = Convert.ToDouble(venta["total"] ?? 0d);
            // This is the share of the sale still owed, applied to every part. For example, total
            // 100000 and adeudado 25000 give 0.25; a zero total gives 0.
            var fraccionAdeudada = totalVenta > 0 ? Convert.ToDouble(venta["adeudado"] ?? 0d) / totalVenta : 0;
            // Lines are ordered by id and used in that order: the first facturas[0].Lineas.Count
            // lines stay, and each later factura takes the next block of its own line count.
            var lineas = Data.Db.Query(db, "SELECT id, subtotal FROM ventas_detalles WHERE venta_id = $v ORDER BY id",
                    ("$v", ventaFactura))
                .Select(r => (Id: Convert.ToInt64(r["id"]), Subtotal: Convert.ToDouble(r["subtotal"] ?? 0d)))
                .ToList();
            var usadas = facturas[0].Lineas.Count;
            for (var k = 1; k < facturas.Count; k++)
            {
                var parte = lineas.Skip(usadas).Take(facturas[k].Lineas.Count).ToList();
                usadas += facturas[k].Lineas.Count;
                var total = Math.Round(parte.Sum(p => p.Subtotal));
                // A part totalling 11900 gives net 10000 and IVA 1900; with a 0.25 owed share,
                // adeudado is 2975 and abonos is 8925.
                var neto = Math.Round(total / 1.19);
                var adeudado = Math.Round(total * fraccionAdeudada);
                // The new sale copies the main sale's header fields and sets the document type and
                // status to FACTURA with the factura's folio and the recomputed amounts.
                Data.Db.Execute(db, @"INSERT INTO ventas (usuario_id, sucursal_id, id_cliente, tipo_documento, doc_numero, razon_social, rut_cliente,
                                     total, neto, iva, abonos, adeudado, estado_pago, medio_pago_id, es_venta, estado_documento, caja_id,
                                     fecha_vencimiento, atencion, condiciones, validez_doc, detalle, lista_precio_id, fecha)
                                 SELECT usuario_id, sucursal_id, id_cliente, 'FACTURA', $doc, razon_social, rut_cliente,
                                     $tot, $net, $iva, $ab, $ade, estado_pago, medio_pago_id, 1, 'FACTURA', caja_id,
                                     fecha_vencimiento, atencion, condiciones, validez_doc, detalle, lista_precio_id, fecha
                                   FROM ventas WHERE id = $v",
                    ("$doc", facturas[k].Folio), ("$tot", total), ("$net", neto), ("$iva", total - neto),
                    ("$ab", total - adeudado), ("$ade", adeudado), ("$v", ventaFactura));
                var nuevaId = Data.Db.LastInsertId(db);
                // The detail lines are moved, not copied, by pointing their venta_id at the new
                // sale.
                foreach (var p in parte)
                    Data.Db.Execute(db, "UPDATE ventas_detalles SET venta_id = $n WHERE id = $d", ("$n", nuevaId), ("$d", p.Id));
                ids.Add(nuevaId);
            }
            // The main sale is recomputed from its own first block of lines with the same rounding
            // and owed share, so it no longer carries the totals of the moved lines.
            var totalPrincipal = Math.Round(lineas.Take(facturas[0].Lineas.Count).Sum(p => p.Subtotal));
            var netoPrincipal = Math.Round(totalPrincipal / 1.19);
            var adeudadoPrincipal = Math.Round(totalPrincipal * fraccionAdeudada);
            Data.Db.Execute(db, "UPDATE ventas SET total = $t, neto = $n, iva = $i, adeudado = $a, abonos = $ab WHERE id = $v",
                ("$t", totalPrincipal), ("$n", netoPrincipal), ("$i", totalPrincipal - netoPrincipal),
                ("$a", adeudadoPrincipal), ("$ab", totalPrincipal - adeudadoPrincipal), ("$v", ventaFactura));
            tx.Commit();
            return null;
        }
        catch (Exception ex)
        {
            tx.Rollback();
            Bitacora.Escribir("BoletaAFactura.Repartir", ex);
            // The message says the facturas are already issued, because only the local split
            // failed.
            return "Las facturas quedaron emitidas, pero no se pudo repartir la venta en Gescom: " + ex.Message;
        }
    }

    // ------------------------------------------------------------- espera
    private static async Task<(string? Error, SiiBridge.EmisionFactura? Datos)> EsperarEmision(string id, string que,
        Action<string> avance, CancellationToken ct)
    {
        // The deadline is 15 minutes of wall time from the first call, and each poll waits 3
        // seconds first, so the first check comes about 3 seconds in.
        var fin = DateTime.UtcNow.AddMinutes(15);
        while (DateTime.UtcNow < fin)
        {
            // Task.Delay throws when ct is cancelled, so cancellation ends the wait with an
            // exception instead of an error tuple.
            await Task.Delay(3000, ct);
            SiiBridge.EmisionFactura emision;
            try
            {
                emision = await SiiBridge.ConsultarEmisionAsync(id, ct);
            }
            catch (Exception ex)
            {
                // A failed query is shown as progress and retried on the next round; it never ends
                // the wait.
                avance($"Esperando {que}… ({ex.Message})");
                continue;
            }
            // "emitida" counts only with a non-empty folio; any other state that is not listed
            // below just keeps the loop polling.
            if (emision.Estado == "emitida" && emision.Folio.Length > 0)
                return (null, emision);
            if (emision.Estado is "cerrada" or "vencida" or "cancelada")
                return ("La ventana del SII se cerró sin emitir " + que + ".", null);
        }
        return ("El SII no confirmó " + que + " en 15 minutos.", null);
    }

    private static List<SiiBridge.LineaFactura> LineasDeVenta(long ventaId)
    {
        using var db = Data.Db.Open();
        // The line name uses the trimmed line description first, then the product name, then the
        // literal 'Producto'; a missing product gives an empty code and unit.
        return Data.Db.Query(db, @"SELECT IFNULL(p.codigo, '') AS codigo,
                                     COALESCE(NULLIF(TRIM(d.descripcion), ''), p.nombre, 'Producto') AS nombre,
                                     d.cantidad, d.precio_unitario, IFNULL(d.descuento, 0) AS descuento,
                                     IFNULL(p.iva_exento, 0) AS exento, IFNULL(u.nombre, '') AS unidad
                                FROM ventas_detalles d
                                LEFT JOIN productos p ON p.id = d.producto_id
                                LEFT JOIN unidades u ON u.id = p.unidad_id
                               WHERE d.venta_id = $v ORDER BY d.id", ("$v", ventaId))
            .Select(r =>
            {
                var precio = Convert.ToDouble(r["precio_unitario"] ?? 0d);
                // Prices are sent net: exempt products keep their price, and others are divided by
                // 1.19 and rounded to 2 decimals, so 1190 becomes 1000.00.
                var precioNeto = Convert.ToInt64(r["exento"] ?? 0L) == 1 ? precio : Math.Round(precio / 1.19, 2);
                return new SiiBridge.LineaFactura(r["codigo"] as string ?? "", r["nombre"] as string ?? "", "",
                    Convert.ToDouble(r["cantidad"] ?? 0d), ViewModels.VentasViewModel.UnidadSii(r["unidad"] as string ?? ""),
                    precioNeto, Convert.ToDouble(r["descuento"] ?? 0d));
            })
            .ToList();
    }

    // ----------------------------------------------------------- pendiente
    private static NcPendiente? LeerPendiente(long ventaId)
    {
        try
        {
            var json = Prefs.GetTexto(ClavePendiente(ventaId), "");
            // An empty or whitespace value means no pending NC.
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<NcPendiente>(json);
        }
        catch
        {
            // JSON that cannot be read is also treated as no pending NC.
            return null;
        }
    }

    private static byte[]? LeerPdfPendiente(long ventaId)
    {
        try
        {
            // The PDF is kept as base64 under the same key plus "_pdf"; an empty value or invalid
            // base64 gives null.
            var b64 = Prefs.GetTexto(ClavePendiente(ventaId) + "_pdf", "");
            return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
        }
        catch
        {
            return null;
        }
    }

    private static void GuardarPendiente(long ventaId, NcPendiente nc, byte[]? pdf)
    {
        Prefs.SetTexto(ClavePendiente(ventaId), JsonSerializer.Serialize(nc));
        // The PDF key is written only when a PDF came back; the JSON key is always written.
        if (pdf is not null)
            Prefs.SetTexto(ClavePendiente(ventaId) + "_pdf", Convert.ToBase64String(pdf));
    }

    private static void BorrarPendiente(long ventaId)
    {
        // Clearing writes empty strings instead of removing the keys, and LeerPendiente and
        // LeerPdfPendiente read empty as absent.
        Prefs.SetTexto(ClavePendiente(ventaId), "");
        Prefs.SetTexto(ClavePendiente(ventaId) + "_pdf", "");
    }

    /// <summary>
    /// Lets callers show or check an NC that was issued but not yet tied to a factura; null means
    /// none is pending.
    /// </summary>
    public static string? NcPendienteFolio(long ventaId) => LeerPendiente(ventaId)?.Folio;

    /// <summary>
    /// Error is null only on success; NuevaVentaId is 0 and Mensaje is empty on every failure path
    /// of ConvertirAsync.
    /// </summary>
    public sealed record Resultado(string? Error, long NuevaVentaId, string Mensaje);

    /// <summary>
    /// This is the JSON shape stored in Prefs; Fecha is kept as a yyyy-MM-dd string and passed
    /// unchanged to NotasSii.Registrar.
    /// </summary>
    private sealed record NcPendiente(string Folio, string Fecha, double Neto, double Iva, double Total);
}
