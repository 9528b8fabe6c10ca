/*
 * Builds a landscape letter-size PDF report for one inventory audit, writes it to disk and returns
 * the file path. Generar lays the page out from top to bottom with a running y value: the title
 * block, two rows of summary cards, the two note boxes, the product table and a footer line. Each
 * helper takes the current y and returns the next free one. When a block would pass YFin, the
 * helper starts a new page and resets y to MargenY. All drawing goes through Hoja, which wraps a
 * portrait Pdf, shifts y by Dy and rewrites the page MediaBox to landscape on output.
 */
using System.Globalization;

namespace PrivoRix.Services;

public static class AuditoriaPdf
{
    private const double Ancho = 792;
    private const double Alto = 612;
    private const double MargenX = 39.7;
    private const double MargenY = 45.35;
    /// <summary>
    /// X0 and X1 leave 39.7 points on each side of the 792-point width, so the usable width W is
    /// 712.6.
    /// </summary>
    private const double X0 = 39.7;
    private const double X1 = 752.30;
    private const double W = X1 - X0;
    /// <summary>
    /// The lowest y that content may reach is 612 − 45.35, so the bottom margin matches MargenY.
    /// Every block checks y plus its height against this value before drawing.
    /// </summary>
    private const double YFin = 566.65;

    private const string Tinta = "#172033";
    private const string Azul = "#1539b2";
    private const string LineaAzul = "#2048d8";
    private const string Sub = "#5b6476";
    private const string BordeCard = "#d8dfef";
    private const string FondoCard = "#f9fbff";
    private const string Etiqueta = "#62708a";
    private const string Muted = "#64748b";
    private const string CabTabla = "#edf3ff";
    private const string Pie = "#6b7280";
    private const string Blanco = "#ffffff";

    private const double Base = 8.25;
    /// <summary>
    /// Body line height is 8.25 × 1.35 = 11.1375. Other sizes in the file use the same 1.35 factor,
    /// for example 9 × 1.35 = 12.15.
    /// </summary>
    private const double Lh = Base * 1.35;
    /// <summary>
    /// Dy is 180 points, the difference between page width and height, and it is added to every y
    /// that Hoja passes on.
    /// </summary>
    private static readonly double Dy = Ancho - Alto;

    /// <summary>
    /// Only Qty uses this culture, which puts '.' between thousands and ',' before decimals, so
    /// 1234.5 prints as 1.234,50.
    /// </summary>
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Owns one Pdf instance, so that the Dy shift and the landscape MediaBox are applied in one
    /// place for the whole report.
    /// </summary>
    private sealed class Hoja
    {
        // Igual que Pdf.Texto/Linea/Rect pero desplazado en Dy para la hoja horizontal.
        public void NuevaPagina() => _pdf.NuevaPagina();
        public void Texto(double x, double y, string t, double tam, bool negrita = false, string color = "#000000", int align = 0)
            => _pdf.Texto(x, y + Dy, t, tam, negrita, color, align);
        public void Linea(double x1, double y1, double x2, double y2, string color, double grosor = 1)
            => _pdf.Linea(x1, y1 + Dy, x2, y2 + Dy, color, grosor);
        public void Rect(double x, double y, double w, double h, string? relleno = null, string? borde = null,
                         double grosor = 1, double radio = 0) => _pdf.Rect(x, y + Dy, w, h, relleno, borde, grosor, radio, radio, radio, radio);

        // Envuelve por palabras y además corta las palabras que no caben en el ancho máximo.
        public List<string> Envolver(string t, double anchoMax, double tam, bool negrita = false)
        {
            var partes = new List<string>();
            foreach (var original in _pdf.Envolver(t, anchoMax, tam, negrita))
            {
                var restante = original;
                // Each wrapped line that is still too wide is cut into pieces. The inner loop
                // shrinks a prefix one character at a time until it fits, emits it and repeats on
                // the rest. The prefix never goes below one character, so the loop always
                // advances. This holds even when a single character is wider than the column.
                while (restante.Length > 1 && _pdf.Medir(restante, tam, negrita) > anchoMax)
                {
                    var i = restante.Length - 1;
                    while (i > 1 && _pdf.Medir(restante[..i], tam, negrita) > anchoMax) i--;
                    partes.Add(restante[..i]);
                    restante = restante[i..];
                }
                partes.Add(restante);
            }
            return partes;
        }

