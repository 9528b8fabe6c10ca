/*
 * Manages maintenance work orders and their checklists in SQLite. An order moves from SOLICITADA
 * to ASIGNADA, then EN_CURSO, then TERMINADA, then CERRADA, and can become ANULADA while it is
 * still open. Solicitar and DesdePlan create orders through Crear. Asignar, Empezar, Cerrar and
 * Anular are UPDATEs whose WHERE on estado allows only the valid transitions, and they return an
 * error text when no row changed. Terminar hands the work record to IndustriaService, then copies
 * the newest record back onto the order. Reads go through Sql and Leer, and Medir computes the
 * daily indicators in memory from every order.
 */
using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Órdenes de trabajo de mantención: pedir → ejecutar con lista de chequeo → dejar conforme.</summary>
public static partial class OtMantencionService
{
    /// <summary>
    /// Invariant culture keeps stored dates and formatted quantities the same whatever the
    /// machine's regional settings are.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Codes stored in the estado column. The SQL in Asignar, Empezar, Terminar, Cerrar, Anular and
    /// DesdePlan repeats these same values as literals, so a change here must also be made there.
    /// </summary>
    public const string Solicitada = "SOLICITADA", Asignada = "ASIGNADA", EnCurso = "EN_CURSO",
        Terminada = "TERMINADA", Cerrada = "CERRADA", Anulada = "ANULADA";

    public const string Preventiva = "PREVENTIVA", Correctiva = "CORRECTIVA", Mejora = "MEJORA";

    /// <summary>
    /// Crear and Asignar replace any value outside this list with MEDIA. Lista sorts ALTA first,
    /// then MEDIA, then everything else.
    /// </summary>
    public static readonly string[] Prioridades = ["ALTA", "MEDIA", "BAJA"];

    /// <summary>
    /// Threshold used by Urgente. For example, an ALTA order requested at 08:00 and not yet started
    /// becomes urgent at 12:00, because 4 hours is at least 4.
    /// </summary>
    public const int HorasUrgencia = 4;

    /// <summary>
    /// Snapshot of one row that Leer builds. Its properties are init-only, so changes go through
    /// the service methods and not through this object.
    /// </summary>
    public sealed class Ot
    {
        public long Id { get; init; }
        public long Numero { get; init; }
        public DateTime Fecha { get; init; }
        public long CentroId { get; init; }
        public string Centro { get; init; } = "";
        public string Tipo { get; init; } = Correctiva;
        public long? PlanId { get; init; }
        public string Prioridad { get; init; } = "MEDIA";
        public string Descripcion { get; init; } = "";
        public string Solicitante { get; init; } = "";
        public string Responsable { get; init; } = "";
        public DateTime? Programada { get; init; }
        public DateTime? Inicio { get; init; }
        public DateTime? Fin { get; init; }
        public string Estado { get; init; } = Solicitada;
        public string Trabajo { get; init; } = "";
        public long? ParadaId { get; init; }
        public long? RegistroId { get; init; }
        public double Costo { get; init; }
        public string RecibeConforme { get; init; } = "";
        public DateTime? CerradaEn { get; init; }
        public IReadOnlyList<Chequeo> Chequeos { get; init; } = [];

        /// <summary>
        /// TERMINADA is not open here, so Terminar, Urgente and Atrasada skip it. Lista with
        /// soloAbiertas does include it.
        /// </summary>
        public bool Abierta => Estado is Solicitada or Asignada or EnCurso;

        /// <summary>
        /// Any unknown code is shown as Anulada.
        /// </summary>
        public string EstadoTxt => Estado switch
        {
            Solicitada => "Solicitada", Asignada => "Asignada", EnCurso => "En curso",
            Terminada => "Terminada (por recibir)", Cerrada => "Cerrada", _ => "Anulada",
        };

        /// <summary>
        /// Any tipo other than PREVENTIVA or MEJORA is shown as Correctiva.
        /// </summary>
        public string TipoTxt => Tipo switch { Preventiva => "Preventiva", Mejora => "Mejora", _ => "Correctiva" };

        /// <summary>Horas entre que se pidió y empezó a trabajarse. Null si aún no empieza.</summary>
        public double? HorasRespuesta => Inicio is { } i ? Math.Max(0, (i - Fecha).TotalHours) : null;

