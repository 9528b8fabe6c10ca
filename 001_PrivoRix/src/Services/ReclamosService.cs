/*
 * Manages customer complaints through an eight-discipline workflow stored in SQLite. Guardar
 * creates or edits the complaint header, GuardarDisciplinas fills the D1–D8 text fields, and
 * AgregarAccion, MarcarAccion and QuitarAccion maintain the linked action rows. Every read goes
 * through the shared Sql query and Leer, which add client, product, lot and order names and load
 * each complaint's actions, so Reclamo.Hechos can judge progress from texts and actions together.
 * Cerrar closes a complaint only once the cierre text and the first seven milestones are present,
 * unless procede was set to false. OtrosAfectados traces other product lots that share an input
 * lot, and Indicadores summarises every non-deleted complaint for the dashboard.
 */
using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace PrivoRix.Services;

/// <summary>Reclamos de cliente (D1–D8), macheo por lote y costo de calidad.</summary>
public static partial class ReclamosService
{
    /// <summary>
    /// Invariant culture makes dates and numbers parse and format the same way on any machine
    /// locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// These are the values stored in the estado column; Lista, Cerrar and Reabrir write the same
    /// literals in their SQL, so both places must change together.
    /// </summary>
    public const string Abierto = "ABIERTO", Cerrado = "CERRADO";
    public const string Contencion = "CONTENCION", Correctiva = "CORRECTIVA", Preventiva = "PREVENTIVA";

    /// <summary>
    /// AgregarAccion accepts only the codes listed here, and Hechos compares Accion.Tipo against
    /// these same constants.
    /// </summary>
    public static readonly (string Codigo, string Nombre)[] TiposAccion =
    {
        (Contencion, "Contención (D3)"), (Correctiva, "Correctiva (D5-D6)"), (Preventiva, "Preventiva (D7)")
    };
    /// <summary>
    /// Guardar replaces any gravedad not in this list with MEDIA.
    /// </summary>
    public static readonly string[] Gravedades = { "BAJA", "MEDIA", "ALTA" };
    /// <summary>
    /// Indexed exactly like Hechos: FaltaParaCerrar maps indexes 0–6 to these labels, and
    /// PasoActual returns 8 (Pasos.Length) once every milestone is met.
    /// </summary>
    public static readonly string[] Pasos = { "D1 · Equipo", "D2 · El problema", "D3 · Contención", "D4 · Causa raíz", "D5 · Acciones correctivas", "D6 · Implementadas", "D7 · Prevenir que se repita", "D8 · Cierre" };

    /// <summary>Días para marcar a alguien que la contención no llega (D3 inmediato).</summary>
    public const int DiasContencion = 2;
    /// <summary>Días para cerrar una no conformidad de cliente.</summary>
    public const int DiasCierre = 30;

    /// <summary>
    /// Dates are stored as yyyy-MM-dd text, so plain string order in SQL matches chronological
    /// order.
    /// </summary>
    static string F(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Unparseable text yields null instead of throwing; Leer then falls back to today for the
    /// complaint date.
    /// </summary>
    static DateTime? Fecha(object v) => DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d) ? d : null;

    // ═══════ lectura ═══════
    const string Sql = """
        SELECT r.*, IFNULL(c.razon_social, r.cliente_nombre) AS cliente, IFNULL(p.nombre,'') AS producto, IFNULL(l.codigo,'') AS lote,
                                        o.numero AS numero_orden
                                   FROM fabrica_reclamos r LEFT JOIN clientes c ON c.id = r.cliente_id LEFT JOIN productos p ON p.id = r.producto_id
                                   LEFT JOIN fabrica_lotes l ON l.id = r.lote_id LEFT JOIN produccion_ordenes o ON o.id = r.orden_id
                                  WHERE IFNULL(r.borrado,0) = 0
        """;

    public sealed record Accion(long Id, string Tipo, string Que, string Responsable, DateTime? Compromiso, bool Hecha)
    {
        /// <summary>
        /// Late only when not done and the commitment date is strictly before today: an action due
        /// today is not late, and one with no commitment is never late.
        /// </summary>
        public bool Atrasada => !Hecha && Compromiso is { } c && c.Date < DateTime.Today;
    }

