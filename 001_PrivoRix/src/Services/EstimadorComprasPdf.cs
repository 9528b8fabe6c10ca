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
