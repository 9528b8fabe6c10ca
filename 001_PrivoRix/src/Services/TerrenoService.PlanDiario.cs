using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Terreno: el programa diario de cada cuadrilla, el avance avisado desde el celular principal
/// y la hora-hombre con la que todo ese trabajo se valoriza.
/// </summary>
public static partial class TerrenoService
{
    /// <summary>
    /// El programa y la hora-hombre viven en tablas APARTE de tareas y recordatorios, pero se muestran y se
    /// trabajan igual que ellos: el Plan junta las tres cosas editables con ids NEGATIVOS — -(id+base) — para no
    /// chocar nunca con un id real y distintos por CADA base.
    /// </summary>
    public static bool EsDelPlan(long id) => id < 0;
    /// <summary>
    /// Negative ids are decoded by size: anything at or above BaseTarea belongs to a personal task,
    /// anything below to a crew activity. Example: -(7 + BasePrograma) comes back as the program
    /// row 7. A non-negative id is a plain reminder and has an empty origin.
    /// </summary>
    public static (string origen, long id) OrigenPlan(long id) =>
        id >= 0 ? ("", id) : (-id < BaseTarea ? (PlanPrograma, -id - BasePrograma) : (PlanTareaPersonal, -id - BaseTarea));
    public static bool EsTipoDelPlan(string tipo) => tipo == PlanPrograma || tipo == PlanTareaPersonal;
    public static string NombreTipoPlan(string tipo) => tipo switch
    {
        PlanPrograma => "Actividad de cuadrilla",
        PlanTareaPersonal => "Tarea del personal",
        "EVENTO" => "Evento",
        _ => "Tarea",
    };
    /// <summary>La tabla que guarda cada origen del plan.</summary>
    private static string TablaPlan(string origen) => origen == PlanPrograma ? "terr_programa" : "terr_tareas";

