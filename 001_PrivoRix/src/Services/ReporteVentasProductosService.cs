/*
 * Builds a product sales report with margins. It supplies the filter lists (branches, payment
 * options, categories and subcategories), then queries SQLite in Consultar for one row per sale
 * and product, with VAT-inclusive and net costs. Totales and AgruparGeneral total and group those
 * rows in memory, passing a conIva flag to each row's Venta, Costo and CostoUnit. The category and
 * subcategory lists try several queries in turn and keep the first that returns rows. The supplier
 * result types derive an unattributed "unknown" share and a coverage percentage from period totals
 * and attributed totals.
 */
using System.Globalization;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

// Totales de una misma planilla, calculados sobre las filas que realmente
// se muestran. La base de cálculo (si el IVA se incluye o no) decide cuánto
// aporta cada fila, así que los totales cambian al activar/desactivar el IVA.
public readonly record struct TotalesMargen(double Venta, double Costo,
    double Margen, double Pct, double Recargo, int ConCosto, int SinCosto);

public static class ReporteVentasProductosService
{
    /// <summary>
    /// Id 0 means no filter in Consultar. Ids 1 to 5 are matched against v.medio_pago_id. Id 6 is
    /// never compared to medio_pago_id and becomes the estado_pago = 'DEBE' condition instead.
    /// </summary>
    public static readonly IReadOnlyList<ComboItem> MediosPago =
        new List<ComboItem>
        {
            new ComboItem(0, "Todos"),
            new ComboItem(1, "Efectivo"),
            new ComboItem(2, "Transferencia"),
            new ComboItem(3, "Tarjeta (déb./créd.)"),
            new ComboItem(4, "Cheque"),
            new ComboItem(5, "Abonos"),
            // Venta que quedó como crédito (estado_pago = 'DEBE') y aún no se
            // cobra. Es un concepto aparte de un medio de pago físico.
            new ComboItem(6, "Debe (crédito)"),
        };

    // ------------------------------------------------------------------
    // Orden de las planillas: ignora mayúsculas/minúsculas y acentos, para
    // que queden juntas las variantes de un mismo producto y no se ordene
    // por código de caracter.
    // ------------------------------------------------------------------

    // Comparador estático (sin OrdinalIgnoreCase): compara icase + sin acentos.
    public static readonly StringComparer OrdenEs = StringComparer.Create(
        CultureInfo.GetCultureInfo("es-CL"), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);

    /// <summary>
    /// Consultar ignores any sucursalId of 0 or less, so an entry with id 0 means no branch filter.
    /// </summary>
    public static List<ComboItem> Sucursales() => InvComun.Sucursales("Todas");