        /// <summary>Minutos que tomó reparar. Null mientras esté abierta.</summary>
        public double? MinReparacion => Inicio is { } i && Fin is { } f ? Math.Max(0, (f - i).TotalMinutes) : null;

        /// <summary>Una falla que lleva horas sin que nadie la tome.</summary>
        public bool Urgente(DateTime ahora) =>
            Prioridad == "ALTA" && Inicio is null && Estado is Solicitada or Asignada
            && (ahora - Fecha).TotalHours >= HorasUrgencia;

        /// <summary>
        /// Compares whole days only. An order scheduled for today is not late, and one scheduled
        /// for yesterday is late from midnight on, whatever the hour.
        /// </summary>
        public bool Atrasada(DateTime ahora) => Abierta && Programada is { } p && p.Date < ahora.Date;
    }

    /// <summary>
    /// Hecho comes from the hecho column, and a null or zero value means not done.
    /// </summary>
    public sealed record Chequeo(long Id, string Que, bool Hecho);

    /// <summary>Lo que el jefe de mantención mira a diario para ver si va al día.</summary>
    public sealed record Indicadores(int Abiertas, int PorRecibir, int Urgentes,
        double? HorasRespuesta, double? MinReparacion, double? PctPreventivas, int Cerradas90);

    /// <summary>
    /// Base query that leaves out soft-deleted orders. Callers append further AND conditions and an
    /// ORDER BY, so it has to keep ending in its WHERE condition.
    /// </summary>
    private const string Sql = "SELECT o.*, c.nombre AS centro FROM fabrica_mant_ot o JOIN fabrica_centros c ON c.id = o.centro_id WHERE IFNULL(o.borrado,0) = 0";

    public static List<Ot> Lista(bool soloAbiertas = false)
    {
        using var cn = Db.Open();
        // The first sort key is a boolean that is 0 for active orders and 1 for CERRADA or
        // ANULADA, which puts finished history last. Within each group the order is priority, then
        // the oldest request first.
        return Db.Query(cn, Sql + (soloAbiertas ? " AND o.estado IN ('" + Solicitada + "','" + Asignada + "','" + EnCurso + "','" + Terminada + "')" : "") +
                            " ORDER BY o.estado IN ('" + Cerrada + "','" + Anulada + "'), " +
                            "CASE o.prioridad WHEN 'ALTA' THEN 0 WHEN 'MEDIA' THEN 1 ELSE 2 END, o.fecha")
            .Select(r => Leer(cn, r)).ToList();
    }

    /// <summary>
    /// Returns null when the id does not exist or the order is soft-deleted.
    /// </summary>
    public static Ot? PorId(long id)
    {
        using var cn = Db.Open();
        return Db.Query(cn, Sql + " AND o.id = $i", ("$i", id)).Select(r => Leer(cn, r)).FirstOrDefault();
    }

