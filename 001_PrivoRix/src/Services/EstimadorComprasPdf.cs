using System;
using System.Collections.Generic;
using System.Globalization;

namespace PrivoRix.Services;

/// <summary>
/// PDF formal del estimador de compras, agrupado por proveedor para llevarse al momento de
/// comprar. Se arma sobre <see cref="Pdf"/>.
/// </summary>
public static partial class EstimadorComprasPdf
{
    // ── Paleta: blanco + grises + negro, y tres acentos (rojo #c62828, ámbar #b25e00, azul #0063b1).
    private const string Negro = "#111111";
    private const string Gris = "#6b7280";
    private const string Borde = "#cbd5e1";
    private const string Cabecera = "#eeeeee";   // cabecera de tabla
    private const string Suave = "#f7f7f7";      // filas alternas
    private const string Banda = "#e6e6e6";      // banda de total de proveedor
    private const string Rojo = "#c62828", Ambar = "#b25e00", Azul = "#0063b1";

    // ─ Página vertical: márgenes 46 pt.
    private const double X0 = 46, X1 = 566, W = 520;   // W = ancho útil
    /// <summary>
    /// Rows are laid out downward in this coordinate space; a new page starts once the cursor
    /// passes this line.
    /// </summary>
    private const double YTope = 740;                  // por debajo de esto se salta de página

    /// <summary>Nombre del grupo para los productos sin proveedor de compras registrado.</summary>
    public const string SinProveedor = "Sin compras registradas";

    /// <summary>Genera el PDF del estimador y devuelve la ruta.</summary>
    public static string Generar(IReadOnlyList<FilaEstimador> filas, string subtitulo)
    {
        // The file name carries the current time to the minute; Carpetas.RutaLibre is given the
        // name and extension so two exports in the same minute can still land on distinct paths.
        return Construir(filas, subtitulo).Guardar(Carpetas.RutaLibre($"Estimador de compras {DateTime.Now:dd-MM-yyyy HHmm}", ".pdf"));
    }

