using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Código de barras, etiquetas imprimibles y pallets.
///
/// Hay dos mundos de etiqueta, porque son dos impresoras distintas en cualquier almacén:
///  - la térmica de rollo, de 50×25, 60×40, 100×50 o 100×150, y
///  - la hoja carta con muchas por hoja (3×10 o 2×5, las clásicas tipo Avery 5160).
///
/// El código de barras es EAN-13 cuando el producto ya tiene un código de 13 dígitos válido, y Code
/// 128 cuando es cualquier otra cosa: así las etiquetas que ya se pegaron siguen sirviendo y lo
/// nuevo queda estándar.
///
/// Los pallets: una caja de mercadería lista para salir, con su código, su contenido y a dónde va,
/// y el paso por Recepción y Despachos con el estado en la base.
/// </summary>
public static class EtiquetasService
{
    public const double PtAMm = 25.4 / 72;

    public const string TProducto = "PRODUCTO";
    public const string TLote = "LOTE";
    public const string TPallet = "PALLET";

    public const string Armado = "ARMADO";
    public const string Despachado = "DESPACHADO";
    public const string Recibido = "RECIBIDO";
    public const string Anulado = "ANULADO";

    public const string LPallet = "PALLET";
    public const string LLote = "LOTE";
    public const string LProducto = "PRODUCTO";
    public const string LOrden = "ORDEN";
    public const string LNada = "";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    // ==================== códigos de barras ====================

    #region EAN-13

    // Tablas estándar de EAN-13: juegos L, G y R, y la paridad según el primer dígito.
    private static readonly string[] L = { "0001101", "0011001", "0010011", "0111101", "0100011",
                                           "0110001", "0101111", "0111011", "0110111", "0001011" };
    private static readonly string[] G = { "0100111", "0110011", "0011011", "0100001", "0011101",
                                           "0111001", "0000101", "0010001", "0001001", "0010111" };
    private static readonly string[] R = { "1110010", "1100110", "1101100", "1000010", "1011100",
                                           "1001110", "1010000", "1000100", "1001000", "1110100" };
    private static readonly string[] Paridad = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG",
                                                 "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

    /// <summary>¿Sirve como EAN-13: 13 dígitos y el último es el verificador correcto?</summary>
    public static bool EsEan13(string c)
        => c != null && c.Length == 13 && c.All(char.IsAsciiDigit) && DigitoEan(c[..12]) == c[12] - '0';

