using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// La <b>plantilla operativa</b> de la planta: quién sabe hacer cada etapa y con qué nivel,
/// en qué <b>turno</b> trabaja y si vino hoy.
///
/// <para>Las decisiones son del jefe; el programa avisa el <i>riesgo</i>, no decide la gente.</para>
/// </summary>
public static class HabilidadesService
{
    // No sabe → hacerle QA. Aprendiz → necesita al lado a alguien que sepa.
    // Autónomo → sabe solo. Instructor → sabe y además enseña.
    public const int NoSabe = 0, Aprendiz = 1, Autonomo = 2, Instructor = 3;

    public static readonly string[] Niveles = ["No sabe", "Aprendiz", "Autónomo", "Instructor"];

    public const string Presente = "PRESENTE", Ausente = "AUSENTE",
                        Licencia = "LICENCIA", Vacaciones = "VACACIONES", Libre = "LIBRE";

    public static readonly (string Codigo, string Nombre)[] EstadosAsistencia =
    [
        (Presente, "Presente"), (Ausente, "Ausente"),
        (Licencia, "Licencia médica"), (Vacaciones, "Vacaciones"),
    ];

    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    static string F(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Dates are parsed with the invariant culture; a value that will not parse turns into null,
    /// which means no date.
    /// </summary>
    static DateTime? Fecha(object? v) => DateTime.TryParse(Convert.ToString(v, Inv), Inv, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    // las claves van por uuid, no por id, para que sobrevivan una reinstalación
    static string Uuid(SqliteConnection cn, string tabla, long id) =>
        Db.Scalar<string>(cn, $"SELECT uuid FROM {tabla} WHERE id = $i", ("$i", id)) is { Length: > 0 } u ? u : id.ToString(Inv);

    /// <summary>Matriz completa. Quien no tiene fila en una etapa, no sabe hacerla.</summary>
    public static Dictionary<(long OperarioId, long EtapaId), Habilidad> Habilidades(SqliteConnection cn)
        => Db.Query(cn, "SELECT operario_id, etapa_id, nivel, vence FROM fabrica_habilidades WHERE IFNULL(borrado,0) = 0")
             .Select(r => new Habilidad(Convert.ToInt64(r["operario_id"]), Convert.ToInt64(r["etapa_id"]),
                                        Convert.ToInt32(r["nivel"]), Fecha(r["vence"])))
             .GroupBy(h => (h.OperarioId, h.EtapaId))
             .ToDictionary(g => g.Key, g => g.Last());

    // ---- quién sabe hacer qué ------------------------------------------------------------

    /// <summary>Fija el nivel de una persona en una etapa. 0 = no sabe. Pensado
    /// para editar siete celdas de un tirón, así que <b>no guarda</b> la planilla entera: cada
    /// casita es una fila propia y conviven sin pisarse.</summary>
    public static string? FijarNivel(long operarioId, long etapaId, int nivel, DateTime? vence = null)
    {
        if (nivel is < NoSabe or > Instructor) return $"El nivel va de {NoSabe} (no sabe) a {Instructor} (instructor).";
        using var cn = Db.Open();
        // The key is the worker uuid and the stage uuid joined by ':'. If a uuid is missing, Uuid
        // falls back to the numeric id, so the key still exists but would not survive a reinstall.
        var clave = $"{Uuid(cn, "fabrica_operarios", operarioId)}:{Uuid(cn, "fabrica_etapas", etapaId)}";
        // Setting level 0 still writes a row with nivel 0 instead of deleting it. It also clears
        // borrado, so an edit revives a soft-deleted cell.
        Db.Execute(cn,
            @"INSERT INTO fabrica_habilidades (clave, operario_id, etapa_id, nivel, vence) VALUES ($c, $o, $e, $n, $v)
                         ON CONFLICT(clave) DO UPDATE SET nivel = excluded.nivel, vence = excluded.vence, borrado = 0, updated_at = datetime('now','localtime')",
            ("$c", clave), ("$o", operarioId), ("$e", etapaId), ("$n", nivel), ("$v", vence is null ? null : F(vence.Value)));
        return null;
    }

    public static bool Exige(SqliteConnection cn, long etapaId)
        => Db.Scalar<long>(cn, "SELECT IFNULL(exige_habilitacion,0) FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) == 1;

    public static void FijarExige(long etapaId, bool exige)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_etapas SET exige_habilitacion = $x, updated_at = datetime('now','localtime') WHERE id = $e",
            ("$x", exige ? 1 : 0), ("$e", etapaId));
    }

    // ---- turnos --------------------------------------------------------------------------

    // TimeSpan necesita la invariante: en español «hh\:mm» no entiende el separador de hora.
    static TimeSpan Hora(object? v) => TimeSpan.TryParseExact(Convert.ToString(v) ?? "", @"hh\:mm", Inv, out var t) ? t : TimeSpan.Zero;

    public static List<Turno> Turnos(SqliteConnection cn, bool soloActivos = false)
    {
        return Db.Query(cn,
            @"SELECT t.id, t.nombre, t.hora_inicio, t.hora_fin, t.dias, t.color, t.activo,
                              (SELECT COUNT(*) FROM fabrica_operarios o WHERE o.turno_id = t.id AND o.activo = 1) AS n
                         FROM fabrica_turnos t WHERE IFNULL(t.borrado,0) = 0 AND ($s = 0 OR t.activo = 1) ORDER BY t.hora_inicio, t.nombre",
            ("$s", soloActivos ? 1 : 0))
            .Select(r => new Turno(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "", Hora(r["hora_inicio"]), Hora(r["hora_fin"]),
                                   Convert.ToString(r["dias"]) ?? "1111100", Convert.ToString(r["color"]) ?? "#0F6CBD",
                                   Convert.ToInt64(r["activo"]) == 1, Convert.ToInt32(r["n"])))
            .ToList();
    }

    public static List<Turno> Turnos(bool soloActivos = false) { using var cn = Db.Open(); return Turnos(cn, soloActivos); }

    /// <summary>Valida antes de guardar. Un turno de 08 a 08 cubre un día entero o ninguno:
    /// casi siempre es un descuido, y no se distingue del que sí quiso jornada completa.</summary>
    public static (long Id, string? Error) GuardarTurno(long? id, string nombre, string inicio, string fin, string dias, string color, bool activo)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 2) return (0, "Ponle un nombre al turno (ej.: Mañana, Tarde, Noche).");
        // "h:mm" accepts 8:00 or 08:00. The value is stored as "hh:mm" so that Hora, which reads
        // only "hh:mm", can parse it back.
        if (!TimeSpan.TryParseExact((inicio ?? "").Trim(), @"h\:mm", Inv, out var ini) || ini >= TimeSpan.FromDays(1)) return (0, "La hora de entrada va como 08:00.");
        if (!TimeSpan.TryParseExact((fin ?? "").Trim(), @"h\:mm", Inv, out var hfin) || hfin >= TimeSpan.FromDays(1)) return (0, "La hora de salida va como 17:00.");
        if (ini == hfin) return (0, "La entrada y la salida no pueden ser a la misma hora.");
        // This needs exactly seven characters, all '0' or '1', with at least one '1'. Any failure
        // gets the same message.
        if (dias is not { Length: 7 } || dias.Any(c => c != '0' && c != '1') || !dias.Contains('1')) return (0, "Marca al menos un día.");

