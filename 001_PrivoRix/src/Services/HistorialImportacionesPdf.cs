/*
 * Builds a one-table PDF report of bulk invoice imports for a period and returns the path it was
 * saved to. It reads the company row from config_empresa, draws a header with totals and column
 * titles, then writes one row per import. When y passes YTope it starts a new page and redraws the
 * header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;

namespace PrivoRix.Services;

public static class HistorialImportacionesPdf
{
    private const string Negro = "#111111";
    private const string Gris = "#6b7280";
    private const string Borde = "#cbd5e1";
    private const string Cabecera = "#eeeeee";
    private const double X0 = 46, X1 = 566, YTope = 740;

    /// <summary>Genera el PDF del historial documental de subida masiva. Devuelve la ruta del archivo.</summary>
    public static string Generar(IReadOnlyList<PrototipoCompras.Importacion> filas, string periodo)
    {
        // An empty list throws before the database is opened or any file is written.
        if (filas.Count == 0) throw new System.InvalidOperationException("No hay importaciones en ese período.");
        Dictionary<string, object?> emp;
        using (var cnx = Db.Open())
            emp = Db.Query(cnx, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault() ?? new();

        var pdf = new Pdf();
        double y = 0;
        // Resets y to 40 for each page. The totals cover the whole list, not just the current
        // page, and count only active imports.
        void Encabezado()
        {
            y = 40;
            // Uses the trade name when it is non-empty, otherwise the legal name.
            pdf.Texto(X0, y, Txt("nombre_fantasia") is { Length: > 0 } f ? f : Txt("nombre"), 12, true);
            pdf.Texto(X1, y, "SUBIDA MASIVA DE FACTURAS", 13, true, align: 2); y += 18;
            var activas = filas.Where(f => f.Activa).ToList();
            pdf.Texto(X0, y, $"{periodo} · {filas.Count} documento(s) · {activas.Count} ingresado(s) · neto ${activas.Sum(f => f.Neto).ToString("#,##0", Cl)}",
                9, false, Gris);
            y += 14;
            pdf.Linea(X0, y, X1, y, Negro, 1);
            y += 6;
            pdf.Rect(X0, y, 520, 16, Cabecera);
            void H(double x, string t, int al = 0) => pdf.Texto(x, y + 4, t, 8, true, align: al);
            H(50, "Ingresada"); H(124, "Proveedor"); H(326, "Tipo"); H(358, "Folio");
            H(436, "Líneas", 2); H(502, "Neto", 2); H(562, "Estado", 2);
            y += 22;
        }
        // A missing or non-string column yields an empty string.
        string Txt(string col) => (emp.GetValueOrDefault(col) as string ?? "").Trim();
        string Ajustar(string t, double ancho, double tam)
        {
            t = (t ?? "").Trim();
            if (pdf.Medir(t, tam) <= ancho) return t;
            while (t.Length > 1 && pdf.Medir(t + "...", tam) > ancho) t = t[..^1];
            return t.TrimEnd() + "...";
        }

        Encabezado();
        foreach (var f in filas)
        {
            // The check runs before drawing, so each row starts at or above YTope.
            if (y > YTope) { pdf.NuevaPagina(); Encabezado(); }
            pdf.Texto(50, y, f.FechaTexto, 8);
            pdf.Texto(124, y, Ajustar(f.Proveedor, 195, 8), 8);
            pdf.Texto(326, y, f.TipoCorto, 8);
            pdf.Texto(358, y, f.Folio, 8);
            pdf.Texto(436, y, f.Lineas.ToString(Cl), 8, align: 2);
            pdf.Texto(502, y, f.NetoTexto, 8, align: 2);
            pdf.Texto(562, y, f.EstadoTexto, 8, color: f.Activa ? Negro : Gris, align: 2);
            y += 12;
            // Draws the separator 3 units above the next row's baseline.
            pdf.Linea(X0, y - 3, X1, y - 3, Borde, 0.5);
        }
        return pdf.Guardar(Carpetas.RutaLibre($"Subida masiva de facturas {DateTime.Now:dd-MM-yyyy HHmm}", ".pdf"));
    }

    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
}
