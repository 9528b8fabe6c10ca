using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace PrivoRix.Services;

/// <summary>
/// Lector de facturas electrónicas del SII (PDF).
///
/// Es directo y basado en reglas: el texto nominal del SII ya viene estructurado por secciones. Es
/// determinista: el mismo PDF da siempre el mismo resultado.
/// </summary>
public static class FacturaSiiParser
{
    /// <summary>Lee el PDF y devuelve su contenido nominal.</summary>
    public static FacturaSii Leer(string ruta)
    {
        return Leer(File.ReadAllBytes(ruta));
    }

    public static FacturaSii Leer(byte[] pdf)
    {
        string texto;
        var lineas = ExtraerLineas(pdf, out texto);
        return Interpretar(texto, lineas);
    }

    /// <summary>Interpreta ya extraído el texto nominal (las líneas llegan aparte, posicionadas).</summary>
    public static FacturaSii Interpretar(string texto, List<FacturaSiiParser.Linea> lineas)
    {
        return new FacturaSii
        {
            Texto = texto,
            RutEmisor = RutEmisor(texto),
            RutCliente = RutCliente(texto),
            NombreCliente = NombreCliente(texto),
            DireccionCliente = Campo(texto, "DIRECCION"),
            GiroCliente = Campo(texto, "GIRO"),
            Folio = Folio(texto),
            Items = Detalle(texto, lineas)
        };
    }

    // ---- 1) Extracción del texto nominal del PDF ----

    /// <summary>
    /// Extrae líneas con posición (PdfPig), ordena los fragmentos en orden visual y reconstruye el texto.
    /// Los fragmentos vacíos se descartan.
    /// </summary>
    public static List<FacturaSiiParser.Linea> ExtraerLineas(byte[] pdf, out string texto)
    {
        var lineasOut = new List<FacturaSiiParser.Linea>();
        var textoBuilder = new StringBuilder();

        using var doc = PdfDocument.Open(pdf);
        foreach (var page in doc.GetPages())
        {
            var fragmentosRaw = Fragmentos(page);
            var items = fragmentosRaw.Where(f => f.Str.Trim().Length > 0).ToList();
            if (items.Count == 0) continue;

            // ORDEN POR MERGE SORT: PdfPig entrega los fragmentos en el orden en que los encuentra en el
            // contenido (a veces no en orden visual); leerlos sin ordenar mezclaba columnas.
            items = OrdenarComoWeb(items);

            var lineasPagina = new List<FacturaSiiParser.Linea>();
            // This is safe because items is non-empty here. The first line takes the Y of the
            // topmost fragment.
            var actual = new FacturaSiiParser.Linea { Y = items[0].Y };
            foreach (var it in items)
            {
                // Misma línea mientras la Y no difiera en más de 3pt.
                if (Math.Abs(it.Y - actual.Y) > 3)
                {
                    lineasPagina.Add(actual);
                    actual = new FacturaSiiParser.Linea { Y = it.Y };
                }
                actual.Tokens.Add(new FacturaSiiParser.Token(it.X, it.Str));
            }
            lineasPagina.Add(actual);

            lineasOut.AddRange(lineasPagina);
            // Lines are joined with '\n' and each page ends with '\n'. The field readers split on
            // that character, so each visual line becomes one entry.
            textoBuilder.Append(string.Join("\n",
                lineasPagina.Select(l => l.Texto))).Append('\n');
        }
        texto = textoBuilder.ToString();
        return lineasOut;
    }

