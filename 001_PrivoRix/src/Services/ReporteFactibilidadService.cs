/*
 * Builds the data for the product feasibility report from the SQLite sales tables. Every sales
 * query keeps only sale documents (es_venta = 1) whose state is not ANULADO. Datos sums sales per
 * product over a period, then fetches product attributes and stock in two more queries. It joins
 * the three results in memory by product id. DetalleDe, Buscar and Categorias each open their own
 * connection and support the drill-down, the catalogue search and the category filter.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Datos del reporte de factibilidad de productos.
///
/// Va contra el detalle de ventas del período: solo documentos de venta, con los anulados
/// excluidos.
/// </summary>
public static class ReporteFactibilidadService
{
    /// <summary>
    /// Any other month count passed to Datos is replaced with 12.
    /// </summary>
    public static readonly int[] MesesValidos = { 6, 12, 24, 36 };

    /// <summary>
    /// One row per product with sales in the period. IngC and CostC sum only lines whose
    /// costo_unitario is positive, so a margin built from them compares revenue and cost over the
    /// same lines.
    /// </summary>
    public class FilaDato
    {
        public long Pid { get; init; }
        public string Nombre { get; init; } = "";
        public string Codigo { get; init; } = "";
        public string Categoria { get; init; } = "";
        public bool Activo { get; init; }
        public double Pv { get; init; }
        public double Costo { get; init; }
        /// <summary>Procedencia del costo_promedio (vacío si la base no la registra).</summary>
        public string Fuente { get; init; } = "";
        public double Uds { get; init; }
        public double Ing { get; init; }
        /// <summary>Ingreso de las líneas que traen costo_unitario informado.</summary>
        public double IngC { get; init; }
        public double CostC { get; init; }
        /// <summary>
        /// Number of distinct sale documents. Ncli is the number of distinct id_cliente values.
        /// </summary>
        public long Ndoc { get; init; }
        public long Ncli { get; init; }
        /// <summary>Día (yyyy-MM-dd) de la última compra, o null.</summary>
        public string? Ult { get; init; }
        /// <summary>Unidades de la segunda mitad del período (para la tendencia).</summary>
        public double Uds2 { get; init; }
        /// <summary>Stock actual (suma de los inventarios).</summary>
        public double Stock { get; init; }
    }

    /// <summary>El período viaja junto con sus filas, para que el reporte nunca pinte un período
    /// con datos de otro.</summary>
    public class Dataset
    {
        public int Meses { get; init; }
        public string Desde { get; init; } = "";
        /// <summary>
        /// The date the period was computed from, kept so the view can measure against the same day
        /// the data used.
        /// </summary>
        public System.DateTime Hoy { get; init; }
        public List<FilaDato> Filas { get; init; } = new();
    }

    /// <summary>
    /// One entry per month that had sales. Months with no sales have no entry at all, not a zero
    /// row.
    /// </summary>
    public class MesSerie
    {
        /// <summary>AAAA-MM.</summary>
        public string Ym { get; init; } = "";
        public double Uds { get; init; }
        public double Ing { get; init; }
        public double IngC { get; init; }
        public double CostC { get; init; }
    }

    public class CompraReciente
    {
        public string Fecha { get; init; } = "";
        public string Proveedor { get; init; } = "";
        public double Cantidad { get; init; }
        public double CostoNeto { get; init; }
    }

    public class ClienteTop
    {
        public string Cliente { get; init; } = "";
        public double Uds { get; init; }
        public double Ing { get; init; }
    }

    public class Detalle
    {
        public List<MesSerie> Serie { get; init; } = new();
        public List<CompraReciente> Compras { get; init; } = new();
        public List<ClienteTop> Clientes { get; init; } = new();
    }

    /// <summary>Conversión con InvariantCulture explícito; null o DBNull dan el valor vacío.</summary>
    private static double D(object? o) =>
        o is null or System.DBNull ? 0.0 : System.Convert.ToDouble(o, CultureInfo.InvariantCulture);

    /// <summary>
    /// Same null and DBNull rule as D: L gives 0 and S gives "".
    /// </summary>
    private static long L(object? o) =>
        o is null or System.DBNull ? 0L : System.Convert.ToInt64(o, CultureInfo.InvariantCulture);

    private static string S(object? o) =>
        o is null or System.DBNull ? "" : System.Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Only categories used by at least one product are returned. DISTINCT covers both id and name,
    /// so two categories with the same name both appear.
    /// </summary>
    public static List<string> Categorias()
    {
        using var cx = Db.Open();
        return Db.Query(cx, @"
            SELECT DISTINCT c.id, c.nombre
              FROM categorias c JOIN productos p ON p.categoria_id = c.id
             ORDER BY c.nombre")
            .Select(r => S(r["nombre"])).ToList();
    }

    /// <summary>
    /// The period starts on the first day of a month. With meses = 12 it starts eleven months
    /// before the current month, so it spans twelve calendar months including the current partial
    /// one. mitad is six months after that start.
    /// </summary>
    public static Dataset Datos(int meses)
    {
        if (!MesesValidos.Contains(meses)) meses = 12;
        var hoy = System.DateTime.Today;
        var desdeDt = new System.DateTime(hoy.Year, hoy.Month, 1).AddMonths(-(meses - 1));
        var desde = desdeDt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // meses / 2 is exact because every valid value is even.
        var mitad = desdeDt.AddMonths(meses / 2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        using var cx = Db.Open();
        // The date filters compare v.fecha with yyyy-MM-dd text. uds2 counts only units on or
        // after mitad, and lines with producto_id 0 or less are excluded.
        var agg = Db.Query(cx, @"
            SELECT vd.producto_id                                                        AS pid,
                   SUM(vd.cantidad)                                                      AS uds,
                   SUM(vd.subtotal)                                                      AS ing,
                   SUM(CASE WHEN vd.costo_unitario > 0 THEN vd.subtotal ELSE 0 END)      AS ing_c,
                   SUM(CASE WHEN vd.costo_unitario > 0
                            THEN vd.cantidad * vd.costo_unitario ELSE 0 END)             AS cost_c,
                   COUNT(DISTINCT v.id)                                                  AS ndoc,
                   COUNT(DISTINCT v.id_cliente)                                          AS ncli,
                   MAX(v.fecha)                                                          AS ult,
                   SUM(CASE WHEN v.fecha >= $mitad THEN vd.cantidad ELSE 0 END)          AS uds2
              FROM ventas_detalles vd
              JOIN ventas v ON v.id = vd.venta_id
             WHERE v.es_venta = 1
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND v.fecha >= $desde
               AND vd.producto_id > 0
             GROUP BY vd.producto_id", ("$desde", desde), ("$mitad", mitad));

        // Reads costo_fuente only when the column exists. Otherwise it selects an empty literal so
        // the query does not fail on databases without it.
        var tieneFuente = Db.Query(cx, "PRAGMA table_info(productos)")
            .Exists(r => string.Equals(S(r["name"]), "costo_fuente", System.StringComparison.OrdinalIgnoreCase));

        // SQLite limita los parámetros por consulta, así que en vez de un IN con un valor por
        // producto se repite el filtro del período como subconsulta.
        var prod = new Dictionary<long, Dictionary<string, object?>>();
        var stk = new Dictionary<long, double>();
        // With no sales there is nothing to look up, so both extra queries are skipped and the
        // result has no rows.
        if (agg.Count > 0)
        {
            foreach (var r in Db.Query(cx, $@"
                SELECT p.id, p.nombre, p.codigo, p.activo, p.precio_venta, p.costo_promedio,
                       {(tieneFuente ? "p.costo_fuente" : "''")} AS costo_fuente, p.iva_exento,
                       IFNULL(c.nombre,'Sin categoría') AS categoria
                  FROM productos p
                  LEFT JOIN categorias c ON c.id = p.categoria_id
                 WHERE p.id IN (SELECT DISTINCT vd.producto_id FROM ventas_detalles vd
                                  JOIN ventas v ON v.id = vd.venta_id
                                 WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                                   AND v.fecha >= $desde AND vd.producto_id > 0)", ("$desde", desde)))
                prod[L(r["id"])] = r;
            // Adds up stock across all inventory rows of each product. A product with no inventory
            // rows ends up with Stock 0.
            foreach (var r in Db.Query(cx, @"
                SELECT producto_id, SUM(stock) s FROM inventarios
                 WHERE producto_id IN (SELECT DISTINCT vd.producto_id FROM ventas_detalles vd
                                         JOIN ventas v ON v.id = vd.venta_id
                                        WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                                          AND v.fecha >= $desde AND vd.producto_id > 0)
                 GROUP BY producto_id", ("$desde", desde)))
                stk[L(r["producto_id"])] = D(r["s"]);
        }

        var filas = new List<FilaDato>();
        foreach (var r in agg)
        {
            var pid = L(r["pid"]);
            // Sales for a product id that has no row in productos are dropped.
            if (!prod.TryGetValue(pid, out var p)) continue;
            // ult is cut to its first 10 characters, so a value with a time part keeps only the
            // yyyy-MM-dd date. A shorter non-empty value is kept as is, and an empty one becomes
            // null.
            var ult = S(r["ult"]);
            filas.Add(new FilaDato
            {
                Pid = pid, Nombre = S(p["nombre"]), Codigo = S(p["codigo"]),
                Categoria = S(p["categoria"]), Activo = L(p["activo"]) != 0,
                Pv = D(p["precio_venta"]), Costo = D(p["costo_promedio"]), Fuente = S(p["costo_fuente"]),
                Uds = D(r["uds"]), Ing = D(r["ing"]),
                IngC = D(r["ing_c"]), CostC = D(r["cost_c"]),
                Ndoc = L(r["ndoc"]), Ncli = L(r["ncli"]),
                Ult = ult.Length >= 10 ? ult[..10] : (ult.Length > 0 ? ult : null),
                Uds2 = D(r["uds2"]),
                Stock = stk.GetValueOrDefault(pid, 0.0),
            });
        }
        // Meses carries the value after the fallback, so the caller sees the period that was
        // really used.
        return new Dataset { Meses = meses, Desde = desde, Hoy = hoy, Filas = filas };
    }

    /// <summary>Detalle al abrir una fila: serie mensual de los últimos 24 meses, las seis
    /// compras más recientes a proveedor y los cinco clientes que más compraron en 12 meses.</summary>
    public static Detalle DetalleDe(long pid)
    {
        using var cx = Db.Open();
        // The window uses SQLite's local now minus 24 months, so unlike Datos it does not start on
        // the first of a month. The first month in the series can therefore be partial.
        var serie = Db.Query(cx, @"
            SELECT substr(v.fecha, 1, 7)                                                AS ym,
                   SUM(vd.cantidad)                                                     AS uds,
                   SUM(vd.subtotal)                                                     AS ing,
                   SUM(CASE WHEN vd.costo_unitario > 0 THEN vd.subtotal ELSE 0 END)     AS ing_c,
                   SUM(CASE WHEN vd.costo_unitario > 0
                            THEN vd.cantidad * vd.costo_unitario ELSE 0 END)            AS cost_c
              FROM ventas_detalles vd
              JOIN ventas v ON v.id = vd.venta_id
             WHERE vd.producto_id = $pid
               AND v.es_venta = 1
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND v.fecha >= date('now','localtime','-24 months')
             GROUP BY ym ORDER BY ym", ("$pid", pid))
            .Select(r => new MesSerie { Ym = S(r["ym"]), Uds = D(r["uds"]), Ing = D(r["ing"]),
                                        IngC = D(r["ing_c"]), CostC = D(r["cost_c"]) }).ToList();

        // Purchases are matched through producto_id_conciliado, have no date limit, and are the
        // latest six by invoice date.
        var compras = Db.Query(cx, @"
            SELECT date(f.fecha) AS fecha, f.razon_social_prov AS proveedor,
                   d.cantidad, d.neto AS costo_neto
              FROM compras_factura_detalle d
              JOIN compras_factura f ON f.id = d.compra_id
             WHERE d.producto_id_conciliado = $pid
             ORDER BY f.fecha DESC LIMIT 6", ("$pid", pid))
            .Select(r => new CompraReciente { Fecha = S(r["fecha"]), Proveedor = S(r["proveedor"]),
                                              Cantidad = D(r["cantidad"]), CostoNeto = D(r["costo_neto"]) }).ToList();

        // Customers are grouped by their trimmed business name, not by id, and a blank name
        // becomes '(sin nombre)'. The top five are ranked by units, not by revenue.
        var clientes = Db.Query(cx, @"
            SELECT COALESCE(NULLIF(TRIM(v.razon_social), ''), '(sin nombre)') AS cliente,
                   SUM(vd.cantidad) AS uds, SUM(vd.subtotal) AS ing
              FROM ventas_detalles vd
              JOIN ventas v ON v.id = vd.venta_id
             WHERE vd.producto_id = $pid AND v.es_venta = 1
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND v.fecha >= date('now','localtime','-12 months')
             GROUP BY cliente ORDER BY uds DESC LIMIT 5", ("$pid", pid))
            .Select(r => new ClienteTop { Cliente = S(r["cliente"]), Uds = D(r["uds"]), Ing = D(r["ing"]) }).ToList();

        return new Detalle { Serie = serie, Compras = compras, Clientes = clientes };
    }

    public class ItemCatalogo
    {
        public long Id { get; init; }
        public string Nombre { get; init; } = "";
        public string Codigo { get; init; } = "";
        public double PrecioVenta { get; init; }
        public double CostoPromedio { get; init; }
        public bool Activo { get; init; }
    }

    /// <summary>Busca productos del catálogo por nombre o código (desde 2 caracteres; hasta 15
    /// resultados, los activos primero).</summary>
    public static List<ItemCatalogo> Buscar(string q)
    {
        // A null query becomes empty. Fewer than 2 characters after trimming returns an empty list
        // without opening the database.
        q = (q ?? "").Trim();
        if (q.Length < 2) return new List<ItemCatalogo>();
        using var cx = Db.Open();
        // The term is wrapped in % so it matches anywhere in the name or code.
        return Db.Query(cx, @"
            SELECT p.id, p.nombre, p.codigo, p.precio_venta, p.costo_promedio, p.activo
              FROM productos p
             WHERE p.nombre LIKE $q OR p.codigo LIKE $q
             ORDER BY p.activo DESC, p.nombre LIMIT 15", ("$q", "%" + q + "%"))
            .Select(r => new ItemCatalogo {
                Id = L(r["id"]), Nombre = S(r["nombre"]), Codigo = S(r["codigo"]),
                PrecioVenta = D(r["precio_venta"]), CostoPromedio = D(r["costo_promedio"]),
                Activo = L(r["activo"]) != 0,
            }).ToList();
    }
}
