using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Estándares de tiempo de fabricación y rendimiento de operarios (eficiencia).
/// </summary>
public static class RendimientoService
{
    /// <summary>Minutos a partir de los cuales un turno cuenta como demasiado largo.</summary>
    public const double TurnoLargoMin = 360;

    /// <summary>
    /// Unidad de un producto, normalizada: "unidad", "kg", "gramo", "litro", "metro", "docena".
    /// </summary>
    public static string UnidadDe(SqliteConnection cn, long productoId)
    {
        // A product with no unit, or with an empty name and abbreviation, ends up as "unidad".
        return NombreUnidad(Db.Scalar<string>(cn,
            @"SELECT COALESCE(NULLIF(u.nombre,''), NULLIF(u.abreviatura,''), '') FROM productos p
                                         LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p",
            ("$p", productoId)) ?? "");
    }

    public static string NombreUnidad(string u)
    {
        // Case, surrounding spaces and trailing dots are ignored, so "Kg." becomes "kg". An empty
        // or null value is treated as a unit. Unknown names are returned lowercased but otherwise
        // unchanged.
        var x = (u ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        return x switch
        {
            "un" or "und" or "unid" or "unids" or "unidad" or "unidades" or "u" or "" => "unidad",
            "kg" or "kilo" or "kilos" or "kilogramo" or "kilogramos" => "kg",
            "gr" or "gramo" or "gramos" or "g" => "gramo",
            "lt" or "litro" or "litros" or "l" => "litro",
            "mt" or "metro" or "metros" or "m" => "metro",
            "doc" or "docena" or "docenas" => "docena",
            _ => x
        };
    }

    /// <summary>Tiempo del producto(s) dentro de una operación, uno por producto.</summary>
    public static List<EstandarProducto> PorProducto(long etapaId)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT s.id, s.producto_id, IFNULL(p.nombre,'') AS producto, s.minutos,
                                     COALESCE(NULLIF(u.nombre,''), NULLIF(u.abreviatura,''), '') AS unidad FROM fabrica_estandar s
                                LEFT JOIN productos p ON p.id = s.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                               WHERE s.etapa_id = $e ORDER BY p.nombre", ("$e", etapaId))
            .Select(r => new EstandarProducto(Convert.ToInt64(r["id"]), Convert.ToInt64(r["producto_id"]),
                Convert.ToString(r["producto"]) ?? "", Convert.ToDouble(r["minutos"]),
                NombreUnidad(Convert.ToString(r["unidad"]) ?? ""))).ToList();
    }

    /// <summary>
    /// The unit is stored already normalized by NombreUnidad.
    /// </summary>
    public sealed record EstandarProducto(long Id, long ProductoId, string Producto, double Minutos, string Unidad = "");

