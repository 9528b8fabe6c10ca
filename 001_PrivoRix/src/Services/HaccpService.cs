/*
 * Keeps a food plant's HACCP records in SQLite. Hazards are scored by severity and probability,
 * and significant ones go through a four-answer decision tree. Quality control points carry a PCC
 * sheet. An out-of-limit PCC opens a deviation that retains the order's product lots, and closing
 * it either releases those lots or records where they went. Day sign-offs snapshot each day's PCC
 * counts, BPM checklist items get one record per item and day with compliance per area, and recall
 * drills run one at a time from start to finish. Timestamps are stored as text whose first ten
 * characters are the date, so date filters compare `substr(fecha,1,10)` with strings built by `F`.
 */
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

using static PrivoRix.Data.Db;

/// <summary>
/// El <b>sistema HACCP</b> de la fábrica.
///
/// Agrega lo que <b>falta</b> para que sea un sistema de alimentos y no un cuaderno suelto:
/// el análisis de peligros con el árbol de decisión de los CCP, la ficha de cada PCC, las desviaciones
/// con la retención del producto, la verificación diaria firmada, el cuadro de cumplimiento de las BPM
/// y el simulacro de retiro.
///
/// Tres cosas que la gente suele mezclar, y no son lo mismo:
///   · <b>PCC</b>  — punto de control CRÍTICO: la etapa donde el peligro se controla.
///                 Se mide siempre, y si se sale del límite el producto queda retenido.
///   · <b>CP</b>   — control de proceso: no quita el peligro, lo <b>reduce</b>.
///   · <b>BPM</b>  — revisiones diarias o semanales de higiene, limpieza, agua, plagas, temperaturas
///                 y almacenamiento. Cubren los peligros que no son significativos.
///
/// Los peligros <b>se filtran por riesgo</b>: Severidad × Probabilidad. Es significativo si el producto
/// da 4 o más, o si la severidad es 3; solo los significativos pasan por el árbol de decisión.
/// </summary>
public static class HaccpService
{
    // ─── cositas comunes ─────────────────────────────────────────────────
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Chilean culture, used to write the measured value in a deviation's text with a decimal comma
    /// and at most two decimals.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// Full timestamp in a fixed invariant format. Its first ten characters equal what `F` returns,
    /// which is what every `substr(...,1,10)` comparison in the queries relies on.
    /// </summary>
    private static string Ts(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    private static string F(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Returns null for a null value, a `DBNull`, or text that does not parse as a date in the
    /// invariant culture. It never throws on a bad stored value.
    /// </summary>
    private static DateTime? LeerTs(object? v)
        => v is not null && v is not DBNull && DateTime.TryParse(Convert.ToString(v, Inv), Inv, System.Globalization.DateTimeStyles.None, out var t) ? t : null;
    /// <summary>
    /// With no positive session user id, the `usuario_id` parameter carries null instead of zero.
    /// </summary>
    private static long? Usuario() => Session.UserId > 0 ? Session.UserId : null;

    // ─── estados ─────────────────────────────────────────────────────────
    public const string Abierta = "ABIERTA", Cerrada = "CERRADA";
    /// <summary>
    /// Disposition codes stored in `disposicion`. `CerrarDesviacion` treats only `Liberado` as
    /// releasing the product.
    /// </summary>
    public const string Liberado = "LIBERADO", Reproceso = "REPROCESO", Destruccion = "DESTRUCCION", OtroUso = "OTRO_USO";

    /// <summary>
    /// Four hours, the same limit that `Retiro.Aprobado` checks as 240 minutes.
    /// </summary>
    public const double MetaHoras = 4d;
    /// <summary>
    /// Used in `Retiro.Pct` as the factor that turns the located/lot ratio into a percentage.
    /// </summary>
    public const double MetaPct = 100d;

    /// <summary>
    /// `Code` is what is stored in the hazard's `tipo` column and what `GuardarPeligro` validates;
    /// `Nombre` is only for display.
    /// </summary>
    public static readonly (string Code, string Nombre)[] TiposPeligro =
    {
        ("BIOLOGICO", "Biológico"), ("QUIMICO", "Químico"), ("FISICO", "Físico"), ("ALERGENO", "Alérgeno"),
    };

    /// <summary>Las cuatro preguntas del árbol de decisión. Las respuestas se guardan como una cadena de
    /// hasta cuatro letras &quot;S&quot;/&quot;N&quot;.</summary>
    public static readonly string[] Preguntas =
    {
        "P1. ¿Existen medidas preventivas para este peligro (en esta etapa o en otra)?",
        "P2. ¿Esta etapa está hecha para eliminar el peligro o bajarlo a un nivel aceptable?",
        "P3. ¿Podría la contaminación aparecer o subir a niveles inaceptables en esta etapa?",
        "P4. ¿Una etapa posterior eliminará el peligro o lo bajará a un nivel aceptable?",
    };

    /// <summary>
    /// One hazard row with the names of its stage, product and control point already joined.
    /// `Respuestas` holds the decision-tree answers as normalised by `GuardarPeligro`.
    /// </summary>
    public sealed record Peligro(long Id, long EtapaId, string Etapa, long? ProductoId, string Producto, string Tipo,
        string Texto, string Causa, int Severidad, int Probabilidad, string MedidaControl, string Respuestas,
        long? PuntoId, string Punto, bool Activo)
    {
        /// <summary>
        /// With both factors held to 1–3 by `GuardarPeligro`, this ranges from 1 to 9. For example,
        /// 2×2=4 is significant, 1×3=3 is not, and 3×1=3 is significant only because the severity
        /// is 3.
        /// </summary>
        public int Riesgo => Severidad * Probabilidad;
        /// <summary>Si el peligro pasa el filtro de riesgo (ver <see cref="Significativo"/>).</summary>
        public bool EsSignificativo => Significativo(Severidad, Probabilidad);
        /// <summary>
        /// A hazard that is not significant is never a PCC and the tree is not consulted. For a
        /// significant one, the result is null while the needed answers are missing.
        /// </summary>
        public bool? EsPcc => EsSignificativo ? Decidir(Respuestas).EsPcc : false;
        /// <summary>
        /// Gives the tree's message for significant hazards and a fixed BPM message for the rest.
        /// </summary>
        public string Decision => EsSignificativo ? Decidir(Respuestas).Mensaje : "No significativo (lo cubren las BPM)";
    }

    /// <summary>
    /// For an unknown code `FirstOrDefault` yields the default tuple, whose `Nombre` is null, so
    /// the code itself is returned.
    /// </summary>
    public static string NombreTipo(string t) => TiposPeligro.FirstOrDefault(x => x.Code == t).Nombre ?? t;

    /// <summary>Es significativo si severidad × probabilidad da 4 o más, o si la severidad es 3.</summary>
    public static bool Significativo(int severidad, int probabilidad) => severidad * probabilidad >= 4 || severidad >= 3;

    /// <summary>
    /// El árbol de decisión de los PCC.
    /// Devuelve null en el resultado si quedó una pregunta sin responder: no decidas por una respuesta que no diste.
    /// </summary>
    public static (bool? EsPcc, string Mensaje) Decidir(string? respuestas)
    {
        // Padding to four characters lets `P` read indices 0–3 safely. A null or short string
        // reads as unanswered, and anything past the fourth character is ignored.
        var r = (respuestas ?? "").PadRight(4);
        // Only uppercase S or N count; any other character, including a space, means the question
        // is unanswered. `GuardarPeligro` uppercases before saving.
        bool? P(int i) => r[i] == 'S' ? true : r[i] == 'N' ? false : null;

        // Each question is read only when the previous answers leave the case open. For example,
        // "SS" is a PCC at P2, "SNSN" is a PCC at P4, "N" is decided at P1, and "SN" returns null
        // asking for P3.
        if (P(0) is not bool p1) return (null, "Responde la P1.");
        if (!p1) return (false, "Sin medidas preventivas no puede ser PCC: hay que modificar la etapa o el proceso para controlar el peligro.");
        if (P(1) is not bool p2) return (null, "Responde la P2.");
        if (p2) return (true, "Es PCC: esta etapa está hecha para eliminar o reducir el peligro.");
        if (P(2) is not bool p3) return (null, "Responde la P3.");
        if (!p3) return (false, "No es PCC: en esta etapa el peligro no llega a niveles inaceptables.");
        if (P(3) is not bool p4) return (null, "Responde la P4.");
        // A yes at P4 means a later stage holds the control, so this stage is not the PCC.
        return p4 ? (false, "No es PCC: una etapa posterior lo controla (ese es el PCC).") : (true, "Es PCC: ninguna etapa posterior controla el peligro.");
    }

    // ─── los peligros del análisis ───────────────────────────────────────
    public static List<Peligro> Peligros(bool soloActivos = true)
    {
        using var cn = Open();
        // The LEFT JOINs keep a hazard listed with empty names when its stage, product or point
        // row is missing. Soft-deleted rows are always excluded, the active filter is spliced in
        // as literal SQL, and the order follows the stage's `orden` and then the id.
        return Query(cn, @"SELECT h.id, h.etapa_id, IFNULL(e.nombre,'') AS etapa, h.producto_id, IFNULL(p.nombre,'') AS producto, h.tipo, h.peligro, h.causa,
                                      h.severidad, h.probabilidad, h.medida_control, h.respuestas, h.punto_id, IFNULL(q.nombre,'') AS punto, h.activo
                                 FROM fabrica_haccp_peligros h LEFT JOIN fabrica_etapas e ON e.id = h.etapa_id LEFT JOIN productos p ON p.id = h.producto_id
                                 LEFT JOIN fabrica_calidad_puntos q ON q.id = h.punto_id
                                WHERE IFNULL(h.borrado,0) = 0 " + (soloActivos ? "AND h.activo = 1" : "") + " ORDER BY e.orden, h.id")
            .Select(r => new Peligro(Convert.ToInt64(r["id"]), Convert.ToInt64(r["etapa_id"]), Convert.ToString(r["etapa"]) ?? "",
                r["producto_id"] is null ? null : Convert.ToInt64(r["producto_id"]), Convert.ToString(r["producto"]) ?? "",
                Convert.ToString(r["tipo"]) ?? "", Convert.ToString(r["peligro"]) ?? "", Convert.ToString(r["causa"]) ?? "",
                Convert.ToInt32(r["severidad"]), Convert.ToInt32(r["probabilidad"]), Convert.ToString(r["medida_control"]) ?? "",
                Convert.ToString(r["respuestas"]) ?? "", r["punto_id"] is null ? null : Convert.ToInt64(r["punto_id"]),
                Convert.ToString(r["punto"]) ?? "", Convert.ToInt64(r["activo"]) == 1)).ToList();
    }

    /// <summary>
    /// Returns the saved id with a null error, or 0 with a message for the user. Text and range
    /// checks run before any connection is opened.
    /// </summary>
    public static (long Id, string? Error) GuardarPeligro(long? id, long etapaId, long? productoId, string tipo, string peligro,
        string causa, int severidad, int probabilidad, string medidaControl, string? respuestas, long? puntoId, bool activo = true)
    {
        // Requires at least three characters after trimming; null counts as empty.
        peligro = (peligro ?? "").Trim();
        if (peligro.Length < 3) return (0, "Escribe el peligro (ej.: Salmonella en el huevo crudo, trozos de vidrio, restos de detergente).");
        // Both factors must be 1, 2 or 3, so `Riesgo` stays between 1 and 9.
        if (severidad < 1 || severidad > 3 || probabilidad < 1 || probabilidad > 3)
            return (0, "La severidad y la probabilidad van de 1 (baja) a 3 (alta).");
        // The type must match one of the `TiposPeligro` codes exactly, including case.
        if (TiposPeligro.All(t => t.Code != tipo)) return (0, "Elige el tipo de peligro.");
        // Keeps only S, N and spaces after uppercasing, takes the first four and trims trailing
        // spaces. A space holds a position: "s n" becomes "S N" (P1 yes, P2 unanswered, P3 no),
        // and `Decidir` then asks for P2.
        respuestas = new string((respuestas ?? "").ToUpperInvariant().Where(c => c is 'S' or 'N' or ' ').Take(4).ToArray()).TrimEnd();

        using var cn = Open();
        // An unknown stage is the only reference that rejects the save.
        if (Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) == 0) return (0, "Elige la etapa.");
        // A product or control point that no longer exists is saved as null instead of being
        // reported as an error.
        if (productoId is null || Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE id = $p", ("$p", productoId.Value)) == 0) productoId = null;
        if (puntoId is null || Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_calidad_puntos WHERE id = $q", ("$q", puntoId.Value)) == 0) puntoId = null;

        // A positive id updates that row. Null, zero or a negative id inserts a new row.
        if (id is > 0)
        {
            // `usuario_id` is written only on insert, so an update keeps the original author.
            Execute(cn, @"UPDATE fabrica_haccp_peligros SET etapa_id = $e, producto_id = $p, tipo = $t, peligro = $pe, causa = $c, severidad = $s, probabilidad = $pr,
                                    medida_control = $m, respuestas = $r, punto_id = $q, activo = $a, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$e", etapaId), ("$p", productoId), ("$t", tipo), ("$pe", peligro), ("$c", (causa ?? "").Trim()), ("$s", severidad),
                ("$pr", probabilidad), ("$m", (medidaControl ?? "").Trim()), ("$r", respuestas), ("$q", puntoId), ("$a", activo ? 1 : 0), ("$i", id));
            return (id.Value, null);
        }
        Execute(cn, @"INSERT INTO fabrica_haccp_peligros (etapa_id, producto_id, tipo, peligro, causa, severidad, probabilidad, medida_control, respuestas, punto_id, activo, usuario_id)
                         VALUES ($e, $p, $t, $pe, $c, $s, $pr, $m, $r, $q, $a, $u)",
            ("$e", etapaId), ("$p", productoId), ("$t", tipo), ("$pe", peligro), ("$c", (causa ?? "").Trim()), ("$s", severidad),
            ("$pr", probabilidad), ("$m", (medidaControl ?? "").Trim()), ("$r", respuestas), ("$q", puntoId), ("$a", activo ? 1 : 0), ("$u", Usuario()));
        // Read on the same connection that ran the insert, so it is the id of this row.
        return (LastInsertId(cn), null);
    }

    public static void EliminarPeligro(long id)
    {
        using var cn = Open();
        // Removes the row itself instead of setting `borrado`.
        Execute(cn, "DELETE FROM fabrica_haccp_peligros WHERE id = $i", ("$i", id));
    }

    // ─── la ficha de PCC en el punto de control ──────────────────────────
    /// <summary>
    /// Marca el punto como PCC y llena los cuatro campos de la documentación HACCP:
    /// peligro, frecuencia de monitoreo, acción correctiva y verificación.
    /// Sin acción correctiva un PCC es una checklist, no un control.
    /// </summary>
    public static string? GuardarPcc(long puntoId, bool esPcc, string peligro, string frecuencia, string accion, string verificacion)
    {
        // The PCC sheet lives on the control point row, not in a table of its own.
        using var cn = Open();
        // The point is looked up among the ones `CalidadService.Puntos` returns with these
        // arguments. If it is not found, nothing is written.
        var p = CalidadService.Puntos(cn, null, false).FirstOrDefault(x => x.Id == puntoId);
        if (p is null) return "Ese punto de control ya no existe.";
        accion = (accion ?? "").Trim();
        // The action and frequency checks apply only when marking as PCC. Unmarking still
        // overwrites the four sheet fields with the trimmed text given.
        if (esPcc && accion.Length < 5) return "Un PCC necesita su acción correctiva: qué se hace con el producto y con el proceso si se sale del límite.";
        if (esPcc && (frecuencia ?? "").Trim().Length == 0) return "Indica cada cuánto se mide (ej.: cada lote, cada hora, cada bandeja).";

        Execute(cn, @"UPDATE fabrica_calidad_puntos SET es_pcc = $e, pcc_peligro = $p, pcc_frecuencia = $f, pcc_accion = $a, pcc_verificacion = $v,
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", esPcc ? 1 : 0), ("$p", (peligro ?? "").Trim()), ("$f", (frecuencia ?? "").Trim()), ("$a", accion),
            ("$v", (verificacion ?? "").Trim()), ("$i", puntoId));
        // Null means saved; any string is a message for the user.
        return null;
    }

    /// <summary>
    /// `Registros` and `Fuera` are counts in the requested range, and `Ultimo` is the latest
    /// inspection time, or null if there were none.
    /// </summary>
    public sealed record ResumenPcc(CalidadService.Punto P, int Registros, int Fuera, DateTime? Ultimo);

    /// <summary>El cumplimiento de los PCC en un rango: cuántas veces se midió cada uno y cuántas salió fuera.</summary>
    public static List<ResumenPcc> Pccs(DateTime desde, DateTime hasta)
    {
        using var cn = Open();
        // Only points that `Puntos` returns with these arguments and that are marked as PCC are
        // reported.
        var pcc = CalidadService.Puntos(cn, null, true).Where(p => p.EsPcc).ToList();
        // Both ends of the range are inclusive by date part, so every inspection on the `hasta`
        // day counts whatever its time. Only `aprobado = 0` counts as out of limit.
        var st = Query(cn, @"SELECT punto_id, COUNT(*) AS n, SUM(CASE WHEN aprobado = 0 THEN 1 ELSE 0 END) AS fuera, MAX(fecha) AS ult FROM fabrica_inspecciones
                                 WHERE substr(fecha,1,10) >= $d AND substr(fecha,1,10) <= $h GROUP BY punto_id", ("$d", F(desde)), ("$h", F(hasta)))
            .ToDictionary(r => Convert.ToInt64(r["punto_id"]), r => (Convert.ToInt32(r["n"]), Convert.ToInt32(r["fuera"]), LeerTs(r["ult"])));
        // A PCC with no inspections in the range still appears, with zeros and no last date.
        return pcc.Select(p => st.TryGetValue(p.Id, out var s) ? new ResumenPcc(p, s.Item1, s.Item2, s.Item3) : new ResumenPcc(p, 0, 0, null)).ToList();
    }

    // ─── desviaciones: sale fuera de rango → trazabilidad inversa ────────
    public static string NombreDisposicion(string d) => Disposiciones.FirstOrDefault(x => x.Code == d).Nombre ?? d;
    /// <summary>
    /// `CerrarDesviacion` cuts these names at ':' and '(' to write the lot's reason, so "Reprocesar
    /// (volver a cocer…)" becomes "reprocesar" and "Destruir o eliminar" stays whole in lowercase.
    /// </summary>
    public static readonly (string Code, string Nombre)[] Disposiciones =
    {
        (Liberado, "Liberar: se evaluó y es inocuo"), (Reproceso, "Reprocesar (volver a cocer, a pasteurizar…)"),
        (Destruccion, "Destruir o eliminar"), (OtroUso, "Otro destino (alimento animal, compost…)"),
    };

    /// <summary>
    /// Abre la desviación de un punto crítico fuera de límite y retiene los lotes de producto de la orden.
    /// Devuelve el texto del aviso, con la acción correctiva del punto si la tiene.
    /// </summary>
    public static string AbrirDesviacion(SqliteConnection cn, CalidadService.Punto p, long ordenId, long inspeccionId, double? valor, DateTime t)
    {
        // A measured point shows value, unit and limit. For example, 3.456 is written as "3,46",
        // and a missing value as a dash. The `Replace` removes the double space left when the unit
        // is empty. A yes/no point shows only that it failed.
        var detalle = p.EsMedida ? $"{p.Nombre}: {(valor?.ToString("0.##", Cl) ?? "—")} {p.Unidad} (límite {p.RangoTxt})".Replace("  ", " ")
                                 : $"{p.Nombre}: NO cumple";
        // Uses the caller's connection and the caller's time `t`; the deviation always starts
        // open.
        Execute(cn, @"INSERT INTO fabrica_haccp_desviaciones (punto_id, inspeccion_id, orden_id, fecha, valor, detalle, estado, usuario_id)
                         VALUES ($p, $i, $o, $f, $v, $d, $e, $u)",
            ("$p", p.Id), ("$i", inspeccionId), ("$o", ordenId), ("$f", Ts(t)), ("$v", valor), ("$d", detalle), ("$e", Abierta), ("$u", Usuario()));
        var numero = Scalar<long>(cn, "SELECT numero FROM produccion_ordenes WHERE id = $o", ("$o", ordenId));
        // The reason text starts with "Desviación de PCC", which is the prefix `CerrarDesviacion`
        // matches when it releases lots, so the two must change together.
        var retenidos = RetenerLotesDe(cn, ordenId, "Desviación de PCC: " + detalle);
        // The lot count is left out when nothing changed, for example when the lots were already
        // retained by an earlier deviation.
        var frase = $"PUNTO CRÍTICO FUERA DE LÍMITE · {detalle}. El producto de la orden N° {numero} queda retenido"
                    + (retenidos > 0 ? $" ({retenidos} lote(s))" : "");
        // The point's own corrective action is added to the message when it has one. Otherwise the
        // message tells the user to notify the quality manager.
        return frase + " hasta decidir qué se hace con él." + (p.PccAccion.Length > 0 ? " Acción correctiva: " + p.PccAccion : " Avisa al jefe de calidad.");
    }

    /// <summary>
    /// Only product lots of the order that are not yet retained change, so a lot already held keeps
    /// its earlier reason. Returns the number of rows updated.
    /// </summary>
    private static int RetenerLotesDe(SqliteConnection cn, long ordenId, string motivo) => Execute(cn,
        "UPDATE fabrica_lotes SET retenido = 1, motivo_retencion = $m, updated_at = datetime('now','localtime') WHERE orden_id = $o AND tipo = 'PRODUCTO' AND IFNULL(retenido,0) = 0",
        ("$m", motivo), ("$o", ordenId));

    /// <summary>
    /// Gives the detail of the newest open, non-deleted deviation on the order, or null.
    /// `CerrarDesviacion` calls it after closing its own row, so it only finds other deviations.
    /// </summary>
    public static string? DesviacionAbiertaDe(SqliteConnection cn, long ordenId) => Scalar<string?>(cn,
        "SELECT detalle FROM fabrica_haccp_desviaciones WHERE orden_id = $o AND estado = 'ABIERTA' AND IFNULL(borrado,0) = 0 ORDER BY id DESC LIMIT 1",
        ("$o", ordenId));

    /// <summary>
    /// `Producto` and `Lotes` are comma-joined lists taken from the order, not single values.
    /// </summary>
    public sealed record Desviacion(long Id, long PuntoId, string Punto, string Etapa, long? OrdenId, long? Numero, string Producto,
        DateTime Fecha, double? Valor, string Detalle, string Estado, string Causa, string Accion, string Disposicion, string Quien, DateTime? CerradaEn, string Lotes)
    {
        public bool EstaAbierta => Estado == Abierta;
    }

    /// <summary>
    /// Null dates disable their filter through the `$d IS NULL OR …` form, so the same query serves
    /// both open and dated views.
    /// </summary>
    public static List<Desviacion> Desviaciones(bool soloAbiertas, DateTime? desde = null, DateTime? hasta = null)
    {
        using var cn = Open();
        // Open deviations sort first and then newest first, capped at 500 rows. A deviation whose
        // control point row is missing is dropped by the inner join.
        return Query(cn, @"SELECT d.id, d.punto_id, q.nombre AS punto, IFNULL(e.nombre,'') AS etapa, d.orden_id, o.numero, d.fecha, d.valor, d.detalle, d.estado,
                                          d.causa, d.accion, d.disposicion, d.quien_nombre, d.cerrada_en,
                                          (SELECT GROUP_CONCAT(p.nombre, ', ') FROM produccion_ordenes_detalle x JOIN productos p ON p.id = x.producto_id WHERE x.orden_id = d.orden_id) AS producto,
                                          (SELECT GROUP_CONCAT(l.codigo, ', ') FROM fabrica_lotes l WHERE l.orden_id = d.orden_id AND l.tipo = 'PRODUCTO') AS lotes
                                     FROM fabrica_haccp_desviaciones d JOIN fabrica_calidad_puntos q ON q.id = d.punto_id LEFT JOIN fabrica_etapas e ON e.id = q.etapa_id
                                     LEFT JOIN produccion_ordenes o ON o.id = d.orden_id
                                    WHERE IFNULL(d.borrado,0) = 0 " + (soloAbiertas ? "AND d.estado = 'ABIERTA'" : "") + @"
                                      AND ($d IS NULL OR substr(d.fecha,1,10) >= $d) AND ($h IS NULL OR substr(d.fecha,1,10) <= $h)
                                    ORDER BY d.estado = 'ABIERTA' DESC, d.fecha DESC LIMIT 500",
            ("$d", desde is null ? (object?)null : F(desde.Value)), ("$h", hasta is null ? (object?)null : F(hasta.Value)))
            .Select(r => new Desviacion(Convert.ToInt64(r["id"]), Convert.ToInt64(r["punto_id"]), Convert.ToString(r["punto"]) ?? "", Convert.ToString(r["etapa"]) ?? "",
                r["orden_id"] is null ? null : Convert.ToInt64(r["orden_id"]), r["numero"] is null ? null : Convert.ToInt64(r["numero"]), Convert.ToString(r["producto"]) ?? "",
                LeerTs(r["fecha"]) ?? DateTime.MinValue, r["valor"] is null ? null : Convert.ToDouble(r["valor"], Inv), Convert.ToString(r["detalle"]) ?? "",
                Convert.ToString(r["estado"]) ?? Abierta, Convert.ToString(r["causa"]) ?? "", Convert.ToString(r["accion"]) ?? "", Convert.ToString(r["disposicion"]) ?? "",
                Convert.ToString(r["quien_nombre"]) ?? "", LeerTs(r["cerrada_en"]), Convert.ToString(r["lotes"]) ?? "")).ToList();
    }

    /// <summary>
    /// Cierra la desviación: causa, acción correctiva y qué se hizo con el producto. Si el producto se
    /// libera y la orden no tiene otra desviación abierta, se suelta la retención automática que dejó el punto crítico.
    /// </summary>
    public static string? CerrarDesviacion(long id, string causa, string accion, string disposicion, string quien, DateTime? ahora = null)
    {
        // All text checks run before the connection opens; null inputs are treated as empty.
        causa = (causa ?? "").Trim();
        accion = (accion ?? "").Trim();
        if (causa.Length < 3) return "Anota la causa (ej.: el horno no llegó a temperatura por una resistencia quemada).";
        if (accion.Length < 3) return "Anota la acción correctiva tomada en el proceso.";
        // The disposition must be one of the four codes exactly.
        if (Disposiciones.All(d => d.Code != disposicion)) return "Elige qué se hizo con el producto.";
        if ((quien ?? "").Trim().Length < 2) return "Anota quién cierra la desviación.";

        using var cn = Open();
        // Both the state and the order are read from the stored row, not taken from the caller.
        var d0 = Query(cn, "SELECT orden_id, estado FROM fabrica_haccp_desviaciones WHERE id = $i", ("$i", id)).FirstOrDefault();
        if (d0 is null) return "Esa desviación ya no existe.";
        // A closed deviation cannot be closed again, which keeps the first cause, action and
        // closing time.
        if (Convert.ToString(d0["estado"]) != Abierta) return "Esa desviación ya está cerrada.";
        // The closing time defaults to now when `ahora` is not given.
        Execute(cn, @"UPDATE fabrica_haccp_desviaciones SET estado = $e, causa = $c, accion = $a, disposicion = $d, quien_nombre = $q, cerrada_en = $t,
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$e", Cerrada), ("$c", causa), ("$a", accion), ("$d", disposicion), ("$q", quien.Trim()), ("$t", Ts(ahora ?? DateTime.Now)), ("$i", id));
        // A deviation without an order has no lots to release or relabel.
        if (d0["orden_id"] is null) return null;
        var ordenId = Convert.ToInt64(d0["orden_id"]);
        // Release happens only on `Liberado` when no other open deviation remains on the order. It
        // only touches lots whose reason still starts with "Desviación de PCC", so a lot held for
        // a recall stays retained. On `Liberado` with another deviation still open, lots are left
        // as they are.
        if (disposicion == Liberado && DesviacionAbiertaDe(cn, ordenId) is null)
            Execute(cn, "UPDATE fabrica_lotes SET retenido = 0, updated_at = datetime('now','localtime') WHERE orden_id = $o AND tipo = 'PRODUCTO' AND motivo_retencion LIKE 'Desviación de PCC%'", ("$o", ordenId));
        else if (disposicion != Liberado)
            Execute(cn, "UPDATE fabrica_lotes SET motivo_retencion = $m, updated_at = datetime('now','localtime') WHERE orden_id = $o AND tipo = 'PRODUCTO' AND IFNULL(retenido,0) = 1",
                ("$m", "Destino tras desviación de PCC: " + NombreDisposicion(disposicion).Split(':')[0].Split('(')[0].Trim().ToLowerInvariant()), ("$o", ordenId));
        // Null means closed.
        return null;
    }

    /// <summary>Liga la desviación a la NC que la persigue.</summary>
    public static void VincularNc(long desviacionId, long ncId)
    {
        using var cn = Open();
        // Writes the link even if no row has this id; nothing is reported back.
        Execute(cn, "UPDATE fabrica_haccp_desviaciones SET nc_id = $n, updated_at = datetime('now','localtime') WHERE id = $i", ("$n", ncId), ("$i", desviacionId));
    }

    // ─── verificación: la revisión del encargado de aseguramiento ───────
    /// <summary>
    /// Cuántos registros de PCC se hicieron en un día y cuántos salieron fuera de rango.
    /// Es con lo que el encargado sabe qué días tiene que revisar antes de firmar.
    /// </summary>
    public static (int Registros, int Fuera) RegistrosDelDia(SqliteConnection cn, DateTime dia) => Query(cn, @"SELECT COUNT(*) AS n, SUM(CASE WHEN i.aprobado = 0 THEN 1 ELSE 0 END) AS f FROM fabrica_inspecciones i
                         JOIN fabrica_calidad_puntos p ON p.id = i.punto_id WHERE IFNULL(p.es_pcc,0) = 1 AND substr(i.fecha,1,10) = $d", ("$d", F(dia)))
        .Select(r => (Convert.ToInt32(r["n"]), r["f"] is null ? 0 : Convert.ToInt32(r["f"]))).First();

    /// <summary>
    /// `Registros` and `Desviaciones` are the counts frozen when the day was signed.
    /// </summary>
    public sealed record Verificacion(DateTime Fecha, int Registros, int Desviaciones, string Quien, string Observacion, DateTime Firmada);

    public static Verificacion? VerificacionDe(DateTime dia)
    {
        using var cn = Open();
        // The key is the day's date string from `F`, the same value `FirmarDia` writes.
        var r = Query(cn, "SELECT fecha, registros, desviaciones, quien_nombre, observacion, created_at FROM fabrica_haccp_verificaciones WHERE clave = $c AND IFNULL(borrado,0) = 0",
            ("$c", F(dia))).FirstOrDefault();
        // `Fecha` comes from the requested day, not the column. `Firmada` is the row's
        // `created_at`, which the upsert never changes, so it keeps the first signing time.
        return r is null ? null : new Verificacion(dia.Date, Convert.ToInt32(r["registros"]), Convert.ToInt32(r["desviaciones"]),
            Convert.ToString(r["quien_nombre"]) ?? "", Convert.ToString(r["observacion"]) ?? "", LeerTs(r["created_at"]) ?? dia);
    }

    /// <summary>Firma el día. Re-firmar un día ya firmado lo actualiza (la fecha es la clave).</summary>
    public static string? FirmarDia(DateTime dia, string quien, string observacion)
    {
        // Today can be signed; only later days are rejected.
        if (dia.Date > DateTime.Today) return "No se puede firmar un día que aún no pasa.";
        if ((quien ?? "").Trim().Length < 2) return "Anota quién revisó los registros.";
        using var cn = Open();
        // Counts are taken now and stored, so PCC inspections added to that day later change
        // nothing until the day is signed again.
        var (n, fuera) = RegistrosDelDia(cn, dia);
        // A day without PCC inspections has nothing to sign.
        if (n == 0) return "Ese día no tiene registros de PCC que revisar.";
        // Signing a day again replaces the counts, note and signer and sets `borrado` back to 0.
        // `fecha` and `usuario_id` keep their first values.
        Execute(cn, @"INSERT INTO fabrica_haccp_verificaciones (clave, fecha, registros, desviaciones, observacion, quien_nombre, usuario_id) VALUES ($c, $c, $n, $f, $o, $q, $u)
                         ON CONFLICT(clave) DO UPDATE SET registros = excluded.registros, desviaciones = excluded.desviaciones, observacion = excluded.observacion,
                                                         quien_nombre = excluded.quien_nombre, borrado = 0, updated_at = datetime('now','localtime')",
            ("$c", F(dia)), ("$n", n), ("$f", fuera), ("$o", (observacion ?? "").Trim()), ("$q", quien.Trim()), ("$u", Usuario()));
        return null;
    }

    /// <summary>Días anteriores a hoy, dentro del rango pedido, con registros de PCC y sin firmar.</summary>
    public static List<DateTime> DiasSinRevisar(int dias = 14, DateTime? hoy = null)
    {
        // Taking `hoy` as a parameter lets the window be computed for any reference day.
        var t = (hoy ?? DateTime.Today).Date;
        using var cn = Open();
        // The window runs from `dias` days back, inclusive, up to today, exclusive. With 14, that
        // is the fourteen days before today.
        var conRegistros = Query(cn, @"SELECT DISTINCT substr(i.fecha,1,10) AS d FROM fabrica_inspecciones i JOIN fabrica_calidad_puntos p ON p.id = i.punto_id
                                  WHERE IFNULL(p.es_pcc,0) = 1 AND substr(i.fecha,1,10) >= $d AND substr(i.fecha,1,10) < $h",
            ("$d", F(t.AddDays(-dias))), ("$h", F(t))).Select(r => Convert.ToString(r["d"])).ToList();
        // All signatures are read without a date limit, and only the set is used to exclude days.
        var firmados = Query(cn, "SELECT clave FROM fabrica_haccp_verificaciones WHERE IFNULL(borrado,0) = 0").Select(r => Convert.ToString(r["clave"])).ToHashSet();
        // The date strings are parsed back with the same format `F` writes and sorted oldest
        // first.
        return conRegistros.Where(d => !firmados.Contains(d)).Select(d => DateTime.ParseExact(d, "yyyy-MM-dd", Inv)).OrderBy(d => d).ToList();
    }

    // ─── BPM ─────────────────────────────────────────────────────────────
    public sealed record ItemBpm(long Id, string Area, string Item, string Frecuencia, bool Activo);
    /// <summary>
    /// `Cumple` is nullable, but `RegistrosBpm` always fills it with true or false.
    /// </summary>
    public sealed record RegistroBpm(long ItemId, bool? Cumple, string Observacion, string Quien);

    public static List<ItemBpm> ItemsBpm(bool soloActivos = true)
    {
        using var cn = Open();
        // Ordered by `orden`, which `CargarListaTipica` and `GuardarItemBpm` space out in steps of
        // ten.
        return Query(cn, "SELECT id, area, item, frecuencia, activo FROM fabrica_bpm_items WHERE IFNULL(borrado,0) = 0 " + (soloActivos ? "AND activo = 1" : "") + " ORDER BY orden, id")
            .Select(r => new ItemBpm(Convert.ToInt64(r["id"]), Convert.ToString(r["area"]) ?? "", Convert.ToString(r["item"]) ?? "",
                Convert.ToString(r["frecuencia"]) ?? "DIARIA", Convert.ToInt64(r["activo"]) == 1)).ToList();
    }

    /// <summary>
    /// Trimmed and lowercased, so "Agua" with " Agua potable " gives "agua|agua potable". Entries
    /// that differ only in case or outer spaces get the same key.
    /// </summary>
    private static string ClaveItem(string area, string item) => (area.Trim() + "|" + item.Trim()).ToLowerInvariant();

    /// <summary>Lista típica y genérica. No es la de nadie en particular.</summary>
    public static readonly (string Area, string Item, string Frecuencia)[] ListaTipica =
    {
        ("Higiene del personal", "Uniforme limpio, cofia y mascarilla puestas", "DIARIA"),
        ("Higiene del personal", "Lavado de manos al entrar y al cambiar de tarea", "DIARIA"),
        ("Higiene del personal", "Sin joyas, uñas cortas, heridas cubiertas", "DIARIA"),
        ("Higiene del personal", "Nadie trabajando con síntomas de enfermedad", "DIARIA"),
        ("Limpieza y sanitización", "Superficies y equipos limpios antes de empezar", "DIARIA"),
        ("Limpieza y sanitización", "Sanitizante preparado a la concentración correcta", "DIARIA"),
        ("Limpieza y sanitización", "Utensilios de limpieza separados por área", "DIARIA"),
        ("Instalaciones", "Pisos, paredes y desagües sin acumulación de suciedad", "DIARIA"),
        ("Instalaciones", "Luminarias protegidas y sin vidrios rotos", "SEMANAL"),
        ("Control de plagas", "Trampas revisadas, sin evidencia de plagas", "SEMANAL"),
        ("Agua", "Agua potable con cloro libre en rango", "DIARIA"),
        ("Temperaturas", "Cámaras de frío y congelado dentro de rango", "DIARIA"),
        ("Almacenamiento", "Materias primas rotuladas, sobre tarimas y separadas del suelo", "DIARIA"),
        ("Almacenamiento", "Alérgenos separados e identificados", "DIARIA"),
        ("Residuos", "Basureros con tapa, retirados al terminar el turno", "DIARIA"),
        ("Documentación", "Registros del día completos y firmados", "DIARIA"),
    };

    /// <summary>Sube la lista típica. Los que ya están no se tocan (se identifican por área + texto).</summary>
    public static int CargarListaTipica()
    {
        using var cn = Open();
        // `orden` runs 10, 20, 30… in list order, and `n` counts only the rows actually inserted.
        var n = 0; var orden = 10;
        foreach (var (area, item, frec) in ListaTipica)
        {
            // An item whose key is ignored keeps its current order and frequency, so loading the
            // list again adds only the missing items and returns their count.
            n += Execute(cn, "INSERT OR IGNORE INTO fabrica_bpm_items (clave, area, item, frecuencia, orden) VALUES ($c, $a, $i, $f, $o)",
                ("$c", ClaveItem(area, item)), ("$a", area), ("$i", item), ("$f", frec), ("$o", orden));
            orden += 10;
        }
        return n;
    }

    public static string? GuardarItemBpm(string area, string item, string frecuencia)
    {
        // Area needs at least two characters and item at least three, after trimming.
        area = (area ?? "").Trim(); item = (item ?? "").Trim();
        if (area.Length < 2 || item.Length < 3) return "Escribe el área y qué se revisa.";
        using var cn = Open();
        // Any frequency other than "SEMANAL" is saved as daily, and the new item goes after the
        // current highest `orden`. Zero inserted rows is reported as a duplicate.
        return Execute(cn, "INSERT OR IGNORE INTO fabrica_bpm_items (clave, area, item, frecuencia, orden) VALUES ($c, $a, $i, $f, (SELECT IFNULL(MAX(orden),0) + 10 FROM fabrica_bpm_items))",
            ("$c", ClaveItem(area, item)), ("$a", area), ("$i", item), ("$f", frecuencia == "SEMANAL" ? "SEMANAL" : "DIARIA")) == 0
            ? "Ese punto ya está en la lista." : null;
    }

    public static void DesactivarItemBpm(long id)
    {
        using var cn = Open();
        // Past records stay in place. Only the active-only listing stops showing the item.
        Execute(cn, "UPDATE fabrica_bpm_items SET activo = 0, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    /// <summary>Los puntos que tocan el día. Los semanales solo los lunes.</summary>
    public static bool TocaEl(ItemBpm i, DateTime dia) => i.Frecuencia != "SEMANAL" || dia.DayOfWeek == DayOfWeek.Monday;

    public static Dictionary<long, RegistroBpm> RegistrosBpm(DateTime dia)
    {
        using var cn = Open();
        // Records are keyed by item id for the day. `cumple` reads as true only when it is 1.
        return Query(cn, "SELECT item_id, cumple, observacion, quien_nombre FROM fabrica_bpm_registros WHERE fecha = $f AND IFNULL(borrado,0) = 0", ("$f", F(dia)))
            .ToDictionary(r => Convert.ToInt64(r["item_id"]), r => new RegistroBpm(Convert.ToInt64(r["item_id"]), Convert.ToInt64(r["cumple"]) == 1,
                Convert.ToString(r["observacion"]) ?? "", Convert.ToString(r["quien_nombre"]) ?? ""));
    }

    public static string? RegistrarBpm(long itemId, DateTime dia, bool cumple, string? observacion, string? quien)
    {
        // Today can be recorded; only later days are rejected.
        if (dia.Date > DateTime.Today) return "No se puede registrar un día que aún no llega.";
        observacion = (observacion ?? "").Trim();
        // A "does not comply" entry needs at least three characters saying what was found and
        // done.
        if (!cumple && observacion.Length < 3) return "Si no cumple, anota qué se encontró y qué se hizo.";
        using var cn = Open();
        // Falls back to the local id as text when the item has no uuid. A null result means the
        // item does not exist.
        var item = Scalar<string?>(cn, "SELECT IFNULL(uuid, CAST(id AS TEXT)) FROM fabrica_bpm_items WHERE id = $i", ("$i", itemId));
        if (item is null) return "Ese punto de la lista ya no existe.";
        // La clave va con el uuid del punto, no con su id local: el mismo punto en el mismo día es una
        // sola fila, y un segundo registro la actualiza.
        Execute(cn, @"INSERT INTO fabrica_bpm_registros (clave, item_id, fecha, cumple, observacion, quien_nombre, usuario_id) VALUES ($c, $i, $f, $k, $o, $q, $u)
                         ON CONFLICT(clave) DO UPDATE SET cumple = excluded.cumple, observacion = excluded.observacion, quien_nombre = excluded.quien_nombre,
                                                         borrado = 0, updated_at = datetime('now','localtime')",
            ("$c", F(dia) + ":" + item), ("$i", itemId), ("$f", F(dia)), ("$k", cumple ? 1 : 0), ("$o", observacion), ("$q", (quien ?? "").Trim()), ("$u", Usuario()));
        // Null means saved.
        return null;
    }

    public sealed record CumplimientoArea(string Area, int Registros, int Cumple)
    {
        /// <summary>
        /// Null when the area has no records, to avoid dividing by zero. For example, 9 compliant
        /// out of 12 gives 75.
        /// </summary>
        public double? Pct => Registros <= 0 ? null : (double)Cumple * 100 / Registros;
    }

    /// <summary>El porcentaje de cumplimiento, por área, en un rango.</summary>
    public static List<CumplimientoArea> Cumplimiento(DateTime desde, DateTime hasta)
    {
        using var cn = Open();
        // Both date ends are inclusive. Records of deactivated items still count. Each area is
        // placed by the smallest `orden` among its items, and an area without records in the range
        // does not appear.
        return Query(cn, @"SELECT i.area, COUNT(*) AS n, SUM(r.cumple) AS c FROM fabrica_bpm_registros r JOIN fabrica_bpm_items i ON i.id = r.item_id
                               WHERE IFNULL(r.borrado,0) = 0 AND r.fecha >= $d AND r.fecha <= $h GROUP BY i.area ORDER BY MIN(i.orden)",
            ("$d", F(desde)), ("$h", F(hasta))).Select(r => new CumplimientoArea(Convert.ToString(r["area"]) ?? "", Convert.ToInt32(r["n"]), Convert.ToInt32(r["c"]))).ToList();
    }

    // ─── simulacro de retiro del producto con riesgos para la salud ──────
    public sealed record Retiro(long Id, long Numero, long LoteId, string Lote, string Producto, string Tipo, DateTime Iniciado, DateTime? Terminado,
        double CantidadLote, double Ubicada, int Clientes, string Conclusiones, string Quien)
    {
        /// <summary>
        /// Whole minutes between start and end, or null while in progress.
        /// </summary>
        public double? Minutos => Terminado is null ? null : Math.Round((Terminado.Value - Iniciado).TotalMinutes, 0);
        /// <summary>Qué porcentaje del producto se pudo ubicar en la cadena.</summary>
        public double? Pct => CantidadLote <= 0 ? null : Math.Round(Ubicada / CantidadLote * MetaPct, 1);
        /// <summary>
        /// A recall stays in progress until `TerminarRetiro` sets its end time.
        /// </summary>
        public bool EnCurso => Terminado is null;
        /// <summary>
        /// Passes when finished within 240 minutes with `Pct` at least 99.95. `Pct` is rounded to
        /// one decimal, so only 100.0 or more passes. When the lot quantity is zero or less, `Pct`
        /// is null and the result is false.
        /// </summary>
        public bool? Aprobado => EnCurso ? null : Minutos <= 240 && Pct >= 99.95;
    }

    public static List<Retiro> Retiros()
    {
        using var cn = Open();
        // The inner joins drop a recall whose lot or product row is missing. Newest first.
        return Query(cn, @"SELECT r.id, r.numero, r.lote_id, l.codigo, p.nombre AS producto, r.tipo, r.iniciado_en, r.terminado_en, r.cantidad_lote, r.cantidad_ubicada,
                                     r.clientes, r.conclusiones, r.quien_nombre
                                FROM fabrica_retiros r JOIN fabrica_lotes l ON l.id = r.lote_id JOIN productos p ON p.id = l.producto_id
                               WHERE IFNULL(r.borrado,0) = 0 ORDER BY r.iniciado_en DESC")
            .Select(r => new Retiro(Convert.ToInt64(r["id"]), Convert.ToInt64(r["numero"]), Convert.ToInt64(r["lote_id"]),
                Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["producto"]) ?? "", Convert.ToString(r["tipo"]) ?? "SIMULACRO",
                LeerTs(r["iniciado_en"]) ?? DateTime.MinValue, LeerTs(r["terminado_en"]), Convert.ToDouble(r["cantidad_lote"], Inv), Convert.ToDouble(r["cantidad_ubicada"], Inv),
                Convert.ToInt32(r["clientes"]), Convert.ToString(r["conclusiones"]) ?? "", Convert.ToString(r["quien_nombre"]) ?? "")).ToList();
    }

    /// <summary>
    /// Inicia un simulacro (o un retiro real) de un lote y anota cuántos clientes tiene su orden.
    /// Solo en un retiro real el lote queda retenido.
    /// </summary>
    public static (long Id, string? Error) IniciarRetiro(long loteId, bool real, string? quien, DateTime? ahora = null)
    {
        // Any lot that `LotesService.PorId` marks as an input is rejected, like a missing lot.
        using var cn = Open();
        var l = LotesService.PorId(cn, loteId);
        if (l is null || l.EsInsumo) return (0, "Elige un lote de producto terminado.");
        // Only one recall, drill or real, can be in progress at a time.
        if (Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_retiros WHERE terminado_en IS NULL AND IFNULL(borrado,0) = 0") > 0)
            return (0, "Ya hay un simulacro en curso: termínalo primero.");
        // Counts distinct clients on the lot's order. A lot without an order queries id 0.
        var clientes = Scalar<long>(cn, "SELECT COUNT(DISTINCT cliente_id) FROM produccion_ordenes WHERE id = $o AND cliente_id IS NOT NULL", ("$o", l.OrdenId ?? 0));
        // The next number comes from every row, soft-deleted ones included.
        var numero = Scalar<long>(cn, "SELECT IFNULL(MAX(numero),0) + 1 FROM fabrica_retiros");
        // The lot quantity is copied at start, and `TerminarRetiro` and `Pct` measure against this
        // copy.
        Execute(cn, @"INSERT INTO fabrica_retiros (numero, lote_id, tipo, iniciado_en, cantidad_lote, clientes, quien_nombre, usuario_id)
                         VALUES ($n, $l, $t, $i, $c, $cl, $q, $u)",
            ("$n", numero), ("$l", loteId), ("$t", real ? "REAL" : "SIMULACRO"), ("$i", Ts(ahora ?? DateTime.Now)), ("$c", l.Cantidad), ("$cl", clientes), ("$q", (quien ?? "").Trim()), ("$u", Usuario()));
        var id = LastInsertId(cn);
        // Only a real recall retains the lot.
        if (real) RetenerPorRetiro(cn, l);
        return (id, null);
    }

    /// <summary>
    /// Retains this one lot and replaces any earlier reason. Because the new reason no longer
    /// starts with "Desviación de PCC", closing a deviation as released does not free it.
    /// </summary>
    private static void RetenerPorRetiro(SqliteConnection cn, LotesService.Lote l)
        => Execute(cn, "UPDATE fabrica_lotes SET retenido = 1, motivo_retencion = $m, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$m", "Retiro del mercado en curso"), ("$i", l.Id));

    /// <summary>
    /// Cierra un retiro en curso registrando qué cantidad se logró ubicar y las conclusiones.
    /// </summary>
    public static string? TerminarRetiro(long id, double ubicada, string conclusiones, DateTime? ahora = null)
    {
        // Zero is allowed; only negatives are rejected.
        if (ubicada < 0) return "La cantidad ubicada no puede ser negativa.";
        conclusiones = (conclusiones ?? "").Trim();
        // Requires at least five characters of conclusions.
        if (conclusiones.Length < 5) return "Anota las conclusiones (qué funcionó, qué demoró, qué hay que mejorar).";
        using var cn = Open();
        var r0 = Query(cn, "SELECT cantidad_lote, terminado_en FROM fabrica_retiros WHERE id = $i", ("$i", id)).FirstOrDefault();
        if (r0 is null) return "Ese simulacro ya no existe.";
        // A finished recall keeps its first result and cannot be finished again.
        if (r0["terminado_en"] is not null) return "Ese simulacro ya terminó.";
        // Accepts up to 1.5 times the lot quantity, with a small margin for floating-point
        // rounding. For a lot of 100, up to 150 is accepted.
        if (ubicada > Convert.ToDouble(r0["cantidad_lote"], Inv) * 1.5 + 1e-9) return "La cantidad ubicada es mucho mayor que la del lote: revísala.";
        // The lot's retention is not changed here.
        Execute(cn, "UPDATE fabrica_retiros SET terminado_en = $t, cantidad_ubicada = $c, conclusiones = $o, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$t", Ts(ahora ?? DateTime.Now)), ("$c", ubicada), ("$o", conclusiones), ("$i", id));
        return null;
    }

    /// <summary>Días desde el último simulacro cerrado.</summary>
    public static int? DiasDesdeUltimoSimulacro(DateTime? hoy = null)
    {
        // Includes real recalls as well as drills. `Max` skips null end times and returns null
        // when nothing has finished.
        var ult = Retiros().Where(r => !r.EnCurso).Select(r => r.Terminado).Max();
        // Counts calendar days and ignores the time of day, so a recall finished yesterday at any
        // hour gives 1.
        return ult is null ? null : (int)((hoy ?? DateTime.Today).Date - ult.Value.Date).TotalDays;
    }
}