    /// <summary>
    /// Mueve una actividad del PLAN a otro día — acepta los ids negativos del plan y los
    /// NATURALES de recordatorio. Guarda cuántas veces se corrió (reprogramada) y qué día
    /// estaba originalmente (fecha_original). No toca una actividad ya hecha.
    /// </summary>
    public static string? MoverEnPlan(long idPlan, DateTime fecha, bool corregir = false)
    {
        var (origen, id) = OrigenPlan(idPlan);
        // Reminders have their own service and skip the checks for done, cancelled or rescheduled
        // state.
        if (origen.Length == 0) { RecordatoriosService.MoverFecha(id, fecha, corregir); return null; }
        using var cn = Db.Open();
        string tabla = TablaPlan(origen);
        var a = Db.Query(cn, $"SELECT estado, fecha FROM {tabla} WHERE id = $i", ("$i", id)).FirstOrDefault();
        if (a == null) return "Esa actividad ya no existe.";
        // Program rows use HECHA and tasks use TERMINADA. Either state means the activity is
        // closed, and a closed one is never moved.
        if (S(a["estado"]) is "HECHA" or "TERMINADA") return origen == PlanPrograma
            ? "La actividad ya está hecha: no se cambia de día." : "La tarea ya está terminada: no se cambia de día.";
        if (S(a["estado"]) == "ANULADA") return "La tarea está anulada.";
        // Corregir la fecha no es reprogramar: no cuenta como reprogramación.
        if (corregir) { RecordatoriosService.CorregirDia(cn, tabla, id, fecha); return null; }
        // The counter only rises when the new day differs from the stored one, comparing the first
        // 10 characters, the date part. fecha_original keeps the first day ever planned, because
        // IFNULL never overwrites it. Moving to the same day just touches updated_at.
        Db.Execute(cn, $@"UPDATE {tabla} SET
                              reprogramada = reprogramada + CASE WHEN substr(fecha,1,10) <> $f THEN 1 ELSE 0 END,
                              fecha_original = CASE WHEN substr(fecha,1,10) <> $f THEN IFNULL(fecha_original, fecha) ELSE fecha_original END,
                              fecha = $f, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", F(fecha)), ("$i", id));
        return null;
    }

    /// <summary>
    /// Programa, O REPROGRAMA: la partida se expande como en Programar; y todas las actividades que cuelguen de
    /// esa partida con el mismo día y la misma cuadrilla quedan con el personal y las horas extra ya elegidos.
    /// </summary>
    public static (List<long> ids, string? error) ProgramarConPersonal(
        IReadOnlyList<DateTime> dias, long cuadrillaId, long obraId, long? itemId, string actividad,
        string? torre, int piso, IReadOnlyList<long> personal, double horasExtra = 0)
    {
        // The highest id is taken before Programar runs, so the rows it inserts for this crew and
        // site can be found afterwards as id greater than that mark. Rows another caller inserts
        // meanwhile for the same crew and site would also be picked up.
        long antes;
        using (var cn0 = Db.Open())
            antes = Db.Scalar<long>(cn0, "SELECT IFNULL(MAX(id), 0) FROM terr_programa");
        var (_, error) = Programar(dias, cuadrillaId, obraId, itemId, actividad, torre, piso);
        if (error != null) return (new(), error);
        List<long> ids;
        using (var cn = Db.Open())
            ids = Db.Query(cn,
                "SELECT id FROM terr_programa WHERE id > $a AND cuadrilla_id = $c AND obra_id = $o ORDER BY id",
                ("$a", antes), ("$c", cuadrillaId), ("$o", obraId))
                .Select(r => IdPlanPrograma(L(r["id"]))).ToList();   // el Plan trabaja con los ids NEGATIVOS
        if (personal.Count > 0) foreach (long id in ids) FijarPersonalPlan(id, personal);
        if (horasExtra > 0) foreach (long id in ids) FijarHorasExtraPlan(id, horasExtra);
        return (ids, null);
    }

    /// <summary>Las horas extra de una actividad del programa, que cambian lo que se le valoriza. (0 a 24.)</summary>
    public static void FijarHorasExtraPlan(long idPlan, double horas)
    {
        var (origen, id) = OrigenPlan(idPlan);
        if (origen != PlanPrograma) return;
        using var cn = Db.Open();
        Db.Execute(cn, @"UPDATE terr_programa SET horas_extra = $h, updated_at = datetime('now','localtime') WHERE id = $i
                          AND horas_extra <> $h", ("$h", Math.Clamp(horas, 0, 24)), ("$i", id));
    }

    /// <summary>Lo que una actividad programada le va a costar a la empresa: cada persona con su valor HH
    /// por las horas-hombre equivalentes del período programado.</summary>
    public static double CostoProgramado(RecordatoriosService.Recordatorio r, RecordatoriosService.ParametrosHh p,
                                                     IReadOnlyDictionary<long, double> valores)
    {
        if (r.Fecha is not DateTime fecha || r.Personal.Count == 0) return 0;
        // The hours are computed for one person over the range from fecha to Hasta, then
        // multiplied by each worker's hourly value. Workers missing from valores add 0. For
        // example, two workers valued 5000 and 6000 with 8 equivalent hours give 88000.
        var porPersona = RecordatoriosService.CalcularHh(1, fecha, r.Hasta ?? fecha, r.HorasExtra, p);
        return Math.Round(r.Personal.Sum(id =>
            valores.TryGetValue(id, out var v) ? v * porPersona.Equivalentes(p) : 0d));
    }

    /// <summary>El valor HH de cada trabajador (id → valor).</summary>
    public static Dictionary<long, double> ValoresHh()
    {
        try
        {
            using var cn = Db.Open();
            return Db.Query(cn, "SELECT id, valor_hh FROM terr_trabajadores")
                .ToDictionary(r => L(r["id"]), r => D(r["valor_hh"]));
        }
        catch { return new(); }
    }

    /// <summary>
    /// Los lugares (torre+piso) donde esta partida del presupuesto todavía tiene faltantes en terreno.
    /// </summary>
    public static List<LugarPartida> LugaresPendientes(long obraId, long itemId)
    {
        try
        {
            using var cn = Db.Open();
            return Casilleros(cn, obraId).Where(c => c.ItemId == itemId && !c.Hecho)
                .Select(c => new LugarPartida(c.Torre, c.Piso)).Distinct().ToList();
        }
        catch { return new(); }
    }

    /// <summary>Fija el inconveniente del catálogo de una actividad del plan; sin id (o 0) lo quita.</summary>
    public static void FijarInconvenientePlan(long idPlan, long? inconvenienteId)
    {
        var (origen, id) = OrigenPlan(idPlan);
        // Reminders also carry inconveniente_id, so an empty origin writes to recordatorios with
        // the plain id.
        string tabla = origen.Length == 0 ? "recordatorios" : TablaPlan(origen);
        using var cn = Db.Open();
        Db.Execute(cn, $"UPDATE {tabla} SET inconveniente_id = $v, updated_at = datetime('now','localtime') WHERE id = $i " +
                       "AND IFNULL(inconveniente_id, 0) <> IFNULL($v, 0)",
            ("$v", inconvenienteId is > 0 ? inconvenienteId : null), ("$i", id));
    }

    /// <summary>Texto legible de cada inconveniente del catálogo, para el plan.</summary>
    public static Dictionary<long, string> TextosInconvenientes()
    {
        try
        {
            using var cn = Db.Open();
            return Db.Query(cn, "SELECT id, descripcion FROM terr_inconvenientes")
                .ToDictionary(r => L(r["id"]), r => $"N° {L(r["id"])} · {S(r["descripcion"])}");
        }
        catch { return new(); }
    }

    /// <summary>Marca o desmarca una actividad del plan como hecha. En una del programa le atribuye el trabajo
    /// a quien quedó en su personal (o al primer integrante de la cuadrilla), anotado
    /// "Marcada desde la oficina"; una tarea se termina o se reabre.</summary>
    public static (bool refrescar, string? mensaje) CerrarEnPlan(long idPlan, bool cerrar)
    {
        var (origen, id) = OrigenPlan(idPlan);
        if (origen.Length == 0) { RecordatoriosService.Terminar(id, cerrar); return (false, null); }

        if (origen == PlanPrograma)
        {
            if (!cerrar) return (false, DesmarcarPrograma(id));
            long cuadrilla;
            long hechoPor;
            using (var cn = Db.Open())
            {
                cuadrilla = Db.Scalar<long>(cn, "SELECT cuadrilla_id FROM terr_programa WHERE id = $i", ("$i", id));
                // El que lo hizo: quien quedó guardado en el programa, y si nadie tiene asignado, la primera
                // persona de la cuadrilla.
                string?[] lista = (Db.Scalar<string>(cn, "SELECT personal FROM terr_programa WHERE id = $i", ("$i", id)) ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries);
                // Only the first positive id in the saved list counts. Entries that fail to parse
                // become 0 and are skipped, so a list like ",x,12" credits worker 12.
                hechoPor = (from x in lista select long.TryParse(x, out long v) ? v : 0).FirstOrDefault(v => v > 0);
                // When no one is assigned, the work is credited to the first member of the crew. A
                // crew with no members leaves 0, which stops the marking below.
                if (hechoPor == 0)
                    hechoPor = Cuadrillas(cn).FirstOrDefault(c => c.Id == cuadrilla)?.Miembros.FirstOrDefault()?.TrabajadorId ?? 0;
            }
            if (hechoPor == 0)
                return (false, "La cuadrilla no tiene integrantes: agrega a alguien para poder marcarla hecha.");
            var (okP, msgP) = MarcarPrograma(id, hechoPor, "Marcada desde la oficina");
            return (okP, msgP);
        }

        if (!cerrar) return (false, ReabrirTarea(id));

        // Con hora de inicio se cierra por el tiempo transcurrido (0); si no, con las horas estimadas (o 1).
        double horas;
        Tarea? tarea;
        using (var cn = Db.Open())
            tarea = Db.Query(cn, "SELECT t.*, '' AS obra, '' AS trabajador FROM terr_tareas t WHERE t.id = $i",
                ("$i", id)).Select(LeerTarea).FirstOrDefault();
        if (tarea == null) return (false, "La tarea ya no existe.");
        // With a start time set, 0 hours is passed on, so the elapsed time is used. Otherwise the
        // estimated hours are used, with 1 as the minimum when there is no estimate.
        horas = tarea.Inicio != null ? 0
            : tarea.HorasEstimadas > 0 ? tarea.HorasEstimadas : 1;
        return (false, TerminarTarea(id, horas, ""));
    }

    /// <summary>Pasa una actividad del programa a otra cuadrilla y deja vacío su personal del día; si ya está
    /// hecha, o ya era de esa cuadrilla, no cambia.</summary>
    public static string? CambiarCuadrillaPlan(long idPlan, long cuadrillaId)
    {
        var (origen, id) = OrigenPlan(idPlan);
        if (origen != PlanPrograma) return "Solo las actividades de cuadrilla cambian de cuadrilla.";
        using var cn = Db.Open();
        if (Cuadrillas(cn).All(c => c.Id != cuadrillaId)) return "Esa cuadrilla ya no existe.";
        // The WHERE clause makes this a no-op when the activity is already done or the crew is
        // unchanged. Zero affected rows is reported as the error, so a missing id also gets that
        // message. The personal list is cleared because the old names belong to the previous crew.
        return Db.Execute(cn, @"UPDATE terr_programa SET cuadrilla_id = $c, personal = '', updated_at = datetime('now','localtime')
                                 WHERE id = $i AND estado <> 'HECHA' AND cuadrilla_id <> $c",
            ("$c", cuadrillaId), ("$i", id)) > 0 ? null : "La actividad ya está hecha o ya es de esa cuadrilla.";
    }

    /// <summary>
    /// Fija el personal del día de una actividad del programa; si es la cuadrilla completa se guarda ""
    /// (toda la cuadrilla).
    /// </summary>
    public static string? FijarPersonalPlan(long idPlan, IReadOnlyList<long> personal)
    {
        var (origen, id) = OrigenPlan(idPlan);
        if (origen != PlanPrograma) return "Solo las actividades de cuadrilla llevan personal del día.";
        using var cn = Db.Open();
        long cuadrilla = Db.Scalar<long>(cn, "SELECT cuadrilla_id FROM terr_programa WHERE id = $i", ("$i", id));
        var miembros = Cuadrillas(cn).FirstOrDefault(c => c.Id == cuadrilla)?.Miembros.Select(m => m.TrabajadorId).OrderBy(x => x).ToList() ?? new();
        List<long> elegidos = personal.Where(x => x > 0).Distinct().OrderBy(x => x).ToList();
        // Choosing exactly the whole crew is stored as "", meaning the entire crew. This way later
        // changes to the crew membership keep applying to the activity. Both lists are sorted and
        // de-duplicated before they are compared.
        string texto = elegidos.SequenceEqual(miembros) ? "" : string.Join(",", elegidos);
        Db.Execute(cn, "UPDATE terr_programa SET personal = $p, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$p", texto), ("$i", id));
        return null;
    }

    /// <summary>La cuadrilla y el personal guardado de una actividad del programa. Vacío (y cuadrilla 0)
    /// si la actividad no es del programa o ya no existe.</summary>
    public static (long cuadrillaId, List<long> personal) PersonalDePlan(long idPlan)
    {
        var (origen, id) = OrigenPlan(idPlan);
        if (origen != PlanPrograma) return (0, new());
        using var cn = Db.Open();
        var fila = Db.Query(cn, "SELECT cuadrilla_id, personal FROM terr_programa WHERE id = $i", ("$i", id)).FirstOrDefault();
        return fila == null ? (0, new()) : (L(fila["cuadrilla_id"]),
            S(fila["personal"]).Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => long.TryParse(x, out long v) ? v : 0).Where(v => v > 0).ToList());
    }

