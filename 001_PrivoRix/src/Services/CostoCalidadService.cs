using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Costo de Calidad — el DINERO de la Calidad. Lo que la no-calidad le cuesta al negocio, en plata,
/// agrupado en las 4 categorías clásicas:
///
///   • PREVENCIÓN — capacitación, mejoras, planificación de la calidad, mantención de moldes (lo que gastas para no fallar).
///   • EVALUACIÓN — inspecciones, controles de recepción, calibraciones (lo que gastas en revisar).
///   • FALLAS INTERNAS — mermas, reprocesos, segunda calidad, tiempo perdido por defectos (lo que se echa a perder dentro).
///   • FALLAS EXTERNAS — reclamos, devoluciones, garantías, multas, fletes de devolución, clientes perdidos (lo peor).
///
/// Casi todo se calcula SOLO con la operación que ya registraste a diario: inspecciones, mermas,
/// reprocesos, reclamos, calibraciones, recepciones. DERIVADO — nunca se guarda.
///
/// Criterio, explicado en pesos: el TIEMPO que se gasta en revisar se valoriza con el costo por hora
/// de los operarios; un producto malo vale lo que le costó a la empresa. Donde no hay un dato real de
/// costo, se usa el costo del producto, y ese supuesto queda escrito a la vista. A lo que solo se sabe
/// con una decisión de la empresa (capacitación, certificación, auditorías) se le anota el valor sobre
/// la marcha, por categoría.
///
/// Costo UNITARIO del producto: costo del arte-final VIGENTE (recursividad: el material de un plato
/// sale del ARROZ COCIDO que se hace con el arroz COMPRADO — por eso el plato cuesta lo que cuesta)
/// → costo promedio → el costo de la ficha.
/// </summary>
public static class CostoCalidadService
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public sealed record Ajustes(double MinInspeccion, double MinRecepcion, double PctReproceso);

    /// <summary>Una línea del costo: QUÉ pasó, CUÁNTO nos costó y de DÓNDE salió el número.</summary>
    public sealed record Partida(DateTime Fecha, string Categoria, string Concepto, string Detalle,
        double Monto, string Origen, long? ManualId = null);

    public sealed record Resultado(IReadOnlyList<Partida> Partidas, double Ventas)
    {
        public double Total => Partidas.Sum(p => p.Monto);
        public double De(string cat) => Partidas.Where(p => p.Categoria == cat).Sum(p => p.Monto);
        public double Fallas => De(Interna) + De(Externa);
        public double Control => De(Prevencion) + De(Evaluacion);
        /// <summary>% sobre lo vendido. null = no hay ventas en el período → no se calcula.</summary>
        public double? PctVentas => Ventas > 0 ? Total / Ventas * 100.0 : null;
        /// <summary>Las fallas por cada $ de control (prevención + evaluación).</summary>
        public double? FallasPorPeso => Control > 0 ? Fallas / Control : null;
    }

    public const string Prevencion = "PREVENCION", Evaluacion = "EVALUACION", Interna = "INTERNA", Externa = "EXTERNA";

    public static readonly (string Codigo, string Nombre, string Color, string Descripcion)[] Categorias =
    {
        (Prevencion, "Prevención", "#107C10", "Capacitación, planificación de la calidad, mejoras, mantención de moldes, auditorías internas"),
        (Evaluacion, "Evaluación", "#0078D4", "Inspecciones, controles de recepción, calibraciones, análisis de laboratorio"),
        (Interna, "Fallas internas", "#F7A600", "Mermas, reprocesos, segunda calidad, tiempo perdido por defectos"),
        (Externa, "Fallas externas", "#D13438", "Reclamos, devoluciones, garantías, multas, fletes de devolución, clientes perdidos"),
    };

    static string F(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    static DateTime LeerF(object? v) => DateTime.TryParse(Convert.ToString(v, Inv), Inv, System.Globalization.DateTimeStyles.None, out var t) ? t : DateTime.MinValue;

    /// <summary>
    /// An unknown code returns the code itself.
    /// </summary>
    public static string NombreCategoria(string c) => Categorias.FirstOrDefault(x => x.Codigo == c).Nombre ?? c;

    public static Ajustes LeerAjustes()
    {
        using var cn = Db.Open();
        // Each column falls back to its own default when it is null. If the config row with id 1
        // is missing, all defaults apply. Saving updates only row 1 and inserts nothing.
        var r = Db.Query(cn, "SELECT IFNULL(cc_min_inspeccion,3) AS a, IFNULL(cc_min_recepcion,10) AS b, IFNULL(cc_pct_reproceso,30) AS c FROM config_empresa WHERE id = 1").FirstOrDefault();
        return r == null ? new Ajustes(3, 10, 30)
            : new Ajustes(Convert.ToDouble(r["a"], Inv), Convert.ToDouble(r["b"], Inv), Convert.ToDouble(r["c"], Inv));
    }

    public static string? GuardarAjustes(double minInspeccion, double minRecepcion, double pctReproceso)
    {
        // These ranges match the bounds that LeerAjustes assumes when it falls back to the
        // defaults of 3 and 10 minutes and 30%.
        if (minInspeccion < 0 || minInspeccion > 240 || minRecepcion < 0 || minRecepcion > 480)
            return "Los minutos van de 0 a 240 (inspección) y de 0 a 480 (recepción).";
        if (pctReproceso < 0 || pctReproceso > 200) return "El % de reproceso va de 0 a 200 % del costo del producto.";
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE config_empresa SET cc_min_inspeccion = $a, cc_min_recepcion = $b, cc_pct_reproceso = $c WHERE id = 1",
            ("$a", minInspeccion), ("$b", minRecepcion), ("$c", pctReproceso));
        return null;
    }

    /// <summary>Costo por hora "cargado" = promedio del costo-hora de los operarios activos con costo.</summary>
    public static double CostoHora(SqliteConnection cn)
        => Db.Scalar<double>(cn, "SELECT IFNULL(AVG(costo_hora),0) FROM fabrica_operarios WHERE activo = 1 AND costo_hora > 0");

    /// <summary>
    /// Costo unitario del producto en su unidad de venta: arte-final vigente → promedio → ficha.
    /// RECURSIVO: si el producto es una preparación (arroz cocido, salsa bechamel, pan de pascua), su
    /// arte-final manda con SUS insumos.
    /// </summary>
    public static double CostoUnitario(SqliteConnection cn, long productoId, Dictionary<long, double> cache)
    {
        // The cache is shared across one Calcular run, so each product is priced once even when
        // many records name it. A cached 0 is reused as-is.
        if (cache.TryGetValue(productoId, out var c)) return c;
        double costo = 0;
        try
        {
            // The newest active, non-deleted recipe is the current one. A failure while costing it
            // is swallowed and falls through to the product's average cost, then to its list cost.
            var rec = Db.Scalar<long>(cn, @"SELECT id FROM produccion_recetas WHERE producto_id = $p AND activo = 1 AND IFNULL(borrado,0) = 0 ORDER BY id DESC LIMIT 1", ("$p", productoId));
            if (rec > 0) costo = ProduccionService.CostoUnidad(cn, rec);
        }
        catch { costo = 0; }
        if (costo <= 0)
            costo = Db.Scalar<double>(cn, @"SELECT CASE WHEN IFNULL(costo_promedio,0) > 0 THEN costo_promedio ELSE IFNULL(costo,0) END FROM productos WHERE id = $p", ("$p", productoId));
        // The result is clamped at zero, so a negative stored cost never reduces the totals.
        return cache[productoId] = Math.Max(0, costo);
    }

    // ══════════════════════════════════════════════════════════ CÁLCULO

    public static Resultado Calcular(DateTime desde, DateTime hasta)
    {
        // The scope has to wrap the whole calculation, so that the recursive costing reuses
        // repeated reads.
        using var _ = CacheCalculo.Abrir();          // la recursividad del costo hace CIENTOS de lecturas iguales
        using var cn = Db.Open();
        var aj = LeerAjustes();
        var costoHora = CostoHora(cn);
        var costos = new Dictionary<long, double>();
        string d = F(desde), h = F(hasta);
        var lista = new List<Partida>();

        // ── EVALUACIÓN: el tiempo que consume mirar (minutos × costo/hora) ──
        if (costoHora > 0)
        {
            // Una inspección = una sesión; se cuenta por día.
            foreach (var r in Db.Query(cn, @"SELECT substr(i.fecha,1,10) AS dia, COUNT(*) AS n FROM fabrica_inspecciones i
                                             WHERE substr(i.fecha,1,10) >= $d AND substr(i.fecha,1,10) <= $h GROUP BY 1", ("$d", d), ("$h", h)))
            {
                int n = Convert.ToInt32(r["n"]);
                lista.Add(new(LeerF(r["dia"]), Evaluacion, "Inspecciones de calidad",
                    $"{n} inspección(es) × {aj.MinInspeccion:0.#} min", n * aj.MinInspeccion / 60 * costoHora, "Calidad"));
            }
            foreach (var r in Db.Query(cn, @"SELECT substr(fecha,1,10) AS dia, COUNT(*) AS n FROM fabrica_recepciones
                                             WHERE IFNULL(borrado,0) = 0 AND substr(fecha,1,10) >= $d AND substr(fecha,1,10) <= $h GROUP BY 1", ("$d", d), ("$h", h)))
            {
                int n = Convert.ToInt32(r["n"]);
                lista.Add(new(LeerF(r["dia"]), Evaluacion, "Control de recepción",
                    $"{n} recepción(es) × {aj.MinRecepcion:0.#} min", n * aj.MinRecepcion / 60 * costoHora, "Calidad de proveedores"));
            }
        }
        // Calibraciones: a veces traen plata (el laboratorio externo, el traslado). Si no, no.
        foreach (var r in Db.Query(cn, @"SELECT c.fecha, c.costo, i.nombre FROM fabrica_calibraciones c JOIN fabrica_instrumentos i ON i.id = c.instrumento_id
                                          WHERE IFNULL(c.borrado,0) = 0 AND c.costo > 0 AND substr(c.fecha,1,10) >= $d AND substr(c.fecha,1,10) <= $h", ("$d", d), ("$h", h)))
            lista.Add(new(LeerF(r["fecha"]), Evaluacion, "Calibración de instrumentos", Convert.ToString(r["nombre"]) ?? "",
                Convert.ToDouble(r["costo"], Inv), "Instrumentos"));

        // ── FALLAS INTERNAS: producto que se pierde antes de llegar al cliente ──
        var mermasConf = new HashSet<(long ordenId, long productoId)>();   // merma ya registrada, para no duplicar con la N/C
        foreach (var r in Db.Query(cn, @"SELECT m.fecha, m.producto_id, p.nombre, m.cantidad, m.costo_unit, m.motivo, m.orden_id FROM produccion_mermas m JOIN productos p ON p.id = m.producto_id
                                          WHERE m.estado = 'VIGENTE' AND IFNULL(m.borrado,0) = 0 AND substr(m.fecha,1,10) >= $d AND substr(m.fecha,1,10) <= $h", ("$d", d), ("$h", h)))
        {
            long pid = Convert.ToInt64(r["producto_id"]);
            // This remembers every registered loss that is tied to an order, keyed by (order,
            // product). A MERMA nonconformity for the same pair is then skipped, so the loss is
            // not counted twice. The loss loop must run before the nonconformity loop, or the
            // check finds nothing.
            if (r["orden_id"] != null) mermasConf.Add((Convert.ToInt64(r["orden_id"]), pid));
            double cu = Convert.ToDouble(r["costo_unit"], Inv); if (cu <= 0) cu = CostoUnitario(cn, pid, costos);
            double cant = Convert.ToDouble(r["cantidad"], Inv);
            lista.Add(new(LeerF(r["fecha"]), Interna, "Mermas", $"{r["nombre"]}: {cant.ToString("#,##0.##", Inv)} ({Convert.ToString(r["motivo"])?.ToLowerInvariant()})", cant * cu, "Mermas"));
        }
        foreach (var r in Db.Query(cn, @"SELECT n.fecha, n.producto_id, n.orden_id, n.cantidad, n.accion, n.motivo, IFNULL(p.nombre,'') AS nombre,
                                                (SELECT d.producto_id FROM produccion_ordenes_detalle d WHERE d.orden_id = n.orden_id LIMIT 1) AS prod_orden
                                           FROM fabrica_no_conformidades n LEFT JOIN productos p ON p.id = n.producto_id
                                          WHERE n.accion IN ('REPROCESO','MERMA','DEVOLUCION') AND n.cantidad > 0 AND substr(n.fecha,1,10) >= $d AND substr(n.fecha,1,10) <= $h", ("$d", d), ("$h", h)))
        {
            // The product comes from the nonconformity itself, or else from the first detail line
            // of its order. If neither gives a product, the cost cannot be valued and the row is
            // skipped.
            long pid = r["producto_id"] != null ? Convert.ToInt64(r["producto_id"]) : (r["prod_orden"] != null ? Convert.ToInt64(r["prod_orden"]) : 0);
            if (pid <= 0) continue;
            double cant = Convert.ToDouble(r["cantidad"], Inv);
            double cu = CostoUnitario(cn, pid, costos);
            long ordenId = r["orden_id"] == null ? 0 : Convert.ToInt64(r["orden_id"]);
            string motivo = Convert.ToString(r["motivo"]) + ": " + cant.ToString("#,##0.##", Inv);
            switch (Convert.ToString(r["accion"]))
            {
                case "REPROCESO":
                    // A rework is charged as a share of the product cost, not the whole cost.
                    // Example: 10 units × cost 2,000 × 30% = 6,000.
                    lista.Add(new(LeerF(r["fecha"]), Interna, "Reprocesos", motivo + $" × {aj.PctReproceso:0}% del costo", cant * cu * aj.PctReproceso / 100, "No conformidades"));
                    break;
                case "MERMA":
                    // A nonconformity with no order arrives here with order id 0. It is skipped
                    // only if some registered loss was stored under order 0 for that product,
                    // which never happens because losses without an order are not recorded in the
                    // set.
                    if (mermasConf.Contains((ordenId, pid))) break;      // ya está como MERMA registrada
                    lista.Add(new(LeerF(r["fecha"]), Interna, "Producto perdido (no conformidad)", motivo, cant * cu, "No conformidades"));
                    break;
                case "DEVOLUCION":
                    // Devolución = FALLA EXTERNA. Pero si ya está documentada en un RECLAMO, se cuenta SOLO allá.
                    if (ordenId > 0 && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_reclamos WHERE orden_id = $o AND IFNULL(borrado,0) = 0", ("$o", ordenId)) > 0) break;
                    lista.Add(new(LeerF(r["fecha"]), Externa, "Devoluciones de clientes", motivo, cant * cu, "No conformidades"));
                    break;
            }
        }

        // ── FALLAS EXTERNAS: reclamos que proceden, con su costo (o, si no lo traen, el costo del producto reclamado) ──
        foreach (var r in Db.Query(cn, @"SELECT r.fecha, r.numero, r.costo, r.cantidad, r.producto_id, IFNULL(c.razon_social, r.cliente_nombre) AS cliente, r.procede
                                           FROM fabrica_reclamos r LEFT JOIN clientes c ON c.id = r.cliente_id
                                          WHERE IFNULL(r.borrado,0) = 0 AND IFNULL(r.procede,1) <> 0 AND substr(r.fecha,1,10) >= $d AND substr(r.fecha,1,10) <= $h",
                                          ("$d", d), ("$h", h)))
        {
            double cost = Convert.ToDouble(r["costo"], Inv);
            // A complaint that carries no cost of its own is valued as quantity × unit cost of the
            // product. If it still comes out at zero or below, it adds nothing.
            if (cost <= 0 && r["producto_id"] != null) cost = Convert.ToDouble(r["cantidad"], Inv) * CostoUnitario(cn, Convert.ToInt64(r["producto_id"]), costos);
            if (cost <= 0) continue;
            lista.Add(new(LeerF(r["fecha"]), Externa, "Reclamos de clientes", $"Reclamo N° {r["numero"]} · {r["cliente"]}", cost, "Reclamos (8D)"));
        }

        // ── ANOTADO A MANO: prevención, y lo que no está en los registros (capacitación, auditorías…) ──
        foreach (var r in Db.Query(cn, @"SELECT id, fecha, categoria, concepto, monto, detalle FROM fabrica_costos_calidad
                                          WHERE IFNULL(borrado,0) = 0 AND fecha >= $d AND fecha <= $h", ("$d", d), ("$h", h)))
            lista.Add(new(LeerF(r["fecha"]), Convert.ToString(r["categoria"]) ?? Prevencion, Convert.ToString(r["concepto"]) ?? "",
                Convert.ToString(r["detalle"]) ?? "", Convert.ToDouble(r["monto"], Inv), "Anotado", Convert.ToInt64(r["id"])));

        // Sales are net amounts, leaving out voided documents and any document type containing
        // CREDITO, so credit notes do not lower the base for the percentage.
        double ventas = Db.Scalar<double>(cn, @"SELECT IFNULL(SUM(neto),0) FROM ventas WHERE substr(fecha,1,10) >= $d AND substr(fecha,1,10) <= $h
                                              AND UPPER(TRIM(estado_documento)) <> 'ANULADO' AND UPPER(tipo_documento) NOT LIKE '%CREDITO%'", ("$d", d), ("$h", h));
        // Entries with a zero or negative amount are dropped, and the rest are rounded to whole
        // units of money. Totals, percentages and the Pareto are therefore sums of rounded
        // amounts. Example: three entries of 0.4 each are kept, and each is rounded to 0.
        return new Resultado(lista.Where(p => p.Monto > 0).Select(p => p with { Monto = Math.Round(p.Monto) })
            .OrderBy(p => p.Fecha).ToList(), ventas);
    }

    /// <summary>El costo por MES del rango: una fila por mes.</summary>
    public static List<(DateTime Mes, Dictionary<string, double> Por, double Ventas)> PorMes(DateTime desde, DateTime hasta)
    {
        var r = Calcular(desde, hasta);
        var rows = new List<(DateTime, Dictionary<string, double>, double)>();
        using var cn = Db.Open();
        // Months run from the first day of the starting month up to hasta. The outer months
        // therefore cover whole calendar months of sales, while their costs only include dates
        // inside the requested range.
        for (var m = new DateTime(desde.Year, desde.Month, 1); m <= hasta; m = m.AddMonths(1))
        {
            var fin = m.AddMonths(1).AddDays(-1);
            var sig = m.AddMonths(1);
            var por = Categorias.ToDictionary(cat => cat.Codigo,
                cat => r.Partidas.Where(p => p.Categoria == cat.Codigo && p.Fecha >= m && p.Fecha < sig).Sum(p => p.Monto));
            double v = Db.Scalar<double>(cn, @"SELECT IFNULL(SUM(neto),0) FROM ventas WHERE substr(fecha,1,10) >= $d AND substr(fecha,1,10) <= $h
                                             AND UPPER(TRIM(estado_documento)) <> 'ANULADO' AND UPPER(tipo_documento) NOT LIKE '%CREDITO%'", ("$d", F(m)), ("$h", F(fin)));
            rows.Add((m, por, v));
        }
        return rows;
    }

    /// <summary>Las causas del costo a la falla — el Pareto, en plata: en qué se va lo que falla.</summary>
    public static List<CalidadService.BarraPareto> ParetoFallas(Resultado r)
    {
        var datos = r.Partidas.Where(p => p.Categoria == Interna || p.Categoria == Externa)
            .GroupBy(p => p.Concepto).Select(x => (Causa: x.Key, Monto: x.Sum(p => p.Monto))).OrderByDescending(x => x.Monto).ToList();
        // The cumulative percentage follows the descending order. The last bar always reads 100
        // when the total is above zero, and reads 0 when the total is zero.
        double tot = datos.Sum(x => x.Monto), acum = 0;
        return datos.Select(x =>
        {
            acum += x.Monto;
            return new CalidadService.BarraPareto(x.Causa, x.Monto, tot > 0 ? acum / tot * 100 : 0);
        }).ToList();
    }

    // ══════════════════════════════════════════════════════════ ANOTAR A MANO

    /// <summary>null si quedó anotado. Las partidas que derivan solas no se anotan acá.</summary>
    public static string? Anotar(long? id, DateTime fecha, string categoria, string concepto, double monto, string detalle)
    {
        concepto = (concepto ?? "").Trim();
        if (!Categorias.Any(c => c.Codigo == categoria)) return "Elige la categoría.";
        if (concepto.Length < 3) return "Escribe el concepto (ej.: Capacitación en BPM, Auditoría de certificación, Flete de devolución).";
        if (monto <= 0) return "El monto debe ser mayor a 0.";
        // A date in the future is refused, so no cost lands outside the periods that can be
        // reported.
        if (fecha.Date > DateTime.Today) return "La fecha no puede ser futura.";
        using var cn = Db.Open();
        // A positive id edits that entry, and anything else inserts a new one. The amount is
        // rounded on the way in, the same as the derived entries.
        if (id.HasValue && id > 0)
            Db.Execute(cn, "UPDATE fabrica_costos_calidad SET fecha = $f, categoria = $c, concepto = $n, monto = $m, detalle = $d, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$f", F(fecha)), ("$c", categoria), ("$n", concepto), ("$m", Math.Round(monto)), ("$d", (detalle ?? "").Trim()), ("$i", id));
        else
            Db.Execute(cn, "INSERT INTO fabrica_costos_calidad (fecha, categoria, concepto, monto, detalle, usuario_id) VALUES ($f, $c, $n, $m, $d, $u)",
                ("$f", F(fecha)), ("$c", categoria), ("$n", concepto), ("$m", Math.Round(monto)), ("$d", (detalle ?? "").Trim()), ("$u", Session.UserId > 0 ? Session.UserId : null));
        return null;
    }

    public static void QuitarAnotado(long id)
    {
        using var cn = Db.Open();
        // This is a physical delete, even though Calcular also filters on borrado.
        Db.Execute(cn, "DELETE FROM fabrica_costos_calidad WHERE id = $i", ("$i", id));
    }
}