    /// <summary>Guarda o actualiza el tiempo de ese producto en esa operación. Null = ok.</summary>
    public static string? GuardarPorProducto(long etapaId, long productoId, double minutos)
    {
        if (productoId <= 0) return "Elige el producto.";
        // Written this way, it also rejects NaN as well as zero and negative values.
        if (!(minutos > 0)) return "Indica los minutos por unidad (mayor que 0).";
        using var cn = Db.Open();
        // IFNULL returns 0 when there is no row. With duplicates, only the highest id is updated.
        var existente = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(id),0) FROM fabrica_estandar WHERE etapa_id = $e AND producto_id = $p",
            ("$e", etapaId), ("$p", productoId));
        if (existente > 0)
        {
            // Minutes are stored rounded to 2 decimals, both here and on insert.
            Db.Execute(cn, "UPDATE fabrica_estandar SET minutos = $m, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$m", Math.Round(minutos, 2)), ("$i", existente));
        }
        else
            Db.Execute(cn, "INSERT INTO fabrica_estandar (etapa_id, producto_id, minutos) VALUES ($e, $p, $m)",
                ("$e", etapaId), ("$p", productoId), ("$m", Math.Round(minutos, 2)));
        return null;
    }

    public static void QuitarPorProducto(long id)
    {
        using var cn = Db.Open();
        // Only the row with this id is deleted. The operation's own standard stays in place as the
        // fallback.
        Db.Execute(cn, "DELETE FROM fabrica_estandar WHERE id = $i", ("$i", id));
    }

    /// <summary>
    /// Minutos que cuesta <b>una</b> unidad de ese producto en esa operación: el que dice
    /// la tabla por producto; si no hay uno para ese producto, el de la operación.
    /// </summary>
    public static double MinutosPorUnidad(SqliteConnection cn, long etapaId, long productoId)
        => CacheCalculo.Memo($"min_unidad:{etapaId}:{productoId}", () => MinutosPorUnidadDb(cn, etapaId, productoId));

    private static double MinutosPorUnidadDb(SqliteConnection cn, long etapaId, long productoId)
    {
        // When there are duplicate rows, the most recent id wins.
        var porProducto = Db.Scalar<double>(cn,
            "SELECT IFNULL((SELECT minutos FROM fabrica_estandar WHERE etapa_id = $e AND producto_id = $p ORDER BY id DESC LIMIT 1), -1)",
            ("$e", etapaId), ("$p", productoId));
        // The -1 from the query means there is no row for this product. In that case the
        // operation's value is used. A stored 0 is kept as 0 and does not fall back.
        return porProducto >= 0 ? porProducto
            : Db.Scalar<double>(cn, "SELECT IFNULL(min_estandar,0) FROM fabrica_etapas WHERE id = $e", ("$e", etapaId));
    }

    /// <summary>Minutos fijos de preparación de una operación, una vez por orden.</summary>
    public static double MinutosPreparacion(SqliteConnection cn, long etapaId)
        => CacheCalculo.Memo($"min_prep:{etapaId}",
            () => Db.Scalar<double>(cn, "SELECT IFNULL(min_preparacion,0) FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)));

    /// <summary>Calienta los datos que <see cref="Calcular"/> va a mirar una fila a una.</summary>
    public static void Precargar(SqliteConnection cn, IEnumerable<long> ordenIds)
    {
        if (!CacheCalculo.Activo) return;
        // Orders whose lines are already cached are skipped. The IN lists are built in batches of
        // 500 ids.
        var ids = ordenIds.Distinct().Where(i => !CacheCalculo.Tiene($"orden_lineas:{i}")).ToList();
        for (var i = 0; i < ids.Count; i += 500)
        {
            var tanda = string.Join(",", ids.Skip(i).Take(500));
            var ordenes = Db.Query(cn, $"SELECT id, estado, fabrica_perfil_id FROM produccion_ordenes WHERE id IN ({tanda})");
            var lineas = Db.Query(cn, $"SELECT orden_id, producto_id, cantidad_pedida, cantidad_producida FROM produccion_ordenes_detalle WHERE orden_id IN ({tanda}) ORDER BY id")
                .GroupBy(r => Convert.ToInt64(r["orden_id"])).ToDictionary(g => g.Key, g => g.ToList());
            foreach (var r in ordenes)
            {
                var id = Convert.ToInt64(r["id"]);
                // The state is cached under the same key that EstandarOrdenEtapa reads.
                CacheCalculo.Poner($"orden_estado:{id}", Convert.ToString(r["estado"]));
                // An order with no lines still caches an empty list, so the later Memo call does
                // not query again.
                CacheCalculo.Poner($"orden_lineas:{id}", lineas.TryGetValue(id, out var l) ? l : new List<Dictionary<string, object?>>());
            }
        }
        PerfilesFabricaService.Precargar(cn, ids);
    }

    /// <summary>
    /// Lo que cuesta esta orden en una operación: cantidad × su estándar (por producto),
    /// más los minutos de preparación una sola vez. Si la orden está terminada se toma lo
    /// producido; si no, lo pedido.
    /// </summary>
    public static double EstandarOrdenEtapa(SqliteConnection cn, long ordenId, long etapaId)
    {
        var terminada = CacheCalculo.Memo($"orden_estado:{ordenId}",
            () => Db.Scalar<string>(cn, "SELECT estado FROM produccion_ordenes WHERE id = $o", ("$o", ordenId))) == "TERMINADO";
        var lineas = CacheCalculo.Memo($"orden_lineas:{ordenId}", () => Db.Query(cn,
            "SELECT producto_id, cantidad_pedida, cantidad_producida FROM produccion_ordenes_detalle WHERE orden_id = $o", ("$o", ordenId)));
        // An order with no lines costs 0 and gets no setup time either. Otherwise the setup
        // minutes are added once, whatever the number of lines.
        var prep = lineas.Count > 0 ? MinutosPreparacion(cn, etapaId) : 0;
        return prep + lineas.Sum(r =>
        {
            // A finished order uses the produced quantity only when it is greater than 0. If it is
            // 0, the ordered quantity is used instead.
            var hecho = terminada && Convert.ToDouble(r["cantidad_producida"]) > 0
                ? Convert.ToDouble(r["cantidad_producida"])
                : Convert.ToDouble(r["cantidad_pedida"]);
            return hecho * MinutosPorUnidad(cn, etapaId, Convert.ToInt64(r["producto_id"]));
        });
    }

    /// <summary>El tiempo ideal (estándar) de una orden en una etapa.</summary>
    public sealed record IdealEtapa(long EtapaId, string Etapa, double Min);

    /// <summary>El tiempo ideal de la orden en cada etapa que le toca (las de su perfil), por id de etapa.</summary>
    public static Dictionary<long, IdealEtapa> IdealPorEtapa(SqliteConnection cn, long ordenId)
        => PerfilesFabricaService.EtapasDeOrden(cn, ordenId, FabricaService.Etapas(cn, false))
            .GroupBy(e => e.Id)
            .ToDictionary(g => g.Key, g => new IdealEtapa(g.Key, g.First().Nombre, EstandarOrdenEtapa(cn, ordenId, g.Key)));

    // ---------------------------------------------------------------- rendimiento

    /// <summary>Un turno de un operario en una operación de una orden, con su eficiencia.</summary>
    public sealed record Turno(long OperarioId, string Operario, long OrdenId, long Numero, string Cliente,
        long EtapaId, string Etapa, DateTime Inicio, DateTime? Fin, double Minutos, double Costo,
        double? Estandar, string Estado)
    {
        /// <summary>Turno con estándar: entra en el cálculo de la eficiencia.</summary>
        public bool Medido => Estandar.HasValue;

        /// <summary>Turno más largo que <see cref="TurnoLargoMin"/>; se cuenta como alerta.</summary>
        public bool Largo => Minutos > TurnoLargoMin;
    }

    /// <summary>Lo que produjo y le pagaron a un operario, turno por turno.</summary>
    public sealed record Operario(long Id, string Nombre, double Minutos, double Costo,
        int Ordenes, double MinMedidos, double Estandar, double MinSinEstandar,
        int Alertas, IReadOnlyList<Turno> Turnos)
    {
        /// <summary>
        /// Estándar de los turnos medidos sobre los minutos que llevaron, en %. Por encima
        /// de 100 % se adelantó; por debajo, se demoró. Los turnos sin estándar se cuentan aparte.
        /// </summary>
        public double? Eficiencia => MinMedidos > 0 ? Estandar / MinMedidos * 100 : null;
    }

    /// <summary>
    /// Ranking de producción por operario en el rango de fechas, según el inicio del turno.
    /// Cuenta todo el tiempo del turno, incluida la parte aún no cerrada. Las órdenes
    /// borradas o anuladas quedan fuera.
    /// </summary>
    public static List<Operario> Calcular(DateTime desde, DateTime hasta, DateTime? ahora = null)
    {
        // A single reference instant is used for every open turn. That way, the minutes in the
        // totals and the minutes in each turn agree.
        var t0 = ahora ?? DateTime.Now;
        // Memoized values live only while this scope is open and are released when Calcular
        // returns.
        using var cachés = CacheCalculo.Abrir();
        using var cn = Db.Open();

        var filas = Db.Query(cn, @"
            SELECT t.operario_id, IFNULL(op.nombre,'') AS operario, t.orden_id, o.numero, IFNULL(c.razon_social,'') AS cliente,
                   t.etapa_id, IFNULL(e.nombre,'') AS etapa, t.inicio, t.fin, t.minutos, t.costo_hora
              FROM fabrica_tiempos t
              JOIN produccion_ordenes o ON o.id = t.orden_id
              LEFT JOIN clientes c ON c.id = o.cliente_id
              LEFT JOIN fabrica_operarios op ON op.id = t.operario_id
              LEFT JOIN fabrica_etapas e ON e.id = t.etapa_id
             WHERE IFNULL(o.borrado,0) = 0 AND o.estado <> 'ANULADO'
               AND substr(t.inicio,1,10) >= $d AND substr(t.inicio,1,10) <= $h
             ORDER BY t.inicio",
            ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)));

        // Estados y lo realmente cronometrado de cada orden-operación, de una sola lectura.
        var cache = new Dictionary<(long Orden, long Etapa), (double? Est, double Medido, string Estado)>();
        var ordenIds = filas.Select(r => Convert.ToInt64(r["orden_id"])).Distinct().ToList();
        var estados = new Dictionary<(long Orden, long Etapa), string>();
        var reales = new Dictionary<(long Orden, long Etapa), double>();
        foreach (var tanda in ordenIds.Chunk(500))
        {
            var ids = string.Join(",", tanda);
            // The rows are read in id order and TryAdd keeps the first one, so when an order and
            // operation pair has several progress rows, the one with the lowest id sets the state.
            foreach (var e in Db.Query(cn, $"SELECT orden_id, etapa_id, estado FROM fabrica_avance WHERE orden_id IN ({ids}) ORDER BY id"))
                estados.TryAdd((Convert.ToInt64(e["orden_id"]), Convert.ToInt64(e["etapa_id"])), Convert.ToString(e["estado"]) ?? "");
            foreach (var r in Db.Query(cn, $"SELECT orden_id, etapa_id, inicio, fin, minutos FROM fabrica_tiempos WHERE orden_id IN ({ids})"))
            {
                var k = (Convert.ToInt64(r["orden_id"]), Convert.ToInt64(r["etapa_id"]));
                // This adds up every turn of the order and operation, from any operator and any
                // date, not only the turns in the range. The total is the denominator of the split
                // above. Open turns count up to t0, and never below zero.
                reales[k] = reales.GetValueOrDefault(k) + (r["fin"] == null
                    ? Math.Max(0, (t0 - Ts(r["inicio"])).TotalMinutes)
                    : Convert.ToDouble(r["minutos"]));
            }
        }
        // This runs after the state and time reads and uses the same ids, so that
        // EstandarOrdenEtapa finds its lines and states already cached.
        Precargar(cn, ordenIds);

        (double? Est, double Medido, string Estado) Datos(long ordenId, long etapaId)
        {
            var k = (ordenId, etapaId);
            // Results are memoized per order and operation, so each standard is computed once no
            // matter how many turns share it.
            if (cache.TryGetValue(k, out var v)) return v;
            var estado = estados.GetValueOrDefault(k) ?? "";
            double? est = null;
            if (estado == "TERMINADA")
            {
                var minutos = EstandarOrdenEtapa(cn, ordenId, etapaId);
                // A standard of 0 stays null, so the turn counts as minutes without a standard and
                // does not lower efficiency.
                if (minutos > 0) est = minutos;
            }
            return cache[k] = (est, reales.GetValueOrDefault(k), estado);
        }

        Turno Anotar(Dictionary<string, object?> r)
        {
            var inicio = Ts(r["inicio"]);
            var fin = r["fin"] != null ? Ts(r["fin"]) : (DateTime?)null;
            // An open turn counts from its start up to t0. A start later than t0 gives 0.
            var mins = fin == null ? Math.Max(0, (t0 - inicio).TotalMinutes) : Convert.ToDouble(r["minutos"]);
            var oId = Convert.ToInt64(r["orden_id"]);
            var eId = Convert.ToInt64(r["etapa_id"]);
            var (est, medido, estado) = Datos(oId, eId);
            // Cost is rounded to whole units per turn, so the operator's total is a sum of rounded
            // values. For example, 45 minutes at 800 per hour gives 600.
            var costo = Math.Round(mins / 60 * Convert.ToDouble(r["costo_hora"]), 0);
            return new(Convert.ToInt64(r["operario_id"]), Convert.ToString(r["operario"]) ?? "", oId,
                Convert.ToInt64(r["numero"]), Convert.ToString(r["cliente"])?.Length > 0
                    ? Convert.ToString(r["cliente"])! : "Local (stock propio)", eId,
                Convert.ToString(r["etapa"]) ?? "", inicio, fin, Math.Round(mins, 1), costo,
                est.HasValue && medido > 0 ? est.Value * mins / medido : null, fin == null ? "Trabajando" : estado);
        }

        // Grouping uses both id and name. Operators are listed by total minutes, highest first,
        // and each operator's turns are listed newest first.
        return filas.Select(Anotar).GroupBy(t => (t.OperarioId, t.Operario)).Select(g => new Operario(
                g.Key.OperarioId, g.Key.Operario,
                g.Sum(t => t.Minutos), g.Sum(t => t.Costo), g.Select(t => t.OrdenId).Distinct().Count(),
                g.Where(t => t.Medido).Sum(t => t.Minutos), g.Where(t => t.Medido).Sum(t => t.Estandar!.Value), g.Where(t => !t.Medido).Sum(t => t.Minutos),
                g.Count(t => t.Largo),
                g.OrderByDescending(t => t.Inicio).ToList()))
            .OrderByDescending(o => o.Minutos).ToList();
    }

    /// <summary>
    /// Estándar y minutos cronometrados de una orden, sumando solo las operaciones
    /// terminadas que tienen estándar. Los turnos abiertos cuentan hasta ahora.
    /// </summary>
    public static (double Estandar, double Minutos) DeOrden(long ordenId, DateTime? ahora = null)
    {
        var t0 = ahora ?? DateTime.Now;
        using var cn = Db.Open();
        double min = 0, estandar = 0;
        // Only operations marked TERMINADA count, and operations without a positive standard are
        // skipped. This keeps the minutes and the standard comparable.
        foreach (var a in Db.Query(cn, "SELECT etapa_id FROM fabrica_avance WHERE orden_id = $o AND estado = $t",
            ("$o", ordenId), ("$t", "TERMINADA")))
        {
            var etapaId = Convert.ToInt64(a["etapa_id"]);
            var est = EstandarOrdenEtapa(cn, ordenId, etapaId);
            if (est <= 0) continue;
            estandar += est;
            // Here all turns of the operation are added, open ones up to t0, with no date range.
            min += Db.Query(cn, "SELECT inicio, fin, minutos FROM fabrica_tiempos WHERE orden_id = $o AND etapa_id = $e",
                    ("$o", ordenId), ("$e", etapaId))
                .Sum(r => r["fin"] != null ? Convert.ToDouble(r["minutos"]) : Math.Max(0, (t0 - Ts(r["inicio"])).TotalMinutes));
        }
        return (estandar, min);
    }

    /// <summary>
    /// Text that cannot be parsed gives DateTime.MinValue.
    /// </summary>
    private static DateTime Ts(object? v)
        => DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
