using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Mejora continua — paso 3 de la hoja de ruta (cap. 16): estandarizar (SMED) y llevar la auditoría
/// de las 5S al día. Lo propone el propio libro: SMED y 5S dan horas de máquina parada y errores por
/// semana, sin máquinas nuevas (pág. 249).
///
/// SMED aquí es una herramienta de seguimiento, no de cronómetro. Lo que hace la app es repartir el
/// tiempo de cada paso del cambio según cuándo se hace:
///   - INTERNA   — se hace con la máquina parada; cuesta producción perdida (ahí va el dinero).
///   - EXTERNA   — se prepara ANTES (matriz lista, pernos preparados, máquina calentada) y con la
///                 máquina todavía andando, así no se paga.
/// La meta es pasar las de adentro a afuera y luego acortar cada paso interno hasta su meta.
///
/// El valor de la hora de la máquina sale del centro de IndustriaService al que está ligada la etapa,
/// para que los dos módulos coincidan. Las paradas por cambio ya cerradas de los últimos 90 días dan
/// el tiempo real promedio de cada cambio en esa máquina.
/// </summary>
public static class MejoraContinuaService
{
    public const string Interna = "INTERNA", Externa = "EXTERNA";

    public const string MotivoCambio = "Cambio de formato / ajuste";

    /// <summary>El libro (pág. 244): auditoría presencial de las 5S, mínimo una vez al mes.</summary>
    public const int FrecuenciaDias = 30;

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Las cinco eses, en el orden de la auditoría del libro (pág. 243): qué pregunta cada una.</summary>
    public static readonly (string Clave, string Ese, string Pregunta)[] Eses =
    {
        ("s1", "Clasificar", "¿Está solo lo necesario? Nada roto, sobrante o de otro lugar."),
        ("s2", "Ordenar",    "¿Cada cosa tiene su lugar marcado y está en él? Se encuentra en menos de 30 segundos."),
        ("s3", "Limpiar",    "¿Limpio el piso, las máquinas y las herramientas? Sin fugas ni derrames."),
        ("s4", "Estandarizar", "¿Hay reglas a la vista (fotos, rótulos, colores) y se cumplen?"),
        ("s5", "Disciplina", "¿Se mantiene sin que nadie lo pida? Se cumplió lo de la auditoría anterior."),
    };

    /// <summary>Un paso del cambio medido. La meta es el tiempo al que se quiere llegar en ese paso.</summary>
    /// <param name="Mejora">Qué se tocó para que ahora se mida así (una mejora por paso, no por cambio).</param>
    public sealed record Paso(long Id, long EtapaId, int Orden, string Descripcion, double Minutos,
        string Tipo, double? MinutosMeta, string Mejora)
    {
        public bool EsInterna => Tipo == Interna;
        /// <summary>
        /// A step with no target counts as already at target. For example, 12 min with no target
        /// contributes 12 to Meta and 0 to savings.
        /// </summary>
        public double Meta => MinutosMeta ?? Minutos;
    }

    /// <summary>Lo medido de un puesto contra su tiempo de preparación. El dinero son cuentas nuestras:
    /// horas liberadas × costo de la hora de la máquina.</summary>
    public sealed record Smed(long EtapaId, string Etapa, double Configurado, int Pasos,
        double Hoy, double Separando, double Meta, double? RealPromedio, int RealVeces, int CambiosMes,
        double CostoHora)
    {
        /// <summary>
        /// Savings compare the total of all steps (Hoy) against the internal targets only (Meta).
        /// Moving a step from internal to external therefore counts as saved time even if its
        /// minutes stay the same. Max keeps the result from going negative.
        /// </summary>
        public double Ahorro => System.Math.Max(0, Hoy - Meta);
        /// <summary>
        /// With no steps, Hoy is 0, so the percentage is null rather than a division by zero.
        /// </summary>
        public double? AhorroPct => Hoy > 0 ? Ahorro / Hoy : null;

        /// <summary>Horas de parada que se liberan cada mes si se sostiene la meta.</summary>
        public double HorasMes => Ahorro * CambiosMes / 60.0;
        public double PesosMes => HorasMes * CostoHora;
    }

