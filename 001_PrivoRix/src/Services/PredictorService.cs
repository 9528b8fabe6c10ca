/*
 * Predicts when each customer should buy again from their sales history and backs the screens that
 * act on that prediction. Panorama first gathers the customers currently marked "perdido", then
 * reduces each remaining customer's sales to one total per purchase day. From those days it
 * derives a cycle, a status and a score. The customers that qualify are then filled in with
 * overdue products and their customer record, using bulk queries. DetalleCliente and Documento
 * serve the drill-down for one customer and one sale. EstadoVigenteSql is shared by Panorama,
 * Ficha and Perdidos, and both write paths change state only through FijarEstado.
 */
using System.Globalization;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Predictor de fidelidad: "el cliente debería comprarme ya" según el CICLO HABITUAL de sus
/// compras. Cálculo determinístico, sin modelos opacos: por cliente, la MEDIANA del intervalo
/// entre días distintos compra (robusta a un par de compras atípicas) y la razón
/// días sin comprar / ciclo. 1.0 = toca comprar hoy; muy arriba = se enfrió.
/// Además, por cada producto del cliente, su propio ritmo (compras por día distinto) y qué
/// tan vencido está.
///
/// JAMÁS toca (ni elimina ni borra) el cliente ni sus ventas: el estado del predictor vive en
/// tablas aparte (predictor_cliente_estado / predictor_gestiones). Marcar a un cliente como
/// "perdido" es solo un estado de gestión comercial para el gerente.
/// </summary>
public static partial class PredictorService
{
    // Estado vigente de cada cliente: el más reciente entre filas no borradas. Sin fila = activo.
    private const string EstadoVigenteSql = @"
        SELECT e.cliente_id, e.estado, e.motivo, e.actualizado_en
          FROM predictor_cliente_estado e
         WHERE IFNULL(e.borrado,0) = 0
           AND e.id = (SELECT e2.id FROM predictor_cliente_estado e2
                        WHERE e2.cliente_id = e.cliente_id AND IFNULL(e2.borrado,0) = 0
                        ORDER BY IFNULL(e2.actualizado_en,'') DESC, e2.id DESC LIMIT 1)";

    /// <summary>
    /// Accepted codes for a contact log entry; GuardarGestion replaces any value not listed here
    /// with a default before storing it.
    /// </summary>
    public static readonly string[] Canales = { "llamada", "whatsapp", "email", "visita", "otro" };
    public static readonly string[] Resultados = { "sin_respuesta", "contactado", "compromiso", "no_interesado", "recuperado" };
    /// <summary>
    /// Maps the stored channel codes to display labels; the keys match Canales.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NombreCanal =
        new Dictionary<string, string> { ["llamada"] = "Llamada", ["whatsapp"] = "WhatsApp",
            ["email"] = "Email", ["visita"] = "Visita", ["otro"] = "Otro" };
    /// <summary>
    /// Maps the stored result codes to display labels; the keys match Resultados.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NombreResultado =
        new Dictionary<string, string> { ["sin_respuesta"] = "Sin respuesta", ["contactado"] = "Contactado",
            ["compromiso"] = "Prometió pedir", ["no_interesado"] = "No le interesa", ["recuperado"] = "Recuperado" };

    // ---------- estadística ----------

