using System.Globalization;

namespace PrivoRix.Services;

public static class ComprasProveedorProductoPdf
{
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    private const string Negro = "#1F2933", Gris = "#6B7280", GrisClaro = "#9CA3AF", Linea = "#E5E7EB", Cebra = "#F8FAFC";
    private const string Acento = "#0A6ED1", AcentoSuave = "#EAF2FB", Verde = "#107C10", Violeta = "#7A4FC2", Ambar = "#B25E00";
    private const string Blanco = "#FFFFFF";
    /// <summary>
    /// X0 and X1 are the left and right margins, 540 points apart, which is the width of the header
    /// band and the summary cards. Y grows downward: Pie is the y of the footer rule, and Tope is
    /// the lowest point a row or the closing notes may reach before a page break.
    /// </summary>
    private const double X0 = 36, X1 = 576, Pie = 760, Tope = 738;

    /// <summary>
    /// These are preformatted strings supplied by the caller. They appear only in the four summary
    /// cards on the first page.
    /// </summary>
    public sealed record Totales(string Total, string Iva, string Neto, string Proveedores, string Productos,
        string Documentos, string DocumentosDetalle);

    /// <summary>
    /// Throws when there are no rows. Otherwise it draws the report twice, saves the second result
    /// and returns whatever Pdf.Guardar gives back for the chosen path.
    /// </summary>
    public static string Generar(IReadOnlyList<ViewModels.FilaCompraProvProd> filas, string periodo, string filtro,
        Totales t)
    {
        if (filas.Count == 0) throw new InvalidOperationException("No hay compras en ese período.");

        Dictionary<string, object> emp;
        // Company data comes from the config_empresa row with id 1. If that row is missing, an
        // empty dictionary makes every field read as "".
        using (var cn = Data.Db.Open())
            emp = Data.Db.Query(cn, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault() ?? new Dictionary<string, object>();
        // Missing, null or non-string columns all become "", so callers only need to test Length.
        string Campo(string col) => (emp.GetValueOrDefault(col) as string ?? "").Trim();

        byte[]? logo = null;
        try
        {
            // For a data URI, everything up to and including the first comma is dropped before
            // decoding. Text with no comma is decoded whole. If decoding fails, logo stays null
            // and the report is drawn without it.
            var dataUri = Campo("logo_base64");
            if (dataUri.Length > 0)
            {
                var coma = dataUri.IndexOf(',');
                logo = Convert.FromBase64String(coma > 0 ? dataUri[(coma + 1)..] : dataUri);
            }
        }
        catch { logo = null; }

        // Paginación en dos pasadas (total de páginas antes de imprimir el pie).
        int total = Dibujar(new Pdf(), filas, periodo, filtro, t, Campo, logo, 0);
        // The first pass draws into a throwaway Pdf with totalPaginas 0 only to count pages. The
        // second pass lays out the same rows the same way, so the "Página n de N" footers are
        // correct.
        var pdf = new Pdf();
        Dibujar(pdf, filas, periodo, filtro, t, Campo, logo, total);

        // The period's " al " becomes " a ", and the filter is appended when present. The name is
        // cut to 120 characters before the ".pdf" path is resolved.
        string nombre = "Compras por proveedor y producto " + periodo.Replace(" al ", " a ")
                        + (filtro.Length > 0 ? " - " + filtro : "");
        return pdf.Guardar(Carpetas.RutaLibre(nombre.Length > 120 ? nombre[..120] : nombre, ".pdf"));
    }

    /// <summary>
    /// Lays out all pages into pdf and returns the number of the last page. E reads company fields.
    /// When totalPaginas is 0, the footer omits the total.
    /// </summary>
    private static int Dibujar(Pdf pdf, IReadOnlyList<ViewModels.FilaCompraProvProd> filas, string periodo,
        string filtro, Totales t, Func<string, string> E, byte[]? logo, int totalPaginas)
    {
        int pagina = 1;
        // The timestamp is taken once per pass, so every footer in that pass shows the same value.
        string emitido = DateTime.Now.ToString("dd-MM-yyyy HH:mm");
        double y = 0;

        // Draws the footer for the current page. It must run before NuevaPagina on each break and
        // once more after the closing notes.
        void Pie2()
        {
            pdf.Linea(X0, Pie, X1, Pie, Linea, 0.6);
            pdf.Texto(X0, Pie + 6, "Generado con Gescom el " + emitido, 7, color: GrisClaro);
            pdf.Texto(X1, Pie + 6, totalPaginas > 0 ? $"Página {pagina} de {totalPaginas}" : $"Página {pagina}", 7,
                color: GrisClaro, align: 2);
        }

        void Titulos()
        {
            pdf.Rect(X0, y, 540, 18, Acento, null, 1, 5, 5, 0, 0);
            // Izquierda desde el texto (justificado), derecha anclada al borde derecho.
            void T(double x, string s, int al = 0) => pdf.Texto(x, y + 5.5, s, 7.4, true, Blanco, al);
            // These right edges (258, 318, 386, 428, 488, 535 from X0) are reused by every row
            // type below, so changing a column means changing both places.
            T(X0 + 10, "PROVEEDOR / PRODUCTO");
            T(X0 + 258, "CANTIDAD", 2);
            T(X0 + 318, "PRECIO PROM.", 2);
            T(X0 + 386, "NETO", 2);
            T(X0 + 428, "% TOTAL", 2);
            T(X0 + 488, "TOTAL C/IVA", 2);
            T(X0 + 535, "ÚLTIMA", 2);
            // Advances past the 18-point band plus a 4-point gap.
            y += 22;
        }

        // Recorta con puntos (medido con el ancho real de las fuentes, no por caracteres).
        string Ajustar(string s, double ancho, double tam, bool negrita = false)
        {
            s = (s ?? "").Trim();
            // When even one character plus "..." does not fit, the loop stops at one character,
            // and the result can be wider than ancho.
            if (pdf.Medir(s, tam, negrita) <= ancho) return s;
            while (s.Length > 1 && pdf.Medir(s + "...", tam, negrita) > ancho) s = s[..^1];
            return s.TrimEnd() + "...";
        }

        void CabeceraInterna()
        {
            // Every page, including pages after a break, starts its header at y 34.
            y = 34;

            // ── ENCABEZADO: logo + empresa a la izquierda, título del reporte a la derecha ──
            double textoX = X0;
            if (logo != null)
            {
                try
                {
                    var (ancho, alto) = Pdf.MedirImagen(logo);
                    if (ancho > 0)
                    {
                        // The logo is fitted into a 100x40 box and never enlarged. A 400x100 image
                        // gives min(0.4, 0.25, 1) = 0.25, so it is drawn at 100x25 and the text
                        // starts 110 points from X0.
                        double esc = Math.Min(40.0 / alto, Math.Min(100.0 / ancho, 1.0)); // caja 100x40pt
                        pdf.Imagen(logo, X0, y, ancho * esc, alto * esc);
                        textoX = X0 + ancho * esc + 10;
                    }
                }
                catch { /* logo ilegible: se omite */ }
            }

            // The trade name is preferred. The legal name moves to the detail line only when a
            // trade name exists and differs from it. Empty parts are filtered out, so the
            // separator appears only between present values.
            string nombreEmp = E("nombre_fantasia").Length > 0 ? E("nombre_fantasia") : E("nombre");
            pdf.Texto(textoX, y + 2, nombreEmp, 12.5, true);
            string detalle = string.Join("  ·  ", new[] {
                E("nombre_fantasia").Length > 0 && E("nombre") != nombreEmp ? E("nombre") : "",
                E("rut").Length > 0 ? "RUT " + E("rut") : ""
            }.Where(s => s.Length > 0));
            if (detalle.Length > 0) pdf.Texto(textoX, y + 18, detalle, 7.8, color: Gris);
            if (E("direccion").Length > 0)
                pdf.Texto(textoX, y + 28, Ajustar(E("direccion"), 250, 7.8), 7.8, color: Gris);

            pdf.Texto(X1, y, "Compras por proveedor y producto", 14, true, Acento, align: 2);
            pdf.Texto(X1, y + 19, "Período " + periodo, 9, true, align: 2);
            if (filtro.Length > 0)
                pdf.Texto(X1, y + 31, Ajustar("Filtro: " + filtro, 300, 8), 8, color: Gris, align: 2);

            // ── Franja de acento antes del resumen ──
            y += 48;
            // The accent rule sits 48 points below the header top, and the content starts 12
            // points under it.
            pdf.Rect(X0, y, 540, 2.2, Acento);
            y += 12;

            // ── TARJETAS DE RESUMEN (solo en la primera página) ──
            if (pagina == 1)
            {
                (string Etiqueta, string Valor, string Nota, string Color)[] tarjetas =
                [
                    ("Total comprado", t.Total, t.Iva, Acento),
                    ("Neto", t.Neto, "Las notas de crédito restan", Verde),
                    ("Proveedores · productos", t.Proveedores + " · " + t.Productos, "Con compras en el período", Violeta),
                    ("Documentos", t.Documentos, t.DocumentosDetalle, Ambar),
                ];
                // The four cards are 129 wide with 8-point gaps: 4×129 + 3×8 = 540, which fills X0
                // to X1 exactly.
                const double anchoT = 129, gap = 8;
                for (int i = 0; i < tarjetas.Length; i++)
                {
                    double tx = X0 + i * (anchoT + gap);
                    var (etiqueta, valor, nota, color) = tarjetas[i];
                    pdf.Rect(tx, y, anchoT, 50, Cebra, Linea, 0.6, r: 6);
                    pdf.Rect(tx, y, 3.2, 50, color, null, 1, 6, 0, 0, 6);
                    pdf.Texto(tx + 11, y + 8, etiqueta.ToUpperInvariant(), 6.6, true, Gris);
                    // Value and note are cut to the card width minus 18, covering the 11-point
                    // inset plus a right margin.
                    pdf.Texto(tx + 11, y + 19, Ajustar(valor, anchoT - 18, 14, true), 14, true, color);
                    pdf.Texto(tx + 11, y + 38, Ajustar(nota, anchoT - 18, 6.8), 6.8, color: Gris);
                }
                // Moves past the 50-point cards plus a 14-point gap.
                y += 64;
            }

            Titulos();
        }

        // The order matters: footer on the old page, new page, page number increment, then the
        // header for the new number.
        void Saltar()
        {
            Pie2();
            pdf.NuevaPagina();
            pagina++;
            CabeceraInterna();
        }

        CabeceraInterna();

        // ── FILAS ──
        bool cebra = false;
        // Holds the latest supplier name so product rows pushed onto a new page can get a
        // "(continuación)" label.
        string? proveedorActual = null;
        for (int i = 0; i < filas.Count; i++)
        {
            var f = filas[i];
            double h = f.EsProducto ? 15 : 19;
            // Reserves room for the first product under a supplier so a supplier row is not
            // stranded at the bottom. At y 710, 710 + 19 + 15 = 744 > 738 breaks, although the row
            // alone (729) would fit.
            double extra = f.EsProveedor && i + 1 < filas.Count && filas[i + 1].EsProducto ? 15 : 0;
            // The label is added only when the row that triggered the break is a product, and it
            // uses 13 points.
            if (y + h + extra > Tope) { Saltar(); if (f.EsProducto && proveedorActual != null) { pdf.Texto(X0 + 10, y, proveedorActual + " (continuación)", 7.4, true, Gris); y += 13; } }

            if (f.EsTotal)
            {
                pdf.Rect(X0, y, X1 - X0, h, Negro, r: 4);
                pdf.Texto(X0 + 10, y + 5.6, Ajustar(f.Nombre, 188, 8.6, true), 8.6, true, Blanco);
                pdf.Texto(X0 + 386, y + 5.6, f.NetoTxt, 8.6, true, Blanco, 2);
                // The total row always shows a fixed "100 %" and leaves the quantity and price
                // columns empty.
                pdf.Texto(X0 + 428, y + 5.6, "100 %", 8, true, Blanco, 2);
                pdf.Texto(X0 + 488, y + 5.6, f.TotalTxt, 8.6, true, Blanco, 2);
                pdf.Texto(X0 + 535, y + 5.6, f.UltimaTxt, 7.6, color: "#D1D5DB", align: 2);
                y += h + 6;
            }
            else if (f.EsProveedor)
            {
                proveedorActual = f.Nombre;
                // Resetting the shading makes each supplier's first product row unshaded.
                cebra = false;
                y += 2;
                pdf.Rect(X0, y, X1 - X0, h, AcentoSuave, r: 4);
                pdf.Rect(X0, y, 3, h, Acento, null, 1, 4, 0, 0, 4);
                string txt = Ajustar(f.Nombre, 190, 8.4, true);
                pdf.Texto(X0 + 10, y + 5.4, txt, 8.4, true);
                // The RUT goes after the measured width of the possibly truncated name.
                if (f.Rut.Length > 0) pdf.Texto(X0 + 10 + pdf.Medir(txt, 8.4, true) + 6, y + 6.2, f.Rut, 6.8, color: Gris);
                pdf.Texto(X0 + 386, y + 5.4, f.NetoTxt, 8.4, true, align: 2);
                pdf.Texto(X0 + 428, y + 3.2, f.PctTxt, 7, true, Acento, align: 2);
                // Mini barra de % del total (alineada bajo el %; el número arriba).
                const double anchoBarra = 34, x0Barra = X0 + 428 - anchoBarra;
                pdf.Rect(x0Barra, y + 12.4, anchoBarra, 2.6, "#D6E4F5", r: 1.3);
                // Pct is clamped to 0–100, and the bar has a minimum of 1.2 so zero stays visible.
                // Pct 25 gives 8.5 points; Pct 0 gives 1.2.
                pdf.Rect(x0Barra, y + 12.4, Math.Max(1.2, anchoBarra * Math.Clamp(f.Pct, 0, 100) / 100), 2.6, Acento, r: 1.3);
                pdf.Texto(X0 + 488, y + 5.4, f.TotalTxt, 8.4, true, align: 2);
                pdf.Texto(X0 + 535, y + 5.8, f.UltimaTxt, 7.4, color: Gris, align: 2);
                // With the 2-point gap above it, a supplier row takes 22 points in total.
                y += h + 1;
            }
            else
            {
                if (cebra) pdf.Rect(X0 + 6, y, X1 - X0 - 6, h, Cebra);
                cebra = !cebra;
                const double x0 = X0 + 18;
                // The name and code share the space from x0 (54) to an absolute 230, which is 176
                // points. The name gets whatever the code plus 6 leaves.
                string nombre = Ajustar(f.Nombre, 230 - x0 - (f.Codigo.Length > 0 ? pdf.Medir(f.Codigo, 6.6) + 6 : 0), 7.8);
                // Rows flagged SinDetalle are drawn in gray instead of black.
                pdf.Texto(x0, y + 4.2, nombre, 7.8, color: f.SinDetalle ? Gris : Negro);
                if (f.Codigo.Length > 0)
                    pdf.Texto(x0 + pdf.Medir(nombre, 7.8) + 6, y + 5, f.Codigo, 6.6, color: GrisClaro);
                pdf.Texto(X0 + 258, y + 4.2, f.CantidadTxt, 7.8, align: 2);
                pdf.Texto(X0 + 318, y + 4.2, f.PrecioTxt, 7.8, color: Gris, align: 2);
                pdf.Texto(X0 + 386, y + 4.2, f.NetoTxt, 7.8, align: 2);
                pdf.Texto(X0 + 428, y + 4.2, f.PctTxt, 7.2, color: Gris, align: 2);
                // Product rows leave the total-with-IVA column empty.
                pdf.Texto(X0 + 535, y + 4.4, f.UltimaTxt, 7.2, color: GrisClaro, align: 2);
                y += h;
            }
        }

        // The two note lines need 26 points; if they do not fit, they move to a new page.
        if (y + 26 > Tope) Saltar();
        y += 10;
        pdf.Texto(X0, y, "Incluye las compras ingresadas (facturas y Egresos Varios). No incluye lo traído del Registro de Compras del SII que", 6.8, color: GrisClaro);
        pdf.Texto(X0, y + 9, "aún falta completar, lo escaneado por visar, guías ni documentos anulados. Las notas de crédito restan.", 6.8, color: GrisClaro);

        Pie2();
        // The first pass's return value becomes totalPaginas for the second pass.
        return pagina;
    }
}