    /// <summary>
    /// Fragmentos de texto con su posición. Se juntan carácter a carácter: una letra empieza un fragmento
    /// nuevo si cambia de línea o si queda lejos de la anterior (más de medio punto de tamaño); una
    /// separación menor pero mayor a 0,15·tamaño mete un espacio, así los nombres de producto no se pegan.
    /// Los espacios que el PDF pinta con letras propias se conservan.
    /// </summary>
    private static List<Fragmento> Fragmentos(Page pagina)
    {
        var salida = new List<Fragmento>();
        System.Text.StringBuilder? actual = null;
        double iX = 0, iY = 0;
        UglyToad.PdfPig.Content.Letter? prev = null;

        foreach (var l in pagina.Letters)
        {
            bool nuevo = prev == null;
            if (prev != null)
            {
                // The size floor of 1 keeps the gap thresholds meaningful when a letter reports a
                // point size of 0.
                double tam = Math.Max(1, Math.Max(prev.PointSize, l.PointSize));
                double dy = Math.Abs(l.StartBaseLine.Y - prev.StartBaseLine.Y);   // diferencia vertical entre letras
                double dx = l.StartBaseLine.X - prev.EndBaseLine.X;                // gap entre letras
                // A vertical shift over 0.5pt, or a horizontal jump of more than half a letter
                // size in either direction, closes the fragment. At size 10, a gap of 5.1pt splits
                // the text, while a gap of 2pt only adds a space (it is above 1.5).
                if (dy > 0.5 || dx > tam * 0.5 || dx < -tam * 0.5)
                    nuevo = true;  // cambio de línea o salto grande
                else if (dx > tam * 0.15 && l.Value != " " && actual!.Length > 0 && actual[actual.Length - 1] != ' ')
                    actual!.Append(' ');  // gap real entre letras partidas pero con espacio visual
            }
            if (nuevo)
            {
                if (actual != null)
                    salida.Add(new FacturaSiiParser.Fragmento(iX, iY, actual.ToString()));
                actual = new System.Text.StringBuilder();
                iX = l.StartBaseLine.X;
                iY = l.StartBaseLine.Y;
            }
            actual!.Append(l.Value);
            prev = l;
        }
        if (actual != null)
            salida.Add(new FacturaSiiParser.Fragmento(iX, iY, actual.ToString()));
        return salida;
    }

    /// <summary>
    /// Merge sort ESTABLE. Orden: de ARRIBA hacia ABAJO (misma línea si la Y difiere en 3pt o menos) y, en
    /// la misma línea, IZQUIERDA a derecha. Se porta el algoritmo para que el orden coincida exactamente
    /// con el de la web, en vez de usar el OrderBy de LINQ.
    /// </summary>
    private static List<FacturaSiiParser.Fragmento> OrdenarComoWeb(List<FacturaSiiParser.Fragmento> items)
    {
        int Cmp(FacturaSiiParser.Fragmento j, FacturaSiiParser.Fragmento k)
        {
            // PDF Y grows upward, so a larger Y sorts first. Two fragments within 3pt count as the
            // same line and are ordered by X. Example: Y 700.0 and 698.5 are one line, while 700
            // comes before 690.
            if (Math.Abs(j.Y - k.Y) > 3) return k.Y.CompareTo(j.Y);  // Y de PDF: mayor = arriba en el papel
            return j.X.CompareTo(k.X);
        }

        var a = items.ToArray();
        var b = new FacturaSiiParser.Fragmento[a.Length];
        // This is a bottom-up merge sort. The run width c doubles each pass (1, 2, 4…), and the
        // arrays are swapped after each pass, so `a` always holds the latest merged result.
        for (int c = 1; c < a.Length; c *= 2)
        {
            for (int d = 0; d < a.Length; d += 2 * c)
            {
                // e and f are clamped to the array length, so the last run of a pass may be short
                // or empty. With 5 items and c=2, the runs are [0,2), [2,4) and [4,5).
                int e = Math.Min(d + c, a.Length), f = Math.Min(d + 2 * c, a.Length);
                int g = d, h = e, i = d;
                // The right item is taken only when it is strictly smaller, so equal items keep
                // their input order. That stability is what makes the output match the web order.
                while (g < e && h < f) // ante empate toma el de la izquierda: preserva el orden de aparición.
                    b[i++] = Cmp(a[h], a[g]) < 0 ? a[h++] : a[g++];
                while (g < e) b[i++] = a[g++];
                while (h < f) b[i++] = a[h++];
            }
            (a, b) = (b, a);
        }
        return a.ToList();
    }

