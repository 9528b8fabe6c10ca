/*
 * Builds the points-program reports: which members are enrolled, what they buy and how often they
 * come back. Socios reads each member's latest consents from the database, then loads that
 * member's movements through PuntosService to get the balance, the points earned and redeemed in a
 * date range, and the last sale. Compras lists a customer's purchases using the SQL filter built
 * by FiltroCompras. Excel and PdfInforme render an already computed TendenciasPuntos into a
 * workbook or a paged PDF, and the PDF uses the small text helpers and the shared es-CL culture
 * for its numbers.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Informes de los puntos: qué socios hay, qué compran y cada cuánto vuelven.
/// </summary>
public static partial class PuntosInformes
{
    /// <summary>
    /// Shared culture for the numbers shown in report text, so digit grouping and decimals follow
    /// es-CL conventions instead of the machine's current culture.
    /// </summary>
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Parses a stored date with the invariant culture. A null or DBNull value becomes an empty
    /// string, and DateTime.Parse throws FormatException on it.
    /// </summary>
    private static DateTime Dia(object v) => DateTime.Parse(Convert.ToString(v)!, CultureInfo.InvariantCulture);

    /// <summary>Socios de un período, con sus puntos, su categoría y su última compra.</summary>
    public static List<FilaSocio> Socios(DateTime desde, DateTime hasta)
    {
        // Keeps a customer only when their newest non-deleted PROGRAMA consent is ACEPTA, taking
        // the latest date and breaking ties by the higher id. A later non-ACEPTA row therefore
        // drops them. The subquery brings the newest ANALISIS action the same way, or an empty
        // string if there is none. The LEFT JOIN leaves rut and name empty when the customer row
        // is missing.
        const string sqlSocios = @"
        SELECT c.cliente_id, c.fecha, IFNULL(k.rut, '') AS rut, IFNULL(k.razon_social, '') AS nombre,
               IFNULL((SELECT a.accion FROM puntos_consentimientos a WHERE a.cliente_id = c.cliente_id AND a.finalidad = 'ANALISIS' AND IFNULL(a.borrado,0) = 0 ORDER BY a.fecha DESC, a.id DESC LIMIT 1), '') AS analisis
          FROM puntos_consentimientos c
          LEFT JOIN clientes k ON k.id = c.cliente_id
         WHERE c.finalidad = 'PROGRAMA' AND c.accion = 'ACEPTA' AND IFNULL(c.borrado,0) = 0
           AND c.id = (SELECT x.id FROM puntos_consentimientos x WHERE x.cliente_id = c.cliente_id AND x.finalidad = 'PROGRAMA' AND IFNULL(x.borrado,0) = 0 ORDER BY x.fecha DESC, x.id DESC LIMIT 1)
         ORDER BY nombre";
        using var con = Db.Open();
        var sociosFilas = Db.Query(con, sqlSocios);

        // Exclusive upper bound covering the whole last day. Example: hasta at 15:30 on the 10th
        // gives midnight of the 11th, so every movement on the 10th is counted.
        var fin = hasta.Date.AddDays(1);
        var salida = new List<FilaSocio>();
        foreach (var s in sociosFilas)
        {
            long id = Convert.ToInt64(s["cliente_id"]);
            // Movements are loaded with one call per member, so the running time grows with the
            // number of members.
            var movs = PuntosService.Movimientos(id);

            // Los movimientos de una compra cuentan en la fecha de esa compra (la primera de sus
            // movimientos); el resto, por su propia fecha.
            var fechaCompra = movs.Where(m => m.VentaId > 0)
                .GroupBy(m => m.VentaId)
                .ToDictionary(g => g.Key, g => g.Min(m => m.Fecha));
            DateTime Cuenta(MovimientoPuntos m) => m.VentaId > 0 && fechaCompra.TryGetValue(m.VentaId, out var fc) ? fc : m.Fecha;

            // The range test uses the counted date from Cuenta, so a sale's later movements fall
            // in the period of the sale itself. The lower bound is inclusive and the upper bound
            // exclusive.
            var deEste = movs.Where(m => Cuenta(m) >= desde.Date && Cuenta(m) < fin).ToList();

            // The balance is computed as of today no matter which period was asked for. The CANJE
            // sum is negated, which flips its sign. The last purchase is the last VENTA movement
            // in the order Movimientos returns, or null when there are none.
            salida.Add(new FilaSocio(id,
                Convert.ToString(s["rut"]) ?? "",
                Convert.ToString(s["nombre"]) ?? "",
                Dia(s["fecha"]),
                Convert.ToString(s["analisis"]) == "ACEPTA",
                PuntosService.CalcularSaldo(movs, DateTime.Today),
                deEste.Where(m => m.Tipo == "GANA").Sum(m => m.Puntos),
                -deEste.Where(m => m.Tipo == "CANJE").Sum(m => m.Puntos),
                movs.Where(m => m.Tipo == "VENTA").Select(m => (DateTime?)m.Fecha).LastOrDefault()));
        }
        return salida;
    }

    /// <summary>Las compras de un socio, de la más nueva a la más vieja.</summary>
    public static List<CompraSocio> Compras(long clienteId)
    {
        using var c = Db.Open();
        // $c appears twice in the filter, for customer sales and for sales that earned points, and
        // both uses bind to the same parameter. The newest 500 sales are returned.
        var r = Db.Query(c, "SELECT v.id, v.fecha, v.tipo_documento, v.doc_numero, v.total, v.estado_pago, v.estado_documento FROM ventas v\n" +
            $"                                WHERE {FiltroCompras("$c")} ORDER BY v.fecha DESC LIMIT 500", ("$c", clienteId));
        // An ANULADO document shows as "Anulada" in place of its payment status.
        return r.Select(s => new CompraSocio(Convert.ToInt64(s["id"]), Dia(s["fecha"]),
            Convert.ToString(s["tipo_documento"]) ?? "", Convert.ToString(s["doc_numero"]) ?? "",
            Convert.ToDouble(s["total"]), Convert.ToString(s["estado_documento"]) == "ANULADO" ? "Anulada" : Convert.ToString(s["estado_pago"]) ?? "")).ToList();
    }

    /// <summary>Las compras del cliente: las hechas a su nombre y las que le dieron puntos.</summary>
    private static string FiltroCompras(string cliente) => $@"v.es_venta = 1 AND IFNULL(v.borrado,0) = 0
        AND (v.id_cliente = {cliente} OR v.id IN (SELECT m.venta_id FROM puntos_movimientos m WHERE m.cliente_id = {cliente} AND m.tipo = 'VENTA' AND IFNULL(m.borrado,0) = 0))";

    /// <summary>Con qué frecuencia compra (promedio de días entre las compras distintas).</summary>
    public static double? Frecuencia(IEnumerable<DateTime> fechas)
    {
        var dias = fechas.Select(f => f.Date).Distinct().OrderBy(d => d).ToList();
        // Example: days 1, 1, 4 and 10 collapse to 1, 4 and 10, which gives (10 − 1) / 2 = 4.5
        // days. Fewer than two distinct days gives null.
        return dias.Count >= 2 ? (dias[^1] - dias[0]).TotalDays / (dias.Count - 1) : null;
    }

    /// <summary>Describe la categoría que más sube frente al período anterior y el producto que más se repite.</summary>
    /// <param name="ahora">Monto por categoría en el período.</param>
    /// <param name="antes">Monto por categoría en el período anterior.</param>
    /// <param name="productos">Los productos, del que más se repite al que menos.</param>
    private static string TextoTendencia(Dictionary<string, double> ahora, Dictionary<string, double> antes, List<ProductoCompras> productos)
    {
        var frases = new List<string>();
        double totalAhora = ahora.Values.Sum(), totalAntes = antes.Values.Sum();
        if (totalAhora > 0 && totalAntes > 0)
        {
            var crece = ahora.Select(c => (c.Key, c.Value / totalAhora * 100 - antes.GetValueOrDefault(c.Key) / totalAntes * 100))
                             .OrderByDescending(x => x.Item2).First();
            if (crece.Item2 >= 1)
                frases.Add($"Sube {crece.Key} (+{crece.Item2.ToString("0", Cl)} puntos porcentuales frente al período anterior).");
        }
        if (productos.Count > 0 && productos[0].Veces > 1)
            frases.Add($"Lo que más se repite: {productos[0].Nombre} ({productos[0].Veces.ToString("0", Cl)} veces).");
        return string.Join(" ", frases);
    }

    /// <summary>
    /// Null becomes "-". The separators in the pattern are literal, so the date always reads like
    /// 05-03-2024.
    /// </summary>
    public static string TextoFecha(DateTime? f) => f?.ToString("dd-MM-yyyy") ?? "-";
    /// <summary>
    /// Rounds to whole days, so 4.4 becomes "4 días". Null becomes "-".
    /// </summary>
    public static string TextoDias(double? d) => d.HasValue ? d.Value.ToString("0", Cl) + " días" : "-";

    private static readonly string[] MesesCortos = { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

    public static void Excel(TendenciasPuntos t, string ruta, DateTime desde, DateTime hasta)
    {
        // Four sheets, one per list in the trends object. Math.Round rounds halves to even by
        // default. A missing frequency is passed to the sheet as a null cell, and percentages keep
        // one decimal.
        var hojas = new HojaXlsx[]
        {
            new("Clientes", new[] { "Cliente", "RUT", "Compras", "Monto", "Promedio", "Cada cuántos días", "Última compra", "Próxima estimada", "Estado" },
                t.Clientes.Select(f => (IReadOnlyList<object>)new object[] { f.Nombre, f.Rut, f.Compras, f.Monto,
                    Math.Round(f.Promedio), f.CadaDias.HasValue ? Math.Round(f.CadaDias.Value) : null,
                    TextoFecha(f.Ultima), TextoFecha(f.Proxima), f.Inactivo ? "Sin venir" : "Al día" }).ToList()),
            new("Por mes", new[] { "Mes", "Compras", "Monto" },
                t.Meses.Select(m => (IReadOnlyList<object>)new object[] { m.Mes, m.Compras, m.Monto }).ToList()),
            new("Categorías", new[] { "Categoría", "Monto", "%" },
                t.Categorias.Select(c => (IReadOnlyList<object>)new object[] { c.Nombre, c.Monto, Math.Round(c.Pct, 1) }).ToList()),
            new("Productos", new[] { "Producto", "Veces", "Monto" },
                t.Productos.Select(p => (IReadOnlyList<object>)new object[] { p.Nombre, p.Veces, p.Monto }).ToList()),
        };
        Xlsx.GuardarLibro(ruta, hojas);
    }

    public static void PdfInforme(TendenciasPuntos t, string ruta, DateTime desde, DateTime hasta, string titulo)
    {
        // Money with the es-CL group separator and no decimals.
        string P(double v) => "$" + v.ToString("N0", Cl);
        var pdf = new Pdf();
        // Vertical cursor in points shared by the local functions. Each drawing step reads it and
        // then moves it down, so the calls must run in page order.
        double y = 40;

        void Encabezado()
        {
            pdf.Texto(40, y, "Compras y tendencias", 16, true); y += 20;
            pdf.Texto(40, y, $"{titulo} · {desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy}", 9, false, "#555555"); y += 16;
        }
        void Fila(string[] celdas, double[] xs, bool negrita)
        {
            // Starts a new page once the cursor passes 742 and resets it to the top margin.
            // Headers are not repeated on the new page.
            if (y > 742) { pdf.NuevaPagina(); y = 40; }
            for (int i = 0; i < celdas.Length; i++)
            {
                string celda = celdas[i];
                // Lo que no cabe en la columna se recorta, que es mejor que mostrar palabras
                // una encima de otra.
                while (i < celdas.Length - 1 && celda.Length > 2 && pdf.Medir(celda, 8.5, negrita) > xs[i + 1] - xs[i] - 6)
                    celda = celda[..^2];
                pdf.Texto(xs[i], y, celda, 8.5, negrita);
            }
            // Fixed 13-point row height for 8.5-point text.
            y += 13;
        }

        Encabezado();
        pdf.Texto(40, y, $"Compras: {t.Compras:N0}    Monto: {P(t.Monto)}    Gasto promedio: {P(t.Promedio)}    Cada cuánto vuelve: {TextoDias(t.CadaDias)}", 10, true); y += 16;
        if (t.Tendencia.Length > 0)
            foreach (var linea in pdf.Envolver(t.Tendencia, 532, 9))
            {
                pdf.Texto(40, y, linea, 9);
                y += 12;
            }
        y += 8;

        // Los clientes
        var col = new[] { 40d, 200, 270, 340, 410, 470 };
        Fila(new[] { "Cliente", "Compras", "Monto", "Promedio", "Vuelve cada", "Próxima" }, col, true);
        // The rule sits just above the cursor, under the header row just drawn. The extra 3 points
        // keep the first data row clear of it.
        pdf.Linea(40, y - 2, 572, y - 2, "#BBBBBB"); y += 3;
        foreach (var f in t.Clientes)
            Fila(new[] { f.Nombre, f.Compras.ToString("N0"), P(f.Monto), P(f.Promedio), TextoDias(f.CadaDias), TextoFecha(f.Proxima) }, col, false);
        y += 12;

        // Categorías y productos
        var col2 = new[] { 40d, 300, 380 };
        Fila(new[] { "Categoría", "Monto", "%" }, col2, true);
        foreach (var c in t.Categorias) Fila(new[] { c.Nombre, P(c.Monto), c.Pct.ToString("0.#", Cl) + " %" }, col2, false);
        y += 12;
        Fila(new[] { "Producto", "Veces", "Monto" }, col2, true);
        foreach (var p in t.Productos) Fila(new[] { p.Nombre, p.Veces.ToString("0", Cl), P(p.Monto) }, col2, false);

        // The whole document is built in memory and written to the path only here.
        pdf.Guardar(ruta);
    }
}
