/*
 * Builds a snapshot of the shop floor at a given instant, with one state per internal work centre
 * plus figures for the whole day. Calcular opens one connection and loads the centres and their
 * stages. It then reads open time records, open stoppages and today's finished stages, and
 * combines them with today's schedule and availability figures. Each centre gets the first state
 * that applies, in this order: stopped, working, off shift, waiting with scheduled work, idle.
 * Order counts, first-pass yield, alerts and days without accidents are added on top; if one of
 * the last three fails, the failure is logged and the value stays empty.
 */
using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Andon — el tablero del taller: un semáforo por centro AHORA MISMO — qué
/// está haciendo cada operario, quién lleva tiempo parado y por qué, y de
/// paso cómo va el día.
///
/// Todo deriva del estado del día ya guardado: los tiempos abiertos dicen
/// quién trabaja, las paradas abiertas dicen quién espera y por qué, el
/// plan de la jornada dice qué tiene cada centro por delante, y los avisos
/// del propio día se muestran aparte.
/// </summary>
public static class AndonService
{
    public const string Trabajando = "TRABAJANDO";
    public const string Detenida = "DETENIDA";
    public const string Planificada = "PLANIFICADA";
    public const string Esperando = "ESPERANDO"; // tiene trabajo delante, no arranca
    public const string SinTrabajo = "SIN_TRABAJO"; // en turno, sin nada delante
    public const string FueraDeTurno = "FUERA_TURNO";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Parses stored timestamps with the invariant culture; a null or unparseable value yields null
    /// instead of throwing.
    /// </summary>
    private static DateTime? Ts(object? v) =>
        DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>¿Está en turno un centro en este instante?</summary>
    public static bool EnTurno(IndustriaService.Centro c, DateTime t)
    {
        // Shifts the week so Monday is 0 and Sunday is 6; with DiasSemana 5, Saturday gives
        // (6+6)%7 = 5, which is not below 5, so the centre is off. The clamp keeps at least one
        // working day.
        if (((int)t.DayOfWeek + 6) % 7 >= Math.Clamp(c.DiasSemana, 1, 7)) return false;
        // The shift always starts at 08:00; HorasDia 8 gives the half-open range [08:00, 16:00),
        // and HorasDia 0 never matches.
        var inicio = t.Date.AddHours(8);
        return t >= inicio && t < inicio.AddHours(Math.Clamp(c.HorasDia, 0, 24));
    }

    /// <summary>Una máquina del tablero.</summary>
    public sealed record Maquina(long CentroId, string Nombre, string Color, string Estado,
        DateTime? Desde, string Detalle, IReadOnlyList<string> Operarios, int HechasHoy,
        int ProgramadasHoy, int Atrasadas, double? DisponibilidadHoy)
    {
        /// <summary>
        /// Example: 3 done and 5 still scheduled give a total of 8 and progress 0.375; with nothing
        /// done or scheduled, progress is null.
        /// </summary>
        public int TotalHoy => HechasHoy + ProgramadasHoy;
        public double? AvanceHoy => TotalHoy > 0 ? (double)HechasHoy / TotalHoy : null;

        /// <summary>Para ordenar: lo urgente arriba.</summary>
        public int Orden => Estado switch
        {
            Detenida => 0, Esperando => 1, Trabajando => 2, Planificada => 3, SinTrabajo => 4, _ => 5,
        };
    }

    /// <summary>Una planta entera.</summary>
    public sealed record Planta(DateTime Ahora, IReadOnlyList<Maquina> Maquinas, int OrdenesHoy, int TerminadasHoy,
        int AtrasadasPendientes, double? FpyHoy, IReadOnlyList<string> Alertas)
    {
        public int Andando => Maquinas.Count(m => m.Estado == Trabajando);
        public int Detenidas => Maquinas.Count(m => m.Estado == Detenida);
        /// <summary>
        /// Counts every centre not marked off shift, stopped ones included.
        /// </summary>
        public int EnTurno => Maquinas.Count(m => m.Estado != FueraDeTurno);

        /// <summary>Días desde el último accidente.</summary>
        public int? DiasSinAccidentes { get; init; }
    }

