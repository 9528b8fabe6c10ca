/*
 * Turns an unconverted record (es_venta = 0, a nota de venta or cotización) into a BOLETA or
 * FACTURA by passing its lines to VentaService.Finalizar, and closes the source row inside the
 * callback that Finalizar runs with the new sale's id. AntesDeEmitir repeats the same source
 * checks and adds cash-shift and stock checks without writing anything, so a screen can validate
 * before it calls Convertir. CambiarDocumento changes the type, or sets ANULADO, on a batch of
 * unconverted records. Each public method returns an error message on failure and null on success.
 * Convertir also returns the new sale's id through ventaId.
 */
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Convierte un pedido (nota de venta/cotización) en BOLETA o FACTURA.
/// El original queda cerrado (doc_final_id) y se reutiliza el mismo flujo de venta.</summary>
public static class PedidoService
{
    /// Compatibilidad con llamadas anteriores sin número de documento.
    public static string Convertir(long pedidoId, string tipoDocumento,
        long? medioPagoId, string medioPagoNombre, out long ventaId)
        => Convertir(pedidoId, tipoDocumento, "", medioPagoId, medioPagoNombre, out ventaId);

    /// Compatibilidad con llamadas anteriores sin líneas revisadas en pantalla.
    public static string Convertir(long pedidoId, string tipoDocumento, string? docNumero,
        long? medioPagoId, string medioPagoNombre, out long ventaId)
        => Convertir(pedidoId, tipoDocumento, docNumero, medioPagoId, medioPagoNombre,
            null, null, null, null, null, out ventaId, null, null, null);

