/*
 * Builds the plant reports: machine load against capacity, material requirements, the log of
 * machine stops, sensor piece counts and OEE per machine. The load, material and OEE calculations
 * each run inside a CacheCalculo.Abrir() scope. Load reuses the schedule that Programar returns.
 * OEE calls Paradas for each machine, so stop minutes there follow the same rules as the stop
 * list. RegistrarParada and CerrarParada validate their input, write the row and then call
 * TabletPlanta.HuboCambio(). Validation errors come back as a message string, and success returns
 * null.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

public static partial class IndustriaService
{
    /// <summary>
    /// Horas cargadas de cada máquina hasta <paramref name="hasta"/> contra las horas que tiene en el período.
    ///
    /// No se hace acá una planificación aparte: se le pregunta al mismo motor que usa Programación.
    /// </summary>
    public static List<Carga> CargaContraCapacidad(DateTime desde, DateTime hasta, DateTime? ahora = null)
    {
        using (CacheCalculo.Abrir())
        {
            // Load comes from the blocks of the same schedule, so these figures match what
            // Programming shows for the same moment.
            var p = Programar(ahora, null);
            // Days are counted inclusive, with a floor of 1. For example, the 1st to the 7th gives
            // 7, and a hasta earlier than desde still gives 1.
            double dias = Math.Max(1, (hasta.Date - desde.Date).TotalDays + 1);
            return p.Filas.Where(f => !f.Externa).Select(f =>
            {
                // Every block committed up to hasta counts, including blocks before desde.
                // MinHabiles gives minutes, and dividing by MinutosSinEstandar turns them into the
                // figure compared with HorasDia.
                double horasCargadas = p.Bloques
                    .Where(b => b.Fila == f.Nombre && b.Compromiso.Date <= hasta.Date)
                    .Sum(b => MinHabiles(b, f)) / MinutosSinEstandar;
                // ((int)DayOfWeek + 6) % 7 numbers Monday as 0 and Sunday as 6. With DiasSemana =
                // 5, Monday to Friday count. Monday to Sunday then gives 5 days, or 40 hours at
                // HorasDia 8.
                int diasHabiles = Enumerable.Range(0, (int)dias)
                    .Select(i => desde.Date.AddDays(i))
                    .Count(d => ((int)d.DayOfWeek + 6) % 7 < f.DiasSemana);
                return new Carga(f.Nombre, f.Color, Math.Round(horasCargadas, 1), Math.Round(diasHabiles * f.HorasDia, 1));
            }).ToList();
        }
    }

    /// <summary>
    /// Materiales que piden las órdenes pendientes (y, si se pide, la producción habitual de los días sin orden).
    /// Lo sugerido es lo necesario más el stock mínimo, menos el stock y lo que ya está en camino.
    /// </summary>
    public static List<LineaMrp> Materiales(int dias, bool conHabituales, long sucursalId, DateTime? hoy = null)
    {
        using (CacheCalculo.Abrir())
        {
            DateTime desde = (hoy ?? DateTime.Today).Date;
            // A negative dias is treated as 0, so the window is at least today.
            DateTime hasta = desde.AddDays(Math.Max(0, dias));
            using var cn = Db.Open();

            var pedidos = new List<(long ProductoId, double Cantidad, DateTime Fecha, string Origen)>();
            // Pending orders dated before today are not excluded, so overdue orders still count.
            // Dates are compared as the first ten characters of the stored text.
            foreach (var r in Db.Query(cn, @"SELECT o.numero, substr(o.fecha,1,10) AS fecha, d.producto_id, d.cantidad_pedida FROM produccion_ordenes o
                                           JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                          WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'PENDIENTE' AND substr(o.fecha,1,10) <= $h",
                                       ("$h", F(hasta))))
            {
                pedidos.Add((Convert.ToInt64(r["producto_id"]), Convert.ToDouble(r["cantidad_pedida"]),
                    DateTime.ParseExact(Convert.ToString(r["fecha"]), "yyyy-MM-dd", Inv), $"Orden N° {r["numero"]}"));
            }

            if (conHabituales)
            {
                // The loop runs day by day, from desde to hasta inclusive.
                for (var dia = desde; dia <= hasta; dia = dia.AddDays(1))
                {
                    // A day with any order that is not deleted and not ANULADO, in any other
                    // state, is taken as already planned. In that case the habitual production for
                    // that day is skipped.
                    if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM produccion_ordenes WHERE IFNULL(borrado,0) = 0 AND estado <> 'ANULADO' AND substr(fecha,1,10) = $d",
                            ("$d", F(dia))) > 0)
                        continue;
                    foreach (var n in ProduccionService.NecesidadDia(dia, sucursalId).Item1)
                        pedidos.Add((n.ProductoId, n.Cantidad, dia, $"Habitual {dia:dd-MM}"));
                }
            }

            var porInsumo = new Dictionary<long, (NecesidadInsumo Nec, DateTime Cuando, HashSet<string> Origenes)>();
            // Quantities are summed per product, date and origin before being exploded into
            // materials. Each origin can then be listed on every material it feeds.
            foreach (var grupo in pedidos.GroupBy(p => (p.ProductoId, p.Fecha, p.Origen)))
            {
                var lista = new List<(long, double)> { (grupo.Key.ProductoId, grupo.Sum(x => x.Cantidad)) };
                foreach (var ins in ProduccionService.InsumosPara(cn, lista, sucursalId, out HashSet<long> _))
                {
                    if (!porInsumo.TryGetValue(ins.InsumoId, out var acum))
                    {
                        // The first group that uses a material sets its stock and its starting
                        // date.
                        acum = (new NecesidadInsumo
                        {
                            InsumoId = ins.InsumoId, Codigo = ins.Codigo, Nombre = ins.Nombre,
                            Unidad = ins.Unidad, Stock = ins.Stock, ControlaStock = ins.ControlaStock
                        }, grupo.Key.Fecha, new HashSet<string>());
                        porInsumo[ins.InsumoId] = acum;
                    }
                    // The running need is rounded to 4 decimals on each step.
                    acum.Nec.Necesario = Math.Round(acum.Nec.Necesario + ins.Necesario, 4);
                    acum.Origenes.Add(grupo.Key.Origen);
                    // The tuple is written back because a value tuple is a copy. Cuando keeps the
                    // earliest date among the groups that use this material.
                    porInsumo[ins.InsumoId] = (acum.Nec, grupo.Key.Fecha < acum.Cuando ? grupo.Key.Fecha : acum.Cuando, acum.Origenes);
                }
            }

            var lineas = new List<LineaMrp>();
            var enCamino = OrdenesCompraService.EnCamino(cn);
            List<ProveedoresCalidadService.Evaluacion> evaluaciones =
                Session.IndustriaActiva() ? ProveedoresCalidadService.Evaluar(12, null) : null;

            foreach (var (insumoId, acum) in porInsumo)
            {
                var nec = acum.Nec;
                double minimo = Db.Scalar<double>(cn, "SELECT IFNULL(stock_minimo,0) FROM productos WHERE id = $p", ("$p", insumoId));
                double camino = enCamino.GetValueOrDefault(insumoId);
                // Need plus minimum, minus stock and minus quantity on order, floored at 0. For
                // example, 50 + 10 − 20 − 15 gives 25. Materials without stock control always get
                // 0.
                double sugerido = nec.ControlaStock
                    ? Math.Max(0, Math.Round(nec.Necesario + minimo - nec.Stock - camino, 3))
                    : 0;
                // The default supplier is the one on the newest purchase invoice that is not
                // annulled and contains this product, matched by its reconciled id when it has
                // one. The value is "" when there is no such invoice.
                string proveedor = Db.Scalar<string>(cn, @"SELECT f.razon_social_prov FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
                                                WHERE COALESCE(d.producto_id_conciliado, d.producto_id) = $p AND f.pago <> 'ANULADO'
                                                ORDER BY f.fecha DESC, f.id DESC LIMIT 1", ("$p", insumoId)) ?? "";
                string motivoProveedor = "";
                // The evaluation can only replace a supplier that already exists. A material with
                // no purchase history keeps an empty supplier.
                if (evaluaciones != null && proveedor.Length > 0)
                    (proveedor, motivoProveedor) = ProveedoresCalidadService.Sugerido(cn, insumoId, proveedor, evaluaciones);

                lineas.Add(new LineaMrp(insumoId, nec.Codigo, nec.Nombre, nec.Unidad, nec.Necesario,
                    nec.ControlaStock ? nec.Stock : 0, minimo, sugerido, acum.Cuando, proveedor,
                    MermasService.CostoUnitario(cn, insumoId), acum.Origenes.OrderBy(x => x).ToList())
                {
                    EnCamino = camino,
                    MotivoProveedor = motivoProveedor
                });
            }

            // Lines with something to buy come first, because true sorts after false and the order
            // is descending. Then they sort by earliest need date, then by name.
            return lineas.OrderByDescending(l => l.Sugerido > 0).ThenBy(l => l.Cuando).ThenBy(l => l.Nombre).ToList();
        }
    }

    /// <summary>
    /// Paradas que tocan el período, incluidas las planificadas. Una parada abierta cuenta hasta <paramref name="ahora"/>.
    /// </summary>
    public static List<Parada> Paradas(DateTime desde, DateTime hasta, long? centroId = null, DateTime? ahora = null)
    {
        DateTime t = ahora ?? DateTime.Now;
        using var cn = Db.Open();
        // The query keeps stops that overlap the period. A stop is kept when it starts on or
        // before hasta and is still open or ends on or after desde. A null centroId keeps all
        // machines.
        return Db.Query(cn, @"SELECT p.id, p.centro_id, c.nombre AS centro, p.inicio, p.fin, p.minutos, p.motivo, p.planificada, p.observacion
                                FROM fabrica_paradas p JOIN fabrica_centros c ON c.id = p.centro_id
                               WHERE substr(p.inicio,1,10) <= $h AND (p.fin IS NULL OR substr(p.fin,1,10) >= $d) AND ($c IS NULL OR p.centro_id = $c)
                               ORDER BY p.inicio DESC",
                ("$d", F(desde)), ("$h", F(hasta)), ("$c", centroId))
            .Select(r =>
            {
                // When inicio cannot be read, the stop starts at t and shows 0 minutes while open.
                DateTime inicio = LeerTs(r["inicio"]) ?? t;
                DateTime? fin = LeerTs(r["fin"]);
                // An open stop is measured up to t, and the result is never negative. A closed
                // stop uses its stored minutes. In both cases the whole stop counts, not only the
                // part inside the period.
                double minutos = fin == null
                    ? Math.Round(Math.Max(0, (t - inicio).TotalMinutes), 1)
                    : Convert.ToDouble(r["minutos"]);
                return new Parada(Convert.ToInt64(r["id"]), Convert.ToInt64(r["centro_id"]), Convert.ToString(r["centro"]) ?? "",
                    inicio, fin, minutos, Convert.ToString(r["motivo"]) ?? "",
                    Convert.ToInt64(r["planificada"]) == 1, Convert.ToString(r["observacion"]) ?? "");
            }).ToList();
    }

    /// <summary>Registra una parada; sin <paramref name="fin"/> queda abierta. Devuelve el error o null.</summary>
    public static string RegistrarParada(long centroId, DateTime inicio, DateTime? fin = null, string motivo = "", bool planificada = false, string observacion = "")
    {
        motivo = (motivo ?? "").Trim();
        // The reason is trimmed first, so a value of blanks or a single character is rejected.
        if (motivo.Length < 2)
            return "Elige o escribe el motivo de la parada.";
        if (fin is DateTime finOk && finOk <= inicio)
            return "La hora en que volvió a funcionar debe ser posterior al inicio.";
        // 744 hours is 31 days of 24 hours.
        if (fin is DateTime finLargo && (finLargo - inicio).TotalHours > 744)
            return "Son más de 31 días: revisa las fechas.";

        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_centros WHERE id = $c", ("$c", centroId)) == 0)
            return "Elige la máquina o puesto.";
        // Each machine may have at most one open stop. A closed stop may be recorded while another
        // one is open.
        if (fin == null && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_paradas WHERE centro_id = $c AND fin IS NULL", ("$c", centroId)) > 0)
            return "Esa máquina ya está detenida: primero marca que volvió a funcionar.";

        Db.Execute(cn, "INSERT INTO fabrica_paradas (centro_id, inicio, fin, minutos, motivo, planificada, observacion, usuario_id) VALUES ($c, $i, $f, $m, $mo, $p, $o, $u)",
            ("$c", centroId),
            ("$i", Ts(inicio)),
            ("$f", fin.HasValue ? Ts(fin.Value) : null),
            ("$m", fin.HasValue ? Math.Round((fin.Value - inicio).TotalMinutes, 1) : 0d),
            ("$mo", motivo),
            ("$p", planificada ? 1 : 0),
            ("$o", (observacion ?? "").Trim()),
            ("$u", Usuario()));
        TabletPlanta.HuboCambio();
        return null;
    }

    /// <summary>Marca que la máquina volvió a funcionar. Devuelve el error o null.</summary>
    public static string CerrarParada(long paradaId, DateTime? fin = null)
    {
        DateTime cierre = fin ?? DateTime.Now;
        using var cn = Db.Open();
        // The lookup only matches open stops. An id that does not exist gets the same "already
        // closed" message.
        DateTime? inicio = LeerTs(Db.Scalar<string>(cn, "SELECT inicio FROM fabrica_paradas WHERE id = $i AND fin IS NULL", ("$i", paradaId)));
        if (inicio == null)
            return "Esa parada ya estaba cerrada.";
        // A close time at or before the start is moved to one minute after it. A start of 10:00
        // with a close of 09:50 is stored as 10:01, with 1 minute.
        if (cierre <= inicio.Value)
            cierre = inicio.Value.AddMinutes(1);

        Db.Execute(cn, "UPDATE fabrica_paradas SET fin = $f, minutos = $m, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", Ts(cierre)),
            ("$m", Math.Round((cierre - inicio.Value).TotalMinutes, 1)),
            ("$i", paradaId));
        TabletPlanta.HuboCambio();
        return null;
    }

    public static void QuitarParada(long paradaId)
    {
        using var cn = Db.Open();
        // Maintenance work orders are unlinked first, so none is left pointing at the deleted
        // stop.
        Db.Execute(cn, "UPDATE fabrica_mant_ot SET parada_id = NULL WHERE parada_id = $i", ("$i", paradaId));
        Db.Execute(cn, "DELETE FROM fabrica_paradas WHERE id = $i", ("$i", paradaId));
    }

    /// <summary>Piezas contadas por los sensores contadores de cada máquina en el período.</summary>
    public static Dictionary<long, double> ContadoPorSensor(DateTime desde, DateTime hasta)
    {
        var resultado = new Dictionary<long, double>();
        // Only sensors with signal CONTADOR that are tied to a machine are used. Several such
        // sensors on one machine give a single entry.
        foreach (long centroId in SensoresService.Lista(true)
                     .Where(s => s.Senal == "CONTADOR" && s.CentroId.HasValue)
                     .Select(s => s.CentroId.Value)
                     .Distinct())
        {
            // The day after hasta is passed as the upper bound, which covers the whole of the last
            // day.
            resultado[centroId] = SensoresService.PiezasContadas(centroId, desde.Date, hasta.Date.AddDays(1));
        }
        return resultado;
    }

    // =================================================================
    //  OEE por máquina = disponibilidad × rendimiento × calidad.
    //  Los minutos salen de los tiempos registrados en las etapas de cada máquina; el estándar,
    //  de cada orden y etapa; buenas y mermadas, de las órdenes que pasaron por ella.
    // =================================================================
    public static List<Oee> CalcularOee(DateTime desde, DateTime hasta, DateTime? ahora = null)
    {
        using (CacheCalculo.Abrir())
        {
            DateTime t = ahora ?? DateTime.Now;
            using var cn = Db.Open();
            var centroDeEtapa = CentroDeEtapas(cn);
            var lista = new List<Oee>();

            // Time records are chosen by the date they started. They are read once and grouped by
            // stage, and each machine then takes the groups for its stages.
            var porEtapa = Db.Query(cn, @"SELECT orden_id, etapa_id, inicio, fin, minutos FROM fabrica_tiempos
                                       WHERE substr(inicio,1,10) >= $d AND substr(inicio,1,10) <= $h",
                    ("$d", F(desde)), ("$h", F(hasta)))
                .GroupBy(r => Convert.ToInt64(r["etapa_id"]))
                .ToDictionary(g => g.Key, g => g.ToList());
            RendimientoService.Precargar(cn, porEtapa.Values.SelectMany(l => l).Select(r => Convert.ToInt64(r["orden_id"])));

            foreach (var c in Centros(cn, true).Where(x => !x.EsExterno))
            {
                // Machines with no stages still get a row: zero minutes, zero pieces and only
                // their stops.
                var etapas = centroDeEtapa.Where(k => k.Value == c.Id).Select(k => k.Key).ToList();
                double minutosBase = 0, estandar = 0, buenas = 0, mermadas = 0;

                if (etapas.Count > 0)
                {
                    string etapasIn = string.Join(",", etapas);
                    var tiempos = etapas
                        .SelectMany(e => porEtapa.TryGetValue(e, out var l) ? l : new List<Dictionary<string, object>>())
                        .ToList();

                    // A closed record uses its stored minutes. An open record counts from its
                    // start up to t.
                    minutosBase = tiempos.Sum(r => r["fin"] != null
                        ? Convert.ToDouble(r["minutos"])
                        : Math.Max(0, (t - (LeerTs(r["inicio"]) ?? t)).TotalMinutes));

                    // The standard is added once per distinct order and stage. Several time
                    // records for the same pair do not multiply it.
                    foreach (var (ordenId, etapaId) in tiempos
                                 .Select(r => (Convert.ToInt64(r["orden_id"]), Convert.ToInt64(r["etapa_id"])))
                                 .Distinct())
                    {
                        estandar += RendimientoService.EstandarOrdenEtapa(cn, ordenId, etapaId);
                    }

                    var ordenes = tiempos.Select(r => Convert.ToInt64(r["orden_id"])).Distinct().ToList();
                    if (ordenes.Count > 0)
                    {
                        string ordenesIn = string.Join(",", ordenes);
                        // For TERMINADO orders this counts the quantity produced; for any other
                        // order it counts the quantity ordered. The IN list is built only from
                        // numeric ids.
                        buenas = Db.Scalar<double>(cn, @"SELECT IFNULL(SUM(CASE WHEN o.estado = 'TERMINADO' THEN d.cantidad_producida ELSE d.cantidad_pedida END),0)
                                                          FROM produccion_ordenes_detalle d JOIN produccion_ordenes o ON o.id = d.orden_id WHERE d.orden_id IN (" + ordenesIn + ")");
                        // Scrap, rework and returns count when they are tied to one of this
                        // machine's stages or to no stage at all.
                        mermadas = Db.Scalar<double>(cn, $@"SELECT IFNULL(SUM(cantidad),0) FROM fabrica_no_conformidades
                                                          WHERE orden_id IN ({ordenesIn}) AND (etapa_id IS NULL OR etapa_id IN ({etapasIn})) AND accion IN ('MERMA','REPROCESO','DEVOLUCION')");
                    }
                }

                var paradas = Paradas(desde, hasta, c.Id, t);
                lista.Add(new Oee(c.Id, c.Nombre, c.Color,
                    Math.Round(minutosBase, 1),
                    Math.Round(estandar, 1),
                    Math.Round(paradas.Where(p => !p.Planificada).Sum(p => p.Minutos), 1),
                    Math.Round(paradas.Where(p => p.Planificada).Sum(p => p.Minutos), 1),
                    buenas,
                    Math.Min(buenas, mermadas)));
            }
            return lista;
        }
    }

    /// <summary>
    /// Returns true for a reason starting with "Falla", ignoring case and leading spaces. A null
    /// reason gives false.
    /// </summary>
    public static bool EsFalla(string motivo)
        => (motivo ?? "").TrimStart().StartsWith("Falla", StringComparison.OrdinalIgnoreCase);
}