    /// <summary>
    /// Immutable snapshot built by Leer; changes go through the service methods and are seen only
    /// after reading again.
    /// </summary>
    public sealed class Reclamo
    {
        public long Id { get; init; }
        public long Numero { get; init; }
        public DateTime Fecha { get; init; }
        public long? ClienteId { get; init; }
        public long? ProductoId { get; init; }
        public long? LoteId { get; init; }
        public long? OrdenId { get; init; }
        public long? NumeroOrden { get; init; }
        public double Cantidad { get; init; }
        /// <summary>
        /// Null means not yet evaluated. False lets Cerrar skip the milestone check, and
        /// Indicadores counts only non-null values in PctProcede.
        /// </summary>
        public bool? Procede { get; init; }
        public DateTime? ContencionFecha { get; init; }
        public double Costo { get; init; }
        public DateTime? CerradoEn { get; init; }

        public string Cliente { get; init; } = "";
        public string Producto { get; init; } = "";
        public string Lote { get; init; } = "";
        public string Gravedad { get; init; } = "MEDIA";
        public string Descripcion { get; init; } = "";
        public string Equipo { get; init; } = "";
        public string ContencionTxt { get; init; } = "";
        public string Porques { get; init; } = "";
        public string CausaRaiz { get; init; } = "";
        public string CausaCategoria { get; init; } = "";
        public string Prevencion { get; init; } = "";
        public string Cierre { get; init; } = "";
        public string Respuesta { get; init; } = "";
        public string Estado { get; init; } = Abierto;
        public IReadOnlyList<Accion> Acciones { get; init; } = Array.Empty<Accion>();

        public bool EstaAbierto => Estado == Abierto;
        /// <summary>Ocho hitos, en orden: quién, qué, contención, causa raíz, correctiva, implementada, prevenir, cerrado.</summary>
        public bool[] Hechos => new[]
        {
            Equipo.Trim().Length > 0, Descripcion.Trim().Length > 0,
            ContencionTxt.Trim().Length > 0 || Acciones.Any(a => a.Tipo == Contencion && a.Hecha),
            CausaRaiz.Trim().Length > 0,
            Acciones.Any(a => a.Tipo == Correctiva),
            Acciones.Any(a => a.Tipo == Correctiva) && Acciones.Where(a => a.Tipo == Correctiva).All(a => a.Hecha),
            Prevencion.Trim().Length > 0 || Acciones.Any(a => a.Tipo == Preventiva && a.Hecha),
            !EstaAbierto
        };
        /// <summary>
        /// Index of the first unmet milestone, so a gap stops progress even if later steps are
        /// done: with only Hechos[3] false the result is 3. Hechos builds a new array on every
        /// access.
        /// </summary>
        public int PasoActual => Array.IndexOf(Hechos, false) is var i && i < 0 ? Pasos.Length : i;

        /// <summary>
        /// Time of day is ignored: opened on the 1st and closed on the 11th gives 10; while open it
        /// counts up to hoy.
        /// </summary>
        public int DiasAbierto(DateTime hoy) => ((CerradoEn ?? hoy).Date - Fecha.Date).Days;
        /// <summary>¿Sigue sin contención cuando ya pasaron los 2 días de SGC?</summary>
        public bool SinContencionATiempo(DateTime hoy) => EstaAbierto && !Hechos[2] && (hoy.Date - Fecha.Date).Days >= DiasContencion;
        /// <summary>
        /// Strictly more than 30 days: day 30 is still on time, day 31 is overdue. The contention
        /// check above uses &gt;= and fires from day 2. Closed complaints are neither.
        /// </summary>
        public bool Vencido(DateTime hoy) => EstaAbierto && (hoy.Date - Fecha.Date).Days > DiasCierre;

        /// <summary>Por qué D8 no puede guardarse.</summary>
        public List<string> FaltaParaCerrar()
        {
            // Cached once because each read of Hechos recomputes all eight checks.
            var h = Hechos;
            // Only milestones 0–6 are required; the eighth is the closing itself.
            return Enumerable.Range(0, 7).Where(i => !h[i]).Select(i => Pasos[i]).ToList();
        }
    }