    /// <summary>Guarda el cumplimiento de una actividad del plan (no conformidad de la empresa y del mandante,
    /// cada una con su causa) y su nota; los recordatorios no llevan estos campos.</summary>
    public static string? GuardarCumplimientoPlan(long idPlan, bool ncEmpresa, string? causaEmpresa,
                                                    bool ncMandante, string? causaMandante, string? nota)
    {
        var (origen, id) = OrigenPlan(idPlan);
        if (origen.Length == 0) return "No es una actividad del programa.";
        using var cn = Db.Open();
        string tabla = TablaPlan(origen);
        // The note goes to a different column depending on the table.
        string col = origen == PlanPrograma ? "observacion" : "detalle";   // en las tareas la nota es el detalle
        return Db.Execute(cn, $@"UPDATE {tabla} SET nc_empresa = $e, nc_empresa_causa = $ce, nc_mandante = $m, nc_mandante_causa = $cm, {col} = $n,
                                        updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", ncEmpresa ? 1 : 0), ("$ce", ncEmpresa ? (causaEmpresa ?? "").Trim() : ""),
            ("$m", ncMandante ? 1 : 0), ("$cm", ncMandante ? (causaMandante ?? "").Trim() : ""),
            ("$n", (nota ?? "").Trim()), ("$i", id)) > 0 ? null : "Esa actividad ya no existe.";
    }

