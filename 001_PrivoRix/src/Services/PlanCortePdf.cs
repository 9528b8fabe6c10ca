/*
 * Builds a printable cut plan from a CorteService.Plan. Generar calls Construir and saves the
 * result under a free file path. Construir reads the company name, draws a header and a summary
 * box, and then draws either one scaled diagram per bar with its cuts or one per sheet with
 * numbered pieces and a legend. The local functions Encabezado, Pie and Espacio share the running
 * vertical cursor y and the page counter. Espacio must run before each block so that a block that
 * would pass YTope goes onto a new page. Partir wraps the " · " lists into lines that fit the
 * width.
 */
using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    /// <summary>
    /// Genera un PDF con el plan de corte para el operador de la sierra: en que barra/plancha cortar
    /// cada pieza, los restos y el aprovechamiento. Reutiliza el calculo de CorteService.
    /// </summary>
    public static class PlanCortePdf
    {
        private const string Negro = "#111111", Gris = "#6b7280", Borde = "#c8c8c8",
            Verde = "#2e7d32", Fondo = "#f3f3f3";

        private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

        // Margenes de la pagina. El area util queda entre 46 y 566 px.
        private const double X0 = 46, X1 = 566, W = 520;
        private const double YTope = 748; // el pie va a los 770

        /// <summary>
        /// Uses the Chilean culture, so the output has dot thousands, a comma decimal and at most
        /// one decimal place; 1234.56 becomes "1.234,6".
        /// </summary>
        private static string N(double v) => v.ToString("#,##0.#", Cl);

        public static string Generar(CorteService.Plan plan, string titulo)
        {
            var pdf = Construir(plan, titulo);
            return pdf.Guardar(Carpetas.RutaLibre(
                $"Plan de corte {plan.Material.Nombre} {DateTime.Now:dd-MM-yyyy HH.mm}", ".pdf"));
        }

        public static Pdf Construir(CorteService.Plan plan, string titulo)
        {
            var m = plan.Material;
            var pdf = new Pdf();

            string empresa;
            using (var cn = Db.Open())
            {
                var emp = Db.Query(cn,
                    "SELECT nombre, IFNULL(nombre_fantasia,'') AS fantasia FROM config_empresa WHERE id = 1").FirstOrDefault();
                // Uses a non-empty nombre_fantasia first and falls back to nombre; with no row at
                // id 1 the header shows an empty name.
                empresa = emp != null ? (Convert.ToString(emp["fantasia"]) is {Length: > 0} f ? f : Convert.ToString(emp["nombre"]) ?? "") : "";
            }

            // y is the shared vertical cursor; Encabezado resets it to 40 and leaves it at 88 once
            // the header is drawn.
            double y = 0;
            int pagina = 1;
            void Encabezado()
            {
                y = 40;
                pdf.Texto(X0, y, empresa, 12, true, Negro);
                pdf.Texto(X1, y, "PLAN DE CORTE", 14, true, Negro, align: 2);
                y += 20;
                pdf.Texto(X0, y, $"{m.Nombre} · {m.Medidas} · corte {N(m.Kerf)} mm", 10.5, true, "#0063b1");
                pdf.Texto(X1, y, titulo, 9.5, false, Gris, align: 2);
                y += 16;
                pdf.Linea(X0, y, X1, y, Negro, 1);
                y += 12;
            }
            void Pie()
            {
                // 306 is the midpoint of 46 and 566, and align 1 centers the footer on the page.
                pdf.Texto(306, 770, $"Plan de corte · página {pagina} · {DateTime.Now:dd-MM-yyyy HH:mm}",
                    7.2, false, Gris, align: 1);
            }
            void Espacio(double alto)
            {
                // If the block would end below 748, this writes the footer, opens a page,
                // increments pagina and redraws the header before anything else is drawn.
                if (y + alto > YTope) { Pie(); pdf.NuevaPagina(); pagina++; Encabezado(); }
            }

            Encabezado();

            // Resumen.
            string resumen = m.EsBarra
                ? $"{plan.BarrasNuevas} barra(s) nueva(s)"
                  + (plan.RetazosUsados > 0 ? $" y {plan.RetazosUsados} retazo(s)" : "")
                  + $" para {plan.TotalPiezas} pieza(s) · aprovechamiento {plan.Aprovechamiento.ToString("0.0", Cl)} %"
                  + (plan.SobrantesUtiles.Count > 0 ? $" · quedan {plan.SobrantesUtiles.Count} retazo(s) útiles" : "")
                : $"{plan.Planchas.Count} plancha(s) para {plan.TotalPiezas} pieza(s) · aprovechamiento {plan.Aprovechamiento.ToString("0.0", Cl)} %";

            pdf.Rect(X0, y, W, 22, Fondo, Borde);
            pdf.Texto(X0 + 8, y + 6, resumen, 9.5, true);
            y += 34;

            if (m.EsBarra)
            {
                int barraN = 0;
                foreach (var b in plan.Barras)
                {
                    Espacio(64);
                    // Only new bars take a number, so leftover pieces (retazos) do not shift the
                    // count.
                    string rotulo = b.EsRetazo ? $"Retazo de {N(b.Largo)} mm" : $"Barra {++barraN} · {N(b.Largo)} mm";
                    // Casilla para marcar la barra al cortar.
                    pdf.Rect(X1 - 12, y - 1, 10, 10, null, Negro, 0.8);
                    pdf.Texto(X0, y, rotulo, 10.5, true, b.EsRetazo ? Verde : Negro);
                    y += 16;
                    // Maps the full material length to 520 px, so a shorter leftover draws
                    // shorter; with 6000 mm, a 1500 mm cut is 130 px wide; Max(1, …) avoids
                    // division by zero.
                    double escala = W / Math.Max(1, m.Largo);
                    pdf.Rect(X0, y, b.Largo * escala, 16, "#f7f7f7", Borde);
                    foreach (var c in b.Cortes)
                    {
                        // The 0.8 px minimum keeps very small cuts visible.
                        pdf.Rect(X0 + c.Desde * escala, y, Math.Max(0.8, c.Largo * escala), 16,
                            "#cfe2f6", "#4a90e2");
                        string txt = N(c.Largo);
                        // The length label is drawn only when its width plus 4 px fits inside the
                        // cut's rectangle.
                        if (pdf.Medir(txt, 7.5, true) + 4 < c.Largo * escala)
                            pdf.Texto(X0 + (c.Desde + c.Largo / 2) * escala, y + 4, txt, 7.5, true, align: 1);
                    }
                    double s = b.Sobrante(m.Kerf);
                    y += 22;
                    // Cuts with the same label and length are merged, so three 800 mm cuts
                    // labelled A become "3 × 800 (A)".
                    string detalle = string.Join("  ·  ", b.Cortes
                        .GroupBy(c => (c.Etiqueta, c.Largo))
                        .Select(g => $"{g.Count()} × {N(g.Key.Largo)} ({g.Key.Etiqueta})"));
                    foreach (var linea in Partir(pdf, detalle, 9, W))
                    { Espacio(14); pdf.Texto(X0, y, linea, 9); y += 13; }
                    if (s > 0)
                    {
                        // A remainder of at least RetazoMin is bold green and marked to keep; a
                        // smaller one is grey waste.
                        pdf.Texto(X0, y, s >= m.RetazoMin ? $"Sobra {N(s)} mm: guardar como retazo" : $"Sobra {N(s)} mm (desperdicio)",
                            8.5, s >= m.RetazoMin, s >= m.RetazoMin ? Verde : Gris);
                        y += 13;
                    }
                    y += 8;
                }
            }
            else
            {
                int planchaN = 0;
                foreach (var pl in plan.Planchas)
                {
                    planchaN++;
                    // Keeps the sheet's aspect ratio and caps the height at 300 px by shrinking
                    // the width; for 1000×1000 the 520 px height becomes 300 px and the width
                    // becomes 300 px.
                    double ancho = W, alto = ancho * m.Ancho / Math.Max(1, m.Largo);
                    if (alto > 300) { ancho *= 300 / alto; alto = 300; }
                    // Reserves space for the diagram plus room for the title and the first lines
                    // of the legend.
                    Espacio(alto + 70);
                    pdf.Texto(X0, y, $"Plancha {planchaN} · aprovechada {pl.Aprovechamiento.ToString("0.0", Cl)} %", 10.5, true);
                    pdf.Rect(X1 - 12, y - 1, 10, 10, null, Negro, 0.8);
                    y += 16;
                    // Scales each axis separately from this sheet's own size: X runs along Largo
                    // and Y along Ancho.
                    double ea = ancho / pl.Largo, el = alto / pl.Ancho;
                    pdf.Rect(X0, y, ancho, alto, "#eeeeee", Negro, 0.8);
                    int n = 0;
                    foreach (var pz in pl.Piezas)
                    {
                        pdf.Rect(X0 + pz.X * ea, y + pz.Y * el, pz.Largo * ea, pz.Ancho * el, "#cfe2f6", "#4a90e2");
                        string num = (++n).ToString(Cl);
                        // Pieces smaller than 12×10 px get no number, but they still appear in the
                        // legend.
                        if (pz.Ancho * el > 10 && pz.Largo * ea > 12)
                            pdf.Texto(X0 + (pz.X + pz.Largo / 2) * ea, y + (pz.Y + pz.Ancho / 2) * el - 4,
                                num, 8, true, align: 1);
                    }
                    y += alto + 10;
                    // Restarting n keeps the legend numbers matched to the diagram, because both
                    // walk Piezas in the same order.
                    n = 0;
                    foreach (var linea in Partir(pdf, string.Join("  ·  ",
                        pl.Piezas.Select(pz => $"{++n}) {N(pz.Largo)}×{N(pz.Ancho)} {pz.Etiqueta}{(pz.Girada ? " (girada)" : "")}")), 8.5, W))
                    { Espacio(13); pdf.Texto(X0, y, linea, 8.5); y += 12; }
                    y += 12;
                }
            }

            Pie();
            return pdf;
        }

        /// <summary>Parte un texto en lineas que entren en el ancho indicado.</summary>
        private static IEnumerable<string> Partir(Pdf pdf, string texto, double tam, double ancho)
        {
            string linea = "";
            foreach (var palabra in texto.Split("  ·  "))
            {
                string prueba = linea.Length == 0 ? palabra : linea + "  ·  " + palabra;
                // Requiring a non-empty line means a single item wider than the width is still
                // placed alone on its own line instead of producing an empty line.
                if (pdf.Medir(prueba, tam, false) > ancho && linea.Length > 0)
                { yield return linea; linea = palabra; }
                else linea = prueba;
            }
            // Emits the last partial line, so an empty input yields nothing.
            if (linea.Length > 0) yield return linea;
        }
    }
}
