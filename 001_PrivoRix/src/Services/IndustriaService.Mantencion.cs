using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Análisis industrial avanzado sobre datos que GESCOM ya registra.
/// — Confiabilidad por máquina: MTBF / MTTR a partir de paradas NO planificadas.
/// — Plan de mantención preventiva con próximo vencimiento por días y por horas de uso.
/// — Registro de mantenciones (preventivas y correctivas) con costo de repuestos y tiempo.
/// — Eficiencia por ETAPA: a dónde se va el tiempo de una orden (qué fase es el cuello de botella).
/// </summary>
public static partial class IndustriaService
{
    // ---------- Confiabilidad: MTBF / MTTR ----------

    /// <summary>
    /// Confiabilidad por máquina en el rango dado:
    /// MTBF = horas de marcha ÷ nº de fallas (cuánto rinde antes de caerse);
    /// MTTR = minutos caída ÷ nº de fallas (cuánto tarda en volver).
    /// El OEE ya entrega las horas de marcha; aquí se separan las fallas del resto de paradas,
    /// porque hay paradas que no dañan la máquina (cambio de formato, limpieza, manual).
    /// </summary>
    public static List<Confiabilidad> CalcularConfiabilidad(DateTime desde, DateTime hasta, DateTime? ahora = null)
    {
        // A single "now" is used so every machine is measured against the same instant.
        var t = ahora ?? DateTime.Now;
        return CalcularOee(desde, hasta, t)
            .Select(o =>
            {
                // Se ignoran las paradas planificadas: no se consideran "fallas" aquí.
                var paradas = Paradas(desde, hasta, o.CentroId, t).Where(p => !p.Planificada).ToList();
                // Unplanned stops are split in two: failures count toward MTBF and MTTR, and the
                // rest are passed separately as other downtime minutes.
                var fallas = paradas.Where(p => EsFalla(p.Motivo)).ToList();
                var minFalla = Math.Round(fallas.Sum(p => p.Minutos), 1);
                return new Confiabilidad(o.CentroId, o.Centro, o.Color, o.MinTrabajados,
                    fallas.Count,
                    minFalla,
                    Math.Round(paradas.Where(p => !EsFalla(p.Motivo)).Sum(p => p.Minutos), 1));
            })
            .Where(c => c.HayDatos)
            .OrderByDescending(c => c.Fallas).ThenBy(c => c.MtbfHoras ?? double.MaxValue).ToList();
    }

    // ---------- Horas de uso de cada máquina (contador para mantenciones por uso) ----------

    /// <summary>Horas en que la máquina estuvo trabajando realmente (en marcha), hasta ahora.
    /// Se usa para saber cuándo toca una mantención marcada "cada X horas de uso".</summary>
    public static double HorasDeUso(SqliteConnection cn, long centroId, DateTime desde, DateTime? ahora = null)
    {
        var t = ahora ?? DateTime.Now;
        // These are the stages that belong to this machine. With none, usage is 0 hours.
        var etapas = CentroDeEtapas(cn).Where(k => k.Value == centroId).Select(k => k.Key).ToList();
        if (etapas.Count == 0) return 0;

        var minutos = Db.Query(cn,
                "SELECT inicio, fin, minutos FROM fabrica_tiempos WHERE etapa_id IN (" + string.Join(",", etapas) + ") AND inicio >= $d",
                ("$d", Ts(desde)))
            .Sum(r => r["fin"] != null
                ? Convert.ToDouble(r["minutos"])
                : Math.Max(0, (t - (LeerTs(r["inicio"]) ?? t)).TotalMinutes));
        return minutos / MinutosSinEstandar;
    }

    // ---------- Plan de mantenciones preventivas ----------