    /// <summary>
    /// ahora lets callers evaluate a fixed instant; conAlertas false skips the alert calculation
    /// and returns an empty alert list.
    /// </summary>
    public static Planta Calcular(DateTime? ahora = null, bool conAlertas = true)
    {
        var t = ahora ?? DateTime.Now;
        var hoy = t.Date;
        using var cn = Db.Open();

        // External centres never appear on the board.
        var centros = IndustriaService.Centros(cn, true).Where(c => !c.EsExterno).ToList();
        var centroDe = IndustriaService.CentroDeEtapas(cn);
        // Inverts the stage-to-centre map so each centre knows its own stages; a centre with no
        // stages gets an empty set and can never show as working.
        var etapasDe = centros.ToDictionary(c => c.Id,
            c => centroDe.Where(k => k.Value == c.Id).Select(k => k.Key).ToHashSet());
        var nombreEtapa = FabricaService.Etapas(cn, false).ToDictionary(e => e.Id, e => e.Nombre);

        // Quién trabaja ahora mismo: tiempos abiertos. Puede haber más de uno por
        // puesto, y no estorba.
        var trabajando = Db.Query(cn,
            @"SELECT t.etapa_id, t.inicio, o.numero, op.nombre FROM fabrica_tiempos t
                                        JOIN produccion_ordenes o ON o.id = t.orden_id JOIN fabrica_operarios op ON op.id = t.operario_id
                                       WHERE t.fin IS NULL AND IFNULL(o.borrado,0) = 0 AND o.estado = 'PENDIENTE'")
            .Select(r => (Etapa: Convert.ToInt64(r["etapa_id"]), Inicio: Ts(r["inicio"]),
                          Numero: Convert.ToInt64(r["numero"]), Nombre: Convert.ToString(r["nombre"]) ?? ""))
            .ToList();
        // Sorted by start time so that LastOrDefault below picks each centre's most recent open
        // stoppage.
        var paradas = Db.Query(cn,
            "SELECT centro_id, inicio, motivo, planificada FROM fabrica_paradas WHERE fin IS NULL AND IFNULL(borrado,0) = 0 ORDER BY inicio")
            .Select(r => (Centro: Convert.ToInt64(r["centro_id"]), Inicio: Ts(r["inicio"]),
                          Motivo: Convert.ToString(r["motivo"]) ?? "", Plan: Convert.ToInt64(r["planificada"]) == 1))
            .ToList();
        // Matches today by the first ten characters of the stored end text, which assumes the fin
        // column begins with a yyyy-MM-dd date.
        var hechas = Db.Query(cn,
            "SELECT etapa_id, COUNT(*) AS n FROM fabrica_avance WHERE estado = 'TERMINADA' AND substr(fin,1,10) = $d GROUP BY etapa_id",
            ("$d", hoy.ToString("yyyy-MM-dd", Inv))).ToDictionary(
                r => Convert.ToInt64(r["etapa_id"]), r => Convert.ToInt32(r["n"]));

        // ¿Qué tiene cada centro por delante y quién va atrasado de la fecha? El plan de la jornada de hoy.
        var plan = IndustriaService.Programar(t, null);
        // Midnight at the end of today, the cut-off for counting scheduled blocks.
        var finHoy = hoy.AddDays(1);
        var oeeHoy = IndustriaService.CalcularOee(hoy, hoy, t).ToDictionary(o => o.CentroId);

        var maquinas = new List<Maquina>();
        foreach (var c in centros)
        {
            var etapas = etapasDe[c.Id];
            var aqui = trabajando.Where(a => etapas.Contains(a.Etapa)).ToList();
            var parada = paradas.LastOrDefault(p => p.Centro == c.Id);
            var enParada = paradas.Any(p => p.Centro == c.Id);
            var barras = plan.Bloques.Where(b => b.Fila == c.Nombre).ToList();
            // A block not yet started counts if it begins before midnight; a block in progress
            // counts only if it ends before midnight. A block in progress that ends at 02:00
            // tomorrow is therefore left out.
            var programadas = barras.Count(b => !b.EnCurso && b.Inicio < finHoy) + barras.Count(b => b.EnCurso && b.Fin < finHoy);
            var vencidas = barras.Count(b => b.Atrasado);
            var hecho = etapas.Sum(e => hechas.GetValueOrDefault(e));

            string estado, detalle;
            DateTime? desde;
            // An open stoppage takes priority over active work and over the shift check, so a
            // stopped centre shows as stopped even outside its hours.
            if (enParada)
            {
                estado = parada.Plan ? Planificada : Detenida;
                desde = parada.Inicio;
                detalle = parada.Motivo;
            }
            else if (aqui.Count > 0)
            {
                estado = Trabajando;
                // The earliest start among the open records; null starts are ignored by Min.
                desde = aqui.Min(a => a.Inicio);
                // Groups by order and stage so that two operators on the same job show once, e.g.
                // "OP 120 Cut · OP 121 Paint"; Trim drops the trailing space when the stage name
                // is unknown.
                detalle = string.Join(" · ", aqui.GroupBy(a => (a.Numero, a.Etapa))
                    .Select(g => $"OP {g.Key.Numero} {nombreEtapa.GetValueOrDefault(g.Key.Etapa, "")}".Trim()));
            }
            else if (!EnTurno(c, t))
            {
                estado = FueraDeTurno; desde = null; detalle = "Fuera de turno";
            }
            else if (barras.Count > 0)
            {
                estado = Esperando; desde = null;
                // Shows the earliest scheduled block as the next job.
                var proxima = barras.OrderBy(b => b.Inicio).First();
                detalle = $"Sigue: OP {proxima.Numero} {proxima.Etapa}";
            }
            else
            {
                estado = SinTrabajo; desde = null; detalle = "Nada programado";
            }

            // Availability is given only when the OEE calculation recorded worked or stopped
            // minutes for the centre; otherwise it is null rather than a 0/0 figure.
            maquinas.Add(new Maquina(c.Id, c.Nombre, c.Color, estado, desde, detalle,
                aqui.Select(a => a.Nombre).Distinct().ToList(), hecho, programadas, vencidas,
                oeeHoy.TryGetValue(c.Id, out var o) && o.MinTrabajados + o.MinParadas > 0
                    ? o.Disponibilidad : null));
        }

        // Despite its name, this holds today's date, not an end of day.
        var finDeHoy = hoy.ToString("yyyy-MM-dd", Inv);
        int ordenesHoy, terminadasHoy, atrasadas;
        // Orders dated today, excluding cancelled ones; terminadasHoy counts the finished orders
        // among those dated today, and atrasadas counts pending orders dated before today.
        ordenesHoy = (int)Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM produccion_ordenes WHERE IFNULL(borrado,0) = 0 AND estado <> 'ANULADO' AND substr(fecha,1,10) = $d",
            ("$d", finDeHoy));
        terminadasHoy = (int)Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM produccion_ordenes WHERE IFNULL(borrado,0) = 0 AND estado = 'TERMINADO' AND substr(fecha,1,10) = $d",
            ("$d", finDeHoy));
        atrasadas = (int)Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM produccion_ordenes WHERE IFNULL(borrado,0) = 0 AND estado = 'PENDIENTE' AND substr(fecha,1,10) < $d",
            ("$d", finDeHoy));

        double? fpyHoy = null;
        // A failure in the yield calculation is logged and leaves FpyHoy null so the rest of the
        // board still renders.
        try { fpyHoy = CalidadService.Fpy(hoy, hoy).Fpy; }
        catch (Exception ex) { Bitacora.Escribir("Andon.Fpy", ex); }

        var alertas = new List<string>();
        if (conAlertas) // las alertas leen otras campanas — no las repetimos en cada latido del reloj
        try
        {
            // Urgent alerts come first because true sorts above false; only the first four titles
            // are kept.
            alertas = AvisosIndustriaService.Calcular(t, false)
                .OrderByDescending(a => a.Urgente).Take(4).Select(a => a.Titulo).ToList();
        }
        catch (Exception ex) { Bitacora.Escribir("Andon.Avisos", ex); }

        // Días sin accidentes.
        int? dias = null;
        // Same pattern: an error is logged and the counter stays null.
        try { dias = EnergiaSeguridadService.Indicadores(hoy).DiasSinAccidentes; }
        catch (Exception ex) { Bitacora.Escribir("Andon.Seguridad", ex); }

        // Sorts by urgency (stopped first, off shift last) and then by name within each state.
        return new Planta(t, maquinas.OrderBy(m => m.Orden).ThenBy(m => m.Nombre).ToList(),
            ordenesHoy, terminadasHoy, atrasadas, fpyHoy, alertas)
        { DiasSinAccidentes = dias };
    }
}
