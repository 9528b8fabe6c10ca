/*
 * Seeds demo food-safety (HACCP) data through an open SQLite connection. It registers critical
 * control points for four factory stages, then a hazard analysis tied to those points by stage
 * name. Next come fifteen days of GMP checklist results from a fixed-seed random generator,
 * sign-off for older days with control-point inspections, two sample deviations and a closed
 * recall drill. The puntoIds map is the shared state: the hazards and both deviations read it, so
 * the control points must be registered first. All dates are relative to ahora, so the data looks
 * recent whenever it is loaded.
 */
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.Services;

public static partial class DemoIndustria
{
    /// <summary>Sistema HACCP (Codex Alimentarius) de la carnicería y la fábrica: puntos críticos de control
    /// con su límite y vigilancia, análisis de peligros, controles BPM diarios (con alguna desviación),
    /// desviaciones documentadas y un retiro simulado. Es ejemplo para demostrar el uso.</summary>
    private static void CargarInocuidad(SqliteConnection cn, DateTime ahora)
    {
        // hoy is midnight of ahora, and the seeded days are counted back from it. ahora keeps the
        // time of day for the 9:00 cutoff and for the recent baking reading.
        var hoy = ahora.Date;

        // -- PCC de la fábrica: un punto de control por etapa crítica --
        var etapasPcc = new (string Etapa, string Param, string Riesgo, string Correccion)[]
        {
            ("Horneado", "Temperatura interna del pan", "Sobrevivencia de mohos y bacterias si el centro no se cuece",
             "Dejar 5 minutos más en el horno y volver a medir el centro; si no llega a 92 °C, separar la bandeja y avisar a calidad."),
            ("Pasteurizado", "Temperatura del autoclave", "Clostridium botulinum si el tratamiento térmico no es suficiente",
             "Repetir el ciclo completo del autoclave; si la sonda falla, retener la partida y revisar el registro gráfico."),
            ("Pasteurización de leche", "Temperatura de pasteurización", "Patógenos de la leche cruda (Listeria, Salmonella, E. coli)",
             "Desviar la leche al estanque de leche cruda con la válvula de desvío y repasteurizar; revisar la placa calefactora."),
            ("Cocción y ahumado", "Temperatura interna del producto", "Listeria y Salmonella si la cecina no alcanza su temperatura",
             "Prolongar la cocción hasta 70 °C en el centro y volver a medir; si no se logra, retener la partida.")
        };
        // Maps a stage name to its control-point id. A stage enters the map only when its point
        // resolved, so later lookups quietly skip stages that are absent from the database.
        var puntoIds = new Dictionary<string, long>();
        foreach (var (etapa, param, riesgo, correccion) in etapasPcc)
        {
            // A returned id of zero or less means the stage could not be resolved, and that stage
            // gets no control-point data.
            var pid = AsegurarPuntoEtapa(cn, etapa, param);
            if (pid <= 0) continue;
            puntoIds[etapa] = pid;
            // The risk text is stored as the hazard. Milk pasteurisation is watched continuously,
            // and every other point is checked once per lot.
            HaccpService.GuardarPcc(pid, esPcc: true, peligro: riesgo,
                frecuencia: etapa == "Pasteurización de leche" ? "Continuo (registro cada 15 minutos)" : "Cada lote",
                accion: correccion, verificacion: "El jefe de calidad revisa y firma los registros del día; termómetros calibrados cada 6 meses");
        }

        // -- Análisis de peligros de las etapas fuertes y de la materia prima --
        var peligros = new (string Etapa, string Tipo, string Descripcion, string Causa, int Sev, int Prob, string Medidas, string Arbol, string? Punto)[]
        {
            ("Horneado", "BIOLOGICO", "Mohos y bacterias si el centro del pan no se cuece", "Carga del horno muy grande, horno sin calibrar", 3, 2, "Temperatura interna ≥ 92 °C", "SS", "Horneado"),
            ("Pasteurizado", "BIOLOGICO", "Clostridium botulinum en conservas de baja acidez", "Tiempo o temperatura del autoclave insuficiente", 3, 2, "Autoclave ≥ 98 °C el tiempo validado", "SS", "Pasteurizado"),
            ("Pasteurización de leche", "BIOLOGICO", "Patógenos de la leche cruda", "Placa calefactora sucia, falla de la válvula de desvío", 3, 3, "72 °C por 15 segundos", "SS", "Pasteurización de leche"),
            ("Cocción y ahumado", "BIOLOGICO", "Listeria en cecinas cocidas", "Cocción corta, termocupla mal ubicada", 3, 2, "70 °C en el centro", "SS", "Cocción y ahumado"),
            ("Recepción de leche", "QUIMICO", "Residuos de antibióticos en la leche", "Vacas en tratamiento ordeñadas al estanque", 2, 2, "Prueba rápida de antibióticos a cada camión", "SNSN", null),
            ("Recepción y lavado", "FISICO", "Piedras y trozos de madera en la fruta", "Cosecha a granel", 2, 2, "Lavado por inmersión y selección en cinta", "SNSS", null),
            ("Horneado", "ALERGENO", "Trazas de frutos secos en pan sin frutos secos", "Misma línea que el pan con nueces", 2, 2, "Limpieza entre productos y orden de producción", "SNSS", null),
            ("Envasado de pan", "FISICO", "Trozos de plástico del envase", "Bolsas rotas en la selladora", 1, 2, "Revisión visual de la selladora (BPM)", "", null)
        };
        foreach (var pe in peligros)
        {
            // Hazards whose stage is not found are skipped, like the control points above.
            var etapaId = BuscarEtapa(cn, pe.Etapa);
            if (etapaId <= 0) continue;
            // A hazard links to a control point only when its Punto is set and that stage got an
            // id earlier. Otherwise it is saved with a null point. Here the four biological
            // hazards can link, and the chemical, physical and allergen rows stay unlinked.
            var pid = pe.Punto != null && puntoIds.TryGetValue(pe.Punto, out var v) ? (long?)v : null;
            HaccpService.GuardarPeligro(null, etapaId, null, pe.Tipo, pe.Descripcion, pe.Causa,
                pe.Sev, pe.Prob, pe.Medidas, pe.Arbol, pid, true);
        }
        HaccpService.CargarListaTipica();

        // -- Controles BPM de los últimos 15 días (sin domingos): 5% con desviación
        var items = HaccpService.ItemsBpm(true);
        // The fixed seed 31 gives the same random sequence on every run. With the same items and
        // dates, the same checks come out as deviations.
        var rnd = new Random(31);
        var desv = new[] { "Un operario sin cofia: se le entregó una y se recordó la regla",
                           "Cámara de frío a 7 °C: se cerró bien la puerta y bajó a 3 °C en 1 hora",
                           "Basurero sin tapa en la sala de envasado: se reemplazó",
                           "Sanitizante bajo la concentración: se preparó de nuevo" };
        // d goes from 14 down to 0, covering fifteen calendar days ending today. Sundays are
        // skipped, so about thirteen days get records.
        for (int d = 14; d >= 0; d--)
        {
            var dia = hoy.AddDays(-d);
            if (dia.DayOfWeek == DayOfWeek.Sunday) continue;
            // Today's checks are seeded only from 9:00 onward, so a load before 9:00 leaves today
            // without GMP records.
            if (d == 0 && ahora.Hour < 9) continue;
            foreach (var item in items.Where(i => HaccpService.TocaEl(i, dia)))
            {
                // Each item-day draws one number, and a value below 0.05 marks it non-compliant.
                // The observation text then takes a second draw from the four texts, which shifts
                // every later draw in the sequence.
                var malo = rnd.NextDouble() < 0.05;
                HaccpService.RegistrarBpm(item.Id, dia, cumple: !malo,
                    observacion: malo ? desv[rnd.Next(desv.Length)] : "",
                    quien: "Supervisora de turno (ejemplo)");
            }
        }
        // Gathers the distinct yyyy-MM-dd dates of inspections on control points that fall
        // strictly before two days ago, and signs each one. For example, if hoy is the 20th, the
        // cutoff is the 18th, so the 18th, 19th and 20th stay unsigned. The text comparison works
        // because ISO dates sort the same way as strings.
        foreach (var dia in Db.Query(cn, @"SELECT DISTINCT substr(i.fecha,1,10) AS d FROM fabrica_inspecciones i JOIN fabrica_calidad_puntos p ON p.id = i.punto_id
                                        WHERE IFNULL(p.es_pcc,0) = 1 AND substr(i.fecha,1,10) < $h",
            ("$h", hoy.AddDays(-2).ToString("yyyy-MM-dd", Inv))).Select(r => DateTime.ParseExact(Convert.ToString(r["d"])!, "yyyy-MM-dd", Inv)).ToList())
            HaccpService.FirmarDia(dia, "Jefa de calidad (ejemplo)", "");

        // -- Desviaciones de ejemplo: una bandeja de pan bajo los 92 °C y una pasteurización de leche
        // de hace 20 días a 70,5 °C, desviada al estanque de leche cruda y cerrada.
        if (puntoIds.TryGetValue("Horneado", out var ptHorneado))
        {
            // Takes the lowest-id pending order that has a product whose profile includes a stage
            // named Horneado. The reading is recorded only when a positive id comes back.
            var ordenHorneada = Db.Scalar<long>(cn, @"SELECT o.id FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                                   JOIN fabrica_producto_perfil pp ON pp.producto_id = d.producto_id
                                                   JOIN fabrica_perfil_etapas pe ON pe.perfil_id = pp.perfil_id JOIN fabrica_etapas e ON e.id = pe.etapa_id
                                                  WHERE o.estado = 'PENDIENTE' AND e.nombre = 'Horneado' ORDER BY o.id LIMIT 1");
            if (ordenHorneada > 0)
            {
                // The reading is timestamped 40 minutes before ahora, so it shows as a recent
                // event rather than a historical one.
                CalidadService.InspeccionarYRevisar(ordenHorneada, ptHorneado, 88.5, null, "Bandeja del fondo del horno", null,
                    ahora.AddMinutes(-40)); // desviación: 88,5 < 92 °C
            }
        }
        if (puntoIds.TryGetValue("Pasteurización de leche", out var ptLeche))
        {
            // Reuses the order of the earliest inspection already recorded at the milk point. This
            // only works if earlier seeding created inspections there; otherwise the deviation is
            // skipped.
            var ordenLeche = Db.Scalar<long>(cn,
                "SELECT i.orden_id FROM fabrica_inspecciones i WHERE i.punto_id = $p ORDER BY i.fecha LIMIT 1",
                ("$p", ptLeche));
            if (ordenLeche > 0)
            {
                CalidadService.InspeccionarYRevisar(ordenLeche, ptLeche, 70.5, null, null, null,
                    ahora: hoy.AddDays(-20).AddHours(10));
                // Takes the first listed deviation for that order. It is closed an hour after the
                // reading (10:00 to 11:00, twenty days ago) with disposition LIBERADO, so it
                // appears as resolved.
                var desvDoc = HaccpService.Desviaciones(true).FirstOrDefault(x => x.OrdenId == ordenLeche);
                if (desvDoc != null)
                    HaccpService.CerrarDesviacion(desvDoc.Id,
                        causa: "Placa calefactora con incrustaciones",
                        accion: "La válvula de desvío devolvió la leche a pasteurizar; se limpió la placa (CIP)",
                        disposicion: "LIBERADO", quien: "Jefa de calidad (ejemplo)",
                        ahora: hoy.AddDays(-20).AddHours(11));
            }
        }

        // -- Un retiro simulado ya cerrado: el primer lote de producto, hace 4 meses --
        var loteProd = Db.Scalar<long>(cn, "SELECT id FROM fabrica_lotes WHERE tipo = 'PRODUCTO' ORDER BY id LIMIT 1");
        // Both the recall and its closing are skipped when the database has no product lot.
        if (loteProd > 0)
        {
            // The recall starts at 09:00 four months before today.
            var fechaRetiro = hoy.AddMonths(-4).AddHours(9);
            var (retiroId, _) = HaccpService.IniciarRetiro(loteProd, false, "Jefa de calidad (ejemplo)", fechaRetiro);
            // The lot quantity is read back from the new recall row and passed as the amount
            // located, so the drill records the whole lot as recovered.
            var cant = Db.Scalar<double>(cn, "SELECT cantidad_lote FROM fabrica_retiros WHERE id = $i", ("$i", retiroId));
            if (retiroId > 0)
            {
                // The recall ends 155 minutes after it starts, which is the 2 h 35 min stated in
                // the note.
                HaccpService.TerminarRetiro(retiroId, cant,
                    "Se ubicó todo el lote en 2 h 35 min: la bodega en 20 minutos y los clientes por teléfono. Mejorar: tener a mano los contactos de cada cliente.",
                    ahora: fechaRetiro.AddMinutes(155));
            }
        }
    }
}
