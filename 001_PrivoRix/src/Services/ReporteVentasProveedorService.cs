/*
 * Builds a sales-by-supplier report with a FIFO engine. Purchase lines become per-product lots in
 * chronological order, optionally narrowed by a product text filter. Sales and other stock
 * outflows up to the period end then consume those lots. Only in-period sales accumulate units,
 * net sales and cost per product and supplier; earlier sales and other outflows only deplete lots.
 * A separate query totals all in-period sales regardless of supplier. The supplier filter is
 * applied last, to the summary and detail lists only, and text formatting helpers render the
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>FEEF: los productos de un proveedor + todo lo que se vende de
/// ellos (todos los proveedores). Motor FIFO sobre lotes de compra.</summary>
public static class ReporteVentasProveedorService
{
    /// <summary>
    /// Gross-to-net divisor for taxed lines, e.g. a subtotal of 11900 becomes 10000 net.
    /// </summary>
    public const double Iva = 1.19;
    /// <summary>
    /// Tolerance that absorbs floating-point leftovers when quantities are subtracted.
    /// </summary>
    private const double Eps = 1e-9;
    /// <summary>
    /// Spliced verbatim into SQL, so it must remain a valid parenthesised list literal.
    /// </summary>
    private const string TiposVenta = "('BOLETA','FACTURA','FACTURA ELECTRÓNICA')";
    /// <summary>
    /// Chilean culture, so thousands use "." and decimals use ",".
    /// </summary>
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Resto is the quantity still unconsumed and is decremented in place by the FIFO pass; Costo
    /// is multiplied by units, so it acts as a unit cost.
    /// </summary>
    private sealed class Lote { public double Resto; public double Costo; public string Rut = ""; public string Ts = ""; }
    private sealed class Consumo
    {
        public long Seq;            // desempate determinista
        public string Ts = "";
        public bool EsVenta;
        public double Cant;
        public double Venta;        // $ neto de la venta completa (solo consumos de venta)
        /// <summary>
        /// True only for sales at or after the period start; anything earlier still consumes lots
        /// but is never reported.
        /// </summary>
        public bool EnPeriodo;
    }

    /// <summary>
    /// Reversed dates are swapped. Bounds become whole-day text timestamps because every date
    /// comparison here is ordinal string comparison.
    /// </summary>
    public static ResultadoVentasProveedor Calcular(DateTime desde, DateTime hasta, string? proveedor, string? producto)
    {
        if (desde > hasta) (desde, hasta) = (hasta, desde);
        string d1 = desde.ToString("yyyy-MM-dd") + " 00:00:00";
        string h1 = hasta.ToString("yyyy-MM-dd") + " 23:59:59";
        string prov = (proveedor ?? "").Trim();
        string q = (producto ?? "").Trim();

        var r = new ResultadoVentasProveedor
        {
            Desde = desde.ToString("yyyy-MM-dd"),
            Hasta = hasta.ToString("yyyy-MM-dd"),
        };
        // Per-product lots, product display names, per-product-per-RUT accumulators and per-RUT
        // summaries; all are filled inside the try block.
        var lotes = new Dictionary<long, List<Lote>>();
        var nombres = new Dictionary<long, string>();
        var acc = new Dictionary<long, Dictionary<string, (double Un, double Venta, double? Costo)>>();
        var resumen = new Dictionary<string, ResumenProveedor>();

        try
        {
            using var con = Db.Open();

            // 1) Lotes de compra en orden cronológico
            foreach (var c in Db.Query(con, @"
                SELECT f.fecha, f.rut_proveedor AS rut, f.razon_social_prov AS razon,
                       COALESCE(d.producto_id_conciliado, d.producto_id) AS pid, d.cantidad, d.neto
                  FROM compras_factura_detalle d
                  JOIN compras_factura f ON f.id = d.compra_id
                 WHERE COALESCE(d.producto_id_conciliado, d.producto_id) IS NOT NULL
                   AND d.cantidad > 0 AND COALESCE(f.borrado,0) = 0
                 ORDER BY f.fecha ASC, f.id ASC, d.id ASC"))
            {
                string rut = (Convert.ToString(c["rut"]) ?? "").Trim();
                // Lines without a supplier RUT are grouped under a shared placeholder key.
                if (rut.Length == 0) rut = "(sin RUT)";
                long pid = Convert.ToInt64(c["pid"]);
                string fecha = Convert.ToString(c["fecha"]) ?? "";
                if (!lotes.TryGetValue(pid, out var lista)) lotes[pid] = lista = new List<Lote>();
                // The lot date is truncated to midnight, so stock bought on a given day can serve
                // any sale made later that same day.
                lista.Add(new Lote
                {
                    Resto = Num(c["cantidad"]), Costo = Num(c["neto"]), Rut = rut,
                    Ts = (fecha.Length >= 10 ? fecha[..10] : fecha) + " 00:00:00",
                });
                string rz = Convert.ToString(c["razon"]) ?? "";
                // A later non-empty company name overwrites an earlier one for the same RUT.
                if (rz.Length > 0) r.ProvNombre[rut] = rz;
            }

            // With no purchase lots at all, the result is flagged empty and the period totals are
            // skipped.
            if (lotes.Count == 0) { r.SinDatos = true; return r; }

            // 2) Filtro de producto (quedan solo los que coincidan)
            if (q.Length > 0)
            {
                // Substring match on name or code; lots for any product that does not match are
                // dropped, which also excludes its sales below.
                var match = new HashSet<long>(Db.Query(con,
                    "SELECT id FROM productos WHERE nombre LIKE $q OR codigo LIKE $q",
                    ("$q", "%" + q + "%")).Select(x => Convert.ToInt64(x["id"])));
                foreach (var k in lotes.Keys.Where(k => !match.Contains(k)).ToList())
                    lotes.Remove(k);
            }

            const string noAnulada = "UPPER(TRIM(COALESCE(v.estado_documento,''))) <> 'ANULADO' " +
                                     "AND UPPER(TRIM(COALESCE(v.estado_pago,''))) <> 'ANULADO'";

            // If the filter removed every product, the FIFO work is skipped, but period totals are
            // still computed.
            if (lotes.Count > 0)
            {
                foreach (var p in Db.Query(con, "SELECT id, codigo, nombre FROM productos"))
                {
                    long pid = Convert.ToInt64(p["id"]);
                    if (lotes.ContainsKey(pid))
                        nombres[pid] = (Convert.ToString(p["codigo"]) ?? "").Trim() + " — " + Convert.ToString(p["nombre"]);
                }

                // 3) Consumos: ventas reales + otras salidas
                var consumos = new Dictionary<long, List<Consumo>>();
                long seq = 0;
                foreach (var v in Db.Query(con, @"
                    SELECT v.fecha AS ts, vd.producto_id AS pid, vd.cantidad AS cant, vd.subtotal,
                           COALESCE(p.iva_exento, 0) AS exento
                      FROM ventas_detalles vd
                      JOIN ventas v ON v.id = vd.venta_id
                      LEFT JOIN productos p ON p.id = vd.producto_id
                     WHERE vd.cantidad > 0 AND v.fecha <= $hf
                       AND COALESCE(v.borrado,0) = 0
                       AND UPPER(TRIM(v.tipo_documento)) IN " + TiposVenta + @"
                       AND " + noAnulada + @"
                     ORDER BY v.fecha ASC, v.id ASC, vd.id ASC", ("$hf", h1)))
                {
                    long pid = Convert.ToInt64(v["pid"]);
                    // Sales of products without lots cannot be attributed to any supplier and are
                    // ignored.
                    if (!lotes.ContainsKey(pid)) continue;
                    double sub = Num(v["subtotal"]);
                    // A product that is not tax-exempt has its subtotal divided by Iva, so 1190
                    // becomes 1000 net.
                    if (Convert.ToInt64(v["exento"] ?? 0) == 0) sub /= Iva;
                    string ts = Convert.ToString(v["ts"]) ?? "";
                    if (!consumos.TryGetValue(pid, out var cs)) consumos[pid] = cs = new List<Consumo>();
                    cs.Add(new Consumo { Seq = seq++, Ts = ts, EsVenta = true,
                                         Cant = Num(v["cant"]), Venta = sub,
                                         EnPeriodo = string.CompareOrdinal(ts, d1) >= 0 });
                }
                // Non-sale outflows, excluding sale document types already read above and
                // warehouse transfers. They reduce lot stock but never add to the report.
                foreach (var s in Db.Query(con, @"
                    SELECT fecha AS ts, producto_id AS pid, salida AS cant
                      FROM inventario_movimientos
                     WHERE salida > 0 AND fecha <= $hf AND COALESCE(borrado,0) = 0
                       AND UPPER(TRIM(COALESCE(doc_ref_tipo,''))) NOT IN
                           ('BOLETA','FACTURA','FACTURA ELECTRÓNICA','FACT. ELECTRONICA','TRASPASO BODEGA')
                     ORDER BY fecha ASC, id ASC", ("$hf", h1)))
                {
                    long pid = Convert.ToInt64(s["pid"]);
                    if (!lotes.ContainsKey(pid)) continue;
                    if (!consumos.TryGetValue(pid, out var cs)) consumos[pid] = cs = new List<Consumo>();
                    cs.Add(new Consumo { Seq = seq++, Ts = Convert.ToString(s["ts"]) ?? "",
                                         EsVenta = false, Cant = Num(s["cant"]), Venta = 0, EnPeriodo = false });
                }

                // 4) FIFO: una pasada por producto
                foreach (var (pid, ls) in lotes)
                {
                    // Sales received lower Seq numbers than outflows, so at identical timestamps
                    // sales consume lots first; otherwise original query order breaks ties.
                    List<Consumo> cs = consumos.TryGetValue(pid, out var list)
                        ? list.OrderBy(c => c.Ts, StringComparer.Ordinal)
                              .ThenBy(c => c.Seq).ToList()
                        : new List<Consumo>();
                    // Shared cursor across this product's consumptions: lots before idx are
                    // exhausted, so each lot is visited once.
                    int idx = 0;
                    foreach (var c in cs)
                    {
                        double aun = c.Cant;
                        // A consumption may only draw from lots dated at or before it; stock
                        // bought later cannot cover an earlier sale.
                        while (aun > Eps && idx < ls.Count && string.CompareOrdinal(ls[idx].Ts, c.Ts) <= 0)
                        {
                            double q2 = Math.Min(aun, ls[idx].Resto);
                            ls[idx].Resto -= q2;
                            aun -= q2;
                            if (c.EsVenta && c.EnPeriodo)
                            {
                                string rut = ls[idx].Rut;
                                // Sale value is split in proportion to units, e.g. 10 units sold
                                // for 1000 with 4 taken from this lot gives 400.
                                double venta = c.Venta * q2 / c.Cant;
                                double costo = q2 * ls[idx].Costo;
                                Sumar(acc, pid, rut, q2, venta, costo);
                                if (!resumen.TryGetValue(rut, out var rs))
                                    resumen[rut] = rs = new ResumenProveedor { Rut = rut };
                                rs.Unidades += q2; rs.Venta += venta; rs.Costo += costo;
                                r.UnidadesAtribuidas += q2; r.VentaAtribuida += venta;
                            }
                            // The cursor moves on only once the lot is empty; otherwise the loop
                            // ends because aun reached zero.
                            if (ls[idx].Resto <= Eps) idx++;
                        }
                        // In-period sale units with no eligible lot are booked under an empty RUT
                        // with unknown cost; leftover non-sale outflows are simply dropped.
                        if (aun > Eps && c.EsVenta && c.EnPeriodo)
                            Sumar(acc, pid, "", aun, c.Venta * aun / c.Cant, null);
                    }
                }
            }

            // 5) Totales del universo de venta (TODOS los productos)
            var prm = new List<(string, object)> { ("$d", d1), ("$h", h1) };
            string sql = @"
                SELECT COALESCE(SUM(vd.cantidad),0) AS un,
                       COALESCE(SUM(CASE WHEN COALESCE(p.iva_exento,0) = 1
                                         THEN vd.subtotal ELSE vd.subtotal / " + Iva.ToString(CultureInfo.InvariantCulture) + @" END),0) AS venta
                  FROM ventas_detalles vd
                  JOIN ventas v ON v.id = vd.venta_id
                  LEFT JOIN productos p ON p.id = vd.producto_id
                 WHERE vd.cantidad > 0 AND v.fecha BETWEEN $d AND $h
                   AND COALESCE(v.borrado,0) = 0
                   AND UPPER(TRIM(v.tipo_documento)) IN " + TiposVenta + @"
                   AND " + noAnulada;
            // The product filter also narrows the period totals, but the supplier filter never
            // does.
            if (q.Length > 0) { sql += " AND (p.nombre LIKE $q OR p.codigo LIKE $q)"; prm.Add(("$q", "%" + q + "%")); }
            var tot = Db.Query(con, sql, prm.ToArray());
            if (tot.Count > 0) { r.UnidadesPeriodo = Num(tot[0]["un"]); r.VentaPeriodo = Num(tot[0]["venta"]); }
        }
        catch (Exception ex)
        {
            // On failure the partial result is returned with the message, and the summary and
            // detail stay empty.
            r.Error = "No se pudo generar el informe: " + ex.Message;
            return r;
        }

        foreach (var rs in resumen.Values)
            if (prov.Length == 0 || rs.Rut == prov) r.Resumen.Add(rs);
        // Suppliers with the most attributed units come first.
        r.Resumen.Sort((a, b) => b.Unidades.CompareTo(a.Unidades));

        foreach (var (pid, porProv) in acc)
            foreach (var (rut, (un, venta, costo)) in porProv)
            {
                // With a supplier filter set, the empty-RUT unattributed rows are excluded as
                // well.
                if (prov.Length > 0 && rut != prov) continue;
                if (un <= Eps) continue;
                r.Detalle.Add(new DetalleProveedor
                {
                    Producto = nombres.TryGetValue(pid, out var nm) ? nm : ("Producto #" + pid),
                    Rut = rut, Unidades = un, Venta = venta, Costo = costo,
                });
            }
        // Detail is grouped alphabetically by product, case-insensitively, with the largest
        // supplier first within each product.
        r.Detalle.Sort((a, b) =>
        {
            int c = string.Compare(a.Producto, b.Producto, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : b.Unidades.CompareTo(a.Unidades);
        });

        return r;
    }

    // rut vacío: unidades sin lote atribuible, su costo queda desconocido (null)
    private static void Sumar(Dictionary<long, Dictionary<string, (double Un, double Venta, double? Costo)>> acc,
                              long pid, string rut, double un, double venta, double? costo)
    {
        if (!acc.TryGetValue(pid, out var porProv)) acc[pid] = porProv = new Dictionary<string, (double, double, double?)>();
        // A new real-RUT entry starts its cost at 0; the empty RUT starts at null and so keeps
        // null forever.
        if (!porProv.TryGetValue(rut, out var c)) c = (0, 0, rut.Length == 0 ? null : 0);
        porProv[rut] = (c.Un + un, c.Venta + venta, c.Costo == null ? null : c.Costo + (costo ?? 0));
    }

    /// <summary>Proveedores con nombre conocido; ordenados por nombre.</summary>
    public static List<(string Rut, string Linea)> OpcionesProveedor(ResultadoVentasProveedor r)
        => r.ProvNombre.OrderBy(k => k.Value, StringComparer.OrdinalIgnoreCase)
                       .Select(k => (k.Key, k.Value + " (" + k.Key + ")"))
                       .ToList();

    /// <summary>
    /// Null counts as 0; string values parse with invariant culture.
    /// </summary>
    private static double Num(object? v) => v == null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds half away from zero to an integer, e.g. 1234.5 gives "1.235".
    /// </summary>
    public static string Fmt(double n) => Math.Round(n, MidpointRounding.AwayFromZero).ToString("#,##0", Cl);
    /// <summary>
    /// Values within 0.005 of an integer print without decimals, e.g. 2.999 gives "3", while 2.5
    /// gives "2,50".
    /// </summary>
    public static string FmtU(double f)
        => Math.Abs(f - Math.Round(f)) < 0.005
            ? Math.Round(f, MidpointRounding.AwayFromZero).ToString("#,##0", Cl)
            : Math.Round(f, 2, MidpointRounding.AwayFromZero).ToString("#,##0.00", Cl);
    /// <summary>
    /// One decimal, rounding half away from zero, e.g. 12.25 gives "12,3".
    /// </summary>
    public static string Fmt1(double p) => Math.Round(p, 1, MidpointRounding.AwayFromZero).ToString("#,##0.0", Cl);
}
