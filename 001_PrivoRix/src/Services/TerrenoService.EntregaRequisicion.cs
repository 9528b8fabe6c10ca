/*
 * Closes out material requisitions and runs the stage workflow of workshop orders. Delivering a
 * requisition checks its state. One tied to purchase orders is only marked delivered. Otherwise
 * each approved product line is withdrawn from the warehouse through RetirarMaterial before the
 * state changes. Every requisition state change is followed by a PasoReq step. Workshop orders
 * move by their index in EtapasTaller, and each move is written to terr_maestranza and logged
 * through AnotarTaller. Moving past the last stage calls TerminarOrdenMaestranza and sets
 * EtapaLista. Most methods open their own connection and report validation failures as returned
 * text.
 */
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

public static partial class TerrenoService
{
    /// <summary>
    /// Returns how many lines were withdrawn plus an error, or null on success. The requisition is
    /// read fresh by id, so its state and shortages are current when the checks run.
    /// </summary>
    public static (int consumidas, string? error) EntregarRequisicion(
        long id, DateTime? fecha = null)
    {
        Requisicion? r;
        // The read connection is disposed right away. RetirarMaterial is later called without a
        // connection, so none stays open across the withdrawals.
        using (var cn = Db.Open()) r = Requisiciones(cn, id: id).FirstOrDefault();
        if (r == null) return (0, "La requisición ya no existe.");
        // Already delivered is checked before the approval rule, so a repeated delivery gets its
        // own message instead of the generic wrong-state one.
        if (r.Estado == "ENTREGADA") return (0, "La requisición ya se entregó.");
        if (r.Estado != "APROBADA")
            return (0, "Solo se entrega una requisición aprobada por el gerente general "
                      + "(está: " + r.NombreEstado.ToLowerInvariant() + ").");

        // La que nace de una cocinada ya descontó sus materiales cuando se fabricó.
        if (r.Ordenes.Length > 0)
        {
            using (var cn = Db.Open())
            {
                // Only the state, the delivery date (today when fecha is null) and the timestamp
                // change here; stock is untouched and the returned count is 0.
                Db.Execute(cn,
                    @"UPDATE terr_requisiciones SET estado = 'ENTREGADA',
                      entregada_en = $f, updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$i", id), ("$f", F(fecha ?? DateTime.Today)));
                PasoReq(cn, id, "ENTREGADA", "Material de la orden de compra "
                                             + r.Ordenes + " entregado");
                return (0, null);
            }
        }

        // Rejected lines never block delivery. For example, a line "Cemento" short 3 with unit
        // "sacos" reads "Cemento (faltan 3 sacos)". With an empty unit, the Replace removes the
        // space that would be left before ")".
        var falta = r.Lineas.Where(l => l.Falta > 0 && !l.Rechazado).ToList();
        if (r.ObraId is > 0 && falta.Count > 0)
            return (0, "No alcanza lo que hay en la bodega: "
                       + string.Join("; ", falta.Select(l =>
                           $"{l.Descripcion} (faltan {InvComun.NumOGuion(l.Falta)} {l.Unidad})".Replace(" )", ")")))
                       + ".");

        int consumidas = 0;
        // Stock is withdrawn only for requisitions bound to a work site. Without one, the
        // requisition goes straight to ENTREGADA with a count of 0.
        if (r.ObraId is > 0)
        {
            // The "is not > 0" pattern rejects both a null and a non-positive requester id.
            if (r.SolicitanteId is not > 0)
                return (0, "La requisición no dice quién la solicita: los retiros "
                           + "quedan a nombre de un trabajador.");
            // Lines without a product id, such as free-text items, are skipped along with rejected
            // ones, so they are never withdrawn.
            foreach (var l in r.Lineas.Where(l => l.ProductoId is > 0 && !l.Rechazado))
            {
                var error = RetirarMaterial(r.ObraId.Value, r.SolicitanteId.Value,
                                            l.ProductoId!.Value, l.Cantidad,
                                            fecha: fecha).Error;
                // Withdrawals already made are not reversed here, and the requisition keeps its
                // state. For example, if the third of four lines fails, the result is (2, the
                // error plus "Se alcanzaron a entregar 2 materiales…").
                if (error != null)
                    return (consumidas,
                        error + (consumidas > 0
                            ? $" Se alcanzaron a entregar {consumidas} materiales; "
                              + "revisa «Materiales y consumo»."
                            : ""));
                // This counts lines, not quantities: a line of 40 units adds 1.
                consumidas++;
            }
        }

        using (var cn = Db.Open())
        {
            Db.Execute(cn,
                @"UPDATE terr_requisiciones SET estado = 'ENTREGADA',
                  entregada_en = $f, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$i", id), ("$f", F(fecha ?? DateTime.Today)));
            // The step note stays empty when nothing left the warehouse.
            PasoReq(cn, id, "ENTREGADA",
                    consumidas > 0 ? $"{consumidas} materiales salieron de la bodega" : "");
            return (consumidas, null);
        }
    }

    /// <summary>
    /// The state check and the change happen in a single conditional UPDATE. Zero affected rows
    /// covers both a missing id and any state outside the four open ones.
    /// </summary>
    public static string? AnularRequisicion(long id)
    {
        using var cn = Db.Open();
        if (Db.Execute(cn,
                @"UPDATE terr_requisiciones SET estado = 'ANULADA',
                  updated_at = datetime('now','localtime') WHERE id = $i AND estado IN
                  ('SOLICITADA','EN_OPERACIONES','EN_GERENCIA','APROBADA')",
                ("$i", id)) == 0)
            return "Solo se anula una requisición que sigue abierta.";
        // The step is logged only after the UPDATE has actually changed a row.
        PasoReq(cn, id, "ANULADA", "");
        return null;
    }

    /// <summary>
    /// Arma el PDF de la requisición, firmas incluidas, y lo abre en el sistema.
    /// </summary>
    public static string? AbrirRequisicionPdf(long id)
    {
        // Any failure, whether building the PDF, the missing company row or the file write, comes
        // back as a message instead of an exception.
        try
        {
            using var cn = Db.Open();
            var r = Requisiciones(cn, id: id).FirstOrDefault();
            if (r == null) return "La requisición ya no existe.";
            // The work-site name has "/" replaced because it would act as a path separator. For
            // example, obra "Casa 3/B" with number 12 gives "Requisición de materiales 12 - Casa
            // 3-B".
            var ruta = Carpetas.RutaLibre(
                $"Requisición de materiales {r.Numero}" +
                (r.Obra.Length > 0 ? " - " + r.Obra.Replace("/", "-") : ""), ".pdf");
            File.WriteAllBytes(ruta, RequisicionPdf(r).Generar());
            Plataforma.AbrirEnSistema(ruta);
            return null;
        }
        catch (Exception ex) { return "No se pudo armar el PDF: " + ex.Message; }
    }

    /// <summary>
    /// Lays out a single page top to bottom, with y growing downward. Texts anchored at x 572 pass
    /// alignment 2, and the signature labels anchored at a line's midpoint pass 1.
    /// </summary>
    public static Pdf RequisicionPdf(Requisicion q)
    {
        // Drops trailing zeros and keeps up to three decimals, so 2.0 prints "2" and 1.25 prints
        // "1.25", with separators taken from InvComun.Cl.
        string Cant(double x) => x.ToString("#,##0.###", InvComun.Cl);

        using var cn = Db.Open();
        // First() throws when there is no config_empresa row with id 1.
        var emp = Db.Query(cn,
            "SELECT nombre, nombre_fantasia, rut, direccion, fono, email "
            + "FROM config_empresa WHERE id = 1").First();
        string E(string c) => S(emp[c]);

        var p = new Pdf();
        double y = 50;
        // The trade name is preferred; the legal name is used only when the trade name is empty.
        p.Texto(40, y, E("nombre_fantasia").Length > 0 ? E("nombre_fantasia") : E("nombre"), 13, true);
        p.Texto(572, y, "PETICIÓN DE MATERIALES", 14, true, "#111111", 2);
        y += 18;
        p.Texto(40, y, E("nombre") + " · RUT " + E("rut"), 9, false, "#444444");
        p.Texto(572, y, $"N° {q.Numero}", 13, true, "#0067B8", 2);
        y += 13;
        // Empty contact fields are filtered out so the joined line has no doubled " · ".
        p.Texto(40, y,
            string.Join(" · ", new[] { E("direccion"), E("fono"), E("email") }.Where(x => x.Length > 0)),
            9, false, "#444444");
        p.Texto(572, y, $"Fecha {q.Fecha:dd-MM-yyyy}", 9.5, false, "#444444", 2);
        y += 26;

        p.Rect(40, y - 12, 532, 48, "#F2F4F7");
        // With no work site, the destination shown is Despensa.
        p.Texto(50, y + 2, "Para: " + (q.Obra.Length > 0 ? q.Obra : Despensa), 11, true);
        p.Texto(50, y + 19,
            string.Join("   ·   ",
                new[] { q.Solicitante.Length > 0 ? "Solicita: " + q.Solicitante : "",
                        q.Requerida is DateTime dd ? $"Se necesita el {dd:dd-MM-yyyy}" : "" }
                .Where(x => x.Length > 0)),
            9.5, false, "#333333");
        y += 54;

        // Open requisitions get two extra columns, warehouse stock and shortage. In that case the
        // quantity column ends at 400 instead of 572, and descriptions are cut at 44 characters
        // instead of 66.
        var abierta = q.Abierta;
        double cxN = 40, cxCo = 64, cxDe = 134,
               cxCa = abierta ? 400 : 572,
               cxEn = 486, cxFa = 572;
        p.Linea(40, y, 572, y);
        y += 13;
        p.Texto(cxN, y, "N°", 9, true);
        p.Texto(cxCo, y, "Código", 9, true);
        p.Texto(cxDe, y, "Material · proveedor", 9, true);
        p.Texto(cxCa, y, "Cantidad pedida", 9, true, "#111111", 2);
        if (abierta)
        {
            p.Texto(cxEn, y, "En bodega", 9, true, "#111111", 2);
            p.Texto(cxFa, y, "Falta", 9, true, "#111111", 2);
        }
        y += 14;
        p.Linea(40, y, 572, y, "#999999", 0.6);

        y += 9;
        int nro = 0;
        foreach (var l in q.Lineas)
        {
            nro++;
            if (y > 650)
            {
                p.Texto(40, y, $"… y {q.Lineas.Count - nro + 1} materiales más (ver en Gescom).",
                    9, false, "#666666");
                y += 15;
                break;
            }
            p.Texto(cxN, y, nro.ToString(), 9, false, "#222222");
            p.Texto(cxCo, y, l.Codigo, 9, false, "#222222");
            int largo = abierta ? 44 : 66;
            string txt = (l.Rechazado ? "[NO APROBADO] " : "") + l.Descripcion
                         + (l.ObraItem.Length > 0 ? "  ·  para " + l.ObraItem : "")
                         + (l.Proveedor.Length > 0 ? "  ·  " + l.Proveedor : "");
            p.Texto(cxDe, y, txt.Length > largo ? txt[..largo] + "…" : txt,
                9, false, "#222222");
            p.Texto(cxCa, y, (Cant(l.Cantidad) + " " + l.Unidad).Trim(), 9, false, "#222222", 2);
            if (abierta)
            {
                // Non-inventoried items have no stock figure, so they show a dash.
                p.Texto(cxEn, y, l.Inventariable ? Cant(l.EnBodega) : "—",
                    9, false, "#222222", 2);
                p.Texto(cxFa, y, l.Falta > 0 ? Cant(l.Falta) : "—",
                    9, l.Falta > 0, l.Falta > 0 ? "#C0392B" : "#222222", 2);
            }
            y += 15;
            // A rejected line's observation goes on an extra row nudged up 3 points and cut at 90
            // characters.
            if (l.Rechazado && l.Obs.Length > 0)
            {
                p.Texto(cxDe, y - 3, l.Obs.Length > 90 ? l.Obs[..90] + "…" : l.Obs,
                    8, false, "#C0392B");
                y += 10;
            }
        }
        y += 4;
        p.Linea(40, y, 572, y);
        y += 16;
        // The total counts every line, including rejected ones and those hidden by the cutoff.
        p.Texto(40, y, $"{q.Lineas.Count} materiales" +
                       (q.ConFalta > 0 ? $" · {q.ConFalta} no alcanzan con lo que hay en bodega" : ""),
                9.5, true);
        y += 18;
        if (q.Observacion.Length > 0)
        {
            p.Texto(40, y, "Observación: " + q.Observacion, 9, false, "#333333");
            y += 14;
        }
        // Rejected and cancelled states are drawn red, approved and delivered green, and every
        // other state near-black.
        p.Texto(40, y,
            "Estado: " + q.NombreEstado
            + (q.Estado == "RECHAZADA" && q.Motivo.Length > 0 ? " — " + q.Motivo : "")
            + (q.Ordenes.Length > 0 ? "   ·   Orden de compra " + q.Ordenes : ""),
            10, true, q.Estado is "RECHAZADA" or "ANULADA" ? "#C0392B"
                     : q.Estado is "APROBADA" or "ENTREGADA" ? "#1E8449" : "#111111");
        y += 18;

        // The route is drawn only when it starts above y 600, shows at most the last 8 steps, and
        // stops past y 690 so it stays clear of the signature lines at 716.
        if (q.Pasos.Count > 0 && y < 600)
        {
            p.Texto(40, y, "Recorrido", 9, true);
            y += 13;
            foreach (var s in q.Pasos.TakeLast(8))
            {
                if (y > 690) break;
                p.Texto(40, y, $"{s.Momento:dd-MM-yyyy HH:mm}", 8.5, false, "#444444");
                p.Texto(132, y, NombreEstadoRequisicion(s.Estado), 8.5, true, "#333333");
                var detalle = string.Join(" · ",
                    new[] { s.Quien, s.Nota }.Where(x => x.Length > 0));
                p.Texto(262, y, detalle.Length > 70 ? detalle[..70] + "…" : detalle,
                    8.5, false, "#444444");
                y += 12;
            }
        }

        // Las firmas: el que solicita, quién despacha la bodega y los dos que aprueban.
        double w = 122.5;
        var firmas = new[] { "Solicita (operario)", Despensa,
                             "Gerente operativo", "Gerente general" };
        for (int i = 0; i < 4; i++)
        {
            double x = 40 + i * (w + 14);
            p.Linea(x, 716, x + w, 716, "#555555", 0.8);
            p.Texto(x + w / 2, 728, firmas[i], 9, false, "#555555", 1);
        }
        return p;
    }

    // =====================================================================
    //  MAESTRANZA
    // =====================================================================

    public static EtapaTaller? EtapaDe(string clave)
        => EtapasTaller.FirstOrDefault(e => e.Clave == clave);

    /// <summary>
    /// The two special keys are resolved first, then the stage list. An unknown key is shown as-is,
    /// and an empty key as a dash.
    /// </summary>
    public static string NombreEtapaTaller(string clave)
        => clave switch
        {
            EtapaLista => "Fabricada y pintada",
            EtapaArmadoObra => "Armado en la obra",
            _ => (EtapaDe(clave)?.Nombre) ?? (clave.Length == 0 ? "—" : clave)
        };

    /// <summary>
    /// La posición de una etapa en el recorrido. La lista va al final.
    /// </summary>
    public static int PosicionEtapa(string clave)
        => clave == EtapaLista
            ? EtapasTaller.Length
            : Math.Max(0, Array.FindIndex(EtapasTaller, e => e.Clave == clave));

    /// <summary>
    /// Anota una línea en la bitácora de la orden.
    /// </summary>
    private static void AnotarTaller(SqliteConnection cn, long ordenId, string etapa,
        string tipo, string texto, DateTime? ahora = null)
        => Db.Execute(cn,
            @"INSERT INTO terr_maestranza_bitacora
              (orden_id, momento, etapa, tipo, texto, quien, usuario_id)
              VALUES ($m, $mo, $e, $t, $x, $q, $u)",
            ("$m", ordenId), ("$mo", FH(ahora ?? DateTime.Now)),
            ("$e", etapa), ("$t", tipo), ("$x", (texto ?? "").Trim()),
            ("$q", QuienSoy(cn)), ("$u", Usuario));

    /// <summary>
    /// Ordering by id after momento keeps entries with the same timestamp in insertion order. A
    /// momento that Momento cannot read becomes DateTime.MinValue.
    /// </summary>
    public static List<PasoTaller> RecorridoTaller(SqliteConnection cn, long ordenId)
        => Db.Query(cn, "SELECT * FROM terr_maestranza_bitacora WHERE orden_id = $m "
                        + "ORDER BY momento, id", ("$m", ordenId))
            .Select(r => new PasoTaller(L(r["id"]), Momento(r["momento"]) ?? DateTime.MinValue,
                S(r["etapa"]), S(r["tipo"]), S(r["texto"]), S(r["quien"]))).ToList();

    /// <summary>
    /// Guarda el análisis de los planos y la complejidad de un trabajo. La
    /// bitácora solo se llena si algo cambió de verdad: re-guardar lo mismo no
    /// es un paso en el recorrido.
    /// </summary>
    public static string? GuardarAnalisisMaestranza(long ordenId, string complejidad,
                                                    string analisis)
    {
        using var cn = Db.Open();
        var o = OrdenesMaestranza(cn, id: ordenId).FirstOrDefault();
        // A cancelled order is treated the same as a missing one.
        if (o == null || o.Estado == "ANULADA") return "La orden ya no existe.";
        // The input is matched case-insensitively and replaced by the spelling stored in
        // ComplejidadesTaller. Anything not in that list is saved as empty.
        complejidad = ComplejidadesTaller.FirstOrDefault(c =>
            string.Equals(c, (complejidad ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
        // The row is always rewritten; only the log entry depends on whether the trimmed analysis
        // or the normalized complexity differs from the stored values.
        Db.Execute(cn, @"UPDATE terr_maestranza SET complejidad = $c, analisis = $a,
                         updated_at = datetime('now','localtime') WHERE id = $i",
            ("$c", complejidad), ("$a", (analisis ?? "").Trim()), ("$i", ordenId));
        if ((analisis ?? "").Trim() != o.Analisis.Trim() || complejidad != o.Complejidad)
            AnotarTaller(cn, ordenId, o.Etapa, "ANALISIS",
                         "Análisis actualizado" + (complejidad.Length > 0
                             ? " · complejidad " + complejidad.ToLowerInvariant() : ""));
        return null;
    }

    public static string? AgregarNotaMaestranza(long ordenId, string texto,
                                                DateTime? ahora = null)
    {
        // Null counts as empty, and anything shorter than 2 characters after trimming is rejected.
        if ((texto ?? "").Trim().Length < 2) return "Escribe la anotación.";
        using var cn = Db.Open();
        var o = OrdenesMaestranza(cn, id: ordenId).FirstOrDefault();
        if (o == null) return "La orden ya no existe.";
        // The note is logged under the order's current stage and leaves the stage unchanged.
        AnotarTaller(cn, ordenId, o.Etapa, "NOTA", texto, ahora);
        return null;
    }

    /// <summary>
    /// Sigue a la etapa que toca. Una etapa de revisión solo pasa con esa
    /// revisión anotada como aprobada, y la última cierra la orden.
    /// </summary>
    public static (string etapa, string? error) AvanzarEtapaMaestranza(long ordenId,
        string nota = "", DateTime? ahora = null)
    {
        string actual;
        using (var cn = Db.Open())
        {
            var (o, error) = OrdenAbierta(cn, ordenId);
            if (o == null) return ("", error!);
            actual = o.Etapa;
            // An unknown stage key maps to position 0. EtapaLista maps to the array length, which
            // is clamped on the next line so the index stays valid.
            int pos = PosicionEtapa(actual);
            var etapa = EtapasTaller[Math.Min(pos, EtapasTaller.Length - 1)];
            // The last revision returned for this stage must be approved; an older approval
            // followed by a rejection blocks the advance.
            if (etapa.EsRevision)
            {
                var rev = Revisiones(cn, ordenId: ordenId).LastOrDefault(r => r.Etapa == etapa.Clave);
                if (rev == null || !rev.Aprobada)
                    return (actual,
                        $"«{etapa.Nombre}» necesita su revisión aprobada antes de "
                        + "seguir: anótala con el botón «Revisión».");
            }
            if (pos < EtapasTaller.Length - 1)
            {
                var siguiente = EtapasTaller[pos + 1];
                Db.Execute(cn, @"UPDATE terr_maestranza SET etapa = $e,
                                 updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$e", siguiente.Clave), ("$i", ordenId));
                // The log entry is filed under the new stage's key, together with the trimmed note
                // when one is given.
                AnotarTaller(cn, ordenId, siguiente.Clave, "ETAPA",
                             $"Pasa a «{siguiente.Nombre}»"
                             + ((nota ?? "").Trim().Length > 0 ? " · " + nota!.Trim() : ""), ahora);
                return (siguiente.Clave, null);
            }
        }
        // This point is reached only from the last stage. The first connection has already been
        // disposed, and if finishing fails the stage stays as it was.
        var causa = TerminarOrdenMaestranza(ordenId, ahora);
        if (causa != null) return (actual, causa);
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "UPDATE terr_maestranza SET etapa = $e WHERE id = $i",
                ("$e", EtapaLista), ("$i", ordenId));
            AnotarTaller(cn, ordenId, EtapaLista, "ETAPA",
                         "Fabricada y pintada: lista para despacho", ahora);
        }
        return (EtapaLista, null);
    }

    /// <summary>
    /// Baja una etapa, con el motivo.
    /// </summary>
    public static (string etapa, string? error) RetrocederEtapaMaestranza(
        long ordenId, string motivo, DateTime? ahora = null)
    {
        // Null counts as empty; the reason needs at least 3 characters after trimming.
        if ((motivo ?? "").Trim().Length < 3)
            return ("", "Escribe por qué vuelve a la etapa anterior.");
        using var cn = Db.Open();
        var (o, error) = OrdenAbierta(cn, ordenId);
        if (o == null) return ("", error!);
        int pos = PosicionEtapa(o.Etapa);
        // Position 0 covers both the first stage and an unknown key, so neither can go back.
        if (pos <= 0) return (o.Etapa, "La orden está en su primera etapa.");
        var anterior = EtapasTaller[pos - 1];
        Db.Execute(cn, @"UPDATE terr_maestranza SET etapa = $e,
                         updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", anterior.Clave), ("$i", ordenId));
        // The reason is stored with the stage name in the log, so the route in the log shows why
        // the order went back.
        AnotarTaller(cn, ordenId, anterior.Clave, "ETAPA",
                     $"Vuelve a «{anterior.Nombre}» · {motivo.Trim()}", ahora);
        return (anterior.Clave, null);
    }

}