    /// <summary>Actividades del programa entre dos días — filtradas por cuadrilla y/o por obra.</summary>
    public static List<ActividadPrograma> Programa(SqliteConnection cn, DateTime desde, DateTime hasta, long cuadrillaId = 0, long obraId = 0)
        => Db.Query(cn, @"SELECT p.*, c.nombre AS cuadrilla, c.linea, o.nombre AS obra, o.codigo AS obra_codigo, IFNULL(t.nombre, '') AS hecho_por_nombre
                         FROM terr_programa p JOIN terr_cuadrillas c ON c.id = p.cuadrilla_id JOIN obras o ON o.id = p.obra_id
                         LEFT JOIN terr_trabajadores t ON t.id = p.hecho_por
                        WHERE p.fecha >= $d AND p.fecha <= $h AND ($c = 0 OR p.cuadrilla_id = $c) AND ($o = 0 OR p.obra_id = $o)
                        ORDER BY p.fecha, c.linea, c.nombre, p.id",
            ("$d", F(desde)), ("$h", F(hasta)), ("$c", cuadrillaId), ("$o", obraId)).Select(r =>
        {
            long id = L(r["id"]);
            DateTime? fecha = Fecha(r["fecha"]);
            // A row with an unreadable date is shown as today rather than being dropped.
            return new ActividadPrograma(id, fecha ?? DateTime.Today, L(r["cuadrilla_id"]), S(r["cuadrilla"]), S(r["linea"]),
                L(r["obra_id"]), S(r["obra"]), S(r["obra_codigo"]),
                Ln(r["item_id"]), S(r["actividad"]), S(r["torre"]), (int)L(r["piso"]), S(r["estado"]),
                Ln(r["hecho_por"]), S(r["hecho_por_nombre"]), Momento(r["hecho_en"]), S(r["observacion"])) { Personal = S(r["personal"]).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => long.TryParse(x, out long v) ? v : 0).Where(v => v > 0).ToList() };
        }).ToList();

    /// <summary>Las actividades del programa que una persona debe hacer un día: las que la nombran en su
    /// personal o, sin personal fijado, las de su cuadrilla.</summary>
    public static List<ActividadPrograma> ProgramaDe(SqliteConnection cn, long trabajadorId, DateTime dia)
    {
        long suCuadrilla = CuadrillaDe(cn, trabajadorId)?.Id ?? 0;
        // When an activity has an explicit personal list, only the workers named in it see it.
        // When the list is empty, everyone in the owning crew sees it. A worker with no crew (0)
        // sees only the activities that name them.
        return Programa(cn, dia, dia).Where(a => a.Personal.Count > 0 ? a.Personal.Contains(trabajadorId) : suCuadrilla > 0 && a.CuadrillaId == suCuadrilla).ToList();
    }

}
