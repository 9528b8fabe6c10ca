using System.Globalization;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

/// <summary>
/// Informe de producción (PRO-08). Dice cuánto se produjo, cuánto costó y qué se sacó de eso: por
/// producto, por cliente, por día y, con lo producido, cuánto insumo se consumió.
///
/// <para>Cuenta las órdenes <b>terminadas</b>: la producción <b>hecha</b>. Una orden en curso no es
/// producción todavía.</para>
/// </summary>
public static class InformeProduccionService
{
    /// <summary>
    /// Dates reach SQLite as yyyy-MM-dd text. The invariant culture keeps digits and separators
    /// independent of the user's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Centinela del FILTRO de cliente cuando se pide «solo local» (sin cliente). No es un
    /// cliente de verdad: la consulta lo traduce a <c>cliente_id IS NULL</c>. Se distingue de
    /// «todos los clientes» (null del filtro).</summary>
    public const long SoloLocal = 0;

    /// <summary>
    /// Cantidades formateadas con <c>#,##0.##</c>, una por unidad, sumando en TODAS las líneas de esa
    /// unidad; las unidades cuya suma no es positiva se descartan. Van de mayor a menor y se unen
    /// con « · ».
    /// </summary>
    public static string PorUnidad(IEnumerable<(string Unidad, double Cantidad)> cantidades) => string.Join(" · ",
        cantidades
            .GroupBy(c => c.Unidad.Trim())
            .Where(g => g.Sum(x => x.Cantidad) > 0)
            .OrderByDescending(g => g.Sum(x => x.Cantidad))
            .Select(g => g.Sum(x => x.Cantidad).ToString("#,##0.##", InvComun.Cl) + (g.Key.Length > 0 ? " " + g.Key : "")));

    /// <summary>Una línea de una orden terminada: el detalle que sustenta todo lo demás.</summary>
    public sealed record Linea(
        long OrdenId, string Fecha, long? ClienteId, string Cliente, bool Facturada,
        long ProductoId, string Producto, string Unidad,
        double Producida, double Entregada, double Valor, double Costo);

    /// <summary>Ranking por producto: lo producido, lo entregado a clientes y a gente que está en el
    /// local, y lo que se ganó (o se perdió) en eso. La merma aparece al lado, que es donde mira el
    /// humano: «esto se produjo, pero se perdió tanto».</summary>
    public sealed record FilaProducto(
        long ProductoId, string Producto, string Unidad, double Producido,
        double Clientes, double Local, double Valor, double Costo, double Merma)
    {
        public double Ganancia => Valor - Costo;

        /// <summary>% de ganancia sobre lo vendido. <see langword="null"/> si no se vendió nada.</summary>
        public double? Margen => Valor > 0 ? Ganancia / Valor * 100 : null;

        /// <summary>% de merma sobre lo producido. <see langword="null"/> si no se produjo nada.</summary>
        public double? PorcMerma => Producido > 0 ? Merma / Producido * 100 : null;
    }

    /// <summary>Una fila por cliente: cuánto se le entregó y cuánto se le facturó.</summary>
    public sealed record FilaCliente(
        long? ClienteId, string Cliente, int Ordenes, string Cantidad,
        double Valor, double Costo, double Facturado, double Participacion)
    {
        public double Ganancia => Valor - Costo;

        /// <summary>% de ganancia sobre lo vendido a este cliente.</summary>
        public double? Margen => Valor > 0 ? Ganancia / Valor * 100 : null;

        /// <summary>True si es la gente que está en el local (sin cliente).</summary>
        public bool EsLocal => ClienteId == null;
    }

    /// <summary>Una fila por día, para ver cómo se reparte el movimiento.</summary>
    public sealed record FilaDia(DateTime Fecha, int Ordenes, string Cantidad, double Valor, double Costo)
    {
        public double Ganancia => Valor - Costo;
    }

    /// <summary>Un insumo y cuánto se consumió de él en lo terminado.</summary>
    public sealed record FilaInsumo(long InsumoId, string Insumo, string Unidad, double Consumo, double Costo);

    /// <summary>El informe completo.</summary>
    public sealed record Informe(
        DateTime Desde, DateTime Hasta, string Filtro, string Producido,
        int Ordenes,
        double Valor, double Costo, double ValorClientes, double Facturado,
        double MermaCosto, double? MermaPorc,
        IReadOnlyList<FilaProducto> Productos,
        IReadOnlyList<FilaCliente> Clientes,
        IReadOnlyList<FilaDia> Dias,
        IReadOnlyList<FilaInsumo> Insumos)
    {
        public double Ganancia => Valor - Costo;

        /// <summary>
        /// Null when nothing was sold, instead of dividing by zero.
        /// </summary>
        public double? Margen => Valor > 0 ? Ganancia / Valor * 100 : null;

        /// <summary>True si en el rango hubo algo que mostrar.</summary>
        public bool HayDatos => Ordenes > 0;
    }