    // ---- 2) Partes del formato del SII ----

    private static string[] Lineas(string texto) => texto.Split('\n');

    private static string QuitarPrimera(string s, string buscar)
    {
        var i = s.IndexOf(buscar, StringComparison.Ordinal);
        return i < 0 ? s : s.Remove(i, buscar.Length);
    }

    private static string SinEspaciosNiPuntos(string s) =>
        Regex.Replace(s, @"[\s.]", "");

    public static string RutEmisor(string texto)
    {
        foreach (var ln in Lineas(texto))
        {
            var t = ln.Trim();
            // The issuer's RUT is searched only above the customer block. Once "SEÑOR" appears,
            // any RUT belongs to the customer.
            if (t.Contains("SEÑOR")) break;
            if (t.Contains("R.U.T.:") || t.Contains("R.U.T:"))
            {
                // Both label forms are removed before dots and spaces are stripped. "R.U.T.:
                // 76.123.456-7" becomes "76123456-7".
                var r = SinEspaciosNiPuntos(QuitarPrimera(QuitarPrimera(t, "R.U.T.:"), "R.U.T:").Trim());
                if (r.Length > 0) return r;
            }
        }
        return "";
    }

    public static string RutCliente(string texto)
    {
        bool desdeSr = false;
        foreach (var ln in Lineas(texto))
        {
            var t = ln.Trim();
            if (t.Contains("SEÑOR(ES):") || t.Contains("SEÑOR (ES):") || t.Contains("SEÑORES:"))
                desdeSr = true;
            else if (desdeSr && (t.Contains("R.U.T.:") || t.Contains("RUT:") || t.Contains("R.U.T:")))
                return SinEspaciosNiPuntos(
                    QuitarPrimera(QuitarPrimera(QuitarPrimera(t, "R.U.T.:"), "RUT:"), "R.U.T:").Trim());
        }
        return "";
    }

    public static string NombreCliente(string texto)
    {
        var ls = Lineas(texto);
        for (int i = 0; i < ls.Length; i++)
        {
            var t = ls[i].Trim();
            if (t.Contains("SEÑOR(ES):") || t.Contains("SEÑOR (ES):") || t.Contains("SEÑORES:"))
            {
                // The value is rejoined with ':', so colons inside a name survive. An empty value
                // falls back to the next line unless that line is the RUT.
                var v = string.Join(":", t.Split(':').Skip(1)).Trim();
                if (v.Length > 0) return v;
                if (i + 1 < ls.Length)
                {
                    var sig = ls[i + 1].Trim();
                    if (sig.Length > 0 && !sig.Contains("R.U.T")) return sig;
                }
            }
        }
        return "";
    }

    public static string Campo(string texto, string campo)
    {
        var ls = Lineas(texto);
        bool desdeSr = false;
        string objetivo = campo.ToUpperInvariant();
        for (int i = 0; i < ls.Length; i++)
        {
            var t = ls[i].Trim();
            if (t.Contains("SEÑOR(ES):") || t.Contains("SEÑOR (ES):") || t.Contains("SEÑORES:"))
            {
                desdeSr = true;
                continue;
            }
            // The customer block ends at the detail table header, so fields are never read from
            // item rows.
            if (desdeSr && (t.Contains("Codigo") || t.Contains("Cantidad"))) break;
            if (!desdeSr) continue;

            string cabeza = t.ToUpperInvariant();
            if (!(cabeza.StartsWith(objetivo + ":", StringComparison.Ordinal)
                || cabeza.StartsWith(objetivo + " :", StringComparison.Ordinal)))
                continue;
            var v = string.Join(":", t.Split(':').Skip(1)).Trim();
            if (v.Length > 0) return v;
            if (i + 1 < ls.Length)
            {
                var sig = ls[i + 1].Trim();
                // The next line is used only if it has no ':'. Otherwise it is another label, not
                // this field's value.
                if (sig.Length > 0 && !sig.Contains(':')) return sig;
            }
        }
        return "";
    }

