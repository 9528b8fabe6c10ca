using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrivoRix.Services;

// ---------------------------------------------------------------------------
// Catálogo de etiquetas.
// =============================================================================

/// <summary>
/// Hoja de etiquetas (Avery y similares).
///
/// Se define por el papel, el número de columnas y filas, el margen de la
/// primera celda y el paso entre celdas.
/// <para>
/// Las unidades son todas mm.
/// </para></summary>
public sealed record HojaEtiquetas(
    double Ancho, double Alto,
    int Columnas, int Filas,
    double MargenIzq, double MargenSup,
    double PasoX, double PasoY)
{
    /// <summary>Etiquetas por hoja.</summary>
    public int PorHoja => System.Math.Max(1, Columnas) * System.Math.Max(1, Filas);

    /// <summary>Medida del papel, legible: "A4", "Carta", "210 × 297 mm"...</summary>
    public string Papel =>
        EtiquetaModelos.Papeles
            .FirstOrDefault(p => System.Math.Abs(p.Ancho - Ancho) < 0.6
                              && System.Math.Abs(p.Alto - Alto) < 0.6).Nombre
        ?? $"{Ancho:0.#} × {Alto:0.#} mm";

    /// <summary>Posicion de la celda <paramref name="n"/> (de izquierda a derecha, de arriba a abajo).</summary>
    public (double X, double Y) Lugar(int n)
    {
        // Math.Max(1, Columnas) keeps a sheet with zero columns from dividing by zero and treats
        // it as one column. Cells fill row by row: with 3 columns, n = 4 gives c = 1, f = 1, so
        // the cell sits at (MargenIzq + PasoX, MargenSup + PasoY). A negative n gives a negative
        // column, because the C# remainder keeps the sign of n.
        int c = n % System.Math.Max(1, Columnas);
        int f = n / System.Math.Max(1, Columnas);
        return (MargenIzq + c * PasoX, MargenSup + f * PasoY);
    }
}

/// <summary>
/// Un formato de etiqueta.
///
/// <para>
/// <see cref="Ancho"/> y <see cref="Alto"/> son el tamano de la etiqueta, en
/// milimetros.
/// </para></summary>
public sealed record ModeloEtiqueta(
    string Clave,              // "rollo-40x30", "avery-L7160", "dymo-30252"
    string Grupo,              // agrupa en el desplegable
    string Codigo,             // el que esta impreso en el paquete: "L7160", "DK-11201"
    string Nombre,             // "Envio", "Archivador 190x59"
    double Ancho,              // mm
    double Alto,               // mm
    double Radio = 2,          // esquinas redondeadas, mm
    bool Redonda = false,      // disco
    HojaEtiquetas? Hoja = null)// no nulo: varias por hoja (Avery)
{
    /// <summary>"60 × 40 mm" / "Ø 18 mm"</summary>
    public string Medida =>
        Redonda && System.Math.Abs(Ancho - Alto) < 0.05
            ? $"Ø {Ancho:0.#} mm"
            : $"{Ancho:0.#} × {Alto:0.#} mm";

    /// <summary>"L7160 · 63,5 × 38,1 mm" / "40 × 30 mm"</summary>
    public string Titulo => Codigo.Length > 0 ? Codigo + " · " + Medida : Medida;

    /// <summary>"1 por hoja A4" / "33 por hoja Carta · Dispensario"</summary>
    public string Detalle
    {
        // Models with no sheet, such as rolls and cartridges, show only their name, which may be
        // empty.
        get
        {
            // Read once into a local so the null check and later use refer to the same sheet.
            HojaEtiquetas? h = Hoja;
            if (h is null)
                return Nombre;

            // The name is appended only when non-empty, so an unnamed Avery model shows only the
            // count and paper.
            return (h.PorHoja == 1 ? $"1 por hoja {h.Papel}" : $"{h.PorHoja} por hoja {h.Papel}")
                 + (Nombre.Length > 0 ? " · " + Nombre : "");
        }
    }
}

public static class EtiquetaModelos
{
    /// <summary>
    /// These strings are both the display text and the value RolloDe and Grupos compare against, so
    /// renaming one changes both.
    /// </summary>
    public const string GrupoRollo = "Rollo térmico";
    public const string GrupoPulgadas = "Rollo en pulgadas (Zebra y compatibles)";
    public const string GrupoAveryA4 = "Avery · hoja A4";
    public const string GrupoAveryCarta = "Avery · hoja Carta";
    public const string GrupoDymo = "DYMO LabelWriter";
    public const string GrupoBrother = "Brother DK (QL)";

    /// <summary>
    /// Exact by definition of the inch. The Letter sheet built from it, 8.5 × 25.4 = 215.9, matches
    /// the "Carta" entry in Papeles.
    /// </summary>
    const double Pulg = 25.4;