        private readonly Pdf _pdf = new();

        // Pdf genera páginas verticales; se intercambian las medidas del MediaBox para dejarlas horizontales.
        public byte[] Generar()
        {
            var bytes = _pdf.Generar();
            // The search and replacement strings have the same length, so the swap happens in
            // place without shifting the rest of the file. The length check below leaves the bytes
            // untouched otherwise.
            var buscado = System.Text.Encoding.ASCII.GetBytes(
                $"/MediaBox [0 0 {N(Alto)} {N(Ancho)}]");
            var poner = System.Text.Encoding.ASCII.GetBytes(
                $"/MediaBox [0 0 {N(Ancho)} {N(Alto)}]");
            if (buscado.Length != poner.Length) return bytes;
            // Replaces every occurrence, one per page, and skips past each match. If no MediaBox
            // with these exact numbers is found, the output is returned unchanged and stays
            // portrait.
            for (var i = 0; i <= bytes.Length - buscado.Length; i++)
            {
                var igual = true;
                for (var k = 0; k < buscado.Length && igual; k++)
                    igual = bytes[i + k] == buscado[k];
                if (!igual) continue;
                Buffer.BlockCopy(poner, 0, bytes, i, poner.Length);
                i += buscado.Length - 1;
            }
            return bytes;
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator is '.' whatever the machine culture
        /// is.
        /// </summary>
        private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static string Qty(double v)
    {
        var x = Math.Round(v, 2, MidpointRounding.AwayFromZero);
        // Rounding -0.004 gives negative zero, which would print as "-0,00". Snapping it to 0
        // removes the minus sign.
        if (Math.Abs(x) < 0.005) x = 0;
        return x.ToString("#,##0.00", Cl);
    }

    private static string FechaHora(string? v) => AuditoriaInventarioService.FechaHora(v);

    private static string Guion(string? v) => string.IsNullOrWhiteSpace(v) ? "-" : v;

    // Una sola línea en negrita con la tinta base.
    private static List<(string Texto, bool Negrita, string Color)> Linea1(string t)
        => new() { (t, true, Tinta) };

    // Fila de tarjetas: título en mayúsculas y líneas envueltas al ancho de la tarjeta.
    // Devuelve la Y libre después de la fila.
    private static double FilaTarjetas(Hoja hoja, double y,
        IReadOnlyList<(string Titulo, List<(string Texto, bool Negrita, string Color)> Lineas, double Tam)> tarjetas)
    {
        // With five cards, colW = 712.6 / 5 = 142.52. Each card is 6 points narrower to leave a
        // gap, and its text gets 18 points less for the 9-point padding on each side.
        var colW = W / tarjetas.Count;
        var anchoCard = colW - 6;
        // El ancho disponible en una tarjeta nunca cambia: se parte cada línea una sola vez y
        // después la altura de fila solo depende de cuántas líneas quedaron.
        var partidas = tarjetas.Select(t =>
        {
            var lineas = new List<(string Texto, bool Negrita, string Color, double Tam)>();
            foreach (var (texto, negrita, color) in t.Lineas)
                foreach (var parte in hoja.Envolver(texto, anchoCard - 18, t.Tam, negrita))
                    lineas.Add((parte, negrita, color, t.Tam));
            return lineas;
        }).ToList();
        // The tallest card sets one shared row height, with a floor of 48. One 9-point line gives
        // 15 + 10.125 + 3 + 12.15 = 40.275, which is raised to 48. Two such lines give 52.425.
        var altoFila = Math.Max(48,
            partidas.Max(c => 15 + 10.125 + 3 + c.Sum(l => l.Tam * 1.35)));
        // If the row does not fit, the whole row moves to a new page; it is never split.
        if (y + altoFila > YFin)
        {
            hoja.NuevaPagina();
            y = MargenY;
        }
        for (var i = 0; i < tarjetas.Count; i++)
        {
            var x = X0 + i * colW;
            hoja.Rect(x, y, anchoCard, altoFila, FondoCard, BordeCard, 0.75, 7.5);
            hoja.Texto(x + 9, y + 7.5, tarjetas[i].Titulo.ToUpperInvariant(), 7.5, color: Etiqueta);
            var yy = y + 7.5 + 10.125 + 3;
            foreach (var l in partidas[i])
            {
                hoja.Texto(x + 9, yy, l.Texto, l.Tam, l.Negrita, l.Color);
                yy += l.Tam * 1.35;
            }
        }
        return y + altoFila + 6;
    }

    // Dos cajas con título y líneas envueltas: hallazgos y observaciones finales.
    private static double CajasNotas(Hoja hoja, double y, string hallazgos, string observaciones)
    {
        var colW = W / 2;
        var anchoCaja = colW - 6;
        var notas = new[] { ("Casos extraños encontrados", hallazgos), ("Observaciones finales", observaciones) };
        var partes = notas.Select(n =>
            n.Item2.Length > 0 ? hoja.Envolver(n.Item2, anchoCaja - 18, Base) : new List<string>()).ToList();
        // Both boxes take the taller height, with a minimum of 63. Four lines give 15 + 4 ×
        // 11.1375 = 59.55, which is raised to 63; five lines give 70.6875. An empty note has no
        // lines and keeps the minimum.
        var altoCaja = Math.Max(63, partes.Max(l => 15 + l.Count * Lh));
        const double cabecera = 18.15;
        // The 18.15-point heading is counted here, so each heading stays on the same page as its
        // box.
        if (y + cabecera + altoCaja > YFin)
        {
            hoja.NuevaPagina();
            y = MargenY;
        }
        for (var i = 0; i < 2; i++)
        {
            var x = X0 + i * colW;
            hoja.Texto(x, y, notas[i].Item1, 9, true, Azul);
            hoja.Rect(x, y + cabecera, anchoCaja, altoCaja, Blanco, BordeCard, 0.75, 7.5);
            var yy = y + cabecera + 7.5;
            foreach (var l in partes[i])
            {
                hoja.Texto(x + 9, yy, l, Base, false, Tinta);
                yy += Lh;
            }
        }
        return y + cabecera + altoCaja + 10.5;
    }

    /// Arma el reporte carta horizontal de una auditoría.
    public static string Generar(AuditoriaDetalle d)
    {
        var codigo = AuditoriaInventarioService.Numero(d.Id);
        var hoja = new Hoja();
        double y = MargenY;

        hoja.Texto(X0, y, "Auditoría de Inventario " + codigo, 16.5, true, Azul);
        // The step is 16.5 × 1.35 + 3, the title line plus a gap. The subtitle step below is 8.25
        // × 1.35 + 7.5.
        y += 25.275000000000002;
        hoja.Texto(X0, y, $"Reporte exportado a PDF en formato carta. Generado el {DateTime.Now:dd-MM-yyyy HH:mm}.", Base, color: Sub);
        y += 18.637500000000003;
        hoja.Linea(X0, y, X1, y, LineaAzul, 1.5);
        y += 10.5;

        // Applied balances add a second, muted line with the user and time. This makes the
        // Aplicación card, and with it the whole first row, taller.
        var aplicada = d.SaldosAplicados
            ? new List<(string Texto, bool Negrita, string Color)>
            {
                ("Aplicada", true, Tinta),
                (Guion(d.UsuarioAplicacion) + " · " + FechaHora(d.FechaAplicacion), true, Muted),
            }
            : new List<(string Texto, bool Negrita, string Color)> { ("Pendiente", true, Tinta) };

        y = FilaTarjetas(hoja, y, new[]
        {
            ("Auditor", Linea1(Guion(d.Auditor)), 9.0),
            ("Sucursal", Linea1(Guion(d.Sucursal)), 9.0),
            ("Inicio", Linea1(FechaHora(d.FechaInicio)), 9.0),
            ("Estado", Linea1(Guion(d.Estado)), 9.0),
            ("Aplicación", aplicada, 9.0),
        });

        var r = d.Resumen;
        y = FilaTarjetas(hoja, y, new[]
        {
            ("Items auditados", Linea1(r.TotalItems.ToString(CultureInfo.InvariantCulture)), 12.0),
            ("Con diferencia", Linea1(r.ItemsConDiferencia.ToString(CultureInfo.InvariantCulture)), 12.0),
            ("Total merma", Linea1(Qty(r.TotalMerma)), 12.0),
            ("Total faltante", Linea1(Qty(r.TotalFaltante)), 12.0),
            ("Total sobrante", Linea1(Qty(r.TotalSobrante)), 12.0),
        });

        y = CajasNotas(hoja, y, d.HallazgosExtranos, d.ObservacionesFinales);

        // Anchos relativos de las columnas de la tabla.
        double[] w = { 0.30, 0.11, 0.11, 0.11, 0.11, 0.11, 0.12, 0.14 };
        // The weights sum to 1.11, so each one is divided by the sum. The product column becomes
        // 712.6 × 0.30 / 1.11 ≈ 192.6 points, and xs[8] ends exactly at X1.
        var suma = w.Sum();
        var xs = new double[w.Length + 1];
        xs[0] = X0;
        for (var i = 0; i < w.Length; i++) xs[i + 1] = xs[i] + W * w[i] / suma;
        string[] cab = { "PRODUCTO", "SISTEMA", "CONTADO", "MERMA", "REAL", "DIFERENCIA", "RESULTADO", "NOTA" };
        // Indexed like cab. Right-aligned columns place their text 6 points before the column's
        // right edge, using align 2.
        bool[] derecha = { false, true, true, true, true, true, false, false };

        // Draws the filled band, then one bordered cell per column, and returns the y just below
        // them. It is called again after each page break inside the table.
        double CabeceraTabla(double yy)
        {
            const double h = 20.625;
            hoja.Rect(X0, yy, W, h, relleno: CabTabla);
            for (var i = 0; i < cab.Length; i++)
            {
                hoja.Rect(xs[i], yy, xs[i + 1] - xs[i], h, borde: BordeCard, grosor: 0.75);
                if (derecha[i]) hoja.Texto(xs[i + 1] - 6, yy + 5.25, cab[i], 7.50, true, Azul, 2);
                else hoja.Texto(xs[i] + 6, yy + 5.25, cab[i], 7.50, true, Azul);
            }
            return yy + h;
        }

        // Starts a new page first unless there is about 50 points of room below y for the heading,
        // the header band and the first row.
        if (y + 12.15 + 8 + 30 > YFin)
        {
            hoja.NuevaPagina();
            y = MargenY;
        }
        hoja.Texto(X0, y, "Detalle de productos", 9, true, Azul);
        y += 18.15;
        y = CabeceraTabla(y);

        if (d.Items.Count == 0)
        {
            const double h = 21.637500000000003;
            hoja.Rect(X0, y, W, h, borde: BordeCard, grosor: 0.75);
            hoja.Texto(X0 + 6, y + 5.25, "La auditoría no tiene productos registrados.", Base, color: Muted);
            y += h;
        }
        foreach (var it in d.Items)
        {
            var anchoProd = xs[1] - xs[0] - 12;
            // Joins code and unit, skipping blank values: "A12" with "KG" gives "A12 · KG". If
            // both are blank, the text falls back to "Sin código".
            var codigoProd = string.Join(" · ", new[] { it.ProductoCodigo, it.UnidadNombre }.Where(v => v.Trim().Length > 0));
            if (codigoProd.Length == 0) codigoProd = "Sin código";

            // Líneas de cada celda: producto (nombre + código), incidencia y nota aplican reglas distintas.
            var prodLineas = hoja.Envolver(it.ProductoNombre.Length > 0 ? it.ProductoNombre : "-", anchoProd, Base, true);
            var codLineas = hoja.Envolver(codigoProd, anchoProd, Base);
            var incLineas = hoja.Envolver(AuditoriaInventarioService.EtiquetaIncidencia(it.Incidencia), xs[7] - xs[6] - 12, Base, true);
            var obsLineas = it.Nota.Length > 0 ? hoja.Envolver(it.Nota, xs[8] - xs[7] - 12, Base) : new List<string>();
            // The row takes the height of its tallest cell: the stacked product name and code, the
            // result label, or the note, with at least one line. For example, 2 name lines plus 1
            // code line gives 3 lines, so the height is 10.5 + 3 × 11.1375 = 43.9125.
            var lineas = Math.Max(prodLineas.Count + codLineas.Count, Math.Max(incLineas.Count, Math.Max(1, obsLineas.Count)));
            var altoFila = 10.5 + lineas * Lh;
            // A row that would pass YFin moves whole to a new page, which begins with a repeated
            // header.
            if (y + altoFila > YFin)
            {
                hoja.NuevaPagina();
                y = CabeceraTabla(MargenY);
            }

            for (var i = 0; i < cab.Length; i++) hoja.Rect(xs[i], y, xs[i + 1] - xs[i], altoFila, borde: BordeCard, grosor: 0.75);
            var ytop = y + 5.25;
            foreach (var l in prodLineas)
            {
                hoja.Texto(xs[0] + 6, ytop, l, Base, true, Tinta);
                ytop += Lh;
            }
            foreach (var l in codLineas)
            {
                hoja.Texto(xs[0] + 6, ytop, l, Base, false, Muted);
                ytop += Lh;
            }
            // The five amounts fill columns 1 to 5 on the first line only, right-aligned. The
            // difference is printed as a magnitude without its sign.
            string[] numeros = { Qty(it.StockSistema), Qty(it.StockContado), Qty(it.Merma), Qty(it.StockReal), Qty(Math.Abs(it.Diferencia)) };
            for (var i = 0; i < numeros.Length; i++) hoja.Texto(xs[i + 2] - 6, y + 5.25, numeros[i], Base, false, Tinta, 2);

            // The result and note columns restart at the top of the row, independent of the
            // stacked product cell.
            ytop = y + 5.25;
            foreach (var l in incLineas)
            {
                hoja.Texto(xs[6] + 6, ytop, l, Base, true, Tinta);
                ytop += Lh;
            }
            ytop = y + 5.25;
            foreach (var l in obsLineas)
            {
                hoja.Texto(xs[7] + 6, ytop, l, Base, false, Tinta);
                ytop += Lh;
            }
            y += altoFila;
        }

        y += 7.5;
        if (y + 10.125 > YFin)
        {
            hoja.NuevaPagina();
            y = MargenY;
        }
        hoja.Texto(X1, y, "Documento generado desde Gescom.", 7.5, color: Pie, align: 2);

        // The id is zero-padded to five digits, so audit 42 becomes auditoria_inventario_00042.
        // The returned path is whatever Carpetas.RutaLibre gives for that name.
        var path = Carpetas.RutaLibre("auditoria_inventario_" + d.Id.ToString("00000", CultureInfo.InvariantCulture), ".pdf");
        File.WriteAllBytes(path, hoja.Generar());
        return path;
    }
}
