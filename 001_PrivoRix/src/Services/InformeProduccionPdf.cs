/*
 * Draws a production report as a PDF from an already computed InformeProduccionService.Informe,
 * adding the company name read from config_empresa. Construir keeps a vertical cursor y (growing
 * downward) and a page counter that its local functions share and advance. Titulo and Tabla call
 * Hueco before drawing, and Hueco closes the page with a footer and starts a new one with the
 * header whenever the next block would pass YTope. Generar only builds the document and saves it
 * under a dated file name.
 */
using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Informe de producción en PDF con los mismos datos que la pantalla: encabezado
/// de empresa + totales + por producto + (si varían) cliente + día + insumos. Las tarjetas
/// de totales llevan un color cada una; en las tablas solo el margen lleva color
/// (verde/ámbar/rojo).</summary>
public static class InformeProduccionPdf
{
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    private const string Negro = "#111111", Gris = "#6b7280", Cabecera = "#eeeeee", Suave = "#f7f7f7",
        Azul = "#0063b1", Verde = "#107c10", Ambar = "#a35600", Rojo = "#c62828";

    /// <summary>
    /// W equals X1 − X0 (566 − 46 = 520), so the header line, table stripes and card row all span
    /// the same width.
    /// </summary>
    private const double X0 = 46, X1 = 566, W = 520, YTope = 748;

    /// <summary>
    /// Math.Round uses round-half-to-even before es-CL grouping, so 1234.5 prints as "$1.234".
    /// </summary>
    private static string Plata(double v) => "$" + Math.Round(v).ToString("N0", Cl);
    /// <summary>
    /// Keeps up to two decimals with es-CL separators and appends the unit only when it is not
    /// empty, so 1500.25 with "kg" becomes "1.500,25 kg".
    /// </summary>
    private static string Cant(double v, string u) => v.ToString("#,##0.##", Cl) + (u.Length > 0 ? " " + u : "");
    private static string Pct(double? v) => v is { } p ? p.ToString("0.0", Cl) + " %" : "—";
    /// <summary>
    /// A null margin is grey, below 0 red, below 20 amber, otherwise green; a margin of 15 is
    /// amber.
    /// </summary>
    private static string ColorMargen(double? m) => m is null ? Gris : m < 0 ? Rojo : m < 20 ? Ambar : Verde;

    public static string Generar(InformeProduccionService.Informe inf)
    {
        var pdf = Construir(inf);
        // Returns whatever Guardar returns for the path that RutaLibre gives for this period's
        // file name.
        return pdf.Guardar(Carpetas.RutaLibre(
            $"Informe de produccion {inf.Desde:dd-MM-yyyy} al {inf.Hasta:dd-MM-yyyy}", ".pdf"));
    }