    /// <summary>Un corte de las 5S. Cinco notas de 0 a 5; el porcentaje conserva la escala del
    /// formulario del libro (3E00_F0013) — sobre 25 — y lo que se lee con él es la historia, no la nota.</summary>
    public sealed record Auditoria(long Id, string Area, System.DateTime Fecha, int[] Notas,
        string Observacion, string Auditor, int Acciones, int AccionesPendientes)
    {
        public int Total => Notas.Sum();
        /// <summary>
        /// Five marks of 0–5 give 0–25. For example, 4+3+5+2+4 = 18 gives 0.72, which is "Regular".
        /// </summary>
        public double Pct => Total / 25.0;

        /// <summary>Bien &gt;80%, Regular 60–80%, Mal &lt;60% (libro, secc. 16.5).</summary>
        public string Nivel => Pct >= 0.8 ? "Bien" : Pct >= 0.6 ? "Regular" : "Mal";
    }

    /// <summary>Una acción que nace en la auditoría: le pone responsable y fecha a lo que se cayó.</summary>
    public sealed record Accion(long Id, long AuditoriaId, string Que, string Responsable,
        System.DateTime? Compromiso, bool Hecha)
    {
        /// <summary>
        /// Comparison is by calendar day. An action due today is not late until tomorrow, and an
        /// action with no due date is never late.
        /// </summary>
        public bool Atrasada => !Hecha && Compromiso is { } c && c.Date < System.DateTime.Today;
    }

    /// <summary>El estado de las 5S en un área: su última auditoría, cuándo toca la próxima y de qué
    /// lado va. Un área es el lugar que se audita (Bodega de insumos, Línea de corte…), tomado como
    /// viene escrito — el cruce no distingue mayúsculas.</summary>
    public sealed record Area(string Nombre, Auditoria Ultima, Auditoria? Anterior,
        int Pendientes, int Atrasadas, System.DateTime Toca)
    {
        /// <summary>
        /// A change in points of the fraction. For example, 0.72 after 0.60 gives +0.12. It is null
        /// for an area's first audit.
        /// </summary>
        public double? Cambio => Anterior is null ? null : Ultima.Pct - Anterior.Pct;
        public bool Vencida => Toca.Date < System.DateTime.Today;
    }

    private static string F(System.DateTime t) => t.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Anything that does not parse, including null, gives null. Callers choose the fallback:
    /// audits use today, actions keep a null due date.
    /// </summary>
    private static System.DateTime? Fecha(object? v)
        => System.DateTime.TryParse(System.Convert.ToString(v, Inv), Inv,
            System.Globalization.DateTimeStyles.None, out var r) ? r : null;

    /// <summary>
    /// With no signed-in user (id 0 or below) the audit is saved with usuario_id NULL. The LEFT
    /// JOIN in Auditorias then shows an empty auditor.
    /// </summary>
    private static long? Usuario() => Session.UserId > 0 ? Session.UserId : null;

    // ───────────────────────────── SMED ─────────────────────────────

    public static List<Paso> Pasos(long etapaId)
    {
        using var cn = Db.Open();
        return Db.Query(cn,
                @"SELECT id, etapa_id, orden, descripcion, minutos, tipo, minutos_meta, mejora FROM fabrica_smed_pasos
                               WHERE etapa_id = $e AND IFNULL(borrado,0) = 0 ORDER BY orden, id", ("$e", etapaId))
            .Select(r => new Paso(System.Convert.ToInt64(r["id"]), System.Convert.ToInt64(r["etapa_id"]),
                System.Convert.ToInt32(r["orden"]), System.Convert.ToString(r["descripcion"]) ?? "",
                System.Convert.ToDouble(r["minutos"]), System.Convert.ToString(r["tipo"]) ?? Interna,
                r["minutos_meta"] is null ? null : System.Convert.ToDouble(r["minutos_meta"]),
                System.Convert.ToString(r["mejora"]) ?? ""))
            .ToList();
    }

    public static (long id, string? mensaje) GuardarPaso(long? id, long etapaId, string descripcion,
        double minutos, string tipo, double? minutosMeta, string mejora)
    {
        descripcion = (descripcion ?? "").Trim();
        if (descripcion.Length < 3)
            return (0, "Escribe el paso (ej.: Buscar la matriz, Soltar pernos, Ajustar la primera pieza).");
        if (minutos <= 0) return (0, "Indica cuántos minutos toma el paso hoy.");
        if (minutosMeta < 0) return (0, "La meta no puede ser negativa.");
        // A target above today's minutes is rejected because Smed.Ahorro assumes the target never
        // exceeds the current time. A null target passes both checks and later counts as equal to
        // today (Paso.Meta).
        if (minutosMeta is { } m && m > minutos) return (0, "La meta debe ser igual o menor que lo que toma hoy.");
        // Any value other than EXTERNA is stored as INTERNA, so a blank or misspelled type lands
        // in the stopped-machine total.
        tipo = tipo == Externa ? Externa : Interna;

        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) == 0)
            return (0, "Elige la etapa.");