    /// <summary>Estado del plan y su próximo vencimiento, por días y por horas de uso.</summary>
    public static List<PlanMant> Planes(DateTime? hoy = null)
    {
        var t0 = (hoy ?? DateTime.Today).Date;
        using var cn = Db.Open();

        var lista = new List<PlanMant>();
        foreach (var r in Db.Query(cn,
            @"SELECT p.id, p.centro_id, c.nombre AS centro, p.tarea, p.cada_dias, p.cada_horas, p.desde, p.activo
                                           FROM fabrica_mant_planes p JOIN fabrica_centros c ON c.id = p.centro_id ORDER BY c.nombre, p.tarea"))
        {
            long id = Convert.ToInt64(r["id"]), centroId = Convert.ToInt64(r["centro_id"]);
            var desde = LeerTs(r["desde"]) ?? t0;
            var ultimaRegistrada = LeerTs(Db.Scalar<string>(cn,
                "SELECT MAX(fecha) FROM fabrica_mant_registros WHERE plan_id = $p", ("$p", id)));
            // The count starts from the latest recorded maintenance for this plan; with none, it
            // starts from the plan's start date.
            var ultima = ultimaRegistrada ?? desde;

            int cadaDias = Convert.ToInt32(r["cada_dias"]);
            double cadaHoras = Convert.ToDouble(r["cada_horas"]);

            // Only the date part is used, and a value of 0 turns off the by-days rule, leaving
            // porFecha null.
            DateTime? porFecha = cadaDias > 0 ? ultima.Date.AddDays(cadaDias) : null;
            double horasDesdeUltima = cadaHoras > 0 ? HorasDeUso(cn, centroId, ultima) : 0;

            // The plan is overdue if either limit is reached: the date is on or before today, or
            // the hours of use since the last maintenance reach the interval. For example,
            // cada_dias 30 with the last maintenance on the 1st gives a due date of the 31st.
            bool vencido = (porFecha.HasValue && porFecha.Value <= t0) || (cadaHoras > 0 && horasDesdeUltima >= cadaHoras);
            // Due soon applies only when not overdue: the due date falls within 7 days, or 80% of
            // the hours have been used. For example, cada_horas 500 starts warning at 400 hours.
            bool pronto = !vencido && ((porFecha.HasValue && porFecha.Value <= t0.AddDays(7)) || (cadaHoras > 0 && horasDesdeUltima >= cadaHoras * 0.8));
            bool activo = Convert.ToInt64(r["activo"]) == 1;

            lista.Add(new PlanMant(id, centroId, Convert.ToString(r["centro"]) ?? "", Convert.ToString(r["tarea"]) ?? "",
                cadaDias, cadaHoras, desde, activo, ultimaRegistrada, porFecha, Math.Round(horasDesdeUltima, 1),
                activo ? (vencido ? Vencido : pronto ? Pronto : AlDia) : "Inactivo"));
        }
        return lista;
    }

    /// <summary>Crea o edita un plan preventivo. Devuelve null si se guardó o un mensaje de error.</summary>
    public static string? GuardarPlan(long? id, long centroId, string tarea, int cadaDias, double cadaHoras, DateTime desde, bool activo)
    {
        tarea = (tarea ?? "").Trim();
        if (tarea.Length < 3) return "Escribe qué se hace (ej.: Cambio de aceite, Limpieza de quemadores).";
        if (cadaDias < 0 || cadaHoras < 0) return "La frecuencia no puede ser negativa.";
        // At least one frequency must be positive. A value of 0 means that rule is not used.
        if (cadaDias == 0 && cadaHoras <= 0) return "Indica cada cuántos días o cada cuántas horas de uso.";

        using var cn = Db.Open();
        // The chosen machine must exist before anything is saved.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_centros WHERE id = $c", ("$c", centroId)) == 0) return "Elige la máquina o puesto.";

        // An id greater than 0 updates that plan. A null or 0 id creates a new one.
        if (id is > 0)
            Db.Execute(cn,
                @"UPDATE fabrica_mant_planes SET centro_id = $c, tarea = $t, cada_dias = $d, cada_horas = $h, desde = $de, activo = $a,
                                    updated_at = datetime('now','localtime') WHERE id = $i",
                ("$c", centroId), ("$t", tarea), ("$d", cadaDias), ("$h", Math.Round(cadaHoras, 1)), ("$de", F(desde)), ("$a", activo ? 1 : 0), ("$i", id));
        else
            Db.Execute(cn,
                @"INSERT INTO fabrica_mant_planes (centro_id, tarea, cada_dias, cada_horas, desde, activo) VALUES ($c, $t, $d, $h, $de, $a)",
                ("$c", centroId), ("$t", tarea), ("$d", cadaDias), ("$h", Math.Round(cadaHoras, 1)), ("$de", F(desde)), ("$a", activo ? 1 : 0));
        return null;
    }

    /// <summary>Desactiva un plan (si ya tiene mantenciones registradas) o lo borra si no las tiene.</summary>
    public static string? EliminarPlan(long id)
    {
        using var cn = Db.Open();
        // A plan with recorded maintenance is only deactivated, so its history and the plan_id of
        // those records stay valid.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_mant_registros WHERE plan_id = $p", ("$p", id)) > 0)
        {
            Db.Execute(cn, "UPDATE fabrica_mant_planes SET activo = 0, updated_at = datetime('now','localtime') WHERE id = $p", ("$p", id));
            return null;
        }
        // Rows that reference the plan are removed or unlinked first, and the plan row is deleted
        // last.
        Db.Execute(cn, "DELETE FROM fabrica_mant_plan_repuestos WHERE plan_id = $p", ("$p", id));
        Db.Execute(cn, "UPDATE fabrica_mant_ot SET plan_id = NULL WHERE plan_id = $p", ("$p", id));
        Db.Execute(cn, "DELETE FROM fabrica_mant_planes WHERE id = $p", ("$p", id));
        return null;
    }

    // ---------- Registro de mantenciones ----------

    public static List<RegistroMant> Registros(DateTime desde, DateTime hasta, long? centroId = null)
    {
        using var cn = Db.Open();
        return Db.Query(cn,
                @"SELECT r.id, r.centro_id, c.nombre AS centro, r.plan_id, r.tipo, r.fecha, r.descripcion, r.minutos, r.costo,
                                     COALESCE(NULLIF(u.nombre_completo,''), u.usuario, '') AS usuario
                                FROM fabrica_mant_registros r JOIN fabrica_centros c ON c.id = r.centro_id LEFT JOIN usuarios u ON u.id = r.usuario_id
                               WHERE substr(r.fecha,1,10) >= $d AND substr(r.fecha,1,10) <= $h AND ($c IS NULL OR r.centro_id = $c)
                               ORDER BY r.fecha DESC, r.id DESC",
                ("$d", F(desde)), ("$h", F(hasta)), ("$c", centroId))
            .Select(r => new RegistroMant(Convert.ToInt64(r["id"]), Convert.ToInt64(r["centro_id"]), Convert.ToString(r["centro"]) ?? "",
                r["plan_id"] == null ? null : Convert.ToInt64(r["plan_id"]),
                Convert.ToString(r["tipo"]) ?? "",
                LeerTs(r["fecha"]) ?? DateTime.Today,
                Convert.ToString(r["descripcion"]) ?? "", Convert.ToDouble(r["minutos"]), Convert.ToDouble(r["costo"]),
                Convert.ToString(r["usuario"]) ?? ""))
            .ToList();
    }

    /// <summary>Registra una mantención realizada. Si está ligada a un plan, sirve para calcular la próxima.</summary>
    public static string? RegistrarMantencion(long centroId, long? planId, DateTime fecha, string descripcion, double minutos, double costo)
        => RegistrarMantencion(centroId, planId, fecha, descripcion, minutos, costo, null, out _);

    /// <param name="repuestos">Repuestos usados: id del producto y cantidad.</param>
    /// <param name="avisos">Avisos que deja el consumo de los repuestos.</param>
    public static string? RegistrarMantencion(long centroId, long? planId, DateTime fecha, string descripcion, double minutos, double costo,
                                              IReadOnlyList<(long Id, double Cantidad)>? repuestos, out List<string> avisos)
    {
        avisos = new();
        descripcion = (descripcion ?? "").Trim();
        // A description may be empty only when a plan is chosen, because the plan's task fills it
        // in further down.
        if (planId == null && descripcion.Length < 3) return "Describe qué se reparó o qué se hizo.";
        if (minutos < 0 || costo < 0) return "El tiempo y el costo no pueden ser negativos.";

        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_centros WHERE id = $c", ("$c", centroId)) == 0) return "Elige la máquina o puesto.";
        if (planId != null)
        {
            // El plan elegido tiene que ser de esta misma máquina (si no, el cálculo de vencimientos falla).
            var tareaPlan = Db.Scalar<string>(cn, "SELECT tarea FROM fabrica_mant_planes WHERE id = $p AND centro_id = $c",
                ("$p", planId.Value), ("$c", centroId));
            if (tareaPlan == null) return "Ese plan no es de esta máquina.";
            if (descripcion.Length == 0) descripcion = tareaPlan;
        }
        if (repuestos != null && repuestos.Any(r => r.Cantidad < 0)) return "Las cantidades de repuestos no pueden ser negativas.";

        // The insert, the spare-part consumption and the cost update commit together or not at
        // all, so stock and cost cannot diverge.
        using var tx = cn.BeginTransaction();
        Db.Execute(cn,
            @"INSERT INTO fabrica_mant_registros (centro_id, plan_id, tipo, fecha, descripcion, minutos, costo, usuario_id)
                       VALUES ($c, $p, $t, $f, $d, $m, $co, $u)",
            ("$c", centroId), ("$p", planId), ("$t", planId != null ? "PREVENTIVO" : "CORRECTIVO"), ("$f", Ts(fecha)),
            ("$d", descripcion), ("$m", Math.Round(minutos, 1)), ("$co", Math.Round(costo, 0)), ("$u", Usuario()));

        if (repuestos is { Count: > 0 })
        {
            // The id is read right after the record insert, before Consumir can run statements of
            // its own on this connection.
            long rid = Db.LastInsertId(cn);
            string centroNombre = Db.Scalar<string>(cn, "SELECT nombre FROM fabrica_centros WHERE id = $c", ("$c", centroId)) ?? "";
            double costoRep = RepuestosService.Consumir(cn, rid, centroNombre, repuestos, avisos);
            // The spare-part cost is added to the cost typed in by the user rather than replacing
            // it.
            if (costoRep > 0)
                Db.Execute(cn, "UPDATE fabrica_mant_registros SET costo = costo + $r WHERE id = $i", ("$r", costoRep), ("$i", rid));
        }
        tx.Commit();
        return null;
    }

    /// <summary>Quita un registro y devuelve los repuestos que consumió.</summary>
    public static void QuitarRegistro(long id)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // Spare parts go back to stock before the record is deleted and in the same transaction,
        // so the consumption can still be found by the record id.
        RepuestosService.Devolver(cn, id);
        // Work orders that point to this record are unlinked first so they are not left pointing
        // at a deleted row.
        Db.Execute(cn, "UPDATE fabrica_mant_ot SET registro_id = NULL WHERE registro_id = $i", ("$i", id));
        Db.Execute(cn, "DELETE FROM fabrica_mant_registros WHERE id = $i", ("$i", id));
        tx.Commit();
    }

    // ---------- Eficiencia por etapa ----------

    /// <summary>
    /// A dónde se va el tiempo de una orden: una fila por cada ETAPA de la pauta con tiempo
    /// registrado o esperas en el rango, con su tiempo medido, su tiempo ideal, su costo,
    /// la espera promedio y la cantidad de órdenes que pasaron por ella.
    /// </summary>
    public static List<EtapaAnalisis> PorEtapa(DateTime desde, DateTime hasta, DateTime? ahora = null)
    {
        // The cache stays open for the whole method so that the repeated per-order calculations
        // share it.
        using var cache = CacheCalculo.Abrir();
        var t = ahora ?? DateTime.Now;
        using var cn = Db.Open();
        var etapas = FabricaService.Etapas(cn, false);

        var filas = Db.Query(cn,
            @"SELECT orden_id, etapa_id, inicio, fin, minutos, costo_hora FROM fabrica_tiempos
                                      WHERE substr(inicio,1,10) >= $d AND substr(inicio,1,10) <= $h",
            ("$d", F(desde)), ("$h", F(hasta)));
        var esperasPorEtapa = Esperas(cn, desde, hasta);

        // Se precargan los datos de rendimiento de todas las órdenes del rango.
        RendimientoService.Precargar(cn, filas.Select(r => Convert.ToInt64(r["orden_id"])));

        var lista = new List<EtapaAnalisis>();
        foreach (var e in etapas)
        {
            var deEtapa = filas.Where(r => Convert.ToInt64(r["etapa_id"]) == e.Id).ToList();
            var ordenes = deEtapa.Select(r => Convert.ToInt64(r["orden_id"])).Distinct().ToList();
            // Stages with neither recorded time nor waits in the range produce no row.
            if (ordenes.Count == 0 && !esperasPorEtapa.ContainsKey(e.Id)) continue;

            // Se descartan los tiempos por debajo de MinutosSinEstandar (no son estándar).
            double min = deEtapa.Where(r => Convert.ToDouble(r["minutos"]) >= MinutosSinEstandar).Sum(r => Convert.ToDouble(r["minutos"]));

            // Costo de la etapa: el tiempo medido por el valor hora guardado en cada corrida.
            double costo = deEtapa.Where(r => Convert.ToDouble(r["minutos"]) >= MinutosSinEstandar).Sum(r => Convert.ToDouble(r["costo_hora"]) > 0
                ? Convert.ToDouble(r["minutos"]) * Convert.ToDouble(r["costo_hora"]) / 60.0 : 0);

            // Tiempo ideal de cada orden en esta etapa.
            double ideal = ordenes.Sum(orden => RendimientoService.IdealPorEtapa(cn, orden).GetValueOrDefault(e.Id)?.Min ?? 0);

            // Espera promedio registrada para esta etapa.
            double estandar = esperasPorEtapa.TryGetValue(e.Id, out var espEst) && espEst.Count > 0
                ? espEst.Average() : 0;
            lista.Add(new EtapaAnalisis(e.Nombre, e.Color, Math.Round(min, 1), Math.Round(ideal, 1), Math.Round(costo, 0),
                Math.Round(estandar, 1), ordenes.Count));
        }
        return lista;
    }
}
