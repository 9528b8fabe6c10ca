/*
 * Builds a purchase price comparison for a product. Sugerir feeds autocomplete with up to eight
 * catalog products and up to eight invoice descriptions. Buscar resolves the query to a catalog id
 * when it can, then loads matching invoice detail lines in a date range. Agrupar turns those lines
 * into per-supplier price statistics. Buscar reports failures through the Error property instead
 * of throwing.
 */
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Result of Buscar. An empty instance means no search ran. When Error is set, Pid and Producto
/// still carry whatever was resolved before the failure.
/// </summary>
public class ResultadoComparador
{
    public (long Id, string Codigo, string Nombre)? Producto { get; init; }
    public long Pid { get; init; }
    public List<LineaComparador> Lineas { get; init; } = new();
    public List<GrupoProveedor> Proveedores { get; init; } = new();
    public string? Error { get; init; }
}

public static class ComparadorPreciosService
{
    /// <summary>
    /// Cap on the detail lines Buscar reads, newest first, so the supplier statistics cover only
    /// these lines.
    /// </summary>
    public const int Limite = 800;

    /// <summary>Autocompletado: productos catalogados (código o descripción) + descripciones de factura.</summary>
    public static List<SugerenciaComparador> Sugerir(string q)
    {
        q = (q ?? "").Trim();
        var res = new List<SugerenciaComparador>();
        // Queries shorter than two characters return an empty list without opening the database.
        if (q.Length < 2) return res;
        try
        {
            using var cn = Db.Open();
            // Exact code matches sort first, because the comparison yields 1 for them and 0 for
            // the rest, and the sort is descending.
            foreach (var r in Db.Query(cn, @"
                SELECT p.id, IFNULL(p.codigo,'') AS codigo, IFNULL(p.nombre,'') AS nombre
                  FROM productos p
                 WHERE COALESCE(p.borrado,0) = 0
                   AND (p.codigo = $ex OR p.codigo LIKE $lk OR p.nombre LIKE $lk)
                 ORDER BY (p.codigo = $ex) DESC, p.nombre
                 LIMIT 8", ("$ex", q), ("$lk", $"%{q}%")))
                res.Add(new SugerenciaComparador { EsProducto = true, Id = (long)r["id"],
                    Codigo = (string)r["codigo"], Texto = (string)r["nombre"] });
            // Descriptions are grouped after trimming, so " Aceite " and "Aceite" count as one
            // suggestion, with the most frequent first.
            foreach (var r in Db.Query(cn, @"
                SELECT TRIM(d.descripcion) AS texto, COUNT(*) AS n
                  FROM compras_factura_detalle d
                 WHERE d.descripcion LIKE $lk AND TRIM(COALESCE(d.descripcion,'')) <> ''
                 GROUP BY TRIM(d.descripcion)
                 ORDER BY n DESC
                 LIMIT 8", ("$lk", $"%{q}%")))
                res.Add(new SugerenciaComparador { EsProducto = false, Texto = (string)r["texto"] });
        }
        catch { }
        // Any failure, even in the second query, still returns the catalog suggestions gathered so
        // far.
        return res;
    }

    /// <summary>
    /// Busca todas las compras que traen un producto: por catálogo (producto_id /
    /// producto_id_conciliado) y por descripción (coincidencia de texto).
    /// </summary>
    public static ResultadoComparador Buscar(string q, long pid, DateTime desde, DateTime hasta)
    {
        q = (q ?? "").Trim();
        // Empty text with no id gives an empty result with Pid 0 and no error.
        if (q.Length == 0 && pid <= 0) return new ResultadoComparador();

        (long Id, string Codigo, string Nombre)? prod = null;
        var lineas = new List<LineaComparador>();
        try
        {
            using var cn = Db.Open();

            // Selección de producto del catálogo (código exacto o clic desde la lista).
            if (pid <= 0 && q.Length > 0)
                pid = Db.Scalar<long>(cn, "SELECT id FROM productos WHERE codigo = $c AND COALESCE(borrado,0) = 0 LIMIT 1", ("$c", q));
            // A pid with no product row leaves prod null, but the pid still filters lines by id
            // below.
            if (pid > 0)
            {
                var pr = Db.Query(cn, "SELECT id, IFNULL(codigo,'') AS codigo, IFNULL(nombre,'') AS nombre FROM productos WHERE id = $p LIMIT 1", ("$p", pid));
                if (pr.Count > 0) prod = ((long)pr[0]["id"], (string)pr[0]["codigo"], (string)pr[0]["nombre"]);
            }

            // Cada parte de filtro con su propio parámetro.
            var partes = new List<string>();
            var pars = new List<(string, object?)>
            {
                ("$d", desde.ToString("yyyy-MM-dd")),
                ("$h", hasta.ToString("yyyy-MM-dd")),
                ("$lim", Limite),
            };
            // Filter parts are joined with OR. With pid 5 and q "arroz", a line matches if it is
            // conciliated to 5, assigned to 5, or its description contains "arroz".
            if (pid > 0)
            {
                partes.Add("(d.producto_id_conciliado = $pid OR d.producto_id = $pid)");
                pars.Add(("$pid", pid));
            }
            if (q.Length > 0)
            {
                partes.Add("d.descripcion LIKE $lk");
                pars.Add(("$lk", $"%{q}%"));
            }
            // Con producto elegido y sin texto, también traemos líneas sin catálogo que se llaman igual
            // (p.ej. el mismo producto mal clasificado en otra factura).
            if (prod != null && q.Length == 0)
            {
                // This applies only when a product was picked by id with no text. Its name is
                // matched as a substring, so short names pull in many lines.
                partes.Add("d.descripcion LIKE $lkn");
                pars.Add(("$lkn", $"%{prod.Value.Nombre}%"));
            }
            if (partes.Count == 0) partes.Add("1=0");

            // Only the OR group is spliced into the SQL; every value stays a bound parameter.
            // BETWEEN includes both end dates, and lines whose neto is not positive are dropped.
            var sql = $@"
                SELECT d.id, IFNULL(d.descripcion,'') AS descripcion, IFNULL(d.cantidad,0) AS cantidad,
                       IFNULL(d.neto,0) AS neto, IFNULL(d.subtotal,0) AS subtotal,
                       d.producto_id_conciliado, d.producto_id,
                       date(f.fecha) AS fecha, IFNULL(f.folio,'') AS folio, IFNULL(f.tipo_doc,'') AS tipo_doc,
                       IFNULL(f.rut_proveedor,'') AS rut_proveedor,
                       COALESCE(NULLIF(TRIM(f.razon_social_prov),''), NULLIF(f.rut_proveedor,''), '(sin proveedor)') AS proveedor
                  FROM compras_factura_detalle d
                  JOIN compras_factura f ON f.id = d.compra_id
                 WHERE COALESCE(f.borrado,0) = 0
                   AND date(f.fecha) BETWEEN $d AND $h
                   AND d.neto > 0
                   AND ({string.Join(" OR ", partes)})
                 ORDER BY date(f.fecha) DESC, d.id DESC
                 LIMIT $lim";
            foreach (var r in Db.Query(cn, sql, pars.ToArray()))
            {
                // Nullable id columns are kept as null rather than converted, so the Exacto test
                // below never matches a missing id.
                var cid = r["producto_id_conciliado"] is null ? (long?)null : Convert.ToInt64(r["producto_id_conciliado"]);
                var prid = r["producto_id"] is null ? (long?)null : Convert.ToInt64(r["producto_id"]);
                // Exacto marks lines tied to the product by id, as opposed to lines that matched
                // only by text.
                lineas.Add(new LineaComparador
                {
                    Id = (long)r["id"],
                    Descripcion = (string)r["descripcion"],
                    Cantidad = Convert.ToDouble(r["cantidad"]),
                    Neto = Convert.ToDouble(r["neto"]),
                    Subtotal = Convert.ToDouble(r["subtotal"]),
                    Fecha = Convert.ToString(r["fecha"]) ?? "",
                    Folio = (string)r["folio"],
                    TipoDoc = (string)r["tipo_doc"],
                    RutProveedor = (string)r["rut_proveedor"],
                    Proveedor = (string)r["proveedor"],
                    Exacto = pid > 0 && (cid == pid || prid == pid),
                });
            }
        }
        catch (Exception ex)
        {
            // On failure, any lines already read are discarded.
            return new ResultadoComparador { Error = ex.Message, Pid = pid, Producto = prod };
        }

        return new ResultadoComparador
        {
            Pid = pid,
            Producto = prod,
            Lineas = lineas,
            Proveedores = Agrupar(lineas),
        };
    }

    /// <summary>Agrupa por proveedor (rut o nombre): mín/máx/promedio/última/veces comprado.</summary>
    public static List<GrupoProveedor> Agrupar(List<LineaComparador> lineas)
    {
        var provs = new Dictionary<string, GrupoProveedor>();
        var orden = new List<string>();
        foreach (var l in lineas)
        {
            // The group key is the RUT when present, otherwise the display name. This means every
            // line shown as "(sin proveedor)" falls into one shared group.
            var k = l.RutProveedor.Length > 0 ? l.RutProveedor : l.Proveedor;
            if (!provs.TryGetValue(k, out var g))
            {
                // Min and Max start from the first line's neto, so the comparisons below stay
                // correct.
                g = new GrupoProveedor { Nombre = l.Proveedor, Rut = l.RutProveedor, Min = l.Neto, Max = l.Neto };
                provs[k] = g; orden.Add(k);
            }
            // Ordinal comparison works for yyyy-MM-dd text. Only a strictly later date replaces
            // UltPrecio, so on a tie the line seen first, which has the higher id, keeps it.
            var n = l.Neto;
            g.Min = Math.Min(g.Min, n);
            g.Max = Math.Max(g.Max, n);
            // Suma divided by N gives the average price, and Cantidad totals the units bought.
            g.Suma += n; g.N++; g.Cantidad += l.Cantidad;
            // Las líneas vienen por fecha DESC: la primera que entra es la más reciente.
            if (g.UltFecha.Length == 0 || string.CompareOrdinal(l.Fecha, g.UltFecha) > 0)
            { g.UltFecha = l.Fecha; g.UltPrecio = n; }
            if (l.Exacto) g.Exactos++;
        }
        // Groups are sorted cheapest last price first. OrderBy is stable, so ties keep the order
        // in which suppliers first appeared, which is most recent first.
        return orden.Select(k => provs[k]).OrderBy(g => g.UltPrecio).ToList();
    }
}
