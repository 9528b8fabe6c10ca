/*
 * Builds a production order's timeline at read time from the rows that each process already
 * stored, plus selected audit entries, and turns them into colored, iconed events. One query loads
 * the order header; if it is missing, an empty list comes back and nothing else runs. Then each
 * related table is read in turn: stage times, stage progress, extra costs, stock movements, scrap,
 * lifecycle stamps, invoice, audit actions and the optional advanced-industry tables. Rows whose
 * timestamp does not parse are skipped rather than guessed. The final list is sorted by time, so
 * the order in which sections add events only matters for equal timestamps.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace PrivoRix.Services;

/// <summary>Lo que le pasó a una orden de la industria, en orden cronológico: de dónde salió, quién hizo cada etapa,
/// qué avance hubo y todas las correcciones después de cerrarla. Se arma en vivo de la data que ya grabó cada proceso
/// —no agrega código en los puntos donde se mueven las cosas y siempre cuadra con lo que se ve en el detalle de la orden—
/// y se suman las acciones que quedaron registradas en la auditoría.</summary>
public static class HistorialOrden
{
    /// <summary>
    /// Timestamps are read and parsed with the invariant culture, so parsing does not depend on the
    /// machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // Colores fijos de la línea de tiempo.
    const string Verde = "#2E9E5B", Azul = "#2F7FD8", Ambar = "#D9900A", Rojo = "#D64545", Gris = "#8A8F98", Violeta = "#8E44AD";

    /// <summary>
    /// Shows quantities with thousands grouping and at most three decimals, dropping trailing
    /// zeros: 2.500 becomes 2.5 and 3 stays 3. The grouping and decimal symbols come from the
    /// InvComun.Cl culture, not from Inv.
    /// </summary>
    static string N(double v) => v.ToString("#,##0.###", PrivoRix.ViewModels.InvComun.Cl);

    /// <summary>Una jornada/evento de la orden con su color y su icono del diseño.</summary>
    public sealed record Evento(DateTime Cuando, string Icono, string Color, string Titulo, string Detalle);

    /// <summary>
    /// Returns null for null, DBNull or any text that does not parse, so every caller can use a
    /// single pattern match to skip rows that have no usable moment.
    /// </summary>
    static DateTime? Ts(object? v) => v is null or DBNull ? null :
        (DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d) ? d : null);

    /// <summary>
    /// Opens its own connection and disposes it when the timeline is built.
    /// </summary>
    public static List<Evento> De(long ordenId)
    {
        using var cn = PrivoRix.Data.Db.Open();
        return De(cn, ordenId);
    }

    /// <summary>
    /// Uses the caller's connection and leaves it open. The "$o" parameter is bound to the same
    /// order id in every query below.
    /// </summary>
    public static List<Evento> De(SqliteConnection cn, long ordenId)
    {
        var ev = new List<Evento>();
        var o = PrivoRix.Data.Db.Query(cn, @"SELECT o.numero, o.fecha, o.created_at, o.terminada_en, o.anulada_en, o.estado, o.venta_id,
                                      IFNULL(o.hora_entrega,'') AS hora, IFNULL(o.entregada_en,'') AS entregada_en, IFNULL(o.recibido_por,'') AS recibido_por,
                                      COALESCE(NULLIF(u.nombre_completo,''), u.usuario, '') AS creador, IFNULL(c.razon_social,'') AS cliente
                                 FROM produccion_ordenes o LEFT JOIN usuarios u ON u.id = o.usuario_id LEFT JOIN clientes c ON c.id = o.cliente_id
                                WHERE o.id = $o", ("$o", ordenId)).FirstOrDefault();
        // An unknown order id gives an empty timeline instead of an exception.
        if (o is null) return ev;
        var num = Convert.ToInt64(o["numero"]);
        // The creation event exists only when created_at parses. The order's planned date is not
        // used as a fallback.
        if (Ts(o["created_at"]) is { } cre)
        {
            // For example, a planned date with hora "10:30" gives "para el dd-MM-yyyy a las
            // 10:30". With no parsable fecha the whole part is empty, and an empty hora just drops
            // the time.
            var k = Ts(o["fecha"]) is { } f ? $"para el {f:dd-MM-yyyy}" + (Convert.ToString(o["hora"]) is { Length: > 0 } h ? " a las " + h : "") : "";
            var creador = Convert.ToString(o["creador"]) ?? "";
            // Empty parts are filtered out before joining with " · ". An empty client becomes
            // "Local (stock propio)", so the detail is never blank.
            ev.Add(new Evento(cre, "IconAgregar", Azul, "Orden creada",
                string.Join(" · ", new[] { k, Convert.ToString(o["cliente"]) is { Length: > 0 } cl ? cl : "Local (stock propio)", creador.Length > 0 ? "por " + creador : "" }.Where(x => x.Length > 0))));
        }

        // ── Cada tiempo de trabajo por etapa: quién empezó y quién la dejó. ─────
        var etapas = FabricaService.Etapas(cn, false).ToDictionary(e => e.Id);
        // Each work-time row can add two events: a start at inicio and a stop at fin. An open
        // session with no fin only adds the start.
        foreach (var t in PrivoRix.Data.Db.Query(cn, @"SELECT t.etapa_id, IFNULL(op.nombre,'') AS operario, t.inicio, t.fin, t.minutos, t.costo_hora
                                           FROM fabrica_tiempos t LEFT JOIN fabrica_operarios op ON op.id = t.operario_id
                                          WHERE t.orden_id = $o ORDER BY t.inicio", ("$o", ordenId)))
        {
            // Times tied to a stage missing from the stage dictionary still appear, using "una
            // etapa", a default icon and blue.
            var e = etapas.TryGetValue(Convert.ToInt64(t["etapa_id"]), out var et) ? et : null;
            var nombreE = e?.Nombre ?? "una etapa";
            var icoE = e?.Icono ?? "AccEmpezar";
            var colE = e?.Color ?? Azul;
            var quien = Convert.ToString(t["operario"]) ?? "";
            if (Ts(t["inicio"]) is { } ini)
                ev.Add(new Evento(ini, icoE, colE, $"{quien} empezó {nombreE}", ""));
            if (Ts(t["fin"]) is { } fin)
            {
                var min = Convert.ToDouble(t["minutos"] ?? 0d);
                // Labor cost is minutes converted to hours times the hourly rate, rounded to a
                // whole amount. For example, 90 min at 5000 per hour gives 7500. Math.Round's
                // default rounds halves to the even number, so 757.5 becomes 758.
                var costo = Math.Round(min / 60d * Convert.ToDouble(t["costo_hora"] ?? 0d));
                // The cost is appended only when it rounds above zero. A session without a rate
                // still shows its duration.
                ev.Add(new Evento(fin, "AccPausar", Gris, $"{quien} dejó {nombreE}",
                    FabricaService.Duracion(min) + (costo > 0 ? " · $" + PrivoRix.ViewModels.InvComun.N0(costo) + " de mano de obra" : "")));
            }
        }
        foreach (var a in PrivoRix.Data.Db.Query(cn, "SELECT etapa_id, estado, fin, updated_at FROM fabrica_avance WHERE orden_id = $o", ("$o", ordenId)))
        {
            var estado = Convert.ToString(a["estado"]) ?? "";
            // Only finished or skipped stages make an event. Other progress states are ignored
            // here.
            if (estado is not ("TERMINADA" or "SALTADA")) continue;
            // Uses the stage's end time, or the row's last update when there is none. Rows with
            // neither are dropped.
            if ((Ts(a["fin"]) ?? Ts(a["updated_at"])) is not { } cuando) continue;
            var e = etapas.TryGetValue(Convert.ToInt64(a["etapa_id"]), out var et) ? et : null;
            ev.Add(estado == "TERMINADA"
                ? new Evento(cuando, "AccTerminar", e?.Color ?? Verde, $"Etapa «{e?.Nombre}» terminada", "")
                : new Evento(cuando, "AccSaltar", Gris, $"Etapa «{e?.Nombre}» saltada", "La orden no pasa por esta etapa"));
        }

        // ── Otros costos cargados a la orden. ───────────────────────────────────
        foreach (var c in PrivoRix.Data.Db.Query(cn, "SELECT concepto, monto, fecha, created_at FROM fabrica_otros_costos WHERE orden_id = $o", ("$o", ordenId)))
        {
            // Prefers the moment the cost was entered over its stated date, so the event sits
            // where it was actually recorded.
            if ((Ts(c["created_at"]) ?? Ts(c["fecha"])) is not { } cu) continue;
            ev.Add(new Evento(cu, "IconDinero", Violeta, $"Otro costo: {Convert.ToString(c["concepto"])}", "$" + PrivoRix.ViewModels.InvComun.N0(Convert.ToDouble(c["monto"]))));
        }

        // ── Lo que entró y salió del stock con esta orden (producción / consumo que generó). ──
        foreach (var g in PrivoRix.Data.Db.Query(cn, @"SELECT m.fecha, m.tipo, m.entrada, m.salida, IFNULL(p.nombre,'') AS producto,
                                         COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                    FROM inventario_movimientos m LEFT JOIN productos p ON p.id = m.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                                   WHERE m.doc_ref_tipo = 'PRODUCCION' AND m.doc_ref_id = $o ORDER BY m.fecha, m.id", ("$o", ordenId))
                     .GroupBy(m => (Convert.ToString(m["fecha"]) ?? "", Convert.ToString(m["tipo"]) ?? "")))
        {
            // Movements are grouped by their exact fecha text and tipo. All lines posted with the
            // same timestamp and type become at most one "in" event and one "out" event, instead
            // of one per product.
            if (Ts(g.Key.Item1) is not { } cu) continue;
            // A row is classified by which column is positive. A row with both entrada and salida
            // above zero would be listed in both events.
            var ent = g.Where(m => Convert.ToDouble(m["entrada"]) > 0).ToList();
            var sal = g.Where(m => Convert.ToDouble(m["salida"]) > 0).ToList();
            if (ent.Count > 0)
                ev.Add(new Evento(cu, "IconInventario", Verde, "Entró al stock (lo producido)", Renglones(ent, "entrada")));
            if (sal.Count > 0)
                ev.Add(new Evento(cu, "IconInventario", Ambar, $"Salieron del stock {sal.Count} insumo(s)", Renglones(sal, "salida")));
        }

        // ── Mermas registradas desde esta orden. ────────────────────────────────
        foreach (var m in PrivoRix.Data.Db.Query(cn, @"SELECT m.cantidad, m.motivo, m.estado, m.created_at, IFNULL(p.nombre,'') AS producto
                                           FROM produccion_mermas m LEFT JOIN productos p ON p.id = m.producto_id WHERE m.orden_id = $o", ("$o", ordenId)))
        {
            if (Ts(m["created_at"]) is not { } cu) continue;
            // Cancelled scrap still shows, marked "(anulada)", so the timeline keeps the record of
            // what was entered.
            ev.Add(new Evento(cu, "IconAlerta", Rojo, "Merma" + (Convert.ToString(m["estado"]) == "ANULADA" ? " (anulada)" : ""),
                $"{m["producto"]} {N(Convert.ToDouble(m["cantidad"]))} · {MermasService.NombreMotivo(Convert.ToString(m["motivo"]))}"));
        }

        // Lifecycle stamps on the order itself: finished, delivered, invoiced and cancelled. Each
        // is added only when its timestamp parses.
        var terminada = Ts(o["terminada_en"]);
        if (terminada is { } ter) ev.Add(new Evento(ter, "AccOrden", Verde, "Orden terminada", "Se registró lo producido"));
        if (Ts(o["entregada_en"]) is { } entrega)
            ev.Add(new Evento(entrega, "IconCamion", Azul, "Entregada", Convert.ToString(o["recibido_por"]) is { Length: > 0 } rec ? "Recibió " + rec : ""));
        // The sale link is checked for both null and DBNull before querying, so orders never
        // invoiced skip the extra query.
        if (o["venta_id"] is not null and not DBNull)
        {
            var v = PrivoRix.Data.Db.Query(cn, "SELECT fecha, tipo_documento, doc_numero, total FROM ventas WHERE id = $v", ("$v", o["venta_id"])).FirstOrDefault();
            // No invoice event is added if the linked sale row is gone or its date does not parse.
            if (v is not null && Ts(v["fecha"]) is { } fa)
                ev.Add(new Evento(fa, "IconDocumentoOk", Verde, "Facturada",
                    $"{DespachoService.DocTexto(Convert.ToString(v["tipo_documento"]) ?? "")} N° {v["doc_numero"]} · ${PrivoRix.ViewModels.InvComun.N0(Convert.ToDouble(v["total"]))}"));
        }
        if (Ts(o["anulada_en"]) is { } an) ev.Add(new Evento(an, "IconAnular", Rojo, "Orden anulada", ""));

        // ── Acciones registradas en la auditoría: ediciones, correcciones y entregas que se deshicieron. ──
        var renglon = new Dictionary<string, (string T, string I, string C)>
        {
            // Maps audit action codes to title, icon and color. Any action not listed here is left
            // off the timeline.
            ["editar"] = ("Orden editada", "IconEditar", Azul),
            ["corregir_produccion"] = ("Se corrigió lo producido", "IconEditar", Ambar),
            ["deshacer_entrega"] = ("Se deshizo la entrega", "IconAnular", Ambar),
            ["ajustar_entrega"] = ("Se ajustó la entrega", "IconEditar", Ambar)
        };
        // Only audit rows for the 'orden_produccion' entity with this id are read. The referencia
        // text and the user name become the detail.
        foreach (var a in PrivoRix.Data.Db.Query(cn, @"SELECT created_at, accion, IFNULL(usuario_nombre,'') AS quien, IFNULL(referencia,'') AS ref
                                           FROM auditoria_eventos WHERE entidad = 'orden_produccion' AND entidad_id = $o", ("$o", ordenId)))
        {
            // An unknown action is skipped before its timestamp is even parsed.
            if (!renglon.TryGetValue(Convert.ToString(a["accion"]) ?? "", out var r)) continue;
            if (Ts(a["created_at"]) is not { } cre2) continue;
            ev.Add(new Evento(cre2, r.I, r.C, r.T, string.Join(" · ", new[] { Convert.ToString(a["ref"]) ?? "", Convert.ToString(a["quien"]) is { Length: > 0 } q ? "por " + q : "" }.Where(x => x.Length > 0))));
        }

        // ── Industria Pro: tareas paso a paso (con quién y cuándo), calidad y no conformidades, subcontratos. ──
        try
        {
            // These four sources share one try block. If any query throws, the exception goes to
            // Bitacora.Escribir and the rest of this block is skipped. Events already added,
            // including those from earlier loops in the block, are kept, so the basic timeline is
            // still returned.
            foreach (var t in PrivoRix.Data.Db.Query(cn, @"SELECT h.hecha_en, t.nombre, IFNULL(p.nombre,'') AS padre, IFNULL(e.nombre,'') AS etapa,
                                                    COALESCE(op.nombre, NULLIF(u.nombre_completo,''), u.usuario, '') AS quien
                                               FROM fabrica_tareas_hechas h JOIN fabrica_tareas t ON t.id = h.tarea_id LEFT JOIN fabrica_tareas p ON p.id = t.padre_id
                                               LEFT JOIN fabrica_etapas e ON e.id = t.etapa_id LEFT JOIN fabrica_operarios op ON op.id = h.operario_id
                                               LEFT JOIN usuarios u ON u.id = h.usuario_id WHERE h.orden_id = $o", ("$o", ordenId)))
            {
                // Each completed task shows its stage, its parent task and who did it. The
                // operator name wins over the user account, and the account's full name over its
                // login.
                if (Ts(t["hecha_en"]) is not { } cu) continue;
                ev.Add(new Evento(cu, "IconOk", Verde, $"✓ {Convert.ToString(t["nombre"])}",
                    string.Join(" · ", new[] { Convert.ToString(t["etapa"]) ?? "", Convert.ToString(t["padre"]) ?? "", Convert.ToString(t["quien"]) ?? "" }.Where(x => x.Length > 0))));
            }
            foreach (var i in PrivoRix.Data.Db.Query(cn, @"SELECT i.fecha, i.valor, i.aprobado, i.observacion, p.nombre, p.unidad, p.tipo FROM fabrica_inspecciones i
                                               JOIN fabrica_calidad_puntos p ON p.id = i.punto_id WHERE i.orden_id = $o", ("$o", ordenId)))
            {
                if (Ts(i["fecha"]) is not { } fa) continue;
                // Only an aprobado value of exactly 1 counts as approved. Anything else is shown
                // as rejected, in red.
                var ok = Convert.ToInt64(i["aprobado"]) == 1;
                // MEDIDA points show the measured value and unit, for example "12.5 mm". Other
                // point types show "sí" or "no" from the approval flag.
                var val = Convert.ToString(i["tipo"]) == "MEDIDA" && i["valor"] is not null ? $"{N(Convert.ToDouble(i["valor"]))} {i["unidad"]}".Trim() : (ok ? "sí" : "no");
                ev.Add(new Evento(fa, "IconEscudoOk", ok ? Verde : Rojo, $"Control de calidad: {i["nombre"]}", val + " · " + (ok ? "aprobado" : "rechazado") + (Convert.ToString(i["observacion"]) is { Length: > 0 } obs ? " · " + obs : "")));
            }
            foreach (var n in PrivoRix.Data.Db.Query(cn, "SELECT fecha, motivo, cantidad, accion, estado FROM fabrica_no_conformidades WHERE orden_id = $o", ("$o", ordenId)))
            {
                if (Ts(n["fecha"]) is not { } fa) continue;
                // The action and status are shown lowercased in the detail after the quantity.
                ev.Add(new Evento(fa, "IconAlerta", Rojo, "No conformidad: " + Convert.ToString(n["motivo"]), $"{N(Convert.ToDouble(n["cantidad"]))} · {Convert.ToString(n["accion"])?.ToLowerInvariant()} · {Convert.ToString(n["estado"])?.ToLowerInvariant()}"));
            }
            // Each subcontract adds a send event. A return event is added only when a received
            // date exists.
            foreach (var sub in SubcontratosService.DeOrden(cn, ordenId))
            {
                ev.Add(new Evento(sub.Enviado, "IconCamion", Violeta, $"Enviada a {sub.Proveedor} ({sub.Etapa})",
                    $"vuelve el {sub.Comprometido:dd-MM-yyyy}" + (sub.Costo > 0 ? $" · ${PrivoRix.ViewModels.InvComun.N0(sub.Costo)}" : "") + (sub.Documento.Length > 0 ? $" · guía {sub.Documento}" : "")));
                // A late return is amber and shows the gap in calendar days between received and
                // committed dates, ignoring the time of day. Received three days after the
                // committed day reads "3 día(s) después de lo comprometido".
                if (sub.Recibido is { } rc)
                    ev.Add(new Evento(rc, "IconCamion", sub.Atrasado(rc) ? Ambar : Verde,
                        $"Volvió de {sub.Proveedor} ({sub.Etapa})",
                        (sub.Atrasado(rc) ? $"{(rc.Date - sub.Comprometido.Date).TotalDays:0} día(s) después de lo comprometido" : "a tiempo") +
                        (sub.Observacion.Length > 0 ? " · " + sub.Observacion : "")));
            }
        }
        catch (Exception ex) { Bitacora.Escribir("HistorialOrden industria", ex); }

        // OrderBy is a stable sort, so events with the same timestamp keep the order in which the
        // sections above added them.
        return ev.OrderBy(e => e.Cuando).ToList();
    }

    // ── Cada movimiento de stock que quedó con la orden: producto, cantidad y unidad. ──
    internal static string Renglones(IEnumerable<Dictionary<string, object?>> l, string col) =>
        string.Join(" · ", l.Select(m => $"{m["producto"]} {N(Convert.ToDouble(m[col]))} {m["unidad"]}".Trim()));
}
