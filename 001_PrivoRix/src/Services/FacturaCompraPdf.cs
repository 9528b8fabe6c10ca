namespace PrivoRix.Services;

/// <summary>
/// PDF de una factura de compra: cabecera con el proveedor, recuadro con RUT, tipo de
/// documento y folio, tabla de detalle y recuadro de totales. Se guarda en Descargas.
/// </summary>
public static class FacturaCompraPdf
{
    private const string Rojo = "#d92525";       // el rojo del membrete
    private const string RojoBorde = "#e54848";
    private const string Azul = "#123c7a";
    private const string BordeTabla = "#d7dceb";
    private const string CabTabla = "#eef2fb";
    private const string BordePanel = "#cfd7ea";

    /// <summary>Márgenes izquierdo y derecho de la página.</summary>
    private const double X0 = 34.0;
    /// <summary>
    /// The usable width runs from 34 to 578 points, which is 544; the four column widths below add
    /// up to exactly that.
    /// </summary>
    private const double X1 = 578.0;
    private static string Num(double n) => n.ToString("#,##0.##", Clp);
    /// <summary>
    /// Totals are rounded to whole units with thousand separators for Chile, e.g. 1234567.6 becomes
    /// "1.234.568".
    /// </summary>
    private static string N0(double n) => Math.Round(n).ToString("N0", Clp);
    private static readonly System.Globalization.CultureInfo Clp =
        System.Globalization.CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Genera el PDF de una factura de compra y devuelve la ruta en Descargas.</summary>
    public static string Generar(long compraId)
    {
        var (f, líneas) = FacturaCompraService.Detalle(compraId);
        if (f is null) throw new InvalidOperationException("El documento no existe.");
        var pdf = new Pdf();

        // ---- Cabecera: proveedor a la izquierda, RUT recuadrado a la derecha ----
        double alto = 278;                     // ancho del panel del proveedor
        const double y0 = 36;
        var líNombre = pdf.Envolver((f.RazonSocial ?? "").ToUpperInvariant(), alto - 16, 12.4, true);
        // Padding of 16, plus 14 per name line, plus 13 if there is a giro, plus 18 for the RUT
        // line. For example, two lines with a giro give 16 + 28 + 13 + 18 = 75.
        int altoCuerpo = 16 + líNombre.Count * 14 + (f.Giro.Length > 0 ? 13 : 0) + 18;
        double altoPanel = 78;
        // The header takes the taller of the supplier panel and the fixed 78-point RUT box, so the
        // two boxes stay aligned.
        double alturaCabecera = Math.Max(altoCuerpo, altoPanel);
        pdf.Rect(X0, y0, alto, alturaCabecera, null, BordePanel, 1.0, r: 4, c1: 4, c2: 4, c3: 4);

        double cy = y0 + 8;
        foreach (var ln in líNombre) { pdf.Texto(X0 + 8, cy, ln, 12.4, bold: true, color: Rojo); cy += 14; }
        if (f.Giro.Length > 0) { pdf.Texto(X0 + 8, cy, f.Giro, 9.0, color: "#333333"); cy += 13; }
        pdf.Texto(X0 + 8, cy + 3, "R.U.T. Proveedor: " + f.Rut, 10.2, bold: true, color: Azul);

        double bx = 328;
        // The box runs from 328 to 578, ending on the right margin; text is centred at bx + 125.
        pdf.Rect(bx, y0, 250, altoPanel, null, RojoBorde, grosor: 2);
        pdf.Texto(bx + 125, y0 + 12, "R.U.T.: " + f.Rut, 12, bold: true, color: Rojo, align: 1);
        pdf.Texto(bx + 125, y0 + 32, f.TipoDoc.ToUpperInvariant(), 11, bold: true, color: Rojo, align: 1);
        pdf.Texto(bx + 125, y0 + 52, "Nº " + f.Folio, 12, bold: true, color: Rojo, align: 1);

        double y = y0 + alturaCabecera + 10;
        pdf.Texto(X1, y, "Fecha Emisión: " + f.Fecha, 10, bold: true, color: "#000000", align: 2);

        // ---- Tabla de detalle: descripción, cantidad, neto, subtotal ----
        y += 22;
        double[] anchos = new[] { 315.52, 65.28, 81.60, 81.60 };
        string[] cab = { "Descripción", "Cantidad", "Neto", "Subtotal" };
        void Cabecera()
        {
            double tx = X0;
            for (int c = 0; c < 4; c++)
            {
                pdf.Rect(tx, y, anchos[c], 20, CabTabla, BordeTabla);
                if (c == 0) pdf.Texto(tx + 6, y + 5, cab[c], 10, bold: true, color: Azul);
                else pdf.Texto(tx + anchos[c] - 6, y + 5, cab[c], 10, bold: true, color: Azul,
                    align: 2);
                tx += anchos[c];
            }
            y += 20;
        }

        Cabecera();
        foreach (var l in líneas)
        {
            var desc = pdf.Envolver(l.Descripcion, anchos[0] - 12, 10, false);
            // Each wrapped line takes 12 points plus 8 of padding, with a minimum of 20. For
            // example, three lines give a row height of 44.
            int alt = Math.Max(20, desc.Count * 12 + 8);
            // A row that would pass y = 740 moves to a new page, so rows are never split across
            // pages.
            if (y + alt > 740) // la tabla cruza de hoja: la cabecera se repite arriba
            {
                pdf.NuevaPagina();
                y = y0;
                Cabecera();
            }
            double tx = X0;
            var celdas = new[] { "", Num(l.Cantidad), Num(l.Neto), Num(l.Subtotal) };
            // The x position advances in the loop header, so each cell starts where the previous
            // one ended.
            for (int c = 0; c < 4; tx += anchos[c], c++)
            {
                pdf.Rect(tx, y, anchos[c], alt, null, BordeTabla);
                if (c == 0)
                {
                    double dy = y + 4;
                    foreach (var ln in desc) { pdf.Texto(tx + 6, dy, ln, 10f); dy += 12; }
                }
                else pdf.Texto(tx + anchos[c] - 6, y + 5,
                    celdas[c], 10, align: 2);
            }
            y += alt;
        }

        // ---- Totales, a la derecha bajo la tabla ----
        if (y + 96 > 750)  // el recuadro no debe caer bajo el margen de página
        {
            pdf.NuevaPagina();
            y = y0;
        }
        y += 12;
        // The box is 200 wide and ends 20 points inside the right margin.
        double tox = X1 - 220;
        pdf.Rect(tox, y, 200, 86, null, "#cccccc", 1.0, r: 4, c1: 4, c2: 4, c3: 4);
        var totales = new[]
        {
            ("MONTO NETO $", f.Neto, false), ("I.V.A. 19% $", f.Iva, false),
            ("GASTOS EXTRAS $", f.Extras, false), ("TOTAL $", f.Total, true)
        };
        double ty = y + 10;
        foreach (var (eti, val, fuerte) in totales)
        {
            pdf.Texto(tox + 12, ty, eti, 9f, true, fuerte ? Azul : "#000000", 0);
            pdf.Texto(tox + 200 - 12, ty, N0(val), 9f, true, fuerte ? Azul : "#000000", align: 2);
            ty += 17;
        }

        string nombre = $"{f.TipoDoc} {f.Folio} {f.RazonSocial}".Trim();
        return pdf.Guardar(Carpetas.RutaLibre(nombre, ".pdf"));
    }
}