    public static string Folio(string texto)
    {
        foreach (var ln in Lineas(texto))
        {
            // The first "N°" or "Nº" followed by digits on any line is taken as the folio number.
            var m = Regex.Match(ln, @"N[°º]\s*(\d+)");
            if (m.Success) return m.Groups[1].Value;
        }
        return "";
    }

    /// <summary>
    /// Detalle del cuerpo. PRIMERO por columnas: la tabla del SII reparte cada token de la fila por la X de
    /// su COLUMNA: CODIGO &lt; DESCRIPCION &lt; CANTIDAD &lt; PRECIO. Si no se puede, cae al método de filas.
    /// </summary>
    public static List<ItemFacturaSii> Detalle(string texto, List<FacturaSiiParser.Linea> lineas)
    {
        var porCols = DetallePorColumnas(lineas);
        if (porCols != null && porCols.Count > 0) return porCols;
        return DetallePorFilas(texto);
    }

    private static List<ItemFacturaSii> DetallePorFilas(string texto)
    {
        var ls = Lineas(texto).Select(l => l.Trim()).ToList();
        int inicio = -1;
        for (int i = 0; i < ls.Count; i++)
        {
            string u = ls[i].ToUpperInvariant().Trim();
            // The header may arrive as one line containing both words, or as a lone "CODIGO".
            // Items start on the line after it.
            if ((u.Contains("CODIGO") && u.Contains("DESCRIPCION")) || u == "CODIGO" || u == "CODIGO:")
            {
                inicio = i + 1;
                break;
            }
        }
        if (inicio < 0) return new List<ItemFacturaSii>();

        var buffer = new List<string>();
        for (int i = inicio; i < ls.Count; i++)
        {
            var s = ls[i];
            // The detail ends at the payment, net amount or stamp section.
            if (s.Contains("Forma de Pago") || s.Contains("MONTO NETO") || s.Contains("Timbre")) break;
            buffer.Add(s);
        }

        var marcadoresCol = new HashSet<string> {
            "CANTIDAD", "PRECIO", "VALOR", "DESCRIPCION", "CODIGO", "%IMPTO", "%DESC.", "ADIC.*"
        };
        var items = new List<ItemFacturaSii>();
        string desc = "";
        string descCorta = "";
        var numeros = new List<double>();

        foreach (var s in buffer)
        {
            if (s.Length == 0) continue;
            string u = s.ToUpperInvariant().Trim();
            if (marcadoresCol.Contains(u) || u.StartsWith('%') ||
                u.StartsWith("ADIC", StringComparison.Ordinal) || s == "-") continue;

            // The same thousands and decimal rule as NumeroCL applies. The regex on the next line
            // still requires the whole line to be digits, dots or commas, so a line holding
            // several numbers goes to NumerosDelFinal.
            double n = ParseFloatJs(ReemplazarPrimeraComa(s.Replace(".", "")).Trim());
            bool soloNumero = !double.IsNaN(n) && n > 0 && Regex.IsMatch(s.Trim(), @"^[\d.,]+$");
            if (soloNumero)
            {
                numeros.Add(n);
                // In the row method, quantity and price may come on separate lines. The second
                // standalone number closes the item, using the pending description.
                if (numeros.Count >= 2)
                {
                    string d = desc.Length > 0 ? desc : "Producto importado";
                    items.Add(new ItemFacturaSii
                    {
                        Descripcion = d,
                        DescripcionCorta = descCorta.Length > 0 ? descCorta : d,
                        Cantidad = numeros[0],
                        Precio = numeros[1]
                    });
                    desc = descCorta = "";
                    numeros.Clear();
                }
            }
            else
            {
                var numsLinea = NumerosDelFinal(s);
                if (numsLinea.Count >= 2)
                {
                    string descLinea = DescripcionAntesDeNumeros(s);
                    string d = desc.Length > 0 ? desc + " " + descLinea : descLinea;
                    string dCorta = descCorta.Length > 0 ? descCorta : descLinea;
                    items.Add(new ItemFacturaSii
                    {
                        Descripcion = d.Length > 0 ? d : "Producto importado",
                        DescripcionCorta = dCorta.Length > 0 ? dCorta : "Producto importado",
                        Cantidad = numsLinea[0],
                        Precio = numsLinea[1]
                    });
                    desc = descCorta = "";
                    numeros.Clear();
                    continue;
                }

                // A text line after a lone number discards that number, so a stray number never
                // pairs with a later one.
                if (numeros.Count > 0) numeros.Clear();
                if (desc.Length == 0)
                {
                    desc = s;
                    descCorta = s;
                }
                else
                {
                    desc += " " + s;
                }
            }
        }

        return items.Select(ValidarItem).ToList();
    }