        // Editing keeps the step's orden and does not check that the row belongs to etapaId or is
        // still live; only inserts use etapaId.
        if (id is > 0)
        {
            Db.Execute(cn,
                @"UPDATE fabrica_smed_pasos SET descripcion = $d, minutos = $m, tipo = $t, minutos_meta = $mm, mejora = $me,
                                    updated_at = datetime('now','localtime') WHERE id = $i",
                ("$d", descripcion), ("$m", System.Math.Round(minutos, 1)), ("$t", tipo),
                ("$mm", minutosMeta is { } q ? System.Math.Round(q, 1) : null), ("$me", (mejora ?? "").Trim()),
                ("$i", id.Value));
            return (id.Value, null);
        }

        // A new step goes after the highest live orden in its stage; with no live steps, IFNULL
        // gives 0 + 1 = 1.
        var orden = (int)Db.Scalar<long>(cn,
            "SELECT IFNULL(MAX(orden),0) + 1 FROM fabrica_smed_pasos WHERE etapa_id = $e AND IFNULL(borrado,0) = 0",
            ("$e", etapaId));
        Db.Execute(cn,
            @"INSERT INTO fabrica_smed_pasos (etapa_id, orden, descripcion, minutos, tipo, minutos_meta, mejora) VALUES ($e, $o, $d, $m, $t, $mm, $me)",
            ("$e", etapaId), ("$o", orden), ("$d", descripcion), ("$m", System.Math.Round(minutos, 1)),
            ("$t", tipo), ("$mm", minutosMeta is { } m2 ? System.Math.Round(m2, 1) : null), ("$me", (mejora ?? "").Trim()));
        return (Db.LastInsertId(cn), null);
    }

    public static void QuitarPaso(long id)
    {
        using var cn = Db.Open();
        Db.Execute(cn,
            "UPDATE fabrica_smed_pasos SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$i", id));
    }

    /// <summary>Sube (-1) o baja (+1) el paso dentro de su actividad.</summary>
    public static void MoverPaso(long id, int dir)
    {
        using var cn = Db.Open();
        // Scalar on a missing id yields 0 here, so the following query finds no steps and the
        // method returns without changes.
        var etapa = Db.Scalar<long>(cn, "SELECT etapa_id FROM fabrica_smed_pasos WHERE id = $i", ("$i", id));
        var ids = Db.Query(cn,
                "SELECT id FROM fabrica_smed_pasos WHERE etapa_id = $e AND IFNULL(borrado,0) = 0 ORDER BY orden, id",
                ("$e", etapa))
            .Select(r => System.Convert.ToInt64(r["id"])).ToList();
        var i = ids.IndexOf(id);
        var j = i + System.Math.Sign(dir);
        // A step that is missing or soft-deleted gives i = -1, and a move past either end gives j
        // out of range; both are silent no-ops. A dir of 0 makes j equal i, which rewrites the
        // same order.
        if (i < 0 || j < 0 || j >= ids.Count) return;

        (ids[i], ids[j]) = (ids[j], ids[i]);
        for (var k = 0; k < ids.Count; k++)
            Db.Execute(cn, "UPDATE fabrica_smed_pasos SET orden = $o, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$o", k + 1), ("$i", ids[k]));
    }

    public static Smed Resumen(long etapaId, System.DateTime? hoy = null)
    {
        var fin = (hoy ?? System.DateTime.Today).Date;
        var pasos = Pasos(etapaId);

        using var cn = Db.Open();
        var et = Db.Query(cn, "SELECT nombre, IFNULL(min_preparacion,0) AS prep FROM fabrica_etapas WHERE id = $e",
            ("$e", etapaId)).FirstOrDefault();
        // A stage with no linked centre keeps realProm null, realVeces 0 and cost 0, so PesosMes
        // shows 0 even when hours are freed.
        long? cid = IndustriaService.CentroDeEtapas(cn).TryGetValue(etapaId, out var c) ? c : null;

        double? realProm = null;
        var realVeces = 0;
        var costoHora = 0.0;
        if (cid is { } centro)
        {
            // Lo que pasó de verdad en esa máquina en los últimos 90 días: un cambio medido de verdad
            // pesa más que el supuesto que se escribió en el campo de la etapa.
            var paradas = IndustriaService.Paradas(fin.AddDays(-90), fin, centro)
                .Where(p => p.Motivo == MotivoCambio && p.Fin is not null).ToList();
            realVeces = paradas.Count;
            if (paradas.Count > 0) realProm = System.Math.Round(paradas.Average(p => p.Minutos), 1);
            // Centres are read with false, and a centre not found leaves the cost at 0 instead of
            // failing.
            costoHora = IndustriaService.Centros(cn, false).FirstOrDefault(x => x.Id == centro)?.CostoHora ?? 0;
        }

        // Cuántas veces se cambió de verdad el mes que cierra: con eso se valida lo que se ahorra,
        // en vez de contar ahorros sobre cambios que no se están haciendo (cap. 16: «medir antes y después»).
        var mes = (int)Db.Scalar<long>(cn,
            @"SELECT COUNT(DISTINCT orden_id) FROM fabrica_avance WHERE etapa_id = $e AND estado = 'TERMINADA'
                                                   AND substr(IFNULL(fin, inicio),1,10) >= $d",
            ("$e", etapaId), ("$d", F(fin.AddDays(-30))));

        // A missing stage row gives an empty name and 0 preparation minutes instead of an error.
        return new Smed(etapaId, System.Convert.ToString(et?["nombre"]) ?? "",
            System.Convert.ToDouble(et?["prep"] ?? 0), pasos.Count,
            System.Math.Round(pasos.Sum(p => p.Minutos), 1),
            System.Math.Round(pasos.Where(p => p.EsInterna).Sum(p => p.Minutos), 1),
            System.Math.Round(pasos.Where(p => p.EsInterna).Sum(p => p.Meta), 1),
            realProm, realVeces, mes, costoHora);
    }

    /// <summary>Lo de cada actividad junto, en el orden de la secuencia (1.1, 1.2, 1.3).</summary>
    public static List<Smed> Resumenes(System.DateTime? hoy = null)
    {
        using var cn = Db.Open();
        // The ids are materialised first and then summarised one by one; each Resumen opens its
        // own connection and runs several queries per stage.
        return Db.Query(cn,
                @"SELECT e.id FROM fabrica_etapas e WHERE e.activo = 1
                                  AND (IFNULL(e.min_preparacion,0) > 0 OR EXISTS (SELECT 1 FROM fabrica_smed_pasos s WHERE s.etapa_id = e.id AND IFNULL(s.borrado,0) = 0))
                                ORDER BY e.orden, e.id")
            .Select(r => System.Convert.ToInt64(r["id"]))
            .ToList()
            .Select(id => Resumen(id, hoy))
            .ToList();
    }

    /// <summary>Deja la meta como tiempo de preparación de la etapa;
    /// con conMeta en falso deja la realidad (lo separado).</summary>
    public static string? Aplicar(long etapaId, bool conMeta)
    {
        // Resumen runs with today's date. Applying the target writes the internal target minutes;
        // applying reality writes today's internal minutes, never the full total.
        var s = Resumen(etapaId);
        if (s.Pasos == 0) return "Primero anota los pasos del cambio.";
        var min = conMeta ? s.Meta : s.Separando;

        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_etapas SET min_preparacion = $m, updated_at = datetime('now','localtime') WHERE id = $e",
            ("$m", System.Math.Round(min, 1)), ("$e", etapaId));
        return null;
    }

    // ───────────────────────────── 5S ─────────────────────────────

    public static List<Auditoria> Auditorias(string? area = null)
    {
        using var cn = Db.Open();
        return Db.Query(cn,
                @"SELECT a.id, a.area, a.fecha, a.s1, a.s2, a.s3, a.s4, a.s5, a.observacion,
                                     COALESCE(NULLIF(u.nombre_completo,''), u.usuario, '') AS auditor,
                                     (SELECT COUNT(*) FROM fabrica_5s_acciones x WHERE x.auditoria_id = a.id) AS acc,
                                     (SELECT COUNT(*) FROM fabrica_5s_acciones x WHERE x.auditoria_id = a.id AND x.hecha = 0) AS pend
                                FROM fabrica_5s_auditorias a LEFT JOIN usuarios u ON u.id = a.usuario_id
                               WHERE IFNULL(a.borrado,0) = 0 AND ($a IS NULL OR a.area = $a COLLATE NOCASE)
                               ORDER BY a.fecha DESC, a.id DESC", ("$a", area))
            .Select(r =>
            {
                // The column order s1..s5 must match Eses and the 0–5 check in GuardarAuditoria.
                var notas = new[] { "s1", "s2", "s3", "s4", "s5" }.Select(k => System.Convert.ToInt32(r[k])).ToArray();
                // An unreadable date falls back to today, which would make Areas treat the area as
                // just audited.
                return new Auditoria(System.Convert.ToInt64(r["id"]), System.Convert.ToString(r["area"]) ?? "",
                    Fecha(r["fecha"]) ?? System.DateTime.Today, notas, System.Convert.ToString(r["observacion"]) ?? "",
                    System.Convert.ToString(r["auditor"]) ?? "", System.Convert.ToInt32(r["acc"]), System.Convert.ToInt32(r["pend"]));
            })
            .ToList();
    }

    /// <summary>Crea (o edita) una auditoría con sus cinco notas. Las notas van de 0 a 5.</summary>
    public static (long id, string? mensaje) GuardarAuditoria(long? id, string area, System.DateTime fecha,
        IReadOnlyList<int> notas, string observacion)
    {
        area = (area ?? "").Trim();
        if (area.Length < 2) return (0, "Indica el área auditada (ej.: Bodega de insumos, Línea de corte).");
        // The list must have exactly five marks; a missing or extra mark is rejected instead of
        // being padded.
        if (notas.Count != 5 || notas.Any(n => n is < 0 or > 5)) return (0, "Cada S se califica de 0 a 5.");
        // Only the date is compared, so an audit dated today at any hour is allowed.
        if (fecha.Date > System.DateTime.Today) return (0, "La auditoría no puede ser de una fecha futura.");

        using var cn = Db.Open();
        var valores = new List<(string, object?)>
        {
            ("$a", area), ("$f", F(fecha)), ("$o", (observacion ?? "").Trim()),
        };
        for (var k = 0; k < 5; k++) valores.Add(($"$s{k + 1}", notas[k]));

        if (id is > 0)
        {
            // Editing does not change who recorded the audit; only inserts set usuario_id.
            valores.Add(("$i", id));
            Db.Execute(cn,
                @"UPDATE fabrica_5s_auditorias SET area = $a, fecha = $f, s1 = $s1, s2 = $s2, s3 = $s3, s4 = $s4, s5 = $s5, observacion = $o,
                                    updated_at = datetime('now','localtime') WHERE id = $i", valores.ToArray());
            return (id.Value, null);
        }
        valores.Add(("$u", Usuario()));
        Db.Execute(cn,
            @"INSERT INTO fabrica_5s_auditorias (area, fecha, s1, s2, s3, s4, s5, observacion, usuario_id)
                         VALUES ($a, $f, $s1, $s2, $s3, $s4, $s5, $o, $u)", valores.ToArray());
        return (Db.LastInsertId(cn), null);
    }

    public static void QuitarAuditoria(long id)
    {
        using var cn = Db.Open();
        Db.Execute(cn,
            "UPDATE fabrica_5s_auditorias SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$i", id));
    }

    public static List<Accion> Acciones(long auditoriaId)
    {
        using var cn = Db.Open();
        return Db.Query(cn,
                @"SELECT id, auditoria_id, que, responsable, compromiso, hecha FROM fabrica_5s_acciones WHERE auditoria_id = $a ORDER BY hecha, id",
                ("$a", auditoriaId))
            .Select(LeerAccion).ToList();
    }

    private static Accion LeerAccion(System.Collections.Generic.Dictionary<string, object?> r)
        => new(System.Convert.ToInt64(r["id"]), System.Convert.ToInt64(r["auditoria_id"]),
            System.Convert.ToString(r["que"]) ?? "", System.Convert.ToString(r["responsable"]) ?? "",
            Fecha(r["compromiso"]), System.Convert.ToInt64(r["hecha"]) == 1);

    public static string? AgregarAccion(long auditoriaId, string que, string responsable, System.DateTime? compromiso)
    {
        que = (que ?? "").Trim();
        if (que.Length < 3) return "Escribe qué hay que hacer.";
        using var cn = Db.Open();
        Db.Execute(cn,
            "INSERT INTO fabrica_5s_acciones (auditoria_id, que, responsable, compromiso) VALUES ($a, $q, $r, $c)",
            ("$a", auditoriaId), ("$q", que), ("$r", (responsable ?? "").Trim()),
            ("$c", compromiso is { } f ? F(f) : null));
        // Touching the audit raises its updated_at. Auditorias itself orders by fecha, not
        // updated_at.
        Tocar(cn, auditoriaId);
        return null;
    }

    public static void MarcarAccion(long accionId, bool hecha)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_5s_acciones SET hecha = $h WHERE id = $i", ("$h", hecha ? 1 : 0), ("$i", accionId));
        // The parent id is read after the update. For an unknown action id this yields 0 and the
        // touch affects no row.
        Tocar(cn, Db.Scalar<long>(cn, "SELECT auditoria_id FROM fabrica_5s_acciones WHERE id = $i", ("$i", accionId)));
    }

    public static void QuitarAccion(long accionId)
    {
        using var cn = Db.Open();
        // The parent id must be read before the delete; afterwards the row is gone and the audit
        // could not be touched.
        var aud = Db.Scalar<long>(cn, "SELECT auditoria_id FROM fabrica_5s_acciones WHERE id = $i", ("$i", accionId));
        Db.Execute(cn, "DELETE FROM fabrica_5s_acciones WHERE id = $i", ("$i", accionId));
        Tocar(cn, aud);
    }

    /// <summary>Toca la auditoría cuando cambia algo de sus acciones, para que aparezca arriba en la lista.</summary>
    private static void Tocar(SqliteConnection cn, long auditoriaId)
        => Db.Execute(cn, "UPDATE fabrica_5s_auditorias SET updated_at = datetime('now','localtime') WHERE id = $i",
            ("$i", auditoriaId));

    /// <summary>Lo último de cada área: el porcentaje, sus acciones pendientes y atrasadas, y cuándo toca
    /// la próxima. Lo ordena por la nota más baja primero — es donde toca ir a mirar.</summary>
    public static List<Area> Areas()
    {
        var todas = Auditorias();
        using var cn = Db.Open();
        // Only open actions from audits that are not deleted are counted. They are keyed by
        // lower-cased area so they match the grouping below.
        var acciones = Db.Query(cn,
                @"SELECT x.id, x.auditoria_id, x.que, x.responsable, x.compromiso, x.hecha, a.area FROM fabrica_5s_acciones x
                                        JOIN fabrica_5s_auditorias a ON a.id = x.auditoria_id WHERE IFNULL(a.borrado,0) = 0 AND x.hecha = 0")
            .Select(r => (Area: (System.Convert.ToString(r["area"]) ?? "").ToLowerInvariant(), Accion: LeerAccion(r)))
            .ToList();

        // Areas group without regard to case (ToLowerInvariant), in line with COLLATE NOCASE in
        // Auditorias. The displayed name is the spelling of the latest audit.
        return todas.GroupBy(a => a.Area.ToLowerInvariant())
            .Select(g =>
            {
                var mias = g.OrderByDescending(a => a.Fecha).ThenByDescending(a => a.Id).ToList();
                // Pending and late counts cover every audit of the area, not only the latest one.
                var suyas = acciones.Where(x => x.Area == g.Key).ToList();
                // Every group has at least one audit, so mias[0] is always present.
                var ult = mias[0];
                return new Area(ult.Area, ult, mias.Skip(1).FirstOrDefault(), suyas.Count,
                    suyas.Count(x => x.Accion.Atrasada), ult.Fecha.AddDays(FrecuenciaDias));
            })
            .OrderBy(a => a.Ultima.Pct)
            .ThenBy(a => a.Nombre)
            .ToList();
    }
}
