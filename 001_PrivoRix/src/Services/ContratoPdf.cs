/*
 * Builds a letter-size employment-contract PDF with a centered company header, the contract text
 * wrapped and paginated, and two side-by-side signature blocks. Generar applies a title and saves
 * it. The y coordinate starts near the top and grows downward.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Services
{
    /// <summary>
    /// Contrato de trabajo en PDF a partir del texto ya armado por el ViewModel.
    /// El diálogo de guardar queda en el llamador.
    /// </summary>
    public static class ContratoPdf
    {
        private const string Negro = "#000000";
        /// <summary>
        /// Gives a width of 504. The value 306 used below is the midpoint between X0 and X1, so
        /// align 1 centers text there.
        /// </summary>
        private const double X0 = 54, X1 = 558, W = X1 - X0; // márgenes de 19 mm, hoja Carta
        /// <summary>
        /// A line must end at or above YTope, otherwise a new page starts at YIni.
        /// </summary>
        private const double YIni = 43, YTope = 745;
        /// <summary>
        /// The body uses size 11 with a line height of 16.5, which is 1.5 times the font size.
        /// </summary>
        private const double Tam = 11, Lh = 16.5;

        /// <summary>Datos de la empresa dueña del documento. <paramref name="empresaDireccion"/>
        /// admite varias líneas; las vacías se omiten.</summary>
        public static Pdf Construir(string contenido, string empresaNombre, string empresaDireccion,
            string trabajador)
        {
            var doc = new Pdf();
            double y = YIni;
            string emp = string.IsNullOrWhiteSpace(empresaNombre) ? "Nombre de la empresa" : empresaNombre.Trim();
            // The company name is upper-cased and set in bold 14, wrapped to the full width,
            // advancing 18 per line.
            foreach (var l in doc.Envolver(emp.ToUpperInvariant(), W, 14, bold: true))
            {
                doc.Texto(306, y, l, 14, true, Negro, align: 1); y += 18;
            }
            // CRLF is normalized before splitting, and blank address lines are skipped.
            foreach (var ln in (empresaDireccion ?? "").Replace("\r\n", "\n").Split('\n').Where(x => x.Trim().Length > 0))
            {
                doc.Texto(306, y, ln.Trim(), 10, align: 1); y += 13;
            }
            y += 12;

            foreach (var l in doc.Envolver(contenido ?? "", W, Tam))
            {
                // The page is broken before writing a line that would cross YTope.
                if (y + Lh > YTope) { doc.NuevaPagina(); y = YIni; }
                doc.Texto(X0, y, l, Tam); y += Lh;
            }

            // If the signature area does not fit, it moves to a new page. The 100-unit gap after
            // that leaves space to sign above the lines.
            if (y + 40 + 92 > YTope) { doc.NuevaPagina(); y = YIni; }
            y += 100;
            // Two 232-wide blocks 40 apart span 54 to 286 and 326 to 558, which fills W exactly.
            double w = 232, x0 = X0;
            var firmas = new List<(string nombre, string rol)>
            {
                (emp.Length > 0 ? emp : "Empleador", "Empleador"),
                (string.IsNullOrWhiteSpace(trabajador) ? "Trabajador" : trabajador.Trim(), "Trabajador"),
            };
            for (int i = 0; i < 2; i++)
            {
                double ix = x0 + i * (w + 40), cx = ix + w / 2;
                doc.Linea(ix, y, ix + w, y);
                double ny = y + 4;
                foreach (var l in doc.Envolver(firmas[i].nombre, w, 10))
                {
                    doc.Texto(cx, ny, l, 10, align: 1); ny += 13;
                }
                doc.Texto(cx, ny, firmas[i].rol, 8.5, align: 1);
            }
            return doc;
        }

        /// <summary>Guarda el PDF y devuelve la ruta.</summary>
        public static string Generar(string titulo, string contenido, string empresaNombre,
            string empresaDireccion, string trabajador)
        {
            // An empty title falls back to Contrato, which Carpetas.RutaLibre uses to build the
            // .pdf path.
            string t = string.IsNullOrWhiteSpace(titulo) ? "Contrato" : titulo.Trim();
            return Construir(contenido, empresaNombre, empresaDireccion, trabajador)
                .Guardar(Carpetas.RutaLibre(t, ".pdf"));
        }
    }
}