    public static List<ComboItem> Categorias()
    {
        using var cn = Db.Open();
        // Una categoría cuenta si tiene productos: de forma directa
        // (p.categoria_id) o a través de su subcategoría. Si ninguna consulta
        // trae filas, se listan todas las categorías vigentes.
        string[] sqls =
        {
            @"SELECT DISTINCT c.id, c.nombre FROM categorias c
               INNER JOIN productos p ON p.categoria_id = c.id
               WHERE COALESCE(c.borrado,0) = 0 ORDER BY c.nombre",
            @"SELECT DISTINCT c.id, c.nombre FROM categorias c
               INNER JOIN subcategorias sc ON sc.categoria_id = c.id
               INNER JOIN productos p ON p.subcategoria_id = sc.id
               WHERE COALESCE(c.borrado,0) = 0 ORDER BY c.nombre",
            "SELECT id, nombre FROM categorias WHERE COALESCE(borrado,0) = 0 ORDER BY nombre",
        };
        // The leading id 0 entry is the no-filter choice, because Consultar applies the category
        // filter only when the id is above 0.
        var list = new List<ComboItem> { new(0, "Todas") };
        foreach (var sql in sqls)
        {
            var rows = Db.Query(cn, sql);
            // An empty result moves on to the next, broader query. The break after the first
            // non-empty query keeps rows from two queries from being mixed or duplicated. If every
            // query is empty, only "Todas" is returned.
            if (rows.Count == 0) continue;
            foreach (var r in rows)
                list.Add(new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? ""));
            break;
        }
        return list;
    }

    public static List<SubcategoriaItem> Subcategorias()
    {
        using var cn = Db.Open();
        string[] sqls =
        {
            @"SELECT DISTINCT sc.id, sc.categoria_id, sc.nombre FROM subcategorias sc
               INNER JOIN productos p ON p.subcategoria_id = sc.id
               WHERE COALESCE(sc.borrado,0) = 0 ORDER BY sc.nombre",
            "SELECT id, categoria_id, nombre FROM subcategorias WHERE COALESCE(borrado,0) = 0 ORDER BY nombre",
        };
        // Items carry their categoria_id, and the placeholder uses 0 for both ids.
        var list = new List<SubcategoriaItem> { new(0, 0, "Todas") };
        foreach (var sql in sqls)
        {
            var rows = Db.Query(cn, sql);
            if (rows.Count == 0) continue;
            // A NULL categoria_id becomes 0, the same value the placeholder uses.
            foreach (var r in rows)
                list.Add(new SubcategoriaItem(Convert.ToInt64(r["id"]),
                    r["categoria_id"] == null ? 0 : Convert.ToInt64(r["categoria_id"]),
                    Convert.ToString(r["nombre"]) ?? ""));
            break;
        }
        return list;
    }

    /// <summary>
    /// Each detail line's unit cost is the line's own costo_unitario, else the product's
    /// costo_promedio, else p.costo, else 0. NULLIF turns a stored 0 into NULL so it falls through.
    /// For example, costo_unitario 0, costo_promedio 1200 and cantidad 3 give 3600.
    /// </summary>
    private const string SumaCostoLinea =
        "SUM(d.cantidad * COALESCE(NULLIF(d.costo_unitario, 0), NULLIF(p.costo_promedio, 0), p.costo, 0))";

    /// <summary>
    /// This divisor strips VAT unless the product is exempt. It can only be used in a query that
    /// binds $iva. With iva 0.19, a subtotal of 11900 / 1.19 = 10000.
    /// </summary>
    private const string DivNeto =
        "(CASE WHEN MAX(COALESCE(p.iva_exento, 0)) = 1 THEN 1.0 ELSE 1.0 + $iva END)";

    /// <summary>
    /// Returns one row per branch, category, subcategory, day, sale, product and payment state,
    /// ordered for display.
    /// </summary>
    public static List<FilaVentaProducto> Consultar(DateTime desde, DateTime hasta,
        long sucursalId, long medioPagoId, long categoriaId, long subcategoriaId)
    {
        using var cn = Db.Open();
        var iva = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
        // A configured rate of 0 or below falls back to 19%.
        if (iva <= 0) iva = 0.19;
        // The bounds cover whole days and are compared as text with v.fecha. They match fecha
        // values stored as 'yyyy-MM-dd HH:mm:ss'.
        var p = new List<(string, object?)>
        {
            ("$d", desde.ToString("yyyy-MM-dd") + " 00:00:00"),
            ("$h", hasta.ToString("yyyy-MM-dd") + " 23:59:59"),
            ("$iva", iva),
        };
        // Each filter is added only for a positive id. Its value goes in as a parameter and is
        // never spliced into the SQL.
        var where = "";
        if (sucursalId > 0) { where += " AND v.sucursal_id = $suc"; p.Add(("$suc", sucursalId)); }
        // Id 6 selects credit sales by state and skips the medio_pago_id filter.
        if (medioPagoId == 6) where += " AND v.estado_pago = 'DEBE'";
        else if (medioPagoId > 0) { where += " AND v.medio_pago_id = $mp"; p.Add(("$mp", medioPagoId)); }
        // The category comes from the subcategory first and from the product second, which is the
        // same rule the categorias join uses.
        if (categoriaId > 0) { where += " AND COALESCE(sc.categoria_id, p.categoria_id) = $cat"; p.Add(("$cat", categoriaId)); }
        if (subcategoriaId > 0) { where += " AND p.subcategoria_id = $sub"; p.Add(("$sub", subcategoriaId)); }

        // Only undeleted BOLETA or FACTURA documents that are PAGADO or DEBE are included. Unit
        // costs are total cost divided by quantity, or 0 when the quantity is not positive.
        // sin_costo is 1 when the summed cost is 0 or below. Grouping on COALESCE(...,0) makes all
        // rows without a category or subcategory fall together under the 'Sin ...' labels.
        var sql = $@"
            SELECT suc.nombre AS sucursal,
                   COALESCE(cat.nombre, 'Sin categoría') AS categoria,
                   COALESCE(sc.nombre, 'Sin subcategoría') AS subcategoria,
                   date(v.fecha) AS fecha,
                   v.id AS venta_id,
                   p.nombre AS producto,
                   COALESCE(u.nombre, '') AS unidad,
                   v.estado_pago AS estado_pago,
                   ROUND(SUM(d.cantidad), 2) AS total_cantidad,
                   SUM(d.subtotal) AS total_subtotal,
                   ROUND(CASE WHEN SUM(d.cantidad) > 0 THEN {SumaCostoLinea} / SUM(d.cantidad) ELSE 0 END / {DivNeto}, 2) AS costo_unitario_neto,
                   ROUND(CASE WHEN SUM(d.cantidad) > 0 THEN {SumaCostoLinea} / SUM(d.cantidad) ELSE 0 END, 2) AS costo_unitario_iva,
                   ROUND(SUM(d.subtotal) / {DivNeto}, 2) AS total_neto,
                   ROUND({SumaCostoLinea} / {DivNeto}, 2) AS costo_total_neto,
                   ROUND({SumaCostoLinea}, 2) AS costo_total_iva,
                   CASE WHEN {SumaCostoLinea} > 0 THEN 0 ELSE 1 END AS sin_costo
              FROM ventas v
              JOIN ventas_detalles d ON d.venta_id = v.id
              JOIN productos p ON p.id = d.producto_id
              LEFT JOIN subcategorias sc ON sc.id = p.subcategoria_id AND COALESCE(sc.borrado,0) = 0
              LEFT JOIN unidades u ON u.id = p.unidad_id
              LEFT JOIN categorias cat ON cat.id = COALESCE(sc.categoria_id, p.categoria_id) AND COALESCE(cat.borrado,0) = 0
              JOIN sucursales suc ON suc.id = v.sucursal_id
             WHERE v.fecha BETWEEN $d AND $h
               AND COALESCE(v.borrado,0) = 0
               AND UPPER(TRIM(v.tipo_documento)) IN ('BOLETA','FACTURA','FACTURA ELECTRÓNICA')
               AND v.estado_pago IN ('PAGADO','DEBE')
               {where}
             GROUP BY suc.id, COALESCE(cat.id, 0), COALESCE(sc.id, 0), date(v.fecha), v.id, p.id, v.estado_pago
             ORDER BY suc.nombre COLLATE NOCASE, categoria COLLATE NOCASE, fecha, producto COLLATE NOCASE";

        var result = new List<FilaVentaProducto>();
        // NULL numbers become 0 through Num. A NULL sin_costo counts as no cost.
        foreach (var r in Db.Query(cn, sql, p.ToArray()))
            result.Add(new FilaVentaProducto
            {
                Sucursal = Convert.ToString(r["sucursal"]) ?? "",
                Categoria = Convert.ToString(r["categoria"]) ?? "Sin categoría",
                Subcategoria = Convert.ToString(r["subcategoria"]) ?? "",
                Fecha = Convert.ToString(r["fecha"]) ?? "",
                VentaId = Convert.ToInt64(r["venta_id"]),
                Producto = Convert.ToString(r["producto"]) ?? "",
                Unidad = Convert.ToString(r["unidad"]) ?? "",
                EstadoPago = Convert.ToString(r["estado_pago"]) ?? "",
                TotalCantidad = Num(r["total_cantidad"]),
                TotalSubtotal = Num(r["total_subtotal"]),
                CostoUnitarioNeto = Num(r["costo_unitario_neto"]),
                CostoUnitarioIva = Num(r["costo_unitario_iva"]),
                TotalNeto = Num(r["total_neto"]),
                CostoTotalNeto = Num(r["costo_total_neto"]),
                CostoTotalIva = Num(r["costo_total_iva"]),
                SinCosto = Convert.ToInt64(r["sin_costo"] ?? 1) == 1,
            });
        return result;
    }

    /// <summary>
    /// Uses invariant culture, so a text value is parsed with '.' as the decimal point whatever the
    /// machine's culture.
    /// </summary>
    private static double Num(object? v) => v == null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// Accumulator that AgruparGeneral keeps for each category and product name.
    /// </summary>
    public class ProductoGeneral
    {
        public double Cantidad { get; set; }
        public double Subtotal { get; set; }
        public double VentaNeta { get; set; }
        public double Costo { get; set; }
        public double CostoUnit { get; set; }
        public bool SinCosto { get; set; }
        public string Producto { get; init; } = "";
        public string Unidad { get; set; } = "";
    }

    /// <summary>
    /// Rows without cost are only counted in SinCosto. Leaving them out of both sale and cost keeps
    /// the margin from being inflated by sales that have no cost. For example, a row with sale 1000
    /// and cost 600 plus a costless row with sale 500 give Venta 1000, Costo 600, Margen 400, Pct
    /// 40, Recargo 66.67, ConCosto 1 and SinCosto 1.
    /// </summary>
    public static TotalesMargen Totales(IEnumerable<FilaVentaProducto> filas, bool conIva)
    {
        double venta = 0, costo = 0;
        int conC = 0, sinC = 0;
        foreach (var f in filas)
        {
            if (f.SinCosto) { sinC++; continue; }
            venta += f.Venta(conIva);
            costo += f.Costo(conIva);
            conC++;
        }
        var margen = venta - costo;
        return new TotalesMargen(venta, costo, margen, Pct(margen, venta), Recargo(margen, costo), conC, sinC);
    }

    /// <summary>
    /// Rows with the same category and product name merge across branches, days and sales. Both
    /// levels are sorted with OrdenEs.
    /// </summary>
    public static List<(string Cat, List<ProductoGeneral> Prod)> AgruparGeneral(
        IEnumerable<FilaVentaProducto> filas, bool conIva)
    {
        var dict = new Dictionary<string, Dictionary<string, ProductoGeneral>>();
        foreach (var f in filas)
        {
            var cat = string.IsNullOrEmpty(f.Categoria) ? "Sin categoría" : f.Categoria;
            // The dictionaries use the default ordinal keys, so "Café" and "cafe" stay separate
            // entries. OrdenEs only places them next to each other.
            if (!dict.TryGetValue(cat, out var productos)) dict[cat] = productos = new Dictionary<string, ProductoGeneral>();
            if (!productos.TryGetValue(f.Producto, out var acc))
                productos[f.Producto] = acc = new ProductoGeneral { Producto = f.Producto, Unidad = f.Unidad };
            acc.Cantidad += f.TotalCantidad;
            // Subtotal includes the sale of costless rows, while VentaNeta adds only rows that
            // have a cost.
            acc.Subtotal += f.Venta(conIva);
            // A single costless row marks the whole product SinCosto, while its rows with a cost
            // keep accumulating.
            if (f.SinCosto) { acc.SinCosto = true; continue; }
            acc.VentaNeta += f.Venta(conIva);
            acc.Costo += f.Costo(conIva);
            // CostoUnit keeps the last non-zero unit cost in row order, not an average.
            double cu = f.CostoUnit(conIva);
            if (cu != 0) acc.CostoUnit = cu;
        }
        return dict.OrderBy(kv => kv.Key, OrdenEs)
            .Select(kv => (kv.Key, kv.Value.Values.OrderBy(p => p.Producto, OrdenEs).ToList())).ToList();
    }

    /// <summary>
    /// Pct is the margin over the sale and Recargo is the margin over the cost. A zero or negative
    /// base gives 0. For example, margen 400 is 40% of venta 1000 and 66.67% of costo 600.
    /// </summary>
    public static double Pct(double margen, double venta) => venta > 0 ? margen / venta * 100.0 : 0;
    public static double Recargo(double margen, double costo) => costo > 0 ? margen / costo * 100.0 : 0;
}

