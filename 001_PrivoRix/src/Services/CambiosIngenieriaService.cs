/*
 * Keeps engineering change records in the SQLite table fabrica_cambios, with their task checklist
 * in fabrica_cambio_tareas, and moves each record from proposed to approved to implemented, or to
 * rejected. Guardar checks the input and then creates or edits a record. A new record gets default
 * tasks, chosen by whether the product has an active recipe, whether a document is linked and
 * whether there is stock at the session branch. The task methods add, tick or remove tasks and
 * bump the parent's updated_at. Aprobar and Implementar re-read the record through PorId, which
 * runs the shared Sql query through Leer, and check their preconditions before a single UPDATE.
 * Impacto counts what a change to a product drags along, and Aprobar uses it to decide whether a
 * stock disposition is required.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using static PrivoRix.ViewModels.InvComun;

namespace PrivoRix.Services;

/// <summary>El cambio de diseño controlado (ISO 9001: propuesto ⇒ aprobado ⇒ implementado).
///
/// No es un listado para archivar: es la corrida del
/// cambio con su decisión y sus pasos. Un cambio se implementa solo cuando sus tareas están hechas; y si ya hay stock
/// del producto hecho con lo anterior, no se puede «marcar y listo»: hay que decidir
/// qué hacer con ese stock (usarlo, retrabajarlo o descartarlo). Saltarse ese paso es
/// justamente el hallazgo «cambiaron sin decir nada y quedó el viejo en el mostrador».</summary>
public static partial class CambiosIngenieriaService {
    /// <summary>
    /// Every date format or parse and every numeric conversion here uses the invariant culture, so
    /// stored text does not depend on the machine's regional settings.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// These are the exact texts stored in the estado column. Propuesto is also the default for a
    /// new Cambio and the fallback when Leer finds an empty state.
    /// </summary>
    public const string Propuesto = "PROPUESTO", Aprobado = "APROBADO", Implementado = "IMPLEMENTADO", Rechazado = "RECHAZADO";

    /// <summary>
    /// Guardar replaces any id that is not in this list with the last entry, OTRO, so the stored
    /// motive is always one of these ids.
    /// </summary>
    public static readonly (string Id, string Txt)[] Motivos = {
        ("MEJORA", "Mejora del producto o del proceso"), ("RECLAMO", "Reclamo de un cliente"),
        ("COSTO", "Bajar el costo"), ("PROVEEDOR", "Cambio de proveedor o insumo"),
        ("NORMA", "Norma o exigencia del cliente"), ("OTRO", "Otro")};

    /// <summary>Qué se hace con lo que ya hay hecho con lo anterior (solo si
    /// lo hay: sin stock, la disposición no es necesaria).</summary>
    public static readonly (string Id, string Txt)[] Disposiciones = {
        ("", "Por definir"), ("USAR", "Usar lo que hay hasta que se acabe"),
        ("RETRABAJAR", "Retrabajar lo que hay"), ("DESCARTAR", "Descartar lo que hay"),
        ("NA", "No aplica")};

    /// <summary>
    /// Hecha comes from the integer column hecha, and any nonzero value counts as done.
    /// </summary>
    public sealed record Tarea(long Id, string Que, string Responsable, bool Hecha);

    /// <summary>
    /// An immutable snapshot of one row, built only by Leer, with its tasks loaded eagerly.
    /// </summary>
    public sealed class Cambio {
        public long Id { get; init; }
        public long Numero { get; init; }
        public DateTime Fecha { get; init; }
        public string Titulo { get; init; } = "";
        public string Motivo { get; init; } = Motivos[0].Id;
        /// <summary>
        /// FirstOrDefault on a tuple array returns a default tuple whose Txt is null when nothing
        /// matches, so an unknown stored id such as "XYZ" is shown as "XYZ" itself.
        /// </summary>
        public string MotivoTxt => Motivos.FirstOrDefault(m => m.Id == Motivo).Txt ?? Motivo;
        public string Descripcion { get; init; } = "";
        public long? ProductoId { get; init; }
        public string Producto { get; init; } = "";
        public long? DocumentoId { get; init; }
        public string Documento { get; init; } = "";
        public long? ReclamoId { get; init; }
        public long? ReclamoNumero { get; init; }
        public string Disposicion { get; init; } = "";
        public DateTime? Vigencia { get; init; }
        public string Estado { get; init; } = Propuesto;
        /// <summary>
        /// Any unrecognised state text, not just PROPUESTO, is displayed as "Propuesto".
        /// </summary>
        public string EstadoTxt => Estado switch {
            Aprobado => "Aprobado",
            Implementado => "Implementado",
            Rechazado => "Rechazado",
            _ => "Propuesto"};
        public string AprobadoPor { get; init; } = "";
        public DateTime? AprobadoEn { get; init; }
        public DateTime? ImplementadoEn { get; init; }
        /// <summary>
        /// Filled in by Implementar with the active recipe version at that moment, and null when
        /// there was none.
        /// </summary>
        public int? RecetaVersion { get; init; }
        public string Observacion { get; init; } = "";
        public IReadOnlyList<Tarea> Tareas { get; init; } = Array.Empty<Tarea>();
        /// <summary>
        /// Implementar refuses while this count is above zero.
        /// </summary>
        public int Pendientes => Tareas.Count(t => !t.Hecha);
    }
    /// <summary>
    /// Shared base query. It ends in a WHERE clause so callers can append " AND …" filters and an
    /// ORDER BY. The left joins keep changes that have no product, document or complaint, and
    /// soft-deleted rows are excluded.
    /// </summary>
    const string Sql = """
                                   SELECT c.*, IFNULL(p.nombre,'') AS producto, IFNULL(d.codigo || ' · ' || d.titulo,'') AS documento, r.numero AS reclamo_numero
                                   FROM fabrica_cambios c LEFT JOIN productos p ON p.id = c.producto_id LEFT JOIN fabrica_documentos d ON d.id = c.documento_id
                                   LEFT JOIN fabrica_reclamos r ON r.id = c.reclamo_id WHERE IFNULL(c.borrado,0) = 0
                                   """;
    /// <summary>
    /// Formats dates as yyyy-MM-dd text, the form stored in fecha, vigencia and implementado_en.
    /// </summary>
    static string F(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Returns null instead of throwing when the value is missing or cannot be parsed as a date.
    /// </summary>
    static DateTime? Fecha(object? v)
        => DateTime.TryParse(Convert.ToString(v, Inv), Inv, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Una fila de <see cref="Sql"/> con sus tareas.</summary>
    static Cambio Leer(SqliteConnection cn, Dictionary<string, object?> r) {
        // Keeps null as null so optional foreign keys stay unset, and converts any other value to
        // long.
        long? N(object? v) => v is null ? null : Convert.ToInt64(v, Inv);
        string S(object? v) => Convert.ToString(v, Inv) ?? "";
        // The id is read first because the task subquery below needs it. Each call runs one extra
        // query for that row's tasks, ordered by id so they come back in insertion order. A
        // missing numero becomes 0 and a missing fecha becomes DateTime.MinValue.
        long id = Convert.ToInt64(r["id"], Inv);
        return new Cambio {
            Id = id, Numero = N(r["numero"]) ?? 0, Fecha = Fecha(r["fecha"]) ?? DateTime.MinValue,
            Titulo = S(r["titulo"]), Motivo = S(r["motivo"]), Descripcion = S(r["descripcion"]),
            ProductoId = N(r["producto_id"]), Producto = S(r["producto"]),
            DocumentoId = N(r["documento_id"]), Documento = S(r["documento"]),
            ReclamoId = N(r["reclamo_id"]), ReclamoNumero = N(r["reclamo_numero"]),
            Disposicion = S(r["disposicion"]), Vigencia = Fecha(r["vigencia"]),
            Estado = S(r["estado"]) is { Length: > 0 } e ? e : Propuesto,
            AprobadoPor = S(r["aprobado_nombre"]), AprobadoEn = Fecha(r["aprobado_en"]),
            ImplementadoEn = Fecha(r["implementado_en"]), RecetaVersion = r["receta_version"] is null ? null : Convert.ToInt32(r["receta_version"], Inv),
            Observacion = S(r["observacion"]),
            Tareas = Db.Query(cn, "SELECT id, que, IFNULL(responsable,'') AS responsable, IFNULL(hecha,0) AS hecha FROM fabrica_cambio_tareas WHERE cambio_id = $c ORDER BY id",
                    ("$c", id))
                .Select(t => new Tarea(Convert.ToInt64(t["id"], Inv), S(t["que"]), S(t["responsable"]), Convert.ToInt64(t["hecha"], Inv) != 0))
                .ToList(),
        };
    }

    /// <summary>
    /// The ORDER BY sorts on a boolean expression, which is 0 for open changes and 1 for
    /// implemented or rejected ones. Open changes come first, then newer dates, then higher
    /// numbers. The state constants are interpolated as literals and are not parameters.
    /// </summary>
    public static List<Cambio> Lista(bool soloAbiertos = false) {
        using var cn = Db.Open();
        return Db.Query(cn, Sql + (soloAbiertos ? $" AND c.estado IN ('{Propuesto}','{Aprobado}')" : "")
                                     + " ORDER BY c.estado IN ('IMPLEMENTADO','RECHAZADO'), c.fecha DESC, c.numero DESC")
            .Select(r => Leer(cn, r)).ToList();
    }

    /// <summary>
    /// Returns null both for an unknown id and for a soft-deleted one, because Sql filters out
    /// borrado rows.
    /// </summary>
    public static Cambio? PorId(long id) {
        using var cn = Db.Open();
        return Db.Query(cn, Sql + " AND c.id = $i", ("$i", id)).Select(r => Leer(cn, r)).FirstOrDefault();
    }

    /// <summary>Guarda el cambio. Se registra apenas se decide (y a veces antes
    /// de saberlo: un reclamo que «está escrito» como cambio).</summary>
    public static (long idCreado, string? error) Guardar(long? id, string titulo, string motivo,
        string descripcion, long? productoId, long? documentoId, long? reclamoId,
        string disposicion, DateTime? vigencia, string observacion) {
        // The checks run in order and each returns (0, message) on failure. For example, a title
        // "Tapa" of 4 characters passes, and a change with neither a product nor a document is
        // rejected.
        titulo = (titulo ?? "").Trim();
        if (titulo.Length < 4) return (0, "Ponle un título al cambio (ej.: «Bisagra reforzada en portón corredera»).");
        if ((descripcion ?? "").Trim().Length < 5) return (0, "Describe qué se cambia y por qué.");
        if (productoId is null && documentoId is null) return (0, "Indica el producto o el documento que cambia.");
        // An unknown disposition is cleared to the undecided entry, which Aprobar treats as not
        // chosen when there is stock.
        if (Motivos.All(m => m.Id != motivo)) motivo = Motivos[^1].Id;
        if (Disposiciones.All(d => d.Id != disposicion)) disposicion = "";

        using var cn = Db.Open();
        // descripcion cannot be null here, because the earlier length check already returned for
        // null.
        var p = new List<(string, object?)> {("$t", titulo), ("$m", motivo),
            ("$d", descripcion.Trim()), ("$p", productoId), ("$doc", documentoId),
            ("$r", reclamoId), ("$di", disposicion), ("$v", vigencia is null ? null : F(vigencia.Value)),
            ("$o", (observacion ?? "").Trim())};

        // A positive id means an edit. Null, zero or a negative id creates a new record.
        if (id is > 0) {
            var estado = Db.Scalar<string>(cn, "SELECT estado FROM fabrica_cambios WHERE id = $i", ("$i", id));
            // Implemented or rejected changes are frozen. An edit updates only the descriptive
            // fields and never changes numero, fecha, state or tasks.
            if (estado is Implementado or Rechazado)
                return (0, "Un cambio implementado o rechazado ya no se edita.");
            p.Add(("$i", id));
            Db.Execute(cn, """
                UPDATE fabrica_cambios SET titulo = $t, motivo = $m, descripcion = $d, producto_id = $p, documento_id = $doc, reclamo_id = $r,
                                    disposicion = $di, vigencia = $v, observacion = $o, updated_at = datetime('now','localtime') WHERE id = $i
                """, p.ToArray());
            return (id.Value, null);
        }

        // The next number is the highest existing one plus 1, or 1 for an empty table.
        // Soft-deleted rows stay in the table and are counted, so their numbers are not reused.
        long num = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero),0) + 1 FROM fabrica_cambios");
        p.Add(("$n", num)); p.Add(("$f", F(DateTime.Today)));
        // The creating user is stored only when the session id is positive, and NULL otherwise.
        p.Add(("$u", Session.UserId > 0 ? Session.UserId : null));
        Db.Execute(cn, """
                         INSERT INTO fabrica_cambios (numero, fecha, titulo, motivo, descripcion, producto_id, documento_id, reclamo_id, disposicion, vigencia, observacion, usuario_id)
                         VALUES ($n, $f, $t, $m, $d, $p, $doc, $r, $di, $v, $o, $u)
                         """, p.ToArray());
        // Read on the same connection right after the INSERT, so it is the id of the row just
        // created.
        long nuevo = Db.LastInsertId(cn);

        // Default checklist. The plant notice is always added, so every new change starts with at
        // least one task. A product with an active recipe and stock at the session branch, plus a
        // linked document, gives four tasks.
        var tareas = new List<string>();
        if (productoId is long prod && ProduccionService.RecetaActiva(cn, prod) is not null) tareas.Add("Actualizar la receta");
        if (documentoId is not null) tareas.Add("Subir y aprobar la nueva revisión del documento");
        tareas.Add("Avisar a la planta (y capacitar si cambia cómo se hace)");
        if (productoId is long pp && StockEn(cn, pp, Session.SucursalId) > 0)
            tareas.Add("Aplicar lo decidido con el stock que ya hay");
        foreach (var t in tareas)
            Db.Execute(cn, "INSERT INTO fabrica_cambio_tareas (cambio_id, que) VALUES ($c, $q)", ("$c", nuevo), ("$q", t));

        return (nuevo, null);
    }

    /// <summary>
    /// The text must be at least 3 characters after trimming. A null responsable is stored as an
    /// empty string.
    /// </summary>
    public static string? AgregarTarea(long cambioId, string que, string responsable) {
        que = (que ?? "").Trim();
        if (que.Length < 3) return "Escribe la tarea.";
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT INTO fabrica_cambio_tareas (cambio_id, que, responsable) VALUES ($c, $q, $r)",
            ("$c", cambioId), ("$q", que), ("$r", (responsable ?? "").Trim()));
        Tocar(cn, cambioId);
        return null;
    }

    public static void MarcarTarea(long tareaId, bool hecha) {
        using var cn = Db.Open();
        // The parent id is looked up after the update so the parent's updated_at can be bumped.
        Db.Execute(cn, "UPDATE fabrica_cambio_tareas SET hecha = $h WHERE id = $i", ("$h", hecha ? 1 : 0), ("$i", tareaId));
        Tocar(cn, Db.Scalar<long>(cn, "SELECT cambio_id FROM fabrica_cambio_tareas WHERE id = $i", ("$i", tareaId)));
    }

    public static void QuitarTarea(long tareaId) {
        using var cn = Db.Open();
        // The parent id has to be read before the DELETE, because afterwards the task row no
        // longer exists.
        var c = Db.Scalar<long>(cn, "SELECT cambio_id FROM fabrica_cambio_tareas WHERE id = $i", ("$i", tareaId));
        Db.Execute(cn, "DELETE FROM fabrica_cambio_tareas WHERE id = $i", ("$i", tareaId));
        Tocar(cn, c);
    }

    /// <summary>
    /// Bumps only the parent's timestamp, so any task change shows up as activity on the change.
    /// </summary>
    static void Tocar(SqliteConnection cn, long id)
        => Db.Execute(cn, "UPDATE fabrica_cambios SET updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));

    /// <summary>
    /// Uses the user's full name, falls back to the login when the name is empty, and returns ""
    /// when no user row matches.
    /// </summary>
    static string Quien(SqliteConnection cn)
        => Db.Scalar<string>(cn, "SELECT COALESCE(NULLIF(nombre_completo,''), usuario) FROM usuarios WHERE id = $u",
               ("$u", Session.UserId)) ?? "";

    /// <summary>Vigencia FECHADA y disposición del stock antes de aprobar:
    /// son los dos campos que cierran el «se cambió y quedó el viejo».</summary>
    public static string? Aprobar(long id) {
        // The checks run in order: the record exists, it is proposed, it has an effective date,
        // and a disposition is set if needed. The first failure is returned as the message.
        var c = PorId(id);
        if (c is null) return "El cambio ya no existe.";
        if (c.Estado != Propuesto) return "Solo se aprueba un cambio propuesto.";
        if (c.Vigencia is null) return "Indica desde cuándo rige el cambio (fecha de vigencia).";
        // si ya hay stock hecho con lo anterior, hay que decidir qué hacer con eso
        var im = c.ProductoId is long prod ? Impacto(prod) : null;
        // A disposition is required only when the product has positive stock. With stock 12.5 and
        // the undecided disposition, approval is blocked, while USAR or NA lets it pass. Impacto
        // opens its own connection.
        if (im is { Stock: > 0 } && c.Disposicion.Length == 0)
            return "Hay stock del producto: decide qué hacer con lo que ya hay (usarlo, retrabajarlo, descartarlo).";

        using var cn = Db.Open();
        // The UPDATE has no state condition and relies on the state check above. The approver's
        // name is stored as text rather than as a user id.
        Db.Execute(cn, """
            UPDATE fabrica_cambios SET estado = 'APROBADO', aprobado_nombre = $q, aprobado_en = datetime('now','localtime'), updated_at = datetime('now','localtime') WHERE id = $i
            """, ("$q", Quien(cn)), ("$i", id));
        return null;
    }

    /// <summary>
    /// The WHERE clause allows rejection only from PROPUESTO or APROBADO. When zero rows are
    /// affected, because the change is closed or does not exist, the message is returned. The
    /// reason is appended to observacion after a newline.
    /// </summary>
    public static string? Rechazar(long id, string motivo) {
        if ((motivo ?? "").Trim().Length < 3) return "Escribe por qué se rechaza.";
        using var cn = Db.Open();
        return Db.Execute(cn, $"UPDATE fabrica_cambios SET estado = 'RECHAZADO', observacion = TRIM(observacion || char(10) || 'Rechazado: ' || $m),\n                                        updated_at = datetime('now','localtime') WHERE id = $i AND estado IN ('{Propuesto}','{Aprobado}')",
               ("$m", motivo.Trim()), ("$i", id)) == 0 ? "Ese cambio ya no se puede rechazar." : null;
    }

    /// <summary>Implementa el cambio: todas las tareas hechas, la nueva
    /// revisión aprobada y la receta activa quedan como verdad; la fecha
    /// vigencia no puede ser futura.</summary>
    public static string? Implementar(long id, DateTime? hoy = null) {
        // hoy defaults to today and its time part is dropped, so that comparison with the
        // effective date is by day only.
        var h = (hoy ?? DateTime.Today).Date;
        var c = PorId(id);
        if (c is null) return "El cambio ya no existe.";
        if (c.Estado != Aprobado) return "Primero hay que aprobar el cambio.";
        // Lists the pending task texts. For example, with two open tasks "A" and "B" it returns
        // "Faltan 2 tarea(s): A, B.".
        if (c.Pendientes > 0) return $"Faltan {c.Pendientes} tarea(s): " + string.Join(", ", c.Tareas.Where(x => !x.Hecha).Select(x => x.Que)) + ".";
        // An effective date on the same day as hoy is allowed. Only a later date blocks
        // implementation.
        if (c.Vigencia is { } vg && vg.Date > h) return $"El cambio rige desde el {vg:dd-MM-yyyy}: se implementa desde ese día.";

        using var cn = Db.Open();
        // Any revision of the linked document still in BORRADOR state blocks implementation.
        if (c.DocumentoId is long doc && Db.Scalar<long>(cn,
                "SELECT COUNT(*) FROM fabrica_documento_revisiones WHERE documento_id = $d AND estado = 'BORRADOR'",
                ("$d", doc)) > 0)
            return "El documento tiene una revisión en borrador: apruébala primero (Documentos).";
        // Records which recipe version was active when the change took effect. Null or 0 is stored
        // as NULL.
        int? ver = c.ProductoId is long prod && ProduccionService.RecetaActiva(cn, prod) is long rec
            ? RecetaIndustriaService.VersionActual(cn, rec) : null;
        Db.Execute(cn, """
            UPDATE fabrica_cambios SET estado = 'IMPLEMENTADO', implementado_en = $h, receta_version = $v, updated_at = datetime('now','localtime') WHERE id = $i
            """, ("$h", F(h)), ("$v", ver is > 0 ? ver : (object?)null), ("$i", id));
        return null;
    }

    /// <summary>
    /// Soft delete: the row stays, Sql hides it, and it still counts toward the next number in
    /// Guardar.
    /// </summary>
    public static void Eliminar(long id) {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_cambios SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    /// <summary>Qué arrastra un cambio: el stock ya hecho, las órdenes activas,
    /// las recetas que usan el producto de insumo, lotes con saldo y documentos
    /// publicados. Es el «qué toca tocar».</summary>
    public static ImpactoCambio Impacto(long productoId) {
        using var cn = Db.Open();
        // Uses the unit's abbreviation, then its name, and "" when the product has no unit.
        string unidad = Db.Scalar<string>(cn, """
            SELECT COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p
            """, ("$p", productoId)) ?? "";
        // An aggregate without GROUP BY always returns one row, so First() has a row to take. The
        // count is of distinct pending orders containing the product, and q is the sum of their
        // ordered quantities, or 0 when there are none.
        var ord = Db.Query(cn, """
            SELECT COUNT(DISTINCT o.id) AS n, IFNULL(SUM(d.cantidad_pedida),0) AS q FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                     WHERE o.estado = 'PENDIENTE' AND IFNULL(o.borrado,0) = 0 AND d.producto_id = $p
            """, ("$p", productoId)).First();
        // Counts pending orders for other products whose active recipe uses this product as an
        // input.
        int enOrden = (int)Db.Scalar<long>(cn, """
            SELECT COUNT(DISTINCT o.id) FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                              JOIN produccion_recetas r ON r.producto_id = d.producto_id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0
                                              JOIN produccion_recetas_detalle rd ON rd.receta_id = r.id
                                             WHERE o.estado = 'PENDIENTE' AND IFNULL(o.borrado,0) = 0 AND rd.insumo_id = $p
            """, ("$p", productoId));
        // Counts active, non-deleted recipes that list this product as an input.
        int recetas = (int)Db.Scalar<long>(cn, """
            SELECT COUNT(DISTINCT r.id) FROM produccion_recetas_detalle rd JOIN produccion_recetas r ON r.id = rd.receta_id
                                                 WHERE r.activo = 1 AND IFNULL(r.borrado,0) = 0 AND rd.insumo_id = $p
            """, ("$p", productoId));
        // Each lot is loaded through LotesService. Lots that load as null are skipped. Lots that
        // are not inputs count whatever their balance, and input lots count only with a positive
        // Saldo.
        int lotes = Db.Query(cn, "SELECT id FROM fabrica_lotes WHERE producto_id = $p", ("$p", productoId))
            .Select(r => LotesService.PorId(cn, Convert.ToInt64(r["id"])))
            .Count(l => l is not null && (!l.EsInsumo || l.Saldo > 0));
        int docs = (int)Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_documentos WHERE producto_id = $p AND IFNULL(borrado,0) = 0 AND activo = 1",
            ("$p", productoId));
        // Stock at the session branch is rounded to three decimals, so 2.00049 becomes 2.
        return new ImpactoCambio(Math.Round(StockEn(cn, productoId, Session.SucursalId), 3), unidad,
            Convert.ToInt32(ord["n"]), Convert.ToDouble(ord["q"]), enOrden, recetas, lotes, docs);
    }

    /// <summary>
    /// The counts Impacto returns. Stock is the value Aprobar checks.
    /// </summary>
    public sealed record ImpactoCambio(double Stock, string Unidad, int OrdenesDelProducto, double CantidadEnOrdenes,
                                       int OrdenesQueLoUsan, int RecetasQueLoUsan, int LotesConSaldo, int Documentos)
    {
        /// <summary>
        /// True when stock is positive or any of the counts is positive. CantidadEnOrdenes is not
        /// part of the test.
        /// </summary>
        public bool HayAlgo => Stock > 0 || OrdenesDelProducto + OrdenesQueLoUsan + RecetasQueLoUsan + LotesConSaldo + Documentos > 0;
    }
}