    /// <param name="cliente">
    /// Cliente del filtro. <c>null</c> = sin filtro: acá cae también la gente que está en el local.
    /// <see cref="SoloLocal"/> = solo la gente que está en el local. Cualquier otro número = ese cliente.
    /// </param>
    public static Informe Calcular(DateTime desde, DateTime hasta, long? cliente = null)
    {
        // Reversed bounds are swapped rather than rejected, so the range is always desde ≤ hasta.
        if (hasta < desde) (desde, hasta) = (hasta, desde);
        using var cn = Db.Open();

        // Company settings live in a single row with id 1.
        double iva = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
        // A missing or non-positive VAT setting falls back to 19%, so the net price is never
        // divided by 1 or less.
        if (iva <= 0) iva = 0.19;

        // El costo unitario de cada producto se calcula UNA vez, no una por línea.
        var costos = new Dictionary<long, double>();
        // Memoised per call: each product's unit cost is queried once, then reused for line cost,
        // total cost and any later lookup of the same product.
        double C(long pid) => costos.TryGetValue(pid, out var v) ? v : costos[pid] = MermasService.CostoUnitario(cn, pid);

        // $c is always bound, as 0 when there is no filter. The placeholder only appears in the
        // SQL when FiltroSql adds the equality clause. Dates compare as text on the first ten
        // characters, so both ends of the range are inclusive whole days.
        var lineas = Db.Query(cn, $@"
            SELECT o.id, substr(o.fecha,1,10) AS fecha, o.cliente_id, IFNULL(c.razon_social,'') AS cliente, o.venta_id,
                   d.producto_id, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad,
                   d.cantidad_producida AS producida, IFNULL(d.cantidad_entregada, d.cantidad_producida) AS entregada,
                   {ProduccionService.SqlPrecio("o.cliente_id", "d.producto_id")} AS precio, IFNULL(p.iva_exento,0) AS exento
              FROM produccion_ordenes o
              JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
              JOIN productos p ON p.id = d.producto_id
              LEFT JOIN unidades u ON u.id = p.unidad_id
              LEFT JOIN clientes c ON c.id = o.cliente_id
             WHERE o.estado = 'TERMINADO' AND IFNULL(o.borrado,0) = 0
               AND substr(o.fecha,1,10) >= $d AND substr(o.fecha,1,10) <= $h {FiltroSql(cliente, "o.cliente_id")}",
            ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)), ("$c", cliente ?? 0L))
            .Select(r =>
            {
                long pid = Convert.ToInt64(r["producto_id"]);
                // The query already falls back to the produced quantity when none was recorded as
                // delivered. So value and line cost are based on delivery, and untracked orders
                // count as fully delivered.
                double entregada = Convert.ToDouble(r["entregada"] ?? 0d);
                double precio = Convert.ToDouble(r["precio"] ?? 0d);
                // Exempt products keep the list price. Otherwise VAT is taken out: with iva 0.19,
                // a price of 1190 gives a net of 1000. Delivered 3 units then gives Valor 3000.
                double neto = Convert.ToInt64(r["exento"]) == 1 ? precio : precio / (1 + iva);
                return new Linea(
                    Convert.ToInt64(r["id"]), Convert.ToString(r["fecha"]) ?? "",
                    r["cliente_id"] == null ? null : Convert.ToInt64(r["cliente_id"]),
                    Convert.ToString(r["cliente"]) ?? "", r["venta_id"] != null,
                    pid, Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["unidad"]) ?? "",
                    Convert.ToDouble(r["producida"] ?? 0d), entregada,
                    Math.Round(entregada * neto, 2), Math.Round(entregada * C(pid), 2));
            })
            .ToList();

        // Kept unrounded because it is the base for every customer's participation share. It is
        // rounded only when stored in the report.
        double valor = lineas.Sum(l => l.Valor);

        // La merma, por producto; los que no tienen quedan en cero.
        var merma = Db.Query(cn, @"SELECT producto_id, SUM(cantidad) AS cant, SUM(cantidad * costo_unit) AS costo
                                          FROM produccion_mermas
                                         WHERE estado = 'VIGENTE' AND IFNULL(borrado,0) = 0 AND fecha >= $d AND fecha <= $h
                                               " + FiltroSql(cliente, "cliente_id") + @"
                                         GROUP BY producto_id",
            ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)), ("$c", cliente ?? 0L));
        // Grouping by producto_id in SQL leaves one row per product, so ToDictionary cannot hit a
        // duplicate key. Products with no waste are absent and read as 0 below.
        var mermaPorProducto = merma.ToDictionary(r => Convert.ToInt64(r["producto_id"]), r => Convert.ToDouble(r["cant"] ?? 0d));
        double mermaCosto = Math.Round(merma.Sum(r => Convert.ToDouble(r["costo"] ?? 0d)), 2);

        // The waste percentage is measured against this figure: produced quantity at unit cost.
        // The report's Costo is built from delivered quantity, so the two differ whenever an order
        // delivered less or more than it produced.
        double costo = lineas.Sum(l => l.Producida * C(l.ProductoId));

        // Walk-in sales go to Local and customer sales to Clientes, so the two columns add up to
        // the delivered total for the product.
        var productos = lineas.GroupBy(l => l.ProductoId).Select(g => new FilaProducto(
                g.Key, g.First().Producto, g.First().Unidad,
                Math.Round(g.Sum(l => l.Producida), 3),
                Math.Round(g.Where(l => l.ClienteId != null).Sum(l => l.Entregada), 3),
                Math.Round(g.Where(l => l.ClienteId == null).Sum(l => l.Entregada), 3),
                Math.Round(g.Sum(l => l.Valor), 2), Math.Round(g.Sum(l => l.Costo), 2),
                Math.Round(mermaPorProducto.GetValueOrDefault(g.Key), 3)))
            .OrderByDescending(p => p.Valor).ToList();

        // Walk-in rows have a null ClienteId and form one group. Ordering by EsLocal puts that
        // group after every real customer, and the rest sort by value. Participation is this
        // group's share of the unrounded total: 250 of 1000 gives 25.
        var clientes = lineas.GroupBy(l => l.ClienteId).Select(g => new FilaCliente(
                g.Key, g.Key == null ? "Local (mesón)" : g.First().Cliente,
                g.Select(l => l.OrdenId).Distinct().Count(),
                PorUnidad(g.Select(l => (l.Unidad, l.Entregada))),
                Math.Round(g.Sum(l => l.Valor), 2), Math.Round(g.Sum(l => l.Costo), 2),
                Math.Round(g.Where(l => l.Facturada).Sum(l => l.Valor), 2),
                valor > 0 ? g.Sum(l => l.Valor) / valor * 100 : 0))
            .OrderBy(c => c.EsLocal).ThenByDescending(c => c.Valor).ToList();

        // Keys are yyyy-MM-dd strings from substr, so ordinal order is chronological and
        // ParseExact always matches that format.
        var dias = lineas.GroupBy(l => l.Fecha).OrderBy(g => g.Key).Select(g => new FilaDia(
                DateTime.ParseExact(g.Key, "yyyy-MM-dd", Inv),
                g.Select(l => l.OrdenId).Distinct().Count(),
                PorUnidad(g.Select(l => (l.Unidad, l.Producida))),
                Math.Round(g.Sum(l => l.Valor), 2), Math.Round(g.Sum(l => l.Costo), 2)))
            .ToList();

        // Supplies are derived from what was produced, not delivered, summed per product across
        // all orders in range.
        var necesidades = lineas.GroupBy(l => l.ProductoId).Select(g => (ProductoId: g.Key, Cant: g.Sum(l => l.Producida))).ToList();
        var insumos = ProduccionService.InsumosPara(cn, necesidades, Session.SucursalId, out _)
            .Select(i => new FilaInsumo(i.InsumoId, i.Nombre, i.Unidad,
                Math.Round(i.Necesario, 3), Math.Round(i.Necesario * ProduccionService.CostoNeto(cn, i.InsumoId), 2)))
            .OrderByDescending(i => i.Costo).ToList();

        // El rótulo del cliente, para el filtro y para la planilla, leído desde la BD.
        string filtro = cliente switch
        {
            null => "Todos los clientes",
            SoloLocal => "Local (mesón)",
            _ => Db.Scalar<string>(cn, "SELECT razon_social FROM clientes WHERE id = $c", ("$c", cliente)) ?? "",
        };

        // The order count is of distinct orders, since an order contributes one line per product.
        return new Informe(
            desde, hasta, filtro,
            // Por unidad, NO la suma: sumarlo todo da un número sin unidad que no mide nada
            // («282 g + 35 kg = 317» no es 317 de ninguna).
            PorUnidad(lineas.Select(l => (l.Unidad, l.Producida))), lineas.Select(l => l.OrdenId).Distinct().Count(),
            Math.Round(valor, 2), Math.Round(lineas.Sum(l => l.Costo), 2),
            Math.Round(lineas.Where(l => l.ClienteId != null).Sum(l => l.Valor), 2),
            Math.Round(lineas.Where(l => l.Facturada).Sum(l => l.Valor), 2),
            mermaCosto, costo > 0 ? mermaCosto / costo * 100 : null,
            productos, clientes, dias, insumos);
    }

    /// <summary>Filtro del informe sobre la columna que lleve el cliente de la tabla de que se trate.</summary>
    static string FiltroSql(long? cliente, string columna) => cliente switch
    {
        null => "",
        SoloLocal => $"AND {columna} IS NULL",
        _ => $"AND {columna} = $c",
    };
}