    // ===================== HELPERS NUMERICOS =====================
    private static string ReemplazarPrimeraComa(string s)
    {
        int idx = s.IndexOf(',');
        return idx < 0 ? s : s[..idx] + "." + s[(idx + 1)..];
    }

    /// <summary>
    /// The tolerance is the larger of 1 or 0.5% of the value. For v=10000 the product may be off by
    /// 50; for v=100 it may be off by 1.
    /// </summary>
    private static bool Cuadra(double q, double p, double v) =>
        Math.Abs(q * p - v) <= Math.Max(1, Math.Abs(v) * 0.005);

    // ---- 3b) Detalle por COLUMNAS ----

    /// <summary>
    /// La tabla del SII reparte cada token de la línea en su COLUMNA por la posición X de la cabecera:
    /// CODIGO &lt; DESCRIPCION &lt; CANTIDAD &lt; PRECIO. Devuelve null si la página no trae esa cabecera
    /// o le faltan las columnas de cantidad y precio (cae al método de filas).
    /// </summary>
    public static List<ItemFacturaSii> DetallePorColumnas(List<FacturaSiiParser.Linea> lineas)
    {
        if (lineas.Count == 0) return null;

        int idxHeader = -1;
        FacturaSiiParser.Linea header = null;
        for (int i = 0; i < lineas.Count; i++)
        {
            string up = lineas[i].Texto.ToUpperInvariant();
            if (up.Contains("CODIGO") && up.Contains("DESCRIPCION") &&
                (up.Contains("CANTIDAD") || up.Contains("PRECIO")))
            {
                idxHeader = i; header = lineas[i];
                break;
            }
        }
        if (header == null) return null;

        var col = new Dictionary<string, double>();
        foreach (var tk in header.Tokens)
        {
            string t = tk.Str.ToUpperInvariant().Trim();
            if (t == "CODIGO") col["codigo"] = tk.X;
            else if (t == "DESCRIPCION" || t == "DESCRIPCIÓN") col["descripcion"] = tk.X;
            else if (t == "CANTIDAD") col["cantidad"] = tk.X;
            else if (t == "PRECIO") col["precio"] = tk.X;
            else if (t == "VALOR" || t == "VALOR." || t == "MONTO") col["valor"] = tk.X;
        }

        // An X of 0 is treated the same as a missing column. Without both cantidad and precio, the
        // caller falls back to the row method.
        if (!col.TryGetValue("cantidad", out var qX) || qX == 0 ||
            !col.TryGetValue("precio", out var pX) || pX == 0)
            return null;

        var orden = col.OrderBy(kv => kv.Value).ToList();
        var bandas = new List<(string key, double lo, double hi)>();
        for (int k = 0; k < orden.Count; k++)
        {
            double x = orden[k].Value;
            double menor = k > 0 ? orden[k - 1].Value : double.NegativeInfinity;
            double mayor = k < orden.Count - 1 ? orden[k + 1].Value : double.PositiveInfinity;
            // Each column owns the X range between the midpoints to its neighbours, and the outer
            // columns extend to infinity. With codigo=50, descripcion=120 and cantidad=300,
            // descripcion covers [85, 210).
            bandas.Add((orden[k].Key, (menor + x) / 2, (mayor + x) / 2));
        }

        var items = new List<ItemFacturaSii>();
        var corte = new Regex(
            @"Forma de Pago|MONTO NETO|Timbre|TOTAL|I\.V\.A\.",
            RegexOptions.IgnoreCase);
        for (int i = idxHeader + 1; i < lineas.Count; i++)
        {
            var ln = lineas[i];
            if (corte.IsMatch(ln.Texto)) break;
            if (ln.Tokens.Count == 0) continue;

            var por = new Dictionary<string, List<string>> {
                ["codigo"] = new(), ["descripcion"] = new(), ["cantidad"] = new(),
                ["precio"] = new(), ["valor"] = new()
            };
            foreach (var tk in ln.Tokens)
                foreach (var (clave, lo, hi) in bandas)
                    if (tk.X >= lo && tk.X < hi)
                    {
                        por[clave].Add(tk.Str);
                        break;
                    }

            string desc = string.Join(" ", por["descripcion"]);
            string nombre = (desc.Length > 0 ? desc : string.Join(" ", por["codigo"])).Trim();
            // Numeric columns are joined without spaces, so a number split across fragments ("1.2"
            // and "50") becomes "1.250" again.
            string cant = string.Join("", por["cantidad"]).Trim();
            string precio = string.Join("", por["precio"]).Trim();
            string valor = string.Join("", por["valor"]).Trim();

            if (cant.Length == 0 || precio.Length == 0) continue;
            double q = NumeroCL(cant), p = NumeroCL(precio);
            double? v = valor.Length > 0 ? NumeroCL(valor) : null;
            // When there is no value, or quantity × price does not match it, the row's trailing
            // "qty [unit] price value" is tried instead. It replaces the column reading only if
            // all three numbers are positive and consistent.
            if (!v.HasValue || q == 0 || p == 0 || !Cuadra(q, p, v.Value))
            {
                var mFin = FinalDeLinea.Match(ln.Texto);
                if (mFin.Success)
                {
                    double q2 = NumeroCL(mFin.Groups["q"].Value);
                    double p2 = NumeroCL(mFin.Groups["p"].Value);
                    double v2 = NumeroCL(mFin.Groups["v"].Value);
                    if (q2 > 0 && p2 > 0 && v2 > 0 && Cuadra(q2, p2, v2))
                    {
                        q = q2;
                        p = p2;
                        v = v2;
                    }
                }
            }
            // Rows whose quantity or price still parse to 0 are skipped; these are usually
            // continuation or label lines.
            if (q == 0 || p == 0) continue;

            items.Add(ValidarItem(new ItemFacturaSii
            {
                Descripcion = nombre.Length > 0 ? nombre : "Producto importado",
                DescripcionCorta = nombre.Length > 0 ? nombre : "Producto importado",
                Codigo = desc.Length > 0 ? string.Join(" ", por["codigo"]).Trim() : "",
                Cantidad = q,
                Precio = p,
                Valor = v
            }));
        }
        return items;
    }

