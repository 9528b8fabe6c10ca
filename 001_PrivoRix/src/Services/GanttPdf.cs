/*
 * Builds a landscape PDF of the weekly Gantt chart and returns the path where it was saved.
 * Generar reads the company row, then runs Dibujar once on a throwaway Pdf only to count pages,
 * and again on a fresh Pdf with that total. Dibujar fixes the column positions, then walks the
 * rows keeping a shared vertical cursor `y`. Group rows draw a shaded band; activity rows wrap
 * their texts and size themselves to the tallest cell. Before each row it checks the space left
 * against Tope and, if needed, closes the page with a footer and repeats the header.
 */
using Avalonia.Media;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Services;

/// <summary>PDF del diagrama de Gantt semanal en formato horizontal, con el resumen arriba.</summary>
public static class GanttPdf
{
    private const string Negro = "#1F2933", Gris = "#6B7280", GrisClaro = "#9CA3AF";
    private const string Linea = "#E5E7EB", Cebra = "#F8FAFC", Acento = "#0A6ED1";
    private const string Grupo = "#EAF2FB", Rojo = "#D13438", Verde = "#107C10", Blanco = "#FFFFFF";

    // Margen izquierdo y límite inferior de la tabla.
    private const double X0 = 30, Tope = 566;

    /// <summary>Cifras del resumen que van arriba de la primera página.</summary>
    public sealed record Resumen(string Periodo, string Obra, string Terminadas, string NoCumplidas,
                                 string Reprogramadas, string Cumplimiento, string Meta, string HorasHombre);

