/*
 * Seeds one demo scenario into the SQLite database by calling the plant's domain services. It
 * covers tooling, ISO and other audits, a line balance, dispatched pallets, quality costs, fixed
 * SPC limits, approved documents, engineering changes, customer complaints and supplier
 * deliveries. Each section looks up products, stages, machines, lots and customers by code through
 * the helper lookups on the same connection. When a lookup finds nothing, the section skips its
 * link or passes null. The order within each section matters: records are saved first, and their
 * returned ids then drive the events, answers, revisions, tasks and actions that follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Datos demo pensados para que la presentación muestre la planta viva:
/// moldes con su historial de mantención y un molde enviado a mantención; una
/// auditoría ISO terminada con sus respuestas y un hallazgo mayor; un balanceo de línea; un
/// grupo de lotes ligados por un pallet ya despachado; costos de calidad anotados; un gráfico
/// de control con sus límites fijados; documentos vigentes y cambios de ingeniería aprobados e implementados;
/// reclamos con sus disciplinas; y precios e incidentes de proveedores.
/// </summary>
public static partial class DemoIndustria
{
    /// <summary>
    /// Receives the open connection and one reference timestamp, so every seeded record is dated
    /// relative to the same instant.
    /// </summary>
    static void CargarFase4(SqliteConnection cn, DateTime ahora)
    {
        // hoy is midnight of the same day and is used for date-only fields, while ahora keeps the
        // time for timestamps such as creation and dispatch moments.
        var hoy = ahora.Date;

        // ---- Herramentales: moldes y matrices ----
        var herrs = new[]
        {
            ("MI-01", "Molde cajón cosechero 30 kg", "MOLDE", 1, 300000d,  268000d,  20000d, "Bodega de moldes, rack 1",  "Inyectora 250 t",     "PL-CAJON",  "Inyección en máquina grande"),
            ("MI-02", "Molde balde 20 L con tapa",   "MOLDE", 1, 300000d,  120000d,  25000d, "Bodega de moldes, rack 1",  "Inyectora 250 t",     "PL-BALDE",  "Inyección en máquina grande"),
            ("MI-03", "Molde tapa rosca 38 mm (16 cavidades)", "MOLDE", 16, 2000000d, 1780000d, 100000d, "Bodega de moldes, rack 2", "Inyectora 120 t", "PL-TAPA", "Inyección en máquina chica"),
            ("MI-04", "Molde pinzas para ropa (8 cavidades)",  "MOLDE",  8, 1000000d,  300000d,  80000d, "Bodega de moldes, rack 2", "Inyectora 120 t", "PL-PINZA", "Inyección en máquina chica"),
            ("MQ-01", "Moldes de queso gauda (juego de 20)", "MOLDE", 20, 0d, 0d, 2000d, "Sala de moldeo", "Prensa neumática", "QS-GAUDA", "Moldeo y prensado"),
            ("MC-01", "Molde policarbonato bombones (24)", "MOLDE", 24, 50000d, 47500d, 0d, "Sala de chocolatería", "", "CH-BOMBON", "Moldeo y relleno"),
            ("PO-01", "Plancha offset talonario de facturas", "MATRIZ", 1, 100000d, 0d, 0d, "Archivo de planchas", "Prensa offset", "IM-TALON", "Impresión offset"),
            ("HS-01", "Hoja de sierra de cinta bimetálica", "HERRAMIENTA", 1, 4000d, 3600d, 0d, "Pañol", "Sierra de cinta", "MM-PORCOR", "Corte"),
        };
        // Holds only the tools whose save returned no error, so the maintenance steps below look
        // them up with TryGetValue and silently skip any tool that failed.
        var idHerr = new Dictionary<string, long>();
        foreach (var h in herrs)
        {
            // The tuples have more than seven elements, so fields eight to eleven live in Rest. An
            // empty machine name, as for the chocolate mould, passes a null machine instead of
            // doing a lookup.
            var (id, err) = HerramentalesService.Guardar(null, h.Item1, h.Item2, h.Item3, h.Item4, h.Item5, h.Item6, h.Item7, 90,
                h.Rest.Item1, h.Rest.Item2.Length > 0 ? MaquinaId(cn, h.Rest.Item2) : null, "",
                ahora.AddDays(-200));
            // A failed save skips both the id registration and the product and stage link for that
            // tool.
            if (err != null) continue;
            idHerr[h.Item1] = id;
            // Product and stage codes come from the tuple's tail; a lookup result of zero or less
            // means the row was not found.
            var prodId = ProductoId(cn, h.Rest.Item3);
            var etapaId = EtapaId(cn, h.Rest.Item4);
            // The link is created only when both ids resolved, so a missing product or stage
            // leaves the tool unlinked rather than linked with a bad id.
            if (prodId > 0 && etapaId > 0) HerramentalesService.Vincular(id, prodId, etapaId);
        }
        // historial de mantención en uno y otro molde enviado a mantención
        if (idHerr.TryGetValue("MI-01", out var mi1))
            HerramentalesService.RegistrarEvento(mi1, hoy.AddDays(-60), "MANTENCION", 180000d,
                "Pulido de cavidad y cambio de expulsores", "Taller de moldes (demostración)");
        // One mould gets a past maintenance event while a different one is sent to maintenance
        // now, so both a history and a current out-of-service state are visible.
        if (idHerr.TryGetValue("MI-04", out var mi4)) HerramentalesService.EnviarAMantencion(mi4);

        // ---- Auditoría ISO 9001 terminada ----
        var audId = AuditoriasService.Planificar(null, "ISO9001", "Sistema de calidad", "Toda la planta",
            hoy.AddDays(-25), "Carolina Muñoz (demostración)", "Jefe de planta, jefa de calidad").Item1;
        // Reads back the checklist items of the audit just planned. If PorId returns null, the
        // empty list makes the answering loop do nothing.
        var items = AuditoriasService.PorId(audId)?.Items ?? new List<AuditoriasService.Item>();
        // Items are matched by requirement code. Four codes get a specific verdict, and every
        // other item is answered as compliant, so the whole checklist ends up answered.
        foreach (var it in items)
        {
            // 7.1.5 (control de los recursos de medición) con hallazgo mayor,
            // 7.5 (información documentada) con hallazgo menor.
            if (it.Requisito == "7.1.5")
                AuditoriasService.Responder(it.Id, "NO_CUMPLE",
                    "Termómetro de la quesería con la calibración vencida hace 2 meses", "MAYOR");
            else if (it.Requisito == "7.5")
                AuditoriasService.Responder(it.Id, "NO_CUMPLE",
                    "Receta impresa de la mermelada en la línea no coincide con la versión vigente", "MENOR");
            else if (it.Requisito == "9.3")
                AuditoriasService.Responder(it.Id, "OBSERVACION",
                    "La última revisión por la dirección no tiene acta firmada");
            else if (it.Requisito == "10.3")
                AuditoriasService.Responder(it.Id, "NO_APLICA", "");
            else
                AuditoriasService.Responder(it.Id, "CUMPLE", "");
        }
        // Terminar runs only after every item has an answer, and its timestamp is noon of the day
        // after the planned date of 25 days ago.
        AuditoriasService.Terminar(audId,
            "El sistema está implementado y se usa. Fortalezas: trazabilidad por lote y control en cada etapa. " +
            "Debilidades: control de instrumentos y de documentos en la línea.",
            hoy.AddDays(-24).AddHours(12));

        // Una auditoría de buenas prácticas en curso; 5S, HACCP y seguridad planificadas
        var bpm = AuditoriasService.PorId(AuditoriasService.Planificar(null, "BPM",
                "Buenas prácticas", "Panadería y conservas", hoy, "Pedro Soto (demostración)", "Supervisora de turno").Item1)?.Items
              ?? new List<AuditoriasService.Item>();
        // Answers at most the first four items, or fewer if the checklist is shorter. Index 2 gets
        // an observation, and the audit is never finished, so it stays in progress.
        for (var i = 0; i < 4 && i < bpm.Count; i++)
            AuditoriasService.Responder(bpm[i].Id, i == 2 ? "OBSERVACION" : "CUMPLE",
                i == 2 ? "Desagüe de la sala de envasado con acumulación" : "");
        // These audits are only planned: one is dated six days ago without answers, and the other
        // two fall 40 and 75 days ahead.
        AuditoriasService.Planificar(null, "5S", "", "Bodega de insumos",
            hoy.AddDays(-6), "Luis Pérez (demostración)", "");
        AuditoriasService.Planificar(null, "HACCP", "Plan HACCP", "Lácteos y cecinas",
            hoy.AddDays(40), "Carolina Muñoz (demostración)", "");
        AuditoriasService.Planificar(null, "SEGURIDAD", "Seguridad y salud laboral", "Toda la planta",
            hoy.AddDays(75), "Prevencionista (demostración)", "");

        // ---- Balanceo del corte del porcionado ----
        var prodPorcor = ProductoId(cn, "MM-PORCOR");
        // Saves the balance only when the product exists, passing an empty dictionary as the last
        // argument.
        if (prodPorcor > 0) BalanceoService.Guardar(prodPorcor, 5, 480, true, new Dictionary<string, int>());

        // ---- Pallets armados y despachados: trazabilidad "producto con lote X está en el pallet Y" ----
        var lotes = LotesService.Lotes(hoy.AddDays(-30), hoy, "PRODUCTO").Where(l => !l.Retenido && l.Cantidad >= 2).Take(4).ToList();
        // Needs at least two lots that are not on hold and have a quantity of at least 2. The
        // quantity filter guarantees that half a lot floors to at least 1.
        if (lotes.Count >= 2)
        {
            // Item1 of the result is the new pallet id. The first two lots each contribute half
            // their quantity rounded down, for example 7 units gives 3.
            var palletDespachado = EtiquetasService.ArmarPallet(null, "Centro de distribución Osorno",
                lotes.Take(2).Select(l => (l.ProductoId, (long?)l.Id, Math.Floor(l.Cantidad / 2))).ToList(), "",
                ahora.AddDays(-2)).Item1;
            // A pallet id of zero or less means assembly failed, so only a real pallet is
            // advanced, and it is dispatched three hours after it was assembled.
            if (palletDespachado > 0)
                EtiquetasService.Avanzar(palletDespachado, "DESPACHADO", ahora.AddDays(-2).AddHours(3));
            // Uses lots three and four, if present, at a third of their quantity rounded down with
            // a minimum of 1. For example, 2 units gives floor(0.67) = 0, which is raised to 1.
            EtiquetasService.ArmarPallet(null, "Sucursal Temuco",
                lotes.Skip(2).Select(l => (l.ProductoId, (long?)l.Id, Math.Max(1d, Math.Floor(l.Cantidad / 3)))).ToList(),
                "", ahora.AddHours(-3));
        }

        // ---- Costos de calidad: prevención, evaluación y fallas externas ----
        CostoCalidadService.Anotar(null, hoy.AddDays(-20), "PREVENCION",
            "Capacitación en buenas prácticas e inocuidad", 180000d, "8 personas, 4 horas");
        // These entries span prevention, evaluation and external failure on different past days,
        // so a cost breakdown by category and date has data in each bucket.
        CostoCalidadService.Anotar(null, hoy.AddDays(-12), "PREVENCION",
            "Auditoría interna de calidad", 95000d, "");
        CostoCalidadService.Anotar(null, hoy.AddDays(-8), "EVALUACION",
            "Análisis microbiológico de laboratorio", 64000d, "Pan, queso y cecinas");
        CostoCalidadService.Anotar(null, hoy.AddDays(-5), "EXTERNA",
            "Flete de devolución", 38000d, "Retiro de cajas en Temuco");
        CostoCalidadService.Anotar(null, hoy.AddDays(-30), "EXTERNA",
            "Garantía: reposición de producto", 120000d, "");

        // ---- Gráfico de control: límites fijados con los últimos 45 días ----
        var idTemp = Db.Scalar<long>(cn, @"SELECT IFNULL((SELECT p.id FROM fabrica_calidad_puntos p JOIN fabrica_etapas e ON e.id = p.etapa_id
                                                         WHERE e.nombre = 'Horneado' AND p.nombre = 'Temperatura interna del pan'), 0)");
        // The subquery yields 0 through IFNULL when the bread temperature point or its stage is
        // missing, and in that case no limits are fixed. Otherwise the limits are computed from
        // the last 45 days.
        if (idTemp > 0) SpcService.Fijar(idTemp, hoy.AddDays(-45), hoy, "Jefa de calidad (demostración)");

        // ---- Documentos de la planta ----
        long? idReceta = null;
        {
            // SiHay turns a failed lookup (zero) into null, so the document is saved without a
            // product or stage link rather than with id 0.
            var (id, err) = DocumentosService.Guardar(null, "IT-CON-01", "Receta e instrucción: mermelada de frambuesa",
                "INSTRUCCION", SiHay(ProductoId(cn, "CO-FRAM250")), SiHay(EtapaId(cn, "Cocción")), true);
            if (err == null)
            {
                // The revision's error is discarded, and approval depends only on the returned
                // revision id being positive.
                var (rid, _) = DocumentosService.NuevaRevision(id, PdfDe("Mermelada de frambuesa", "Fruta 55 % · azúcar 45 % · pectina 0,5 %. Cocción a 104 °C."),
                    "IT-CON-01 rev 1.pdf", "Primera versión");
                if (rid > 0) DocumentosService.Aprobar(rid);
                // idReceta is set only when the document saved, and it is later passed to the
                // first engineering change as its related document.
                idReceta = id;
            }
        }
        {
            // Same save, revision and approval sequence as the recipe, but its id is not kept.
            var (id, err) = DocumentosService.Guardar(null, "PL-MET-07", "Plano portón corredera 4 m",
                "PLANO", SiHay(ProductoId(cn, "MM-PORCOR")), SiHay(EtapaId(cn, "Corte")), true);
            if (err == null)
            {
                var (rid, _) = DocumentosService.NuevaRevision(id, PdfDe("Portón corredera 4 m", "Largueros de 3.950 mm · perfil 40 × 40 × 2 · galvanizado en caliente."),
                    "PL-MET-07 rev 1.pdf", "Primera versión");
                if (rid > 0) DocumentosService.Aprobar(rid);
            }
        }

        // ---- Cambio de ingeniería aprobado e implementado ----
        {
            // Links the change to the recipe document when it exists; otherwise idReceta stays
            // null and the change has no document.
            var (idC, err) = CambiosIngenieriaService.Guardar(null, "Bajar el azúcar de la mermelada de 45 % a 40 %",
                "COSTO",
                "Un cliente pidió menos azúcar y baja el costo por frasco. Se probó en 2 cochadas sin problemas de textura.",
                SiHay(ProductoId(cn, "CO-FRAM250")), idReceta, null, "USAR", hoy.AddDays(-12),
                "Aprobado por la jefa de planta (demostración)");
            // Aprobar returning null is treated as success. All tasks are marked done before
            // Implementar, so the change is complete when it is implemented ten days ago.
            if (err == null && CambiosIngenieriaService.Aprobar(idC) == null)
            {
                foreach (var t in CambiosIngenieriaService.PorId(idC)?.Tareas ?? Array.Empty<CambiosIngenieriaService.Tarea>())
                    CambiosIngenieriaService.MarcarTarea(t.Id, true);
                CambiosIngenieriaService.Implementar(idC, hoy.AddDays(-10));
            }
        }
        // Cambio emitido y aprobado, con tareas pendientes: es el que se muestra siendo aplicado.
        {
            // This change is dated five days ahead and carries no related document, and its rework
            // disposition differs from the first change.
            var (idC, err) = CambiosIngenieriaService.Guardar(null, "Cambiar el perfil del larguero a 40 × 40 × 2,5 mm",
                "RECLAMO",
                "Un cliente reclamó que el portón se dobla al abrirlo con viento. El perfil más grueso lo resuelve.",
                SiHay(ProductoId(cn, "MM-PORCOR")), null, null, "RETRABAJAR", hoy.AddDays(5), "");
            if (err == null)
            {
                // The three tasks are added before approval, so they belong to the change as
                // approved.
                CambiosIngenieriaService.AgregarTarea(idC, "Actualizar el plano PL-MET-07", "Oficina técnica");
                CambiosIngenieriaService.AgregarTarea(idC, "Comprar el perfil nuevo", "Compras");
                CambiosIngenieriaService.AgregarTarea(idC, "Avisar al cliente del reclamo", "Ventas");
                CambiosIngenieriaService.Aprobar(idC);
                var c = CambiosIngenieriaService.PorId(idC);
                // Only the purchasing task is found by its text prefix and marked done, which
                // leaves two tasks pending for the in-progress view.
                var tOk = c?.Tareas.FirstOrDefault(x => x.Que.StartsWith("Comprar"));
                if (tOk != null) CambiosIngenieriaService.MarcarTarea(tOk.Id, true);
            }
        }
        // Cambio emitido y aún sin evaluar
        CambiosIngenieriaService.Guardar(null, "Tapa con logo en relieve", "MEJORA",
            "Marketing quiere el logo en la tapa. Requiere modificar el molde de 16 cavidades.",
            SiHay(ProductoId(cn, "PL-TAPA")), null, null, "", null, "");

        // ---- Reclamos con sus disciplinas: uno en curso y otro cerrado ----
        {
            // The client and lot are resolved by lookup, and the affected quantity of 12 matches
            // the description.
            var (idR, err) = ReclamosService.Guardar(null, hoy.AddDays(-3), ClienteId(cn, "Supermercado"), "Supermercado (demostración)",
                SiHay(ProductoId(cn, "QS-GAUDA")), LoteId(cn, "QS-GAUDA"), 12, "ALTA",
                "El cliente encontró 12 quesos gauda con manchas de hongo en la cáscara, a 10 días de su vencimiento.", true);
            if (err == null)
            {
                // Only the team and containment fields are filled. The remaining discipline fields
                // are empty strings because this complaint is still open, and the final number is
                // its cost.
                ReclamosService.GuardarDisciplinas(idR,
                    "Jefa de calidad, jefe de quesería, vendedor",
                    "Se retiraron del supermercado las 40 unidades del lote y se revisó el resto en bodega.",
                    "", "", "", "", "", "", 85000);
                // The containment action is added and then every action present at that moment is
                // marked done. The corrective action added afterwards therefore stays open.
                ReclamosService.AgregarAccion(idR, "CONTENCION", "Retirar y revisar el lote completo", "Jefe de quesería", hoy.AddDays(-2));
                foreach (var ac in ReclamosService.PorId(idR)?.Acciones ?? Array.Empty<ReclamosService.Accion>())
                    ReclamosService.MarcarAccion(ac.Id, true);
                ReclamosService.AgregarAccion(idR, "CORRECTIVA", "Revisar la temperatura de la cámara de maduración (registro de 30 días)", "Mantención", hoy.AddDays(3));
            }
        }
        {
            // This complaint has no lot, which is passed as null.
            var (idR, err) = ReclamosService.Guardar(null, hoy.AddDays(-26), ClienteId(cn, "Inmobiliaria"), "Inmobiliaria (demostración)",
                SiHay(ProductoId(cn, "VE-CORR150")), null, 3, "MEDIA",
                "En la obra se filtra agua por 3 ventanas correderas cuando llueve con viento.", true);
            if (err == null)
            {
                // Every discipline is filled in, from the five-whys analysis through root cause,
                // category, corrective action, verification and customer response, with a cost of
                // 120000.
                ReclamosService.GuardarDisciplinas(idR,
                    "Jefe de ventanas, instalador, vendedor",
                    "Se sellaron las 3 ventanas en la obra con silicona mientras se encontraba la causa.",
                    "¿Por qué se filtra? Entra agua por el riel. ¿Por qué? El burlete no llega a la esquina. " +
                    "¿Por qué? Se corta 5 mm más corto. ¿Por qué? La instrucción decía la medida del perfil, no la del marco.",
                    "La instrucción de corte del burlete usaba la medida equivocada.",
                    "METODO",
                    "Se cambió la instrucción de corte y se agregó un control del largo del burlete en el armado.",
                    "Se cambiaron los burletes de las 3 ventanas y no se repitió.",
                    "Se le explicó al cliente la causa y se cambiaron sin costo.", 120000);
                ReclamosService.AgregarAccion(idR, "CORRECTIVA", "Cambiar los burletes de las 3 ventanas", "Instalador", hoy.AddDays(-20));
                ReclamosService.AgregarAccion(idR, "PREVENTIVA", "Corregir la instrucción de corte del burlete", "Jefe de ventanas", hoy.AddDays(-18));
                // Both actions are marked done before Cerrar, so the complaint closes with no open
                // action.
                foreach (var ac in ReclamosService.PorId(idR)?.Acciones ?? Array.Empty<ReclamosService.Accion>())
                    ReclamosService.MarcarAccion(ac.Id, true);
                ReclamosService.Cerrar(idR);
            }
        }

        // ---- Precios e incidentes de los proveedores ----
        // Entregas de los principales proveedores, algunas con desvíos de precio.
        var provs = Db.Query(cn, @"SELECT f.razon_social_prov AS p, MIN(d.producto_id) AS prod FROM compras_factura f JOIN compras_factura_detalle d ON d.compra_id = f.id
                                    WHERE IFNULL(f.razon_social_prov,'') <> '' GROUP BY f.razon_social_prov ORDER BY COUNT(*) DESC LIMIT 10");
        // k is the supplier's rank in the query result, which is ordered by invoice line count
        // descending and limited to ten. The switch below uses k to decide which deliveries carry
        // a price deviation.
        var k = 0;
        foreach (var pv in provs)
        {
            var nombre = Convert.ToString(pv["p"]) ?? "";
            // A missing product value yields a null product instead of a conversion error.
            long? prod = pv["prod"] != null ? Convert.ToInt64(pv["prod"]) : null;
            // Four deliveries are recorded per supplier.
            for (var i = 0; i < 4; i++)
            {
                double desvio;
                // Worked cases: for k=2, deliveries 0 to 2 get 45 and delivery 3 gets 20. For k=6,
                // even deliveries get 30 and odd ones get 0. For k=1, 5 and 9, delivery 2 gets 8.
                // For k=3 and 7, even deliveries get 15. For k=0, 4 and 8, every delivery is 0.
                switch (k)
                {
                    case 6 when i % 2 == 0: desvio = 30; break;
                    case 2 when i < 3: desvio = 45; break;                       // 3 de 4 con precio mal
                    case 2: desvio = 20; break;                                  // y 1 de 4 con precio descolgado
                    case var _ when k % 4 == 1 && i == 2: desvio = 8; break;     // 1 de 4 con precio mal
                    case var _ when k % 4 == 3 && i % 2 == 0: desvio = 15; break; // 2 de 4 con precio mal
                    default: desvio = 0; break;
                }
                // Dates are -32, -23, -14 and -5 days from today, shifted by k%3 days. The first
                // flag requires zero deviation and the second requires a deviation under 10, so a
                // deviation of 8 passes only the second. Any nonzero deviation is marked as a
                // discount with a note.
                ProveedoresCalidadService.Registrar(hoy.AddDays(-32 + i * 9 + k % 3), nombre, prod,
                    null, null, 100, desvio, true, true,
                    desvio == 0,
                    desvio < 10, desvio > 0 ? "DESCUENTO" : "",
                    desvio > 0 ? "Parte de la entrega no cumplía (demostración)" : "");
            }
            k++;
        }

        // Maps a lookup result of zero or less to null, so an unresolved record becomes an absent
        // optional link.
        static long? SiHay(long id) => id > 0 ? id : null;

        // Builds a one-page PDF with a bold title, the body text and a grey footer line, and
        // returns its bytes for use as document revision content.
        static byte[] PdfDe(string titulo, string texto)
        {
            var pdf = new Pdf();
            pdf.Texto(40, 50, titulo, 16, true, "#000000", 0);
            pdf.Texto(40, 80, texto, 11, false, "#000000", 0);
            pdf.Texto(40, 100, "Documento de demostración.", 10, false, "#5A6A80", 0);
            return pdf.Generar();
        }
    }
}