    // ---------------------------------------------------------------------
    // Continuas (un rollo): la medida del recorte es la de la etiqueta.
    // ---------------------------------------------------------------------

    static ModeloEtiqueta Rollo(double ancho, double alto) => new(
        "rollo-" + ancho.ToString("0.#", CultureInfo.InvariantCulture)
                 + "x" + alto.ToString("0.#", CultureInfo.InvariantCulture),
        GrupoRollo, "", "", ancho, alto);

    /// <summary>
    /// The key strips spaces and swaps "×" for "x" and "," for "_", so "2,25 × 1,25" becomes
    /// "pulg-2_25x1_25". Sizes are rounded to 0.1 mm: 4 in gives 101.6 mm.
    /// </summary>
    static ModeloEtiqueta Pulgadas(string medida, double anchoPulg, double altoPulg) => new(
        "pulg-" + medida.Replace(" ", "").Replace("×", "x").Replace(",", "_"),
        GrupoPulgadas, medida + " pulg", "",
        System.Math.Round(anchoPulg * Pulg, 1), System.Math.Round(altoPulg * Pulg, 1));

    // ---------------------------------------------------------------------
    // Avery, con hoja propia. La hoja se deriva del ancho y el alto de la
    // celda: columnas separadas 2,5 mm y el conjunto centrado en el A4.
    // ---------------------------------------------------------------------

    static ModeloEtiqueta A4(string codigo, double ancho, double alto, int columnas, int filas, double radio = 2)
    {
        // With a single column the step is never used to place a second cell. Setting it to the
        // width keeps Revisar's step check consistent.
        double sepX = columnas > 1 ? ancho + 2.5 : ancho;
        // Centres the block of columns on the 210 mm sheet. For L7160 (63.5 mm, 3 columns), sepX =
        // 66, so (210 - (66 × 2 + 63.5)) / 2 = 7.25 mm.
        double margenIzq = (210d - (sepX * (columnas - 1) + ancho)) / 2d;
        // Rows sit with no gap between them, so the step down is the label height. For L7160, (297
        // - 38.1 × 7) / 2 = 15.15 mm.
        double margenSup = (297d - alto * filas) / 2d;

        // The key is lower-cased, so "L7160" becomes "avery-l7160". The step across is sepX and
        // the step down is the label height.
        return new ModeloEtiqueta(
            "avery-" + codigo.ToLowerInvariant(),
            GrupoAveryA4, codigo, "", ancho, alto, radio, false,
            new HojaEtiquetas(210, 297, columnas, filas,
                System.Math.Round(margenIzq, 2), System.Math.Round(margenSup, 2),
                sepX, alto));
    }

    /// <summary>
    /// Sizes are rounded to 0.01 mm and steps to 0.001 mm, so repeated steps drift less across many
    /// rows. For 5167, the step 2.0625 in gives 52.388 mm.
    /// </summary>
    static ModeloEtiqueta Carta(string codigo, double anchoPulg, double altoPulg, int columnas, int filas,
                                double izqPulg, double supPulg, double pasoXPulg, double pasoYPulg, double radio = 2) => new(
        "avery-" + codigo.ToLowerInvariant(),
        GrupoAveryCarta, codigo, "",
        System.Math.Round(anchoPulg * Pulg, 2), System.Math.Round(altoPulg * Pulg, 2), radio, false,
        new HojaEtiquetas(8.5 * Pulg, 11 * Pulg, columnas, filas,
            System.Math.Round(izqPulg * Pulg, 2), System.Math.Round(supPulg * Pulg, 2),
            System.Math.Round(pasoXPulg * Pulg, 3), System.Math.Round(pasoYPulg * Pulg, 3)));

    // ---------------------------------------------------------------------
    // DYMO LabelWriter: cada cartucho tiene un tamano fijo, asi que el
    // catalogo es el listado de cartuchos.
    // ---------------------------------------------------------------------

    static ModeloEtiqueta Dymo(string codigo, string nombre, double ancho, double alto) => new(
        "dymo-" + codigo,
        GrupoDymo, codigo, nombre, ancho, alto);

    // ---------------------------------------------------------------------
    // Brother QL (familia DK-112xx).
    // ---------------------------------------------------------------------

    static ModeloEtiqueta Brother(string codigo, string nombre, double ancho, double alto,
                                  bool redonda = false) => new(
        "brother-" + codigo.ToLowerInvariant(),
        GrupoBrother, codigo, nombre, ancho, alto, 2, redonda);

    public static ModeloEtiqueta? PorClave(string? clave) =>
        string.IsNullOrEmpty(clave) ? null : Todos.FirstOrDefault(m => m.Clave == clave);