    /// <summary>Genera el diagrama en dos pasadas: el pie del PDF dice "Página X de N" y N se conoce recién al final, así que la primera pasada solo cuenta páginas y la segunda dibuja con ese total.</summary>
    public static string Generar(IReadOnlyList<FilaGantt> filas, IReadOnlyList<string> dias, Resumen r)
    {
        // All is true on an empty list too, so an empty list also throws here.
        if (filas.All(f => f.EsGrupo)) throw new InvalidOperationException("No hay actividades en la semana.");
        Dictionary<string, object> emp;
        // If there is no company row, the empty dictionary makes E return "" for every column.
        using (var con = Db.Open()) emp = Db.Query(con, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault() ?? new();
        // A missing or non-string value becomes "", so callers can test Length safely.
        string E(string col) => (emp.GetValueOrDefault(col) as string ?? "").Trim();

        // In this pass totalPaginas is 0, so footers omit the total; only the returned page count
        // is kept.
        int paginas = Dibujar(new Pdf(horizontal: true), filas, dias, r, E, 0);
        var pdf = new Pdf(horizontal: true);
        Dibujar(pdf, filas, dias, r, E, paginas);
        string nombre = $"Programa semanal {r.Periodo}{(r.Obra.Length > 0 ? " - " + r.Obra : "")}";
        // The name is cut to 120 characters before a free path is chosen for it.
        return pdf.Guardar(Carpetas.RutaLibre(nombre.Length > 120 ? nombre.Substring(0, 120) : nombre, ".pdf"));
    }

    private static int Dibujar(Pdf pdf, IReadOnlyList<FilaGantt> filas, IReadOnlyList<string> dias,
        Resumen r, Func<string, string> E, int totalPaginas)
    {
        double x1 = pdf.AnchoPag - X0;
        string emitido = DateTime.Now.ToString("dd-MM-yyyy HH:mm");
        int    pagina = 1;

        // Geometría de la tabla. Días: una columna fija por día; la descripción absorbe el resto.
        double aDia    = dias.Count > 0 ? Math.Min(24, 168.0 / dias.Count) : 24;
        // Each day column is at most 24 wide and all of them share at most 168: 7 days give 24
        // each (168), 10 days give 16.8 each.
        double diasAnc = aDia * dias.Count;
        // X0 appears twice here as the 30-wide % and EXTRA columns, not as margins: the widths add
        // up to 452, and the description gets what remains of x1 − X0.
        double fijos   = 22 + 56 + 70 + X0 + 24 + 100 + 92 + 28 + X0;
        double descAnc = x1 - X0 - fijos - diasAnc;
        // Positions are chained left to right, so xExt + X0 lands exactly on x1.
        double xN = X0, xFase = xN + 22, xZona = xFase + 56, xDesc = xZona + 70,
               xDias = xDesc + descAnc, xPct = xDias + diasAnc, xNc = xPct + X0, xCausa = xNc + 24,
               xMano = xCausa + 100, xHh = xMano + 92, xExt = xHh + 28;

        // Cursor shared by the local functions below; each one reads and advances it.
        double y = 0;

        void Pie()
        {
            // The footer sits at fixed heights below Tope, so rows never overlap it.
            pdf.Linea(X0, 584, x1, 584, Linea, 0.6);
            pdf.Texto(X0, 589, $"Generado con Gescom el {emitido}", 7, false, GrisClaro);
            pdf.Texto(x1, 589, totalPaginas > 0 ? $"Página {pagina} de {totalPaginas}" : $"Página {pagina}", 7, false, GrisClaro, 2);
        }

        void Cabecera()
        {
            y = 28;
            // The trade name wins; the legal name is the fallback.
            string emp = E("nombre_fantasia").Length > 0 ? E("nombre_fantasia") : E("nombre");
            pdf.Texto(X0, y, emp, 12, true, Negro);
            pdf.Texto(x1, y, "Programa semanal", 14, true, Acento, 2);
            y += 17;
            pdf.Texto(X0, y, r.Obra.Length > 0 ? r.Obra : "Todas las obras", 8.5, false, Gris);
            pdf.Texto(x1, y, r.Periodo, 9, true, Negro, 2);
            y += 13;
            // El resumen de cifras va solo en la primera página: las demás arrancan directo en la tabla.
            if (pagina == 1)
            {
                pdf.Texto(X0, y, $"Terminadas {r.Terminadas}  ·  No cumplidos (NC) {r.NoCumplidas}  ·  Reprogramadas {r.Reprogramadas}  ·  Cumplimiento {r.Cumplimiento} ({r.Meta})  ·  Horas hombre programadas {r.HorasHombre}", 8.5, true, Negro);
                y += 13;
            }
            pdf.Rect(X0, y, x1 - X0, 2, Acento);
            y += 7;
            pdf.Rect(X0, y, x1 - X0, 17, Acento, null, 1, 4, 4, 0, 0);
            void Enc(double x, string t, int al = 0)
            {
                pdf.Texto(x, y + 5.5, t, 6.8, true, Blanco, al);
            }
            Enc(xN + 3, "N°");
            Enc(xFase + 3, "FASE");
            Enc(xZona + 3, "ZONA O RECINTO");
            Enc(xDesc + 3, "DESCRIPCIÓN");
            for (int d = 0; d < dias.Count; d++)
                pdf.Texto(xDias + aDia * d + aDia / 2, y + 5.8, dias[d], 6.2, true, Blanco, 1);
            // The %, HH and EXTRA headers are right-aligned at the same x as their values in each
            // row.
            Enc(xPct + X0 - 3, "%", 2); Enc(xNc + 12, "NC", 1); Enc(xCausa + 3, "CAUSA DE NO CUMPLIMIENTO");
            Enc(xMano + 3, "MANO DE OBRA"); Enc(xHh + 28 - 3, "HH", 2); Enc(xExt + X0 - 3, "EXTRA", 2);
            y += 19;
        }

        void NuevaPagina()
        {
            // Order matters: the footer goes on the old page, and pagina is raised before
            // Cabecera, so later pages skip the summary line.
            Pie();
            pdf.NuevaPagina();
            pagina++;
            Cabecera();
        }

        void Texto(double x, List<string> ls, double tam, bool neg = false, string color = Negro)
        {
            // Lines are 8.4 apart, the same step used for row height.
            for (int i = 0; i < ls.Count; i++) pdf.Texto(x + 3, y + 3.4 + i * 8.4, ls[i], tam, neg, color);
        }

        Cabecera();
        bool cebra = false;
        string? grupo = null;
        for (int f = 0; f < filas.Count; f++)
        {
            var fila = filas[f];
            if (fila.EsGrupo)
            {
                // Reserves room for the band plus a first row, so a group title is not left alone
                // at the bottom of a page.
                if (y + 14 + 16 > Tope) NuevaPagina();
                // Shading restarts with each group.
                grupo = fila.Grupo; cebra = false;
                pdf.Rect(X0, y, x1 - X0, 13, Grupo);
                pdf.Rect(X0, y, 3, 13, Acento);
                pdf.Texto(38, y + 3.6, fila.Grupo, 7.4, true, Negro);
                y += 14;
                continue;
            }

            // Every wrapped column is capped at three lines; rescheduled activities get " (R)".
            var desL = pdf.Envolver(fila.Descripcion + (fila.Reprogramada ? " (R)" : ""), descAnc - 6, 7, true).Take(3).ToList();
            var caL  = pdf.Envolver(fila.Causa,     xMano - xCausa - 6, 6.6).Take(3).ToList();
            var moL  = pdf.Envolver(fila.ManoObra,  xHh - xMano - 6, 6.6).Take(3).ToList();
            var zoL  = pdf.Envolver(fila.Zona, xDesc - xZona - 6, 6.6).Take(3).ToList();
            var faL  = pdf.Envolver(fila.Fase, xZona  - xFase - 6, 6.6).Take(3).ToList();
            // Height is the most lines in any column × 8.4 + 6: three description lines give 31.2,
            // and all-empty columns still give 14.4.
            double alto = Math.Max(1, new[] { desL.Count, caL.Count, moL.Count, zoL.Count, faL.Count }.Max()) * 8.4 + 6;

            if (y + alto > Tope)
            {
                NuevaPagina();
                // After a break inside a group, its name is repeated on the new page.
                if (grupo != null) { pdf.Texto(38, y + 2, grupo + " (continuación)", 7, true, Gris); y += 12; }
            }
            if (cebra) pdf.Rect(X0, y, x1 - X0, alto, Cebra);
            cebra = !cebra;

            pdf.Texto(xN + 3, y + 3.4, fila.N.ToString(), 6.8, false, Gris);
            Texto(xFase, faL, 6.6); Texto(xZona, zoL, 6.6); Texto(xDesc, desL, 7, true);

            // Cuadrícula de días y barra de estado. La barra de cada día va con el color de la celda; la curvatura
            // marca el inicio y el fin de su actividad.
            for (int d = 0; d < fila.Celdas.Count && d < dias.Count; d++)
            {
                // The grid stops at the shorter of cells and day labels.
                var c = fila.Celdas[d];
                pdf.Linea(xDias + aDia * d, y, xDias + aDia * d, y + alto, Linea, 0.4);
                if (!c.Activa) continue;
                // Only solid brushes give a color (alpha dropped); any other brush uses the
                // accent.
                string col = c.Color is ISolidColorBrush b ? $"#{b.Color.R:X2}{b.Color.G:X2}{b.Color.B:X2}" : Acento;
                double rr = c.Inicio ? 3 : 0;
                double rl = c.Fin    ? 3 : 0;
                // A start cell is inset 2 on the left and rounded there; an end cell is inset 2 on
                // the right, so a run of cells reads as one bar.
                pdf.Rect(xDias + aDia * d + (c.Inicio ? 2 : 0), y + alto / 2 - 3.5, aDia - (c.Inicio ? 2 : 0) - (c.Fin ? 2 : 0), 7, col, null, 1, rr, rl, rl, rr);
            }
            // Closes the day grid on its right edge.
            pdf.Linea(xDias + diasAnc, y, xDias + diasAnc, y + alto, Linea, 0.4);

            pdf.Texto(xPct + X0 - 3, y + 3.4, fila.PctTxt, 6.8, true, fila.Pct >= 100 ? Verde : Negro, 2);
            // "—" prints blank; "NC" is red and any other value green.
            pdf.Texto(xNc + 12, y + 3.4, fila.Cumplio == "—" ? "" : fila.Cumplio, 6.8, true, fila.Cumplio == "NC" ? Rojo : Verde, 1);
            Texto(xCausa, caL, 6.6, false, Rojo);
            Texto(xMano, moL, 6.6);
            // HH y EXTRA solo llevan número o guion, así que se alinean a la derecha como el resto.
            pdf.Texto(xHh + 28 - 3, y + 3.4, fila.HhTxt, 6.8, false, Negro, 2);
            pdf.Texto(xExt + X0 - 3, y + 3.4, fila.HhExtraTxt, 6.8, false, "#B25E00", 2);

            // Moves past the row, then rules its bottom edge.
            y += alto;
            pdf.Linea(X0, y, x1, y, Linea, 0.4);
        }
        // The last page gets its footer here; the count returned feeds the second pass.
        Pie();
        return pagina;
    }
}
