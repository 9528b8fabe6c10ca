using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Obras — estados de pago.
///
/// Cada estado de pago es una foto de las líneas del presupuesto (cantidad y precio) y de cuánto
/// avance se le cargó a cada una en su período, con su estado, su factura y sus archivos adjuntos.
/// </summary>
public static partial class ObrasService
{
    // ── Estados de pago / reportes ────────────────────────────

    private static List<EstadoPago> EstadosPago(SqliteConnection cn, long obraId)
    {
        var det = Db.Query(cn, @"SELECT d.*, p.item, p.descripcion, p.unidad, p.cantidad FROM obra_ep_detalle d JOIN obra_partidas p ON p.id = d.partida_id
                                  JOIN obra_estados_pago e ON e.id = d.ep_id WHERE e.obra_id = $o ORDER BY p.es_adicional, p.orden, p.id",
                ("$o", obraId))
            .GroupBy(r => Convert.ToInt64(r["ep_id"]))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<LineaEp>)g.OrderBy(r => ClaveItem(Convert.ToString(r["item"])), StringComparer.Ordinal)
                .Select(r => new LineaEp(Convert.ToInt64(r["partida_id"]), Convert.ToString(r["item"]) ?? "", Convert.ToString(r["descripcion"]) ?? "",
                    Convert.ToString(r["unidad"]) ?? "", Convert.ToDouble(r["cantidad"]), Convert.ToDouble(r["precio_unit"]),
                    Convert.ToDouble(r["cant_anterior"]), Convert.ToDouble(r["cant_periodo"]))).ToList());
        // venta_vigente is set only when the linked sale exists, is not marked ANULADO (case and
        // spaces ignored) and is not deleted. So an invoice that was voided or sent to the bin
        // leaves the statement uninvoiced.
        return Db.Query(cn, @"SELECT e.*, CASE WHEN v.id IS NOT NULL AND UPPER(TRIM(IFNULL(v.estado_documento,''))) <> 'ANULADO' AND IFNULL(v.borrado,0) = 0
                                              THEN v.id END AS venta_vigente,
                                     IFNULL(v.estado_pago,'') AS venta_pago, IFNULL(v.doc_numero,'') AS venta_folio,
                                     (SELECT COUNT(*) FROM obra_ep_adjuntos x WHERE x.ep_id = e.id) AS adjuntos
                                FROM obra_estados_pago e LEFT JOIN ventas v ON v.id = e.venta_id
                               WHERE e.obra_id = $o ORDER BY e.numero DESC", ("$o", obraId))
            .Select(r =>
            {
                var id = Convert.ToInt64(r["id"]);
                // Null means no live sale. The payment status shown is then blank, even when the
                // joined sale has one.
                var vid = r["venta_vigente"] == null ? (long?)null : Convert.ToInt64(r["venta_vigente"]);
                // La venta trae su número; si no estuviera (caso raro) se muestra la factura anotada en el estado de pago.
                var folio = vid != null && Convert.ToString(r["venta_folio"]) is { Length: > 0 } vf ? vf : Convert.ToString(r["factura"]);
                // A statement with a date that cannot be read shows today instead.
                return new EstadoPago(id, Convert.ToInt64(r["numero"]), LeerFecha(r["fecha"]) ?? DateTime.Today,
                    Convert.ToString(r["estado"]) ?? "", Convert.ToDouble(r["monto"]), Convert.ToDouble(r["retencion"]), Convert.ToDouble(r["anticipo_desc"]),
                    Convert.ToDouble(r["neto"]), Convert.ToDouble(r["iva"]), Convert.ToDouble(r["total"]),
                    folio ?? "", LeerFecha(r["fecha_pago"]), Convert.ToString(r["observaciones"]) ?? "",
                    det.GetValueOrDefault(id) ?? [], vid, vid == null ? "" : Convert.ToString(r["venta_pago"])?.Trim().ToUpperInvariant() ?? "", Convert.ToString(r["forma_pago"]) ?? "",
                    Convert.ToInt32(r["adjuntos"] ?? 0L));
            }).ToList();
    }

    /// <summary>
    /// Anula un estado de pago: el siguiente puede cubrir el mismo período. Solo se permite en el
    /// último vigente (anular uno de en medio movería los números de los siguientes) y nunca si ya
    /// tiene su factura — esa se anula primero en Consulta Venta.
    /// </summary>
    public static string? AnularEstadoPago(long epId, string motivo) => AnularEstadoPago(epId, motivo, auditar: true);

    /// <summary>Núcleo de <see cref="AnularEstadoPago(long,string)"/>; <paramref name="auditar"/> en falso cuando quien llama deja su propia auditoría (no anotarlo dos veces).</summary>
    private static string? AnularEstadoPago(long epId, string motivo, bool auditar)
    {
        if ((motivo ?? "").Trim().Length < 5) return "Explica el motivo (al menos 5 letras): queda en la auditoría.";
        using var cn = Db.Open();
        var ep = Db.Query(cn, "SELECT obra_id, numero, estado FROM obra_estados_pago WHERE id = $i", ("$i", epId)).FirstOrDefault();
        if (ep == null) return "El estado de pago no existe.";
        // An already voided statement is rejected before the other checks, so voiding twice never
        // appends a second reason.
        if (Convert.ToString(ep["estado"]) == "ANULADO") return "Ya está anulado.";
        var obraId = Convert.ToInt64(ep["obra_id"]);
        // Refuses when any statement of the same job with a higher number is still live. Only the
        // last live one can be voided, so the numbering of the others does not shift.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM obra_estados_pago WHERE obra_id = $o AND estado <> 'ANULADO' AND numero > $n", ("$o", obraId), ("$n", ep["numero"]!)) > 0)
            return "Solo se puede anular el último estado de pago vigente.";
        // Facturado = venta VIGENTE real: una venta anulada o en la papelera ya no lo bloquea.
        if (EstadosPago(cn, obraId).Any(x => x.Id == epId && x.Facturado))
            return "Este estado de pago ya está facturado: anula primero su factura en Consulta Venta.";
        // The reason is appended to the existing observations. trim drops the leading separator
        // space when the observations were empty.
        Db.Execute(cn, "UPDATE obra_estados_pago SET estado = 'ANULADO', observaciones = trim(observaciones || ' · Anulado: ' || $m), updated_at = datetime('now','localtime') WHERE id = $i",
            ("$m", motivo.Trim()), ("$i", epId));
        if (auditar)
            AuditarEp(epId, "anular_estado_pago", $"Estado de pago N° {ep["numero"]} anulado: {motivo.Trim()}", "warning");
        return null;
    }

    /// <summary>Registra el COBRO de un estado de pago NO facturado: se marca PAGADO, con su fecha y factura.</summary>
    public static string? MarcarPagado(long epId, DateTime fechaPago, string factura) => MarcarPagado(epId, fechaPago, factura, "");

    /// <summary>Igual que <see cref="MarcarPagado(long,DateTime,string)"/>, registrando además el medio de pago.</summary>
    public static string? MarcarPagado(long epId, DateTime fechaPago, string factura, string formaPago)
    {
        using var cn = Db.Open();
        // When the id does not exist, the obra id returned here is the one Db.Scalar yields for no
        // row. In that case the invoiced check finds nothing and the guarded UPDATE below reports
        // the error.
        var obraId = Db.Scalar<long>(cn, "SELECT obra_id FROM obra_estados_pago WHERE id = $i", ("$i", epId));
        if (EstadosPago(cn, obraId).Any(x => x.Id == epId && x.Facturado))
            return "Este estado de pago está facturado: su pago se registra en Consulta Venta o Cobranza (así cuadra la caja).";
        // The WHERE on estado = 'EMITIDO' makes this a guarded transition. Zero rows affected
        // means the statement was not issued, and that becomes the error. An empty invoice keeps
        // the one already stored.
        return Db.Execute(cn, @"UPDATE obra_estados_pago SET estado = 'PAGADO', fecha_pago = $f, factura = CASE WHEN $fa <> '' THEN $fa ELSE factura END,
                                 forma_pago = $fp, updated_at = datetime('now','localtime') WHERE id = $i AND estado = 'EMITIDO'",
            ("$f", F(fechaPago)), ("$fa", (factura ?? "").Trim()), ("$fp", (formaPago ?? "").Trim()), ("$i", epId)) == 0
            ? "Solo un estado de pago emitido (no anulado ni ya pagado) se marca como pagado." : null;
    }

    /// <summary>Corrige la referencia de factura escrita en un estado de pago, manteniendo intacta su foto financiera.</summary>
    public static void FijarFactura(long epId, string factura)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE obra_estados_pago SET factura = $f, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", (factura ?? "").Trim()), ("$i", epId));
    }

    /// <summary>Formas de pago disponibles: la maestra de Medios de Pago más las habituales, sin repetir.</summary>
    public static List<string> FormasPago()
    {
        using var cn = Db.Open();
        var tipos = Db.Query(cn, "SELECT tipo FROM medios_de_pago WHERE activado = 1 ORDER BY id")
            .Select(r => (Convert.ToString(r["tipo"]) ?? "").Trim()).Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The usual methods are appended after the active master entries, keeping the master
        // order. Comparison ignores case, so "cheque" in the master suppresses "Cheque".
        foreach (var extra in new[] { "Transferencia", "Cheque", "Vale vista", "Efectivo" })
            if (!tipos.Any(x => string.Equals(x, extra, StringComparison.OrdinalIgnoreCase))) tipos.Add(extra);
        return tipos;
    }

    /// <summary>Obra/número/estado/código de un estado de pago: lo que comparten todas sus operaciones y su auditoría.</summary>
    private static (long ObraId, string Codigo, long Numero, string Estado)? CabeceraEp(SqliteConnection cn, long epId)
    {
        var r = Db.Query(cn, "SELECT e.obra_id, e.numero, e.estado, o.codigo FROM obra_estados_pago e JOIN obras o ON o.id = e.obra_id WHERE e.id = $i", ("$i", epId)).FirstOrDefault();
        return r == null ? null
            : (Convert.ToInt64(r["obra_id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToInt64(r["numero"]), Convert.ToString(r["estado"]) ?? "");
    }

    private static void AuditarEp(long epId, string accion, string referencia, string severidad, object? datos = null)
        => ConsultaVentaService.Auditar("obras", accion, "estado_pago", epId, referencia, severidad, datos);

    /// <summary>
    /// Any state other than PAGADO or ANULADO is shown as issued.
    /// </summary>
    public static string NombreEstadoEp(string estado) => estado switch { "PAGADO" => "Pagado", "ANULADO" => "Anulado", _ => "Emitido" };

    /// <summary>
    /// Lleva un estado de pago a otro estado, conservando la foto financiera. Pide solo los datos que
    /// cada paso necesita. Devuelve el error, o null si quedó.
    /// </summary>
    public static string? CambiarEstadoEp(long epId, string nuevo, string motivo, DateTime? fechaPago = null, string formaPago = "")
    {
        nuevo = (nuevo ?? "").Trim().ToUpperInvariant();
        if (nuevo is not ("EMITIDO" or "PAGADO" or "ANULADO")) return "Elige el estado nuevo.";
        motivo = (motivo ?? "").Trim();
        if (motivo.Length < 5) return "Escribe el motivo (al menos 5 letras): queda en la auditoría.";

        using var cn = Db.Open();
        if (CabeceraEp(cn, epId) is not (var obraId, var codigo, var numero, var actual)) return "El estado de pago no existe.";
        // First cannot fail here, because CabeceraEp has just confirmed the row exists. The
        // snapshot is taken before any change, so later steps can read the original payment data.
        var ep = EstadosPago(cn, obraId).First(x => x.Id == epId);
        // Asking for the current state is an error and leaves no audit entry.
        if (actual == nuevo) return "Ya está " + NombreEstadoEp(nuevo).ToLowerInvariant() + ".";

        string? err = null;
        switch ((actual, nuevo))
        {
            case ("EMITIDO", "PAGADO"):
                if (fechaPago == null) return "Indica la fecha del pago.";
                // Only the date part is compared, so any time later today still counts as today.
                if (fechaPago.Value.Date > DateTime.Today) return "La fecha del pago no puede ser futura.";
                if ((formaPago ?? "").Trim().Length == 0) return "Elige la forma de pago.";
                err = MarcarPagado(epId, fechaPago.Value, "", formaPago);
                break;
            case ("PAGADO", "EMITIDO"):
                if (ep.Facturado)
                    return "Su factura está pagada en Cobranza: para deshacer el pago, anula el abono en Cobranza o Consulta Venta.";
                // Only an uninvoiced statement is reverted here. A payment on an invoiced one
                // belongs to the sale's collection.
                Db.Execute(cn, "UPDATE obra_estados_pago SET estado = 'EMITIDO', fecha_pago = NULL, forma_pago = '', updated_at = datetime('now','localtime') WHERE id = $i", ("$i", epId));
                break;
            case (_, "ANULADO"):
                // Un pagado se anula por el mismo camino que un emitido (mismas reglas): primero vuelve a emitido.
                if (actual == "PAGADO" && !ep.Facturado)
                {
                    // This is the same "latest live statement" rule that AnularEstadoPago checks.
                    // It runs here first, so a refusal comes before the statement's state has been
                    // touched.
                    if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM obra_estados_pago WHERE obra_id = $o AND estado <> 'ANULADO' AND numero > $n", ("$o", obraId), ("$n", numero)) > 0)
                        return "Solo se puede anular el último estado de pago vigente.";
                    // Before voiding, a paid statement goes back to issued, because
                    // AnularEstadoPago applies its rules to an issued statement. This also clears
                    // its payment date and method, which are restored after the void succeeds.
                    Db.Execute(cn, "UPDATE obra_estados_pago SET estado = 'EMITIDO', fecha_pago = NULL, forma_pago = '' WHERE id = $i", ("$i", epId));
                }
                // Auditing is off here because the change is recorded once at the end of
                // CambiarEstadoEp, with the from and to states.
                err = AnularEstadoPago(epId, motivo, auditar: false);
                // Estaba pagado: queda anulado, pero conserva la fecha y la forma de su pago.
                if (err == null && actual == "PAGADO")
                    Db.Execute(cn, "UPDATE obra_estados_pago SET fecha_pago = $f, forma_pago = $fp WHERE id = $i", ("$f", ep.FechaPago is { } pagadoEl ? F(pagadoEl) : null), ("$fp", ep.FormaPago), ("$i", epId));
                break;
            case ("ANULADO", "EMITIDO"):
                // Revivirlo exige que el período siga libre y el avance siga ahí; si no, se queda cerrado.
                if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM obra_estados_pago WHERE obra_id = $o AND estado <> 'ANULADO' AND numero > $n", ("$o", obraId), ("$n", numero)) > 0)
                    return "Hay un estado de pago posterior vigente: este ya no se puede volver a contar.";
                foreach (var l in ep.Lineas)
                {
                    var avance = Db.Scalar<double>(cn, "SELECT IFNULL(SUM(cantidad),0) FROM obra_avances WHERE partida_id = $p", ("$p", l.PartidaId));
                    // Passes only if what is already charged plus this statement's period quantity
                    // still fits inside the recorded progress. The 1e-9 absorbs floating-point
                    // rounding in the sums. Example: progress 10, charged 7, period 3 gives 10 ≤
                    // 10, so it passes; with period 3.5 it fails.
                    if (Cobrado(cn, l.PartidaId) + l.Periodo > avance + 1e-9)
                        return $"«{l.Descripcion}» ya no tiene avance para cubrirlo: revisa el avance antes de volver a contarlo.";
                }
                Db.Execute(cn, "UPDATE obra_estados_pago SET estado = 'EMITIDO', updated_at = datetime('now','localtime') WHERE id = $i", ("$i", epId));
                break;
            default:
                return $"No se puede pasar de {NombreEstadoEp(actual).ToLowerInvariant()} a {NombreEstadoEp(nuevo).ToLowerInvariant()}.";
        }
        if (err != null) return err;
        AuditarEp(epId, "estado_pago_cambio", $"Obra {codigo} · estado de pago N° {numero}: {NombreEstadoEp(actual)} → {NombreEstadoEp(nuevo)}. Motivo: {motivo}", "warning",
            new { obra = codigo, numero, desde = actual, hacia = nuevo, motivo, fecha = fechaPago?.ToString("yyyy-MM-dd"), forma_pago = formaPago });
        return null;
    }

    public static List<AdjuntoEp> AdjuntosEp(long epId)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT a.id, a.nombre, a.tamano, a.created_at, IFNULL(u.usuario,'') AS autor FROM obra_ep_adjuntos a
                                LEFT JOIN usuarios u ON u.id = a.usuario_id WHERE a.ep_id = $e ORDER BY a.id", ("$e", epId))
            .Select(r => new AdjuntoEp(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "", Convert.ToInt64(r["tamano"]),
                DateTime.TryParse(Convert.ToString(r["created_at"]), out var c) ? c : DateTime.Today, Convert.ToString(r["autor"]) ?? "")).ToList();
    }

    public static string? AdjuntarEp(long epId, string nombre, byte[] datos)
    {
        if (datos.Length == 0) return "El archivo está vacío.";
        // Size checks come before opening the connection, so a rejected file never touches the
        // database.
        if (datos.Length > AdjuntoEpMaxBytes) return "El archivo pesa más de 8 MB: achícalo antes de adjuntarlo.";
        // GetFileName keeps only the file name and drops any directory part. An empty result falls
        // back to "documento".
        nombre = Path.GetFileName((nombre ?? "").Trim());
        if (nombre.Length == 0) nombre = "documento";
        using var cn = Db.Open();
        if (CabeceraEp(cn, epId) is not (_, var codigo, var numero, _)) return "El estado de pago no existe.";
        Db.Execute(cn, "INSERT INTO obra_ep_adjuntos (ep_id, nombre, datos, tamano, usuario_id) VALUES ($e, $n, $d, $t, $u)",
            ("$e", epId), ("$n", nombre), ("$d", datos), ("$t", (long)datos.Length), ("$u", Usuario));
        AuditarEp(epId, "estado_pago_adjunto", $"Obra {codigo} · estado de pago N° {numero}: se adjuntó «{nombre}»", "info");
        return null;
    }

    public static (string Nombre, byte[] Datos)? AdjuntoEpDatos(long adjuntoId)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, "SELECT nombre, datos FROM obra_ep_adjuntos WHERE id = $i", ("$i", adjuntoId)).FirstOrDefault();
        // Returns null when the row is missing or the stored data is not a byte array.
        return r?["datos"] is byte[] d ? (Convert.ToString(r["nombre"]) ?? "documento", d) : null;
    }

    public static string? QuitarAdjuntoEp(long adjuntoId)
    {
        using var cn = Db.Open();
        var d = Db.Query(cn, "SELECT ep_id, nombre FROM obra_ep_adjuntos WHERE id = $i", ("$i", adjuntoId)).FirstOrDefault();
        if (d == null) return "El documento ya no está.";
        var epId = Convert.ToInt64(d["ep_id"]);
        // The name was read before deleting so the audit entry can mention it.
        Db.Execute(cn, "DELETE FROM obra_ep_adjuntos WHERE id = $i", ("$i", adjuntoId));
        // The removal is audited only if the statement header can still be read.
        if (CabeceraEp(cn, epId) is (_, var codigo, var numero, _))
            AuditarEp(epId, "estado_pago_adjunto_quitado", $"Obra {codigo} · estado de pago N° {numero}: se quitó «{d["nombre"]}»", "warning");
        return null;
    }

    /// <summary>Deja anotado en la auditoría que se abrió una nota de crédito/débito sobre la factura del estado de pago.</summary>
    public static void RegistrarIntencionNota(long epId, int tipoNota)
    {
        // Only types 56 and 61 are recorded; any other type is ignored. 61 is logged as a credit
        // note and 56 as a debit note.
        if (tipoNota is not (56 or 61)) return;
        using var cn = Db.Open();
        if (CabeceraEp(cn, epId) is not (_, var codigo, var numero, _)) return;
        AuditarEp(epId, "estado_pago_nota", $"Obra {codigo} · estado de pago N° {numero}: se abrió la {(tipoNota == 61 ? "nota de crédito" : "nota de débito")} de su factura en el SII", "info");
    }
}