    /// <summary>
    /// El rollo del catalogo que encaja en <paramref name="ancho"/> × <paramref name="alto"/>,
    /// o <c>null</c> si no hay ninguno (la etiqueta es la medida propia).
    /// </summary>
    public static ModeloEtiqueta? RolloDe(double ancho, double alto) =>
        Todos.FirstOrDefault(m => m.Grupo == GrupoRollo
                               && System.Math.Abs(m.Ancho - ancho) < 0.05
                               && System.Math.Abs(m.Alto - alto) < 0.05);

    /// <summary>
    /// Radio maximo de las esquinas: la mitad del lado menor, redondeada
    /// hacia abajo a medio milimetro.
    /// </summary>
    public static double RadioMaximo(double ancho, double alto) =>
        System.Math.Floor(System.Math.Min(ancho, alto) / 2 * 2) / 2;

    /// <summary>
    /// Comprueba que la hoja cabe en el papel: un margen negativo o una columna
    /// que se sale del folio montaria las etiquetas unas encima de otras o
    /// fuera del papel.
    ///
    /// Devuelve el motivo, o <c>null</c> si la hoja vale.
    /// </summary>
    public static string? Revisar(HojaEtiquetas h, double ancho, double alto)
    {
        // This check runs before the overflow checks, which multiply by Columnas - 1 and Filas - 1
        // and rely on at least one column and one row.
        if (h.Columnas < 1 || h.Filas < 1 || h.Columnas > 30 || h.Filas > 60)
            return "La hoja lleva de 1 a 30 columnas y de 1 a 60 filas.";

        // Paper outside 50–450 × 50–650 mm is rejected before the margins and fit are checked.
        if (h.Ancho < 50 || h.Alto < 50 || h.Ancho > 450 || h.Alto > 650)
            return "El papel de la hoja no tiene una medida válida.";

        // A negative margin is rejected even if the whole sheet would otherwise fit the paper.
        if (h.MargenIzq < 0 || h.MargenSup < 0)
            return "Los márgenes no pueden ser negativos.";

        // The step is checked only when a second column exists. The 0.01 mm slack lets rounded
        // inch steps that equal the width pass.
        if (h.Columnas > 1 && h.PasoX < ancho - 0.01)
            return "Las etiquetas se montan a lo ancho: la separación entre columnas no puede ser negativa.";

        // Same rule as for columns: a step shorter than the label height means rows overlap.
        if (h.Filas > 1 && h.PasoY < alto - 0.01)
            return "Las etiquetas se montan a lo alto: la separación entre filas no puede ser negativa.";

        // Counts were checked first, so Columnas - 1 is never negative here. The 0.2 mm slack
        // absorbs the rounding of margins and steps, such as the 2-decimal margins from A4.
        if (h.MargenIzq + h.PasoX * (h.Columnas - 1) + ancho > h.Ancho + 0.2)
            return $"Las {h.Columnas} columnas no caben a lo ancho del papel.";

        // Row fit uses the same 0.2 mm slack as the column check.
        if (h.MargenSup + h.PasoY * (h.Filas - 1) + alto > h.Alto + 0.2)
            return $"Las {h.Filas} filas no caben a lo alto del papel.";

        // null means the sheet is valid. The first failing rule is the only reason returned.
        return null;
    }

    /// <summary>
    /// Tamanos de papel de uso frecuente, para que al dar de alta una hoja no se
    /// tenga que medir cada uno.
    /// </summary>
    public static readonly (string Nombre, double Ancho, double Alto)[] Papeles =
    {
        ("A4", 210, 297),
        ("Carta", 215.9, 279.4),
        ("Oficio", 215.9, 330.2),
    };

