/*
 * Reconciles purchase-invoice detail lines with inventory products. Users list the tray, pick
 * products through a scored search, adjust quantity and cost beforehand, and store
 * supplier-description mappings. Registering groups lines per document and product, writes one
 * dated kardex movement per group, advances the average cost only for the newest purchase, and
 * refreshes pack costs. Reversing posts the opposite movement in the branch where the original
 * landed and clears the line. Registrar and Revertir each wrap RegistrarEn or RevertirEn in their
 * own transaction; the internal methods expect a connection already inside a transaction.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

/// <summary>
/// Conciliación de líneas de facturas de compra contra productos: registra la
/// entrada al stock (o la salida, en notas de crédito) con su kardex, el costo
/// promedio del producto y el de los packs que lo usan, y permite revertirla.
/// </summary>
public static class ConciliacionService
{
    /// <summary>
    /// Caps the tray query. Rows are ordered newest date first, so when more than 800 lines match,
    /// the oldest ones are the ones left out.
    /// </summary>
    public const int LimiteFilas = 800;

    /// <summary>
    /// Each prefix is joined to the supplier RUT by RefTipo to form doc_ref_tipo in
    /// inventario_movimientos. EsLaCompraMasReciente matches the purchase prefix with a LIKE
    /// pattern, and SucursalDeLaEntrada matches it exactly. The reversal prefixes begin with
    /// different text, so reversal rows never count as purchase entries.
    /// </summary>
    private const string RefCompra = "Compra Prov. RUT: ";
    private const string RefReversa = "Reversa Compra Prov. RUT: ";
    /// <summary>
    /// Credit-note prefixes. SucursalDeLaEntrada looks up RefNotaCredito when reversing a credit
    /// note, so the text written at registration and at lookup must stay identical.
    /// </summary>
    private const string RefNotaCredito = "NC Compra Prov. RUT: ";
    private const string RefReversaNc = "Reversa NC Compra Prov. RUT: ";

    /// <summary>
    /// Cláusula WHERE común de la bandeja de conciliación: las facturas no manuales
    /// y, de las manuales, las líneas sin producto asignado.
    /// </summary>
    public const string FiltroConciliable =
        "(COALESCE(f.is_manual,0) = 0 OR d.producto_id IS NULL)";

    /// <summary>
    /// El documento es una nota de crédito (tipo_doc "Nota de Cr..."): concilia en
    /// negativo (resta del stock) y revierte sumando.
    /// </summary>
    public static bool EsNotaCredito(string tipoDoc)
        => (tipoDoc ?? "").Trim().StartsWith("Nota de Cr", StringComparison.OrdinalIgnoreCase);

    public static (List<LineaBandeja> Lineas, string? Error) Listar(
        DateTime? desde, DateTime? hasta, string proveedor, string folio, string estado)
    {
        var lineas = new List<LineaBandeja>();
        try
        {
            // The bounds come from InvComun.Rango. The SQL compares only their first 10 characters
            // with those of f.fecha, so any time part on either side is ignored.
            var (d, h) = InvComun.Rango(desde, hasta);
            using var cn = Db.Open();
            // The pago filter lets a voided invoice show only lines that are already reconciled.
            // Those lines can be reversed from the tray, but pending lines of a voided invoice
            // never appear, so they cannot be registered from here.
            var rows = Db.Query(cn, $@"
                SELECT f.fecha, f.rut_proveedor,
                       COALESCE(NULLIF(f.razon_social_prov,''),'SIN PROV') AS razon_social_prov,
                       f.folio, f.tipo_doc, d.id AS det_id, d.compra_id, d.descripcion AS desc_prov,
                       d.cantidad, d.subtotal,
                       CASE WHEN d.cantidad IS NULL OR d.cantidad = 0 THEN NULL ELSE d.subtotal / d.cantidad END AS costo_unit,
                       d.producto_id_conciliado, p.nombre AS producto_nombre, d.conciliado
                  FROM compras_factura_detalle d
                  JOIN compras_factura f ON f.id = d.compra_id
                  LEFT JOIN productos p ON p.id = d.producto_id_conciliado
                 WHERE substr(f.fecha,1,10) >= substr($d,1,10) AND substr(f.fecha,1,10) <= substr($h,1,10)
                   AND {FiltroConciliable}
                   AND COALESCE(f.borrado,0) = 0
                   -- Una factura ANULADA no puede sumar stock al conciliarse (la web
                   -- sí lo permitía); sus líneas ya conciliadas siguen a la vista
                   -- para poder revertirlas.
                   AND (f.pago <> 'ANULADO' OR d.conciliado = 1)
                   AND ($prov = '' OR f.razon_social_prov LIKE '%' || $prov || '%' OR f.rut_proveedor LIKE '%' || $prov || '%')
                   AND ($fol = '' OR f.folio LIKE '%' || $fol || '%')
                   AND ($est = 'todos' OR ($est = 'conciliados' AND d.conciliado = 1)
                        OR ($est NOT IN ('todos','conciliados') AND d.conciliado = 0))
                 ORDER BY f.fecha DESC, f.razon_social_prov, d.id DESC
                 LIMIT {LimiteFilas}",
                ("$d", d), ("$h", h), ("$prov", (proveedor ?? "").Trim()), ("$fol", (folio ?? "").Trim()),
                ("$est", estado ?? "pendiente"));
            foreach (var r in rows)
            {
                // A null column comes back as null from Db.Query, and here it maps to "no product
                // assigned".
                long? prodId = r["producto_id_conciliado"] != null
                    ? Convert.ToInt64(r["producto_id_conciliado"]) : null;
                // Null quantity or unit cost becomes 0. The SQL yields a null cost_unit when the
                // quantity is null or zero, so those lines show a zero cost instead of dividing by
                // zero.
                lineas.Add(new LineaBandeja
                {
                    DetId = Convert.ToInt64(r["det_id"]),
                    CompraId = Convert.ToInt64(r["compra_id"]),
                    Fecha = Convert.ToString(r["fecha"]) ?? "",
                    Proveedor = Convert.ToString(r["razon_social_prov"]) ?? "",
                    Rut = Convert.ToString(r["rut_proveedor"]) ?? "",
                    Folio = Convert.ToString(r["folio"]) ?? "",
                    TipoDoc = Convert.ToString(r["tipo_doc"]) ?? "",
                    DescProv = Convert.ToString(r["desc_prov"]) ?? "",
                    Cantidad = r["cantidad"] == null ? 0d : Convert.ToDouble(r["cantidad"]),
                    CostoUnit = r["costo_unit"] == null ? 0d : Convert.ToDouble(r["costo_unit"]),
                    ProductoIdConciliado = prodId,
                    ProductoNombre = Convert.ToString(r["producto_nombre"]) ?? "",
                    Conciliado = Convert.ToInt64(r["conciliado"]) == 1,
                });
            }
            // The catch branch below returns whatever lines were added before the exception, so on
            // error the list may be partial.
            return (lineas, null);
        }
        catch (Exception ex) { return (lineas, "Error al cargar la bandeja: " + ex.Message); }
    }

    /// <summary>Estado de conciliación en bloque: id → (conciliado, producto, nombre).</summary>
    public static Dictionary<long, (bool conciliado, long? productoId, string producto)> Estados(IEnumerable<long> detIds)
    {
        // Runs one query per distinct id. Ids with no detail row are left out of the dictionary
        // rather than given a default. Unlike Listar, exceptions are not caught here.
        var o = new Dictionary<long, (bool, long?, string)>();
        using var cn = Db.Open();
        foreach (var id in detIds.Distinct())
        {
            var r = Db.Query(cn, @"
                SELECT d.conciliado, d.producto_id_conciliado, p.nombre
                  FROM compras_factura_detalle d
                  LEFT JOIN productos p ON p.id = d.producto_id_conciliado
                 WHERE d.id = $id", ("$id", id));
            if (r.Count == 0) continue;
            o[id] = (Convert.ToInt64(r[0]["conciliado"]) == 1,
                     r[0]["producto_id_conciliado"] != null ? Convert.ToInt64(r[0]["producto_id_conciliado"]) : null,
                     Convert.ToString(r[0]["nombre"]) ?? "");
        }
        return o;
    }

    /// <summary>Productos candidatos para elegir en el selector de una fila. Busca por
    /// tokens (AND) O por código, ordena por puntaje y luego por nombre.</summary>
    public static List<ProductoSugerido> BuscarProductos(string texto)
    {
        // Blank or whitespace-only text returns an empty list without touching the database.
        var q = (texto ?? "").Trim();
        if (q.Length == 0) return new();

        // Tokenizar para buscar cada palabra en cualquier orden.
        var tokens = q.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // $q carries the whole trimmed text in its original case and is used only for the code
        // match. Each lowercase token gets its own parameter $t0, $t1, and so on. Example: "aceite
        // 1kg" yields two name conditions joined with AND, so a name must contain both words in
        // any order.
        var sqlParams = new List<(string, object?)> { ("$q", q) };
        var tokenConditions = new List<string>();
        // q is non-empty after trimming, so there is always at least one token and the joined
        // condition is never an empty pair of parentheses.
        for (int i = 0; i < tokens.Length; i++)
        {
            tokenConditions.Add($"p.nombre LIKE '%' || $t{i} || '%'");
            sqlParams.Add(($"$t{i}", tokens[i]));
        }

        var candidatos = new List<ProductoSugerido>();
        using (var cn = Db.Open())
        {
            // Only active products that handle inventory are considered. SQL keeps the first 30 by
            // name, and scoring then picks the top 20 of those. A strong match that falls outside
            // the first 30 names is never scored.
            foreach (var r in Db.Query(cn, $@"
                SELECT p.id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                  FROM productos p
                  LEFT JOIN unidades u ON u.id = p.unidad_id
                 WHERE p.activo = 1 AND p.manejainventario = 1
                   AND (({string.Join(" AND ", tokenConditions)}) OR p.codigo LIKE '%' || $q || '%')
                 ORDER BY p.nombre
                 LIMIT 30",
                sqlParams.ToArray()))
            {
                candidatos.Add(new ProductoSugerido
                {
                    Id = Convert.ToInt64(r["id"]),
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Nombre = Convert.ToString(r["nombre"]) ?? "",
                    Unidad = Convert.ToString(r["unidad"]) ?? "",
                });
            }
        }

        var qL = q.ToLowerInvariant();
        // Ties in score are broken by name under the es-CL collation, ignoring case.
        var cclComparer = StringComparer.Create(CultureInfo.GetCultureInfo("es-CL"), true);
        return candidatos
            .Select(p => (p, score: Puntaje(p, qL, tokens)))
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.p.Nombre, cclComparer)
            .Take(20)
            .Select(x => x.p)
            .ToList();
    }

    /// <summary>
    /// Additive score; a higher value ranks first. Example: name "Aceite-1kg Maravilla", query "1kg
    /// aceite". The code does not match. Both tokens start a word ("aceite" at the start, "1kg"
    /// after the hyphen), giving 600. The name does not start with "1kg", so no 50. Both tokens
    /// appear somewhere, giving 400. The whole query is not in the name. Total: 1000.
    /// </summary>
    public static int Puntaje(ProductoSugerido p, string q, string[] tokens)
    {
        var codeL = p.Codigo.ToLowerInvariant();
        var nameL = p.Nombre.ToLowerInvariant();
        int s = 0;
        // An exact code match also passes the prefix test and the contains test below, so it
        // scores 1000 + 800 + 300 = 2100 before any name points.
        if (codeL == q) s += 1000;
        if (codeL.StartsWith(q, StringComparison.Ordinal)) s += 800;
        // Requires every token to start a word in the name, whether at the beginning, after
        // whitespace, or after -, _ or /. Regex.Escape keeps tokens such as "1/2" or "c++"
        // literal.
        if (tokens.Length > 0 && tokens.All(t =>
            // \s no cubre guiones/slashes: "aceite-1kg" se parte en dos palabras para el usuario.
            Regex.IsMatch(nameL, @"(^|\s|[-_/])" + Regex.Escape(t), RegexOptions.IgnoreCase)))
        {
            s += 600;
            // The 50-point bonus applies only when the first typed word also begins the name.
            if (nameL.StartsWith(tokens[0], StringComparison.Ordinal)) s += 50;
        }
        // This is a plain substring test, so any name that earned the 600 above also collects
        // these 400.
        if (tokens.Length > 0 && tokens.All(t => nameL.Contains(t, StringComparison.Ordinal))) s += 400;
        if (codeL.Contains(q, StringComparison.Ordinal)) s += 300;
        if (nameL.Contains(q, StringComparison.Ordinal)) s += 200;
        return s;
    }

    // ---------------------------------------------------------------------
    // Edición del detalle por adelantado (antes de registrar)
    // ---------------------------------------------------------------------

    /// <summary>Cantidad + costo neto unitario de las líneas, de una sola vez:
    /// subtotal = qty × costo. Solo filas NO conciliadas y con valores válidos (id>0, qty>0,
    /// costo≥0, no NaN). El stock solo se toca al registrar. Devuelve
    /// (actualizadas, omitidas, error).</summary>
    public static (int Actualizadas, int Omitidas, string? Error) GuardarDetalle(
        IReadOnlyList<(long DetId, double Cantidad, double Precio)> items)
    {
        // An empty input returns an error without opening a connection.
        if (items.Count == 0) return (0, 0, "Faltan items");
        int ok = 0, skip = 0;
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            foreach (var (detId, q, c) in items)
            {
                // Invalid entries (id not positive, quantity not positive, negative cost, or NaN)
                // are counted as omitted and never reach the database.
                if (detId <= 0 || q <= 0 || c < 0 || double.IsNaN(q) || double.IsNaN(c)) { skip++; continue; }
                // Quantity is rounded to 4 decimals and cost to 2. The subtotal is recomputed from
                // the rounded values and rounded to 2: quantity 2.5 at 1190.456 stores neto
                // 1190.46 and subtotal 2976.15.
                double qr = Math.Round(q, 4);
                double cr = Math.Round(c, 2);
                // The conciliado = 0 guard leaves reconciled lines unchanged. Those lines, and ids
                // that do not exist, affect no rows and are counted as omitted.
                int n = Db.Execute(cn, @"
                    UPDATE compras_factura_detalle
                       SET cantidad = $q, neto = $c, subtotal = $s
                     WHERE id = $id AND conciliado = 0",
                    ("$q", qr), ("$c", cr), ("$s", Math.Round(qr * cr, 2)), ("$id", detId));
                if (n > 0) ok++; else skip++;
            }
            // All updates commit together. Any exception rolls back every one of them and reports
            // zero counts with the message.
            tx.Commit();
            return (ok, skip, null);
        }
        catch (Exception ex) { tx.Rollback(); return (0, 0, "Error guardando detalle: " + ex.Message); }
    }

    /// <summary>Mapeos en bloque pedidos por el usuario al elegir producto en una fila:
    /// actualiza la fila que ya tiene (rut, desc) o la inserta.</summary>
    public static void GuardarMapas(IEnumerable<(string Rut, string Proveedor, string Desc, long ProductoId)> mapas)
    {
        // Entries missing a RUT, a description or a positive product id are skipped. Everything
        // runs in one transaction. An exception leaves it uncommitted and is discarded, so the
        // caller receives no result either way.
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            foreach (var (rut0, prov0, desc0, pid) in mapas)
            {
                var rut = rut0.Trim();
                var desc = desc0.Trim();
                if (rut.Length == 0 || desc.Length == 0 || pid <= 0) continue;
                var prov = prov0.Trim();
                GuardarMapa(cn, rut, prov, desc0, pid);
            }
            tx.Commit();
        }
        catch { }
    }

    /// <summary>
    /// Upserts one supplier mapping by (RUT, description). ORDER BY borrado, id picks an active row
    /// first, otherwise the oldest deleted row, which is then reactivated. The code treats a result
    /// of 0 or less as "no row" and inserts instead. Both paths set confianza to 100.
    /// </summary>
    private static void GuardarMapa(
        Microsoft.Data.Sqlite.SqliteConnection cn, string rut, string proveedor, string desc, long pid)
    {
        // Prefiere la fila activa; si solo hay una borrada, se reactiva en vez de insertar otra.
        var existente = Db.Scalar<long>(cn, @"
            SELECT id FROM proveedor_producto_map
             WHERE rut_proveedor = $r AND desc_prov = $d
             ORDER BY borrado, id LIMIT 1",
            ("$r", rut), ("$d", desc));
        if (existente > 0)
        {
            Db.Execute(cn, @"
                UPDATE proveedor_producto_map
                   SET producto_id = $p, confianza = 100, nombre_proveedor = $n, borrado = 0
                 WHERE id = $id",
                ("$p", pid), ("$n", proveedor), ("$id", existente));
            return;
        }
        Db.Execute(cn, @"
            INSERT INTO proveedor_producto_map (rut_proveedor, nombre_proveedor, desc_prov, producto_id, confianza)
            VALUES ($r, $n, $d, $p, 100)",
            ("$r", rut), ("$n", proveedor), ("$d", desc), ("$p", pid));
    }

    // ---------------------------------------------------------------------
    // Registrar a stock
    // ---------------------------------------------------------------------

    /// <summary>Siembra el código de la línea → producto al conciliar, para el
    /// proveedor de la factura. Un único código de barras no se siembra como
    /// código de proveedor.</summary>
    private static void SembrarCodigoProveedor(Microsoft.Data.Sqlite.SqliteConnection cn, long detId, long pid)
    {
        // Exceptions are swallowed so a failure here never aborts the registration that calls it
        // inside its transaction.
        try
        {
            var det = Db.Query(cn, @"SELECT IFNULL(d.codigo, '') AS codigo, f.rut_proveedor, f.razon_social_prov FROM compras_factura_detalle d
                                    JOIN compras_factura f ON f.id = d.compra_id WHERE d.id = $id", ("$id", detId)).FirstOrDefault();
            if (det == null) return;
            var codigos = PrototipoCompras.CodigosDeLinea(Convert.ToString(det["codigo"]));
            var cod = codigos.FirstOrDefault() ?? "";
            // The first code returned by CodigosDeLinea is used. When it is the only code and
            // EsCodigoBarras accepts it, an empty code is passed instead.
            if (codigos.Count == 1 && PrototipoCompras.EsCodigoBarras(cod)) cod = "";
            PrototipoCompras.AsignarCodigoProveedor(cn, true, pid, Convert.ToString(det["rut_proveedor"]) ?? "",
                Convert.ToString(det["razon_social_prov"]) ?? "", cod, false, 1d);
        }
        catch { /* sin mapeo el proveedor igual queda */ }
    }

    /// <summary>
    /// Touches only active rows. A later GuardarMapa for the same pair reactivates the row instead
    /// of inserting a new one.
    /// </summary>
    private static void BorrarMapa(Microsoft.Data.Sqlite.SqliteConnection cn, string rut, string desc)
    {
        // Borrado lógico.
        Db.Execute(cn, @"
            UPDATE proveedor_producto_map SET borrado = 1
             WHERE rut_proveedor = $r AND desc_prov = $d AND borrado = 0",
            ("$r", rut), ("$d", desc));
    }

    /// <summary>
    /// Both session checks happen before any database work. The whole registration, including
    /// credit notes auto-reconciled inside RegistrarEn, commits or rolls back as one unit. The
    /// first count is per group, not per line.
    /// </summary>
    public static (int Actualizados, int Saltados, int Conciliados, string? Error) Registrar(
        IReadOnlyList<(long DetId, long ProductoId)> items)
    {
        if (Session.UserId <= 0) return (0, 0, 0, "Sesión inválida: usuario no definido");
        if (Session.SucursalId <= 0) return (0, 0, 0, "Sesión inválida: sucursal no definida");
        if (items.Count == 0) return (0, 0, 0, "Faltan items");
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            var r = RegistrarEn(cn, items);
            tx.Commit();
            return (r.Actualizados, r.Saltados, r.Conciliados, null);
        }
        catch (Exception ex) { tx.Rollback(); return (0, 0, 0, "Error: " + ex.Message); }
    }

    /// <summary>Registro sobre una conexión EN TRANSACCIÓN (la de Registrar u otra).
    /// La sucursal de cada línea viene de la cabecera de la factura; sin ella, o si
    /// no existe, cae a la de la sesión. Una NC que anula una factura anulada se
    /// marca conciliada sin mover stock.</summary>
    internal static (int Actualizados, int Saltados, int Conciliados) RegistrarEn(
        Microsoft.Data.Sqlite.SqliteConnection cn, IReadOnlyList<(long DetId, long ProductoId)> items)
    {
        // Fallback branch, used when the invoice header has no sucursal_id or names a branch that
        // does not exist.
        long sidDefault = Session.SucursalId;
        var todas = new List<(long DetId, long Pid, string Rut, long Folio, double Qty, double Subtotal,
                              bool YaCon, string Fecha, long Sid, bool EsNc)>();
        int conciliadosAuto = 0;
        foreach (var grp in items.GroupBy(i => i.DetId).Select(g => g.Last()))
        {
            long detId0 = grp.DetId; long pid0 = grp.ProductoId;
            var fr = Db.Query(cn, @"
                SELECT d.cantidad, d.subtotal, d.conciliado, f.rut_proveedor, f.folio, f.fecha, f.sucursal_id, f.tipo_doc, f.folio_ref,
                       IFNULL(d.unidades_por_pack, 1) AS upp
                  FROM compras_factura_detalle d
                  JOIN compras_factura f ON f.id = d.compra_id
                 WHERE d.id = $id",
                ("$id", detId0));
            // A detail id with no row is dropped silently and is not counted as skipped.
            if (fr.Count == 0) continue;
            long sid = fr[0]["sucursal_id"] == null ? 0L : Convert.ToInt64(fr[0]["sucursal_id"]);
            // Quantity is converted to product units using units per pack, floored at 1. Three
            // packs of 12 become 36 units. The subtotal is not scaled, so the unit cost computed
            // later is per single unit.
            double unitsPack = Math.Max(1, Convert.ToDouble(fr[0]["upp"]));
            double qty = fr[0]["cantidad"] == null ? 0d : Convert.ToDouble(fr[0]["cantidad"]) * unitsPack;
            double subtotal = fr[0]["subtotal"] == null ? 0d : Convert.ToDouble(fr[0]["subtotal"]);
            todas.Add((detId0, pid0, (Convert.ToString(fr[0]["rut_proveedor"]) ?? "").Trim(),
                FolioNumerico(Convert.ToString(fr[0]["folio"])),
                qty, subtotal,
                Convert.ToInt64(fr[0]["conciliado"]) == 1,
                Convert.ToString(fr[0]["fecha"]) ?? "",
                sid > 0 && SucursalExiste(cn, sid) ? sid : sidDefault,
                EsNotaCredito(Convert.ToString(fr[0]["tipo_doc"]))));
            // A credit note whose folio_ref points to a voided invoice from the same supplier is
            // marked reconciled directly, without moving stock. It is then removed from the list
            // so it forms no group. It adds to the count only if the line was not already
            // reconciled.
            if (todas[^1].EsNc && AnulaFacturaAnulada(cn, todas[^1].Rut, Convert.ToString(fr[0]["folio_ref"]))) { conciliadosAuto += Db.Execute(cn, "UPDATE compras_factura_detalle SET conciliado = 1, producto_id_conciliado = $p\n                                                    WHERE id = $id AND conciliado = 0", ("$p", pid0), ("$id", detId0)); todas.RemoveAt(todas.Count - 1); }
        }

        int ok = 0, skip = 0;
        int conciliados = conciliadosAuto;
        // Read once per call and shared by every group's average-cost update.
        double tasaIva = TasaIva(cn);
        // Lines from the same document, product, credit-note flag, branch and date merge into a
        // single kardex movement and a single cost calculation.
        foreach (var g in todas.GroupBy(l => (l.Rut, l.Folio, l.Pid, l.EsNc, l.Sid, l.Fecha)))
        {
            var (rut, folio, pid, esNc, sid, fecha) = g.Key;
            // Lines already reconciled, or with a non-positive quantity, are excluded. A group
            // left with none is counted as skipped.
            var lineas = g.Where(l => !l.YaCon && l.Qty > 0).ToList();
            // A folio with no digits gives 0 through FolioNumerico and skips the group, as do a
            // blank RUT and a missing product id.
            if (pid <= 0 || folio <= 0 || rut.Length == 0 || lineas.Count == 0) { skip++; continue; }
            if (Db.Query(cn, "SELECT id FROM productos WHERE id = $p", ("$p", pid)).Count == 0) { skip++; continue; }
            double totalProdUnit = Math.Round(lineas.Sum(l => l.Qty), 4);
            if (totalProdUnit <= 0) { skip++; continue; }
            // The unit cost is the group's weighted average. Lines of 10 units at 5000 and 5 units
            // at 2800 give 7800 / 15 = 520.
            double addCostNeto = Math.Round(lineas.Sum(l => l.Subtotal) / totalProdUnit, 2);
            // El costo promedio solo avanza con la compra más reciente del producto.
            bool wac = !esNc && EsLaCompraMasReciente(cn, pid, FechaKardex(fecha));
            // Runs before the stock movement on purpose. RecalcularWac reads current stock as the
            // "before" quantity, so moving first would count this purchase twice.
            if (wac) RecalcularWac(cn, pid, totalProdUnit, addCostNeto, tasaIva);
            // A credit note subtracts stock. A purchase adds it. Both are dated with the document
            // and carry the group's unit cost.
            if (esNc) MoverConFechaDoc(cn, pid, sid, fecha, -totalProdUnit,
                "NOTA DE CRÉDITO", RefTipo(RefNotaCredito, rut), folio, addCostNeto);
            else MoverConFechaDoc(cn, pid, sid, fecha, totalProdUnit,
                "ENTRADA", RefTipo(RefCompra, rut), folio, addCostNeto);
            foreach (var l in lineas)
            {
                conciliados += Db.Execute(cn, @"
                    UPDATE compras_factura_detalle SET conciliado = 1, producto_id_conciliado = $p
                     WHERE id = $id AND conciliado = 0",
                    ("$p", pid), ("$id", l.DetId));
                // Only purchases seed the supplier code; credit-note lines do not.
                if (!esNc) SembrarCodigoProveedor(cn, l.DetId, pid);
            }
            // productos.costo takes the latest net unit cost only when the average was advanced
            // and that cost is positive.
            if (wac && addCostNeto > 0)
                Db.Execute(cn, "UPDATE productos SET costo = $c, updated_at = datetime('now','localtime') WHERE id = $p",
                    ("$c", addCostNeto), ("$p", pid));
            // Runs for every registered group, including credit notes and non-newest purchases,
            // using whatever component costs are current.
            RecalcularPacksConComponente(cn, pid);
            ok++;
        }
        // ok and skip count groups, while conciliados counts detail lines updated.
        return (ok, skip, conciliados);
    }

    // ---------------------------------------------------------------------
    // Revertir
    // ---------------------------------------------------------------------

    public static (int Revertidos, int Ignorados, string? Error) Revertir(
        IReadOnlyList<long> detIds, bool borrarMapa)
    {
        // Unlike Registrar, only the user is checked. The branch of each reversal comes from
        // SucursalDeLaEntrada, which falls back to the session and then to 1.
        if (Session.UserId <= 0) return (0, 0, "Sesión inválida: usuario no definido");
        if (detIds.Count == 0) return (0, 0, "Faltan ids");
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            var r = RevertirEn(cn, detIds, borrarMapa);
            tx.Commit();
            return (r.Revertidos, r.Ignorados, null);
        }
        catch (Exception ex) { tx.Rollback(); return (0, 0, "Error: " + ex.Message); }
    }

    /// <summary>Revertir sobre una conexión EN TRANSACCIÓN (la de Revertir u otra).</summary>
    internal static (int Revertidos, int Ignorados) RevertirEn(
        Microsoft.Data.Sqlite.SqliteConnection cn, IReadOnlyList<long> detIds, bool borrarMapa)
    {
        int ok = 0, skip = 0;
        // Duplicate ids are processed once.
        foreach (var detId in detIds.Distinct())
        {
            var rows = Db.Query(cn, @"
                SELECT d.id, d.descripcion, d.cantidad, d.subtotal, d.conciliado, d.producto_id_conciliado,
                       f.folio, f.rut_proveedor, f.pago, f.fecha, f.tipo_doc, f.folio_ref, IFNULL(d.unidades_por_pack, 1) AS upp
                  FROM compras_factura_detalle d
                  JOIN compras_factura f ON f.id = d.compra_id
                 WHERE d.id = $id", ("$id", detId));
            if (rows.Count == 0) { skip++; continue; }
            var r = rows[0];
            var rut = (Convert.ToString(r["rut_proveedor"]) ?? "").Trim();
            var desc = Convert.ToString(r["descripcion"]) ?? "";
            var conciliado = Convert.ToInt64(r["conciliado"]) == 1;
            // A line that is not reconciled, or has no product, is still reset (and its mapping
            // deleted if requested) but is counted as ignored.
            if (!conciliado || r["producto_id_conciliado"] == null)
            {
                if (borrarMapa) BorrarMapa(cn, rut, desc);
                Db.Execute(cn, "UPDATE compras_factura_detalle SET conciliado = 0, producto_id_conciliado = NULL WHERE id = $id", ("$id", detId));
                skip++;
                continue;
            }
            long pid = Convert.ToInt64(r["producto_id_conciliado"]);
            double qty = r["cantidad"] == null ? 0d : Convert.ToDouble(r["cantidad"]);
            // Applies the same pack scaling as registration, so the reversed quantity matches the
            // units that entered. The cost is this line's own subtotal per unit, rounded to 2, not
            // the group average used at registration.
            double qtyProd = qty * Math.Max(1, Convert.ToDouble(r["upp"]));
            double sub = r["subtotal"] == null ? 0d : Convert.ToDouble(r["subtotal"]);
            double unitCost = qtyProd != 0 ? Math.Round(sub / qtyProd, 2) : 0d;
            long folio = FolioNumerico(Convert.ToString(r["folio"]));
            // Una factura anulada (o una NC que anula una factura anulada) no movió
            // stock al conciliarse: no hay movimiento que revertir.
            bool anulada = Convert.ToString(r["pago"]) == "ANULADO"
                        || (EsNotaCredito(Convert.ToString(r["tipo_doc"])) && AnulaFacturaAnulada(cn, rut, Convert.ToString(r["folio_ref"])));
            // The sign is inverted relative to registration. A reversed credit note adds stock
            // back as an ENTRADA, and a reversed purchase subtracts it as a SALIDA. A folio of 0
            // is stored as null.
            if (pid > 0 && qtyProd > 0 && !anulada)
            {
                bool esNc = EsNotaCredito(Convert.ToString(r["tipo_doc"]));
                var fecha = Convert.ToString(r["fecha"]) ?? "";
                // Looks up the branch where the original movement was written, which may differ
                // from the current session's branch.
                long sidK = SucursalDeLaEntrada(cn, pid, rut, folio, esNc);
                if (esNc) MoverConFechaDoc(cn, pid, sidK, fecha, qtyProd,
                    "ENTRADA", RefTipo(RefReversaNc, rut), folio <= 0 ? null : folio, unitCost);
                else MoverConFechaDoc(cn, pid, sidK, fecha, -qtyProd,
                    "SALIDA", RefTipo(RefReversa, rut), folio <= 0 ? null : folio, unitCost);
            }
            // Runs even when no movement was posted (voided documents or zero quantity), so the
            // line always returns to pending.
            Db.Execute(cn, "UPDATE compras_factura_detalle SET conciliado = 0, producto_id_conciliado = NULL WHERE id = $id", ("$id", detId));
            if (borrarMapa) BorrarMapa(cn, rut, desc);
            ok++;
        }
        return (ok, skip);
    }

    /// <summary>Sucursal del movimiento original de la compra (o de la NC, con
    /// <paramref name="nc"/>); si no se encuentra, la de la sesión, o 1.</summary>
    private static long SucursalDeLaEntrada(Microsoft.Data.Sqlite.SqliteConnection cn, long pid, string rut, long folio, bool nc = false)
    {
        // Takes the latest movement for this product, folio and exact reference text with a
        // non-zero quantity. A folio of 0, or no match, falls back to the session branch, or 1
        // when the session has none.
        if (folio > 0)
        {
            long s = Db.Scalar<long>(cn, @"
                SELECT sucursal_id FROM inventario_movimientos
                 WHERE producto_id = $p AND doc_ref_id = $f AND doc_ref_tipo = $t AND (entrada > 0 OR salida > 0)
                 ORDER BY id DESC LIMIT 1",
                ("$p", pid), ("$f", folio), ("$t", RefTipo(nc ? RefNotaCredito : RefCompra, rut)));
            if (s > 0) return s;
        }
        return Session.SucursalId > 0 ? Session.SucursalId : 1L;
    }

    /// <summary>
    /// Uses LIKE on the folio digits only to narrow candidates. A match needs an exact numeric
    /// folio, a document that is not a credit note, and the same RUT after uppercasing and keeping
    /// only letters and digits. So "76.123.456-k" equals "76123456K". A folio_ref with no digits
    /// returns false without querying.
    /// </summary>
    public static bool AnulaFacturaAnulada(Microsoft.Data.Sqlite.SqliteConnection cn, string rut, string folioRef)
    {
        long fr = FolioNumerico(folioRef); if (fr <= 0) return false;
        string nr = new string((rut ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return Db.Query(cn, "SELECT rut_proveedor, folio, pago, tipo_doc FROM compras_factura WHERE pago = 'ANULADO' AND COALESCE(borrado,0) = 0 AND folio LIKE $f", ("$f", "%" + fr + "%"))
            .Any(x => !EsNotaCredito(Convert.ToString(x["tipo_doc"])) && FolioNumerico(Convert.ToString(x["folio"])) == fr
                      && new string((Convert.ToString(x["rut_proveedor"]) ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray()) == nr);
    }

    /// <summary>
    /// Counts rows with that id; any count above zero means the branch exists.
    /// </summary>
    private static bool SucursalExiste(Microsoft.Data.Sqlite.SqliteConnection cn, long sid)
        => Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sucursales WHERE id = $s", ("$s", sid)) > 0;

    // ---------------------------------------------------------------------
    // Helpers puros + kardex de compra
    // ---------------------------------------------------------------------

    /// <summary>Fecha del movimiento en BD ('yyyy-MM-dd HH:mm:ss'): la del documento
    /// a las 08:00; si el documento trae hora, se respeta; si la fecha no es
    /// válida, ahora.</summary>
    public static string FechaKardex(string fechaDoc)
    {
        // Only length is checked, not format. 19 characters or more are cut to 19, 10 to 18
        // characters keep the first 10 and append 08:00:00, and anything shorter is replaced by
        // the current local time.
        var docRaw = (fechaDoc ?? "").Trim();
        if (docRaw.Length >= 19) return docRaw[..19];                  // con hora
        if (docRaw.Length < 10) return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); // corrupta
        return docRaw[..10] + " 08:00:00";                             // solo fecha
    }

    /// <summary>La compra es la más reciente del producto (ninguna entrada de compra
    /// en el kardex tiene fecha posterior): solo entonces avanza el costo.</summary>
    private static bool EsLaCompraMasReciente(Microsoft.Data.Sqlite.SqliteConnection cn, long pid, string fechaKardex)
    {
        // Only purchase entries count, through the RefCompra prefix. Reversals and credit notes
        // use other prefixes. The ordinal string comparison works because both values use the
        // sortable 'yyyy-MM-dd HH:mm:ss' form. An equal timestamp counts as most recent, and a
        // product with no purchase entry always qualifies.
        var maxCompra = Db.Scalar<string?>(cn, @"SELECT MAX(fecha) FROM inventario_movimientos
                                               WHERE producto_id = $p AND doc_ref_tipo LIKE 'Compra Prov. RUT:%' AND entrada > 0",
            ("$p", pid));
        return string.IsNullOrEmpty(maxCompra)
            || string.CompareOrdinal(fechaKardex, maxCompra!) >= 0;
    }

    /// <summary>Movimiento de stock con la fecha del documento (no datetime('now')).
    /// Si hay un conteo físico posterior, el delta se cuadra con él en vez de sumarse
    /// al stock. Devuelve el id del movimiento.</summary>
    public static long MoverConFechaDoc(
        Microsoft.Data.Sqlite.SqliteConnection cn, long pid, long sid, string fechaDoc,
        double delta, string tipo, string refTipo, long? folio, double precio)
    {
        // Two paths. If a later physical count exists, it absorbs the delta and inventarios is not
        // touched; otherwise the delta is added to stock. Either way a kardex row is written.
        string fecha = FechaKardex(fechaDoc);
        if (!CuadrarConConteo(cn, pid, sid, fecha, delta))
            InvComun.SumarStock(cn, pid, sid, delta);
        // A positive delta goes to entrada, a negative one to salida as its magnitude, and zero
        // writes both as 0.
        var id = InvComun.Kardex(cn, pid, sid, tipo, refTipo, folio, delta > 0 ? delta : 0, delta < 0 ? -delta : 0, precio);
        // The row's fecha is overwritten afterwards, so the movement is ordered by the document
        // date in the kardex and in CuadrarConConteo.
        Db.Execute(cn, "UPDATE inventario_movimientos SET fecha = $f WHERE id = $id", ("$f", fecha), ("$id", id));
        return id;
    }

    /// <summary>Cuadra el delta con el primer conteo físico posterior: su ajuste
    /// absorbe el movimiento y el saldo final del conteo no cambia.</summary>
    public static bool CuadrarConConteo(
        Microsoft.Data.Sqlite.SqliteConnection cn, long pid, long sid, string fecha, double delta)
    {
        // Picks the earliest count row strictly after the movement's date for the same product and
        // branch. A row at exactly the same timestamp is not considered later.
        var nu = Db.Query(cn, @"SELECT id, tipo, entrada, salida, precio_unit FROM inventario_movimientos
                                WHERE producto_id = $p AND sucursal_id = $s AND fecha > $f
                                  AND (tipo LIKE 'Nuevo Saldo:%' OR doc_ref_tipo = 'AUD. INVENTARIO')
                                ORDER BY fecha, id LIMIT 1", ("$p", pid), ("$s", sid), ("$f", fecha));
        if (nu.Count == 0) return false;
        // New net adjustment = old adjustment − delta. A count that had adjusted +5, followed by a
        // back-dated purchase of 3, now adjusts +2, so stock after the count is unchanged.
        var nuevoReal = Math.Round(Convert.ToDouble(nu[0]["entrada"]) - Convert.ToDouble(nu[0]["salida"]) - delta, 4);
        // El conteo también registra el saldo que declaraba; con el cuadre su saldo
        // anterior cambia, así que el texto sigue al saldo efectivo en esa fecha.
        var tipo = Convert.ToString(nu[0]["tipo"]) ?? "";
        var m = System.Text.RegularExpressions.Regex.Match(
            tipo, @"^Nuevo Saldo: De (-?[0-9.]+) a (-?[0-9.]+)(.*)$");
        // Rewrites only the "from" balance: "Nuevo Saldo: De 10 a 15" with delta 3 becomes "De 13
        // a 15". The declared target and any trailing text are kept. Text that does not parse is
        // left as it was.
        if (m.Success && double.TryParse(m.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var saldoAnt))
        {
            tipo = $"Nuevo Saldo: De {InvComun.NumPhp(Math.Round(saldoAnt + delta, 4))} a {m.Groups[2].Value}{m.Groups[3].Value}";
        }
        // The text is cut to 100 characters. The adjusted subtotal is the new net quantity times
        // the row's unit price, so it is negative when the adjustment becomes an outflow.
        Db.Execute(cn, "UPDATE inventario_movimientos SET tipo = $t, entrada = $e, salida = $sa, subtotal = $st WHERE id = $id",
            ("$t", tipo.Length > 100 ? tipo[..100] : tipo),
            ("$e", nuevoReal > 0 ? nuevoReal : 0),
            ("$sa", nuevoReal < 0 ? -nuevoReal : 0),
            ("$st", nuevoReal * Convert.ToDouble(nu[0]["precio_unit"])),
            ("$id", Convert.ToInt64(nu[0]["id"])));
        // True tells MoverConFechaDoc to skip SumarStock.
        return true;
    }

    /// <summary>
    /// Gross cost adds the IVA rate unless the product is exempt. Stock is summed over all
    /// branches. If old stock or old cost is zero or less, the average restarts at the new gross
    /// cost. Example: 10 units at 1000, then 5 at net 1000 with 0.19 gives gross 1190, and (10000 +
    /// 5950) / 15 = 1063.3333.
    /// </summary>
    private static void RecalcularWac(
        Microsoft.Data.Sqlite.SqliteConnection cn, long productoId, double cantidad,
        double netoUnitario, double ivaRate)
    {
        var pr = Db.Query(cn, "SELECT iva_exento, costo_promedio FROM productos WHERE id = $p", ("$p", productoId));
        if (pr.Count == 0) return;
        double costBruto = Convert.ToInt64(pr[0]["iva_exento"]) == 1 ? netoUnitario : netoUnitario * (1 + ivaRate);
        double stockOld = Db.Scalar<double>(cn, "SELECT IFNULL(SUM(stock),0) FROM inventarios WHERE producto_id = $p", ("$p", productoId));
        double costoOld = pr[0]["costo_promedio"] == null ? 0d : Convert.ToDouble(pr[0]["costo_promedio"]);
        double wac = stockOld <= 0 || costoOld <= 0
            ? costBruto
            : (stockOld * costoOld + cantidad * costBruto) / (stockOld + cantidad);
        Db.Execute(cn, "UPDATE productos SET costo_promedio = $c, updated_at = datetime('now','localtime') WHERE id = $p",
            ("$c", Math.Round(wac, 4)), ("$p", productoId));
    }

    /// <summary>Tras mover el costo de un componente, el costo promedio de cada pack
    /// activo que lo contiene se recalcula como suma(componente.cantidad × componente.costo).</summary>
    private static void RecalcularPacksConComponente(Microsoft.Data.Sqlite.SqliteConnection cn, long componenteId)
    {
        // Each active pack containing the component is recalculated in full. Every component
        // contributes quantity times its average cost, or its costo when the average is 0 or null,
        // or 0. The pack's costo_promedio is overwritten with the total.
        foreach (var p in Db.Query(cn, @"
            SELECT DISTINCT d.pack_id FROM productos_pack_detalle d
              JOIN productos p ON p.id = d.pack_id
             WHERE d.componente_id = $c AND p.activo = 1", ("$c", componenteId)))
        {
            long packId = Convert.ToInt64(p["pack_id"]);
            double costo = Db.Scalar<double>(cn, @"
                SELECT IFNULL(SUM(d.cantidad * COALESCE(NULLIF(p.costo_promedio,0), p.costo, 0)), 0)
                  FROM productos_pack_detalle d JOIN productos p ON p.id = d.componente_id
                 WHERE d.pack_id = $p", ("$p", packId));
            Db.Execute(cn, "UPDATE productos SET costo_promedio = $c, updated_at = datetime('now','localtime') WHERE id = $p",
                ("$c", Math.Round(costo, 4)), ("$p", packId));
        }
    }

    /// <summary>Tasa de IVA de la empresa (config_empresa.iva). Cae a 0.19 solo si
    /// falta la fila o el valor.</summary>
    private static double TasaIva(Microsoft.Data.Sqlite.SqliteConnection cn)
    {
        // The value is used as a fraction through 1 + rate in RecalcularWac, so it is expected in
        // that form rather than as a percentage.
        var r = Db.Query(cn, "SELECT iva FROM config_empresa WHERE id = 1");
        if (r.Count > 0 && r[0]["iva"] != null) return Convert.ToDouble(r[0]["iva"]);
        return 0.19;
    }

    /// <summary>Folio numérico: solo los dígitos, los últimos 18 si el folio es largo;
    /// 0 si no queda número.</summary>
    public static long FolioNumerico(string? folio)
    {
        // Example: "F-000123" keeps "000123" and returns 123. Keeping the last 18 digits always
        // fits a long. Text with no digits fails TryParse and returns 0.
        string d = System.Text.RegularExpressions.Regex.Replace(folio ?? "", @"\D", "");
        if (d.Length > 18) d = d[^18..];
        return long.TryParse(d, out long v) ? v : 0;
    }

    /// <summary>
    /// Plain concatenation. Callers pass the trimmed header RUT, and lookups find rows only when
    /// the resulting text is identical.
    /// </summary>
    private static string RefTipo(string prefijo, string rut)
    {
        return prefijo + rut;
    }
}