    /// <summary>
    /// Comparte describes which input lots link this lot to the complaint; Retenido reflects the
    /// lot's retenido flag.
    /// </summary>
    public sealed record Afectado(string Lote, string Producto, string Cliente, long? NumeroOrden, string Comparte, bool Retenido);
    /// <summary>
    /// PctProcede is a fraction between 0 and 1, not a percentage. Averages are null when there is
    /// nothing to average.
    /// </summary>
    public sealed record Resumen(int Abiertos, int SinContencion, int Vencidos, double? DiasPromedioCierre, double? PctProcede, double Costo12m, IReadOnlyList<(string Producto, int Cuantos)> PorProducto);

    /// <summary>Un reclamo leído de su fila (la de <see cref="Sql"/>), con sus acciones.</summary>
    static Reclamo Leer(SqliteConnection cn, Dictionary<string, object?> r)
    {
        // T turns null into an empty string, L keeps null, and D turns null into 0.
        string T(string k) => Convert.ToString(r[k], Inv) ?? "";
        long? L(string k) => r[k] is null ? null : Convert.ToInt64(r[k], Inv);
        double D(string k) => r[k] is null ? 0 : Convert.ToDouble(r[k], Inv);
        var id = Convert.ToInt64(r["id"], Inv);
        // One extra query per complaint on the same open connection. Ordering by id keeps actions
        // in insertion order, and a null hecha counts as not done.
        var acciones = Db.Query(cn, "SELECT id, tipo, que, responsable, compromiso, hecha FROM fabrica_reclamo_acciones WHERE reclamo_id = $r ORDER BY id", ("$r", id))
            .Select(a => new Accion(Convert.ToInt64(a["id"], Inv), Convert.ToString(a["tipo"]) ?? "", Convert.ToString(a["que"]) ?? "",
                Convert.ToString(a["responsable"]) ?? "", a["compromiso"] is null ? null : Fecha(a["compromiso"]!), Convert.ToInt64(a["hecha"] ?? 0L, Inv) == 1))
            .ToList();
        // A missing numero becomes 0, procede 1 means true and any other non-null value false, and
        // an empty gravedad falls back to MEDIA.
        return new Reclamo
        {
            Id = id, Numero = L("numero") ?? 0, Fecha = Fecha(r["fecha"]!) ?? DateTime.Today,
            ClienteId = L("cliente_id"), ProductoId = L("producto_id"), LoteId = L("lote_id"), OrdenId = L("orden_id"), NumeroOrden = L("numero_orden"),
            Cantidad = D("cantidad"), Procede = L("procede") is { } p ? p == 1 : null,
            ContencionFecha = r["contencion_fecha"] is null ? null : Fecha(r["contencion_fecha"]!),
            Costo = D("costo"), CerradoEn = r["cerrado_en"] is null ? null : Fecha(r["cerrado_en"]!),
            Cliente = T("cliente"), Producto = T("producto"), Lote = T("lote"),
            Gravedad = T("gravedad") is { Length: > 0 } g ? g : "MEDIA",
            Descripcion = T("descripcion"), Equipo = T("equipo"), ContencionTxt = T("contencion"), Porques = T("porques"),
            CausaRaiz = T("causa_raiz"), CausaCategoria = T("causa_categoria"), Prevencion = T("prevencion"),
            Cierre = T("cierre"), Respuesta = T("respuesta"),
            // Un reclamo recién creado no trae estado: está abierto.
            Estado = T("estado") is { Length: > 0 } e ? e : Abierto,
            Acciones = acciones,
        };
    }

    public static List<Reclamo> Lista(bool soloAbiertos = false)
    {
        using var cn = Db.Open();
        // ORDER BY r.estado = 'CERRADO' evaluates to 0 for open and 1 for closed rows, so open
        // complaints come first, then newest date and number.
        return Db.Query(cn, Sql + (soloAbiertos ? " AND r.estado = 'ABIERTO'" : "") + " ORDER BY r.estado = 'CERRADO', r.fecha DESC, r.numero DESC")
            .Select(r => Leer(cn, r)).ToList();
    }

    public static Reclamo? PorId(long id)
    {
        using var cn = Db.Open();
        // Returns null both for an unknown id and for a soft-deleted row, because Sql filters on
        // borrado.
        return Db.Query(cn, Sql + " AND r.id = $i", ("$i", id)).Select(r => Leer(cn, r)).FirstOrDefault();
    }

