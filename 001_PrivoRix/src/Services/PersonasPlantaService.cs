using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    /// <summary>La lectura de las personas: quién está trabajando ahora, quién espera, y el historial de cada una.
    ///
    /// Para esto no se guarda nada nuevo. Cada persona aprieta «Empezar» y «Terminar» en su cuenta del Terminal
    /// (tabla <c>fabrica_tiempos</c>), cada etapa tiene sus minutos estándar sacados de las órdenes ya hechas, y lo
    /// que apretó el operario (<c>fabrica_tareas_hechas</c>), lo que revisó (<c>fabrica_inspecciones</c>) y lo que
    /// avisó (<c>fabrica_no_conformidades</c>) quedaban cada uno con la fecha. Este servicio sólo los ordena.</summary>
    public static class PersonasPlantaService
    {
        public const string Bien = "BIEN";
        public const string Justo = "JUSTO";
        public const string Atrasado = "ATRASADO";
        public const string SinEstandar = "SIN_ESTANDAR";
        public const string Olvido = "OLVIDO";
        public const int OlvidoHoras = 12;
        public const double UmbralJusto = 1.2;
        public const double UmbralAtrasado = 1.5;
        public const string SinLlegar = "SIN_LLEGAR";
        public const string Tarde = "TARDE";
        public const string HEmpezo = "Empezó";
        public const string HTermino = "Terminó";
        public const string HTarea = "Tarea";
        public const string HControl = "Control";
        public const string HProblema = "Problema";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Lo que alguien dejó hace menos que esto todavía no cuenta como una orden que espera.</summary>
        public static readonly TimeSpan EsperaQueSeMuestra = TimeSpan.FromMinutes(30);

        private static DateTime? LeerTs(object? v)
        {
            if (v is null || v is DBNull) return null;
            // An unparsable text gives null, and each caller picks its own fallback.
            return DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d) ? d : null;
        }

        private static string Ts(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", Inv);

        /// <summary>Quién está en cada orden ahora mismo, y quién está libre.</summary>
        public static Turno Ahora(DateTime? ahora = null)
        {
            var t = ahora ?? DateTime.Now;
            using var cn = Db.Open();
            var etapas = FabricaService.Etapas(cn).ToDictionary(e => e.Id);

            var rows = Db.Query(cn,
                @"SELECT t.operario_id, op.nombre, t.orden_id, o.numero, t.etapa_id, t.inicio FROM fabrica_tiempos t
                                        JOIN fabrica_operarios op ON op.id = t.operario_id JOIN produccion_ordenes o ON o.id = t.orden_id
                                       WHERE t.fin IS NULL AND IFNULL(o.borrado,0) = 0 ORDER BY t.inicio");

            var trabajando = new List<EnCurso>();
            // Keyed by order and stage so several people on the same stage share one history query
            // and one standard lookup. They all see the same stage total.
            var acumulado = new Dictionary<(long, long), (double minPersona, double minEtapa, int juntos)>();
            foreach (var x in rows)
            {
                var ord = Convert.ToInt64(x["orden_id"]); var eta = Convert.ToInt64(x["etapa_id"]);
                // An unreadable start falls back to the reference time, so that clock shows zero
                // elapsed minutes.
                var desde = LeerTs(x["inicio"]) ?? t;
                var clave = (ord, eta);
                if (!acumulado.TryGetValue(clave, out var acc))
                {
                    var hist = Db.Query(cn, "SELECT inicio, fin, minutos FROM fabrica_tiempos WHERE orden_id = $o AND etapa_id = $e", ("$o", ord), ("$e", eta));
                    // The total counts closed rows by their stored minutes and open rows up to the
                    // reference time, so it grows while people keep working. The third slot counts
                    // the clocks still open on this stage.
                    acc = (hist.Sum(r => Minutos(r, t)), 0, hist.Count(r => r["fin"] is null));
                    var estimado = 0.0;
                    // Any failure computing the standard leaves it at zero, which makes Avance
                    // null and the level SIN_ESTANDAR instead of aborting the whole view.
                    try { estimado = RendimientoService.EstandarOrdenEtapa(cn, ord, eta); } catch { }
                    acc.Item2 = estimado;
                    acumulado[clave] = acc;
                }
                var et = etapas.GetValueOrDefault(eta);
                // Positional arguments here are easy to misread because the cached tuple's second
                // slot holds the standard, not minutes. This clock's own elapsed minutes go to
                // MinPersona, the stage total for everyone goes to MinEtapa, the standard goes to
                // MinEstandar, and the count of open clocks goes to Juntos.
                trabajando.Add(new EnCurso(Convert.ToInt64(x["operario_id"]), Convert.ToString(x["nombre"]) ?? "", ord, Convert.ToInt64(x["numero"]),
                    ProductosDeOrden(cn, ord), eta, et?.Nombre ?? "", et?.Color ?? "", desde, Math.Max(0, (t - desde).TotalMinutes), acc.minPersona, acc.minEtapa, acc.juntos));
            }
            // Los olvidados al final; antes, los que más se pasan de su estándar.
            trabajando = trabajando.OrderBy(x => x.Olvidado ? 1 : 0).ThenBy(x => x.Avance is null ? 1 : 0).ThenByDescending(x => x.Avance ?? 0).ThenByDescending(x => x.MinPersona).ToList();

            // Esperan: órdenes con una etapa pendiente y ninguna persona trabajando en ella ahora.
            var esperan = new List<Esperando>();
            // Se mira hasta un año atrás: una orden atrasada sigue esperando aunque su fecha de entrega ya pasó.
            var tableroEspera = FabricaService.Tablero(t.Date.AddDays(-365), t.Date.AddDays(14), true, t);
            // A stage counts as waiting only when the board lists nobody on it and it is not
            // marked in progress.
            foreach (var tj in tableroEspera.Where(x => x.EtapaId.HasValue && x.Trabajando.Count == 0 && !x.EtapaEnCurso))
            {
                var ultimo = LeerTs(Db.Scalar<string>(cn, "SELECT MAX(fin) FROM fabrica_tiempos WHERE orden_id = $o", ("$o", tj.OrdenId)));
                // Lo que alguien dejó hace muy poco todavía no espera.
                if (ultimo.HasValue && t - ultimo.Value < EsperaQueSeMuestra) continue;
                // An order with no clock history and no finished stage has not started, so it is
                // not shown as waiting.
                if (!ultimo.HasValue && tj.EtapasHechas == 0) continue;
                var et = etapas.GetValueOrDefault(tj.EtapaId!.Value);
                esperan.Add(new Esperando(tj.OrdenId, tj.Numero, tj.Cliente, tj.Resumen, tj.EtapaId.Value, et?.Nombre ?? "", et?.Color ?? "", ultimo, tj.Fecha.Date < t.Date));
            }
            // Primero las que llevan más, y las sin tiempo al final: que lo que no se sabe no tape lo que sí.
            esperan = esperan.OrderBy(x => x.Desde ?? DateTime.MaxValue).ToList();

            // Libres: activos, sin reloj corriendo en ningún lado, y que no estén ausentes hoy.
            var ausentes = TerminalPlantaService.AusentesHoy();
            var fuera = ausentes.Select(a => a.Id).ToHashSet();
            var abierto = trabajando.Select(x => x.OperarioId).ToHashSet();
            // Free means active, not absent today, and with no open clock on any order.
            var libres = FabricaService.Operarios(cn, true).Where(o => !fuera.Contains(o.Id) && !abierto.Contains(o.Id))
                .Select(o => (o.Id, o.Nombre)).ToList();

            return new Turno(trabajando, esperan, libres, ausentes.Select(a => a.Nombre).ToList(), t);
        }

        /// <summary>A qué hora pensar que se dejó el reloj, cuando la persona se olvidó de apretar «Terminar».
        ///
        /// La pista es lo último que marcó desde que empezó: una tarea hecha o un control. Si no hay nada, se suma al
        /// inicio el estándar de la etapa (a lo más una jornada de 8 h), o una hora si no hay estándar.</summary>
        public static DateTime HoraSugeridaDeCierre(EnCurso e)
        {
            using var cn = Db.Open();

            var cierre = new[]
            {
                LeerTs(Db.Scalar<string>(cn, "SELECT MAX(hecha_en) FROM fabrica_tareas_hechas WHERE operario_id = $p AND hecha_en >= $d", ("$p", e.OperarioId), ("$d", Ts(e.Desde)))),
                LeerTs(Db.Scalar<string>(cn, "SELECT MAX(fecha) FROM fabrica_inspecciones WHERE operario_id = $p AND fecha >= $d", ("$p", e.OperarioId), ("$d", Ts(e.Desde))))
            }.Where(x => x.HasValue).Select(x => x!.Value).DefaultIfEmpty().Max();

            // With no task or check since the start, DefaultIfEmpty yields DateTime.MinValue,
            // which never passes this test, so the estimate below is used.
            if (cierre > e.Desde) return cierre;

            // For example, a start of 08:00 with a 600-minute standard is capped at 480,
            // suggesting 16:00. With no standard it suggests 09:00.
            return e.Desde.AddMinutes(e.MinEstandar > 0 ? Math.Min(e.MinEstandar, 480) : 60);
        }

        /// <summary>Cierra un reloj olvidado en la hora que se pidió, y deja constancia en la bitácora.
        /// <c>null</c> si se cerró.</summary>
        public static string? CerrarOlvidado(EnCurso e, DateTime fin)
        {
            // Both checks run before touching the clock, so an invalid time leaves the record open
            // and returns the message instead.
            if (fin <= e.Desde) return $"La hora de término debe ser después del inicio ({e.Desde:dd-MM HH:mm}).";
            if (fin > DateTime.Now) return "La hora de término no puede ser en el futuro.";

            var msg = TerminalPlantaService.Pausar(e.OperarioId, fin);
            // The log entry is written only when pausing returned no message, that is, when the
            // clock was actually closed.
            if (msg is null) Bitacora.Escribir($"Reloj olvidado cerrado: {e.Nombre}, N° {e.Numero} · {e.Etapa}, desde {e.Desde:dd-MM HH:mm} hasta {fin:dd-MM HH:mm}", null);
            return msg;
        }

        /// <summary>Lo que hizo una persona entre dos fechas: su reloj, sus tareas, sus controles y los problemas que
        /// avisó, cada uno con su hora. Son los hechos sueltos, sin juzgarlos.</summary>
        public static Jornada JornadaDe(long operarioId, DateTime desde, DateTime hasta)
        {
            // The range covers whole days. From the 3rd at 10:00 to the 5th, it runs from the 3rd
            // at 00:00:00 to the 5th at 23:59:59, and the later queries compare inclusively on
            // both ends.
            var d0 = desde.Date; var d1 = hasta.Date.AddDays(1).AddSeconds(-1);

            using var cn = Db.Open();
            var etapas = FabricaService.Etapas(cn).ToDictionary(e => e.Id);
            var nombre = Db.Scalar<string>(cn, "SELECT nombre FROM fabrica_operarios WHERE id = $p", ("$p", operarioId)) ?? "";

            var hechos = new List<Hecho>();
            double minutos = 0, estandar = 0;
            var ordenes = new HashSet<long>();

            // El reloj. Uno abierto cuenta hasta ahora.
            var ahora = DateTime.Now;
            // Picks every clock that overlaps the range, including ones started before it. An open
            // clock is treated as ending now.
            foreach (var r in Db.Query(cn,
                @"SELECT t.orden_id, o.numero, t.etapa_id, t.inicio, t.fin, t.minutos FROM fabrica_tiempos t JOIN produccion_ordenes o ON o.id = t.orden_id
                                          WHERE t.operario_id = $p AND t.inicio <= $h AND IFNULL(t.fin, $a) >= $d ORDER BY t.inicio", ("$p", operarioId), ("$d", Ts(d0)), ("$h", Ts(d1)), ("$a", Ts(ahora))))
            {
                var ordId = Convert.ToInt64(r["orden_id"]); var numero = Convert.ToInt64(r["numero"]);
                var et = etapas.GetValueOrDefault(Convert.ToInt64(r["etapa_id"]));
                var inicio = LeerTs(r["inicio"]) ?? d0;
                var fin = LeerTs(r["fin"]);
                ordenes.Add(ordId);
                // Sólo el pedazo que cae dentro del rango.
                var a = inicio < d0 ? d0 : inicio;
                // For example, a clock from 22:00 the day before until 02:00 on the first day of
                // the range adds only 120 minutes.
                var b = (fin ?? ahora) > d1 ? d1 : (fin ?? ahora);
                if (b > a) minutos += (b - a).TotalMinutes;

                // Start and end events are listed only when they fall inside the range, while the
                // minutes above still count the clipped part.
                if (inicio >= d0) hechos.Add(new Hecho(inicio, HEmpezo, "Empezó " + (et?.Nombre ?? "la etapa"), ordId, numero, et?.Nombre ?? "", et?.Color ?? ""));
                if (fin.HasValue && fin.Value <= d1)
                    hechos.Add(new Hecho(fin.Value, HTermino, "Dejó " + (et?.Nombre ?? "la etapa") + " · " + FabricaService.Duracion(Convert.ToDouble(r["minutos"])), ordId, numero, et?.Nombre ?? "", et?.Color ?? ""));
            }

            foreach (var r in Db.Query(cn,
                @"SELECT h.orden_id, o.numero, h.hecha_en, t.nombre, t.etapa_id, IFNULL(p.nombre,'') AS padre FROM fabrica_tareas_hechas h
                                          JOIN fabrica_tareas t ON t.id = h.tarea_id LEFT JOIN fabrica_tareas p ON p.id = t.padre_id JOIN produccion_ordenes o ON o.id = h.orden_id
                                          WHERE h.operario_id = $p AND h.hecha_en >= $d AND h.hecha_en <= $h ORDER BY h.hecha_en", ("$p", operarioId), ("$d", Ts(d0)), ("$h", Ts(d1))))
            {
                var et = etapas.GetValueOrDefault(Convert.ToInt64(r["etapa_id"]));
                var padre = Convert.ToString(r["padre"]) ?? "";
                hechos.Add(new Hecho(LeerTs(r["hecha_en"]) ?? d0, HTarea,
                    (padre.Length > 0 ? padre + " › " : "") + Convert.ToString(r["nombre"])!, Convert.ToInt64(r["orden_id"]), Convert.ToInt64(r["numero"]), et?.Nombre ?? "", et?.Color ?? ""));
                ordenes.Add(Convert.ToInt64(r["orden_id"]));
            }

            int controles = 0, rechazados = 0;
            foreach (var r in Db.Query(cn,
                @"SELECT i.orden_id, o.numero, i.fecha, i.valor, i.aprobado, q.nombre, q.unidad, q.etapa_id FROM fabrica_inspecciones i
                                          JOIN fabrica_calidad_puntos q ON q.id = i.punto_id JOIN produccion_ordenes o ON o.id = i.orden_id
                                          WHERE i.operario_id = $p AND i.fecha >= $d AND i.fecha <= $h ORDER BY i.fecha", ("$p", operarioId), ("$d", Ts(d0)), ("$h", Ts(d1))))
            {
                var ok = Convert.ToInt64(r["aprobado"]) == 1;
                controles++; if (!ok) rechazados++;
                var et = etapas.GetValueOrDefault(Convert.ToInt64(r["etapa_id"]));
                // Values are formatted with the es-CL culture, so decimals use a comma. TrimEnd
                // drops the trailing space when the unit is empty.
                var valor = r["valor"] is null ? "" : (": " + Convert.ToDouble(r["valor"]).ToString("0.##", CultureInfo.GetCultureInfo("es-CL")) + " " + Convert.ToString(r["unidad"])).TrimEnd();
                hechos.Add(new Hecho(LeerTs(r["fecha"]) ?? d0, HControl, $"Control «{r["nombre"]}»{valor} · {(ok ? "aprobado" : "rechazado")}",
                    Convert.ToInt64(r["orden_id"]), Convert.ToInt64(r["numero"]), et?.Nombre ?? "", et?.Color ?? "", Malo: !ok));
            }

            // Los avisos se buscan por el nombre con que el Terminal los firma: nada los cruza mejor que eso.
            int problemas = 0;
            // With no name, the pattern would match every notice signed by anyone, so the search
            // is skipped.
            if (nombre.Length > 0)
                foreach (var r in Db.Query(cn,
                    @"SELECT n.orden_id, o.numero, n.fecha, n.motivo, n.cantidad, n.etapa_id FROM fabrica_no_conformidades n LEFT JOIN produccion_ordenes o ON o.id = n.orden_id
                                              WHERE n.descripcion LIKE $q AND n.fecha >= $d AND n.fecha <= $h ORDER BY n.fecha", ("$q", "Avisado por " + nombre + " %"), ("$d", Ts(d0)), ("$h", Ts(d1))))
                {
                    problemas++;
                    var et = r["etapa_id"] is null ? null : etapas.GetValueOrDefault(Convert.ToInt64(r["etapa_id"]));
                    hechos.Add(new Hecho(LeerTs(r["fecha"]) ?? d0, HProblema, $"Avisó un problema: {r["motivo"]} ({Convert.ToDouble(r["cantidad"]):0.##})",
                        r["orden_id"] is null ? null : Convert.ToInt64(r["orden_id"]), r["numero"] is null ? null : Convert.ToInt64(r["numero"]),
                        et?.Nombre ?? "", et?.Color ?? "", Malo: true));
                }

            // Lo que vale lo producido, no el tiempo pegado a la mesa: por cada etapa terminada, su estándar repartido
            // según los minutos que esta persona le puso.
            foreach (var r in Db.Query(cn,
                @"SELECT orden_id, etapa_id, SUM(minutos) AS mio FROM fabrica_tiempos WHERE operario_id = $p AND fin IS NOT NULL AND inicio >= $d AND inicio <= $h GROUP BY orden_id, etapa_id", ("$p", operarioId), ("$d", Ts(d0)), ("$h", Ts(d1))))
            {
                var ordId = Convert.ToInt64(r["orden_id"]); var etId = Convert.ToInt64(r["etapa_id"]);
                var totalOrden = Db.Scalar<double>(cn,
                    "SELECT IFNULL(SUM(minutos),0) FROM fabrica_tiempos WHERE orden_id = $o AND etapa_id = $e AND fin IS NOT NULL", ("$o", ordId), ("$e", etId));
                var terminada = Db.Scalar<long>(cn,
                    "SELECT COUNT(*) FROM fabrica_avance WHERE orden_id = $o AND etapa_id = $e AND estado = 'TERMINADA'", ("$o", ordId), ("$e", etId)) > 0;
                // Only finished stages count, and a zero total would divide by zero.
                if (!terminada || totalOrden <= 0) continue;
                var std = 0.0;
                try { std = RendimientoService.EstandarOrdenEtapa(cn, ordId, etId); } catch { }
                // For example, a 90-minute standard where this person logged 30 of the 60 total
                // minutes credits 45 minutes.
                estandar += std * Convert.ToDouble(r["mio"]) / totalOrden;
            }

            int tareas = hechos.Count(h => h.Tipo == HTarea);
            // At the same instant a start is listed before the other events.
            return new Jornada(hechos.OrderBy(h => h.Cuando).ThenBy(h => h.Tipo == HEmpezo ? 0 : 1).ToList(), minutos, tareas, ordenes.Count, controles, rechazados, problemas, estandar);
        }

        private static double Minutos(Dictionary<string, object?> r, DateTime ahora)
        {
            // Closed rows use the stored minutes and open ones count up to the given time, never
            // below zero.
            if (r["fin"] is not null) return Convert.ToDouble(r["minutos"]);
            return Math.Max(0, (ahora - (LeerTs(r["inicio"]) ?? ahora)).TotalMinutes);
        }

        private static string ProductosDeOrden(SqliteConnection cn, long orden) =>
            string.Join(" · ", Db.Query(cn,
                "SELECT p.nombre FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id\n                                                                         WHERE d.orden_id = $o ORDER BY d.id", ("$o", orden)).Select(r => Convert.ToString(r["nombre"]) ?? ""));

        /// <summary>Una orden que espera en una etapa sin nadie trabajándola.</summary>
        public sealed record Esperando(long OrdenId, long Numero, string Cliente, string Producto, long EtapaId,
            string Etapa, string Color, DateTime? Desde, bool Atrasada);

        /// <summary>Quién está trabajando, qué espera, y quién está libre.</summary>
        public sealed record Turno(IReadOnlyList<EnCurso> Trabajando, IReadOnlyList<Esperando> Esperan, IReadOnlyList<(long Id, string Nombre)> Libres, IReadOnlyList<string> Ausentes, DateTime Ahora);

        /// <summary>Una persona que llegó tarde a su turno o que todavía no llega, con las etapas que quedan sin
        /// cubrir si falta.</summary>
        public sealed record Asistencia(long OperarioId, string Nombre, string Turno, TimeSpan Inicio, string Estado, DateTime? Llego, int MinutosTarde, IReadOnlyList<string> Depende);

        /// <summary>Minutos después de la entrada del turno con que todavía no se cuenta como atraso.</summary>
        public const int MinutosDeGracia = 10;

        /// <summary>Quiénes llegaron tarde a su turno de hoy y quiénes, pasada la gracia, todavía no marcan entrada
        /// ni abren su reloj.</summary>
        public static List<Asistencia> AsistenciaDelTurno(DateTime? ahora = null)
        {
            DateTime t = ahora ?? DateTime.Now;
            using var cn = Db.Open();
            var turnos = HabilidadesService.Turnos(cn).ToDictionary(x => x.Id);
            var personas = HabilidadesService.Asistencia(cn, t.Date);

            // Los relojes abiertos desde ayer: quien empezó a trabajar, llegó.
            var relojes = Db.Query(cn, "SELECT operario_id, inicio FROM fabrica_tiempos WHERE inicio >= $d", ("$d", Ts(t.Date.AddDays(-1))))
                .ToLookup(r => Convert.ToInt64(r["operario_id"]), r => LeerTs(r["inicio"]));

            Dictionary<long, HabilidadesService.Persona>? asistenciaDeAyer = null;
            List<HabilidadesService.Cobertura> coberturas;
            // If coverage fails, missing people are still reported, just with no dependent stages.
            try { coberturas = HabilidadesService.Coberturas(t, true); }
            catch { coberturas = new List<HabilidadesService.Cobertura>(); }

            var tarde = new List<Asistencia>();
            var sin = new List<(HabilidadesService.Persona P, HabilidadesService.Turno T, DateTime Inicio)>();
            foreach (var p in personas.Where(x => x.Esta))
            {
                if (p.TurnoId is null || !turnos.TryGetValue(p.TurnoId.Value, out var turno) || !turno.Activo) continue;

                // For a shift crossing midnight, such as 22:00 to 06:00, at 03:00 the time of day
                // is before the end, so the shift belongs to the previous day.
                var turnoDeHoy = turno.CruzaMedianoche && t.TimeOfDay < turno.Fin;
                var dia = turnoDeHoy ? t.Date.AddDays(-1) : t.Date;
                if (!turno.TrabajaEl(dia)) continue;

                var inicio = dia + turno.Inicio;
                // A midnight-crossing shift ends the next calendar day.
                var fin = dia + turno.Fin + (turno.CruzaMedianoche ? TimeSpan.FromDays(1) : TimeSpan.Zero);

                var entradaCierta = p.Entrada;
                // A night shift's entry is recorded on the day it started, so yesterday's
                // attendance is read, and it is loaded only once for all such people.
                if (entradaCierta is null && turnoDeHoy)
                {
                    asistenciaDeAyer ??= HabilidadesService.Asistencia(cn, dia).ToDictionary(x => x.Id);
                    entradaCierta = asistenciaDeAyer.GetValueOrDefault(p.Id)?.Entrada;
                }

                // El primer reloj desde una hora antes de la entrada.
                var primerReloj = relojes[p.Id].Where(i => i.HasValue && i.Value >= inicio.AddHours(-1)).OrderBy(i => i).FirstOrDefault();
                // A recorded entry wins over the clock.
                var llego = entradaCierta ?? primerReloj;

                if (llego is null)
                {
                    // Todavía está a tiempo: sólo se cuenta después de vencida la gracia y mientras dure el turno.
                    if (t > inicio.AddMinutes(MinutosDeGracia) && t < fin) sin.Add((p, turno, inicio));
                    continue;
                }

                // Rounded to whole minutes. Early arrivals give negative values and are not
                // listed.
                var tardeMin = (int)Math.Round((llego.Value - inicio).TotalMinutes);
                if (tardeMin > MinutosDeGracia)
                    tarde.Add(new Asistencia(p.Id, p.Nombre, turno.Nombre, turno.Inicio, Tarde,
                        llego, tardeMin, Array.Empty<string>()));
            }

            // Los que no llegan: de qué etapas programadas hoy son parte sin que haya otra persona habilitada presente.
            foreach (var (p, turno, inicio) in sin)
            {
                var depende = coberturas
                    .Where(c => c.ProgramadasHoy > 0 && c.Quienes.Contains(p.Nombre) && !(c.PresentesHabilitados > 1))
                    .Select(c => c.Etapa).ToList();

                tarde.Add(new Asistencia(p.Id, p.Nombre, turno.Nombre, turno.Inicio,
                    SinLlegar, null, (int)(t - inicio).TotalMinutes, depende));
            }

            return tarde
                .OrderBy(a => a.Estado == SinLlegar ? 0 : 1)     // arriba los que todavía no llegan
                .ThenByDescending(a => a.Depende.Count)           // y dentro de cada grupo, el que más depende
                .ThenByDescending(a => a.MinutosTarde).ToList();
        }

        /// <summary>Un hecho de la jornada de una persona.</summary>
        public sealed record Hecho(DateTime Cuando, string Tipo, string Texto, long? OrdenId, long? Numero, string Etapa, string Color, bool Malo = false);

        /// <summary>La jornada de una persona: sus hechos en orden, y los totales.</summary>
        public sealed record Jornada(
            IReadOnlyList<Hecho> Hechos, double Minutos, int Tareas, int Ordenes, int Controles, int Rechazados, int Problemas, double MinEstandar);

        /// <summary>Una etapa con gente poniéndole mano.
        ///
        /// Separa lo que lleva esta persona con su reloj (<see cref="MinPersona"/>) de lo que lleva la etapa entre
        /// todos (<see cref="MinEtapa"/>), que es lo que se compara con el estándar.</summary>
        public sealed record EnCurso(long OperarioId, string Nombre, long OrdenId, long Numero, string Producto,
            long EtapaId, string Etapa, string Color, DateTime Desde, double MinPersona, double MinEtapa, double MinEstandar, int Juntos)
        {
            /// <summary>Minutos puestos en la etapa frente a su estándar; <c>null</c> si no hay estándar.</summary>
            public double? Avance => MinEstandar > 0 ? MinEtapa / MinEstandar : null;

            /// <summary>Un reloj que lleva más de <c>OlvidoHoras</c> corriendo es un olvido, no un trabajo.</summary>
            public bool Olvidado => MinPersona > OlvidoHoras * 60;

            /// <summary>El nivel frente al estándar de la etapa, con los umbrales de arriba.</summary>
            public string Nivel
            {
                get
                {
                    // A forgotten clock is reported as such even if the stage also lacks a
                    // standard.
                    if (Olvidado) return Olvido;
                    if (!(Avance is double x)) return SinEstandar;
                    // For example, a ratio of 1.3 is JUSTO, 1.5 or more is ATRASADO, and below 1.2
                    // is BIEN.
                    return x >= UmbralAtrasado ? Atrasado : x >= UmbralJusto ? Justo : Bien;
                }
            }
        }
    }
}