        using var cn = Db.Open();
        // Names are unique without regard to case among turnos not deleted. For a new turno, id 0
        // matches no row, so every existing turno is checked.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_turnos WHERE lower(nombre) = lower($n) AND IFNULL(borrado,0) = 0 AND id <> $i",
                ("$n", nombre), ("$i", id ?? 0L)) > 0)
            return (0, "Ya hay un turno con ese nombre.");

        // One set of parameters serves both the UPDATE and the INSERT. The INSERT simply leaves $i
        // unused.
        var p = new[]
        {
            ("$n", nombre), ("$a", ini.ToString(@"hh\:mm", Inv)), ("$b", hfin.ToString(@"hh\:mm", Inv)),
            ("$d", dias), ("$c", string.IsNullOrWhiteSpace(color) ? "#0F6CBD" : color),
            ("$x", activo ? 1 : 0), ("$i", (object)(id ?? 0L)),
        };
        if (id is > 0)
        {
            Db.Execute(cn, @"UPDATE fabrica_turnos SET nombre = $n, hora_inicio = $a, hora_fin = $b, dias = $d, color = $c, activo = $x,
                                    updated_at = datetime('now','localtime') WHERE id = $i", p);
            return (id.Value, null);
        }
        Db.Execute(cn, "INSERT INTO fabrica_turnos (nombre, hora_inicio, hora_fin, dias, color, activo) VALUES ($n, $a, $b, $d, $c, $x)", p);
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>Borrado lógico. Las marcas de asistencia se quedan: son
    /// la memoria de <i>cuándo</i> faltó cada uno.</summary>
    public static void EliminarTurno(long id)
    {
        using var cn = Db.Open();
        // Workers are released from the turno before it is deleted, so none keep pointing at a
        // deleted turno.
        Db.Execute(cn, "UPDATE fabrica_operarios SET turno_id = NULL, updated_at = datetime('now','localtime') WHERE turno_id = $t", ("$t", id));
        Db.Execute(cn, "UPDATE fabrica_turnos SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $t", ("$t", id));
    }

    public static void AsignarTurno(long operarioId, long? turnoId)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_operarios SET turno_id = $t, updated_at = datetime('now','localtime') WHERE id = $o",
            ("$t", turnoId), ("$o", operarioId));
    }

    // ---- quién está hoy ------------------------------------------------------------------

    /// <summary>La planilla del día: todos los activos, con turno y si trabajan hoy. Quien no
    /// tiene fila cuenta como <i>libre</i> si su turno no le toca el día, y como
    /// <i>presente</i> si sí: en una fábrica que solo marca las faltas hay que asumir que el
    /// resto está, si no todos los que nadie apuntó se cuentan como ausentes.</summary>
    public static List<Persona> Asistencia(SqliteConnection cn, DateTime dia)
    {
        var turnos = Turnos(cn).ToDictionary(t => t.Id);
        var marcas = Db.Query(cn, "SELECT operario_id, estado, entrada, observacion FROM fabrica_asistencia WHERE fecha = $f AND IFNULL(borrado,0) = 0", ("$f", F(dia)))
            .GroupBy(r => Convert.ToInt64(r["operario_id"])).ToDictionary(g => g.Key, g => g.Last());

        return Db.Query(cn, "SELECT id, nombre, turno_id FROM fabrica_operarios WHERE activo = 1 AND IFNULL(borrado,0) = 0 ORDER BY nombre")
            .Select(r =>
            {
                var id = Convert.ToInt64(r["id"]);
                // A NULL column comes back as null here, not DBNull, which is the form this check
                // expects from Db.Query.
                var tid = r["turno_id"] is null ? (long?)null : Convert.ToInt64(r["turno_id"]);
                var t = tid is { } x && turnos.TryGetValue(x, out var tt) ? tt : null;
                // Without a mark, a worker whose shift covers the day counts as present, and so
                // does one with no shift or a deleted shift. Only a shift that skips the day gives
                // LIBRE.
                var estado = t is null || t.TrabajaEl(dia) ? Presente : Libre;
                DateTime? entrada = null;
                var obs = "";
                var marcado = false;
                if (marcas.TryGetValue(id, out var m))
                {
                    // A marked state replaces the assumed one even when the shift does not cover
                    // the day, so a mark on a rest day wins.
                    estado = Convert.ToString(m["estado"]) ?? estado;
                    entrada = Fecha(m["entrada"]);
                    obs = Convert.ToString(m["observacion"]) ?? "";
                    marcado = true;
                }
                return new Persona(id, Convert.ToString(r["nombre"]) ?? "", t?.Id, t?.Nombre ?? "", estado, marcado, entrada, obs);
            })
            .ToList();
    }

    public static List<Persona> Asistencia(DateTime dia) { using var cn = Db.Open(); return Asistencia(cn, dia); }

    /// <summary>Anota una falta / licencia / vacaciones. Acepta la llegada a mano, para cuando
    /// cargan las marcas al final del turno y no al entrar.</summary>
    public static string? Marcar(long operarioId, DateTime dia, string estado, string observacion = "", DateTime? entrada = null)
    {
        if (EstadosAsistencia.All(e => e.Codigo != estado)) return "Elige presente, ausente, licencia o vacaciones.";
        using var cn = Db.Open();
        Marcar(cn, operarioId, dia, estado, observacion, entrada);
        return null;
    }

    // Aparte para que la llamada desde Revisar comparta conexión y no abra tres de golpe.
    static void Marcar(SqliteConnection cn, long operarioId, DateTime dia, string estado, string observacion, DateTime? entrada)
    {
        // One row per worker per day: the key is the worker's uuid plus the date, so a second mark
        // on the same day updates that row.
        var clave = $"{Uuid(cn, "fabrica_operarios", operarioId)}:{F(dia)}";
        Db.Execute(cn,
            @"INSERT INTO fabrica_asistencia (clave, operario_id, fecha, estado, entrada, observacion) VALUES ($c, $o, $f, $e, $en, $ob)
                         ON CONFLICT(clave) DO UPDATE SET estado = excluded.estado, observacion = excluded.observacion,
                                                          entrada = COALESCE(fabrica_asistencia.entrada, excluded.entrada), borrado = 0,
                                                          updated_at = datetime('now','localtime')",
            ("$c", clave), ("$o", operarioId), ("$f", F(dia)), ("$e", estado),
            ("$en", entrada?.ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$ob", (observacion ?? "").Trim()));
    }

    // ---- atar lo de hoy con lo que falta -------------------------------------------------

    /// <summary>El revisado antes de asignar una etapa: avisa de quién no está habilitado
    /// para ella y de los aprendices sin instructor, y marca presentes a los asignados.
    ///
    /// <para>No <i>decide</i> el plan: avisa. Lo decide el jefe. Si la etapa exige
    /// habilitación y alguien no la tiene, devuelve el error y no marca nada; si no, lo que
    /// hace solo es lo mecánico: marcar <i>presente</i> a cada asignado.</para>
    /// </summary>
    public static (string? Error, List<string> Avisos) Revisar(SqliteConnection cn, long etapaId, IEnumerable<long> operarios, DateTime t)
    {
        // Duplicates are removed so that names in the warnings and marks are not repeated.
        var ids = operarios.Distinct().ToList();
        var hab = Habilidades(cn);
        var avisos = new List<string>();
        // Only active workers are here. An id not in this list gets the name "La persona {id}" in
        // messages.
        var hoy = Asistencia(cn, t.Date).ToDictionary(p => p.Id);
        string nombre(long id) => hoy.TryGetValue(id, out var p2) ? p2.Nombre : $"La persona {id}";
        int nivel(long id) => hab.TryGetValue((id, etapaId), out var h) ? h.Vigente(t) : NoSabe;

        var sin = ids.Where(id => nivel(id) == NoSabe).ToList();
        var exige = Exige(cn, etapaId);
        var etapa = Db.Scalar<string>(cn, "SELECT nombre FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) ?? "esta etapa";

        // If the stage demands certification, nothing is marked and no warnings come back: the
        // result holds only the error.
        if (exige && sin.Count > 0)
        {
            var puedenHoy = hoy.Values.Where(p => p.Esta && nivel(p.Id) >= Autonomo).Select(p => p.Nombre).ToList();
            // Expired certifications can be told apart here because the row still holds its level;
            // Vigente alone would just give NoSabe.
            var vencidos = sin.Where(id => hab.TryGetValue((id, etapaId), out var hh) && hh.Vencida(t)).ToList();
            return ($"{string.Join(", ", sin.Select(nombre))} no {(sin.Count == 1 ? "está habilitado" : "están habilitados")} en {etapa}" +
                    (vencidos.Count > 0 ? " (la certificación venció)" : "") + ". " +
                    (puedenHoy.Count > 0 ? $"Hoy pueden hacerlo: {string.Join(", ", puedenHoy)}." : "Hoy no hay nadie habilitado presente.") +
                     " Se habilita en Industria → Habilidades y turnos.", avisos);
        }

        // If the stage has no rows in the matrix at all, no warning is given, since an empty
        // matrix says nothing about who can do it.
        if (!exige && sin.Count > 0 && hab.Keys.Any(k => k.EtapaId == etapaId))
            avisos.Add($"{string.Join(", ", sin.Select(nombre))}: no {(sin.Count == 1 ? "aparece" : "aparecen")} en la matriz como capaz de {etapa}.");

        // los aprendices sin un instructor entre los asignados: el riesgo que el
        // sistema sí ve y el jefe quizá no tenía en cuenta
        var aprendices = ids.Where(id => nivel(id) == Aprendiz).ToList();
        if (aprendices.Count > 0)
        {
            // Candidate instructors are present workers not already assigned. The warning appears
            // only when no assigned worker is an instructor.
            var instructores = hoy.Values.Where(p => p.Esta && nivel(p.Id) == Instructor && !ids.Contains(p.Id)).Select(p => p.Nombre).ToList();
            if (!ids.Any(id => nivel(id) == Instructor))
                avisos.Add($"{string.Join(", ", aprendices.Select(nombre))} {(aprendices.Count == 1 ? "es aprendiz" : "son aprendices")} en {etapa}: " +
                            (instructores.Count > 0 ? $"que {(aprendices.Count == 1 ? "lo" : "los")} acompañe {string.Join(" o ", instructores)}." : "que lo acompañe alguien con experiencia."));
        }

        foreach (var id in ids)
        {
            // This checks the state from before this review's marks, since hoy was built before
            // the loop. It warns only for absent, leave or vacation, not for LIBRE, because LIBRE
            // is not in EstadosAsistencia and First would throw on it.
            var estaba = hoy.TryGetValue(id, out var prev) && prev.Estado is Ausente or Licencia or Vacaciones;
            if (estaba) avisos.Add(prev!.Nombre + " estaba marcado «" + EstadosAsistencia.First(e => e.Codigo == prev.Estado).Nombre.ToLowerInvariant() + "» hoy: quedó presente.");

            // no pisa la entrada de quien ya está presente con hora de llegada
            var ya = hoy.TryGetValue(id, out var p);
            // Someone already present with an arrival time is skipped, so a second review later in
            // the day does not overwrite the earlier arrival. Someone present without an arrival,
            // or not present, is marked again with t as the arrival.
            if (ya && p!.Entrada is not null && p.Esta) continue;
            Marcar(cn, id, t.Date, Presente, p?.Observacion ?? "", t);
        }
        return (null, avisos);
    }

    // ---- lo que pide el nervio de industria ----------------------------------------------

    /// <summary>Cómo está cada etapa para hoy: cuántos la pueden hacer presentes y sin
    /// certificación vencida. Es lo que responde <b>«se cae la máquina y nadie sabe por
    /// qué»</b>: si al templado le queda un solo operario de guardia y hoy no está, lo sabés a
    /// las ocho, no cuando lo llaman a producción.</summary>
    public static List<Cobertura> Coberturas(DateTime? ahora = null, bool conProgramacion = true)
    {
        var t = ahora ?? DateTime.Now;
        using var cn = Db.Open();
        var hab = Habilidades(cn);
        var hoy = Asistencia(cn, t.Date).ToDictionary(p => p.Id);
        var activos = hoy.Keys.ToHashSet();
        // Por cuántos bloques del plan sale cada etapa hoy; sin esto, el aviso es lo mismo
        // haya o no un trabajo por delante y cuando está tranquilo no dice nada.
        var prog = new Dictionary<long, int>();
        if (conProgramacion)
            try
            {
                // Blocks that start today or earlier count, so work carried over from past days
                // still raises the load. A failure in planning is logged, and coverage is then
                // reported with no scheduled counts.
                prog = IndustriaService.Programar(t, null).Bloques
                    .Where(b => b.Inicio.Date <= t.Date)
                    .GroupBy(b => b.EtapaId).ToDictionary(g => g.Key, g => g.Count());
            }
            catch (Exception ex) { Bitacora.Escribir("Habilidades.Programar", ex); }

        return FabricaService.Etapas(cn, true)
            .Select(e =>
            {
                // Only workers in today's list count; inactive workers are left out. Because of
                // that, hoy[id] below always finds the worker.
                var hs = hab.Values.Where(h => h.EtapaId == e.Id && activos.Contains(h.OperarioId)).ToList();
                var quienes = hs.Where(h => h.Vigente(t) >= Autonomo).Select(h => h.OperarioId).ToList()
                               .Where(id => hoy[id].Esta).ToList();
                return new Cobertura(e.Id, e.Nombre, e.Color, Exige(cn, e.Id),
                    hs.Count(h => h.Vigente(t) == Autonomo),
                    hs.Count(h => h.Vigente(t) == Instructor),
                    hs.Count(h => h.Vigente(t) == Aprendiz),
                    quienes.Count,
                    quienes.Select(id => hoy[id].Nombre).ToList(),
                    prog.GetValueOrDefault(e.Id));
            })
            .ToList();
    }

    public sealed record Habilidad(long OperarioId, long EtapaId, int Nivel, DateTime? Vence)
    {
        // Vencida no es «no sabe»: el operario puede enseñar igual, pero el sistema exige que
        // firme quien sí está al día.
        public bool Vencida(DateTime hoy) => Vence is { } v && v.Date < hoy.Date;
        /// <summary>
        /// An expired certification counts as NoSabe everywhere Vigente is used, so it blocks a
        /// stage that demands certification and drops out of coverage.
        /// </summary>
        public int Vigente(DateTime hoy) => Vencida(hoy) ? NoSabe : Nivel;
    }

    /// <param name="Dias">Siete caracteres de lunes a domingo, '1' si se trabaja.</param>
    public sealed record Turno(long Id, string Nombre, TimeSpan Inicio, TimeSpan Fin, string Dias, string Color, bool Activo, int Personas)
    {
        /// <summary>
        /// Equal times count as crossing midnight. GuardarTurno rejects ini == hfin, but rows
        /// written elsewhere could have them, and Horas would then give 24.
        /// </summary>
        public bool CruzaMedianoche => Fin <= Inicio;

        /// <summary>
        /// Example: 22:00 to 06:00 gives 6 + 24 − 22 = 8 hours.
        /// </summary>
        public double Horas => (CruzaMedianoche ? Fin + TimeSpan.FromDays(1) - Inicio : Fin - Inicio).TotalHours;

        /// <summary>
        /// DayOfWeek has Sunday = 0. Adding 6 and taking mod 7 moves Monday to index 0: Monday (1)
        /// gives 0 and Sunday (0) gives 6, matching Dias running Monday to Sunday.
        /// </summary>
        public bool TrabajaEl(DateTime dia) => Dias.Length == 7 && Dias[((int)dia.DayOfWeek + 6) % 7] == '1';

        // Un turno de noche que empezó ayer también cubre la madrugada de hoy.
        public bool Cubre(DateTime t)
        {
            if (TrabajaEl(t.Date) && t.TimeOfDay >= Inicio && (CruzaMedianoche || t.TimeOfDay < Fin)) return true;
            // With 22:00–06:00 on Monday only, Tuesday 03:00 is covered through Monday's start,
            // while Monday 03:00 is not covered.
            return CruzaMedianoche && TrabajaEl(t.Date.AddDays(-1)) && t.TimeOfDay < Fin;
        }

        public string DiasTxt
        {
            get
            {
                var n = new[] { "lu", "ma", "mi", "ju", "vi", "sá", "do" };
                if (Dias == "1111100") return "lunes a viernes";
                if (Dias == "1111110") return "lunes a sábado";
                if (Dias == "1111111") return "todos los días";
                return string.Join(" ", Enumerable.Range(0, 7).Where(i => i < Dias.Length && Dias[i] == '1').Select(i => n[i]));
            }
        }

        public string HorarioTxt => $"{Inicio:hh\\:mm} a {Fin:hh\\:mm}";
    }

    public sealed record Persona(long Id, string Nombre, long? TurnoId, string Turno, string Estado, bool Marcado, DateTime? Entrada, string Observacion)
    {
        public bool Esta => Estado == Presente;
    }

    /// <param name="Quienes">Los <b>nombres</b>, no la cuenta: un jefe no abre la tabla de
    /// operarios para saber quién sostiene la etapa, y si el aviso lo nombra, el puesto
    /// sin cubrir se ve desde la puerta de la fábrica.</param>
    /// <param name="ProgramadasHoy">Cuántos bloques de trabajo del plan tiene hoy la etapa.
    /// Sin esto el aviso de cobertura es el mismo en un día tranquilo que cuando hay diez
    /// órdenes en cola.</param>
    public sealed record Cobertura(long EtapaId, string Etapa, string Color, bool Exige,
        int Autonomos, int Instructores, int Aprendices, int PresentesHabilitados, IReadOnlyList<string> Quienes,
        int ProgramadasHoy)
    {
        // Uno solo o ninguno que sepa hacerla sin ayuda: si falta, la cola se frena entera, no un pedido.
        public bool Riesgo => Autonomos + Instructores <= 1;
        /// <summary>
        /// This is only true on days when the stage has planned work. Without a plan, or if
        /// planning fails, it stays false.
        /// </summary>
        public bool SinNadieHoy => ProgramadasHoy > 0 && PresentesHabilitados == 0;
    }
}
