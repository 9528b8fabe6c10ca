using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// El plan de producción por semanas (MRP II): de los pedidos y el pronóstico al plan por semana, con stock,
/// insumos, capacidad y dinero. El módulo no produce ni compra: propone, y el comprador / el responsable
/// de planta lanzan.
/// </summary>
public static class MrpIIService
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    public const int SemanasPorDefecto = 8;
    /// <summary>Margen antes de la producción para conseguir los insumos que no están en stock.</summary>
    public const int PlazoCompraDias = 7;
    public const int SemanasPronostico = 6;
    public const int VentanaConsumo = 1;

    // ---- Estrategia comercial del producto ------------------------------------------------------------
    // El plan cubre el pedido de cada producto y, aparte, su pronóstico. Los productos “a stock” no viven
    // del pedido: un lote cubre muchas ventas.
    public const string ParaStock = "MTS";       // Make to Stock: fabrica antes, sobre el pronóstico.
    public const string ContraPedido = "MTO";    // Make to Order: solo lo pedido, sin pronóstico ni stock.
    public const string ArmarContraPedido = "ATO"; // Assemble to Order: se arma contra pedido; sus insumos se compran sobre el pronóstico.
    /// <summary>Las opciones que se le muestran al usuario en la ficha del producto.</summary>
    public static readonly (string Codigo, string Nombre, string Detalle)[] Estrategias =
    {
        ("", "Automático", "Lo pedido o el pronóstico (si está encendido), sin mirar el stock del producto."),
        (ParaStock, "Para stock", "Se fabrica antes del pedido: el plan cubre el pronóstico y repone hasta el stock de seguridad (el mínimo del producto), descontando lo que hay libre."),
        (ContraPedido, "Contra pedido", "Se fabrica solo con pedido: el plan es lo pedido, sin pronóstico ni stock."),
        (ArmarContraPedido, "Armar contra pedido", "El producto se arma solo con pedido, pero sus materiales se compran por adelantado según el pronóstico."),
    };

    /// <summary>Lunes (de la fábrica) de la semana que contiene la fecha.</summary>
    public static DateTime Lunes(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    /// <summary>Las n semanas del plan, a partir de la que contiene hoy.</summary>
    public static List<DateTime> Semanas(DateTime hoy, int n = SemanasPorDefecto)
        => Enumerable.Range(0, n).Select(i => Lunes(hoy).AddDays(7 * i)).ToList();

    /// <summary>Índice de la semana que contiene la fecha, o -1 si cae fuera del horizonte.</summary>
    private static int IndiceSemana(IReadOnlyList<DateTime> semanas, DateTime d)
    {
        // Lunes maps Sunday to the Monday six days earlier: ((0 + 6) % 7) = 6 days back, and
        // Monday itself goes 0 days back. This assumes semanas is not empty.
        if (d.Date < semanas[0]) return 0;            // lo vencido cae en la primera semana
        // Both dates are Mondays at midnight, so the difference is a whole number of weeks.
        // Anything past the last week returns -1, and callers skip it.
        int i = (int)((Lunes(d) - semanas[0]).TotalDays / 7);
        return i >= semanas.Count ? -1 : i;
    }

    /// <summary>Todas las estrategias fijadas, por producto (vacía si el producto va con las reglas comunes).</summary>
    public static Dictionary<long, string> EstrategiasDe(SqliteConnection cn)
        => Db.Query(cn, "SELECT producto_id, estrategia FROM fabrica_producto_estrategia WHERE IFNULL(borrado,0) = 0")
             .GroupBy(r => Convert.ToInt64(r["producto_id"]))
             .ToDictionary(g => g.Key, g => Convert.ToString(g.First()["estrategia"]) ?? "");

    /// <summary>Fija la estrategia del producto, o la saca si llega vacía. Texto de error, o null si anduvo.</summary>
    public static string? FijarEstrategia(long productoId, string estrategia)
    {
        // A null strategy is treated like an empty one, which means going back to the common
        // rules.
        estrategia ??= "";
        if (!Estrategias.Any(e => e.Codigo == estrategia)) return "Estrategia desconocida.";
        using var cn = Db.Open();
        string? uuid = Db.Scalar<string>(cn, "SELECT uuid FROM productos WHERE id = $p", ("$p", productoId));
        // A uuid alone cannot tell a product with no uuid from a missing product, so existence is
        // checked with a count.
        if (uuid is null && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE id = $p", ("$p", productoId)) == 0)
            return "El producto no existe.";
        // The key is the uuid, or the id as text. An empty strategy soft-deletes the row, and
        // setting one again revives it through ON CONFLICT.
        string clave = uuid ?? productoId.ToString(Inv);
        if (estrategia.Length == 0)
            Db.Execute(cn, "UPDATE fabrica_producto_estrategia SET borrado = 1, updated_at = datetime('now','localtime') WHERE clave = $c", ("$c", clave));
        else
            Db.Execute(cn, @"INSERT INTO fabrica_producto_estrategia (clave, producto_id, estrategia, usuario_id) VALUES ($c, $p, $e, $u)
                             ON CONFLICT(clave) DO UPDATE SET estrategia = excluded.estrategia, borrado = 0, updated_at = datetime('now','localtime')",
                ("$c", clave), ("$p", productoId), ("$e", estrategia), ("$u", Session.UserId > 0 ? Session.UserId : null));
        return null;
    }

    // ---- Pronóstico: lo que queda libre de los pedidos --------------------------------------------------

    /// <summary>
    /// Del pronóstico de cada semana se van restando los pedidos de la ventana (la propia y la de al lado):
    /// si el cliente ya pidió dos semanas sobre un pronóstico de una, lo que el plan apartaba para venderle
    /// no tiene por qué estar también. Lo que queda son las cajas por encima de lo vendido.
    /// Devuelve el resto (no puede ser negativo).
    /// </summary>
    public static double[] ConsumirPronostico(double[] pronostico, double[] pedido, int ventana = 1)
    {
        // The forecast array is cloned so the caller's array is left untouched. Each order then
        // eats into the copy.
        var resto = (double[])pronostico.Clone();
        for (int i = 0; i < pedido.Length; i++)
        {
            // q is the part of this week's order still to be matched against forecast. Tomar
            // lowers it, and the three passes share it.
            double q = pedido[i];
            void Tomar(int k)
            {
                if (q <= 0 || k < 0 || k >= resto.Length) return;
                var c = Math.Min(q, resto[k]);
                resto[k] -= c;
                q -= c;
            }
            // Example with ventana 1: forecast [10,10,10] and an order of [0,25,0]. The order
            // takes 10 from its own week, then 10 from the week before, then 5 from the week
            // after, which leaves [0,0,5].
            Tomar(i);                                                     // primero la misma semana
            for (int d = 1; d <= ventana; d++) Tomar(i - d);              // y desde la anterior hacia atrás
            for (int d = 1; d <= ventana; d++) Tomar(i + d);              // y desde la siguiente hacia adelante
        }
        // Orders larger than the whole window only drive q to zero, never the forecast below zero.
        // The Max and the 4-decimal round remove floating residue.
        return resto.Select(x => Math.Round(Math.Max(0, x), 4)).ToArray();
    }

    /// <summary>
    /// El pronóstico por semana en unidades enteras: cada semana recibe lo que sube el acumulado
    /// redondeado hacia arriba, así el total no se pierde en redondeos.
    /// </summary>
    public static double[] Repartir(double[] semanas)
    {
        var r = new double[semanas.Length];
        double prometido = 0;
        for (int i = 0; i < semanas.Length; i++)
        {
            // The 1e-9 keeps an accumulated sum such as 2.0000000001 from rounding up to 3. Each
            // week gets the step in the rounded-up running total.
            double antes = Math.Ceiling(prometido - 1e-9);
            prometido += semanas[i];
            // Example: [0.4, 0.4, 0.4] gives running totals 0.4, 0.8, 1.2, which ceil to 1, 1, 2,
            // so the weeks get [1, 0, 1]. The sum, 2, always equals the ceiling of the total.
            r[i] = Math.Ceiling(prometido - 1e-9) - antes;
        }
        return r;
    }

    // ---- El plan por semana — MRP ---------------------------------------------------------------------

    /// <summary>El plan propuesto de cada producto semana por semana, con la proyección de su stock.</summary>
    public static List<FilaPlan> PlanMaestro(DateTime hoy, long sucursalId, int n = SemanasPorDefecto, bool conPronostico = true)
    {
        var semanas = Semanas(hoy, n);
        DateTime fin = semanas[^1].AddDays(6);
        using var cn = Db.Open();
        var estrategia = EstrategiasDe(cn);

        // Gets the product's week array, creating a zeroed one of length n on first use. Touching
        // a product this way is also what puts it into the plan.
        double[] D(Dictionary<long, double[]> dic, long id) => dic.TryGetValue(id, out var a) ? a : dic[id] = new double[n];

        // Demanda: de los pedidos pendientes y terminados del horizonte y, aparte, de las ventas habituales.
        var pedidos = new Dictionary<long, double[]>();
        // pedidosPura keeps every order line, including stock replenishment. It feeds Ordenado,
        // which PorLanzar subtracts, so orders already launched are not launched twice.
        var pedidosPura = new Dictionary<long, double[]>(); // solo lo que está en la orden, sin la mezcla del pronóstico
        foreach (var r in Db.Query(cn, @"SELECT substr(o.fecha,1,10) AS f, o.estado, o.cliente_id, d.producto_id, d.cantidad_pedida FROM produccion_ordenes o
                                           JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                          WHERE IFNULL(o.borrado,0) = 0 AND o.estado IN ('PENDIENTE','TERMINADO')
                                            AND substr(o.fecha,1,10) <= $h AND (o.estado = 'PENDIENTE' OR substr(o.fecha,1,10) >= $d)",
            ("$d", semanas[0].ToString("yyyy-MM-dd", Inv)), ("$h", fin.ToString("yyyy-MM-dd", Inv))))
        {
            // Overdue pending orders fall into week 0 through IndiceSemana. Finished ones are only
            // read from the first Monday onward.
            int s = IndiceSemana(semanas, DateTime.ParseExact(Convert.ToString(r["f"])!, "yyyy-MM-dd", Inv));
            if (s < 0) continue;
            long p = Convert.ToInt64(r["producto_id"]);
            double q = Convert.ToDouble(r["cantidad_pedida"]);
            // Una orden sin cliente de un producto para stock es reposición, no demanda.
            if (estrategia.GetValueOrDefault(p) != ParaStock || r["cliente_id"] is not null)
                D(pedidos, p)[s] += q;
            // This is added even when the line above skipped the demand, so a clientless MTS order
            // counts as already ordered but not as demand.
            D(pedidosPura, p)[s] += q;
        }

        // Ventas habituales: la necesidad diaria de producción de los días que todavía no tienen orden.
        for (var dia = hoy.Date; dia <= fin; dia = dia.AddDays(1))
        {
            // A day that already has any order that is not cancelled is skipped, because its
            // demand is already in the orders read above.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM produccion_ordenes WHERE IFNULL(borrado,0) = 0 AND estado <> 'ANULADO' AND substr(fecha,1,10) = $d",
                    ("$d", dia.ToString("yyyy-MM-dd", Inv))) > 0) continue;
            int s = IndiceSemana(semanas, dia);
            if (s < 0) continue;
            try
            {
                foreach (var w in ProduccionService.NecesidadDia(dia, sucursalId).Item1)
                    D(pedidos, w.ProductoId)[s] += w.Cantidad;
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("MrpII.Habituales", ex);
                // The first failure stops the loop, so the remaining days add no usual demand. The
                // error is only logged, and the plan is still built.
                break;
            }
        }

        // Pronóstico: solo si está encendido, para los productos a stock (MTS); nunca para los contra pedido.
        var pronostico = new Dictionary<long, PronosticoService.Resultado>();
        // The forecast is asked for with the set of MTS products. Contra-pedido products are
        // dropped again here, and so are those whose forecast is zero or less in every week.
        if (conPronostico)
            foreach (var (pid, p) in PronosticoService.Calcular(cn, semanas[0], n,
                         estrategia.Where(k => k.Value == ParaStock).Select(k => k.Key).ToHashSet()))
            {
                if (estrategia.GetValueOrDefault(pid) == ContraPedido || p.Semanas.All(x => x <= 0)) continue;
                pronostico[pid] = p;
            }
        // Products with only a forecast get a zeroed order array here, so the loop below reaches
        // them.
        foreach (var pid in pronostico.Keys) D(pedidos, pid);
        // Los productos para stock entran al plan aunque no tengan pedido ni pronóstico.
        foreach (var pid in estrategia.Where(k => k.Value == ParaStock).Select(k => k.Key)) D(pedidos, pid);

        // El plan fijado a mano pisa al de las reglas.
        var fijadoRaw = Db.Query(cn, "SELECT producto_id, semana, cantidad FROM fabrica_plan_maestro WHERE IFNULL(borrado,0) = 0 AND semana BETWEEN $d AND $h",
            ("$d", semanas[0].ToString("yyyy-MM-dd", Inv)), ("$h", semanas[^1].ToString("yyyy-MM-dd", Inv)))
            .Select(r => (pid: Convert.ToInt64(r["producto_id"]), s: IndiceSemana(semanas, DateTime.ParseExact(Convert.ToString(r["semana"])!, "yyyy-MM-dd", Inv)), cant: Convert.ToDouble(r["cantidad"])))
            .Where(x => x.s >= 0).ToList();
        // Manually fixed products are included even when they have no demand, so the fixed
        // quantity is shown.
        foreach (var f in fijadoRaw) D(pedidos, f.pid);

        // Stock libre: solo hace falta si hay productos para stock.
        var libre = estrategia.Any(k => k.Value == ParaStock)
            ? InventarioIndustriaService.Disponibles(sucursalId, hoy).ToDictionary(d => d.ProductoId, d => d.Libre)
            : new Dictionary<long, double>();

        var filas = new List<FilaPlan>();
        foreach (var (pid, pedido) in pedidos)
        {
            // One query per product. A product missing from productos is dropped silently at the
            // next line.
            var r = Db.Query(cn, @"SELECT p.codigo, p.nombre, IFNULL(p.stock_minimo,0) AS minimo, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                        FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p", ("$p", pid)).FirstOrDefault();
            if (r is null) continue;
            string est = estrategia.GetValueOrDefault(pid) ?? "";
            var pr = pronostico.GetValueOrDefault(pid);
            var pron = pr is not null ? Repartir(pr.Semanas) : new double[n];
            // The order array is consumed with the default window of 1, not with VentanaConsumo.
            var resto = ConsumirPronostico(pron, pedido);
            var ordenado = pedidosPura.TryGetValue(pid, out var o) ? o : new double[n];
            // ATO: el pronóstico no entra a la necesidad; va aparte, solo para abastecer sus materiales.
            var demanda = est == ArmarContraPedido ? (double[])pedido.Clone() : pedido.Select((x, s) => x + resto[s]).ToArray();
            var anticipo = est == ArmarContraPedido ? resto : new double[n];
            // A fixed week replaces the calculated quantity outright, even if it is lower than the
            // demand.
            var plan = (double[])demanda.Clone();                       // lo que el plan cubre, fijado o no
            var fijado = new bool[n];
            foreach (var f in fijadoRaw.Where(f => f.pid == pid)) { plan[f.s] = f.cant; fijado[f.s] = true; }
            var seguridad = Convert.ToDouble(r["minimo"]);
            var libreProd = libre.GetValueOrDefault(pid);
            var proyectado = new double[n];
            if (est == ParaStock)
            {
                // El stock de seguridad de la ficha (el mínimo que el sistema ya maneja): el plan de un
                // producto para stock se estira hasta ahí si el libre y el pronóstico no alcanzan.
                double stock = libreProd;
                for (int s = 0; s < n; s++)
                {
                    // The plan tops the stock up to the safety level after meeting demand. It
                    // never goes below what is already ordered. Example: safety 10, demand 5,
                    // stock 8 gives ceil(10 + 5 - 8) = 7, and the projected stock ends at 10.
                    if (!fijado[s]) plan[s] = Math.Max(ordenado[s], Math.Max(0, Math.Ceiling(seguridad + demanda[s] - stock - 1e-9)));
                    // The projected stock carries over to the next week, fixed weeks included.
                    // Only MTS products get a projection; the others keep zeros.
                    stock += plan[s] - demanda[s];
                    proyectado[s] = Math.Round(stock, 3);
                }
            }
            filas.Add(new FilaPlan
            {
                ProductoId = pid, Codigo = Convert.ToString(r["codigo"]) ?? "", Nombre = Convert.ToString(r["nombre"]) ?? "",
                Unidad = Convert.ToString(r["unidad"]) ?? "",
                Estrategia = est,
                Demanda = demanda.Select(x => Math.Round(x, 3)).ToArray(),
                Pedido = pedido.Select(x => Math.Round(x, 3)).ToArray(),
                PronosticoRestante = resto, Ordenado = ordenado,
                Plan = plan, Fijado = fijado, Anticipo = anticipo,
                StockLibre = libreProd, StockSeguridad = seguridad,
                Proyectado = proyectado,
                Pronostico = pr is not null ? Math.Round(pr.PromedioSemanal, 2) : 0,
                PronosticoSemanas = pron,
                MetodoPronostico = pr?.Metodo ?? "",
                ErrorPronostico = pr?.ErrorPct,
                PronosticoInfo = pr,
            });
        }
        // MTS rows are kept even when every week is zero, so their stock and safety level stay
        // visible.
        return filas.Where(r => r.Plan.Any(x => x > 0) || r.Demanda.Any(x => x > 0) || r.Anticipo.Any(x => x > 0) || r.EsParaStock)
                    .OrderBy(r => r.Nombre).ToList();
    }

    /// <summary>Fija la cantidad de un producto en una semana, o la borra (<paramref name="cantidad"/> nula).</summary>
    public static string? Fijar(long productoId, DateTime semana, double? cantidad)
    {
        // A null quantity passes this check and means delete.
        if (cantidad is < 0) return "La cantidad no puede ser negativa.";
        using var cn = Db.Open();
        string s = Lunes(semana).ToString("yyyy-MM-dd", Inv);
        // La clave ata el plan al producto y a la semana (producto ⇄ programación).
        string clave = (Db.Scalar<string>(cn, "SELECT uuid FROM productos WHERE id = $p", ("$p", productoId)) ?? productoId.ToString(Inv)) + ":" + s;
        if (cantidad is null)
        {
            // This is a real delete, unlike the soft delete used for strategies. The week then
            // goes back to the calculated plan.
            Db.Execute(cn, "DELETE FROM fabrica_plan_maestro WHERE clave = $c", ("$c", clave));
            return null;
        }
        Db.Execute(cn, @"INSERT INTO fabrica_plan_maestro (clave, producto_id, semana, cantidad, usuario_id) VALUES ($c, $p, $s, $q, $u)
                         ON CONFLICT(clave) DO UPDATE SET cantidad = excluded.cantidad, usuario_id = excluded.usuario_id, updated_at = datetime('now','localtime'), borrado = 0",
            ("$c", clave), ("$p", productoId), ("$s", s), ("$q", Math.Round(cantidad.Value, 3)),
            ("$u", Session.UserId > 0 ? Session.UserId : null));
        return null;
    }

    /// <summary>
    /// El botón "lanzar la semana": una orden por producto por la necesidad de producción de esa semana
    /// —descontado lo ya ordenado—. Devuelve (órdenes creadas, error).
    /// </summary>
    public static (int creadas, string? error) LanzarSemana(DateTime hoy, int semana, long sucursalId, bool conPronostico = true)
    {
        // The plan here always spans SemanasPorDefecto weeks, whatever horizon the screen shows.
        var semanas = Semanas(hoy);
        if (semana < 0 || semana >= semanas.Count) return (0, "Semana fuera del plan.");
        // A week that started in the past is launched with today's date instead of its Monday.
        DateTime fecha = semanas[semana] < hoy.Date ? hoy.Date : semanas[semana];
        int creadas = 0;
        // The plan is recalculated here, so PorLanzar reflects the orders that exist at this
        // moment.
        foreach (var f in PlanMaestro(hoy, sucursalId, conPronostico: conPronostico).Where(f => f.PorLanzar(semana) > 0))
        {
            var (_, _, error) = ProduccionService.CrearOrden(0, fecha, new[] { (f.ProductoId, f.PorLanzar(semana)) },
                "Plan maestro (MRP II) · semana del " + semanas[semana].ToString("dd-MM"));
            // Stops at the first error. Orders already created stay in place, and their number is
            // returned with the error.
            if (error is not null) return (creadas, error);
            creadas++;
        }
        return (creadas, null);
    }

    // ---- Explosión MRP (BOM) ---------------------------------------------------------------------------
    // La necesidad bruta de un insumo sale de desenvolver las recetas hacia abajo, siguiendo los
    // sub-ensamblados.

    /// <summary>
    /// El plan por semana aplanado a los insumos que cada producto necesita en cada una de ellas — la
    /// misma explosión que usa la pantalla de producción —, sumando la producción anticipada de los ATO.
    /// </summary>
    private static Dictionary<long, (NecesidadInsumo unitario, double[] porSemana)> Explosion(SqliteConnection cn, List<FilaPlan> plan, int n, long sucursalId)
    {
        var t = new Dictionary<long, (NecesidadInsumo unitario, double[] porSemana)>();
        for (int s = 0; s < n; s++)
        {
            // ATO anticipo is added to the plan only for materials, so its components are bought
            // without the product being launched. The length check covers rows whose Anticipo is
            // shorter than n.
            var prods = plan.Select(f => (f.ProductoId, cant: f.Plan[s] + (f.Anticipo.Length > s ? f.Anticipo[s] : 0)))
                            .Where(x => x.cant > 0).Select(x => (x.ProductoId, x.cant)).ToList();
            if (prods.Count == 0) continue;
            // Toda la jerarquía, los sub-ensamblados incluidos.
            foreach (var e in ProduccionService.InsumosPara(cn, prods, sucursalId, out _))
            {
                // Keeps the first NecesidadInsumo seen as the unit data, including stock and
                // ControlaStock. Later weeks only add to the quantity.
                if (!t.TryGetValue(e.InsumoId, out var slot)) t[e.InsumoId] = slot = (e, new double[n]);
                slot.porSemana[s] += e.Necesario;
            }
        }
        return t;
    }

    /// <summary>El informe de materiales semana por semana: bruta, recepciones, proyectado y pedir.</summary>
    public static List<FilaMaterial> Materiales(DateTime hoy, long sucursalId, int n = SemanasPorDefecto, bool conPronostico = true)
    {
        var semanas = Semanas(hoy, n);
        var plan = PlanMaestro(hoy, sucursalId, n, conPronostico);
        using var cn = Db.Open();
        var total = Explosion(cn, plan, n, sucursalId);
        var recepciones = OrdenesCompraService.Recepciones(cn); // (producto, fecha, cantidad)
        var plazos = AbastecimientoService.Plazos().ToDictionary(p => p.Proveedor.ToLowerInvariant(), p => p.DiasMediana);
        var lista = new List<FilaMaterial>();
        foreach (var (id, (unit, bruta)) in total)
        {
            // Inputs that do not control stock are left out of the report entirely.
            if (!unit.ControlaStock) continue;
            double minimo = Db.Scalar<double>(cn, "SELECT IFNULL(stock_minimo,0) FROM productos WHERE id = $p", ("$p", id));
            var recepA = new double[n];
            foreach (var r in recepciones.Where(r => r.ProductoId == id))
            {
                int s = IndiceSemana(semanas, r.Cuando);
                if (s >= 0) recepA[s] += r.Cantidad;
            }
            var proyectado = new double[n]; var pedir = new double[n];
            double p = unit.Stock;
            // Las compras caen un plazo antes de su semana: se juega con el plazo del último proveedor.
            string prov = AbastecimientoService.UltimoProveedor(cn, id).Trim().ToLowerInvariant();
            // The lead time in days becomes whole weeks, rounded up. Example: 10 days gives
            // ceil(10/7) = 2 weeks. With no last supplier, or no known median for it,
            // PlazoCompraDias (7) gives 1 week. A known median below 1 day is raised to 1.
            int margenSem = (int)Math.Ceiling((prov.Length > 0 && plazos.TryGetValue(prov, out var dias) ? Math.Max(1, dias) : PlazoCompraDias) / 7.0);
            for (int s = 0; s < n; s++)
            {
                // Receipts are booked in their week, and receipts dated before the first week fall
                // into week 0.
                p += recepA[s] - bruta[s];
                proyectado[s] = Math.Round(p, 3);
                if (p < minimo)
                {
                    double f = Math.Round(minimo - p, 3);
                    // The purchase is moved margenSem weeks earlier. Shortfalls closer than the
                    // lead time pile up in week 0.
                    pedir[Math.Max(0, s - margenSem)] += f; // se pide con el plazo de anticipación
                    // The projection is raised back to the minimum, so later weeks only order
                    // their own new shortfall. proyectado keeps the value from before the
                    // purchase.
                    p += f;
                }
            }
            lista.Add(new FilaMaterial
            {
                InsumoId = id, Nombre = unit.Nombre, Unidad = unit.Unidad, StockHoy = unit.Stock, Minimo = minimo,
                Bruta = bruta.Select(x => Math.Round(x, 3)).ToArray(), Recepciones = recepA,
                Proyectado = proyectado, Pedir = pedir.Select(x => Math.Round(x, 3)).ToArray(),
                CostoUnit = MermasService.CostoUnitario(cn, id),
            });
        }
        // Materials that run short first come first, and those never short go last.
        return lista.OrderBy(f => f.PrimeraFalta < 0 ? int.MaxValue : f.PrimeraFalta).ThenBy(f => f.Nombre).ToList();
    }

    // ---- Capacidad ------------------------------------------------------------------------------------

    /// <summary>
    /// La necesidad de cada centro por semana, contra lo que tiene para dar. El tiempo de preparación
    /// va una vez por semana y producto en cada etapa en que el producto se fabrica esa semana.
    /// </summary>
    public static List<FilaCapacidad> Capacidad(DateTime hoy, long sucursalId, int n = SemanasPorDefecto, bool conPronostico = true)
    {
        var plan = PlanMaestro(hoy, sucursalId, n, conPronostico);
        using var cn = Db.Open();
        var etapas = FabricaService.Etapas(cn);
        var etCentro = IndustriaService.CentroDeEtapas(cn);
        // External centres are dropped, so their stages carry no load.
        var centros = IndustriaService.Centros(cn).Where(c => !c.EsExterno).ToDictionary(c => c.Id);
        var req = centros.Keys.ToDictionary(k => k, _ => new double[n]);
        foreach (var f in plan)
        {
            var ets = PerfilesFabricaService.PerfilDeProducto(cn, f.ProductoId) is long prf
                ? PerfilesFabricaService.EtapasDePerfil(cn, prf, etapas) : etapas;
            foreach (var e in ets)
            {
                // Stages with no centre, or with an external one, are skipped.
                if (!etCentro.TryGetValue(e.Id, out long cid) || !req.ContainsKey(cid)) continue;
                double minUnit = RendimientoService.MinutosPorUnidad(cn, e.Id, f.ProductoId);
                double minPrep = RendimientoService.MinutosPreparacion(cn, e.Id);
                for (int s = 0; s < n; s++)
                    req[cid][s] += (f.Plan[s] * minUnit + (f.Plan[s] > 0 ? minPrep : 0)) / 60.0;
            }
        }
        return centros.Values
            .Select(c => new FilaCapacidad(c.Nombre, c.Color, req[c.Id].Select(x => Math.Round(x, 1)).ToArray(), c.HorasSemana))
            .Where(c => c.Requerido.Any(x => x > 0))
            .OrderByDescending(c => Enumerable.Range(0, n).Max(c.Uso))
            .ToList();
    }

    /// <summary>Una fila de la tabla de capacidad, con su carga por semana.</summary>
    public sealed record FilaCapacidad(string Centro, string Color, double[] Requerido, double CapacidadSemana)
    {
        /// <summary>
        /// Percent of weekly hours. A centre with no hours reports 0 even when it has load.
        /// </summary>
        public double Uso(int s) => CapacidadSemana > 0 ? Requerido[s] / CapacidadSemana * 100 : 0;
    }

    /// <summary>
    /// El ritmo con que hay que salir de cada línea para cumplir el plan: el takt (lo que el mercado
    /// consume de ella por semana), el ciclo (el cuello de su cadena de etapas) y la carga. Lo que no
    /// alcanza es donde hay que tocar. Alcanza cuando el ciclo no pasa del takt.
    /// </summary>
    public static List<RitmoLinea> Ritmo(DateTime hoy, long sucursalId, bool conPronostico = true, int semanas = 4)
    {
        var plan = PlanMaestro(hoy, sucursalId, conPronostico: conPronostico);
        using var cn = Db.Open();
        var tap = FabricaService.Etapas(cn);
        var perfiles = PerfilesFabricaService.Perfiles(cn).ToDictionary(p => p.Id);
        var centroDe = IndustriaService.CentroDeEtapas(cn);
        var centros = IndustriaService.Centros(cn).ToDictionary(c => c.Id);
        // El promedio del plan en las primeras semanas: es lo que el mercado consume de cada producto.
        var porLinea = new Dictionary<long, List<(long pid, double unidades)>>();
        foreach (var f in plan)
        {
            // Always divides by the full number of weeks, even if the plan is shorter. Products
            // with no plan in those weeks are left out of the rhythm.
            double prom = Enumerable.Take(f.Plan, semanas).Sum() / semanas;
            if (prom <= 0) continue;
            // Products with no profile are grouped under 0, which uses every stage.
            long linea = PerfilesFabricaService.PerfilDeProducto(cn, f.ProductoId) ?? 0;
            (porLinea.TryGetValue(linea, out var l) ? l : porLinea[linea] = new()).Add((f.ProductoId, prom));
        }
        var lineas = new List<RitmoLinea>();
        foreach (var (perfilId, prods) in porLinea)
        {
            var ets = perfilId != 0 && perfiles.ContainsKey(perfilId) ? PerfilesFabricaService.EtapasDePerfil(cn, perfilId, tap) : tap;
            double unidades = prods.Sum(x => x.unidades);
            var cadena = ets.Where(e => !(centroDe.TryGetValue(e.Id, out long c) && centros.TryGetValue(c, out var cc) && cc.EsExterno)).ToList();
            // The available minutes are the smallest weekly capacity in the chain. Stages with no
            // centre or no hours are ignored, and 0 means there is no takt.
            double minutos = cadena.Select(e => centroDe.TryGetValue(e.Id, out long c) && centros.TryGetValue(c, out var cc) ? cc.HorasSemana * 60 : 0)
                          .Where(m => m > 0).DefaultIfEmpty(0).Min();
            var etapas = cadena.Select(e =>
            {
                double prep = RendimientoService.MinutosPreparacion(cn, e.Id);
                // Setup is added once per product and then averaged over the line's units.
                // Example: two products at 50 units each, 2 min/unit and 30 min setup, give (130 +
                // 130) / 100 = 2.6 min/unit.
                double porUnidad = prods.Sum(x => x.unidades * RendimientoService.MinutosPorUnidad(cn, e.Id, x.pid) + prep) / unidades;
                return new EtapaRitmo(e.Nombre, e.Color, Math.Round(porUnidad, 2));
            }).Where(e => e.MinPorUnidad > 0).ToList();
            var (nom, col) = perfilId != 0 && perfiles.TryGetValue(perfilId, out var pf) ? (pf.Nombre, pf.Color) : ("Sin perfil (todas las etapas)", "#7F8C8D");
            lineas.Add(new RitmoLinea(nom, col, Math.Round(unidades, 1), minutos, etapas));
        }
        // Lines that fall short come first, then the highest load.
        return lineas.OrderBy(r => r.Alcanza).ThenByDescending(r => r.Carga ?? 0).ToList();
    }

    public sealed record RitmoLinea(string Linea, string Color, double UnidadesSemana, double MinDisponibles, IReadOnlyList<EtapaRitmo> Etapas)
    {
        /// <summary>
        /// Example: 2400 min over 120 units gives a takt of 20 min/unit. It is null when there are
        /// no units or no minutes.
        /// </summary>
        public double? Takt => UnidadesSemana > 0 && MinDisponibles > 0 ? MinDisponibles / UnidadesSemana : null;
        public EtapaRitmo? Cuello => Etapas.Count > 0 ? Etapas.MaxBy(e => e.MinPorUnidad) : null;
        public double Ciclo => Cuello?.MinPorUnidad ?? 0;
        /// <summary>
        /// With no takt the line counts as reaching it. The 1e-9 absorbs rounding when the cycle
        /// equals the takt.
        /// </summary>
        public bool Alcanza => Takt is double t ? Ciclo <= t + 1e-9 : true;
        public double? Carga => Takt is double t and > 0 ? Ciclo / t * 100 : null;
    }
    public sealed record EtapaRitmo(string Etapa, string Color, double MinPorUnidad);

    // ---- Costo y venta del plan -----------------------------------------------------------------------

    /// <summary>Costo y venta del plan por semana: materiales, mano de obra, máquina, compras de insumos y venta neta.</summary>
    public static List<SemanaFinanzas> Finanzas(DateTime hoy, long sucursalId, int n = SemanasPorDefecto, bool conPronostico = true)
    {
        var semanas = Semanas(hoy, n);
        var plan = PlanMaestro(hoy, sucursalId, n, conPronostico);
        var material = Materiales(hoy, sucursalId, n, conPronostico);
        using var cn = Db.Open();
        double tarifa = CostoEstandarService.TarifaEstandar(cn);
        var tap = FabricaService.Etapas(cn);
        var etCentro = IndustriaService.CentroDeEtapas(cn);
        var centros = IndustriaService.Centros(cn).ToDictionary(c => c.Id);
        // The default of 0.19 applies only when the row exists and its column is null. With no row
        // the scalar default is used.
        double iva = Db.Scalar<double>(cn, "SELECT IFNULL(iva, 0.19) FROM config_empresa WHERE id = 1");
        // A rate stored as a percent is converted to a fraction, so 19 becomes 0.19.
        if (iva > 1) iva /= 100;
        var resultado = new List<SemanaFinanzas>();
        for (int s = 0; s < n; s++)
        {
            // Purchases use the Pedir weeks, which are already moved forward by the lead time, so
            // they fall before the production they supply.
            double compras = material.Sum(m => m.Pedir[s] * m.CostoUnit);
            double mats = 0, mo = 0, maq = 0, vta = 0;
            foreach (var f in plan.Where(f => f.Plan[s] > 0))
            {
                // The material cost is the product's own unit cost, not the exploded inputs.
                mats += f.Plan[s] * MermasService.CostoUnitario(cn, f.ProductoId);
                var ets = PerfilesFabricaService.PerfilDeProducto(cn, f.ProductoId) is long prf
                    ? PerfilesFabricaService.EtapasDePerfil(cn, prf, tap) : tap;
                foreach (var e in ets)
                {
                    // Unlike Capacidad, this counts setup for every stage, external centres
                    // included, and labour is charged for all of it. Only machine cost skips
                    // external centres.
                    double horas = (f.Plan[s] * RendimientoService.MinutosPorUnidad(cn, e.Id, f.ProductoId)
                                  + RendimientoService.MinutosPreparacion(cn, e.Id)) / 60.0;
                    mo += horas * tarifa;
                    if (etCentro.TryGetValue(e.Id, out long cid) && centros.TryGetValue(cid, out var c))
                        maq += c.EsExterno ? 0 : horas * c.CostoHora;
                }
                // The sale price is divided by 1 + VAT so the sales figure is net of tax. Example:
                // 119 with 0.19 gives 100.
                vta += f.Plan[s] * Db.Scalar<double>(cn, "SELECT IFNULL(precio_venta,0) FROM productos WHERE id = $p", ("$p", f.ProductoId)) / (1 + iva);
            }
            resultado.Add(new SemanaFinanzas(semanas[s], Math.Round(mats, 0), Math.Round(mo, 0), Math.Round(maq, 0), Math.Round(compras, 0), Math.Round(vta, 0)));
        }
        return resultado;
    }

    /// <summary>Los totales del plan por semana.</summary>
    public sealed record SemanaFinanzas(DateTime Semana, double Materiales, double ManoObra, double Maquina, double Compras, double Venta)
    {
        public double Costo => Materiales + ManoObra + Maquina;
        public double Margen => Venta - Costo;
    }

    // ---- Una fila de cada tabla -----------------------------------------------------------------------

    /// <summary>Un producto del plan: la necesidad de cada semana y como se llega a ella.</summary>
    public sealed class FilaPlan
    {
        public long ProductoId { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string Unidad { get; init; } = "";
        public string Estrategia { get; init; } = "";
        public double[] Demanda { get; init; } = Array.Empty<double>();   // pedido + pronóstico, antes de mirar lo ordenado
        public double[] Pedido { get; init; } = Array.Empty<double>();
        public double[] PronosticoRestante { get; init; } = Array.Empty<double>();
        public double[] Ordenado { get; init; } = Array.Empty<double>();
        public double[] Plan { get; init; } = Array.Empty<double>();
        /// <summary>Qué semanas las fijó una persona (no se recalculan).</summary>
        public bool[] Fijado { get; init; } = Array.Empty<bool>();
        /// <summary>Producción anticipada para abastecer materiales: un ATO se arma recién cuando entra el
        /// pedido, pero sus insumos se compran sobre el pronóstico. Esto suma a la necesidad de sus
        /// insumos; no es producción a lanzar.</summary>
        public double[] Anticipo { get; init; } = Array.Empty<double>();
        public double[] Proyectado { get; init; } = Array.Empty<double>();
        /// <summary>El producto a stock: stock libre hoy, seguridad de la ficha y pronóstico promedio.</summary>
        public double StockLibre { get; init; }
        public double StockSeguridad { get; init; }
        public double Pronostico { get; init; }
        /// <summary>Su pronóstico, semana por semana, repartido en unidades enteras.</summary>
        public double[] PronosticoSemanas { get; init; } = Array.Empty<double>();
        public string MetodoPronostico { get; init; } = "";
        public double? ErrorPronostico { get; init; }
        /// <summary>El cálculo del pronóstico detrás de la fila; null si el producto no tiene pronóstico.</summary>
        public PronosticoService.Resultado? PronosticoInfo { get; init; }
        public bool EsParaStock => Estrategia == MrpIIService.ParaStock;
        /// <summary>Unidades a mandar a fabricar en una semana: el plan menos lo ya ordenado.</summary>
        public double PorLanzar(int s) => Math.Max(0, Math.Round(Plan[s] - Ordenado[s], 3));
    }

    /// <summary>Un material con sus cantidades por semana y la proyección de su stock.</summary>
    public sealed class FilaMaterial
    {
        public long InsumoId { get; init; }
        public string Nombre { get; init; } = "";
        public string Unidad { get; init; } = "";
        public double StockHoy { get; init; }
        public double Minimo { get; init; }
        public double[] Bruta { get; init; } = Array.Empty<double>();
        public double[] Recepciones { get; init; } = Array.Empty<double>();
        public double[] Proyectado { get; init; } = Array.Empty<double>();
        public double[] Pedir { get; init; } = Array.Empty<double>();
        public double CostoUnit { get; init; }
        /// <summary>La semana en que el stock proyectado queda negativo, o -1 si el plan lo cubre.</summary>
        public int PrimeraFalta => Array.FindIndex(Proyectado, x => x < 0);
    }
}