    /// <summary>El PDF armado (para verlo antes de guardarlo).</summary>
    public static Pdf Construir(InformeProduccionService.Informe inf)
    {
        using var cn = Db.Open();
        // If the company row is missing, an empty dictionary stands in, so Txt yields "" rather
        // than failing.
        var emp = Db.Query(cn, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault()
                  ?? new Dictionary<string, object?>();
        string Txt(string col) => (emp.GetValueOrDefault(col) as string ?? "").Trim();

        var pdf = new Pdf();
        double y = 0;
        int pagina = 1;

        void Encabezado()
        {
            // Each page restarts at y = 40, so the header is identical on every page; it falls
            // back to "nombre" when "nombre_fantasia" is blank.
            y = 40;
            pdf.Texto(X0, y, Txt("nombre_fantasia").Length > 0 ? Txt("nombre_fantasia") : Txt("nombre"), 12, true, Negro);
            pdf.Texto(X1, y, "INFORME DE PRODUCCIÓN", 14, true, Negro, 2);
            y += 20;
            pdf.Texto(X0, y, $"Del {inf.Desde:dd-MM-yyyy} al {inf.Hasta:dd-MM-yyyy}", 10.5, true, Azul);
            pdf.Texto(X1, y, inf.Filtro, 9.5, false, Gris, 2);
            y += 16;
            pdf.Linea(X0, y, X1, y, Negro, 1);
            y += 12;
        }

        // Takes pagina at the moment it is drawn, so it must run before pagina++ in Hueco; the
        // footer sits at y = 770, below YTope.
        void Pie() => pdf.Texto(306, 770, $"Informe de producción · página {pagina} · impreso {DateTime.Now:dd-MM-yyyy HH:mm}",
            7.2, false, Gris, 1);

        void Hueco(double alto)
        {
            // Nothing happens while the block fits; otherwise the current page gets its footer
            // before the break.
            if (y + alto <= YTope) return;
            Pie();
            pdf.NuevaPagina();
            pagina++;
            Encabezado();
        }

        void Titulo(string t)
        {
            // Asks for 48 points so that a title is not left alone at the bottom of a page without
            // room for what follows it.
            Hueco(48);
            y += 4;
            pdf.Texto(X0, y, t, 12, true, Negro);
            y += 19;
        }

        void Tabla((string Texto, double X, int Align)[] cols, IEnumerable<(string[] Celdas, string[]? Colores, bool Fuerte)> filas)
        {
            Hueco(40);
            // Inside the local function named Cabecera that name means the function, so the grey
            // constant has to be reached as InformeProduccionPdf.Cabecera.
            void Cabecera2() { Cabecera(); }
            void Cabecera()
            {
                pdf.Rect(X0, y, W, 17, InformeProduccionPdf.Cabecera);
                foreach (var (texto, x, align) in cols)
                    pdf.Texto(x, y + 4, texto, 8, true, Negro, align);
                y += 19;
            }
            Cabecera2();
            int i = 0;
            foreach (var (celdas, colores, fuerte) in filas)
            {
                // Hueco(1000) always breaks, since y is at least 40 and 40 + 1000 > 748; the
                // column header is then repeated on the new page.
                if (y + 16 > YTope) { Hueco(1000); Cabecera2(); }
                // The counter is not reset after a page break, so alternate shading continues
                // across pages.
                if (i++ % 2 == 1) pdf.Rect(X0, y - 2, W, 15, Suave);
                for (int c = 0; c < cols.Length && c < celdas.Length; c++)
                {
                    // Only Align 0 columns get a width limit: the gap to the next column minus 30,
                    // so "Producto" at 50 with the next column at 268 allows 188 points; other
                    // cases use 200.
                    var ancho = c + 1 < cols.Length ? (cols[c].Align == 0 ? cols[c + 1].X - cols[c].X - 30 : 200) : 200;
                    string txt = celdas[c];
                    // Characters are dropped one at a time until text plus "…" fits, stopping at
                    // three characters; text of three or fewer characters is never shortened and
                    // gets no ellipsis.
                    if (cols[c].Align == 0 && pdf.Medir(txt, 8.2, fuerte) > ancho)
                        while (txt.Length > 3 && pdf.Medir(txt + "…", 8.2, fuerte) > ancho)
                            txt = txt[..^1];
                    if (txt != celdas[c]) txt += "…";
                    pdf.Texto(cols[c].X, y, txt, 8.2, fuerte, colores?.ElementAtOrDefault(c) ?? Negro, cols[c].Align);
                }
                y += 15;
            }
            y += 6;
        }

        Encabezado();

        // Tarjetas de totales
        (string, string, string, string)[] tarjetas =
        {
            ("Producido", inf.Producido.Length > 0 ? inf.Producido : "—", $"{inf.Ordenes} órdenes terminadas", "#6b3fa0"),
            ("Valor (neto)", Plata(inf.Valor), "facturado " + Plata(inf.Facturado), Azul),
            ("Costo de producción", Plata(inf.Costo), "según las recetas", Ambar),
            ("Ganancia", Plata(inf.Ganancia), "margen " + Pct(inf.Margen), Verde),
            ("Mermas", Plata(inf.MermaCosto), Pct(inf.MermaPorc) + " de lo producido", Rojo),
        };
        // Five cards of 97.6 with four gaps of 8 add up to 488 + 32 = 520, exactly W.
        double anchoTarjeta = 97.6;
        for (int i = 0; i < tarjetas.Length; i++)
        {
            double x = X0 + i * (anchoTarjeta + 8);
            pdf.Rect(x, y, anchoTarjeta, 54, Suave, "#d9d9d9", 0.6);
            pdf.Rect(x, y, 3, 54, tarjetas[i].Item4);
            pdf.Texto(x + 9, y + 7, tarjetas[i].Item1, 7.5, false, Gris);
            var linea1 = tarjetas[i].Item2;
            // The value starts 9 points into the card, so at size 13 bold it must fit 97.6 − 14 =
            // 83.6 points; wider values drop to 10.5.
            double grande = pdf.Medir(linea1, 13, true) > anchoTarjeta - 14 ? 10.5 : 13;
            pdf.Texto(x + 9, y + 20, linea1, grande, true, tarjetas[i].Item4);
            pdf.Texto(x + 9, y + 39, tarjetas[i].Item3, 6.8, false, Gris);
        }
        y += 68;

        // With no data the totals cards are still drawn, then only a message and the footer.
        if (!inf.HayDatos)
        {
            pdf.Texto(X0, y, "No hay órdenes terminadas en el período.", 10, false, Gris);
            Pie();
            return pdf;
        }

        // Por producto
        Titulo("Por producto");
        Tabla(new[]
            {
                ("Producto", 50.0, 0), ("Producido", 268, 2), ("A clientes", 322, 2), ("Local", 370, 2),
                ("Valor neto", 428, 2), ("Costo", 478, 2), ("Ganancia", 528, 2), ("Margen", 564, 2),
            },
            inf.Productos.Select(p => (new[]
                {
                    p.Producto, Cant(p.Producido, p.Unidad),
                    p.Clientes > 0 ? Cant(p.Clientes, p.Unidad) : "—",
                    p.Local > 0 ? Cant(p.Local, p.Unidad) : "—",
                    Plata(p.Valor), Plata(p.Costo), Plata(p.Ganancia), Pct(p.Margen),
                },
                new string?[] { null, null, null, null, null, null, null, ColorMargen(p.Margen) }, false))
            .Append((new[]
            {
                "TOTAL", inf.Producido, "", "", Plata(inf.Valor), Plata(inf.Costo), Plata(inf.Ganancia), Pct(inf.Margen),
            }, new string?[] { null, null, null, null, null, null, null, ColorMargen(inf.Margen) }, true)));

        // Por cliente (solo si hay más de uno)
        if (inf.Clientes.Count > 1)
        {
            Titulo("Por cliente");
            Tabla(new[]
                {
                    ("Cliente", 50.0, 0), ("Órdenes", 262, 2), ("Cantidad", 330, 2), ("Valor neto", 392, 2),
                    ("Ganancia", 450, 2), ("Margen", 500, 2), ("% del total", 564, 2),
                },
                inf.Clientes.Select(c => (new[]
                    {
                        c.Cliente, c.Ordenes.ToString(Cl), c.Cantidad, Plata(c.Valor), Plata(c.Ganancia),
                        Pct(c.Margen), c.Participacion.ToString("0.0", Cl) + " %",
                    },
                    new string?[] { null, null, null, null, null, ColorMargen(c.Margen), null }, false)));
        }

        // Por día
        Titulo("Por día");
        Tabla(new[]
            {
                ("Fecha", 50.0, 0), ("Órdenes", 200, 2), ("Producido", 290, 2), ("Valor neto", 380, 2),
                ("Costo", 460, 2), ("Ganancia", 564, 2),
            },
            inf.Dias.Select(d => (new[]
                {
                    d.Fecha.ToString("dd-MM-yyyy") + " · " + Cl.DateTimeFormat.GetAbbreviatedDayName(d.Fecha.DayOfWeek),
                    d.Ordenes.ToString(Cl), d.Cantidad, Plata(d.Valor), Plata(d.Costo), Plata(d.Ganancia),
                },
                new string?[6], false)));

        // Insumos consumidos
        if (inf.Insumos.Count > 0)
        {
            Titulo("Insumos consumidos (según las recetas)");
            // The TOTAL row adds up the costs of the listed insumos rather than using a total from
            // the report.
            Tabla(new[] { ("Insumo", 50.0, 0), ("Consumo", 420.0, 2), ("Costo neto", 564.0, 2) },
                inf.Insumos.Select(i => (new[] { i.Insumo, Cant(i.Consumo, i.Unidad), Plata(i.Costo) },
                    new string?[3], false))
                .Append((new[] { "TOTAL", "", Plata(inf.Insumos.Sum(i => i.Costo)) },
                    new string?[3], true)));
        }

        // Reserves room for the closing note on the last page.
        Hueco(30);
        pdf.Texto(X0, y + 4, "Valor: lo entregado al precio de cada cliente (lo del local, a precio de lista). Costo: según las recetas actuales.",
            7.2, false, Gris);

        // Earlier pages got their footer inside Hueco, so only the last page is finished here.
        Pie();
        return pdf;
    }
}
