/*
 * Tracks factory tooling (molds, dies, jigs and the like) and works out each tool's usage from
 * production progress records rather than from typed-in totals. Leer and Vinculos load the tools
 * and their product-stage links; Asignaciones decides which tool goes with each order-stage pair;
 * Usos turns finished advances into press cycles; Lista combines these with maintenance events
 * into the derived figures on each Herramental. AlEmpezar records the tool for an advance when it
 * starts and returns warnings. The write methods validate input and then touch `updated_at` on the
 * tool row.
 */
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Herramentales de fábrica (moldes, matrices, troqueles, plantillas…). Sus cifras se calculan a partir del avance
/// de las órdenes, para que no se escriban a mano y se desvíen:
/// <list type="bullet">
///   <item>Ciclos = ciclos iniciales + <c>∑ ⌈unidades / cavidades⌉</c> de los avances terminados que usaron ese
///         herramental (cada golpe de prensa, inyección o rodillo reparte <c>cavidades</c> piezas a la vez).</item>
///   <item>Última mantención = último evento de tipo MANTENCION / REPARACION / AFILADO. Los ciclos anteriores a él
///         no cuentan para la próxima mantención.</item>
///   <item>Ritmo = ciclos de las últimas 8 semanas ÷ 8; con él se estima cuándo se le termina la vida útil.</item>
///   <item>Quién lo lleva = el herramental registrado para ese par orden-etapa al empezar el avance o, en su
///         defecto, uno compatible con los productos de la orden en esa etapa.</item>
/// </list>
/// </summary>
public static class HerramentalesService
{
    /// <summary>
    /// Invariant culture is used for every database value and timestamp. The Chilean culture is
    /// used only to format numbers shown to people, such as "50.000".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// This stored timestamp text is also compared by its first 10 characters in Usos, so the
    /// `yyyy-MM-dd` prefix must stay.
    /// </summary>
    private static string Ts(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    /// <summary>
    /// Returns null for a missing, DBNull or unparseable value, so callers can supply their own
    /// fallback.
    /// </summary>
    private static DateTime? LeerTs(object? v) =>
        v is null || v is DBNull ? null : DateTime.TryParse(Convert.ToString(v, Inv), Inv, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// The state code `MANTENCION` matches the event code `EvMantencion`, and `BAJA` matches
    /// `EvBaja`; the two sets of codes are compared separately.
    /// </summary>
    public const string Disponible = "DISPONIBLE", EnMantencion = "MANTENCION", DeBaja = "BAJA";
    public const string EvMantencion = "MANTENCION", EvReparacion = "REPARACION", EvAfilado = "AFILADO",
        EvInspeccion = "INSPECCION", EvBaja = "BAJA", EvAlta = "ALTA";

    public static readonly (string codigo, string nombre)[] Estados =
        [(Disponible, "Disponible"), (EnMantencion, "En mantención"), (DeBaja, "De baja")];

    public static readonly (string codigo, string nombre)[] Tipos =
    [
        ("MOLDE", "Molde"), ("MATRIZ", "Matriz"), ("TROQUEL", "Troquel"),
        ("PLANTILLA", "Plantilla o dispositivo"), ("HERRAMIENTA", "Herramienta de corte"), ("OTRO", "Otro"),
    ];

    /// <summary>
    /// `reinicia` marks the events that restart the maintenance cycle count in Lista and set the
    /// tool back to available in RegistrarEvento. Inspection only leaves a record.
    /// </summary>
    public static readonly (string codigo, string nombre, bool reinicia)[] TiposEvento =
    [
        (EvMantencion, "Mantención", true),
        (EvReparacion, "Reparación", true),
        (EvAfilado, "Afilado o pulido", true),
        (EvInspeccion, "Inspección", false),
        (EvBaja, "Baja", false),
        (EvAlta, "Vuelve a estar disponible", false),
    ];

    /// <summary>
    /// On a miss, FirstOrDefault returns a default tuple whose name is null, so the code itself is
    /// shown. For example, NombreEstado("X") returns "X".
    /// </summary>
    public static string NombreEstado(string e) => Estados.FirstOrDefault(x => x.codigo == e).nombre ?? e;
    public static string NombreTipo(string t) => Tipos.FirstOrDefault(x => x.codigo == t).nombre ?? t;
    public static string NombreEvento(string t) => TiposEvento.FirstOrDefault(x => x.codigo == t).nombre ?? t;
    /// <summary>
    /// An unknown event code gives the default `false`, so it never restarts the maintenance count.
    /// </summary>
    private static bool Reinicia(string t) => TiposEvento.FirstOrDefault(x => x.codigo == t).reinicia;

    /// <summary>
    /// The positional fields come straight from the table. The init-only properties below are
    /// filled by Lista from usage and events; they stay zero or empty when the record is built
    /// elsewhere.
    /// </summary>
    public sealed record Herramental(
        long Id, string Codigo, string Nombre, string Tipo, double Cavidades,
        double VidaUtil, double CiclosIniciales, double MantCada, int AvisoPct,
        string Ubicacion, long? CentroId, string Centro, string Estado, DateTime Alta, string Observacion)
    {
        public double Ciclos { get; init; }
        public double CiclosDesdeMant { get; init; }
        public DateTime? UltimaMant { get; init; }
        public double RitmoSemana { get; init; }
        public IReadOnlyList<string> Productos { get; init; } = [];
        public long? EnOrden { get; init; }
        public long? EnOrdenNumero { get; init; }

        /// <summary>
        /// Null when no useful life is set (0), so the tool has no life limit. Example: 45,000
        /// cycles over a life of 50,000 gives 90.
        /// </summary>
        public double? PctVida => VidaUtil > 0 ? Ciclos / VidaUtil * 100.0 : null;
        public double? Restan => VidaUtil > 0 ? Math.Max(0, VidaUtil - Ciclos) : null;
        /// <summary>
        /// The 1e-9 margin keeps floating-point sums that land just under the limit from being read
        /// as below it.
        /// </summary>
        public bool VidaCumplida => VidaUtil > 0 && Ciclos >= VidaUtil - 1e-9;
        /// <summary>
        /// With AvisoPct 80 and a life of 50,000, the warning starts at 40,000 cycles and stops
        /// once the life is used up, when VidaCumplida takes over.
        /// </summary>
        public bool CercaDelFin => VidaUtil > 0 && !VidaCumplida && PctVida >= AvisoPct;
        public bool TocaMantencion => MantCada > 0 && CiclosDesdeMant >= MantCada - 1e-9;
        /// <summary>
        /// Early notice at 90 % of the interval. With MantCada 10,000, a count of 9,200 means
        /// "soon" and 10,000 means "due".
        /// </summary>
        public bool MantencionPronto => MantCada > 0 && !TocaMantencion && CiclosDesdeMant >= MantCada * 0.9;
        public bool Activo => Estado != DeBaja;
        /// <summary>Semanas hasta que se le termine la vida útil, al ritmo de las últimas 8 semanas.</summary>
        public double? SemanasParaFin => Restan is { } r && RitmoSemana > 0 ? r / RitmoSemana : null;

        /// <summary>
        /// Only the first matching condition is shown, in this order: retired, in maintenance,
        /// mounted, life reached, maintenance due, near end, maintenance soon. A retired tool in an
        /// open order still shows "De baja".
        /// </summary>
        public string EstadoTxt => !Activo ? "De baja"
            : Estado == EnMantencion ? "En mantención"
            : EnOrdenNumero is { } n ? $"En máquina (N° {n})"
            : VidaCumplida ? "Vida cumplida"
            : TocaMantencion ? "Toca mantención"
            : CercaDelFin ? "Cerca del fin"
            : MantencionPronto ? "Mantención pronto"
            : "Disponible";

        /// <summary>
        /// The work centre is paired with the order only while the tool is mounted; otherwise the
        /// stored location wins over the centre.
        /// </summary>
        public string Donde => EnOrdenNumero is { } n && Centro.Length > 0 ? $"{Centro} (orden N° {n})"
            : Ubicacion.Length > 0 ? Ubicacion
            : Centro.Length > 0 ? Centro : "—";
    }

    /// <summary>
    /// `Ciclos` holds the tool's total cycle count at the moment the event was registered (see
    /// RegistrarEvento).
    /// </summary>
    public sealed record Evento(long Id, DateTime Fecha, string Tipo, double Ciclos, double Costo, string Detalle, string Quien);

    /// <summary>
    /// `Ciclos` is 0 while `EnCurso`, so an advance still in progress adds nothing to the counts
    /// until it finishes.
    /// </summary>
    public sealed record Uso(long OrdenId, long Numero, long EtapaId, string Etapa, DateTime? Fin,
        double Unidades, double Ciclos, bool EnCurso);

    public sealed record Vinculo(long Id, long ProductoId, string Producto, long EtapaId, string Etapa);

    /// <summary>
    /// This is the raw table row with no derived figures. It is shared by Usos, Asignaciones and
    /// Lista so the table is read once per operation.
    /// </summary>
    private sealed record Base(long Id, string Codigo, string Nombre, string Tipo, double Cavidades,
        double VidaUtil, double CiclosIniciales, double MantCada, int AvisoPct,
        string Ubicacion, long? CentroId, string Centro, string Estado, DateTime Alta, string Observacion);

    /// <summary>
    /// Soft-deleted tools are left out, and everything downstream treats them as nonexistent.
    /// Cavities are raised to at least 1 so the cycle division in Usos never divides by zero. A
    /// missing state reads as available, and a missing start date reads as today.
    /// </summary>
    private static List<Base> Leer(SqliteConnection cn) => Db.Query(cn, @"
        SELECT h.id, h.codigo, h.nombre, h.tipo, h.cavidades, h.vida_util, h.ciclos_iniciales, h.mant_cada, h.aviso_pct, h.ubicacion,
                              h.centro_id, IFNULL(c.nombre,'') AS centro, h.estado, h.fecha_alta, h.observacion
                         FROM fabrica_herramentales h LEFT JOIN fabrica_centros c ON c.id = h.centro_id
                        WHERE IFNULL(h.borrado,0) = 0 ORDER BY h.codigo").Select(r => new Base(
            Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["tipo"]) ?? "",
            Math.Max(1, Convert.ToDouble(r["cavidades"], Inv)), Convert.ToDouble(r["vida_util"], Inv),
            Convert.ToDouble(r["ciclos_iniciales"], Inv), Convert.ToDouble(r["mant_cada"], Inv),
            Convert.ToInt32(r["aviso_pct"]), Convert.ToString(r["ubicacion"]) ?? "",
            r["centro_id"] is null ? null : Convert.ToInt64(r["centro_id"]), Convert.ToString(r["centro"]) ?? "",
            Convert.ToString(r["estado"]) ?? Disponible, LeerTs(r["fecha_alta"]) ?? DateTime.Today, Convert.ToString(r["observacion"]) ?? "")).ToList();