    private static double R(double v, int dec = 0) => Math.Round(v, dec, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Sorts a copy and takes the middle value, or the mean of the two middle values. For example,
    /// {3,1,2} gives 2 and {1,2,3,4} gives 2.5. An empty input gives 0, which callers reject
    /// through their ciclo &lt;= 0 checks.
    /// </summary>
    public static double Mediana(IEnumerable<double> valores)
    {
        var o = valores.OrderBy(x => x).ToList();
        if (o.Count == 0) return 0;
        int m = o.Count / 2;
        return o.Count % 2 == 1 ? o[m] : (o[m - 1] + o[m]) / 2.0;
    }

    /// <summary>
    /// Median absolute deviation around a given median. For gaps {10,12,30} with median 12, the
    /// deviations {2,0,18} give 2.
    /// </summary>
    public static double Mad(IReadOnlyCollection<double> v, double mediana) =>
        v.Count == 0 ? 0 : Mediana(v.Select(x => Math.Abs(x - mediana)));

    /// <summary>
    /// Parses a SQLite date(...) text; anything unparsable becomes DateTime.MinValue instead of
    /// throwing.
    /// </summary>
    private static DateTime Dia(object? v) =>
        DateTime.TryParseExact(Convert.ToString(v), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    // ---------- panorama ----------

    /// <param name="years">periodo de historial (1,2,3 o 5)</param>
    /// <param name="minCompras">visitas mínimas para que cuente su ciclo</param>
    public static List<PredCliente> Panorama(int years, int minCompras, long sucursalId)
    {
        // Any period outside 1, 2, 3 or 5 years falls back to 2.
        if (years is not (1 or 2 or 3 or 5)) years = 2;
        // Keeps the visit threshold between 2 and 10, so 1 becomes 2 and 15 becomes 10; at least
        // two purchase days are needed for one gap.
        minCompras = Math.Clamp(minCompras, 2, 10);
        DateTime hoy = DateTime.Today;
        var desde = hoy.AddYears(-years);
        // The cutoff is formatted as yyyy-MM-dd so that the text comparison with v.fecha in SQL
        // orders correctly.
        string df = desde.ToString("yyyy-MM-dd");

        using var cn = Db.Open();
        // Reads the current state of every customer once and keeps only the ids marked "perdido",
        // which are excluded from the prediction below.
        var perdidos = Db.Query(cn, $@"{EstadoVigenteSql}")
            .Where(r => r["estado"] as string == "perdido")
            .Select(r => Convert.ToInt64(r["cliente_id"]))
            .ToHashSet();

        // Compras por cliente agrupadas por día: marcar 3 productos es UNA visita, no tres.
        var comprasPorDia = new Dictionary<long, List<(DateTime f, double total)>>();
        // Returns one row per customer and calendar day with that day's summed total. Ordering by
        // customer and date leaves each list ascending, which the gap loop and the "last purchase"
        // lookup depend on. A $suc of 0 means all branches.
        foreach (var r in Db.Query(cn, @"
            SELECT v.id_cliente, date(v.fecha) AS f, SUM(v.total) AS total_dia
              FROM ventas v
             WHERE v.es_venta = 1
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND IFNULL(v.borrado,0) = 0
               AND v.id_cliente > 0
               AND v.fecha >= $from
               AND ($suc = 0 OR v.sucursal_id = $suc)
             GROUP BY v.id_cliente, date(v.fecha)
             ORDER BY v.id_cliente, f",
            ("$from", df), ("$suc", sucursalId)))
        {
            long cid = Convert.ToInt64(r["id_cliente"]);
            if (!comprasPorDia.TryGetValue(cid, out var lst)) comprasPorDia[cid] = lst = new();
            // A null daily total counts as 0.
            lst.Add((Dia(r["f"]), Convert.ToDouble(r["total_dia"] ?? 0)));
        }

        var porCliente = new Dictionary<long, PredCliente>();
        foreach (var (cid, compras) in comprasPorDia)
        {
            if (perdidos.Contains(cid)) continue;
            var dias = compras;
            // n counts distinct purchase days, not documents, so minCompras is a number of visits.
            int n = dias.Count;
            if (n < minCompras) continue;
            // Ciclo = intervalos entre días distintos con compra (sin ceros que aplasten la mediana).
            var ciclos = new List<double>();
            for (int i = 1; i < n; i++)
            {
                double diff = (dias[i].f - dias[i - 1].f).TotalDays;
                // Skips non-positive gaps, such as two rows that both failed to parse to the same
                // MinValue.
                if (diff > 0) ciclos.Add(diff);
            }
            // With no usable gap there is no cycle, so the customer is left out.
            if (ciclos.Count < 1) continue;
            double ciclo = Mediana(ciclos);
            if (ciclo <= 0) continue;
            // MAD in days. Divided by the cycle, it gives a relative spread: gaps {10,12,30} give
            // 2/12 ≈ 0.17.
            double mad = Mad(ciclos, ciclo);
            double variacion = mad / ciclo;
            // The last entry is the latest purchase day because the query sorted by date.
            DateTime ultima = dias[n - 1].f;
            // Both dates are at midnight, so the difference is a whole number of days. An unparsed
            // last date (MinValue) yields a huge count and lands in "dormido".
            int dSin = (int)R((hoy - ultima).TotalDays);
            double razon = dSin / ciclo;
            // Classifies by overdue ratio. With a 14-day cycle and 21 days without buying, the
            // ratio is 1.5, which falls in 1.25–2.5 and gives "atrasado".
            string estado = razon < 0.8 ? "al_dia" : razon <= 1.25 ? "ventana"
                : razon <= 2.5 ? "atrasado" : razon <= 6 ? "riesgo" : "dormido";
            // Confidence grows with the number of gaps and falls with their spread. Five or more
            // gaps with spread ≤ 0.35 give "alta"; three or more with spread ≤ 0.6 give "media".
            string confianza = ciclos.Count >= 5 && variacion <= 0.35 ? "alta"
                : ciclos.Count >= 3 && variacion <= 0.6 ? "media" : "baja";
            var montos = dias.Select(x => x.total).ToList();
            // The expected amount is the median daily total, so one unusually large purchase day
            // does not inflate it.
            double monto = Mediana(montos);
            // Tendencia entre días de compra: últimos 90 días contra los 90 anteriores.
            string tendencia = "";
            // The trend is only computed for customers who buy at least about every 75 days;
            // otherwise it stays empty.
            if (ciclo <= 75)
            {
                int r1 = 0, r2 = 0;
                foreach (var x in dias)
                {
                    double d = (hoy - x.f).TotalDays;
                    // r1 counts purchase days in the last 90 days and r2 those 91–180 days ago.
                    // For example, 4 against 2 gives "sube".
                    if (d <= 90) r1++;
                    else if (d <= 180) r2++;
                }
                tendencia = r1 > r2 ? "sube" : r1 < r2 ? "baja" : "estable";
            }
            // score de acción: monto esperado × qué tan vencido × confianza
            double urgencia = razon < 0.8 ? razon * 0.5 : razon <= 1.25 ? 0.85 + (razon - 0.8) * 0.33
                : razon <= 2.5 ? Math.Max(0.4, 1 - (razon - 1.25) * 0.45) : razon <= 6 ? Math.Max(0.05, 0.4 - (razon - 2.5) * 0.1) : 0.02;
            // Confidence weight for the score: alta 1, media 0.75, baja 0.5.
            double conf = confianza switch { "alta" => 1, "media" => 0.75, _ => 0.5 };
            // Variacion stores the MAD in days rounded to one decimal; the ratio was only used for
            // confidence. DiasRest goes negative when overdue: a 14-day cycle and 21 days gives
            // -7. As a score example, a ratio of 1.5 gives urgency 1 - 0.25 × 0.45 = 0.8875; with
            // monto 50000 and media confidence, 50000 × 0.8875 × 0.75 = 33281.25, which rounds to
            // 33281.
            porCliente[cid] = new PredCliente
            {
                ClienteId = cid, Visitas = n, Ciclo = R(ciclo, 1), Variacion = R(mad, 1),
                Ultima = ultima, Dias = dSin, Razon = R(razon, 2), Estado = estado, Confianza = confianza,
                MontoEsp = R(monto), TotalPeriodo = R(montos.Sum()),
                Proxima = ultima.AddDays((int)R(ciclo)), DiasRest = (int)R(ciclo - dSin),
                Tendencia = tendencia, Score = (long)R(monto * urgencia * conf),
            };
        }
        // When no customer qualified, the enrichment queries are skipped entirely.
        if (porCliente.Count == 0) return new();

        // Ficha del cliente + movidos/parados por producto en una sola pasada (nada de
        // consultas por cada cliente y cada producto).
        string inLit = string.Join(",", porCliente.Keys);
        // Nested map from customer to product to descriptive fields and ascending purchase days.
        // The tuple is a copy, but its List is shared, so adding to pq.Dias updates the stored
        // entry.
        var prod = new Dictionary<long, Dictionary<long, (string Nombre, long SubId, string Sub, long CatId, string Cat, List<DateTime> Dias)>>();
        // One row per customer, product and day, restricted to the customers that passed the
        // prediction. Category falls back to the product's own category when it has no
        // subcategory, and missing names get placeholder labels.
        foreach (var r in Db.Query(cn, $@"
            SELECT v.id_cliente, vd.producto_id, p.nombre,
                   IFNULL(s.id, 0) AS sub_id,
                   COALESCE(NULLIF(s.nombre,''), '(sin subcategoría)') AS sub_nom,
                   IFNULL(cat.id, 0) AS cat_id,
                   COALESCE(NULLIF(cat.nombre,''), '(sin categoría)') AS cat_nom,
                   date(v.fecha) AS f
              FROM ventas v
              JOIN ventas_detalles vd ON vd.venta_id = v.id
              JOIN productos p ON p.id = vd.producto_id
              LEFT JOIN subcategorias s ON s.id = p.subcategoria_id
              LEFT JOIN categorias cat ON cat.id = COALESCE(s.categoria_id, p.categoria_id)
             WHERE v.es_venta = 1
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND IFNULL(v.borrado,0) = 0
               AND v.fecha >= $from
               AND v.id_cliente IN ({inLit})
             GROUP BY v.id_cliente, vd.producto_id, date(v.fecha)
             ORDER BY v.id_cliente, vd.producto_id, f",
            ("$from", df)))
        {
            long cid = Convert.ToInt64(r["id_cliente"]), pid = Convert.ToInt64(r["producto_id"]);
            if (!prod.TryGetValue(cid, out var porProd)) prod[cid] = porProd = new();
            if (!porProd.TryGetValue(pid, out var pq))
                porProd[pid] = pq = (r["nombre"] as string ?? "", Convert.ToInt64(r["sub_id"]),
                    r["sub_nom"] as string ?? "", Convert.ToInt64(r["cat_id"]),
                    r["cat_nom"] as string ?? "", new List<DateTime>());
            pq.Dias.Add(Dia(r["f"]));
        }
        foreach (var (cid, porProd) in prod)
        {
            if (!porCliente.TryGetValue(cid, out var c)) continue;
            var pedir = new List<PredProducto>();
            foreach (var (pid, pq) in porProd)
            {
                int veces = pq.Dias.Count;
                // A product needs at least two purchase days to have its own cycle.
                if (veces < 2) continue;
                var ciclos = new List<double>();
                // Days are distinct per product because of the GROUP BY, so the gaps are positive.
                for (int i = 1; i < veces; i++) ciclos.Add((pq.Dias[i] - pq.Dias[i - 1]).TotalDays);
                double ciclo = Mediana(ciclos);
                if (ciclo <= 0) continue;
                double sin = (hoy - pq.Dias[veces - 1]).TotalDays;
                // For example, a 30-day product cycle with 45 days elapsed gives 1.5 and is
                // listed, while 10 days (0.33) or 300 days (10) are skipped.
                double razon = sin / ciclo;
                if (razon < 0.8 || razon > 8) continue; // vigentes; los muy viejos no se empujan por producto
                pedir.Add(new PredProducto { Pid = pid, Nombre = pq.Nombre, SubId = pq.SubId, Sub = pq.Sub,
                    CatId = pq.CatId, Cat = pq.Cat,
                    Ciclo = (int)R(ciclo), Dias = (int)R(sin), Razon = R(razon, 2), Veces = veces });
            }
            // The most overdue products come first, and ties go to the product bought on more
            // days.
            c.Pedir = pedir.OrderByDescending(x => x.Razon).ThenByDescending(x => x.Veces).ToList();
        }

        // Fetches contact data for all qualifying customers in a single query.
        foreach (var r in Db.Query(cn, $@"SELECT id, rut, razon_social, contacto, telefono, email, comuna
                                            FROM clientes WHERE id IN ({inLit})"))
        {
            long cid = Convert.ToInt64(r["id"]);
            if (!porCliente.TryGetValue(cid, out var c)) continue;
            string nom = r["razon_social"] as string ?? "";
            // An empty business name is shown as a placeholder.
            c.Cliente = nom.Length > 0 ? nom : "(sin nombre)";
            c.Rut = r["rut"] as string ?? "";
            c.Contacto = r["contacto"] as string ?? "";
            c.Telefono = r["telefono"] as string ?? "";
            c.Email = r["email"] as string ?? "";
            c.Comuna = r["comuna"] as string ?? "";
            // Marks that a customer row exists; only marked customers are returned.
            c.TieneFicha = true;
        }
        // Customers without a clientes row are dropped, and the rest are ordered by score, highest
        // first.
        return porCliente.Values.Where(c => c.TieneFicha).OrderByDescending(c => c.Score).ToList();
    }

    /// <summary>Comparativa de productos del cliente: todo su historial comprado, con ciclo y si toca.</summary>
    public static (List<PredProductoDetalle> productos, List<PredDocumento> docs) DetalleCliente(long cid, int years)
    {
        // Uses the same period normalization as Panorama.
        if (years is not (1 or 2 or 3 or 5)) years = 2;
        DateTime hoy = DateTime.Today;
        using var cn = Db.Open();
        // Sums the quantity per product per day for this customer within the period, ordered so
        // each product's days are ascending.
        var rows = Db.Query(cn, @"
            SELECT vd.producto_id, p.codigo, p.nombre, date(v.fecha) AS f, SUM(vd.cantidad) AS cant
              FROM ventas v
              JOIN ventas_detalles vd ON vd.venta_id = v.id
              JOIN productos p ON p.id = vd.producto_id
             WHERE v.es_venta = 1
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND IFNULL(v.borrado,0) = 0
               AND v.id_cliente = $cid AND v.fecha >= $from
             GROUP BY vd.producto_id, date(v.fecha)
             ORDER BY vd.producto_id, f",
            ("$cid", cid), ("$from", hoy.AddYears(-years).ToString("yyyy-MM-dd")));

        var porProd = new Dictionary<long, (string Codigo, string Nombre, List<DateTime> Dias, double Cant)>();
        foreach (var r in rows)
        {
            long pid = Convert.ToInt64(r["producto_id"]);
            (string Codigo, string Nombre, List<DateTime> Dias, double Cant) p = porProd.TryGetValue(pid, out var x) ? x : (r["codigo"] as string ?? "", r["nombre"] as string ?? "", new List<DateTime>(), 0d);
            p.Dias.Add(Dia(r["f"]));
            // Cant is a field of a value tuple held locally, so the line after writes the tuple
            // back; the Dias list is shared regardless.
            p.Cant += Convert.ToDouble(r["cant"] ?? 0);
            porProd[pid] = p;
        }
        var list = new List<PredProductoDetalle>();
        foreach (var p in porProd.Values)
        {
            int n = p.Dias.Count;
            // Products bought on only one day have no cycle and are omitted.
            if (n < 2) continue;
            var ciclos = new List<double>();
            for (int i = 1; i < n; i++) ciclos.Add((p.Dias[i] - p.Dias[i - 1]).TotalDays);
            double ciclo = Mediana(ciclos);
            if (ciclo <= 0) continue;
            int sin = (int)R((hoy - p.Dias[n - 1]).TotalDays);
            double razon = sin / ciclo;
            // LeToca uses the same 0.8 threshold that separates "al_dia" in Panorama. CantProm is
            // average quantity per purchase day: 12 units over 4 days gives 3.
            list.Add(new PredProductoDetalle { Codigo = p.Codigo, Nombre = p.Nombre, Veces = n,
                Ciclo = R(ciclo, 1), Ultima = p.Dias[n - 1], Dias = sin, Razon = R(razon, 2),
                CantProm = R(p.Cant / n, 1), LeToca = razon >= 0.8 });
        }
        // Lo que le toca primero arriba; lo demás también ordenado por urgencia.
        list = list.OrderByDescending(x => x.Razon).Take(25).ToList();

        // Lists the customer's last 8 sales, newest first, with no period filter.
        var docs = Db.Query(cn, @"
            SELECT id, date(fecha) AS f, tipo_documento, doc_numero, total, estado_pago
              FROM ventas
             WHERE es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'
               AND IFNULL(borrado,0) = 0 AND id_cliente = $cid
             ORDER BY fecha DESC, id DESC LIMIT 8", ("$cid", cid))
            .Select(r => new PredDocumento { Id = Convert.ToInt64(r["id"]), Fecha = Dia(r["f"]),
                Tipo = r["tipo_documento"] as string ?? "", Numero = r["doc_numero"] as string ?? "",
                Total = Convert.ToDouble(r["total"] ?? 0), EstadoPago = r["estado_pago"] as string ?? "" })
            .ToList();
        return (list, docs);
    }

    // ---------- detalle del documento (popup informativo) ----------

    /// <summary>Cabecera + líneas de UN documento listado en la comparativa del cliente.</summary>
    public static (Dictionary<string, object?> cabecera, List<Dictionary<string, object?>> lineas) Documento(long ventaId)
    {
        using var cn = Db.Open();
        // The header prefers the customer record's name and tax id and falls back to the values
        // stored on the sale. con_pdf is true when a stored document or an image data URI exists.
        // The result is null when the id does not exist.
        var cab = Db.Query(cn, @"
            SELECT v.id, v.fecha, v.tipo_documento, v.doc_numero, v.total, v.neto, v.iva,
                   v.estado_pago, v.detalle, s.nombre AS sucursal,
                   COALESCE(NULLIF(c.razon_social,''), NULLIF(v.razon_social,''), '—') AS cliente,
                   COALESCE(NULLIF(c.rut,''), NULLIF(v.rut_cliente,''), '') AS rut,
                   IFNULL(c.direccion,'') AS cli_direccion, IFNULL(c.comuna,'') AS cli_comuna,
                   IFNULL(c.telefono,'') AS cli_telefono, IFNULL(c.contacto,'') AS cli_contacto, IFNULL(c.email,'') AS cli_email,
                   (EXISTS (SELECT 1 FROM ventas_documentos d
                             WHERE d.venta_id = v.id AND d.borrado = 0 AND d.contenido IS NOT NULL)
                    OR v.docu_imagen_base64 LIKE 'data:image/%') AS con_pdf
              FROM ventas v
              LEFT JOIN sucursales s ON s.id = v.sucursal_id
              LEFT JOIN clientes c ON c.id = v.id_cliente
             WHERE v.id = $id", ("$id", ventaId)).FirstOrDefault();
        // Lines keep insertion order. The name uses the line description, then the product name,
        // then a placeholder.
        var lineas = Db.Query(cn, @"
            SELECT IFNULL(p.codigo,'') AS codigo,
                   COALESCE(NULLIF(vd.descripcion,''), p.nombre, '(producto)') AS nombre,
                   vd.cantidad, vd.precio_unitario, vd.descuento
              FROM ventas_detalles vd
              LEFT JOIN productos p ON p.id = vd.producto_id
             WHERE vd.venta_id = $id ORDER BY vd.id", ("$id", ventaId));
        return (cab, lineas);
    }

    // ---------- ficha y gestión del cliente ----------

    /// <summary>Ficha completa del cliente + estado + historial de gestiones (más reciente arriba).</summary>
    public static (Dictionary<string, object?> ficha, string estado, string motivo, List<PredGestion> gestiones)
        Ficha(long cid)
    {
        using var cn = Db.Open();
        var ficha = Db.Query(cn, @"SELECT id, rut, razon_social, contacto, telefono, email, direccion, notas, comuna
                                   FROM clientes WHERE id = $id", ("$id", cid)).FirstOrDefault();
        // Appends a customer filter to the outer WHERE of the shared current-state query.
        var est = Db.Query(cn, $@"{EstadoVigenteSql} AND e.cliente_id = $id", ("$id", cid)).FirstOrDefault();
        // Up to 30 log entries, newest first.
        var gestiones = Db.Query(cn, @"
            SELECT fecha, usuario, canal, resultado, nota FROM predictor_gestiones
             WHERE cliente_id = $id AND IFNULL(borrado,0) = 0
             ORDER BY fecha DESC, id DESC LIMIT 30", ("$id", cid)).Select(Gestion).ToList();
        // A customer with no current state row is reported as "activo" with an empty reason.
        return (ficha!, est?["estado"] as string ?? "activo", est?["motivo"] as string ?? "", gestiones);
    }

    /// <summary>Marca/desmarca el estado del cliente: actualiza su fila vigente o crea una si
    /// todavía no tiene.</summary>
    public static string? GuardarEstado(long cid, string estado, string motivo)
    {
        // Returns an error text for a non-positive id, and null on success.
        if (cid <= 0) return "cliente inválido";
        // Any state other than "activo" or "perdido" is stored as "activo".
        estado = estado is "activo" or "perdido" ? estado : "activo";
        motivo = motivo.Trim();
        // The reason is trimmed and then cut to 255 characters.
        if (motivo.Length > 255) motivo = motivo[..255];
        using var cn = Db.Open();
        FijarEstado(cn, cid, estado, motivo);
        return null;
    }

    /// <summary>
    /// Updates every non-deleted state row of the customer, so whichever row EstadoVigenteSql picks
    /// carries the new value. A new row is inserted only when nothing was updated. The user id is
    /// stored as null when there is no signed-in user.
    /// </summary>
    private static void FijarEstado(Microsoft.Data.Sqlite.SqliteConnection cn, long cid, string estado, string motivo)
    {
        int n = Db.Execute(cn, @"UPDATE predictor_cliente_estado SET estado = $e, motivo = $m, usuario_id = $u
                                  WHERE cliente_id = $c AND IFNULL(borrado,0) = 0",
            ("$e", estado), ("$m", motivo),
            ("$u", Session.UserId > 0 ? Session.UserId : null), ("$c", cid));
        if (n == 0)
            Db.Execute(cn, @"INSERT INTO predictor_cliente_estado" +
                " (cliente_id, estado, motivo, usuario_id)\n                              VALUES ($c, $e, $m, $u)",
                ("$c", cid), ("$e", estado), ("$m", motivo),
                ("$u", Session.UserId > 0 ? Session.UserId : null));
    }

    /// <summary>Bitácora comercial: registra el contacto y, si el resultado fue "recuperado",
    /// vuelve al cliente a activo.
    /// Devuelve (error, recuperado) para que el que llama pueda reaccionar.</summary>
    public static (string? error, bool recuperado) GuardarGestion(long cid, string canal, string resultado, string nota)
    {
        if (cid <= 0) return ("cliente inválido", false);
        // Unknown channels become "llamada" and unknown results become "sin_respuesta".
        canal = Canales.Contains(canal) ? canal : "llamada";
        resultado = Resultados.Contains(resultado) ? resultado : "sin_respuesta";
        nota = nota.Trim();
        if (nota.Length > 500) nota = nota[..500];
        // The logged name uses the full name, falls back to the login name, and is cut to 80
        // characters.
        string usuario = Session.NombreCompleto.Length > 0 ? Session.NombreCompleto : Session.Usuario;
        if (usuario.Length > 80) usuario = usuario[..80];
        using var cn = Db.Open();
        // The log insert and the possible state reset are committed together at the Commit below.
        using var tr = cn.BeginTransaction();
        Db.Execute(cn, @"INSERT INTO predictor_gestiones" +
            " (cliente_id, fecha, usuario_id, usuario, canal, resultado, nota)\n                          VALUES ($c, datetime('now','localtime'), $uid, $un, $ca, $re, $no)",
            ("$c", cid), ("$uid", Session.UserId > 0 ? Session.UserId : null),
            ("$un", usuario), ("$ca", canal), ("$re", resultado), ("$no", nota));
        bool recup = resultado == "recuperado";
        // A "recuperado" result also clears a "perdido" mark by setting the customer back to
        // active.
        if (recup) FijarEstado(cn, cid, "activo", "Recuperado");
        tr.Commit();
        return (null, recup);
    }

    /// <summary>Lista de clientes marcados como perdidos, con sus totales (para seguimiento).</summary>
    public static List<PredPerdido> Perdidos()
    {
        using var cn = Db.Open();
        // Wraps the current-state query as a subquery and joins clientes, so states of customers
        // without a record are not listed. The newest mark comes first, and its date is shown as
        // dd-MM-yyyy.
        var list = Db.Query(cn, $@"
            SELECT e.cliente_id, e.motivo, e.actualizado_en, c.rut, c.razon_social, c.contacto,
                   c.telefono, c.email, c.direccion, c.comuna
              FROM ({EstadoVigenteSql}) e
              JOIN clientes c ON c.id = e.cliente_id
             WHERE e.estado = 'perdido'
             ORDER BY e.actualizado_en DESC")
            .Select(r => new PredPerdido
            {
                ClienteId = Convert.ToInt64(r["cliente_id"]), Motivo = r["motivo"] as string ?? "",
                Desde = InvComunFecha(r["actualizado_en"]),
                Rut = r["rut"] as string ?? "", RazonSocial = r["razon_social"] as string ?? "",
                Contacto = r["contacto"] as string ?? "", Telefono = r["telefono"] as string ?? "",
                Email = r["email"] as string ?? "", Direccion = r["direccion"] as string ?? "",
                Comuna = r["comuna"] as string ?? "",
            }).ToList();
        // With no lost customers, the follow-up queries are skipped.
        if (list.Count == 0) return list;
        string inLit = string.Join(",", list.Select(x => x.ClienteId));
        var map = list.ToDictionary(x => x.ClienteId);
        // Covers the whole history, not a period. Rows are ordered by purchase days and then
        // amount across all customers, so the first six rows seen for a customer are its top six
        // products.
        foreach (var r in Db.Query(cn, $@"
            SELECT v.id_cliente, p.nombre, COUNT(DISTINCT date(v.fecha)) AS veces,
                   SUM(vd.cantidad * vd.precio_unitario) AS monto
              FROM ventas v
              JOIN ventas_detalles vd ON vd.venta_id = v.id
              JOIN productos p ON p.id = vd.producto_id
             WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND IFNULL(v.borrado,0) = 0 AND v.id_cliente IN ({inLit})
             GROUP BY v.id_cliente, p.id
             ORDER BY veces DESC, monto DESC"))
        {
            var c = map[Convert.ToInt64(r["id_cliente"])];
            if (c.Productos.Count < 6)
                c.Productos.Add((r["nombre"] as string ?? "", Convert.ToInt32(r["veces"]), Convert.ToDouble(r["monto"] ?? 0)));
        }
        var hoy = DateTime.Today;
        foreach (var r in Db.Query(cn, $@"
            SELECT id_cliente, MAX(date(fecha)) AS ultima, COUNT(DISTINCT date(fecha)) AS visitas, SUM(total) AS total
              FROM ventas
             WHERE es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'
               AND IFNULL(borrado,0) = 0 AND id_cliente IN ({inLit})
             GROUP BY id_cliente"))
        {
            var c = map[Convert.ToInt64(r["id_cliente"])];
            var u = Dia(r["ultima"]);
            // An unparsable last date becomes null, and so does Dias.
            c.Ultima = u == DateTime.MinValue ? null : u;
            c.Visitas = Convert.ToInt32(r["visitas"]);
            c.Total = R(Convert.ToDouble(r["total"] ?? 0));
            // Whole days since the last purchase, because both dates are at midnight.
            c.Dias = c.Ultima is { } x ? (int?)R((hoy - x).TotalDays) : null;
        }
        // All log entries for these customers, newest first; each is appended to its own customer
        // in that order.
        foreach (var g in Db.Query(cn, $@"
            SELECT cliente_id, fecha, usuario, canal, resultado, nota FROM predictor_gestiones
             WHERE cliente_id IN ({inLit}) AND IFNULL(borrado,0) = 0
             ORDER BY fecha DESC, id DESC"))
            map[Convert.ToInt64(g["cliente_id"])].Gestiones.Add(Gestion(g));
        return list;
    }

    /// <summary>
    /// Parses with the invariant culture and returns the date as dd-MM-yyyy, or an empty string
    /// when it cannot be parsed.
    /// </summary>
    private static string InvComunFecha(object? v) =>
        DateTime.TryParse(Convert.ToString(v), CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d.ToString("dd-MM-yyyy") : "";

    /// <summary>Una fila de predictor_gestiones como gestión de la bitácora del cliente.</summary>
    private static PredGestion Gestion(Dictionary<string, object?> r) => new()
    {
        Fecha = InvComunFecha(r["fecha"]),
        Usuario = Convert.ToString(r["usuario"]) ?? "",
        Canal = Convert.ToString(r["canal"]) ?? "",
        Resultado = Convert.ToString(r["resultado"]) ?? "",
        Nota = Convert.ToString(r["nota"]) ?? "",
    };

    /// <summary>Normaliza un teléfono a formato wa.me (solo dígitos, con código país 56).
    /// Devuelve null si tras limpiar no queda nada enviable.</summary>
    public static string? TelWsp(string? tel)
    {
        // Keeps digits only, so "+56 9 1234 5678" becomes "56912345678" and is returned as-is.
        string d = new((tel ?? "").Where(char.IsDigit).ToArray());
        if (d.Length == 0) return null;
        // For example, "912345678" becomes "56912345678" and "12345678" becomes "56912345678"; any
        // other length returns null.
        if (d.StartsWith("56")) return d;
        // 9 dígitos = celular (56 9 ########) · 8 = celular sin el 9 inicial (56 9 ########)
        return d.Length == 9 ? "56" + d : d.Length == 8 ? "569" + d : null;
    }
}