    /// <summary>El dígito verificador EAN-13 de los primeros 12.</summary>
    public static int DigitoEan(string doce)
    {
        int s = 0;
        // Odd positions (first, third, …) weigh 1 and even positions weigh 3. Example: digits
        // 400638133393 sum to 89, giving (10-9)%10 = 1.
        for (int i = 0; i < 12; i++) s += (doce[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The outer %10 turns a result of 10 into 0 when the sum is already a multiple of 10.
        return (10 - s % 10) % 10;
    }

    /// <summary>Los 95 módulos de un EAN-13 (la barra negra es true).</summary>
    public static bool[] ModulosEan13(string c)
    {
        // The first digit is not drawn as bars. It only chooses the L/G pattern for the left half.
        string paridad = Paridad[c[0] - '0'];
        var sb = new System.Text.StringBuilder("101"); // inicio
        // The left six digits use L or G according to the parity pattern. The right six always use
        // R.
        for (int i = 1; i <= 6; i++) sb.Append(paridad[i - 1] == 'L' ? L[c[i] - '0'] : G[c[i] - '0']);
        sb.Append("01010");                              // separador
        for (int i = 7; i <= 12; i++) sb.Append(R[c[i] - '0']);
        sb.Append("101");                                // fin
        // 3 + 6×7 + 5 + 6×7 + 3 = 95 modules.
        return sb.ToString().Select(ch => ch == '1').ToArray();
    }

    #endregion

    #region Code 128

    /// <summary>Los módulos de un código Code 128, a partir de los anchos de sus barras y espacios.</summary>
    public static bool[] ModulosCode128(string texto)
    {
        var lista = new List<bool>();
        // The widths alternate bar, space, bar, and so on, so flipping after each width keeps the
        // colours in step.
        bool barra = true; // cada grupo de anchos empieza por una barra
        foreach (int ancho in Code128.Anchos(texto))
        {
            for (int i = 0; i < ancho; i++) lista.Add(barra);
            barra = !barra;
        }
        return lista.ToArray();
    }

    #endregion

    /// <summary>Módulos + texto legible del código que corresponda a este valor.</summary>
    public static (bool[] Modulos, string Tipo) Modulos(string codigo)
        => EsEan13(codigo) ? (ModulosEan13(codigo), "EAN-13")
                           : (ModulosCode128(Limpio(codigo)), "Code 128");

    /// <summary>El Code 128 solo acepta ASCII imprimible: acentos y raros se reemplazan para que el
    /// código siempre se lea, con el dato completo en el texto de abajo.</summary>
    public static string Limpio(string t)
    {
        // FormD splits accented letters into a base letter plus a combining mark. The marks are
        // removed below, so "á" becomes "a" instead of "-".
        string s = (t ?? "").Normalize(System.Text.NormalizationForm.FormD);
        s = new string(s.Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                                     != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
        // Anything still outside printable ASCII becomes '-'. Null input gives "".
        return new string(s.Select(ch => ch >= 32 && ch <= 126 ? ch : '-').ToArray()).Trim();
    }

    // ==================== formatos de etiqueta ====================

    /// <summary>
    /// Un formato de etiqueta. Cuando <see cref="Hoja"/> es true hay VARIAS por hoja: Columnas × Filas
    /// con un paso y unos márgenes; cuando es false es la térmica de rollo, una por étiqueta.
    /// </summary>
    public sealed record Formato(string Clave, string Nombre, double Ancho, double Alto, bool Hoja,
                                 int Columnas = 1, int Filas = 1,
                                 double MargenIzq = 0, double MargenSup = 0, double PasoX = 0, double PasoY = 0,
                                 string Para = "")
    {
        /// <summary>
        /// For thermal formats this is 1×1 = 1 label per page.
        /// </summary>
        public int PorHoja => Columnas * Filas;
    }

    public static readonly Formato[] Formatos =
    {
        new("T50x25",   "Térmica 50 × 25 mm",            50,   25,  false,                                                        Para: "PRODUCTO,LOTE"),
        new("T60x40",   "Térmica 60 × 40 mm",            60,   40,  false,                                                        Para: "PRODUCTO,LOTE"),
        new("T100x50",  "Térmica 100 × 50 mm",           100,  50,  false,                                                        Para: "PRODUCTO,LOTE"),
        new("T100x150", "Térmica 100 × 150 mm (pallet)", 100,  150, false,                                                        Para: "PALLET,LOTE"),
        new("H3x10",    "Hoja carta 3 × 10 (67 × 25 mm, tipo Avery 5160)", 66.7, 25.4, true, 3, 10, 4.8,  12.7, 69.85,  25.4, Para: "PRODUCTO,LOTE"),
        new("H2x5",     "Hoja carta 2 × 5 (102 × 51 mm, tipo Avery 5163)", 101.6, 50.8, true, 2,  5, 4,    12.7, 106.4,  50.8, Para: "PRODUCTO,LOTE"),
        new("H1x2",     "Hoja carta, 2 grandes por hoja (190 × 125 mm)",  190,  125,  true, 1,  2, 12.9,  12,   0,     130,  Para: "PALLET,LOTE"),
    };

    // Solo para medir los textos con la misma familia que usa el PDF.
    private static readonly Pdf Medidor = new();

    /// <summary>
    /// The match is on whole entries of the comma-separated Para list, so "LOTE" does not match a
    /// substring of some other entry.
    /// </summary>
    public static IEnumerable<Formato> FormatosPara(string tipo)
        => Formatos.Where(f => f.Para.Split(',').Contains(tipo));

    /// <summary>
    /// An unknown or null key falls back to the first format rather than failing.
    /// </summary>
    public static Formato FormatoPorClave(string clave) => Formatos.FirstOrDefault(f => f.Clave == clave) ?? Formatos[0];

    // ==================== diseño de la etiqueta ====================

    /// <summary>Ancho en mm de un texto a un tamaño y peso, medido con la familia real del PDF.</summary>
    private static double AnchoMm(string t, double pt, bool negrita) => Medidor.Medir(t, pt, negrita) * PtAMm;

    /// <summary>Parte un texto en las líneas que caben en un ancho en mm. Líneas enteras: cortar a media
    /// palabra deja el producto ilegible.</summary>
    public static List<string> Envolver(string t, double ancho, double pt, bool negrita, int max)
    {
        var lineas = new List<string>();
        string actual = "";
        foreach (string p in (t ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string cand = actual.Length == 0 ? p : actual + " " + p;
            // The first word of a line always goes in, even when it is wider than the label on its
            // own, so a long word never makes an empty line or an endless loop. It is cut down
            // further below.
            if (AnchoMm(cand, pt, negrita) <= ancho || actual.Length == 0) actual = cand;
            else { lineas.Add(actual); actual = p; }
        }
        if (actual.Length > 0) lineas.Add(actual);

        // This runs only when the text needs more than max lines. The rest is dropped and an
        // ellipsis on the last kept line shows that text is missing.
        if (lineas.Count > max)
        {
            lineas = lineas.Take(max).ToList();
            string u = lineas[^1];
            while (u.Length > 1 && AnchoMm(u + "…", pt, negrita) > ancho) u = u[..^1];
            lineas[^1] = u.TrimEnd() + "…";
        }
        // Y cualquier línea que siga pasándose (una sola palabra muy larga) se recorta.
        for (int i = 0; i < lineas.Count; i++)
            while (lineas[i].Length > 1 && AnchoMm(lineas[i], pt, negrita) > ancho)
                lineas[i] = lineas[i][..^2] + "…";
        return lineas;
    }

    /// <summary>
    /// Lo que se dibuja de una etiqueta, en milímetros desde su esquina: los textos van encima y las
    /// barras abajo.
    /// </summary>
    public sealed record Elemento(bool EsBarras, double X, double Y, double W, double H,
                                  string Texto = "", double Pt = 8, bool Negrita = false, int Alinear = 0,
                                  bool[] Modulos = null)
    { } // Alinear: 0 izq, 1 centro, 2 der

    /// <summary>Lo que se imprime en una etiqueta, sea de producto, de lote o de pallet.</summary>
    public sealed record Etiqueta(string Tipo, string Titulo, string Codigo, string Precio = "",
                                  string Linea1 = "", string Linea2 = "",
                                  IReadOnlyList<string> Contenido = null, string Empresa = "");

    public static List<Elemento> Disenar(Etiqueta e, double ancho, double alto)
    {
        // Cada tramo va detrás del anterior y los textos fluyen hasta donde caben (título en dos
        // líneas, y lo que sigue baja en vez de salirse).
        var el = new List<Elemento>();
        // The margin is 6% of the shorter side, kept between 1.2 and 5 mm. Example: 50×25 gives
        // 1.5 mm, and 100×150 gives 6, which is clamped to 5.
        double m = Math.Clamp(Math.Min(ancho, alto) * 0.06, 1.2, 5);
        double util = ancho - 2 * m;
        double y = m;

        // This adds a text line at the current y and then moves y down one line. For alignment 1
        // or 2, the X stored is the centre or the right edge of the box, not its left side.
        void T(string t, double pt, bool neg, int alin = 0, double? x = null, double? w = null)
        {
            if (string.IsNullOrWhiteSpace(t)) return;
            double lx = x ?? m, lw = w ?? util;
            el.Add(new Elemento(false, alin == 1 ? lx + lw / 2 : alin == 2 ? lx + lw : lx, y, lw,
                                pt * PtAMm * 1.15, t, pt, neg, alin));
            // The line step (1.18×) is slightly taller than the box height (1.15×), so consecutive
            // lines never overlap.
            y += pt * PtAMm * 1.18;
        }

        bool[] mod = Modulos(e.Codigo).Modulos;

        // El pallet lleva otro diseño: a lo ancho, con el código en grande y la lista de lo que trae.
        if (e.Tipo == "PALLET")
        {
            // The pallet code's point size grows with the label height. The other sizes are
            // derived from it, each with its own clamp. On the 150 mm roll, 150·0.18 = 27 pt.
            double cod = Math.Clamp(alto * 0.18, 10, 36);

            // De arriba abajo y sin pisarse: la empresa, el código en grande, el destino, la fecha y
            // el contenido; lo que no cabe sobre el código de barras se resume en una línea.
            T(e.Empresa, Math.Clamp(cod * 0.42, 6, 12), false);
            foreach (string l in Envolver("PALLET " + e.Codigo, util, cod, true, 2)) T(l, cod, true);
            foreach (string l in Envolver(e.Linea1, util, Math.Clamp(cod * 0.66, 8, 24), true, 2))
                T(l, Math.Clamp(cod * 0.66, 8, 24), true);
            T(e.Linea2, Math.Clamp(cod * 0.46, 6, 15), false);

            y += m * 0.5;
            double trg = Math.Clamp(cod * 0.5, 6, 15);
            // On a pallet label, the bottom 28% of the height is kept for the barcode and its
            // human-readable text.
            double resHL = alto * 0.28;
            // This is the number of content lines that fit between the current y and the barcode
            // block. The 3 mm is extra slack, and the result is never below 1. Example: alto 150,
            // y 60, m 5, trg 8 gives floor((150-60-42-5-3)/(8·0.3528·1.18)) = floor(40/3.33) = 12.
            int maxLin = (int)Math.Max(1, Math.Floor((alto - y - resHL - m - 3) / (trg * PtAMm * 1.18)));
            var cont = e.Contenido ?? Array.Empty<string>();
            // When the list is too long, one line is held back for the summary, so maxLin lines
            // are never exceeded. Example: maxLin 5 with 8 items shows 4 items plus "… y 4 más".
            foreach (string l in cont.Take(cont.Count > maxLin ? maxLin - 1 : maxLin))
                T("• " + l, trg, false);
            if (cont.Count > maxLin) T($"… y {cont.Count - maxLin + 1} más", trg, false);

            double aq = alto - m - resHL;
            // The barcode sits at the top of the reserved block, and its height leaves 4.5 mm for
            // the text printed below the bars.
            el.Add(new Elemento(true, m, aq, util, resHL - 4.5, e.Codigo, Math.Clamp(cod * 0.45, 7, 12), false, 0, mod));
            return el;
        }

        // ---- producto y lote ----
        double tit = Math.Clamp(alto * 0.26, 6, 14);
        // Short labels fit only one title line. Taller ones allow two.
        int maxTit = alto < 30 ? 1 : 2;
        // Short labels (under 30 mm) give a larger share of their height to the barcode, so the
        // bars stay tall enough to scan.
        double resAbajo = alto * (alto < 30 ? 0.42 : 0.38);
        foreach (string l in Envolver(e.Titulo, util, tit, true, maxTit)) T(l, tit, true);

        if (e.Tipo == "PRODUCTO" && e.Precio.Length > 0)
        {
            double pr = Math.Clamp(alto * 0.42, 8, 30);
            // Que no se meta en las barras: si falta lugar, se achica.
            double lug = alto - m - resAbajo - y;
            // The price shrinks to fit the space left above the barcode, but never below 7 pt, so
            // on very tight labels it can still reach into the barcode area.
            if (lug < pr * PtAMm) pr = Math.Max(7, lug / PtAMm / 1.1);
            T(e.Precio, pr, true, 2);
        }

        double pl = Math.Clamp(alto * 0.17, 5.5, 10);
        // Each extra line is drawn only if a full line still fits above the reserved barcode area.
        // Otherwise it is silently left off.
        if (alto - m - resAbajo - y >= pl * PtAMm) T(e.Linea1, pl, e.Tipo == "LOTE");
        if (alto - m - resAbajo - y >= pl * PtAMm) T(e.Linea2, pl, false);

        // El código de barras llena el resto de abajo.
        double fondo = alto - m;
        // The barcode takes whatever is larger: the reserved bottom share, or all the space left
        // below the texts. Its top never goes above the bottom of the last text.
        double resB = fondo - Math.Max(y, fondo - resAbajo);
        // The bar height leaves 2.6 mm for the text below, but is never less than 4 mm.
        el.Add(new Elemento(true, m, fondo - resB, util, Math.Max(4, resB - 2.6),
                            e.Codigo, Math.Clamp(alto * 0.12, 5, 8), false, 0, mod));
        return el;
    }

    /// <summary>Milímetros a puntos del PDF.</summary>
    static double Pt(double mm) => mm / PtAMm;

    /// <summary>Dibuja los elementos de una etiqueta en el PDF, con su esquina en (x0, y0) mm.</summary>
    private static void DibujarPdf(Pdf pdf, IEnumerable<Elemento> el, double x0, double y0)
    {
        double X(double mmX) => Pt(x0 + mmX);
        double Y(double mmY) => Pt(y0 + mmY);
        foreach (var e in el)
        {
            if (!e.EsBarras)
                pdf.Texto(X(e.X), Y(e.Y), e.Texto, e.Pt, e.Negrita, "#000000", e.Alinear);
            else
            {
                // Zona tranquila de 10 módulos a cada lado, como manda la norma.
                const int zona = 10;
                // The module width is the smaller of two values: what makes the code plus both
                // quiet zones fill W, and a cap (0.9 mm for tall bars, 0.5 otherwise). A short
                // code therefore does not become overly wide bars.
                double anchoModulo = Math.Min(e.W / (e.Modulos.Length + 2 * zona),
                                              e.H >= 25 ? 0.9 : 0.5);
                double total = anchoModulo * (e.Modulos.Length + 2 * zona);
                // The whole symbol, quiet zones included, is centred in W, and the bars start
                // after the left quiet zone.
                double x = x0 + e.X + (e.W - total) / 2 + zona * anchoModulo;
                for (int i = 0; i < e.Modulos.Length; )
                {
                    if (!e.Modulos[i]) { i++; continue; }
                    // A run of consecutive black modules is drawn as a single rectangle instead of
                    // one per module.
                    int j = i; while (j < e.Modulos.Length && e.Modulos[j]) j++;
                    pdf.Rect(Pt(x + i * anchoModulo), Y(e.Y), Pt((j - i) * anchoModulo), Pt(e.H),
                             "#000000");
                    i = j;
                }
                // Y el código en claro debajo, por si las barras no se pueden leer.
                pdf.Texto(X(e.X + e.W / 2), Y(e.Y + e.H + 0.4), e.Texto, e.Pt, false, "#000000", 1);
            }
        }
    }

    /// <summary>Una o varias etiquetas con el mismo formato; en formato de hoja van todas las que caben
    /// en cada una, paginando sola. Devuelve la ruta del PDF.</summary>
    public static string HojaPdf(IReadOnlyList<Etiqueta> etiquetas, Formato f, string carpeta,
                                 string nombre = "Etiquetas")
    {
        var pdf = new Pdf();
        for (int i = 0; i < etiquetas.Count; i++)
        {
            // This is the label's position within the current sheet. A new page starts every
            // PorHoja labels. For thermal formats PorHoja is 1, so every label after the first
            // gets its own page.
            int enHoja = i % f.PorHoja;
            if (i > 0 && enHoja == 0) pdf.NuevaPagina();
            // Labels fill the sheet row by row: the column is the position modulo Columnas and the
            // row is the position divided by Columnas. Thermal formats have zero margins and
            // steps, so they always sit at (0,0).
            double x0 = f.MargenIzq + enHoja % f.Columnas * f.PasoX;
            double y0 = f.MargenSup + enHoja / f.Columnas * f.PasoY;
            DibujarPdf(pdf, Disenar(etiquetas[i], f.Ancho, f.Alto), x0, y0);
        }
        Directory.CreateDirectory(carpeta);
        // The timestamp down to the second makes each file name distinct, so earlier PDFs in the
        // folder are not overwritten.
        string ruta = Path.Combine(carpeta, $"{nombre} {DateTime.Now:yyyy-MM-dd HHmmss}.pdf");
        pdf.Guardar(ruta);
        return ruta;
    }

    /// <summary>Suma de copias: de un producto se imprimen las que se pidieron.</summary>
    public static List<Etiqueta> ConCopias(IEnumerable<(Etiqueta Eti, int Copias)> lista)
        => lista.SelectMany(x => Enumerable.Repeat(x.Eti, Math.Clamp(x.Copias, 0, 500))).ToList();

    public static string Empresa()
    {
        using var cn = PrivoRix.Data.Db.Open();
        return PrivoRix.Data.Db.Scalar<string>(cn, "SELECT nombre FROM config_empresa WHERE id = 1") ?? "";
    }

    // ==================== etiquetas de producto ====================

    public sealed record ProductoEtq(long Id, string Codigo, string Nombre, double Precio, double Oferta,
                                     string Unidad);

    /// <summary>Productos activos para etiquetar.</summary>
    public static List<ProductoEtq> BuscarProductos(string texto, int max = 300)
    {
        using var cn = Db.Open();
        // The search text is wrapped in % on both ends. An empty search gives '%%', and the query
        // checks for that exact value to return all active products.
        var t = "%" + (texto ?? "").Trim().ToLowerInvariant() + "%";
        return Db.Query(cn, @"SELECT p.id, p.codigo, p.nombre, p.precio_venta, IFNULL(p.precio_oferta,0) AS oferta,
                                  COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                 FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
                                WHERE p.activo = 1 AND ($t = '%%' OR lower(p.nombre) LIKE $t OR lower(p.codigo) LIKE $t)
                                ORDER BY p.nombre LIMIT " + max,
            ("$t", t)).Select(r => new ProductoEtq(
                Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "",
                Convert.ToDouble(r["precio_venta"], Inv), Convert.ToDouble(r["oferta"], Inv),
                Convert.ToString(r["unidad"]) ?? "")).ToList();
    }

    /// <summary>
    /// The amount is rounded to whole units and grouped with the es-CL thousands separator.
    /// </summary>
    public static string Plata(double v) => "$" + Math.Round(v).ToString("#,##0", Cl);

    /// <summary>Etiqueta de producto: precio (oferta si la hay y se pide) y código.</summary>
    public static Etiqueta DeProducto(ProductoEtq p, bool conPrecio, bool usarOferta)
        => new(TProducto, p.Nombre, p.Codigo,
               !conPrecio ? "" :
               usarOferta && p.Oferta > 0 && p.Oferta < p.Precio ? Plata(p.Oferta) :
               p.Precio > 0 ? Plata(p.Precio) : "",
               usarOferta && p.Oferta > 0 && p.Oferta < p.Precio && conPrecio ? "Antes " + Plata(p.Precio) : "");

    /// <summary>Etiqueta de lote, con lo que se ocupa en bodega: producto, código, fecha y
    /// vencimiento.</summary>
    public static Etiqueta DeLote(LotesService.Lote l)
        => new(TLote, l.Producto, l.Codigo,
               Linea1: "Lote " + l.Codigo,
               Linea2: $"{(l.EsInsumo ? "Recibido" : "Elab.")} {l.Fecha:dd-MM-yyyy}" +
                       (l.Vencimiento is { } v ? $" · Vence {v:dd-MM-yyyy}" : ""));

    // ==================== pallets ====================

    public sealed record ItemPallet(long ProductoId, string Producto, long? LoteId, string Lote, double Cantidad,
                                    string Unidad);

    public sealed record Pallet(long Id, string Codigo, DateTime Fecha, long? ClienteId, string Destino, string Estado,
                                DateTime? DespachadoEn, DateTime? RecibidoEn, string Observacion,
                                IReadOnlyList<ItemPallet> Items)
    {
        public string EstadoTxt => Estado switch
        {
            Armado => "Armado",
            Despachado => "Despachado",
            Recibido => "Recibido",
            Anulado => "Anulado",
            _ => Estado,
        };
    }

    public static string CodigoPallet(SqliteConnection cn, DateTime fecha)
    {
        // Codes look like PAL-yyMMdd-N, numbered per day. Example: PAL-250314-1, PAL-250314-2.
        string pre = "PAL-" + fecha.ToString("yyMMdd", Inv) + "-";
        // Suffixes that are not numbers count as 0, so they never block the next number. The LIKE
        // match is case-insensitive for ASCII in SQLite.
        int mayor = Db.Query(cn, "SELECT codigo FROM pallets WHERE codigo LIKE $p", ("$p", pre + "%"))
            .Select(r => { string c = Convert.ToString(r["codigo"]) ?? ""; return int.TryParse(c[pre.Length..], out var n) ? n : 0; })
            .DefaultIfEmpty(0).Max();
        // The code is read before the transaction, so two pallets built at once on the same day
        // can get the same code.
        return pre + (mayor + 1);
    }

    /// <summary>
    /// Arma un pallet con lo que está en la bodega: su código, sus líneas y a dónde va. Si un lote está
    /// retenido o ya no le queda cantidad sin poner en pallets, no entra.
    /// </summary>
    public static (long Id, string Codigo, string Error) ArmarPallet(long? clienteId, string destino,
        IReadOnlyList<(long ProductoId, long? LoteId, double Cantidad)> items, string observacion, DateTime? fecha = null)
    {
        // Lines with zero or negative quantity are dropped without notice. Only the rest are
        // checked and saved.
        var validos = items.Where(i => i.Cantidad > 0).ToList();
        if (validos.Count == 0) return (0, "", "Agrega lo que va en el pallet (producto o lote y cantidad).");
        destino = (destino ?? "").Trim();

        using var cn = Db.Open();
        // A client id that no longer exists is treated as no client, so then a written destination
        // is required.
        if (clienteId is long c && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM clientes WHERE id = $c", ("$c", c)) == 0)
            clienteId = null;
        if (clienteId == null && destino.Length < 2)
            return (0, "", "Indica a dónde va: el cliente o el destino (ej.: bodega central).");

        var enEste = new Dictionary<long, double>();
        foreach (var (productoId, loteId, cantidad) in validos)
        {
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE id = $p", ("$p", productoId)) == 0)
                return (0, "", "Un producto del pallet ya no existe.");
            if (loteId is long l)
            {
                var lote = LotesService.PorId(cn, l);
                if (lote == null) return (0, "", "Un lote del pallet ya no existe.");
                if (lote.ProductoId != productoId)
                    return (0, "", "El lote " + lote.Codigo + " es de otro producto.");
                if (lote.Retenido)
                    return (0, "", "El lote " + lote.Codigo + " está retenido: no se despacha hasta liberarlo.");
                // Lo ya puesto en otros pallets vigentes se descuenta de lo que queda del lote.
                double yaAsignado = Db.Scalar<double>(cn, @"SELECT IFNULL(SUM(i.cantidad),0) FROM pallet_items i JOIN pallets p ON p.id = i.pallet_id
                                                          WHERE i.lote_id = $l AND p.estado <> 'ANULADO' AND IFNULL(p.borrado,0) = 0", ("$l", l));
                // Supply lots are limited by their remaining balance, and produced lots by their
                // full quantity. Lines already on pallets that are not cancelled and not deleted
                // are subtracted.
                double quedan = (lote.EsInsumo ? lote.Saldo : lote.Cantidad) - yaAsignado;
                // The 1e-9 tolerance lets the exact remaining amount pass despite floating-point
                // error.
                double previo = enEste.GetValueOrDefault(l);
                if (previo + cantidad > quedan + 1e-9)
                    return (0, "", $"Del lote {lote.Codigo} quedan {Math.Max(0, quedan - previo).ToString("#,##0.###", Cl)} sin poner en pallets.");
                enEste[l] = previo + cantidad;
            }
        }

        var cuando = fecha ?? DateTime.Now;
        string codigo = CodigoPallet(cn, cuando);
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, @"INSERT INTO pallets (codigo, fecha, cliente_id, destino, estado, observacion, usuario_id)
                         VALUES ($c, $f, $cl, $d, $e, $o, $u)",
            ("$c", codigo), ("$f", cuando.ToString("yyyy-MM-dd HH:mm:ss", Inv)),
            ("$cl", clienteId), ("$d", destino), ("$e", Armado), ("$o", (observacion ?? "").Trim()),
            ("$u", Session.UserId > 0 ? Session.UserId : null));
        // The new id must be read right after the pallet INSERT, before the item INSERTs change
        // the last insert id.
        long id = Db.LastInsertId(cn);
        foreach (var (productoId, loteId, cantidad) in validos)
            Db.Execute(cn, @"INSERT INTO pallet_items (pallet_id, producto_id, lote_id, cantidad)
                             VALUES ($p, $pr, $l, $c)",
                ("$p", id), ("$pr", productoId), ("$l", loteId), ("$c", Math.Round(cantidad, 3)));
        tx.Commit();
        return (id, codigo, null);
    }

    // ---------- pallets: consultas y cambios de estado ----------

    internal static DateTime? PF(object v)
        => v != null && DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d) ? d : null;

    static List<Pallet> LeerPallets(string where, params (string, object)[] args)
    {
        using var cn = Db.Open();
        // The client's business name takes the place of the written destination when there is one.
        // Deleted pallets are excluded, and at most 500 are returned.
        var rows = Db.Query(cn, @"SELECT p.id, p.codigo, p.fecha, p.cliente_id, COALESCE(NULLIF(c.razon_social,''), p.destino) AS destino, p.estado, p.despachado_en, p.recibido_en, p.observacion
                                  FROM pallets p LEFT JOIN clientes c ON c.id = p.cliente_id WHERE IFNULL(p.borrado,0) = 0 " + where + " ORDER BY p.fecha DESC, p.id DESC LIMIT 500", args);
        if (rows.Count == 0) return new List<Pallet>();
        // The ids come from Convert.ToInt64, so only numbers go into the IN list.
        string ids = string.Join(",", rows.Select(r => Convert.ToInt64(r["id"])));
        var items = Db.Query(cn, @"SELECT i.pallet_id, i.producto_id, pr.nombre AS producto, i.lote_id, IFNULL(l.codigo,'') AS lote, i.cantidad,
                                           COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                      FROM pallet_items i JOIN productos pr ON pr.id = i.producto_id LEFT JOIN fabrica_lotes l ON l.id = i.lote_id
                                      LEFT JOIN unidades u ON u.id = pr.unidad_id WHERE i.pallet_id IN (" + ids + ") ORDER BY i.id")
            .GroupBy(r => Convert.ToInt64(r["pallet_id"]))
            .ToDictionary(g => g.Key, g => g.Select(r => new ItemPallet(
                Convert.ToInt64(r["producto_id"]), Convert.ToString(r["producto"]) ?? "",
                r["lote_id"] == null ? null : Convert.ToInt64(r["lote_id"]),
                Convert.ToString(r["lote"]) ?? "", Convert.ToDouble(r["cantidad"], Inv), Convert.ToString(r["unidad"]) ?? "")).ToList());

        return rows.Select(r => new Pallet(
            Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "",
            PF(r["fecha"]) ?? DateTime.Today,
            r["cliente_id"] == null ? null : Convert.ToInt64(r["cliente_id"]),
            Convert.ToString(r["destino"]) ?? "", Convert.ToString(r["estado"]) ?? Armado,
            PF(r["despachado_en"]), PF(r["recibido_en"]), Convert.ToString(r["observacion"]) ?? "",
            items.GetValueOrDefault(Convert.ToInt64(r["id"])) ?? new List<ItemPallet>())).ToList();
    }

    public static List<Pallet> Pallets(bool conCerrados = true)
        => LeerPallets(conCerrados ? "" : "AND p.estado IN ('ARMADO','DESPACHADO')");

    public static Pallet PalletPorCodigo(string codigo)
        => LeerPallets("AND upper(p.codigo) = upper($c)", ("$c", (codigo ?? "").Trim())).FirstOrDefault();

    /// <summary>
    /// Deleted pallets are never found, because LeerPallets filters them out.
    /// </summary>
    public static Pallet PalletPorId(long id) => LeerPallets("AND p.id = $i", ("$i", id)).FirstOrDefault();

    /// <summary>
    /// Avanza un pallet por el recorrido: armado → despachado → recibido. No retrocede, y solo un
    /// pallet armado se puede anular.
    /// </summary>
    public static string Avanzar(long id, string a, DateTime? ahora = null)
    {
        // The state is read before the update and not checked again in the UPDATE, so two changes
        // at the same moment both see the old state.
        var p = PalletPorId(id);
        if (p == null) return "Ese pallet ya no existe.";
        string cuando = (ahora ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", Inv);
        using var cn = Db.Open();
        switch (a)
        {
            case Despachado when p.Estado == Armado:
                Db.Execute(cn, "UPDATE pallets SET estado = $e, despachado_en = $t, updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$e", Despachado), ("$t", cuando), ("$i", id)); return null;
            case Recibido when p.Estado == Despachado:
                Db.Execute(cn, "UPDATE pallets SET estado = $e, recibido_en = $t, updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$e", Recibido), ("$t", cuando), ("$i", id)); return null;
            case Anulado when p.Estado == Armado:
                Db.Execute(cn, "UPDATE pallets SET estado = $e, updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$e", Anulado), ("$i", id)); return null;
            default:
                // No move was valid, and the message explains why from the current state.
                return p.Estado switch
                {
                    Armado => a == Recibido ? "Primero se despacha, después se recibe." : "No se puede.",
                    Despachado when a == Despachado => "Ese pallet ya se despachó.",
                    Despachado => "Un pallet despachado no se anula: si volvió, recíbelo.",
                    Recibido => "Ese pallet ya se recibió.",
                    _ => "Ese pallet está anulado.",
                };
        }
    }

    public static Etiqueta DePallet(Pallet p, string empresa)
        => new(TPallet, TPallet, p.Codigo, Precio: "", Linea1: "Para: " + p.Destino,
               $"Armado el {p.Fecha:dd-MM-yyyy} · {p.Items.Count} línea(s)",
               p.Items.Select(i => $"{i.Producto}: {i.Cantidad.ToString("#,##0.###", Cl)} {i.Unidad}".TrimEnd()
                                    + (i.Lote.Length > 0 ? " (lote " + i.Lote + ")" : "")).ToList(),
               empresa);

    /// <summary>Un código leído con la pistola, sea cual sea: pallet, lote, producto u orden.</summary>
    public sealed record Lectura(string Tipo, long Id, string Titulo, IReadOnlyList<string> Lineas,
                                 bool Alerta = false);

    public static Lectura Leer(string codigo)
    {
        string c = (codigo ?? "").Trim();
        // Lookup order: pallet, then lot, then product, then production order. A code that matches
        // more than one is reported as the first kind found.
        if (c.Length == 0) return new Lectura("", 0, "Escanea o escribe un código", Array.Empty<string>());

        var pallet = PalletPorCodigo(c);
        if (pallet != null)
            return new Lectura(TPallet, pallet.Id, $"Pallet {pallet.Codigo} · {pallet.EstadoTxt}",
                new[] { "Para: " + pallet.Destino, $"Armado el {pallet.Fecha:dd-MM-yyyy HH:mm}" }
                .Concat(pallet.DespachadoEn is { } d ? new[] { $"Despachado el {d:dd-MM-yyyy HH:mm}" } : Array.Empty<string>())
                .Concat(pallet.RecibidoEn is { } r ? new[] { $"Recibido el {r:dd-MM-yyyy HH:mm}" } : Array.Empty<string>())
                .Concat(pallet.Items.Select(i => $"• {i.Producto}: {i.Cantidad.ToString("#,##0.###", Cl)} {i.Unidad}".TrimEnd()
                                                 + (i.Lote.Length > 0 ? " (lote " + i.Lote + ")" : ""))).ToList());

        var lote = LotesService.PorCodigo(c);
        if (lote != null)
            return new Lectura(TLote, lote.Id, $"Lote {lote.Codigo} · {lote.Producto}",
                new[] { $"{(lote.EsInsumo ? "Recibido" : "Elaborado")} el {lote.Fecha:dd-MM-yyyy}" +
                        (lote.Vencimiento is { } v ? $" · vence el {v:dd-MM-yyyy}" + (lote.Vencido ? " (VENCIDO)" : "") : ""),
                 $"Cantidad {lote.Cantidad.ToString("#,##0.###", Cl)} {lote.Unidad}" +
                        (lote.EsInsumo ? $" · saldo {lote.Saldo.ToString("#,##0.###", Cl)}" : "") +
                        (lote.Numero is { } n ? $" · orden N° {n}" : "") +
                        (lote.Proveedor.Length > 0 ? " · proveedor " + lote.Proveedor : ""),
                 lote.Retenido ? "RETENIDO: " + lote.MotivoRetencion : "Disponible" },
                lote.Retenido || lote.Vencido);

        using var cn = Db.Open();
        var prod = Db.Query(cn, @"SELECT p.id, p.codigo, p.nombre, p.precio_venta, IFNULL((SELECT SUM(i.stock) FROM inventarios i WHERE i.producto_id = p.id AND i.sucursal_id = $s),0) AS stock
                                  FROM productos p WHERE lower(p.codigo) = lower($c) LIMIT 1", ("$c", c), ("$s", Session.SucursalId)).FirstOrDefault();
        if (prod != null)
            return new Lectura(TProducto, Convert.ToInt64(prod["id"]), $"{prod["nombre"]}",
                new[] { $"Código {prod["codigo"]} ({(EsEan13(Convert.ToString(prod["codigo"])) ? "EAN-13" : "Code 128")})",
                        $"Precio {Plata(Convert.ToDouble(prod["precio_venta"], Inv))} · stock {Convert.ToDouble(prod["stock"], Inv).ToString("#,##0.###", Cl)} en esta sucursal" });

        // Una orden de producción: OP-123 u OP123.
        var m = System.Text.RegularExpressions.Regex.Match(c, @"^OP-?(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var op = Db.Query(cn, @"SELECT o.id, o.numero, o.estado, IFNULL(cl.razon_social,'') AS cliente FROM produccion_ordenes o LEFT JOIN clientes cl ON cl.id = o.cliente_id WHERE o.numero = $n",
                ("$n", long.Parse(m.Groups[1].Value, Inv))).FirstOrDefault();
            if (op != null)
                return new Lectura(LOrden, Convert.ToInt64(op["id"]), $"Orden de producción N° {op["numero"]}",
                    new[] { "Cliente: " + (Convert.ToString(op["cliente"]) is { Length: > 0 } cl ? cl : "Local (stock propio)"),
                            "Estado: " + Convert.ToString(op["estado"])?.ToLowerInvariant() });
        }

        // An unknown code is returned with Alerta set, so it can be flagged rather than shown as
        // an empty result.
        return new Lectura("", 0, $"«{c}» no es un pallet, lote, producto ni orden conocido", Array.Empty<string>(), Alerta: true);
    }
}