    public static double NumeroCL(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        // Whitespace and every dot are removed, and then the first comma becomes the decimal
        // point. "1.234,5" becomes "1234,5" and then 1234.5.
        double v = ParseFloatJs(ReemplazarPrimeraComa(Regex.Replace(s, @"\s", "").Replace(".", "")));
        // Unparseable text returns 0, which the callers treat as "no number".
        return double.IsNaN(v) ? 0 : v;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static double ParseFloatJs(string s)
    {
        // Only the leading numeric prefix is read, like JavaScript's parseFloat. "12abc" gives 12,
        // and "abc" gives NaN.
        var m = Regex.Match(s.TrimStart(), @"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");
        if (!m.Success || !double.TryParse(m.Value, NumberStyles.Float, Inv, out var v))
            return double.NaN;
        return v;
    }

    public static ItemFacturaSii ValidarItem(ItemFacturaSii it)
    {
        // Items without a value, or with a zero field, keep whatever warning state they already
        // had.
        if (it.Valor is { } v && v != 0 && it.Cantidad != 0 && it.Precio != 0)
        {
            double quePrecio = it.Cantidad * it.Precio;
            double dif = Math.Abs(quePrecio - v);
            // Validation here allows 2%, which is looser than the 0.5% used to choose between
            // readings. For v=10000, a difference of up to 200 passes without a warning.
            double tol = Math.Max(v * 0.02, 1);
            if (dif > tol)
            {
                it.HayAviso = true;
                it.Aviso = $"qty × precio ≠ valor ({Math.Round(quePrecio, MidpointRounding.AwayFromZero)} " +
                    $"vs {Math.Round(v, MidpointRounding.AwayFromZero)})";
            }
            else
            {
                it.HayAviso = false;
                it.Aviso = "";
            }
        }
        return it;
    }

    private static bool TokenNumerico(string t) =>
        Regex.IsMatch(t, @"^[\d.,]+$") && Regex.IsMatch(t, @"\d");

    private static List<double> NumerosDelFinal(string linea)
    {
        var toks = Regex.Split(linea, @"\s+").Where(t => t.Length > 0).ToList();
        var nums = new List<double>();
        int i = toks.Count - 1;
        for (; i >= 0; i--)
        {
            var t = toks[i];
            if (!TokenNumerico(t)) break;
            double v = ParseFloatJs(ReemplazarPrimeraComa(t.Replace(".", "")));
            // The scan stops at the first non-numeric or non-positive token from the right, so
            // only a contiguous numeric tail counts.
            if (double.IsNaN(v) || v <= 0) break;
            nums.Insert(0, v);
        }
        if (nums.Count < 2) return new List<double>();
        // With three or more trailing numbers, only the first two are kept as quantity and price.
        // In "Tornillo 10 250 2.500", that gives 10 and 250.
        if (nums.Count >= 3) return new List<double> { nums[0], nums[1] };
        return nums;
    }

    private static string DescripcionAntesDeNumeros(string linea)
    {
        var toks = Regex.Split(linea, @"\s+").Where(t => t.Length > 0).ToList();
        var desc = new List<string>();
        foreach (var t in toks)
        {
            if (TokenNumerico(t)) break;
            if (t != "-") desc.Add(t);
        }
        return string.Join(" ", desc);
    }

    // ---- 5) Ranking de productos SII → local (tokens, match por todas las palabras) ----

    /// <summary>Normaliza un nombre en tokens: minúsculas, sin tildes, sin vacíos ni stopwords.</summary>
    public static List<string> Tokenizar(string texto)
    {
        // Equivalente a normalize('NFD').replace(/[\u0300-\u036f]/g,'').toLowerCase().split(/\s+/)
        // .map(t => t.replace(/[^A-Za-z0-9_]/g,'')).filter(t => t && !stop.has(t)).
        var sb = new StringBuilder();
        foreach (char c in (texto ?? "").Normalize(NormalizationForm.FormD))
            if (c < '\u0300' || c > '\u036f') sb.Append(c);
        string[] crudos = Regex.Split(sb.ToString().ToLowerInvariant(), @"\s+");
        var t1 = new List<string>();
        foreach (var raw in crudos)
        {
            // Anything outside ASCII letters, digits and '_' is dropped, so "ñ" does not survive;
            // it decomposes to "n" plus a combining mark, which the step above already removed.
            var limpio = Regex.Replace(raw, @"[^A-Za-z0-9_]", "");
            if (limpio.Length > 0 && !Vacias.Contains(limpio)) t1.Add(limpio);
        }
        return t1;
    }

    // Stopwords del JS.
    private static readonly HashSet<string> Vacias = new HashSet<string> {
        "de", "del", "la", "las", "los", "el", "en", "para", "con", "por", "y", "a", "un", "una"
    };

    public static List<(ProductoSii prod, double score)> Rankear(
        string consulta, IEnumerable<ProductoSii> productos, int limite)
    {
        var qTokens = new HashSet<string>(Tokenizar(consulta));
        var res = new List<(ProductoSii prod, double score)>();
        // An empty query, or one made only of stopwords, returns no results.
        if (qTokens.Count == 0) return res;

        // sigQ is the query's distinct tokens concatenated without spaces. It is used only when no
        // word matches, as a substring of the product code.
        string sigQ = string.Concat(Tokenizar(consulta).Distinct());

        foreach (var p in productos)
        {
            var nTokens = new HashSet<string>(Tokenizar(p.Nombre));
            if (nTokens.Count == 0) continue;

            int hits = qTokens.Count(qt => nTokens.Contains(qt));
            if (hits == 0)
            {
                // Fallback: coincidencia por código contenido en la firma (JS: includes sobre firma).
                if ((p.Codigo ?? "").ToLowerInvariant().Contains(sigQ))
                    res.Add((p, 1.0));
                continue;
            }

            double cob = (double)hits / qTokens.Count;
            bool todas = (hits == qTokens.Count);
            // The overlap penalises differences in token count, by at most 0.5. For 2 query tokens
            // and 3 name tokens, overlap = 1 − 1/6 ≈ 0.833.
            double solap = 1.0 - Math.Abs(nTokens.Count - qTokens.Count)
                / ((double)Math.Max(nTokens.Count, qTokens.Count) * 2);
            // Coverage weighs 0.7, overlap 0.2, and matching every query word adds 0.1. In the
            // example above, the score is 0.7 + 0.167 + 0.1 ≈ 0.967. A code-only match scores
            // exactly 1.0.
            double score = cob * 0.7 + solap * 0.2 + (todas ? 0.1 : 0);
            res.Add((p, score));
        }

        // The original position is kept as the tie-breaker, so equal scores stay in input order
        // before taking the limit.
        return res
            .Select((r, i) => (r, i))
            .OrderByDescending(x => x.r.score)
            .ThenBy(x => x.i) // estable como Array.sort() del JS ante empates
            .Select(x => x.r)
            .Take(limite)
            .ToList();
    }

    /// <summary>RUT sin puntos ni espacios, en mayúsculas.</summary>
    public static string RutLimpio(string rut)
    {
        // A null input returns an empty string.
        return Regex.Replace(rut ?? "", @"[\s.]", "").Trim().ToUpperInvariant();
    }

    // ============================================================================
    //  Tipos
    // ============================================================================

    // Lo único que hace falta es el X de cada fragmento (para partir en columnas); la línea conserva el
    // texto y los tokens con su posición.
    public sealed record Token(double X, string Str);

    public sealed class Linea
    {
        public double Y { get; init; }
        public List<Token> Tokens { get; } = new();

        /// <summary>El texto de la línea: sus fragmentos en orden visual, separados por espacio.</summary>
        public string Texto => string.Join(" ", Tokens.Select(t => t.Str));
    }

    /// <summary>Un fragmento ya ordenado, con su punto de inicio.</summary>
    private sealed record Fragmento(double X, double Y, string Str);

    /// <summary>
    /// The lookbehind stops q from starting in the middle of a number or word. An optional unit of
    /// up to six letters may sit between quantity and price, and the value must end the line.
    /// </summary>
    private static readonly Regex FinalDeLinea = new(
        @"(?<![\w.,-])"
        + @"(?<q>\d{1,3}(?:\.\d{3})*(?:,\d+)?|\d+(?:,\d+)?)"
        + @"\s+(?:[A-Za-zÁÉÍÓÚáéíóú]{1,6}\.?\s+)?"
        + @"(?<p>\d{1,3}(?:\.\d{3})*(?:,\d+)?|\d+(?:,\d+)?)"
        + @"\s+(?<v>\d{1,3}(?:\.\d{3})*(?:,\d+)?|\d+(?:,\d+)?)\s*$",
        RegexOptions.Compiled);
}