    /// <summary>
    /// Arma el documento: encabezado con la empresa y los totales, y un bloque por proveedor
    /// (los sin compras registradas al final) con sus productos —primero los más urgentes— y la
    /// banda de su total. Cada página nueva repite el encabezado de la tabla.
    /// </summary>
    private static Pdf Construir(IReadOnlyList<FilaEstimador> filas, string subtitulo)
    {
        Dictionary<string, object?> emp;
        using (var cn = PrivoRix.Data.Db.Open())
            emp = PrivoRix.Data.Db.Query(cn, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault() ?? new();
        string Txt(string col) => (emp.GetValueOrDefault(col) as string ?? "").Trim();

        var pdf = new Pdf();
        double y = 0;
        string Ajustar(string t, double ancho, double tam, bool negrita = false)
        {
            t = (t ?? "").Trim();
            if (pdf.Medir(t, tam, negrita) <= ancho) return t;
            while (t.Length > 1 && pdf.Medir(t + "...", tam, negrita) > ancho) t = t[..^1];
            return t.TrimEnd() + "...";
        }
        void CabeceraTabla()
        {
            pdf.Rect(X0, y, W, 16, Cabecera);
            void H(double x, string t, int al = 0) => pdf.Texto(x, y + 4, t, 8, true, Negro, al);
            H(X0 + 4, "Código"); H(120, "Producto"); H(340, "Stock", 2); H(382, "Mín.", 2);
            H(424, "Cobertura", 2); H(468, "Pedir", 2); H(514, "Costo neto", 2); H(X1 - 4, "Total neto", 2);
            y += 22;
        }
        void Encabezado()
        {
            y = 40;
            pdf.Texto(X0, y, Txt("nombre_fantasia") is { Length: > 0 } f ? f : Txt("nombre"), 12, true, Negro, 0);
            pdf.Texto(X1, y, "ESTIMADOR DE COMPRAS", 13, true, Negro, 2); y += 18;
            pdf.Texto(X0, y, $"{subtitulo} · {filas.Count} producto(s) · neto ${N0(filas.Sum(x => x.TotalNeto))} · con IVA ${N0(filas.Sum(x => x.TotalConIva))}",
                9, false, Gris, 0);
            y += 14;
            pdf.Linea(X0, y, X1, y, Negro, 1);
            y += 6;
            CabeceraTabla();
        }

        Encabezado();
        var grupos = filas.GroupBy(f => f.ProveedorNombre.Trim().Length > 0 ? f.ProveedorNombre.Trim() : SinProveedor)
            .OrderBy(g => g.Key == SinProveedor).ThenBy(g => g.Key, StringComparer.Create(Cl, true));
        foreach (var g in grupos)
        {
            // El nombre del proveedor no queda solo al pie de una página: necesita su fila debajo.
            if (y > YTope - 28) { pdf.NuevaPagina(); Encabezado(); }
            var rut = g.Select(f => f.ProveedorRut).FirstOrDefault(r => r.Length > 0) ?? "";
            var ultima = g.Select(f => f.UltimaCompra).Where(u => u.Length > 0).DefaultIfEmpty("").Max() ?? "";
            pdf.Texto(X0, y, Ajustar(g.Key, 330, 10, true), 10, true, Negro, 0);
            pdf.Texto(X1, y, string.Join(" · ", new[] { rut, ultima.Length > 0 ? "última compra " + ultima : "" }.Where(s => s.Length > 0)), 8, false, Gris, 2);
            y += 15;
            int i = 0;
            foreach (var f in g.OrderBy(f => f.Prioridad).ThenBy(f => f.Nombre, StringComparer.Create(Cl, true)))
            {
                if (y > YTope) { pdf.NuevaPagina(); Encabezado(); }
                if (i++ % 2 == 1) pdf.Rect(X0, y - 3, W, 12, Suave);
                string? acento = f.Prioridad switch { PrioridadCompra.Urgente => Rojo, PrioridadCompra.Pronto => Ambar, PrioridadCompra.Reponer => Azul, _ => null };
                // La prioridad se marca con una franja de color al borde de la fila.
                if (acento != null) pdf.Rect(X0, y - 3, 2.5, 12, acento);
                pdf.Texto(X0 + 4, y, Ajustar(f.Codigo, 68, 8), 8, false, Negro, 0);
                pdf.Texto(120, y, Ajustar(f.Nombre, 180, 8), 8, false, Negro, 0);
                pdf.Texto(340, y, Num(f.Stock), 8, false, f.Stock <= 0 ? Rojo : Negro, 2);
                pdf.Texto(382, y, Nivel(f.Minimo), 8, false, Gris, 2);
                pdf.Texto(424, y, f.DiasCobertura is { } d ? $"{Math.Floor(d):0} d" : "—", 8, false, acento ?? Negro, 2);
                pdf.Texto(468, y, $"{Num(f.Sugerido)} {f.Unidad}".Trim(), 8, true, Negro, 2);
                pdf.Texto(514, y, "$" + N0(f.CostoNeto), 8, false, Negro, 2);
                pdf.Texto(X1 - 4, y, "$" + N0(f.TotalNeto), 8, false, Negro, 2);
                y += 12;
                pdf.Linea(X0, y - 3, X1, y - 3, Borde, 0.5);
            }
            // Banda del total del proveedor: neto y con IVA (los exentos van sin IVA).
            pdf.Rect(X0, y - 2, W, 15, Banda);
            pdf.Texto(X0 + 4, y + 2, $"Total {Ajustar(g.Key, 250, 8, true)} · {g.Count()} producto(s)", 8, true, Negro, 0);
            pdf.Texto(X1 - 4, y + 2, $"neto ${N0(g.Sum(x => x.TotalNeto))} · con IVA ${N0(g.Sum(x => x.TotalConIva))}", 8, true, Negro, 2);
            y += 24;
        }
        return pdf;
    }

    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    private static string Num(double n) => n.ToString("#,##0.###", Cl);
    /// <summary>
    /// Zero or negative levels mean the level is not set, so they print as a dash rather than 0.
    /// </summary>
    private static string Nivel(double n) => n > 0 ? n.ToString("#,##0.###", Cl) : "—";
    /// <summary>
    /// Rounds to a whole number first, e.g. 1234.6 prints as 1.235 in es-CL grouping.
    /// </summary>
    private static string N0(double n) => Math.Round(n).ToString("N0", Cl);
}
