/*
 * Builds a daily alert summary from the sales, product, inventory, client and work-order tables.
 * Cargar derives its reference dates from a single "today", runs every query on one shared
 * connection, and packs the counts, totals and two top-five lists into an AlertasDia. The
 * overdue-receivables and out-of-stock figures each take two queries with the same filter: one for
 * the count and total, one for the top five rows. Every value is computed on each call; nothing is
 * cached.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
namespace PrivoRix.Services;

/// <summary>
/// Alertas del día: CxC vencidas (&gt;30 días), productos sin stock o bajo el
/// mínimo, productos vendidos bajo costo, clientes inactivos, OT pendientes
/// y ventas de hoy frente al mismo día de la semana anterior.
/// </summary>
public class AlertasDia
{
    public int CxcCount { get; init; }
    public double CxcTotal { get; init; }
    /// <summary>
    /// At most five sales, ordered by amount owed (highest first), drawn from the same set that
    /// CxcCount counts.
    /// </summary>
    public List<(long IdVenta, string DocNumero, string Fecha, long Dias, string Cliente,
        string Rut, double Adeudado)> CxcTop { get; init; } = [];

    public int SinStockCount { get; init; }
    /// <summary>
    /// Sum of stock_minimo × costo over the out-of-stock products, i.e. the cost of restocking each
    /// to its minimum.
    /// </summary>
    public double SinStockTotal { get; init; }
    public List<(long Id, string Codigo, string Nombre, double StockMinimo, double Costo)>
        SinStockTop { get; init; } = [];

    /// <summary>
    /// Products with positive stock at or below the minimum; these never overlap with
    /// SinStockCount, which needs stock ≤ 0.
    /// </summary>
    public int StockBajoCount { get; init; }
    public int VendidosPerdidaCount { get; init; }
    public int ClientesInactivosCount { get; init; }
    public int OtPendientesCount { get; init; }
    public int VentasHoyCount { get; init; }
    public double VentasHoyTotal { get; init; }
    /// <summary>
    /// Sales total for the same weekday one week before, to compare against VentasHoyTotal.
    /// </summary>
    public double VentasSemanaAntes { get; init; }
}

public static class AlertasDiaService
{
    /// <summary>Resta meses desde el primero del mes y vuelve a sumar los días
    /// (p. ej. 31-ago menos 3 meses = 31-mayo, NO 01-jun).</summary>
    public static DateTime RestarMesesPhp(DateTime d, int meses)
    {
        // Works from the first of the month so AddMonths never clamps; the day is added back
        // afterwards. This can spill into the next month: 31-may minus 3 months gives 1-feb + 30
        // days = 3-mar in a non-leap year.
        var primero = new DateTime(d.Year, d.Month, 1).AddMonths(-meses);
        return primero.AddDays(d.Day - 1);
    }

    /// <summary>
    /// Formats with the invariant culture and turns null into an empty string.
    /// </summary>
    private static string S(object? v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    public static AlertasDia Cargar(DateTime? ahora = null)
    {
        // Only the date part is used, so a time passed in ahora does not change any query.
        var hoy = (ahora ?? DateTime.Now).Date;
        var hoyS = hoy.ToString("yyyy-MM-dd");
        var dosS = hoy.AddYears(-2).ToString("yyyy-MM-dd");
        // AddYears(-2) on 29-feb would land on 28-feb; the code moves this lower bound to 1-mar
        // instead (2024-02-29 → 2022-03-01).
        if (hoy.Month == 2 && hoy.Day == 29)
            dosS = new DateTime(hoy.Year - 2, 3, 1).ToString("yyyy-MM-dd");
        var treS = RestarMesesPhp(hoy, 3).ToString("yyyy-MM-dd");
        // Despite the name, this is one exact day, seven days back, and it is compared with
        // equality further down.
        var semanaAnteriorDesde = hoy.AddDays(-7).ToString("yyyy-MM-dd");

        using var cn = Data.Db.Open();

        // CxC vencidas (>30 días)
        var q = Data.Db.Query(cn,
            "SELECT COUNT(*) AS c, COALESCE(SUM(v.adeudado),0) AS total FROM ventas v \n"
            + "                 WHERE v.es_venta = 1\n"
            + "                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'\n"
            + "                   AND v.estado_pago <> 'PAGADO'\n"
            + "                   AND v.adeudado > 0\n"
            + "                   AND (julianday($hoy) - julianday(date(v.fecha))) > 30",
            ("$hoy", hoyS));
        // COUNT with no GROUP BY always returns exactly one row, so q[0] exists, and COALESCE
        // makes the total 0 when no sale matches.
        var cxcCount = Convert.ToInt32(q[0]["c"]);
        var cxcTotal = Convert.ToDouble(q[0]["total"]);
        // LEFT JOIN keeps sales with no linked client. The name falls back to the sale's own
        // razon_social, and Rut becomes "" via S. Dias is truncated to a whole number by the CAST.
        var cxcTop = Data.Db.Query(cn,
                "\n            SELECT v.id, v.doc_numero, date(v.fecha) AS fecha,\n"
                + "                   CAST(julianday($hoy) - julianday(date(v.fecha)) AS INTEGER) AS dias,\n"
                + "                   IFNULL(c.razon_social, v.razon_social) AS cliente, c.rut, v.adeudado\n"
                + "              FROM ventas v\n"
                + "              LEFT JOIN clientes c ON c.id = v.id_cliente\n"
                + "              \n"
                + "                 WHERE v.es_venta = 1\n"
                + "                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'\n"
                + "                   AND v.estado_pago <> 'PAGADO'\n"
                + "                   AND v.adeudado > 0\n"
                + "                   AND (julianday($hoy) - julianday(date(v.fecha))) > 30\n"
                + "             ORDER BY v.adeudado DESC LIMIT 5",
                ("$hoy", hoyS))
            .Select(x => (
                IdVenta: Convert.ToInt64(x["id"]),
                DocNumero: S(x["doc_numero"]),
                Fecha: S(x["fecha"]),
                Dias: Convert.ToInt64(x["dias"]),
                Cliente: S(x["cliente"]),
                Rut: S(x["rut"]),
                Adeudado: Convert.ToDouble(x["adeudado"])))
            .ToList();

        // Sin stock con stock mínimo
        q = Data.Db.Query(cn,
            "SELECT COUNT(*) AS c, COALESCE(SUM(x.stock_minimo * x.costo),0) AS total\n"
            + "                              FROM \n"
            + "            (SELECT p.id, p.codigo, p.nombre, p.stock_minimo, COALESCE(p.costo,0) AS costo,\n"
            + "                    COALESCE((SELECT SUM(i.stock) FROM inventarios i WHERE i.producto_id = p.id), 0) AS stock\n"
            + "               FROM productos p\n"
            + "              WHERE p.activo = 1 AND p.stock_minimo IS NOT NULL AND p.stock_minimo > 0) x WHERE x.stock <= 0");
        // Stock is summed over all inventarios rows per product; a product with no rows counts as
        // 0 and so as out of stock. Only active products with a positive minimum are considered.
        var sinStockCount = Convert.ToInt32(q[0]["c"]);
        var sinStockTotal = Convert.ToDouble(q[0]["total"]);
        var sinStockTop = Data.Db.Query(cn,
                "SELECT x.id, x.codigo, x.nombre, x.stock_minimo, x.costo\n"
                + "                                            FROM \n"
                + "            (SELECT p.id, p.codigo, p.nombre, p.stock_minimo, COALESCE(p.costo,0) AS costo,\n"
                + "                    COALESCE((SELECT SUM(i.stock) FROM inventarios i WHERE i.producto_id = p.id), 0) AS stock\n"
                + "               FROM productos p\n"
                + "              WHERE p.activo = 1 AND p.stock_minimo IS NOT NULL AND p.stock_minimo > 0) x WHERE x.stock <= 0\n"
                + "                                           ORDER BY (x.stock_minimo * x.costo) DESC LIMIT 5")
            .Select(x => (
                Id: Convert.ToInt64(x["id"]),
                Codigo: S(x["codigo"]),
                Nombre: S(x["nombre"]),
                StockMinimo: Convert.ToDouble(x["stock_minimo"]),
                Costo: Convert.ToDouble(x["costo"])))
            .ToList();

        // Same subquery as above, but filtered to 0 < stock ≤ minimum.
        var stockBajoCount = (int)Data.Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM \n            (SELECT p.id, p.codigo, p.nombre, p.stock_minimo, COALESCE(p.costo,0) AS costo,\n                    COALESCE((SELECT SUM(i.stock) FROM inventarios i WHERE i.producto_id = p.id), 0) AS stock\n               FROM productos p\n              WHERE p.activo = 1 AND p.stock_minimo IS NOT NULL AND p.stock_minimo > 0) x WHERE x.stock > 0 AND x.stock <= x.stock_minimo");

        // Counts distinct products sold in the last three months at a net price below cost. The
        // cost is the first nonzero of unit cost, average cost and product cost. For example,
        // price 1000 with a 10 % discount nets 900; with costo_unitario 0 and costo_promedio 950,
        // the product is counted.
        var vendidosPerdidaCount = (int)Data.Db.Scalar<long>(cn,
            "\n            SELECT COUNT(DISTINCT p.id)\n"
            + "              FROM productos p\n"
            + "              INNER JOIN ventas_detalles vd ON vd.producto_id = p.id\n"
            + "              INNER JOIN ventas v ON v.id = vd.venta_id\n"
            + "             WHERE v.es_venta = 1\n"
            + "               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'\n"
            + "               AND v.fecha >= $tre\n"
            + "               AND vd.precio_unitario * (1 - COALESCE(vd.descuento,0)/100.0) < COALESCE(NULLIF(vd.costo_unitario, 0), NULLIF(p.costo_promedio, 0), p.costo, 0)",
            ("$tre", treS));

        // A client counts as inactive when it has at least 3 non-voided sales in the last two
        // years and its latest sale is older than three months.
        var clientesInactivosCount = (int)Data.Db.Scalar<long>(cn,
            "\n            SELECT COUNT(*) FROM (\n"
            + "              SELECT c.id FROM clientes c INNER JOIN ventas v ON v.id_cliente = c.id\n"
            + "               WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'\n"
            + "                 AND v.fecha >= $dos\n"
            + "               GROUP BY c.id\n"
            + "              HAVING COUNT(DISTINCT v.id) >= 3\n"
            + "                 AND MAX(date(v.fecha)) < $tre\n"
            + "            ) x",
            ("$dos", dosS), ("$tre", treS));

        // Orders still pending more than 7 days after their date. Any exception from this query is
        // swallowed and leaves the count at 0, so the other alerts still load.
        int otPendientesCount;
        try
        {
            otPendientesCount = (int)Data.Db.Scalar<long>(cn,
                "\n                SELECT COUNT(*) FROM ot_ingreso\n"
                + "                 WHERE UPPER(estado) = 'PENDIENTE'\n"
                + "                   AND (julianday($hoy) - julianday(date(fecha))) > 7",
                ("$hoy", hoyS));
        }
        catch { otPendientesCount = 0; } // si la consulta falla, 0

        // Compares date(v.fecha), so sales stored with a time of day still match today.
        q = Data.Db.Query(cn,
            "SELECT COUNT(*) AS c, COALESCE(SUM(v.total),0) AS total\n"
            + "                             FROM ventas v\n"
            + "                            WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'\n"
            + "                              AND date(v.fecha) = $hoy",
            ("$hoy", hoyS));
        var ventasHoyCount = Convert.ToInt32(q[0]["c"]);
        var ventasHoyTotal = Convert.ToDouble(q[0]["total"]);

        // Uses the same filter as today's sales, so the two totals are comparable day to day.
        var ventasSemanaAntes = Data.Db.Scalar<double>(cn,
            "SELECT COALESCE(SUM(v.total),0)\n"
            + "                                               FROM ventas v\n"
            + "                                              WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'\n"
            + "                                                AND date(v.fecha) = $sem",
            ("$sem", semanaAnteriorDesde));

        return new AlertasDia
        {
            CxcCount = cxcCount, CxcTotal = cxcTotal, CxcTop = cxcTop,
            SinStockCount = sinStockCount, SinStockTotal = sinStockTotal, SinStockTop = sinStockTop,
            StockBajoCount = stockBajoCount,
            VendidosPerdidaCount = vendidosPerdidaCount,
            ClientesInactivosCount = clientesInactivosCount,
            OtPendientesCount = otPendientesCount,
            VentasHoyCount = ventasHoyCount, VentasHoyTotal = ventasHoyTotal,
            VentasSemanaAntes = ventasSemanaAntes,
        };
    }
}
