using System.Globalization;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

/// <summary>El plazo de cada proveedor se aprende de los pedidos que ya se recibieron: con sus fechas sale el plazo
/// real y cuánto suele cumplir. Con eso se calcula qué reponer, cuánto pedir y qué contar.</summary>
public static class AbastecimientoService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>El plazo cuando no hay pedidos recibidos del proveedor que digan otra cosa.</summary>
    public const int PlazoPorDefecto = 7;
    /// <summary>z = 1,65 deja en el stock apenas un 5% de probabilidad de quedarse vacío antes del reabastecimiento.</summary>
    public const double Z95 = 1.65;

    /// <summary>Movimientos de salida que no son consumo: traslados, ajustes, auditorías, conteos y stock inicial.</summary>
    private const string SqlNoEsConsumo = @"(upper(m.tipo) LIKE '%TRASL%' OR upper(m.tipo) LIKE '%TRASP%' OR upper(m.tipo) LIKE '%AJUSTE%'
                                             OR upper(m.tipo) LIKE '%AUDITOR%' OR upper(m.tipo) LIKE '%CONTEO%' OR upper(m.tipo) = 'STOCK INICIAL')";

    /// <summary>Días que <b>realmente</b> tarda cada proveedor en traer mercadería, y qué tan seguido cumple en plazo.
    /// Se calcula sobre las órdenes de compra ya recibidas, comparando la fecha prometida contra la de recepción.</summary>
    public sealed record PlazoProveedor(string Proveedor, double DiasMediana, int Pedidos, double? PctATiempo);

    public static List<PlazoProveedor> Plazos()
    {
        using var cn = Db.Open();
        // Por proveedor cuentan las últimas 10 órdenes recibidas.
        var filas = Db.Query(cn, @"SELECT proveedor, enviada_en, recibida_en, para_fecha FROM fabrica_oc
                               WHERE estado = 'RECIBIDA' AND enviada_en IS NOT NULL AND recibida_en IS NOT NULL AND IFNULL(borrado,0) = 0
                               ORDER BY recibida_en DESC");
        return filas.GroupBy(r => (Convert.ToString(r["proveedor"]) ?? "").Trim())
            .Where(g => g.Key.Length > 0)
            .Select(g =>
            {
                // Take(10) is applied before rows with unreadable dates are dropped, so a supplier
                // may have fewer than 10 usable orders.
                var d = g.Take(10).Select(r => (envio: Fecha(r["enviada_en"]), recibo: Fecha(r["recibida_en"]), prometido: Fecha(r["para_fecha"])))
                    .Where(x => x.envio != null && x.recibo != null).ToList();
                // A reception dated before its sending counts as 0 days, so a negative lead time
                // is never used.
                var plazos = d.Select(x => Math.Max(0, (x.recibo!.Value - x.envio!.Value).TotalDays)).OrderBy(x => x).ToList();
                // Median of the sorted lead times. For example, 3, 5, 8, 10 gives (5 + 8)/2 = 6.5
                // days. An empty list gives 0, but such suppliers are dropped later because
                // Pedidos is 0.
                double mediana = plazos.Count == 0 ? 0 : plazos.Count % 2 == 1 ? plazos[plazos.Count / 2] : (plazos[plazos.Count / 2 - 1] + plazos[plazos.Count / 2]) / 2;
                var conProm = d.Where(x => x.prometido != null).ToList();
                return new PlazoProveedor(g.Key, Math.Round(mediana, 1), d.Count,
                    conProm.Count == 0 ? null : conProm.Count(x => x.recibo!.Value.Date <= x.prometido!.Value.Date) * 100.0 / conProm.Count);
            })
            .Where(p => p.Pedidos > 0).OrderBy(p => p.Proveedor).ToList();
    }

    /// <summary>Días de un proveedor, también por nombre — para las pantallas que solo tienen el nombre (el pedido).</summary>
    public static double? DiasDe(string proveedor)
        => string.IsNullOrWhiteSpace(proveedor) ? null : Plazos().FirstOrDefault(p => string.Equals(p.Proveedor, proveedor.Trim(), StringComparison.OrdinalIgnoreCase))?.DiasMediana;

    /// <summary>
    /// Parses with the invariant culture. Any value it cannot parse, including null, gives null.
    /// </summary>
    private static DateTime? Fecha(object? v)
        => DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var f) ? f : null;

    /// <summary>Lo último que se nos cobró — la mejor pista de qué proveedor sacarle la mercadería si se agota.</summary>
    public static string UltimoProveedor(Microsoft.Data.Sqlite.SqliteConnection cn, long productoId)
        => Db.Scalar<string>(cn, @"SELECT f.razon_social_prov FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
                                 WHERE COALESCE(d.producto_id_conciliado, d.producto_id) = $p AND f.pago <> 'ANULADO'
                                 ORDER BY f.fecha DESC, f.id DESC LIMIT 1", ("$p", productoId)) ?? "";

    public sealed record Sugerencia(long ProductoId, string Codigo, string Nombre, string Unidad, double Stock,
        double MinimoActual, double ConsumoDiario, double DesvioDiario, string Proveedor, double PlazoDias,
        bool PlazoAprendido, double CostoUnit, double CostoPedido, double TasaMantencion)
    {
        public bool SeFabrica { get; init; }
        /// <summary>El stock de seguridad z·σ·√plazo, redondeado para arriba a 2 decimales.</summary>
        public double Seguridad => Math.Ceiling(Z95 * DesvioDiario * Math.Sqrt(Math.Max(1, PlazoDias)) * 100) / 100;
        /// <summary>El stock al que hay que mirar: cuando llega a acá es hora de pedir, con margen para
        /// llegar donde el proveedor. Redondeado con el mismo criterio que <see cref="Seguridad"/>.</summary>
        public double PuntoPedido => Math.Ceiling((ConsumoDiario * PlazoDias + Seguridad) * 100) / 100;
        /// <summary>El pedido que minimiza lo que cuesta pedir + guardar un año de consumo (EOQ). El costo de guardar
        /// una unidad un año es precio × % de mantención. Null cuando no hay costo para calcularlo.</summary>
        public double? Economica
        {
            get
            {
                double guardar = CostoUnit * TasaMantencion;
                // Example: 2 per day, a cost per order of 15000, a unit cost of 1000 and a rate of
                // 0.25 give guardar = 250 and √(2·730·15000/250) = √87600, which rounds up to
                // 295.98.
                return guardar > 0 && ConsumoDiario > 0 ? Math.Ceiling(Math.Sqrt(2 * ConsumoDiario * 365 * CostoPedido / guardar) * 100) / 100 : null;
            }
        }
        /// <summary>
        /// A stock exactly at the reorder point already counts as time to order.
        /// </summary>
        public bool PedirYa => Stock <= PuntoPedido;
        /// <summary>
        /// Negative stock counts as zero days of coverage. Without consumption there is no coverage
        /// to report.
        /// </summary>
        public double? DiasCobertura => ConsumoDiario > 0 ? Math.Max(0, Stock) / ConsumoDiario : null;
    }

    /// <summary>Qué conviene reponer, con el mínimo que deberías tener. Fórmula clásica:
    /// cuánto gastás en tu plazo de reposición + cobertura, estimado como la media del consumo diario más un margen
    /// estadístico proporcional a cuánto varía ese consumo. El plazo es el del <b>proveedor real</b> (mediana de sus
    /// últimos pedidos recibidos) y el punto de pedido sale de comparar el stock contra lo que se gasta en ese plazo.</summary>
    public static List<Sugerencia> Sugerencias(long sucursalId, int dias = 90, double costoPedido = 15000,
        double tasaMantencion = 0.25, int plazoDefecto = PlazoPorDefecto, DateTime? hoy = null)
    {
        // The window holds exactly dias days counting today. With dias = 90 it starts 89 days
        // back.
        var (hasta, desde) = ((hoy ?? DateTime.Today).Date, (hoy ?? DateTime.Today).Date.AddDays(-(dias - 1)));
        // Keys are lowercase so that the supplier name from the invoice matches regardless of
        // case.
        var plazos = Plazos().GroupBy(p => p.Proveedor.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.Pedidos).First().DiasMediana);
        using var cn = Db.Open();
        var consumos = Db.Query(cn, @"SELECT m.producto_id, substr(m.fecha,1,10) AS dia, SUM(m.salida) AS c FROM inventario_movimientos m
                                       WHERE substr(m.fecha,1,10) >= $d AND substr(m.fecha,1,10) <= $h AND m.salida > 0 AND NOT " + SqlNoEsConsumo + @"
                                       GROUP BY m.producto_id, substr(m.fecha,1,10)", ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)))
            .GroupBy(r => Convert.ToInt64(r["producto_id"])).ToDictionary(g => g.Key, g => g.Select(r => Convert.ToDouble(r["c"])).ToList());
        var res = new List<Sugerencia>();
        // Only products with some consumption in the window are evaluated. A product with no
        // consumption gets no suggestion.
        foreach (var (pid, serie) in consumos)
        {
            var p = Db.Query(cn, @"SELECT p.codigo, p.nombre, IFNULL(p.stock_minimo,0) AS minimo, IFNULL(p.manejainventario,1) AS mi,
                                          COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                     FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p AND IFNULL(p.borrado,0) = 0", ("$p", pid)).FirstOrDefault();
            // Skips products that are deleted, missing, or do not manage inventory.
            if (p is null || Convert.ToInt64(p["mi"]) != 1) continue;
            // Days with no consumption are missing from the series, and each one still adds (0 −
            // media)² to the variance. For example, with 90 days and 180 units sold on 30 of them,
            // media is 2 and the 60 empty days add 60·4 to the sum. The variance is divided by
            // dias − 1.
            double media = serie.Sum() / dias, var = (serie.Sum(v => (v - media) * (v - media)) + (dias - serie.Count) * media * media) / Math.Max(1, dias - 1);
            string prov = UltimoProveedor(cn, pid);
            // A learned lead time is used only when the last invoicing supplier has received
            // orders. Otherwise plazoDefecto applies, and a learned value is never less than 1
            // day.
            bool aprendido = prov.Length > 0 && plazos.TryGetValue(prov.Trim().ToLowerInvariant(), out _);
            res.Add(new Sugerencia(pid, Convert.ToString(p["codigo"]) ?? "", Convert.ToString(p["nombre"]) ?? "", Convert.ToString(p["unidad"]) ?? "",
                InvComun.StockEn(cn, pid, sucursalId), Convert.ToDouble(p["minimo"]), Math.Round(media, 4), Math.Round(Math.Sqrt(var), 4),
                prov, aprendido ? Math.Max(1, plazos[prov.Trim().ToLowerInvariant()]) : plazoDefecto, aprendido, MermasService.CostoUnitario(cn, pid), costoPedido, tasaMantencion)
            { SeFabrica = ProduccionService.RecetaActiva(cn, pid) is not null });
        }
        // Lo que ya hay que pedir, arriba, y después por cuánto le queda de cobertura a cada uno.
        return res.OrderByDescending(s => s.PedirYa).ThenBy(s => s.DiasCobertura ?? double.MaxValue).ThenBy(s => s.Nombre).ToList();
    }

    /// <summary>Convierte una sugerencia en el mínimo real del producto, para que las alertas de
    /// "por debajo del mínimo" usen el valor calculado.</summary>
    public static string? UsarComoMinimo(long productoId, double minimo)
    {
        // Rounds to 2 decimals before saving. Zero affected rows means the id was not found.
        if (minimo < 0) return "El mínimo no puede ser negativo.";
        using var cn = Db.Open();
        return Db.Execute(cn, "UPDATE productos SET stock_minimo = $m, updated_at = datetime('now','localtime') WHERE id = $p",
            ("$m", Math.Round(minimo, 2)), ("$p", productoId)) == 0 ? "El producto no existe." : null;
    }

    /// <summary>Cada cuánto se mira de nuevo cada producto según su clase: a los "A" todos los meses, a los "B" cada
    /// tres meses y a los "C" dos veces al año.</summary>
    public static int Frecuencia(char clase) => clase == 'A' ? 30 : clase == 'B' ? 90 : 180;

    /// <summary>La fecha del último conteo de cada producto en esta sucursal. Cuenta las auditorías y los movimientos
    /// de conteo o auditoría de inventario.</summary>
    public static Dictionary<long, DateTime> UltimosConteos(Microsoft.Data.Sqlite.SqliteConnection cn, long sucursalId)
    {
        var res = new Dictionary<long, DateTime>();
        void Anotar(long p, DateTime? f)
        { if (f is { } d && (!res.TryGetValue(p, out var prev) || d > prev)) res[p] = d; }
        foreach (var r in Db.Query(cn, @"SELECT d.producto_id, MAX(d.updated_at) AS f FROM inventario_auditoria_detalles d JOIN inventario_auditorias a ON a.id = d.auditoria_id
                                          WHERE a.sucursal_id = $s GROUP BY d.producto_id", ("$s", sucursalId)))
            Anotar(Convert.ToInt64(r["producto_id"]), Fecha(r["f"]));
        foreach (var r in Db.Query(cn, @"SELECT producto_id, MAX(fecha) AS f FROM inventario_movimientos
                                          WHERE sucursal_id = $s AND (upper(tipo) LIKE '%CONTEO%' OR upper(tipo) LIKE '%AUDITOR%') GROUP BY producto_id", ("$s", sucursalId)))
            Anotar(Convert.ToInt64(r["producto_id"]), Fecha(r["f"]));
        return res;
    }

    /// <summary>Un producto a contar: su clase ABC, su último conteo y la fecha en que le toca el próximo.</summary>
    public sealed record AContar(long ProductoId, string Codigo, string Nombre, string Unidad, char Clase,
        double Stock, DateTime? UltimoConteo, DateTime Toca)
    {
        /// <summary>Días desde que venció el conteo — 0 si todavía no toca.</summary>
        public int DiasAtraso(DateTime hoy) => Math.Max(0, (int)(hoy.Date - Toca.Date).TotalDays);
    }

    /// <summary>Qué hay que contar y cuándo, según la clase ABC de cada producto con stock. Primero lo que toca en los
    /// próximos 7 días; dentro de eso por clase, fecha y nombre. Lo que nunca se contó se reparte por semanas a lo
    /// largo del ciclo de su clase, para que no caiga todo el mismo día.</summary>
    public static List<AContar> ConteoCiclico(long sucursalId, DateTime? hoy = null)
    {
        var d0 = (hoy ?? DateTime.Today).Date;
        // The ABC classes come from the last 365 days, counting today.
        var abc = InventarioIndustriaService.Analizar(d0.AddDays(-364), d0).ToDictionary(i => i.ProductoId, i => i.Clase);
        using var cn = Db.Open();
        var ult = UltimosConteos(cn, sucursalId);
        var lista = Db.Query(cn, @"SELECT p.id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad, i.stock
                                FROM inventarios i JOIN productos p ON p.id = i.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                               WHERE i.sucursal_id = $s AND i.stock <> 0 AND IFNULL(p.manejainventario,1) = 1 AND IFNULL(p.borrado,0) = 0", ("$s", sucursalId))
            .Select(r =>
            {
                long id = Convert.ToInt64(r["id"]);
                // Anything without an A or B from the analysis, including products missing from
                // it, is treated as C.
                char clase = abc.TryGetValue(id, out var c) && (c == 'A' || c == 'B') ? c : 'C';
                DateTime? ultimo = ult.TryGetValue(id, out var f) ? f : null;
                // A product that was never counted is due today for now. The loop below moves it
                // to its week.
                return new AContar(id, Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["unidad"]) ?? "",
                    clase, Convert.ToDouble(r["stock"]), ultimo, ultimo is { } u ? u.Date.AddDays(Frecuencia(clase)) : d0);
            }).ToList();
        // Los nunca contados: primero los que tienen clase por ventas, repartidos en las semanas del ciclo.
        foreach (var g in lista.Where(a => a.UltimoConteo is null).GroupBy(a => a.Clase).ToList())
        {
            // Products that have a class from the sales analysis take the earliest weeks. Products
            // that got C only by default come after them.
            var orden = g.OrderBy(a => abc.ContainsKey(a.ProductoId) ? 0 : 1).ThenBy(a => a.Nombre).ToList();
            int semanas = Math.Max(1, Frecuencia(g.Key) / 7);
            for (int k = 0; k < orden.Count; k++)
                lista[lista.IndexOf(orden[k])] = orden[k] with { Toca = d0.AddDays(7 * (k * semanas / orden.Count)) };
        }
        // False sorts before true, so whatever is due within the next 7 days (today through today
        // + 6) comes first, even if its class is lower.
        return lista.OrderBy(a => a.Toca > d0.AddDays(6)).ThenBy(a => a.Clase).ThenBy(a => a.Toca).ThenBy(a => a.Nombre).ToList();
    }
}