    /// <summary>El reclamo y, si se eligió lote, el producto y la orden salen de ahí.</summary>
    public static (long Id, string? Error) Guardar(long? id, DateTime fecha, long? clienteId, string clienteNombre, long? productoId, long? loteId,
                                                   double cantidad, string gravedad, string descripcion, bool? procede)
    {
        // Checks run in order and only the first failure is returned; nothing is written when any
        // check fails.
        descripcion = (descripcion ?? "").Trim();
        if (descripcion.Length < 5) return (0, "Describe el problema que reclama el cliente (qué pasó, cuántas unidades, cómo lo notó).");
        if (clienteId == null && (clienteNombre ?? "").Trim().Length < 2) return (0, "Indica el cliente que reclama.");
        if (cantidad < 0) return (0, "La cantidad no puede ser negativa.");
        // Only dates are compared, so today is accepted.
        if (fecha.Date > DateTime.Today) return (0, "La fecha del reclamo no puede ser futura.");
        if (!Gravedades.Contains(gravedad)) gravedad = "MEDIA";

        using var cn = Db.Open();
        long? ordenId = null;
        // A chosen lot supplies the product only when the caller gave none, but it always supplies
        // the order. Without a lot, ordenId stays null and an update clears any earlier order.
        if (loteId is { } lt)
        {
            var lote = LotesService.PorId(cn, lt);
            if (lote == null) return (0, "Ese lote ya no existe.");
            productoId ??= lote.ProductoId;
            ordenId = lote.OrdenId;
        }
        // One parameter array serves both the UPDATE and the INSERT. A user id of zero or less is
        // stored as null.
        var ps = new[]
        {
            ("$f", F(fecha)), ("$c", clienteId), ("$cn", (clienteNombre ?? "").Trim()), ("$p", productoId), ("$l", loteId),
            ("$o", ordenId), ("$q", Math.Round(cantidad, 3)), ("$g", gravedad), ("$d", descripcion), ("$pr", procede is { } pr ? (pr ? 1 : 0) : null),
            ("$i", id ?? 0), ("$u", (object?)(Session.UserId > 0 ? Session.UserId : null))
        };

        // A null, zero or negative id means a new complaint.
        if (id is > 0)
        {
            Db.Execute(cn, @"UPDATE fabrica_reclamos SET fecha = $f, cliente_id = $c, cliente_nombre = $cn, producto_id = $p, lote_id = $l, orden_id = $o, cantidad = $q,
                                    gravedad = $g, descripcion = $d, procede = $pr, updated_at = datetime('now','localtime') WHERE id = $i", ps);
            return (id.Value, null);
        }
        // Next number is the maximum plus one, starting at 1 on an empty table. Soft-deleted rows
        // still count, so their numbers are not reused.
        var num = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero),0) + 1 FROM fabrica_reclamos");
        Db.Execute(cn, @"INSERT INTO fabrica_reclamos (numero, fecha, cliente_id, cliente_nombre, producto_id, lote_id, orden_id, cantidad, gravedad, descripcion, procede, usuario_id)
                         VALUES ($n, $f, $c, $cn, $p, $l, $o, $q, $g, $d, $pr, $u)", ps.Append(("$n", num)).ToArray());
        // Read on the same connection right after the INSERT so it returns this row's id.
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>La disciplina del reclamo. Si hay contención y no había, queda la fecha.</summary>
    public static string? GuardarDisciplinas(long id, string equipo, string contencion, string porques, string causaRaiz, string categoria,
                                             string prevencion, string cierre, string respuesta, double costo)
    {
        // Cost is rounded to whole units with Math.Round's default to-even rule, so 2.5 becomes 2.
        if (costo < 0) return "El costo no puede ser negativo.";
        using var cn = Db.Open();
        // The previous contention text is read before the update so the CASE can tell whether
        // contention appears for the first time; an unknown id yields an empty string.
        var antes = Db.Scalar<string>(cn, "SELECT IFNULL(contencion,'') FROM fabrica_reclamos WHERE id = $i", ("$i", id)) ?? "";
        // contencion_fecha becomes today only when the new text is non-empty and there was no date
        // or no earlier text. Clearing the text keeps the old date, and writing it again later
        // moves the date to today.
        Db.Execute(cn, @"UPDATE fabrica_reclamos SET equipo = $e, contencion = $c, porques = $pq, causa_raiz = $cr, causa_categoria = $cc, prevencion = $pv,
                                cierre = $ci, respuesta = $r, costo = $co,
                                contencion_fecha = CASE WHEN $c <> '' AND (contencion_fecha IS NULL OR $antes = '') THEN $hoy ELSE contencion_fecha END,
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", (equipo ?? "").Trim()), ("$c", (contencion ?? "").Trim()), ("$pq", (porques ?? "").Trim()), ("$cr", (causaRaiz ?? "").Trim()), ("$cc", (categoria ?? "").Trim()), ("$pv", (prevencion ?? "").Trim()),
            ("$ci", (cierre ?? "").Trim()), ("$r", (respuesta ?? "").Trim()), ("$co", Math.Round(costo, 0)), ("$antes", antes), ("$hoy", F(DateTime.Today)), ("$i", id));
        // Null means saved; there is no check that the id exists.
        return null;
    }

    /// <summary>Una acción —de contención, correctiva o preventiva— con su responsable y su plazo.</summary>
    public static string? AgregarAccion(long reclamoId, string tipo, string que, string responsable, DateTime? compromiso)
    {
        que = (que ?? "").Trim();
        if (que.Length < 3) return "Escribe qué se va a hacer.";
        // The type must be one of the TiposAccion codes exactly, with no case folding.
        if (TiposAccion.All(t => t.Codigo != tipo)) return "Elige si es de contención, correctiva o preventiva.";
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO fabrica_reclamo_acciones (reclamo_id, tipo, que, responsable, compromiso) VALUES ($r, $t, $q, $p, $c)",
            ("$r", reclamoId), ("$t", tipo), ("$q", que), ("$p", (responsable ?? "").Trim()), ("$c", compromiso is { } c ? F(c) : null));
        // Touches the parent's updated_at so edits to actions show as activity on the complaint.
        Tocar(cn, reclamoId);
        return null;
    }