    /// <summary>
    /// Only links of tools that are not deleted are returned, so a deleted tool never gets chosen
    /// through its links.
    /// </summary>
    private static List<(long herrId, long productoId, long etapaId)> Vinculos(SqliteConnection cn) => Db.Query(cn, @"
        SELECT v.herramental_id, v.producto_id, v.etapa_id FROM fabrica_herramental_productos v
                         JOIN fabrica_herramentales h ON h.id = v.herramental_id WHERE IFNULL(h.borrado,0) = 0")
        .Select(r => (Convert.ToInt64(r["herramental_id"]), Convert.ToInt64(r["producto_id"]), Convert.ToInt64(r["etapa_id"]))).ToList();

    /// <summary>Herramental de cada par (orden, etapa): el último registrado para ese par si aún existe; si no,
    /// entre los vinculados a esa etapa y a algún producto de la orden que no estén de baja, el disponible antes
    /// que el que está en mantención y, a igualdad, el de código menor.</summary>
    private static Dictionary<(long ordenId, long etapaId), long> Asignaciones(SqliteConnection cn,
        List<Base> hs, List<(long herrId, long productoId, long etapaId)> vinc,
        IEnumerable<(long ordenId, long etapaId)> pares)
    {
        // The result holds only the pairs that got a tool. A pair with no registered tool and no
        // compatible candidate is simply absent.
        var r = new Dictionary<(long, long), long>();
        // For each order-stage pair, this keeps the tool of the last registered-use row the query
        // returns.
        var porClave = Db.Query(cn, "SELECT orden_id, etapa_id, herramental_id FROM fabrica_herramental_uso WHERE IFNULL(borrado,0) = 0")
            .GroupBy(x => (Convert.ToInt64(x["orden_id"]), Convert.ToInt64(x["etapa_id"])))
            .ToDictionary(g => (g.Key.Item1, g.Key.Item2), g => Convert.ToInt64(g.Last()["herramental_id"]));
        var objetivos = pares.Distinct().ToList();
        // Stops before the IN clause below, which would otherwise be built from an empty list.
        if (objetivos.Count == 0) return r;
        var ids = string.Join(",", objetivos.Select(p => p.ordenId).Distinct());
        var prodsPorOrden = Db.Query(cn, $"SELECT orden_id, producto_id FROM produccion_ordenes_detalle WHERE orden_id IN ({ids})")
            .GroupBy(x => Convert.ToInt64(x["orden_id"])).ToDictionary(g => g.Key, g => g.Select(x => Convert.ToInt64(x["producto_id"])).ToHashSet());
        var porId = hs.ToDictionary(h => h.Id);
        foreach (var (ordenId, etapaId) in objetivos)
        {
            // A registered tool wins only while it is still in the loaded list. If it was deleted,
            // the pair falls through to the link-based choice.
            if (porClave.TryGetValue((ordenId, etapaId), out var ya) && porId.ContainsKey(ya)) { r[(ordenId, etapaId)] = ya; continue; }
            // An order with no detail lines has no products to match, so the pair gets no tool.
            if (!prodsPorOrden.TryGetValue(ordenId, out var prods)) continue;
            // Unlike AlEmpezar, this choice ignores whether the tool is busy elsewhere. Example:
            // if M-01 is in maintenance and M-02 is available, M-02 is chosen; if M-01 and M-03
            // are both available, M-01 is chosen.
            var elegido = vinc.Where(v => v.etapaId == etapaId && prods.Contains(v.productoId))
                .Select(v => porId.GetValueOrDefault(v.herrId)).Where(x => x != null && x.Estado != DeBaja)
                .OrderBy(x => x.Estado == Disponible ? 0 : 1)
                .ThenBy(x => x.Codigo)
                .FirstOrDefault();
            if (elegido != null) r[(ordenId, etapaId)] = elegido.Id;
        }
        return r;
    }

    private static Dictionary<long, List<Uso>> Usos(SqliteConnection cn, List<Base> hs,
        List<(long herrId, long productoId, long etapaId)> vinc)
    {
        // Every loaded tool gets a list, possibly empty, so callers can index by id without a
        // missing-key case.
        var r = hs.ToDictionary(h => h.Id, _ => new List<Uso>());
        // With no links and no registered uses at all, no advance can be tied to any tool, so the
        // advance query is skipped.
        if (vinc.Count == 0 && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_herramental_uso") == 0) return r;
        // The relevant stages are those that appear in a link or in a registered use. No other
        // stage can yield a tool.
        var etapas = vinc.Select(v => v.etapaId).Concat(Db.Query(cn, "SELECT DISTINCT etapa_id FROM fabrica_herramental_uso").Select(x => Convert.ToInt64(x["etapa_id"]))).Distinct().ToList();
        if (etapas.Count == 0) return r;
        // Finished advances that end before the oldest tool start date cannot count for any tool,
        // so the query is limited to that date.
        var desde = hs.Count == 0 ? DateTime.Today : hs.Min(h => h.Alta);
        // Takes advances in progress (at any date) and finished ones ending on or after `desde`,
        // from orders that are neither deleted nor cancelled. The date test compares text, which
        // works because of the `yyyy-MM-dd` prefix.
        var filas = Db.Query(cn, $@"SELECT a.orden_id, o.numero, a.etapa_id, e.nombre AS etapa, a.estado, a.inicio, a.fin
                                   FROM fabrica_avance a JOIN produccion_ordenes o ON o.id = a.orden_id JOIN fabrica_etapas e ON e.id = a.etapa_id
                                  WHERE a.etapa_id IN ({string.Join(",", etapas)}) AND a.estado IN ('TERMINADA','EN_CURSO') AND IFNULL(o.borrado,0) = 0 AND o.estado <> 'ANULADO'
                                    AND (a.estado = 'EN_CURSO' OR substr(a.fin,1,10) >= $d)", ("$d", desde.ToString("yyyy-MM-dd", Inv)));
        // Assignments are resolved in one pass for all the pairs found, so Asignaciones reads the
        // registered uses only once.
        var porAvance = Asignaciones(cn, hs, vinc, filas.Select(r => (ordenId: Convert.ToInt64(r["orden_id"]), etapaId: Convert.ToInt64(r["etapa_id"]))));
        if (porAvance.Count == 0) return r;
        var ids = string.Join(",", porAvance.Keys.Select(k => k.ordenId).Distinct());
        var detalles = Db.Query(cn, $"SELECT orden_id, producto_id, cantidad_pedida, IFNULL(cantidad_producida,0) AS prod FROM produccion_ordenes_detalle WHERE orden_id IN ({ids})")
            .GroupBy(r => Convert.ToInt64(r["orden_id"])).ToDictionary(g => g.Key, g => g.ToList());
        var porId = hs.ToDictionary(h => h.Id);
        // These are the pairs whose tool was actually recorded when the advance started; the other
        // pairs were inferred from links.
        var vivos = Db.Query(cn, @"SELECT orden_id, etapa_id FROM fabrica_herramental_uso WHERE IFNULL(borrado,0) = 0")
            .Select(r => (Convert.ToInt64(r["orden_id"]), Convert.ToInt64(r["etapa_id"]))).ToHashSet();
        foreach (var f in filas)
        {
            var ordenId = Convert.ToInt64(f["orden_id"]); var etapaId = Convert.ToInt64(f["etapa_id"]);
            if (!porAvance.TryGetValue((ordenId, etapaId), out var hid) || !porId.TryGetValue(hid, out var h)) continue;
            var fin = LeerTs(f["fin"]);
            var enCurso = Convert.ToString(f["estado"]) == "EN_CURSO";
            // A finished advance is dated by its end, and one in progress by its start.
            var inicio = enCurso ? LeerTs(f["inicio"]) : fin;
            // An inferred assignment is ignored for work done before the tool's start date, so a
            // newly added tool does not inherit older production. A recorded use always counts. If
            // the date is missing, the comparison is false and the use is kept.
            if (!vivos.Contains((ordenId, etapaId)) && inicio < h.Alta) continue;
            // When the tool has no link at this stage (for example, a recorded use without a
            // link), the empty set makes every line of the order count.
            var prodsH = vinc.Where(v => v.herrId == hid && v.etapaId == etapaId).Select(v => v.productoId).ToHashSet();
            // Each line counts its produced quantity, or the ordered quantity when nothing has
            // been produced yet.
            var unidades = (detalles.GetValueOrDefault(ordenId) ?? [])
                .Where(l => prodsH.Count == 0 || prodsH.Contains(Convert.ToInt64(l["producto_id"])))
                .Sum(l => Convert.ToDouble(l["prod"], Inv) > 0 ? Convert.ToDouble(l["prod"], Inv) : Convert.ToDouble(l["cantidad_pedida"], Inv));
            // The cycle count is the number of strokes, rounded up. For example, 1,000 units in 4
            // cavities is 250 cycles, and 1,001 units is 251. The -1e-9 keeps a result like
            // 250.0000000001 from rounding up to 251.
            r[hid].Add(new Uso(ordenId, Convert.ToInt64(f["numero"]), etapaId, Convert.ToString(f["etapa"]) ?? "", fin, unidades,
                enCurso ? 0 : Math.Ceiling(unidades / h.Cavidades - 1e-9), enCurso));
        }
        return r;
    }

    public static List<Herramental> Lista(DateTime? hoy = null)
    {
        // `hoy` only sets the reference date for the eight-week rate, which lets a caller compute
        // the figures as of another day.
        var t = hoy ?? DateTime.Now;
        using var cn = Db.Open();
        var hs = Leer(cn); var vinc = Vinculos(cn); var usos = Usos(cn, hs, vinc);
        // Events are sorted by date, so LastOrDefault below picks the latest resetting event.
        // Unparseable dates become the minimum date and sort first.
        var eventos = Db.Query(cn, "SELECT herramental_id, fecha, tipo FROM fabrica_herramental_eventos ORDER BY fecha")
            .Select(r => (herrId: Convert.ToInt64(r["herramental_id"]), fecha: LeerTs(r["fecha"]) ?? DateTime.MinValue, tipo: Convert.ToString(r["tipo"]) ?? "")).ToList();
        var nombres = Db.Query(cn, "SELECT id, nombre FROM productos").ToDictionary(r => Convert.ToInt64(r["id"]), r => Convert.ToString(r["nombre"]) ?? "");
        return hs.Select(h =>
        {
            var us = usos.GetValueOrDefault(h.Id) ?? [];
            var cerrados = us.Where(x => !x.EnCurso).ToList();
            // This is the date of the latest maintenance, repair or sharpening event, or null if
            // there was none.
            var ult = eventos.Where(e => e.herrId == h.Id && Reinicia(e.tipo)).Select(e => (DateTime?)e.fecha).LastOrDefault();
            // Counts the finished uses that ended after that event, or all finished uses if there
            // was none. The initial cycles are not included in this count.
            var desdeMant = cerrados.Where(x => ult is null || x.Fin > ult).Sum(x => x.Ciclos);
            // Cycles finished in the last 56 days divided by 8. For example, 4,000 cycles gives a
            // rate of 500 a week.
            var ult8 = cerrados.Where(x => x.Fin >= t.Date.AddDays(-56)).Sum(x => x.Ciclos) / 8.0;
            // If more than one advance is in progress, the first in the order Usos produced them
            // is reported as the one the tool is mounted on.
            var enCurso = us.FirstOrDefault(x => x.EnCurso);
            return new Herramental(h.Id, h.Codigo, h.Nombre, h.Tipo, h.Cavidades, h.VidaUtil, h.CiclosIniciales, h.MantCada, h.AvisoPct,
                h.Ubicacion, h.CentroId, h.Centro, h.Estado, h.Alta, h.Observacion)
            {
                Ciclos = h.CiclosIniciales + us.Sum(x => x.Ciclos),
                CiclosDesdeMant = desdeMant, UltimaMant = ult, RitmoSemana = Math.Round(ult8, 1),
                Productos = vinc.Where(v => v.herrId == h.Id).Select(v => nombres.GetValueOrDefault(v.productoId) ?? "").Distinct().OrderBy(x => x).ToList(),
                EnOrden = enCurso?.OrdenId, EnOrdenNumero = enCurso?.Numero,
            };
        }).ToList();
    }

    /// <summary>
    /// Opens its own connection and builds the whole list, then filters it, so each call costs as
    /// much as a call to Lista. Deleted tools give null.
    /// </summary>
    public static Herramental? PorId(long id) => Lista().FirstOrDefault(h => h.Id == id);

    /// <summary>Historial de usos: primero los que están en curso y luego los cerrados, del más reciente al más
    /// viejo por fecha de fin.</summary>
    public static List<Uso> UsosDe(long id)
    {
        // Runs the same inference as Lista, so the history matches the counts shown.
        using var cn = Db.Open();
        var hs = Leer(cn);
        return (Usos(cn, hs, Vinculos(cn)).GetValueOrDefault(id) ?? [])
            .OrderByDescending(u => u.EnCurso).ThenByDescending(u => u.Fin).ToList();
    }

    /// <summary>
    /// Events are listed newest first; events on the same date are ordered by id, newest first.
    /// </summary>
    public static List<Evento> EventosDe(long id)
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT id, fecha, tipo, ciclos, costo, detalle, quien_nombre FROM fabrica_herramental_eventos WHERE herramental_id = $h ORDER BY fecha DESC, id DESC", ("$h", id))
            .Select(r => new Evento(Convert.ToInt64(r["id"]), LeerTs(r["fecha"]) ?? DateTime.MinValue, Convert.ToString(r["tipo"]) ?? "",
                Convert.ToDouble(r["ciclos"], Inv), Convert.ToDouble(r["costo"], Inv), Convert.ToString(r["detalle"]) ?? "", Convert.ToString(r["quien_nombre"]) ?? "")).ToList();
    }

    /// <summary>
    /// Inner joins mean a link whose product or stage no longer exists is not listed.
    /// </summary>
    public static List<Vinculo> VinculosDe(long id)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT v.id, v.producto_id, p.nombre AS producto, v.etapa_id, e.nombre AS etapa FROM fabrica_herramental_productos v
                                JOIN productos p ON p.id = v.producto_id JOIN fabrica_etapas e ON e.id = v.etapa_id WHERE v.herramental_id = $h ORDER BY p.nombre", ("$h", id))
            .Select(r => new Vinculo(Convert.ToInt64(r["id"]), Convert.ToInt64(r["producto_id"]), Convert.ToString(r["producto"]) ?? "",
                Convert.ToInt64(r["etapa_id"]), Convert.ToString(r["etapa"]) ?? "")).ToList();
    }

    /// <summary>Crea o actualiza un herramental; devuelve su id o el mensaje de error.</summary>
    public static (long id, string? error) Guardar(long? id, string codigo, string nombre, string tipo, double cavidades,
        double vidaUtil, double ciclosIniciales, double mantCada, int avisoPct, string ubicacion, long? centroId, string observacion, DateTime? alta = null)
    {
        // The code is stored in upper case. The duplicate check compares against `upper(codigo)`,
        // so "m-01" and "M-01" count as the same code.
        codigo = (codigo ?? "").Trim().ToUpperInvariant();
        nombre = (nombre ?? "").Trim();
        if (codigo.Length == 0) return (0, "Ponle un código (ej.: M-01, TR-12).");
        if (nombre.Length < 3) return (0, "Escribe qué es (ej.: Molde tapa 2 cavidades).");
        if (cavidades < 1) return (0, "Las cavidades (piezas por golpe o inyección) son al menos 1.");
        if (vidaUtil < 0 || ciclosIniciales < 0 || mantCada < 0) return (0, "La vida útil, los ciclos ya usados y la mantención no pueden ser negativos.");
        if (avisoPct < 50 || avisoPct > 100) return (0, "El aviso de fin de vida va del 50 % al 100 %.");
        // An unknown type is saved as OTRO instead of being rejected.
        if (Tipos.All(t => t.codigo != tipo)) tipo = "OTRO";
        using var cn = Db.Open();
        // The tool's own id is excluded, so saving without changing the code passes. A new tool
        // passes id 0. Deleted tools do not block reusing a code.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_herramentales WHERE upper(codigo) = $c AND id <> $i AND IFNULL(borrado,0) = 0", ("$c", codigo), ("$i", id ?? 0)) > 0)
            return (0, $"Ya existe un herramental con el código {codigo}.");
        // A work centre that does not exist is stored as no centre rather than causing an error.
        if (centroId is { } c && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_centros WHERE id = $c", ("$c", c)) == 0) centroId = null;
        // An update never changes the state or the start date, so `alta` only takes effect when a
        // tool is created.
        if (id is > 0)
        {
            Db.Execute(cn, @"UPDATE fabrica_herramentales SET codigo = $c, nombre = $n, tipo = $t, cavidades = $cv, vida_util = $v, ciclos_iniciales = $ci, mant_cada = $m,
                                    aviso_pct = $a, ubicacion = $u, centro_id = $ce, observacion = $o, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$c", codigo), ("$n", nombre), ("$t", tipo), ("$cv", cavidades), ("$v", vidaUtil), ("$ci", ciclosIniciales), ("$m", mantCada),
                ("$a", avisoPct), ("$u", (ubicacion ?? "").Trim()), ("$ce", centroId), ("$o", (observacion ?? "").Trim()), ("$i", id));
            return (id.Value, null);
        }
        // A new tool always starts as available, with a start date of `alta` or the current time.
        // That date sets which earlier inferred production counts toward it.
        Db.Execute(cn, @"INSERT INTO fabrica_herramentales (codigo, nombre, tipo, cavidades, vida_util, ciclos_iniciales, mant_cada, aviso_pct, ubicacion, centro_id, estado, fecha_alta, observacion, usuario_id)
                         VALUES ($c, $n, $t, $cv, $v, $ci, $m, $a, $u, $ce, $e, $f, $o, $us)",
            ("$c", codigo), ("$n", nombre), ("$t", tipo), ("$cv", cavidades), ("$v", vidaUtil), ("$ci", ciclosIniciales), ("$m", mantCada),
            ("$a", avisoPct), ("$u", (ubicacion ?? "").Trim()), ("$ce", centroId), ("$e", Disponible), ("$f", Ts(alta ?? DateTime.Now)), ("$o", (observacion ?? "").Trim()),
            ("$us", Session.UserId > 0 ? Session.UserId : null));
        // The id is read on the same connection that ran the INSERT.
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>
    /// Checks that the product and the stage exist and that the same tool-product-stage link is not
    /// already there. Returns a message or null.
    /// </summary>
    public static string? Vincular(long herramentalId, long productoId, long etapaId)
    {
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE id = $p", ("$p", productoId)) == 0) return "Elige el producto.";
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) == 0) return "Elige la etapa donde se usa.";
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_herramental_productos WHERE herramental_id = $h AND producto_id = $p AND etapa_id = $e",
            ("$h", herramentalId), ("$p", productoId), ("$e", etapaId)) > 0) return "Ese producto ya está en esa etapa.";
        Db.Execute(cn, "INSERT INTO fabrica_herramental_productos (herramental_id, producto_id, etapa_id) VALUES ($h, $p, $e)",
            ("$h", herramentalId), ("$p", productoId), ("$e", etapaId));
        Db.Execute(cn, "UPDATE fabrica_herramentales SET updated_at = datetime('now','localtime') WHERE id = $h", ("$h", herramentalId));
        return null;
    }

    public static void Desvincular(long vinculoId)
    {
        using var cn = Db.Open();
        // The tool id is read before the DELETE so the tool row can still be touched afterwards.
        // An unknown link id deletes nothing and updates nothing.
        var h = Db.Scalar<long?>(cn, "SELECT herramental_id FROM fabrica_herramental_productos WHERE id = $i", ("$i", vinculoId));
        Db.Execute(cn, "DELETE FROM fabrica_herramental_productos WHERE id = $i", ("$i", vinculoId));
        if (h != null) Db.Execute(cn, "UPDATE fabrica_herramentales SET updated_at = datetime('now','localtime') WHERE id = $h", ("$h", h));
    }

    public static string? RegistrarEvento(long herramentalId, DateTime fecha, string tipo, double costo, string detalle, string quien)
    {
        // Every check runs before anything is written, and the first failing check returns its
        // message.
        if (TiposEvento.All(t => t.codigo != tipo)) return "Elige qué se hizo.";
        if (costo < 0) return "El costo no puede ser negativo.";
        detalle = (detalle ?? "").Trim();
        if (tipo == EvBaja && detalle.Length < 3) return "Anota por qué se da de baja (ej.: cavidad trizada, ya no se fabrica ese producto).";
        if (fecha.Date > DateTime.Today) return "La fecha no puede ser futura.";
        // Loads the tool with its computed figures on a separate connection, both to confirm it
        // exists and to store its current cycle count.
        var h = PorId(herramentalId);
        if (h is null) return "Ese herramental ya no existe.";
        using var cn = Db.Open();
        // An event dated today keeps the current time. A past date is stored at 23:59, so uses
        // finishing that day count as before the maintenance in Lista's count of cycles since it.
        Db.Execute(cn, @"INSERT INTO fabrica_herramental_eventos (herramental_id, fecha, tipo, ciclos, costo, detalle, quien_nombre, usuario_id)
                         VALUES ($h, $f, $t, $c, $co, $d, $q, $u)",
            ("$h", herramentalId), ("$f", Ts(fecha.Date == DateTime.Today ? DateTime.Now : fecha.Date.AddHours(23).AddMinutes(59))),
            ("$t", tipo), ("$c", h.Ciclos), ("$co", costo), ("$d", detalle), ("$q", (quien ?? "").Trim()),
            ("$u", Session.UserId > 0 ? Session.UserId : null));
        // Retirement sets the tool to retired. Return-to-service and any resetting event set it to
        // available, even from retired or in maintenance. An inspection leaves the state
        // unchanged.
        var nuevo = tipo switch { EvBaja => DeBaja, EvAlta => Disponible, _ when Reinicia(tipo) => Disponible, _ => null };
        if (nuevo != null) Db.Execute(cn, "UPDATE fabrica_herramentales SET estado = $e, updated_at = datetime('now','localtime') WHERE id = $h",
            ("$e", nuevo), ("$h", herramentalId));
        else Db.Execute(cn, "UPDATE fabrica_herramentales SET updated_at = datetime('now','localtime') WHERE id = $h", ("$h", herramentalId));
        return null;
    }

    /// <summary>
    /// Only the state changes, with no event recorded, so the cycles since the last maintenance
    /// keep counting. A retired tool is left retired.
    /// </summary>
    public static void EnviarAMantencion(long herramentalId)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_herramentales SET estado = $e, updated_at = datetime('now','localtime') WHERE id = $h AND estado <> $b",
            ("$e", EnMantencion), ("$b", DeBaja), ("$h", herramentalId));
    }

    /// <summary>Borrar solo se permite si nunca se usó (para eso está la baja, que deja historia).</summary>
    public static string? Eliminar(long herramentalId)
    {
        // A tool counts as used if it has any recorded-use row, including soft-deleted ones, or if
        // production is inferred for it through its current links.
        using var cn = Db.Open();
        var hs = Leer(cn);
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_herramental_uso WHERE herramental_id = $h", ("$h", herramentalId)) > 0
            || (Usos(cn, hs, Vinculos(cn)).GetValueOrDefault(herramentalId)?.Count ?? 0) > 0)
            return "Ese herramental ya se usó en órdenes: no se elimina; dalo de baja en su historial.";
        // Events and links are removed first, and then the tool row itself is deleted, not
        // soft-deleted.
        Db.Execute(cn, "DELETE FROM fabrica_herramental_eventos WHERE herramental_id = $h", ("$h", herramentalId));
        Db.Execute(cn, "DELETE FROM fabrica_herramental_productos WHERE herramental_id = $h", ("$h", herramentalId));
        Db.Execute(cn, "DELETE FROM fabrica_herramentales WHERE id = $h", ("$h", herramentalId));
        return null;
    }

    /// <summary>Herramental asignado a un par orden-etapa (el registrado o el que se elegiría), sin registrar nada.</summary>
    public static long? AsignadoA(SqliteConnection cn, long ordenId, long etapaId) =>
        Asignaciones(cn, Leer(cn), Vinculos(cn), [(ordenId, etapaId)]).TryGetValue((ordenId, etapaId), out var h) ? h : null;

    /// <summary>Al empezar un avance: registra qué herramental se usa (si aún no estaba) y devuelve los avisos:
    /// en mantención, dado de baja, vida cumplida, toca mantención, o lo lleva otra orden.</summary>
    public static List<string> AlEmpezar(SqliteConnection cn, long ordenId, long etapaId, string claveAvance)
    {
        // Uses the caller's connection for its own queries and writes; the final figures come from
        // Lista, which opens its own connection.
        var avisos = new List<string>();
        // With no tools defined, nothing is recorded and there are no warnings.
        var hs = Leer(cn); if (hs.Count == 0) return avisos;
        var vinc = Vinculos(cn);
        // If this advance already has a tool recorded under its key, that tool is kept, so
        // starting the same advance again does not change the choice.
        var ya = Db.Scalar<long?>(cn, "SELECT herramental_id FROM fabrica_herramental_uso WHERE clave = $c AND IFNULL(borrado,0) = 0", ("$c", claveAvance));
        long? hid = ya;
        if (hid is null)
        {
            var prods = Db.Query(cn, "SELECT producto_id FROM produccion_ordenes_detalle WHERE orden_id = $o", ("$o", ordenId)).Select(r => Convert.ToInt64(r["producto_id"])).ToHashSet();
            // These are tools recorded on any advance that is still in progress.
            var ocupados = Db.Query(cn, @"SELECT u.herramental_id FROM fabrica_herramental_uso u JOIN fabrica_avance a ON a.orden_id = u.orden_id AND a.etapa_id = u.etapa_id
                                           WHERE a.estado = 'EN_CURSO' AND IFNULL(u.borrado,0) = 0")
                .Select(r => Convert.ToInt64(r["herramental_id"])).ToHashSet();
            var porId = hs.ToDictionary(h => h.Id);
            // Prefers an available tool, then one not mounted elsewhere, then the lowest code.
            // Example: M-01 and M-02 are both available, but M-01 is busy, so M-02 is chosen.
            var elegido = vinc.Where(v => v.etapaId == etapaId && prods.Contains(v.productoId)).Select(v => v.herrId).Distinct()
                .Select(i => porId.GetValueOrDefault(i)).Where(x => x != null && x.Estado != DeBaja)
                .OrderBy(x => x.Estado == Disponible ? 0 : 1).ThenBy(x => ocupados.Contains(x.Id) ? 1 : 0).ThenBy(x => x.Codigo)
                .FirstOrDefault();
            // With no compatible tool, nothing is recorded and no warning is given.
            if (elegido is null) return avisos;
            hid = elegido.Id;
            // The upsert on the key also clears `borrado`, so a soft-deleted row with the same key
            // comes back into use.
            Db.Execute(cn, "INSERT INTO fabrica_herramental_uso (clave, orden_id, etapa_id, herramental_id) VALUES ($c, $o, $e, $h) ON CONFLICT(clave) DO UPDATE SET herramental_id = excluded.herramental_id, borrado = 0, updated_at = datetime('now','localtime')",
                ("$c", claveAvance), ("$o", ordenId), ("$e", etapaId), ("$h", hid));
        }
        // A tool that was deleted meanwhile gives no warnings.
        var h = Lista().FirstOrDefault(x => x.Id == hid); if (h is null) return avisos;
        var nom = h.Codigo + " " + h.Nombre;
        if (h.Estado == EnMantencion) avisos.Add($"El herramental {nom} figura en mantención: revisa que esté en condiciones antes de usarlo.");
        if (h.Estado == DeBaja) avisos.Add($"El herramental {nom} está dado de baja.");
        // The useful-life warning replaces the maintenance one, so at most one of the two is
        // added.
        if (h.VidaCumplida) avisos.Add($"{nom} ya cumplió su vida útil ({h.Ciclos.ToString("#,##0", Cl)} de {h.VidaUtil.ToString("#,##0", Cl)} ciclos): revisa las piezas con más cuidado y avisa para reemplazarlo.");
        else if (h.TocaMantencion) avisos.Add($"A {nom} le toca mantención ({h.CiclosDesdeMant.ToString("#,##0", Cl)} ciclos desde la última; cada {h.MantCada.ToString("#,##0", Cl)}).");
        // Warns if the same tool is recorded on an advance in progress for a different order. Only
        // the first match is reported.
        if (Db.Query(cn, "SELECT o.numero FROM fabrica_herramental_uso u JOIN fabrica_avance a ON a.orden_id = u.orden_id AND a.etapa_id = u.etapa_id\n                                    JOIN produccion_ordenes o ON o.id = u.orden_id WHERE u.herramental_id = $h AND a.estado = 'EN_CURSO' AND u.orden_id <> $o AND IFNULL(u.borrado,0) = 0 LIMIT 1",
            ("$h", hid), ("$o", ordenId)).FirstOrDefault() is { } otra)
            avisos.Add($"{nom} figura montado en la orden N° {otra["numero"]}: si se cambió de máquina, está bien.");
        return avisos;
    }

    /// <summary>Texto del herramental asignado a un par orden-etapa, para mostrarlo junto al avance.</summary>
    public static string? TextoPara(long ordenId, long etapaId)
    {
        // Uses the same rules as the scheduling, so the text names the tool that would be
        // recorded, even before the advance starts.
        using var cn = Db.Open();
        var hid = AsignadoA(cn, ordenId, etapaId);
        if (hid is null) return null;
        var h = Lista().FirstOrDefault(x => x.Id == hid); if (h is null) return null;
        // The remaining cycles are left out when no useful life is set. The location is added only
        // when the tool is not mounted on this order.
        return $"{h.Codigo} · {h.Nombre}" + (h.Restan is { } r ? $" · le quedan {r.ToString("#,##0", Cl)} ciclos" : "")
            + (h.TocaMantencion ? " · toca mantención" : "") + (h.Ubicacion.Length > 0 && h.EnOrden != ordenId ? $" · está en {h.Ubicacion}" : "");
    }

    /// <summary>Herramental asignado a cada par orden-etapa, para la programación; se omiten los dados de baja.</summary>
    public static Dictionary<(long orden, long etapa), (long herrId, string codigo)> ParaProgramar(SqliteConnection cn,
        IEnumerable<(long orden, long etapa)> pares)
    {
        // With no tools, the result is empty without querying the assignments.
        var hs = Leer(cn); if (hs.Count == 0) return new();
        var porId = hs.ToDictionary(h => h.Id);
        // The dictionary index is safe because Asignaciones only returns ids that are in `hs`.
        // Retired tools are dropped afterwards, so a retired tool recorded on a pair leaves that
        // pair with no tool.
        return Asignaciones(cn, hs, Vinculos(cn), pares)
            .Where(k => porId[k.Value].Estado != DeBaja)
            .ToDictionary(k => k.Key, k => (k.Value, porId[k.Value].Codigo));
    }

    /// <summary>(vigentes, en máquina, hay algo que revisar, cercanos al fin).</summary>
    public static (int vigentes, int enMaquina, int revisar, int cercanos) Indicadores(IReadOnlyList<Herramental> l)
        => (l.Count(h => h.Activo), l.Count(h => h.EnOrden != null), l.Count(h => h.Activo && (h.TocaMantencion || h.Estado == EnMantencion)),
            l.Count(h => h.Activo && (h.VidaCumplida || h.CercaDelFin)));
}