// Lo vendido de un proveedor que se le atribuye vs. "Desconocido".
public class ResumenProveedor
{
    public string Rut { get; init; } = "";
    public double Unidades { get; set; }
    public double Venta { get; set; }
    public double Costo { get; set; }
    /// <summary>
    /// Worked out on each read from the current Venta and Costo.
    /// </summary>
    public double Margen => Venta - Costo;
}

public class DetalleProveedor
{
    public string Rut { get; init; } = "";
    public string Producto { get; init; } = "";
    public double Unidades { get; init; }
    public double Venta { get; init; }
    /// <summary>
    /// Nullable, unlike Costo in ResumenProveedor.
    /// </summary>
    public double? Costo { get; init; }
}

public class ResultadoVentasProveedor
{
    public string Desde { get; init; } = "";
    public string Hasta { get; init; } = "";
    public List<ResumenProveedor> Resumen { get; } = new();
    public List<DetalleProveedor> Detalle { get; } = new();
    /// <summary>
    /// Maps a rut to a display name for NombreProveedor.
    /// </summary>
    public Dictionary<string, string> ProvNombre { get; } = new();
    public double UnidadesAtribuidas { get; set; }
    public double VentaAtribuida { get; set; }
    public double UnidadesPeriodo { get; set; }
    public double VentaPeriodo { get; set; }

    /// <summary>
    /// The unknown share is the period total minus the attributed total, clamped at 0. For example,
    /// 100 period units and 80 attributed give 20 unknown.
    /// </summary>
    public double UnidadesDesconocido => Math.Max(0, UnidadesPeriodo - UnidadesAtribuidas);
    public double VentaDesconocido => Math.Max(0, VentaPeriodo - VentaAtribuida);
    /// <summary>
    /// Coverage is counted in units, so the example above gives 80. A period with no units gives 0.
    /// </summary>
    public double Cobertura => UnidadesPeriodo > 0 ? 100.0 * UnidadesAtribuidas / UnidadesPeriodo : 0;
    public bool SinDatos { get; set; }
    public string Error { get; set; } = "";

    /// <summary>
    /// An empty rut is shown as "Origen desconocido". A rut with a non-empty name is shown as "name
    /// (rut)". A rut that is not in the map, or whose name is empty, is shown as the rut alone.
    /// </summary>
    public string NombreProveedor(string rut)
    {
        if (rut.Length == 0) return "Origen desconocido";
        return ProvNombre.TryGetValue(rut, out var nombre) && nombre.Length > 0
            ? nombre + " (" + rut + ")"
            : rut;
    }
}
