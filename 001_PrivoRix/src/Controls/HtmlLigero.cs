using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PrivoRix.Controls;

/// <summary>
/// Lector de HTML muy ligero. El texto que escribe el usuario trae elementos no cerrados,
/// atributos sin entrecomillar y un marcado generado por editores como Quill, que
/// envuelve cada párrafo en una etiqueta &lt;p&gt; y repite los estilos en el atributo
/// <c>style</c>, así que un parser estricto no sirve.
///
/// Este lector recorre las etiquetas una a una sin validar anidamientos y entiende las
/// dos formas de marcar formato que usa Quill: la etiqueta suelta (<c>&lt;strong&gt;</c>)
/// y el estilo escrito o de clase CSS (<c>&lt;span style=&quot;font-weight: bold;&quot;&gt;</c>).
///
/// No es un navegador: solo reconoce negritas, cursivas, subrayado, tachado, color,
/// tamaño, enlaces, viñetas, citas y tablas.
/// </summary>
public static class HtmlLigero
{
    private const RegexOptions Op =
        RegexOptions.IgnoreCase | RegexOptions.Compiled;

    // Un script o un estilo guardados por despiste no son texto.
    private static readonly Regex RxScript = new(
        @"<\s*(script|style)\b[^>]*>.*?<\s*/\s*\1\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    // Una etiqueta cualquiera, de apertura, de cierre o suelta.
    private static readonly Regex RxEtiqueta = new(@"<[^>]*>", RegexOptions.Compiled);

    // Quien escribe el texto a veces escapa los caracteres del marcado (&lt;cite&gt;) para
    // enseñarlos literalmente. Quitar el escape habría hecho interpretarlos como formato.
    private static readonly Regex RxEsHtml = new(
        @"<\s*/?\s*[a-zA-Z][^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RxNombre = new(
        @"^<\s*(/?)\s*([a-zA-Z][a-zA-Z0-9]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RxEspacios =
        new(@"\s+", RegexOptions.Compiled);

    // El color dentro del atributo style («color: red;font-weight: bold»).
    // background-color es el color de resaltado, no el del texto.
    private static readonly Regex RxColor = new(
        @"(?<!-)\bcolor\s*:\s*([^;""']+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxAlineacion = new(
        @"text-align\s*:\s*([a-z]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RxNegritaEstilo = new(
        @"font-weight\s*:\s*(bold|[6-9]00)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxCursivaEstilo = new(
        @"font-style\s*:\s*italic", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxSubrayadoEstilo = new(
        @"text-decoration[^:]*:\s*[^;]*underline", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxTachadoEstilo = new(
        @"text-decoration[^:]*:\s*[^;]*line-through", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Sangría y alineación como clase CSS; así las escribe Quill.
    private static readonly Regex RxIndent =
        new(@"ql-indent-(\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxAlineaClase =
        new(@"ql-align-([a-z]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // El tamaño: las tres clases de Quill y el font-size escrito en el estilo.
    private static readonly Regex RxTamanoClase = new(
        @"ql-size-(small|large|huge)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxTamanoEstilo = new(
        @"font-size\s*:\s*([\d.]+)\s*(px|pt|em|rem|%)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly string[] Vinetas = { "•", "◦", "▪" };

    /// <summary>
    /// ¿El texto contiene al menos una etiqueta HTML de las que sabe leer?
    /// </summary>
    public static bool PareceHtml(string? texto)
        => !string.IsNullOrWhiteSpace(texto) && RxEsHtml.IsMatch(texto);

    /// <summary>
    /// Convierte HTML suelto en bloques de texto con formato.
    /// </summary>
    public static IReadOnlyList<BloqueHtml> Analizar(string? html)
    {
        var bloques = new List<BloqueHtml>();
        if (string.IsNullOrWhiteSpace(html)) return bloques;

        var texto = html.Replace("\r\n", "\n").Replace('\r', '\n');

        // Text with no recognised tag is read line by line as plain text. Entities are still
        // decoded, and blank lines are kept except at the start and the end.
        if (!RxEsHtml.IsMatch(texto))
        {
            foreach (var linea in texto.Split('\n'))
                bloques.Add(new BloqueHtml { Tipo = "texto", Trozos = { new TrozoHtml { Texto = Decodificar(linea).TrimEnd() } } });

            while (bloques.Count > 0 && bloques[0].Texto.Trim().Length == 0) bloques.RemoveAt(0);
            while (bloques.Count > 0 && bloques[^1].Texto.Trim().Length == 0) bloques.RemoveAt(bloques.Count - 1);
            return bloques;
        }

        // Scripts and styles are removed before the tags are walked, so their contents never
        // become text.
        texto = RxScript.Replace(texto, "");

        int neg = 0, cur = 0, sub = 0, tac = 0, cita = 0;
        var colores = new List<string>();
        var tamanos = new List<string>();
        var enlaces = new List<string>();
        var celdas = new List<TrozoHtml>();
        var listas = new List<Lista>();
        var tablas = new List<TablaAbierta>();
        var enCelda = false;
        var celdaEncabezado = false;
        int contadorTabla = 0;

        var alineaciones = new List<string>();
        var actual = new BloqueHtml();

        void Sellar(BloqueHtml b)
        {
            // Blocks are tagged with a table position only inside a cell of the innermost open
            // table. Fila and Columna are clamped to 0 because they start at -1.
            if (!enCelda || tablas.Count == 0) return;
            var tabla = tablas[^1];
            b.Tabla = tabla.Id;
            b.Fila = Math.Max(0, tabla.Fila);
            b.Columna = Math.Max(0, tabla.Columna);
            b.Encabezado = celdaEncabezado;
        }

        string AlinContenedor()
        {
            for (int i = alineaciones.Count - 1; i >= 0; i--)
                if (alineaciones[i].Length > 0) return alineaciones[i];
            return "";
        }

        void Cerrar()
        {
            if (!actual.Vacio) bloques.Add(actual);
            // The next block inherits the nearest alignment set by a container, and it becomes a
            // quote while a blockquote is open.
            actual = new BloqueHtml { Alineacion = AlinContenedor() };
            if (cita > 0) actual.Tipo = "cita";
            Sellar(actual);
        }

        void AgregarTexto(string crudo)
        {
            // El texto entre etiquetas siempre es un solo espacio; si no se comprime,
            // un salto de línea del código fuente aparece en el texto.
            var limpio = RxEspacios.Replace(crudo, " ");
            if (limpio.Length == 0) return;
            // Leading spaces are dropped only at the start of a block, so a space between two
            // formatted runs survives.
            if (actual.Trozos.Count == 0) limpio = limpio.TrimStart(' ');
            if (limpio.Length == 0) return;

            actual.Trozos.Add(new TrozoHtml
            {
                Texto = Decodificar(limpio),
                Negrita = neg > 0,
                Cursiva = cur > 0,
                Subrayado = sub > 0,
                Tachado = tac > 0,
                Enlace = enlaces.Count > 0 ? enlaces[^1] : "",
                Color = colores.Count > 0 ? colores[^1] : "",
                Tamano = tamanos.Count > 0 ? tamanos[^1] : ""
            });
        }

        void Abrir(string tipo, string etiqueta)
        {
            Cerrar();
            actual.Tipo = cita > 0 && tipo == "p" ? "cita" : tipo;
            var alin = AlineacionDe(etiqueta);
            if (alin.Length > 0) actual.Alineacion = alin;
            // A list item is indented by one level for each list it is nested in beyond the first.
            // For example, ql-indent-1 inside a second-level list gives 1 + 1 = 2.
            actual.Sangria = SangriaDe(etiqueta) + (tipo == "li" ? Math.Max(0, listas.Count - 1) : 0);
        }

        int pos = 0;
        foreach (Match m in RxEtiqueta.Matches(texto))
        {
            if (m.Index > pos) AgregarTexto(texto[pos..m.Index]);
            pos = m.Index + m.Length;

            var nm = RxNombre.Match(m.Value);
            // Things like comments, doctype or a loose < followed by a non-letter match as tags
            // but have no name. They are dropped, and the text around them is kept.
            if (!nm.Success) continue;

            var cierra = nm.Groups[1].Value == "/";
            var nombre = nm.Groups[2].Value.ToLowerInvariant();
            var etiqueta = m.Value;

            switch (nombre)
            {
                case "br":
                    // A closing /br is ignored; only an opening br adds a line break.
                    if (!cierra) actual.Trozos.Add(new TrozoHtml { Salto = true });
                    break;
                case "p" or "pre" or "figcaption":
                    // Dentro de una cita los párrafos no se pierden: siguen siendo cita.
                    if (cierra) Cerrar();
                    else Abrir("p", etiqueta);
                    break;
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    if (cierra) Cerrar();
                    else Abrir(nombre == "h5" || nombre == "h6" ? "h4" : nombre, etiqueta);
                    break;
                case "li":
                    if (cierra) Cerrar();
                    else
                    {
                        Abrir("li", etiqueta);
                        actual.Marca = MarcaDe(etiqueta, listas);
                    }
                    break;
                case "ul" or "ol":
                    Cerrar();
                    if (cierra)
                    {
                        // Extra closing tags are ignored, so unbalanced markup never empties a
                        // stack below zero.
                        if (listas.Count > 0) listas.RemoveAt(listas.Count - 1);
                        Quitar(alineaciones);
                    }
                    else
                    {
                        listas.Add(new Lista { Ordenada = nombre == "ol" });
                        alineaciones.Add(AlineacionDe(etiqueta));
                    }
                    break;
                case "blockquote":
                    // The quote depth never goes below zero, even with stray closing blockquote
                    // tags.
                    if (cierra) { Cerrar(); cita = Math.Max(0, cita - 1); Quitar(alineaciones); }
                    else { cita++; alineaciones.Add(AlineacionDe(etiqueta)); Abrir("cita", etiqueta); }
                    break;
                case "div" or "figure" or "main" or "article" or "section"
                        or "header" or "footer":
                    Cerrar();
                    if (cierra) Quitar(alineaciones);
                    else
                    {
                        alineaciones.Add(AlineacionDe(etiqueta));
                        actual.Alineacion = AlinContenedor();
                    }
                    break;

                // Tablas: cada celda es un bloque; se reconstruye la cuadrícula sin
                // más dependencias que los cierres de fila y de celda.
                case "table":
                    Cerrar();
                    if (cierra)
                    {
                        enCelda = false;
                        if (tablas.Count > 0) tablas.RemoveAt(tablas.Count - 1);
                        Quitar(alineaciones);
                    }
                    else
                    {
                        // Table ids run t1, t2 and so on within a single call, so separate tables,
                        // nested ones included, stay apart.
                        tablas.Add(new TablaAbierta { Id = "t" + (++contadorTabla).ToString(CultureInfo.InvariantCulture) });
                        alineaciones.Add(AlineacionDe(etiqueta));
                    }
                    // After table or /table a fresh block is started directly, not through Cerrar.
                    // Cerrar would stamp it with the cell of the enclosing table.
                    actual = new BloqueHtml { Alineacion = AlinContenedor() };
                    break;
                case "tr":
                    if (tablas.Count == 0)
                    {
                        // A tr outside any table behaves like a paragraph.
                        if (!cierra) Abrir("p", etiqueta);
                        else Cerrar();
                        break;
                    }
                    Cerrar();
                    // The end of a row, or the start of a new one, leaves cell mode. Text between
                    // cells is then not attributed to the previous cell.
                    enCelda = false;
                    actual.Tabla = "";
                    if (!cierra)
                    {
                        // A new row starts with column -1, so the first td or th raises it to 0.
                        tablas[^1].Fila++;
                        tablas[^1].Columna = -1;
                    }
                    break;
                case "td" or "th":
                    if (tablas.Count == 0)
                    {
                        // Without an open table, td and th become only a three-space separator
                        // inside the current paragraph, and only when it already has text.
                        if (cierra || actual.Trozos.Count <= 0) break;
                        actual.Trozos.Add(new TrozoHtml { Texto = "   " });
                        break;
                    }
                    if (cierra) { Cerrar(); enCelda = false; actual.Tabla = ""; break; }
                    // A cell with no tr before it lands on row 0 instead of -1.
                    if (tablas[^1].Fila < 0) tablas[^1].Fila = 0;
                    tablas[^1].Columna++;
                    // La posición de la celda se marca en el propio bloque al que pertenece:
                    // así una celda conserva su posición aunque tenga varios párrafos.
                    celdaEncabezado = nombre == "th";
                    enCelda = true;
                    Abrir("p", etiqueta);
                    // Abrir calls Sellar before enCelda is set, so the cell position has to be
                    // stamped again here.
                    Sellar(actual);
                    break;
                case "thead" or "tbody" or "tfoot":
                    Cerrar();
                    if (cierra) Quitar(alineaciones);
                    else { alineaciones.Add(AlineacionDe(etiqueta)); actual.Alineacion = AlinContenedor(); }
                    break;
                case "hr":
                    Cerrar();
                    bloques.Add(new BloqueHtml { Tipo = "linea" });
                    break;

                // Estilo de carácter por etiqueta suelta, con su equivalente de Quill.
                case "strong" or "b":
                    Mover(ref neg, cierra); break;
                case "em" or "i":
                    Mover(ref cur, cierra); break;
                case "u" or "ins":
                    Mover(ref sub, cierra); break;
                case "s" or "strike" or "del":
                    Mover(ref tac, cierra); break;

                // Estilo de carácter con pila: se conoce el valor previo al abrir la etiqueta.
                case "span" or "font" or "a":
                    // Opening and closing both go through the celdas stack, which here holds the
                    // format flags of each open span, font or a. It is not a stack of table cells.
                    if (cierra)
                    {
                        // Cerrar se hace contra el estilo guardado al abrir, no contra el
                        // que quede. Un mismo span puede llevar varios formatos a la vez
                        // («color: red;font-weight: bold») y restar uno por cada formato
                        // que tenga descuadraba el contador para el resto del documento.
                        if (celdas.Count > 0)
                        {
                            var previa = celdas[^1];
                            celdas.RemoveAt(celdas.Count - 1);
                            Mover(ref neg, true, previa.Negrita);
                            Mover(ref cur, true, previa.Cursiva);
                            Mover(ref sub, true, previa.Subrayado);
                            Mover(ref tac, true, previa.Tachado);
                        }
                        // Colours and sizes are popped for every span, font and a, because each of
                        // them pushed one entry when it opened. Links are popped only for a, the
                        // only tag that pushes one.
                        Quitar(colores); Quitar(tamanos);
                        if (nombre == "a") Quitar(enlaces);
                        break;
                    }
                    var formato = new TrozoHtml
                    {
                        Negrita = RxNegritaEstilo.IsMatch(etiqueta),
                        Cursiva = RxCursivaEstilo.IsMatch(etiqueta),
                        Subrayado = RxSubrayadoEstilo.IsMatch(etiqueta),
                        Tachado = RxTachadoEstilo.IsMatch(etiqueta)
                    };
                    celdas.Add(formato);
                    Mover(ref neg, false, formato.Negrita);
                    Mover(ref cur, false, formato.Cursiva);
                    Mover(ref sub, false, formato.Subrayado);
                    Mover(ref tac, false, formato.Tachado);
                    var color = ColorDe(etiqueta);
                    // An inline element with no colour of its own pushes the colour already in
                    // force. This way every opening pushes exactly one entry, and the pop on
                    // closing stays paired with it.
                    colores.Add(color.Length > 0 ? color : colores.Count > 0 ? colores[^1] : "");
                    var tamano = TamanoDe(etiqueta);
                    // Sizes follow the same rule as colours: one entry per opening, copying the
                    // current size when the tag sets none.
                    tamanos.Add(tamano.Length > 0 ? tamano : tamanos.Count > 0 ? tamanos[^1] : "");
                    if (nombre == "a") enlaces.Add(Atributo(etiqueta, "href"));
                    break;
            }
        }
        if (pos < texto.Length) AgregarTexto(texto[pos..]);
        Cerrar();

        // Trailing blocks with no text are dropped, but a horizontal rule or a table cell is kept.
        // A block is also kept while the block before it belongs to a table, so an empty last cell
        // does not shift the grid.
        while (bloques.Count > 0 && bloques[^1].Texto.Trim().Length == 0 && bloques[^1].Tipo != "linea"
               && bloques[^1].Tabla.Length == 0 && (bloques.Count <= 1 || bloques[^2].Tabla.Length == 0))
            bloques.RemoveAt(bloques.Count - 1);

        return bloques;
    }

    /// <summary>
    /// El mismo texto sin formato, con una marca para viñetas y números.
    /// </summary>
    public static string ATextoPlano(string? html)
    {
        var w = new StringBuilder();
        foreach (var b in Analizar(html))
        {
            if (b.Tipo == "linea") { w.Append('\n'); continue; }
            // A list marker is followed by one space before the item text.
            if (b.Marca.Length > 0) w.Append(b.Marca).Append(' ');
            w.Append(b.Texto).Append('\n');
        }
        // The Trim removes the newline after the last block, along with any empty lines left by
        // leading or trailing rules.
        return w.ToString().Trim();
    }

    // ---- privados ----

    private static void Mover(ref int contador, bool cierra, bool aplica = true)
    {
        // When aplica is false, the style is not set by this tag, and the counter is left alone.
        if (!aplica) return;
        // Counters never go negative. For example, two b openings and three closings leave 0, not
        // -1.
        contador = cierra ? Math.Max(0, contador - 1) : contador + 1;
    }

    private static bool Marcado(string etiqueta, Regex rx) => rx.IsMatch(etiqueta);

    private static void Quitar(List<string> pila)
    {
        if (pila.Count > 0) pila.RemoveAt(pila.Count - 1);
    }

    private static string Decodificar(string t)
    {
        // If decoding throws, the text is kept exactly as written.
        try { return WebUtility.HtmlDecode(t); } catch { return t; }
    }

    /// <summary>
    /// Valor de un atributo de la etiqueta. Busca <c>nombre=&quot;valor&quot;</c>, con
    /// comillas simples o sin ellas.
    /// </summary>
    private static string Atributo(string etiqueta, string nombre)
    {
        // The attribute name is used as a regex pattern with no escaping, and the first match in
        // the tag wins. For example, asking for "color" can match inside "bgcolor".
        var rx = new Regex(nombre + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        var m = rx.Match(etiqueta);
        if (!m.Success) return "";
        // An empty quoted value falls through to group 4, which does not match here, so it comes
        // back as "".
        var valor = m.Groups[2].Success && m.Groups[2].Value.Length > 0 ? m.Groups[2].Value
            : m.Groups[3].Success && m.Groups[3].Value.Length > 0 ? m.Groups[3].Value
            : m.Groups[4].Value;
        return Decodificar(valor).Trim();
    }

    private static string ColorDe(string etiqueta)
    {
        var style = Atributo(etiqueta, "style");
        if (style.Length > 0)
        {
            var m = RxColor.Match(style);
            // Style takes precedence over the color attribute of font.
            if (m.Success) return m.Groups[1].Value.Trim();
        }
        return Atributo(etiqueta, "color");
    }

    /// <summary>
    /// Tamaño del texto: la clase de Quill cuando existe o el <c>font-size</c> escrito a
    /// mano, pasado a la misma escala en rem.
    /// </summary>
    private static string TamanoDe(string etiqueta)
    {
        var clase = RxTamanoClase.Match(Atributo(etiqueta, "class"));
        if (clase.Success) return clase.Groups[1].Value.ToLowerInvariant();

        var style = Atributo(etiqueta, "style");
        var m = RxTamanoEstilo.Match(style);
        if (!m.Success) return "";
        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return "";

        // The size is converted to rem, taking 16 px per rem and 1.333 px per pt, then bucketed.
        // For example, 12pt gives 12 × 1.333 / 16 ≈ 1.0, which is the normal size, and 40px gives
        // 2.5, which is huge.
        double rem = m.Groups[2].Value.ToLowerInvariant() switch
        {
            "px" => v / 16.0,
            "pt" => v * 1.333 / 16.0,
            "%" => v / 100.0,
            _ => v
        };
        // The order matters: values of 2.2 or more must be tested before values of 1.3 or more.
        return rem switch
        {
            <= 0.85 => "small",
            >= 2.2 => "huge",
            >= 1.3 => "large",
            _ => ""
        };
    }

    /// <summary>
    /// Sangría de un párrafo, en niveles. Quill la escribe como clase
    /// (<c>ql-indent-2</c>).
    /// </summary>
    private static int SangriaDe(string etiqueta)
    {
        var m = RxIndent.Match(Atributo(etiqueta, "class"));
        // Only one digit is captured, so the level is 0 to 9 before the clamp brings it to 6.
        return m.Success && int.TryParse(m.Groups[1].Value, out var n)
            ? Math.Clamp(n, 0, 6)
            : 0;
    }

    /// <summary>Alineación de un párrafo, ya sea por estilo o por clase CSS.</summary>
    private static string AlineacionDe(string etiqueta)
    {
        static string Normalizar(string v) => v.ToLowerInvariant() switch
        {
            "center" or "centre" => "center",
            "right" or "end" => "right",
            "justify" => "justify",
            "start" or "left" => "left",
            _ => ""
        };

        // Precedence is style first, then a Quill class, then the align attribute. An unknown
        // value yields "", which means no alignment.
        var style = Atributo(etiqueta, "style");
        if (style.Length > 0)
        {
            var m = RxAlineacion.Match(style);
            if (m.Success) return Normalizar(m.Groups[1].Value);
        }

        var clase = Atributo(etiqueta, "class");
        var mc = RxAlineaClase.Match(clase);
        if (mc.Success) return Normalizar(mc.Groups[1].Value);

        var align = Atributo(etiqueta, "align");
        return align.Length > 0 ? Normalizar(align) : "";
    }

    /// <summary>
    /// La marca de un elemento de lista: la viñeta que corresponde a su nivel si la lista
    /// es de viñetas, o el número que le toca si es ordenada.
    ///
    /// Quill indica en el atributo <c>data-list</c> el tipo del elemento — «bullet»,
    /// «ordered», «checked» o «unchecked» — y se usa antes que la etiqueta envolvente;
    /// sin él, decide si la lista es <c>ol</c> o <c>ul</c>.
    /// </summary>
    private static string MarcaDe(string etiqueta, List<Lista> listas)
    {
        var tipo = Atributo(etiqueta, "data-list").ToLowerInvariant();
        var padre = listas.Count > 0 ? listas[^1] : null;
        var ordenada = tipo switch
        {
            "ordered" => true,
            "bullet" or "unchecked" or "checked" => false,
            _ => padre is { Ordenada: true }
        };

        // Numbering continues on the innermost list even when data-list forces ordered inside a
        // ul.
        if (padre != null && ordenada)
            return (++padre.Contador).ToString(CultureInfo.InvariantCulture) + ".";
        // An ordered item outside any list is always numbered 1.
        if (ordenada)
            return "1.";

        // Bullets change with the nesting level, and the last glyph repeats from the third level
        // on.
        int nivel = Math.Max(0, listas.Count - 1);
        return Vinetas[Math.Min(nivel, Vinetas.Length - 1)];
    }

    private sealed class Lista
    {
        public bool Ordenada;
        public int Contador;
    }

    private sealed class TablaAbierta
    {
        public string Id = "";
        /// <summary>
        /// The value -1 means no row has been opened yet.
        /// </summary>
        public int Fila = -1;
        public int Columna = -1;
    }
}
