/*
 * Builds the PDF for one work order. It reads the order, its client and receiver, its line items,
 * the active mandatory paragraphs, the paragraphs chosen for this order and company settings row 1
 * from SQLite. It then draws them top to bottom on one Pdf object, with a shared running y marking
 * the next free vertical position. Before drawing, each section checks against a bottom limit of
 * 760; if it would not fit, it starts a new page and resets y to the top margin of 34. The method
 * returns whatever Guardar gives back for a free file path named after the order number.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// PDF de una orden de trabajo: cabecera, datos empresa, logo, datos del cliente,
/// parrafos obligatorios + seleccionados (solo texto plano), observaciones,
/// forma de pago / abono, detalle, total y firmas.
/// </summary>
public static class OrdenTrabajoPdf
{
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");

    public static string Generar(long otId)
    {
        using var con = Db.Open();

        var otRows = Db.Query(con, @"
            SELECT ot.id, ot.fecha, ot.observaciones, ot.total_final AS total, ot.forma_pago,
                   ot.abono_inicial, ot.firma1, ot.firma2, c.rut, c.razon_social AS cliente,
                   IFNULL(u.usuario,'') AS receptor, IFNULL(c.telefono,'') AS fono
              FROM ot_ingreso ot
              JOIN clientes c ON c.id = ot.cliente_id
              LEFT JOIN usuarios u ON u.id = ot.usuario_id
             WHERE ot.id = $id", ("$id", otId));
        // The inner join with clientes also drops an order whose client row is missing, so that
        // case ends here with the same exception.
        if (otRows.Count == 0) throw new InvalidOperationException("OT no encontrada");
        var ot = otRows[0];

        var items = Db.Query(con, "SELECT descripcion, subtotal FROM ot_items WHERE ot_id = $id ORDER BY id", ("$id", otId));

        // Null amounts count as 0, and the balance is clamped at zero: a total of 10000 with a
        // deposit of 12000 gives a saldo of 0, not -2000.
        double total = Convert.ToDouble(ot["total"] ?? 0);
        double abono = Convert.ToDouble(ot["abono_inicial"] ?? 0);
        double saldo = Math.Max(0, total - abono);
        string pago = S(ot["forma_pago"]);

        // parrafos obligatorios + seleccionados → textos
        var obl = Db.Query(con, @"SELECT texto FROM ot_parrafos
                                     WHERE tipo = 'OBLIGATORIO' AND estado = 'ACTIVADO' AND borrado = 0 ORDER BY id");
        var sel = Db.Query(con, @"SELECT p.texto FROM ot_ingreso_parrafos ip
                                     JOIN ot_parrafos p ON p.id = ip.parrafo_id
                                    WHERE ip.ot_id = $id ORDER BY p.id", ("$id", otId));
        // Mandatory texts come first, followed by those selected for this order. Distinct removes
        // a selected text identical to one already listed and keeps the first occurrence in place.
        var obs = obl.Select(r => S(r["texto"])).Concat(sel.Select(r => S(r["texto"]))).Distinct().ToList();

        // If company row 1 is missing, an empty dictionary makes every Emp lookup return an empty
        // string, so the header prints only blank fields.
        var emp = Db.Query(con, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault() ?? new();

        string Emp(string col) => S(emp.GetValueOrDefault(col)).Trim();
        var pdf = new Pdf();
        const string Negro = "#000000", Rojo = "#cc0000";
        // The left margin of 34 and right edge of 578 give a content width of 544. The top margin
        // reuses X0.
        const double X0 = 34, X1 = 578, W = X1 - X0;

        double y = X0;

        // --- cabecera empresa (izquierda) + caja título (derecha) ---
        double iniY = y;
        {
            double lx = X0;
            double ancho = 0, alto = 0;
            bool logoOk = false;
            var logoBytes = DataUrl(Emp("logo_base64"));
            if (logoBytes != null)
            {
                var (iw, ih) = Pdf.MedirImagen(logoBytes);
                if (iw > 0)
                {
                    // The logo is scaled to at most 68 wide and is never enlarged. For example, a
                    // 200x100 image gets esc 0.34 and is drawn at 68x34, and y then advances
                    // 34+3+11.5 = 48.5.
                    double esc = Math.Min(68.0 / iw, 1);
                    ancho = iw * esc;
                    alto = ih * esc;
                    pdf.Imagen(logoBytes, lx, y, ancho, alto);
                    y += alto + 3 + 11.5;
                    logoOk = true;
                }
            }
            if (!logoOk)
            {
                // Without a decodable logo of nonzero width, the company name takes its place in
                // bold, with a fixed height of 34.5.
                pdf.Texto(lx, y, Emp("nombre"), 9, true, Negro);
                y += 34.5;
            }

            foreach (var d in Emp("direccion").Replace("\r\n", "\n").Split('\n').Where(x => x.Trim().Length > 0))
            {
                pdf.Texto(lx, y, d.Trim(), 9);
                y += 11.5;
            }
            // The phone field may hold several numbers separated by '/', ';' or '|'. For example,
            // "22 1111 / 9 8888" prints "Teléfonos: 22 1111  ·  9 8888".
            var fonos = Emp("fono").Split('/', ';', '|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (fonos.Count > 0)
            {
                pdf.Texto(lx, y, (fonos.Count > 1 ? "Teléfonos: " : "Teléfono: ") + string.Join("  ·  ", fonos), 9);
                y += 11.5;
            }
            if (Emp("email").Length > 0)
            {
                pdf.Texto(lx, y, Emp("email"), 9);
                y += 11.5;
            }

            // caja "ORDEN DE TRABAJO N°" alineada a la derecha, al mismo nivel del contenido
            {
                // The box width is the measured title width plus 28 of padding. The box is
                // anchored to the right edge at iniY so that it sits beside the company block.
                double anchoBox = pdf.Medir("ORDEN DE TRABAJO", 16.5, true) + 28;
                double altoBox = 54;
                double bx = X1 - anchoBox, by = iniY;

                pdf.Rect(bx, by, anchoBox, altoBox, stroke: Rojo, grosor: 3);
                pdf.Texto(bx + anchoBox / 2, by + 9, "ORDEN DE TRABAJO", 16.5, true, Rojo, align: 1);
                pdf.Texto(bx + anchoBox / 2, by + 9 + 16.5 + 4, "Nº " + otId, 13.5, true, Rojo, align: 1);
            }
        }
        // Drawing continues below whichever is taller, the company block or the 54-high title box,
        // plus a gap of 6.
        y = Math.Max(y, iniY + 54) + 6;

        // --- cuadro cliente ---
        string fecha = DateTime.TryParse(S(ot["fecha"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? dt.ToString("dd-MM-yyyy") : S(ot["fecha"]);

        // columnas de la tabla de datos de la OT
        double bAnchoM = 38, bAnchoR = 82, bCol3 = 326, bCol4 = bCol3 + 56;

        const double rh = 17.5;
        double yTablaDatos = y;

        // Writes one row with up to two label/value pairs at fixed columns and advances the shared
        // y by rh. A null l3 leaves the right half of the row empty.
        void Fila(string l1, string v1, string? l3, string? v3)
        {
            pdf.Texto(bAnchoM, y + 4, l1, 9, true);
            pdf.Texto(bAnchoR, y + 4, v1, 9);
            if (l3 != null)
            {
                pdf.Texto(bCol3, y + 4, l3, 9, true);
                pdf.Texto(bCol4, y + 4, v3 ?? "", 9);
            }
            y += rh;
        }

        Fila("RUT:", S(ot["rut"]), "Fecha:", fecha);
        Fila("Cliente:", S(ot["cliente"]), "Receptor:", S(ot["receptor"]));
        Fila("Fono:", S(ot["fono"]), null, null);
        // The border is drawn after the rows because its height comes from how far y moved. Three
        // rows give 3*17.5 + 2 = 54.5.
        pdf.Rect(X0, yTablaDatos, W, y - yTablaDatos + 2, stroke: Negro, grosor: 0.8);
        y += 10;

        // --- textos (solo texto: html eliminado) ---
        string plano = string.Join("\n\n", obs.Select(SinHtml).Where(t => t.Length > 0));
        // Texts are joined with a blank line between them. Texts that are empty after stripping
        // HTML are dropped, so no stray blank paragraphs appear.
        if (plano.Length > 0)
        {
            foreach (var l in pdf.Envolver(plano, W, 9, false))
            {
                // This section breaks pages line by line, so a long paragraph block can continue
                // onto the next page.
                if (y + 11.5 > 760) { pdf.NuevaPagina(); y = X0; }
                pdf.Texto(X0, y, l, 9);
                y += 11.5;
            }
            y += 8;
        }

        // --- observaciones ---
        var obsLineas = pdf.Envolver(S(ot["observaciones"]), 536, 9, false);
        // The box height is a 19.5 heading, plus a body of at least 38, plus 4. Five lines give
        // 19.5+57.5+4 = 81. The box is never split: if it does not fit, the whole box moves to a
        // new page.
        double obsH = 19.5 + Math.Max(obsLineas.Count * 11.5, 38) + 4;
        if (y + obsH > 760) { pdf.NuevaPagina(); y = X0; }
        pdf.Rect(X0, y, W, obsH, stroke: Negro, grosor: 0.8);
        pdf.Texto(38, y + 4, "Observaciones:", 9, true);
        {
            double oy = y + 4 + 11.5 + 3;
            foreach (var l in obsLineas)
            {
                pdf.Texto(38, oy, l, 9);
                oy += 11.5;
            }
        }
        y += obsH + 8;

        // --- forma de pago / abono / saldo ---
        if (y + 40 > 760) { pdf.NuevaPagina(); y = X0; }
        // Keeps the top of the payment box so that its border can enclose both rows once they are
        // drawn.
        double yPago = y;
        {
            double p0 = 38, p1 = 138, p2 = 316, p3 = p2 + 104, rh2 = 17.5;
            pdf.Texto(p0, y + 4, "Forma de pago:", 9, true);
            pdf.Texto(p1, y + 4, pago.Length > 0 ? pago : "No definido", 9);
            pdf.Texto(p2, y + 4, "Abono inicial:", 9, true);
            pdf.Texto(p3, y + 4, Peso(abono), 9);
            y += rh2;
            pdf.Texto(p0, y + 4, "Saldo pendiente:", 9, true);
            pdf.Texto(p1, y + 4, Peso(saldo), 9);
            y += rh2;
            pdf.Rect(X0, yPago, W, y - yPago + 2, stroke: Negro, grosor: 0.8);
            y += 10;
        }

        // --- detalle (con cabecera repetida en salto de página) ---
        if (items.Count > 0)
        {
            // Descriptions wrap to 434 wide on the left. Subtotals are right-aligned (align 2) at
            // 574.
            const double d0 = 38, d1 = 574, dw = 434;
            void Cabecera()
            {
                pdf.Texto(d0, y + 4, "Detalle", 9, true);
                pdf.Texto(d1, y + 4, "Subtotal", 9, true, Negro, 2);
                y += rh;
            }

            double tablaIni = y;
            Cabecera();
            foreach (var it in items)
            {
                var env = pdf.Envolver(S(it["descripcion"]), dw, 9, false);
                // Each row is its wrapped lines times 11.5 plus 6, so a two-line description takes
                // 29.
                double rowH = env.Count * 11.5 + 8 - 2;
                // Before breaking the page, the border of the part already drawn is closed. The
                // new page then starts a fresh border origin and repeats the header.
                if (y + rowH > 760)
                {
                    pdf.Rect(X0, tablaIni, W, y - tablaIni + 2, stroke: Negro, grosor: 0.8);
                    pdf.NuevaPagina();
                    y = X0;
                    tablaIni = y;
                    Cabecera();
                }
                double cy = y + 4;
                foreach (var l in env)
                {
                    pdf.Texto(d0, cy, l, 9);
                    cy += 11.5;
                }
                // The subtotal is drawn at the top of its row, level with the first description
                // line.
                pdf.Texto(d1, y + 4, Peso(Convert.ToDouble(it["subtotal"] ?? 0)), 9, false, Negro, 2);
                y += rowH;
            }
            pdf.Rect(X0, tablaIni, W, y - tablaIni + 2, stroke: Negro, grosor: 0.8);
            y += 10;
        }

        // --- total ---
        if (y + 20 > 760) { pdf.NuevaPagina(); y = X0; }
        // The total is right-aligned at the content's right edge in a larger bold font.
        pdf.Texto(X1, y, "Total: " + Peso(total), 13.5, true, align: 2);
        y += 23.5;

        // --- firmas ---
        var firmas = new[] { (DataUrl(S(ot["firma1"])), "Firma Cliente"), (DataUrl(S(ot["firma2"])), "Recibe Conforme") };
        // The signature area is drawn only when at least one signature decodes to bytes.
        if (firmas.Any(x => x.Item1 != null))
        {
            if (y + 120 > 760) { pdf.NuevaPagina(); y = X0; }
            // There are two cells of 261.12. Cell centers fall at 34+130.56 = 164.56 and at
            // 34+282.88+130.56 = 447.44.
            const double cel = 261.12;
            double yFirmaFin = y;
            for (int fi = 0; fi < 2; fi++)
            {
                var (bytes, titulo) = firmas[fi];
                if (bytes == null) continue;
                double cx = X0 + fi * (W - cel) + cel / 2;
                double lineY = y;
                var (iw, ih) = Pdf.MedirImagen(bytes);
                if (iw > 0)
                {
                    // The image is scaled to fit within 68 high and cel wide. A 400x100 image gets
                    // min(0.68, 0.6528) = 0.6528, so it is drawn at 261.12x65.28.
                    double esc = Math.Min(68.0 / ih, cel / iw);
                    pdf.Imagen(bytes, cx - iw * esc / 2, lineY, iw * esc, ih * esc);
                    lineY += ih * esc;
                }
                lineY += 18;
                // The signature line spans 70% of the cell, centered under the image.
                pdf.Linea(cx - cel * 0.35, lineY, cx + cel * 0.35, lineY, Negro, 0.8);
                lineY += 8;
                pdf.Texto(cx, lineY, titulo, 9, false, Negro, 1);
                // Tracks the lower end of the taller of the two columns so that y ends below both.
                yFirmaFin = Math.Max(yFirmaFin, lineY + 11.5);
            }
            y = yFirmaFin;
        }

        return pdf.Guardar(Carpetas.RutaLibre("Orden de Trabajo " + otId, ".pdf"));
    }

    // Peso chileno: "$ 1.000" (es-CL fijo, sin depender de la cultura instalada).
    private static string Peso(double n) => "$ " + Math.Round(n, MidpointRounding.AwayFromZero).ToString("N0", Clp);

    /// <summary>
    /// Null becomes an empty string, and numbers and dates format with the invariant culture
    /// regardless of the machine's settings.
    /// </summary>
    private static string S(object? v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    // <br> y cierres de bloque → "\n", resto de tags fuera.
    private static string SinHtml(string t)
    {
        // Matches <br>, <br/> and spaced or upper-case variants such as < BR / >.
        t = Regex.Replace(t, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"</\s*(p|div|li)\s*>", "\n", RegexOptions.IgnoreCase);
        // Removes every remaining tag after line breaks are converted; entities are decoded last
        // so that escaped "&lt;" text is not treated as a tag.
        t = Regex.Replace(t, @"<[^>]+>", "");
        // Trim removes the line break left by a trailing closing tag.
        return System.Net.WebUtility.HtmlDecode(t).Trim();
    }

    // data:image/png;base64,... → bytes
    private static byte[]? DataUrl(string s)
    {
        // Blank input yields null, which makes callers skip the logo or signature.
        if (string.IsNullOrWhiteSpace(s)) return null;
        try
        {
            // Only the text after the first comma is decoded as base64. Input without a comma is
            // decoded whole, and invalid base64 returns null instead of throwing.
            int k = s.IndexOf(',');
            return Convert.FromBase64String(k < 0 ? s : s[(k + 1)..]);
        }
        catch { return null; }
    }
}
