using PrivoRix.ViewModels;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

public static partial class TerrenoService
{
    // ---------- Requisición de materiales (campo → despensa → operaciones → compra) ----------

    /// <summary>Anota un pedido de materiales: cabecera, líneas y el primer paso de la cadena
    /// histórica. Las líneas se agrupan por material sumando cantidades. Devuelve (id, número,
    /// error).</summary>
    /// <summary>«delOperario»: lo pide quien está parado en la obra (app del celular) — queda
    /// en estado SOLICITADA para que Despensa apruebe los que hace falta. Las demás entran a
    /// EN_OPERACIONES (las anota Despensa, o el jefe de operaciones en la app).</summary>
    /// <summary>Cada línea puede traer su obra (misma petición de materiales → un código de
    /// requisición distinto por obra); esta obra es la de toda la petición.</summary>
    public static (long Id, long Numero, string? Error) CrearRequisicion(DateTime fecha, DateTime? requerida,
        long? obraId, long? solicitanteId, string observacion,
        IReadOnlyList<(long? ProductoId, string Descripcion, double Qty, string Proveedor)> lineas,
        bool delOperario = false, IReadOnlyDictionary<int, long> obraPorLinea = null)
    {
        // A line counts only if its quantity is positive and it has either a product id or a
        // non-blank description. The rest are dropped without a message.
        var lineasValidas = lineas.Select((l, i) => (l.ProductoId, l.Descripcion, l.Qty, l.Proveedor, Idx: i))
            .Where(l => l.Qty > 0 && (l.ProductoId.HasValue && l.ProductoId! > 0 || (l.Descripcion ?? "").Trim().Length > 0)).ToList();
        if (lineasValidas.Count == 0) return (0, 0, "La requisición no pide nada: agrega al menos un material con su cantidad.");
        // Only the dates are compared, so a required date on the same day as the requisition is
        // accepted.
        if (requerida is { } rq0 && rq0.Date < fecha.Date) return (0, 0, "La fecha en que se necesita no puede ser anterior a la de la requisición.");
        using var cn = Db.Open();
        // The obra is checked before the transaction opens. An ANULADA obra is treated as if it no
        // longer existed.
        if (obraId is > 0 && Obra(cn, obraId.Value) is null or { Estado: "ANULADA" }) return (0, 0, "La obra ya no existe.");
        using var tx = cn.BeginTransaction();
        // The number is the current maximum plus 1, taken inside the transaction, so it is 1 on an
        // empty table.
        long numero = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero), 0) + 1 FROM terr_requisiciones");
        var estado = delOperario ? "SOLICITADA" : "EN_OPERACIONES";
        Db.Execute(cn, @"INSERT INTO terr_requisiciones (numero, fecha, fecha_requerida, obra_id, solicitante_id, observacion, usuario_id, estado)
                         VALUES ($n, $f, $r, $o, $s, $ob, $u, $e)",
            ("$e", estado), ("$n", numero), ("$f", F(fecha)), ("$r", requerida is { } ? F(requerida.Value) : null), ("$o", obraId is > 0 ? obraId : null),
            ("$s", solicitanteId is > 0 ? solicitanteId : null), ("$ob", (observacion ?? "").Trim()), ("$u", Usuario));
        long id = Db.LastInsertId(cn);
        // Each line keeps its original position, which is looked up in obraPorLinea. A position
        // that is not in the dictionary gives 0, meaning no obra of its own.
        long ObraDeLinea(int i) =>
            obraPorLinea != null && obraPorLinea.TryGetValue(i, out var lo) ? lo : 0;
        // Catalog products group by id and obra. Free-text lines group by description,
        // supplier and obra, ignoring case and surrounding spaces.
        foreach (var grupo in lineasValidas.GroupBy(l => l.ProductoId is > 0 ? $"{l.ProductoId}|{ObraDeLinea(l.Idx)}" :
            "<txt>" + (l.Descripcion ?? "").Trim().ToLower() + "|" + (l.Proveedor ?? "").Trim().ToLower() + "|" + ObraDeLinea(l.Idx)))
        {
            var primera = grupo.First();
            var cat = primera.ProductoId is > 0
                ? Db.Query(cn, @"SELECT p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
                                                        WHERE p.id = $p", ("$p", primera.ProductoId)).FirstOrDefault()
                : null;
            // Proveedor: el que se anote en la petición; o, si el material lo trae del
            // maestro, el último que se lo vendió a la empresa (queda como respaldo).
            string prov = grupo.Select(x => (x.Proveedor ?? "").Trim()).FirstOrDefault(x => x.Length > 0) ?? "";
            // When no line names a supplier, the product's most recent seller is used. For free
            // text with no supplier, prov stays empty.
            if (prov.Length == 0 && primera.ProductoId is > 0) prov = ProveedorHabitual(cn, primera.ProductoId!.Value);
            Db.Execute(cn, @"INSERT INTO terr_requisicion_detalle (requisicion_id, producto_id, descripcion, unidad, cantidad, proveedor, obra_id) VALUES ($q, $p, $d, $u, $c, $pv, $ob)",
                ("$ob", ObraDeLinea(primera.Idx) > 0 ? ObraDeLinea(primera.Idx) : null),
                ("$q", id), ("$p", primera.ProductoId is > 0 ? primera.ProductoId : null),
                ("$d", cat != null ? S(cat["nombre"]) : primera.Descripcion.Trim()), ("$u", S(cat?["unidad"])),
                ("$c", Math.Round(grupo.Sum(x => x.Qty), 4)), ("$pv", prov));
        }
        string soli = solicitanteId is > 0 ? Db.Scalar<string>(cn, "SELECT nombre FROM terr_trabajadores WHERE id = $t", ("$t", solicitanteId)) ?? "" : "";
        if (delOperario)
            PasoReq(cn, id, "SOLICITADA", "Pedido desde el teléfono", soli);
        else
        {
            // A SOLICITADA step is added only when a requester name was found. Otherwise the
            // history starts directly at EN_OPERACIONES.
            if (soli.Length > 0) PasoReq(cn, id, "SOLICITADA", "Pedido anotado por Despensa", soli);
            PasoReq(cn, id, "EN_OPERACIONES", "Despensa generó el listado");
        }
        tx.Commit();
        return (id, numero, null);
    }

    /// <summary>Posición de un ítem en una lista de solo lectura.</summary>
    private static int IndiceDe<T>(IReadOnlyList<T> lista, T item)
    {
        // Returns -1 when the item is not found.
        for (int i = 0; i < lista.Count; i++) if (Equals(lista[i], item)) return i;
        return -1;
    }

    /// <summary>El proveedor habitual de un material: el que se lo vendió más recientemente a la empresa.</summary>
    public static string ProveedorHabitual(SqliteConnection cn, long productoId) =>
        (Db.Scalar<string>(cn, @"SELECT f.razon_social_prov FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
                                  WHERE COALESCE(d.producto_id_conciliado, d.producto_id) = $p AND f.razon_social_prov <> ''
                                  ORDER BY f.fecha DESC, f.id DESC LIMIT 1", ("$p", productoId)) ?? "").Trim();

    /// <summary>Despensa valida la requisición y forma el listado para operaciones (pide «Registrar y corregir (oficina)»).</summary>
    public static string? GenerarListadoRequisicion(long id) =>
        Session.HasPerm("terr_editar") ? MoverReq(id, "SOLICITADA", "EN_OPERACIONES", "Despensa generó el listado") : "Generar el listado pide el permiso «Registrar y corregir (oficina)».";

    /// <summary>1er filtro: el gerente de operaciones aprueba la requisición y la pasa al gerente general.</summary>
    public static string? AprobarRequisicionOperaciones(long id, string nota = "") =>
        Session.HasPerm(PermReqOperaciones) ? MoverReq(id, "EN_OPERACIONES", "EN_GERENCIA", nota.Trim().Length > 0 ? nota : "Aprobada por el gerente operativo") : "El primer filtro lo hace quien tiene el permiso «Aprobar requisiciones (gerente operativo)».";

    /// <summary>2º filtro: el gerente general aprueba y, con lo aprobado, se genera una orden de
    /// compra por proveedor, en un clic. Devuelve (números de OC generadas, líneas que no se
    /// pudieron pasar + error).</summary>
    public static (string Ordenes, List<string> Avisos, string? Error) AprobarRequisicionGerencia(long id, string nota = "")
    {
        var avisos = new List<string>();
        if (!Session.HasPerm(PermReqGerencia)) return ("", avisos, "La aprobación final la da quien tiene el permiso «Aprobar requisiciones (gerente general)».");
        Requisicion? q;
        using (var cn = Db.Open()) q = Requisiciones(cn, id: id).FirstOrDefault();
        if (q == null) return ("", avisos, "La requisición ya no existe.");
        if (q.Estado != "EN_GERENCIA") return ("", avisos, "La requisición no está esperando al gerente general.");
        // The state moves to APROBADA before any order is created. If an order fails later, the
        // requisition stays approved and the failure only shows up in avisos.
        string? err = MoverReq(id, "EN_GERENCIA", "APROBADA", nota.Trim().Length > 0 ? nota : "Aprobada por el gerente general");
        if (err != null) return ("", avisos, err);
        // Lo rechazado en el paso O queda cerrado; el resto pasa a «aprobado».
        using (var cn = Db.Open())
            Db.Execute(cn, "UPDATE terr_requisicion_detalle SET estado = 'APROBADO' WHERE requisicion_id = $q AND estado <> 'RECHAZADO'", ("$q", id));

        // Agrupar lo aprobado entre los materiales de esta requisición por proveedor + obra:
        // una sola OC por proveedor y por destino.
        var nros = new List<long>();
        var porOC = new List<(string Prov, long Prod, double Qty, double Costo, long? Obra)>();
        using (var cn = Db.Open())
            foreach (var l in q.Lineas.Where(x => x.ProductoId is > 0 && x.Cantidad > 0 && !x.Rechazado))
            {
                string prov = l.Proveedor.Trim().Length > 0 ? l.Proveedor.Trim() : ProveedorHabitual(cn, l.ProductoId!.Value);
                // Every line with no known supplier falls under the same placeholder name, so all
                // of them end up in one order.
                porOC.Add((prov.Length > 0 ? prov : "Proveedor por definir", l.ProductoId!.Value, l.Cantidad,
                    ProduccionService.CostoNeto(cn, l.ProductoId!.Value), l.ObraId ?? q.ObraId));
            }
        // One order per supplier, ignoring case, and per obra, where 0 means none. The order takes
        // the supplier spelling of the first line in its group.
        foreach (var g in porOC.GroupBy(c => (Prov: c.Prov.ToLowerInvariant(), Obra: c.Obra ?? 0)))
        {
            // The order uses the required date only if it is today or later; otherwise it uses
            // tomorrow. For example, a requisition needed yesterday gets tomorrow's date.
            DateTime entrega = q.Requerida is { } r && r.Date >= DateTime.Today ? r : DateTime.Today.AddDays(1);
            var (oc, nro, e) = OrdenesCompraService.Crear(g.First().Prov, entrega,
                g.Select(c => (c.Prod, c.Qty, c.Costo)).ToList(), $"Petición de materiales N° {q.Numero}");
            // A failed order is reported and skipped, and the other suppliers still get theirs.
            if (e != null) { avisos.Add($"{g.First().Prov}: {e}"); continue; }
            if (g.Key.Obra > 0) OrdenesCompraService.AsignarDestino(oc, g.Key.Obra); // destino por obra acordado
            nros.Add(nro);
        }
        // Lo aprobado que no corresponde a un material del maestro no entra en ninguna orden.
        foreach (var l in q.Lineas.Where(x => (x.ProductoId is null or <= 0) && !x.Rechazado))
            avisos.Add($"«{l.Descripcion}» no está en el maestro de productos: no entra en la orden de compra.");

        string ordenes = string.Join(", ", nros.Select(n => $"N° {n}"));
        using (var cn = Db.Open())
        {
            // The orden list is saved even when it is empty, replacing any earlier value.
            Db.Execute(cn, "UPDATE terr_requisiciones SET ordenes = $o, updated_at = datetime('now','localtime') WHERE id = $i", ("$o", ordenes), ("$i", id));
            // The history step is recorded only if at least one order was created.
            if (nros.Count > 0) PasoReq(cn, id, "APROBADA", $"Orden de compra {ordenes} generada");
        }
        return (ordenes, avisos, null);
    }

    /// <summary>Revisión ítem por ítem (gerente de operaciones en el 1er filtro, general en el
    /// 2º). Lo aprobado pasa al siguiente paso con los proveedores que se anotaron; lo
    /// rechazado vuelve a la despensa con su porqué. Devuelve (nuevo estado, ordenes, avisos,
    /// error).</summary>
    public static (string Estado, string Ordenes, List<string> Avisos, string? Error) RevisarRequisicion(long id,
        IReadOnlyList<(long LineaId, bool Aprueba, string Obs)> decisiones, string observacion = "")
    {
        var avisos = new List<string>();
        Requisicion? q;
        using (var cn = Db.Open()) q = Requisiciones(cn, id: id).FirstOrDefault();
        if (q == null) return ("", "", avisos, "La petición ya no existe.");
        bool esGerente = q.Estado == "EN_GERENCIA";
        if (q.Estado != "EN_OPERACIONES" && !esGerente) return (q.Estado, "", avisos, "La petición no está esperando revisión.");
        if (!Session.HasPerm(esGerente ? PermReqGerencia : PermReqOperaciones))
            return (q.Estado, "", avisos, esGerente ? "La aprobación final la da quien tiene el permiso «Aprobar requisiciones (gerente general)»." : "El primer filtro lo hace quien tiene el permiso «Aprobar requisiciones (gerente operativo)».");

        var lineas = q.Lineas.Where(l => !l.Rechazado).ToList();
        // If one line gets several decisions, the last one wins.
        var dec = decisiones.GroupBy(d => d.LineaId).ToDictionary(g => g.Key, g => g.Last());
        // Rechazar sí exige el porqué — para que Despensa sepa qué se le hizo.
        foreach (var l in lineas)
            if (dec.TryGetValue(l.Id, out var d1) && !d1.Aprueba && (d1.Obs ?? "").Trim().Length < 3)
                return (q.Estado, "", avisos, $"Anota por qué no se aprueba «{l.Descripcion}».");

        // This count is taken from the decisions before any update, and covers only lines that
        // were not already rejected.
        int aprobados = lineas.Count(l => !dec.TryGetValue(l.Id, out var d2) || d2.Aprueba);
        observacion = (observacion ?? "").Trim();
        using (var cn = Db.Open())
        {
            QuienSoy(cn);
            foreach (var l in lineas)
            {
                // When a line has no decision, d3 is the default tuple. Aprueba is then true and
                // Obs is null, which the ?? turns into "".
                bool aprueba = !dec.TryGetValue(l.Id, out var d3) || d3.Aprueba; // sin decisión: se aprueba (lo de siempre)
                // A rejected line always carries text here: the check above already returned if
                // the reason was under 3 characters. The reason is prefixed with the reviewer's
                // role.
                string obs = aprueba ? (d3.Obs ?? "").Trim()
                    : (esGerente ? "Gerente general" : "Gerente de operaciones") + ": " + d3.Obs!.Trim();
                // An empty obs keeps the line's previous note. In the first filter, approved lines
                // go to PENDIENTE; in the second, they go straight to APROBADO.
                Db.Execute(cn, @"UPDATE terr_requisicion_detalle SET estado = $e, obs = CASE WHEN $o = '' THEN obs ELSE $o END WHERE id = $i",
                    ("$e", aprueba ? (esGerente ? "APROBADO" : "PENDIENTE") : "RECHAZADO"), ("$o", obs), ("$i", l.Id));
            }
            Db.Execute(cn, "UPDATE terr_requisiciones SET updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
        }

        int rechazados = lineas.Count - aprobados;
        if (aprobados == 0)
        {
            // Without an observation of at least 3 characters, a generic reason is stored as the
            // motivo.
            string motivo = observacion.Length >= 3 ? observacion : "Ningún material fue aprobado (ver el porqué en cada ítem).";
            string? err = MoverReq(id, q.Estado, "RECHAZADA", motivo, ", motivo = $n");
            // If the move fails, the state that was read is returned, even though the line updates
            // above were already written.
            return (err == null ? "RECHAZADA" : q.Estado, "", avisos, err);
        }
        // Siguiente paso con lo aprobado — y las peticiones nuevas SIEMPRE pasan primero por
        // el de operaciones, aunque el que revise sea el propio gerente general.
        string nota = (rechazados == 0 ? "Aprobada completa" : $"Aprobada en parte: {aprobados} de {lineas.Count} materiales")
            + (observacion.Length > 0 ? " · " + observacion : "");
        if (!esGerente)
        {
            // This moves EN_OPERACIONES to EN_GERENCIA through the same method a direct approval
            // uses, including its permission check.
            string? err1 = AprobarRequisicionOperaciones(id, nota + " por el gerente de operaciones");
            return (err1 == null ? "EN_GERENCIA" : q.Estado, "", avisos, err1);
        }
        // AprobarRequisicionGerencia reads the requisition again, so lines rejected just now are
        // already RECHAZADO and stay out of every order. It also checks the permission and the
        // EN_GERENCIA state once more.
        var (oc, avisos2, err2) = AprobarRequisicionGerencia(id, nota + " por el gerente general");
        return (err2 == null ? "APROBADA" : q.Estado, oc, avisos2, err2);
    }

    /// <summary>El rechazo lleva el motivo — para que Despensa sepa qué se le hizo.</summary>
    public static string? RechazarRequisicion(long id, string motivo)
    {
        motivo = (motivo ?? "").Trim();
        if (motivo.Length < 3) return "Escribe el motivo del rechazo.";
        // A requisition that does not exist reads as "" and falls through to the final message.
        string estado; using (var cn = Db.Open()) estado = Db.Scalar<string>(cn, "SELECT estado FROM terr_requisiciones WHERE id = $i", ("$i", id)) ?? "";
        if (estado == "EN_OPERACIONES" && !Session.HasPerm(PermReqOperaciones)) return "El primer filtro lo hace quien tiene el permiso «Aprobar requisiciones (gerente operativo)».";
        if (estado == "EN_GERENCIA" && !Session.HasPerm(PermReqGerencia)) return "La aprobación final la da quien tiene el permiso «Aprobar requisiciones (gerente general)».";
        // Only the two waiting states can be rejected; MoverReq receives the state read here as
        // the expected one.
        return estado is "EN_OPERACIONES" or "EN_GERENCIA" ? MoverReq(id, estado, "RECHAZADA", motivo, ", motivo = $n") : "Solo se rechaza una requisición que está esperando aprobación.";
    }

    /// <summary>Correo para quien aprueba la petición de materiales
    /// (Terreno → Requisición de materiales): el primer filtro pasó y queda a la espera de
    /// la aprobación del gerente general.</summary>
    public static (string Asunto, string Cuerpo) CorreoRequisicion(Requisicion q)
    {
        // When the unit is empty the line would have a double space, so it is collapsed to one.
        string lineas = string.Join("\n", q.Lineas.Select(l =>
            $"- {l.Cantidad.ToString("#,##0.###", InvComun.Cl)} {l.Unidad} {l.Descripcion}".Replace("  ", " ")
            + (l.Falta > 0 ? " (faltan " + l.Falta.ToString("#,##0.###", InvComun.Cl) + " en bodega)" : "")));
        string cuerpo =
            $"Hay una requisición de materiales esperando su aprobación.\n\nRequisición N° {q.Numero} · {q.Fecha:dd-MM-yyyy}\nPara: {(q.Obra.Length > 0 ? q.Obra : Despensa)}\n"
            + (q.Solicitante.Length > 0 ? "Solicita: " + q.Solicitante + "\n" : "")
            + (q.Requerida is { } f ? $"Se necesita el {f:dd-MM-yyyy}\n" : "")
            + "\n" + lineas + "\n\n"
            + (q.Observacion.Length > 0 ? "Observación: " + q.Observacion + "\n\n" : "")
            + "Ya pasó el primer filtro del gerente operativo. Se aprueba en Gescom: Terreno → Requisición de materiales.";
        return ($"Requisición de materiales N° {q.Numero} por aprobar" + (q.Obra.Length > 0 ? " · " + q.Obra : ""), cuerpo);
    }
}