    private static long Crear(SqliteConnection cn, long centroId, string tipo, long? planId, string prioridad,
        string descripcion, string solicitante, long? paradaId, DateTime cuando, IEnumerable<string> chequeos)
    {
        // The number is the highest existing one plus one. If the highest is 41 the new order gets
        // 42, and an empty table gives 1.
        var num = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero),0) + 1 FROM fabrica_mant_ot");
        Db.Execute(cn, """
            INSERT INTO fabrica_mant_ot (numero, fecha, centro_id, tipo, plan_id, prioridad, descripcion, solicitante, parada_id, usuario_id)
                         VALUES ($n, $f, $c, $t, $p, $pr, $d, $s, $pa, $u)
            """, ("$n", num), ("$f", Ts(cuando)), ("$c", centroId), ("$t", tipo), ("$p", planId),
            ("$pr", Prioridades.Contains(prioridad) ? prioridad : "MEDIA"), ("$d", descripcion.Trim()),
            ("$s", (solicitante ?? "").Trim()), ("$pa", paradaId),
            ("$u", Session.UserId > 0 ? Session.UserId : null));
        // The id has to be read right after the order INSERT, before the checklist INSERTs, which
        // would change the last inserted id.
        var id = Db.LastInsertId(cn);
        // Blank items are dropped and the rest are trimmed. An empty sequence leaves the order
        // with no checklist, so Terminar does not block on it.
        foreach (var q in chequeos.Where(x => x.Trim().Length > 0))
            Db.Execute(cn, "INSERT INTO fabrica_mant_ot_chequeo (ot_id, que) VALUES ($o, $q)", ("$o", id), ("$q", q.Trim()));
        return id;
    }

    /// <summary>Avisa a mantención, detenida o no. Una máquina detenida detiene la producción y queda registrado.</summary>
    public static (long Id, string? Error) Solicitar(long centroId, string descripcion, string prioridad,
        string solicitante, bool detenida, string tipo = Correctiva, DateTime? ahora = null)
    {
        var cuando = ahora ?? DateTime.Now;
        // The description is checked before any connection is opened. Null counts as empty.
        if ((descripcion ?? "").Trim().Length < 3) return (0, "Cuenta qué le pasa a la máquina (ej.: «hace un ruido al cortar»).");
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_centros WHERE id = $c", ("$c", centroId)) == 0)
            return (0, "Elige la máquina.");

        // Finds the newest stoppage still open for this machine that is not deleted. A result of 0
        // means there is none.
        var parada = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(id),0) FROM fabrica_paradas WHERE centro_id = $c AND fin IS NULL AND IFNULL(borrado,0) = 0", ("$c", centroId));
        long? paradaId = parada > 0 ? parada : null;
        // A new stoppage is registered only when the machine is reported as stopped and none is
        // open yet. The highest stoppage id for the machine is then taken as the one just created.
        if (detenida && paradaId is null)
        {
            var err = IndustriaService.RegistrarParada(centroId, cuando, null, "Falla mecánica", false,
                "Avisada a mantención: " + descripcion.Trim());
            if (err is not null) return (0, err);
            paradaId = Db.Scalar<long>(cn, "SELECT MAX(id) FROM fabrica_paradas WHERE centro_id = $c", ("$c", centroId));
        }
        var esPla = tipo is Preventiva or Mejora;
        // Any type other than PREVENTIVA or MEJORA is stored as CORRECTIVA. An open stoppage is
        // linked only when detenida is true, so one is not attached to a machine reported as
        // running.
        return (Crear(cn, centroId, esPla ? tipo : Correctiva, null, prioridad, descripcion, solicitante, detenida ? paradaId : null, cuando, []), null);
    }

    /// <summary>Ordena el cambio de un repuesto o una revisión que un plan pide: lleva su propio trabajo y
    /// su propia plantilla, anotados de antemano para que quien haga el trabajo solo marque visto/no visto.
    /// La orden guarda el plan y la fecha que tenía programada, así «lo hicieron a tiempo» se calcula sola.</summary>
    public static (long Id, string? Error) DesdePlan(long planId)
    {
        var p = IndustriaService.Planes().FirstOrDefault(x => x.Id == planId);
        if (p == null) return (0, "Ese plan ya no existe.");

        using var cn = Db.Open();
        // Blocks a second open order for the same plan and returns the existing id together with
        // the error. TERMINADA is not counted, so a new order can be made once the previous one is
        // finished.
        var ya = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(id),0) FROM fabrica_mant_ot WHERE plan_id = $p AND estado IN ('SOLICITADA','ASIGNADA','EN_CURSO') AND IFNULL(borrado,0) = 0", ("$p", planId));
        if (ya > 0) return (ya, "Ese preventivo ya tiene una orden de trabajo abierta.");

        // The checklist holds the plan's task, one line per spare part the plan lists, and a final
        // test. The "0.##" format writes 2 as "2" and 1.5 as "1.5".
        var lista = new List<string> { p.Tarea };
        lista.AddRange(RepuestosService.DelPlan(cn, planId).Select(r => $"Cambiar/usar {r.Nombre} ({r.Cantidad.ToString("0.##", Inv)} {r.Unidad})".Replace("  ", " ")));
        lista.Add("Probar la máquina antes de entregarla");

        // A plan whose Estado is "Vencido" produces an ALTA order, and any other plan produces
        // MEDIA.
        var id = Crear(cn, p.CentroId, Preventiva, planId, p.Estado == "Vencido" ? "ALTA" : "MEDIA",
            p.Tarea, "Plan preventivo", null, DateTime.Now, lista);
        // Crear does not take a scheduled date, so the plan's next date is written afterwards, as
        // a date only.
        if (p.Proxima is { } prox)
            Db.Execute(cn, "UPDATE fabrica_mant_ot SET programada = $p WHERE id = $i", ("$p", prox.ToString("yyyy-MM-dd", Inv)), ("$i", id));
        return (id, null);
    }

    /// <summary>El jefe de mantención se la asigna a alguien y le pone fecha.</summary>
    public static string? Asignar(long id, string responsable, DateTime? programada, string prioridad)
    {
        // Also works while EN_CURSO, so an order can be reassigned or rescheduled. Only SOLICITADA
        // moves forward to ASIGNADA. A null programada clears the date.
        if ((responsable ?? "").Trim().Length < 2) return "Indica quién la hace.";
        using var cn = Db.Open();
        var n = Db.Execute(cn, """
            UPDATE fabrica_mant_ot SET responsable = $r, programada = $p, prioridad = $pr,
                                        estado = CASE WHEN estado = 'SOLICITADA' THEN 'ASIGNADA' ELSE estado END, updated_at = datetime('now','localtime')
                                  WHERE id = $i AND estado IN ('SOLICITADA','ASIGNADA','EN_CURSO')
            """, ("$r", responsable.Trim()), ("$p", programada?.ToString("yyyy-MM-dd", Inv)),
            ("$pr", Prioridades.Contains(prioridad) ? prioridad : "MEDIA"), ("$i", id));
        return n == 0 ? "Esa orden ya no está abierta." : null;
    }

    public static string? Empezar(long id, DateTime? ahora = null)
    {
        using var cn = Db.Open();
        // Only SOLICITADA or ASIGNADA can start, so inicio is set at most once. A second call
        // returns the error.
        var n = Db.Execute(cn, "UPDATE fabrica_mant_ot SET estado = 'EN_CURSO', inicio = $t, updated_at = datetime('now','localtime') WHERE id = $i AND estado IN ('SOLICITADA','ASIGNADA')",
            ("$t", Ts(ahora ?? DateTime.Now)), ("$i", id));
        return n == 0 ? "Esa orden ya empezó o no está abierta." : null;
    }

    /// <summary>Marca un punto de la lista de chequeo.</summary>
    public static void MarcarChequeo(long chequeoId, bool hecho)
    {
        using var cn = Db.Open();
        // The order's state is not checked. The second statement finds the parent order through
        // the checklist item and updates its timestamp.
        Db.Execute(cn, "UPDATE fabrica_mant_ot_chequeo SET hecho = $h WHERE id = $i", ("$h", hecho ? 1 : 0), ("$i", chequeoId));
        Db.Execute(cn, "UPDATE fabrica_mant_ot SET updated_at = datetime('now','localtime') WHERE id = (SELECT ot_id FROM fabrica_mant_ot_chequeo WHERE id = $i)", ("$i", chequeoId));
    }

    public static string? AgregarChequeo(long otId, string que)
    {
        // An item added here starts as not done, so Terminar refuses to finish the order until it
        // is marked.
        if ((que ?? "").Trim().Length < 3) return "Escribe qué hay que revisar.";
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO fabrica_mant_ot_chequeo (ot_id, que) VALUES ($o, $q)", ("$o", otId), ("$q", que.Trim()));
        Db.Execute(cn, "UPDATE fabrica_mant_ot SET updated_at = datetime('now','localtime') WHERE id = $o", ("$o", otId));
        return null;
    }

    /// <summary>Deja terminada la orden y el trabajo. No deja usarla para algo que no está hecho: mientras
    /// quede un punto sin marcar no se puede terminar. El registro que descuenta los repuestos lo hace
    /// IndustriaService.RegistrarMantencion, que es la misma puerta que usa el preventivo de siempre.</summary>
    public static (List<string> Avisos, string? Error) Terminar(long id, string trabajo, double costoManoObra,
        IReadOnlyList<(long RepuestoId, double Cantidad)>? repuestos = null, DateTime? ahora = null, double? minutosManual = null)
    {
        var cuando = ahora ?? DateTime.Now;
        var avisos = new List<string>();
        // Checks run in this order: the order exists, it is open, the work is described, and every
        // checklist item is marked. The last message lists the unmarked items.
        var o = PorId(id);
        if (o == null) return (avisos, "La orden ya no existe.");
        if (!o.Abierta) return (avisos, "Esa orden ya no está abierta.");
        if ((trabajo ?? "").Trim().Length < 3) return (avisos, "Escribe qué se hizo.");
        if (o.Chequeos.Any(c => !c.Hecho))
            return (avisos, "Falta marcar en la lista de chequeo: " + string.Join(", ", o.Chequeos.Where(c => !c.Hecho).Select(c => c.Que)) + ".");

        // If work was never started, the start is the finish time. For example, a start at 10:00
        // and a finish at 11:30 gives 90 minutes. With a manual value of 45 and no start, inicio
        // is set 45 minutes before the finish. With a manual value and an existing start, the
        // start is kept and the manual minutes are used.
        var inicio = o.Inicio ?? cuando;
        var minutos = minutosManual is > 0 ? minutosManual.Value : Math.Max(0, (cuando - inicio).TotalMinutes);
        if (minutosManual is > 0 && o.Inicio is null) inicio = cuando.AddMinutes(-minutosManual.Value);

        // The maintenance is recorded first. If that fails, the method returns before the order is
        // touched, so it stays open.
        var errMant = IndustriaService.RegistrarMantencion(o.CentroId, o.PlanId, cuando, $"OT N° {o.Numero}: {trabajo.Trim()}", minutos, costoManoObra, repuestos, out var avisosMant);
        if (errMant is not null) return (avisos, errMant);
        avisos.AddRange(avisosMant);

        using var cn = Db.Open();
        // The newest maintenance record for the machine is taken as the one just written. Its
        // stored cost is copied onto the order.
        var regId = Db.Scalar<long>(cn, "SELECT MAX(id) FROM fabrica_mant_registros WHERE centro_id = $c", ("$c", o.CentroId));
        var costo = Db.Scalar<double>(cn, "SELECT costo FROM fabrica_mant_registros WHERE id = $r", ("$r", regId));
        Db.Execute(cn, """
            UPDATE fabrica_mant_ot SET estado = 'TERMINADA', inicio = $i, fin = $f, trabajo = $tr, registro_id = $r, costo = $co, updated_at = datetime('now','localtime')
                          WHERE id = $id
            """, ("$i", Ts(inicio)), ("$f", Ts(cuando)), ("$tr", trabajo.Trim()), ("$r", regId), ("$co", costo), ("$id", id));

        // The linked stoppage is closed only if it is still open at this point.
        if (o.ParadaId is { } pid && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_paradas WHERE id = $p AND fin IS NULL", ("$p", pid)) > 0)
        {
            IndustriaService.CerrarParada(pid, cuando);
            avisos.Add(o.Centro + " quedó funcionando (se cerró su parada).");
        }
        return (avisos, null);
    }

    /// <summary>Quien la pidió dice que quedó como la quería, o no. Solo se cierra lo terminado.</summary>
    public static string? Cerrar(long id, string recibeConforme)
    {
        // Only a TERMINADA order can be closed. Any other state returns the message.
        if ((recibeConforme ?? "").Trim().Length < 2) return "Escribe el nombre de quien recibe la máquina conforme.";
        using var cn = Db.Open();
        return Db.Execute(cn, """
            UPDATE fabrica_mant_ot SET estado = 'CERRADA', recibe_conforme = $r, cerrada_en = datetime('now','localtime'), updated_at = datetime('now','localtime')
                                  WHERE id = $i AND estado = 'TERMINADA'
            """, ("$r", recibeConforme.Trim()), ("$i", id)) == 0 ? "Solo se cierra una orden terminada." : null;
    }

    public static string? Anular(long id, string motivo)
    {
        // Only open states can be cancelled. The reason is stored in trabajo behind an "Anulada: "
        // prefix.
        if ((motivo ?? "").Trim().Length < 3) return "Escribe por qué se anula.";
        using var cn = Db.Open();
        return Db.Execute(cn, """
            UPDATE fabrica_mant_ot SET estado = 'ANULADA', trabajo = 'Anulada: ' || $m, updated_at = datetime('now','localtime')
                                  WHERE id = $i AND estado IN ('SOLICITADA','ASIGNADA','EN_CURSO')
            """, ("$m", motivo.Trim()), ("$i", id)) == 0 ? "Esa orden ya no se puede anular." : null;
    }

    /// <summary>Indicadores: tiempo de respuesta y de reparación de los últimos 90 días, cuántas
    /// órdenes hay abiertas y cuántas son urgencia. Las mide el código, no se declaran.</summary>
    public static Indicadores Medir(DateTime? ahora = null)
    {
        // The 90-day window is filtered by request date (Fecha), not by finish. "Closed" here
        // means any order with a finish time, which covers both TERMINADA and CERRADA.
        var t = ahora ?? DateTime.Now;
        var todas = Lista(false);
        var cerradas = todas.Where(o => o.Fin is not null && o.Fecha >= t.AddDays(-90)).ToList();
        var abiertas = todas.Count(o => o.Abierta);
        var porRecibir = todas.Count(o => o.Estado == Terminada);
        var urgentes = todas.Count(o => o.Urgente(t));
        // DefaultIfEmpty with NaN lets Average run on an empty set, and NaN later becomes null.
        var resp = cerradas.Where(o => o.HorasRespuesta is not null).Select(o => o.HorasRespuesta!.Value).DefaultIfEmpty(double.NaN).Average();
        var mant = cerradas.Where(o => o.MinReparacion is not null).Select(o => o.MinReparacion!.Value).DefaultIfEmpty(double.NaN).Average();
        // Response hours are rounded to one decimal and repair minutes to whole numbers.
        // PctPreventivas is a fraction, not a percentage: 3 preventive orders out of 12 closed
        // gives 0.25.
        return new(abiertas, porRecibir, urgentes,
            double.IsNaN(resp) ? null : Math.Round(resp, 1), double.IsNaN(mant) ? null : Math.Round(mant, 0),
            cerradas.Count > 0 ? (double)cerradas.Count(o => o.Tipo == Preventiva) / cerradas.Count : null, cerradas.Count);
    }

    /// <summary>
    /// Same text layout as datetime('now','localtime'), so every stored timestamp parses alike in
    /// Fecha.
    /// </summary>
    private static string Ts(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    private static DateTime? Fecha(object? v)
    {
        // A null or DBNull value becomes an empty string, which fails to parse and returns null.
        var s = Convert.ToString(v, Inv);
        return DateTime.TryParse(s, Inv, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>Una OT leída de <see cref="Sql"/>, con su lista de chequeo en el orden en que se anotó.</summary>
    private static Ot Leer(SqliteConnection cn, Dictionary<string, object?> r)
    {
        // Turns both null and DBNull into null for the optional foreign keys.
        static long? Id(object? v) => v is null or DBNull ? null : Convert.ToInt64(v, Inv);
        static string Txt(object? v) => Convert.ToString(v, Inv) ?? "";
        var id = Convert.ToInt64(r["id"], Inv);
        // The checklist is loaded with one extra query per order, in insertion order by id. An
        // unreadable fecha falls back to DateTime.MinValue, and missing tipo, prioridad or estado
        // fall back to their defaults.
        return new Ot
        {
            Id = id,
            Numero = Convert.ToInt64(r["numero"], Inv),
            Fecha = Fecha(r["fecha"]) ?? DateTime.MinValue,
            CentroId = Convert.ToInt64(r["centro_id"], Inv),
            Centro = Txt(r["centro"]),
            Tipo = r["tipo"] is null ? Correctiva : Txt(r["tipo"]),
            PlanId = Id(r["plan_id"]),
            Prioridad = r["prioridad"] is null ? "MEDIA" : Txt(r["prioridad"]),
            Descripcion = Txt(r["descripcion"]),
            Solicitante = Txt(r["solicitante"]),
            Responsable = Txt(r["responsable"]),
            Programada = Fecha(r["programada"]),
            Inicio = Fecha(r["inicio"]),
            Fin = Fecha(r["fin"]),
            Estado = r["estado"] is null ? Solicitada : Txt(r["estado"]),
            Trabajo = Txt(r["trabajo"]),
            ParadaId = Id(r["parada_id"]),
            RegistroId = Id(r["registro_id"]),
            Costo = r["costo"] is null ? 0 : Convert.ToDouble(r["costo"], Inv),
            RecibeConforme = Txt(r["recibe_conforme"]),
            CerradaEn = Fecha(r["cerrada_en"]),
            Chequeos = Db.Query(cn, "SELECT id, que, hecho FROM fabrica_mant_ot_chequeo WHERE ot_id = $o ORDER BY id", ("$o", id))
                .Select(c => new Chequeo(Convert.ToInt64(c["id"], Inv), Txt(c["que"]), c["hecho"] is not null && Convert.ToInt64(c["hecho"], Inv) != 0))
                .ToList(),
        };
    }
}