    /// <summary>Todos los formatos, agrupados por tipo.</summary>
    public static readonly IReadOnlyList<ModeloEtiqueta> Todos = new List<ModeloEtiqueta>
    {
        // --- Rollos comunes.
        Rollo(60, 40),
        Rollo(30, 20),
        Rollo(32, 19),
        Rollo(40, 25),
        Rollo(40, 30),
        Rollo(50, 25),
        Rollo(50, 30),
        Rollo(50, 40),
        Rollo(58, 40),
        Rollo(60, 30),
        Rollo(70, 40),
        Rollo(70, 50),
        Rollo(76, 51),
        Rollo(80, 50),
        Rollo(80, 60),
        Rollo(100, 50),
        Rollo(100, 70),
        Rollo(100, 100),
        Rollo(100, 150),
        Rollo(102, 152),   // postal de 4 x 6

        // --- En pulgadas (Zebra y compatibles).
        Pulgadas("4 × 6", 4, 6),
        Pulgadas("4 × 4", 4, 4),
        Pulgadas("4 × 3", 4, 3),
        Pulgadas("4 × 2", 4, 2),
        Pulgadas("3 × 2", 3, 2),
        Pulgadas("3 × 1", 3, 1),
        Pulgadas("2,25 × 1,25", 2.25, 1.25),
        Pulgadas("2 × 1", 2, 1),
        Pulgadas("1,5 × 1", 1.5, 1),

        // A4 -------------------------------------------------------------
        //                                                              cols fil
        A4("L7651", 38.1, 21.2, 5, 13, radio: 1.5),  // 65 por hoja
        A4("L7159", 63.5, 33.9, 3, 8),               // 24 por hoja
        A4("L7160", 63.5, 38.1, 3, 7),               // 21 por hoja
        A4("L7161", 63.5, 46.6, 3, 6),               // 18
        A4("L7162", 99.1, 33.9, 2, 8),               // 16
        A4("L7163", 99.1, 38.1, 2, 7),               // 14
        A4("L7164", 63.5, 72.0, 3, 4),               // 12
        A4("L7165", 99.1, 67.7, 2, 4),               //  8
        A4("L7173", 99.1, 57.0, 2, 5),               // 10
        A4("L7166", 99.1, 93.1, 2, 3),               //  6
        A4("L7169", 99.1,139.0, 2, 2),               //  4
        A4("L7168", 199.6,143.5, 1, 2),              //  2
        A4("L7167", 199.6,289.1, 1, 1),              //  1

        // Carta (medidas en pulgadas) -------------------------------------
        //                                 cols fil      izq    sup  pasoX pasoY
        Carta("5167", 1.75, 0.5, 4, 20, 0.28125, 0.5, 2.0625, 0.5, radio: 1.5),   // direccion
        Carta("5195", 1.75, 0.6666666666666666, 4, 15, 0.28125, 0.5, 2.0625, 0.6666666666666666, radio: 1.5), // dispensario
        Carta("5160", 2.625,1.0, 3, 10, 0.1875, 0.5, 2.75, 1.0, radio: 2),        // direccion
        Carta("5161", 4.0,  1.0, 2,10, 0.15625, 0.5, 4.1875, 1.0, radio: 2),      // envio
        Carta("5162", 4.0,  1.3333333333333333, 2, 7, 0.15625, 0.8333333333333334, 4.1875, 1.3333333333333333, radio: 2), // envio
        Carta("5163", 4.0,  2.0, 2, 5, 0.15625, 0.5, 4.1875, 2.0, radio: 2),      // envio
        Carta("5164", 4.0,  3.3333333333333335, 2, 3, 0.15625, 0.5, 4.1875, 3.3333333333333335, radio: 2),      // envio grande
        Carta("5168", 3.5,  5.0, 2, 2, 0.5, 0.5, 4.0, 5.0, radio: 2),             // envio grande
        Carta("5126", 8.5, 5.5, 1, 2,     0, 0, 8.5, 5.5, radio: 0),              // hojas 2 etiquetas
        Carta("5165", 8.5, 11.0, 1, 1, 0, 0, 8.5, 11.0, radio: 0),                // hoja completa 1 etiqueta

        // --- DYMO LabelWriter.
        Dymo("99010", "Dirección", 89, 28),
        Dymo("99012", "Dirección grande", 89, 36),
        Dymo("99014", "Envío", 101, 54),
        Dymo("11354", "Multiuso", 57, 32),
        Dymo("11355", "Multiuso pequeña", 51, 19),
        Dymo("11352", "Remitente", 54, 25),
        Dymo("99015", "Multiuso grande", 70, 54),
        Dymo("11356", "Credencial", 89, 41),
        Dymo("99019", "Archivador", 190, 59),
        Dymo("30332", "Cuadrada", 25, 25),

        // --- Brother QL (familia DK-112xx).
        Brother("DK-11201", "Dirección", 90, 29),
        Brother("DK-11208", "Dirección grande", 90, 38),
        Brother("DK-11209", "Dirección pequeña", 62, 29),
        Brother("DK-11202", "Envío", 100, 62),
        Brother("DK-11204", "Multiuso", 54, 17),
        Brother("DK-11203", "Carpeta", 87, 17),
        Brother("DK-11221", "Cuadrada", 23, 23),
        Brother("DK-11240", "Código de barras", 102, 51),
        Brother("DK-11241", "Envío grande", 102, 152),
        Brother("DK-11247", "Envío grande", 103, 164),
        Brother("DK-11219", "Redonda", 12, 12, redonda: true),
        Brother("DK-11218", "Redonda", 24, 24, redonda: true),
        Brother("DK-11207", "Disco", 58, 58, redonda: true),
    };

    public static readonly IReadOnlyList<string> Grupos =
        Todos.Select(m => m.Grupo).Distinct().ToList();
}
