/*
 * Lays out report text page by page: before each block, the writers check whether it fits under
 * the bottom limit, and if not they close the page with a footer and continue on a new one. Page
 * state is passed by ref, so each helper sees how far the previous one advanced.
 */
namespace PrivoRix.Services;

public static partial class TerrenoService
{
    private static void AsegurarEspacioSemanal(double alto, ref InformeEstado inf, ref PiePack ph, ref PieModo pm)
    {
        if (pm.y + alto > 716)
        {
            // The footer call comes before NuevaPagina, so it is written on the page that is
            // ending.
            Fb(ref inf, ref ph, ref pm);
            inf.pdf.NuevaPagina();
            pm.pagina++;
            pm.y = 44;
            Sc(ref inf, ref pm);
            // After the reset, the section heading is repeated so the weekly section reads as
            // continued.
            Sd("II. ACTIVIDAD SEMANAL (continuación)", ref inf, ref pm);
            Sf(ref inf, ref pm);
        }
    }

    internal static double CalcularOpacidadBruja(double v)
    {
        // Inputs are clamped to 0.5–1.5 and mapped linearly onto 0–100, so 1.2 gives 70, and 2.0
        // gives 100.
        double clamped = Math.Clamp(v, 0.5, 1.5);
        return ((clamped - 0.5) / 1.0) * 100.0;
    }
    /// <summary>
    /// Uses grouping and at most three decimals with trailing zeros dropped, under the culture held
    /// in InvComun.Cl.
    /// </summary>
    internal static string FormatearCantidad(double v) => v.ToString("#,##0.###", ViewModels.InvComun.Cl);

    private static void PieReporteDiario(ref RepDiario r)
    {
        r.pdf.Texto(572, 770, $"Informe técnico · OM N° {r.m.Numero} · página {r.pagina}", 8, false, "#777777", 2);
    }

    private static void AsegurarEspacioDiario(double alto, ref RepDiario r)
    {
        if (r.y + alto > 742)
        {
            PieReporteDiario(ref r); r.pdf.NuevaPagina(); r.pagina++; r.y = 50;
        }
    }

    private static void SeccionDiaria(string t, ref RepDiario r)
    {
        // The 96 requested is more than the heading's own 10+15+9 advance, so a heading near the
        // bottom moves to the next page.
        AsegurarEspacioDiario(96, ref r); r.y += 10;
        r.pdf.Texto(40, r.y, t.ToUpperInvariant(), 10.5, true, "#0067B8", 0); r.y += 15;
        r.pdf.Linea(40, r.y, 572, r.y, "#0067B8", 0.8); r.y += 9;
    }

    private static void ParrafoDiario(string t, double tam, string color, double sangria, ref RepDiario r)
    {
        // Carriage returns are dropped and the text is split on newlines; an empty segment is
        // replaced by a space so a blank line still takes up a line.
        foreach (string segmento in (t ?? "").Replace("\r", "").Split('\n'))
            foreach (string linea in r.pdf.Envolver(segmento.Length == 0 ? " " : segmento, 532 - sangria, tam, false))
            {
                // Each wrapped line asks for 13 but advances 12.5.
                AsegurarEspacioDiario(13, ref r); r.pdf.Texto(40 + sangria, r.y, linea, tam, false, color, 0); r.y += 12.5;
            }
    }

    private static void CampoDiario(string rotulo, string valor, ref RepDiario r)
    {
        // An empty value writes nothing, not even the label.
        if (valor.Length == 0) return;
        AsegurarEspacioDiario(14, ref r);
        r.pdf.Texto(40, r.y, rotulo, 9.5, true, "#444444", 0);
        r.pdf.Texto(170, r.y, valor, 9.5, false, "#111111", 0); r.y += 13.5;
    }
}