    /// <summary>Conversión revisada en pantalla. Si <paramref name="lineasPantalla"/> viene informado,
    /// se usan; si no, se conservan las líneas guardadas del pedido.</summary>
    /// <param name="emitirBoletaSii">Emite en segundo plano la boleta electrónica.</param>
    public static string Convertir(long pedidoId, string tipoDocumento, string? docNumero,
        long? medioPagoId, string medioPagoNombre,
        List<LineaVenta>? lineasPantalla, string? atencion, string? condiciones, string? validez,
        string? detalle, out long ventaId, long? idCliente = null, string? rutCliente = null,
        string? razonSocial = null, bool emitirBoletaSii = true)
    {
        // ventaId is set before any early return, so it stays 0 on every failure path.
        ventaId = 0;
        if (tipoDocumento != "BOLETA" && tipoDocumento != "FACTURA")
            return "El pedido solo puede convertirse en BOLETA o FACTURA.";

        using var cn = Db.Open();
        var orig = Db.Query(cn, "SELECT * FROM ventas WHERE id = $id", ("$id", pedidoId));
        if (orig.Count == 0) return "No se encontró la Nota/Cot original";
        var p = orig[0];
        // The record is read once here and then reused for every fallback value below. The same
        // conditions are checked again in the UPDATE inside the callback, because the row can
        // change between this read and the sale's creation.
        var estado = EstadoParaConvertir(p);
        if (estado != null) return estado;
        // Only null falls back to the stored RUT. An explicit empty string from the caller is
        // kept, so a FACTURA with rutCliente "" is refused even if the record has a stored RUT.
        var rutFinal = (rutCliente ?? p["rut_cliente"] as string ?? "").Trim();
        if (tipoDocumento == "FACTURA" && rutFinal.Length == 0)
            return "Para facturar, la Nota/Cot necesita un cliente con RUT.";

        // A non-null lineasPantalla is used as is, even when empty: it then fails the count check
        // below instead of falling back to the stored lines. Stored lines take their name from the
        // line's trimmed description, then from the product name. Without a matching product, the
        // code is empty.
        var lineas = lineasPantalla ?? new List<LineaVenta>();
        if (lineasPantalla == null)
        foreach (var d in Db.Query(cn, @"
            SELECT d.producto_id, d.cantidad, d.precio_unitario, d.descuento,
                   COALESCE(NULLIF(TRIM(d.descripcion),''), pr.nombre, '') AS nombre,
                   IFNULL(pr.codigo,'') AS codigo
              FROM ventas_detalles d
              LEFT JOIN productos pr ON pr.id = d.producto_id
             WHERE d.venta_id = $id ORDER BY d.id", ("$id", pedidoId)))
            lineas.Add(new LineaVenta {
                ProductoId = Convert.ToInt64(d["producto_id"] ?? 0),
                Codigo = d["codigo"] as string ?? "",
                Nombre = d["nombre"] as string ?? "",
                Cantidad = Convert.ToDouble(d["cantidad"] ?? 0),
                PrecioUnitario = Convert.ToDouble(d["precio_unitario"] ?? 0),
                DescuentoPct = Convert.ToDouble(d["descuento"] ?? 0)});
        if (lineas.Count == 0) return "El pedido no tiene líneas que vender.";

        // idCliente is used only when it is greater than 0, so null or 0 falls back to the stored
        // id_cliente. For the text fields, null takes the stored value, while an empty string is
        // passed on as empty.
        var r = VentaService.Finalizar(lineas, tipoDocumento, docNumero ?? "", medioPagoId,
            medioPagoNombre, idCliente > 0 ? idCliente.Value : Convert.ToInt64(p["id_cliente"] ?? 0),
            razonSocial ?? (p["razon_social"] as string ?? ""),
            rutCliente ?? (p["rut_cliente"] as string ?? ""),
            atencion ?? (p["atencion"] as string ?? ""),
            condiciones ?? (p["condiciones"] as string ?? ""),
            validez ?? (p["validez_doc"] as string ?? ""),
            "", null, false,
            // Misma transacción que crea la venta: copia el detalle y cierra el origen.
            (cnTx, nueva) =>
            {
                // Only a null detalle falls back to the source record's detalle.
                Db.Execute(cnTx, "UPDATE ventas SET detalle = $d WHERE id = $v",
                    ("$d", detalle ?? p["detalle"] as string ?? ""), ("$v", nueva));
                // The conditional UPDATE closes the source only if it is still unconverted, not a
                // sale and not voided. Zero affected rows means the record changed after the
                // earlier read, so the callback throws instead of leaving two sales linked to one
                // source.
                if (Db.Execute(cnTx, @"UPDATE ventas SET doc_final_id = $f, estado_documento = $e
                                            WHERE id = $id AND es_venta = 0 AND IFNULL(doc_final_id,0) = 0
                                              AND UPPER(TRIM(IFNULL(estado_documento,''))) <> 'ANULADO'",
                    ("$f", nueva), ("$e", tipoDocumento == "FACTURA" ? "FACTURA" : "BOLETA"), ("$id", pedidoId)) == 0)
                    throw new InvalidOperationException("Esta Nota/Cot ya fue convertida antes (quizás desde otro equipo).");
            },
            // La lista de precio viaja desde el pedido original (nota de venta o cotización)
            // hacia la boleta o factura final: lo que se presupuestó con una lista es lo que se
            // factura.
            p.TryGetValue("lista_precio_id", out var listaObj) && listaObj is long listaId && listaId > 0 ? listaId : null);

        // On error, ventaId keeps its initial 0 and the message from Finalizar is returned
        // unchanged.
        if (r.Error != null) return r.Error;
        ventaId = r.VentaId;
        var tipoOrigen = p["tipo_documento"] as string ?? "Nota/Cot";
        // The sale is already created at this point, so an audit failure is only logged to
        // Bitacora and the conversion still reports success.
        try
        {
            ConsultaVentaService.Auditar("ventas", "convertir", "venta", ventaId,
                $"{tipoOrigen} N° {p["doc_numero"]} → {tipoDocumento} N° {r.DocNumero}", "info",
                new { origen = pedidoId, tipo_origen = tipoOrigen, doc_origen = p["doc_numero"], tipo_final = tipoDocumento, doc_final = r.DocNumero,
                    medio_pago = medioPagoNombre, rut_cliente = rutFinal });
        }
        catch (Exception ex) { Bitacora.Escribir("PedidoService.Convertir auditoría", ex); }
        // La boleta final se emite por Internet en segundo plano. Es opcional.
        if (emitirBoletaSii) BoletaSii.EmitirEnSegundoPlano(ventaId, tipoDocumento);
        return null;
    }

    /// <summary>
    /// Returns the first reason that applies, in this order: already a sale, voided (the check
    /// ignores case and surrounding spaces), already converted. Null means the record can be
    /// converted.
    /// </summary>
    private static string? EstadoParaConvertir(Dictionary<string,object?> p)
    {
        if (Convert.ToInt64(p["es_venta"]) == 1) return "Este documento ya es una venta.";
        if ((p["estado_documento"] as string ?? "").Trim().ToUpperInvariant() == "ANULADO")
            return "No se puede convertir un documento ANULADO.";
        if (Convert.ToInt64(p["doc_final_id"] ?? 0) > 0) return "Esta Nota/Cot ya fue convertida antes.";
        return null;
    }

    /// <summary>
    /// Read-only pre-check using the lines and RUT shown on screen. Unlike Convertir, a null
    /// rutCliente is not replaced by the stored RUT here, so an empty or null RUT blocks a FACTURA.
    /// </summary>
    public static string? AntesDeEmitir(long pedidoId, string tipoDocumento,
        IReadOnlyCollection<LineaVenta> lineas, string? rutCliente)
    {
        if (lineas.Count == 0) return "El documento necesita al menos una línea.";
        using var cn = Db.Open();
        var p = System.Linq.Enumerable.FirstOrDefault(
            Db.Query(cn, "SELECT * FROM ventas WHERE id = $id", ("$id", pedidoId)));
        if (p == null) return "No se encontró la Nota/Cot original";
        var estado = EstadoParaConvertir(p);
        if (estado != null) return estado;
        if (tipoDocumento == "FACTURA" && (rutCliente ?? "").Trim().Length == 0)
            return "Para facturar, la Nota/Cot necesita un cliente con RUT.";
        // Selling requires an open cash shift on this connection, which Convertir does not check
        // itself.
        if (CajaService.Abierta(cn) == null)
            return "No tienes un turno de caja abierto. Abre tu turno para poder vender.";
        // The stock check runs only when the company setting validar_stock is exactly 1.
        if (Db.Scalar<long>(cn, "SELECT validar_stock FROM config_empresa WHERE id = 1") == 1)
        {
            var falta = VentaService.FaltaStock(cn, lineas);
            if (falta != null) return falta;
        }
        return null;
    }

    /// <summary>Cambia el tipo y/o estado de uno o varios documentos SIN convertirlo (flujo libre:
    /// no requiere medio de pago). Estados válidos para este flujo: ANULADO.</summary>
    public static string? CambiarDocumento(IReadOnlyCollection<long> ids, string nuevoTipo, string nuevoEstado)
    {
        if (ids.Count == 0) return "No se recibieron IDs para actualizar";
        // An empty string means "leave unchanged". For example, nuevoTipo "" with nuevoEstado
        // "ANULADO" only voids the records.
        if (nuevoTipo.Length == 0 && nuevoEstado.Length == 0)
            return "No se indicó ningún cambio en tipo o estado";
        if (nuevoTipo.Length > 0 && nuevoTipo != "NOTA DE VENTA" && nuevoTipo != "COTIZACIÓN")
            return "Tipo de documento no válido.";
        if (nuevoEstado.Length > 0 && nuevoEstado != "ANULADO")
            return "Estado no válido.";

        using var cn = Db.Open();

        // No se puede anular un documento que ya fue procesado a boleta o factura.
        if (nuevoEstado == "ANULADO")
        {
            // The whole batch is checked before any write, so one failing id rejects every id in
            // it. Ids that do not exist are skipped, and the later updates match no row for them.
            foreach (var id in ids)
            {
                var ven = Db.Query(cn, "SELECT doc_final_id, estado_documento FROM ventas WHERE id = $id", ("$id", id));
                if (ven.Count == 0) continue;
                var estadoActual = (ven[0]["estado_documento"] as string ?? "").Trim().ToUpperInvariant();
                // A record counts as processed if it is linked through doc_final_id or if its
                // state already names a final document.
                if (Convert.ToInt64(ven[0]["doc_final_id"] ?? 0) > 0 ||
                    estadoActual == "FACTURA" || estadoActual == "BOLETA" ||
                    estadoActual == "FACTURA ELECTRÓNICA" || estadoActual == "FACTURADO")
                    return "No se puede anular un documento que ya fue vinculado a Boleta o Factura.";
                if (estadoActual == "ANULADO") return "No se puede anular: el documento ya está ANULADO.";
            }
        }

        // Type and state changes for all ids are committed together at the end. The es_venta = 0
        // filter means real sales in the batch are left unchanged without any error.
        using var tx = cn.BeginTransaction();
        foreach (var id in ids)
        {
            if (nuevoTipo.Length > 0)
                Db.Execute(cn, "UPDATE ventas SET tipo_documento = $t WHERE id = $id AND es_venta = 0",
                    ("$t", nuevoTipo), ("$id", id));
            if (nuevoEstado.Length > 0)
                Db.Execute(cn, "UPDATE ventas SET estado_documento = $e WHERE id = $id AND es_venta = 0",
                    ("$e", nuevoEstado), ("$id", id));
        }
        tx.Commit();
        return null;
    }
}