    /// <summary>Marca una acción hecha o la vuelve a abrir.</summary>
    public static void MarcarAccion(long accionId, bool hecha)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_reclamo_acciones SET hecha = $h WHERE id = $i", ("$h", hecha ? 1 : 0), ("$i", accionId));
        // The parent id is looked up from the action row, which the update leaves in place.
        Tocar(cn, Db.Scalar<long>(cn, "SELECT reclamo_id FROM fabrica_reclamo_acciones WHERE id = $i", ("$i", accionId)));
    }

    public static void QuitarAccion(long accionId)
    {
        using var cn = Db.Open();
        // The parent id must be read before the DELETE, because the row is gone afterwards.
        var rid = Db.Scalar<long>(cn, "SELECT reclamo_id FROM fabrica_reclamo_acciones WHERE id = $i", ("$i", accionId));
        Db.Execute(cn, "DELETE FROM fabrica_reclamo_acciones WHERE id = $i", ("$i", accionId));
        Tocar(cn, rid);
    }

    static void Tocar(SqliteConnection cn, long reclamoId)
        => Db.Execute(cn, "UPDATE fabrica_reclamos SET updated_at = datetime('now','localtime') WHERE id = $i", ("$i", reclamoId));

    /// <summary>No se cierra sin contención, causa raíz y eficacia — a menos que se haya marcado que no procede.</summary>
    public static string? Cerrar(long id)
    {
        // Reloads through PorId so the checks see the current texts and actions in the database.
        var r = PorId(id);
        if (r == null) return "El reclamo ya no existe.";
        if (!r.EstaAbierto) return "Ya está cerrado.";
        if (r.Cierre.Trim().Length < 5) return "Escribe el cierre (D8): qué se concluyó y qué se le respondió al cliente.";
        // Procede null counts as valid, and only an explicit false skips the missing milestones;
        // the cierre text is required either way.
        if (r.Procede != false && r.FaltaParaCerrar() is { Count: > 0 } falta)
            return "Antes de cerrar falta: " + string.Join(", ", falta) + ".";
        using var cn = Db.Open();
        // Only the date is stored, which DiasAbierto uses for cycle time.
        Db.Execute(cn, "UPDATE fabrica_reclamos SET estado = 'CERRADO', cerrado_en = $h, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$h", F(DateTime.Today)), ("$i", id));
        return null;
    }

    public static void Reabrir(long id)
    {
        using var cn = Db.Open();
        // Clearing cerrado_en makes DiasAbierto and Vencido count up to today again; actions and
        // contention date stay as they were.
        Db.Execute(cn, "UPDATE fabrica_reclamos SET estado = 'ABIERTO', cerrado_en = NULL, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    public static void Eliminar(long id)
    {
        using var cn = Db.Open();
        // Soft delete: Sql hides the row, but its number still counts in Guardar's MAX.
        Db.Execute(cn, "UPDATE fabrica_reclamos SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    /// <summary>Otras órdenes que cargaron el mismo insumo que las del lote reclamado: el bicho viaja de pedido en pedido.</summary>
    public static List<Afectado> OtrosAfectados(long loteId)
    {
        using var cn = Db.Open();
        // Self-join on the consumption table: for each input lot consumed by the given product
        // lot, it finds other product lots that consumed the same input. A lot sharing several
        // inputs comes back once per input.
        return Db.Query(cn, @"SELECT DISTINCT lp.codigo AS lote, IFNULL(p.nombre,'') AS producto, IFNULL(c.razon_social,'') AS cliente, o.numero,
                                      li.codigo AS insumo, IFNULL(lp.retenido,0) AS retenido
                                 FROM fabrica_lote_consumos mio
                                 JOIN fabrica_lote_consumos otro ON otro.lote_insumo_id = mio.lote_insumo_id AND otro.lote_producto_id <> mio.lote_producto_id
                                 JOIN fabrica_lotes lp ON lp.id = otro.lote_producto_id JOIN fabrica_lotes li ON li.id = mio.lote_insumo_id
                                 LEFT JOIN productos p ON p.id = lp.producto_id LEFT JOIN produccion_ordenes o ON o.id = lp.orden_id
                                 LEFT JOIN clientes c ON c.id = o.cliente_id
                                WHERE mio.lote_producto_id = $l ORDER BY lp.codigo", ("$l", loteId))
            .GroupBy(r => Convert.ToString(r["lote"]) ?? "").Select(g =>
            {
                // Product, client and order come from the first row of each lot group, since they
                // are the same for every row of that lot.
                var primero = g.First();
                var insumos = g.Select(x => Convert.ToString(x["insumo"]) ?? "").Distinct().ToList();
                return new Afectado(
                    g.Key,
                    Convert.ToString(primero["producto"]) ?? "",
                    Convert.ToString(primero["cliente"]) is { Length: > 0 } ? Convert.ToString(primero["cliente"])! : "Local (stock propio)",
                    primero["numero"] != null ? Convert.ToInt64(primero["numero"]) : null,
                    insumos.Count == 1 ? "insumo " + insumos[0] : $"{insumos.Count} insumos ({string.Join(", ", insumos.Take(3))}{(insumos.Count > 3 ? "…" : "")})",
                    Convert.ToInt64(primero["retenido"]) == 1);
            }).ToList();
    }

    // ═══════ indicadores del dashboard ═══════
    public static Resumen Indicadores(DateTime? hoy = null)
    {
        // Passing hoy allows a fixed reference date; the time part is dropped.
        var hoy1 = (hoy ?? DateTime.Today).Date;
        // Loads every complaint with its actions, so cost grows with the table size.
        var todos = Lista();
        // The window includes a complaint dated exactly one year before hoy.
        var ult12 = todos.Where(r => r.Fecha >= hoy1.AddYears(-1)).ToList();
        var cerrados = ult12.Where(r => !r.EstaAbierto).ToList();
        var conTecnica = ult12.Where(r => r.Procede != null).ToList();
        // Open, late-contention and overdue counts cover all complaints, while cycle time, procede
        // ratio, cost and product ranking cover only the last twelve months. The ranking keeps the
        // eight products with most complaints.
        return new Resumen(
            todos.Count(r => r.EstaAbierto),
            todos.Count(r => r.SinContencionATiempo(hoy1)),
            todos.Count(r => r.Vencido(hoy1)),
            cerrados.Count > 0 ? Math.Round(cerrados.Average(r => r.DiasAbierto(hoy1)), 1) : null,
            conTecnica.Count > 0 ? conTecnica.Count(r => r.Procede == true) / (double)conTecnica.Count : null,
            ult12.Sum(r => r.Costo),
            ult12.GroupBy(r => r.Producto.Length > 0 ? r.Producto : "(sin producto)")
                 .Select(g => (Producto: g.Key, Cuantos: g.Count())).OrderByDescending(x => x.Cuantos).Take(8).ToList());
    }
}
