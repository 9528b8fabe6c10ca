using System.Globalization;
using System.Text;
using Avalonia.Media;

namespace PrivoRix.Controls.Texto;

/// <summary>
/// Conversión entre HTML y <see cref="Documento"/>. HTML es el formato en que se guarda el
/// campo de texto. Convertir es con pérdidas: lo que no es texto con formato no pasa al
/// documento.
/// </summary>
public static class HtmlTexto
{
    public static Documento ADocumento(string html)
    {
        IReadOnlyList<BloqueHtml> bloques;
        // If the parser throws, the result is an empty document instead of an exception, so a
        // damaged field still opens.
        try { bloques = HtmlLigero.Analizar(html); } catch { bloques = Array.Empty<BloqueHtml>(); }
        var docBloques = new List<Bloque>();
        foreach (var bloqueH in bloques)
        {
            // Un `<p>` con varias líneas llega como UN bloque con "\n" en los trozos. Se reparte
            // aquí en bloques de una línea, que es como el modelo de la ficha los edita.
            if (bloqueH.Tipo == "linea") continue;
            // Any block that has a table id becomes a cell, whatever its tag. h4 is folded into
            // Titulo3.
            var tipo = bloqueH.Tabla.Length > 0 ? TipoBloque.Celda :
                       bloqueH.Tipo switch { "h1" => TipoBloque.Titulo1, "h2" => TipoBloque.Titulo2,
                    "h3" or "h4" => TipoBloque.Titulo3, "cita" => TipoBloque.Cita,
                    "li" => RxNumerada.IsMatch(bloqueH.Marca) ? TipoBloque.Numero : TipoBloque.Vineta,
                    _ => TipoBloque.Parrafo };
            var alineacion = bloqueH.Alineacion switch { "center" => Alineacion.Centro,
                "right" => Alineacion.Derecha, "justify" => Alineacion.Justificado, _ => Alineacion.Izquierda };
            var partes = new List<List<Trozo>> { new() };
            foreach (var t in bloqueH.Trozos)
            {
                // Each break starts a new part, so N breaks give N+1 blocks with the same type,
                // alignment and table position.
                if (t.Salto) { partes.Add(new List<Trozo>()); continue; }
                if (t.Texto.Length > 0)
                    partes[^1].Add(new Trozo(t.Texto, new Formato(t.Negrita, t.Cursiva, t.Subrayado,
                        t.Tachado, NormalizarColor(t.Color),
                        Vacio(t.Enlace), Formato.Normalizar(Vacio(t.Tamano)))));
            }
            // When every part is empty (for example a `<p><br></p>` that parsed into two empty
            // lines), only one empty block is kept. Empty lines between lines that have text are
            // kept as their own blocks.
            if (partes.All(p => p.Count == 0)) partes.RemoveRange(1, partes.Count - 1);
            foreach (var parte in partes)
            {
                var b = new Bloque { Tipo = tipo, Alineacion = alineacion, Sangria = bloqueH.Sangria,
                    Tabla = bloqueH.Tabla.Length > 0 ? bloqueH.Tabla : null,
                    Fila = bloqueH.Fila, Columna = bloqueH.Columna, Encabezado = bloqueH.Encabezado };
                foreach (var t in parte) b.Trozos.Add(t);
                b.Normalizar();
                docBloques.Add(b);
            }
        }
        return docBloques.Count == 0 ? Documento.Vacio() : Documento.De(docBloques);
    }

    /// <summary>
    /// Blank values become null and the rest are trimmed, so an empty link or size does not end up
    /// in the format.
    /// </summary>
    private static string? Vacio(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Un color HTML se guarda siempre en HEXADECIMAL y en minúsculas, sea cualquiera el
    /// de origen: nombres (“red”), rgb() o hex. Tres modos de escribir lo mismo no pueden
    /// convivir en el mismo campo.</summary>
    public static string? NormalizarColor(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;
        var v = valor.Trim();
        static string Hex(string s)
        {
            // The regex only captures digits, so TryParse fails only when the number overflows
            // int, which gives 0. Values above 255 are clamped, for example rgb(300, 0, 128) gives
            // "#ff0080".
            int n = int.TryParse(s, out var x) ? Math.Clamp(x, 0, 255) : 0;
            return ((byte)n).ToString("x2", CultureInfo.InvariantCulture);
        }
        var rgb = RxRgb.Match(v);
        if (rgb.Success) return "#" + Hex(rgb.Groups[1].Value) + Hex(rgb.Groups[2].Value) + Hex(rgb.Groups[3].Value);
        // Names and hex forms go through Avalonia's parser. Only R, G and B are written, so any
        // alpha is lost.
        if (Avalonia.Media.Color.TryParse(v, out var c))
            return "#" + c.R.ToString("x2", CultureInfo.InvariantCulture) + c.G.ToString("x2", CultureInfo.InvariantCulture) + c.B.ToString("x2", CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>Documento → HTML canónico, con las clases del editor Quill
    /// (<c>ql-align-*</c>, <c>ql-indent-*</c>, <c>ql-size-*</c>). La alineación a la izquierda
    /// no se escribe, porque es la de por defecto.</summary>
    public static string AHtml(Documento doc)
    {
        // A null or empty document gives "" and not an empty `<p>`.
        if (doc is null || doc.EstaVacio) return "";
        var sb = new StringBuilder();
        int i = 0;
        while (i < doc.Bloques.Count)
        {
            var b = doc.Bloques[i];
            if (b.EsCelda)
            {
                var tabla = b.Tabla;
                int j = i;
                while (j < doc.Bloques.Count && doc.Bloques[j].EsCelda && doc.Bloques[j].Tabla == tabla) j++;
                EscribirTabla(sb, doc.Bloques.GetRange(i, j - i));
                i = j;
                continue;
            }
            if (b.EsLista)
            {
                var et = b.Tipo == TipoBloque.Vineta ? "ul" : "ol";
                sb.Append('<').Append(et).Append('>');
                // The loop also covers b, so i always advances. A bullet list followed by a
                // numbered one gives two separate lists.
                while (i < doc.Bloques.Count && doc.Bloques[i].Tipo == b.Tipo)
                { EscribirBloque(sb, doc.Bloques[i], "li"); i++; }
                sb.Append("</").Append(et).Append('>');
                continue;
            }
            EscribirBloque(sb, b, Etiqueta(b.Tipo));
            i++;
        }
        return sb.ToString();
    }

    private static void EscribirTabla(StringBuilder sb, List<Bloque> celdas)
    {
        // The grid size comes from the largest row and column index plus one. Positions with no
        // cell are written as an empty cell with `<br>`.
        int filas = celdas.Select(c => c.Fila).DefaultIfEmpty(0).Max() + 1;
        int cols = celdas.Select(c => c.Columna).DefaultIfEmpty(0).Max() + 1;
        sb.Append("<table style=\"border-collapse: collapse; width: 100%;\"><tbody>");
        for (int f = 0; f < filas; f++)
        {
            sb.Append("<tr>");
            for (int c = 0; c < cols; c++)
            {
                var cel = celdas.Where(x => x.Fila == f && x.Columna == c).ToList();
                // The header flag and alignment are taken from the first block at that position.
                bool enc = cel.Count > 0 && cel[0].Encabezado;
                var et = enc ? "th" : "td";
                sb.Append('<').Append(et)
                  .Append(" style=\"border: 1px solid #d0d0d8; padding: 6px 8px;")
                  .Append(enc ? " background: #f1f1f5;" : "");
                var ali = cel.Count > 0 ? cel[0].Alineacion : Alineacion.Izquierda;
                if (ali == Alineacion.Centro) sb.Append(" text-align: center;");
                else if (ali == Alineacion.Derecha) sb.Append(" text-align: right;");
                else if (ali == Alineacion.Justificado) sb.Append(" text-align: justify;");
                sb.Append("\">");
                if (cel.Count == 0) sb.Append("<br>");
                else if (cel.Count == 1) EscribirContenido(sb, cel[0]);
                else foreach (var p in cel) EscribirBloque(sb, p, "p");
                sb.Append("</").Append(et).Append('>');
            }
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table>");
    }

    private static void EscribirContenido(StringBuilder sb, Bloque b)
    {
        // An empty block writes `<br>` so the line keeps its height in the editor.
        if (b.Vacio) { sb.Append("<br>"); return; }
        bool primero = true;
        foreach (var t in b.Trozos)
        {
            if (t.Texto.Length == 0) continue;
            // Only the first trozo with text counts as block start for the leading-space rule, and
            // skipped empty trozos do not use it up.
            EscribirTrozo(sb, t, primero);
            primero = false;
        }
    }

    private static string Etiqueta(TipoBloque tipo) => tipo switch
    {
        TipoBloque.Titulo1 => "h1", TipoBloque.Titulo2 => "h2", TipoBloque.Titulo3 => "h3",
        TipoBloque.Cita => "blockquote", _ => "p",
    };

    private static void EscribirBloque(StringBuilder sb, Bloque b, string etiqueta)
    {
        var clases = new List<string>();
        if (b.Alineacion == Alineacion.Centro) clases.Add("ql-align-center");
        else if (b.Alineacion == Alineacion.Derecha) clases.Add("ql-align-right");
        else if (b.Alineacion == Alineacion.Justificado) clases.Add("ql-align-justify");
        if (b.Sangria > 0) clases.Add("ql-indent-" + b.Sangria.ToString(CultureInfo.InvariantCulture));
        sb.Append('<').Append(etiqueta);
        if (clases.Count > 0) sb.Append(" class=\"").Append(string.Join(' ', clases)).Append('"');
        sb.Append('>');
        EscribirContenido(sb, b);
        sb.Append("</").Append(etiqueta).Append('>');
    }

    private static void EscribirTrozo(StringBuilder sb, Trozo t, bool inicioDeBloque)
    {
        if (t.Texto.Length == 0) return;
        var f = t.Formato;
        var cierres = new List<string>();
        if (!string.IsNullOrEmpty(f.Enlace))
        { sb.Append("<a href=\"").Append(EscaparAtributo(f.Enlace)).Append("\" target=\"_blank\">"); cierres.Add("</a>"); }
        if (!string.IsNullOrEmpty(f.Tamano))
        { sb.Append("<span class=\"ql-size-").Append(f.Tamano).Append("\">"); cierres.Add("</span>"); }
        if (!string.IsNullOrEmpty(f.Color))
        { sb.Append("<span style=\"color: ").Append(EscaparAtributo(f.Color!)).Append(";\">"); cierres.Add("</span>"); }
        if (f.Negrita) { sb.Append("<strong>"); cierres.Add("</strong>"); }
        if (f.Cursiva) { sb.Append("<em>"); cierres.Add("</em>"); }
        if (f.Subrayado) { sb.Append("<u>"); cierres.Add("</u>"); }
        if (f.Tachado) { sb.Append("<s>"); cierres.Add("</s>"); }
        sb.Append(Escapar(t.Texto, inicioDeBloque));
        // Closings are written in reverse order, so the tags nest correctly.
        for (int i = cierres.Count - 1; i >= 0; i--) sb.Append(cierres[i]);
    }

    /// <summary>Escapa para HTML y CONSERVA LOS ESPACIOS.
    /// Los saltos de línea y los tabuladores se sustituyen por espacios. En HTML cualquier número
    /// de espacios seguidos cuenta como UNO al dibujar, así que de cada tanda de espacios el
    /// primero queda como espacio normal y los demás pasan a <c>&amp;nbsp;</c>. Al inicio de
    /// bloque, un espacio inicial también pasa a <c>&amp;nbsp;</c>.
    /// Todo texto SIN espacios consecutivos queda igual que con el escapado simple.
    /// </summary>
    public static string Escapar(string texto, bool inicioDeBloque = false)
    {
        var plano = new StringBuilder(texto.Length);
        foreach (var ch in texto)
            plano.Append(ch is '\t' or '\n' or '\r' ? ' ' : ch);
        var s = RxEspaciosSeguidos.Replace(plano.ToString(), m => " " + new string('\u00A0', m.Length - 1));
        // A single leading space at block start would also collapse when drawn, so it becomes NBSP
        // too.
        if (inicioDeBloque && s.StartsWith(' ')) s = "\u00A0" + s.Substring(1);
        var sb = new StringBuilder(s.Length + 16);
        foreach (var ch in s)
            sb.Append(ch switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '\u00A0' => "&nbsp;", _ => ch.ToString() });
        return sb.ToString();
    }

    private static string EscaparAtributo(string valor) =>
        valor.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>Da al enlace el esquema que el navegador necesita para que sea un enlace de
    /// verdad. Sin esto un dominio a secas queda como ruta RELATIVA y no abre nada.</summary>
    public static string ArreglarEnlace(string? url)
    {
        var u = (url ?? "").Trim();
        if (u.Length == 0) return "";
        return System.Text.RegularExpressions.Regex.IsMatch(u, @"^([a-z][a-z0-9+.-]*:|/|#)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? u : "https://" + u;
    }

    private static readonly System.Text.RegularExpressions.Regex RxNumerada =
        new(@"^\s*\d+[.)]?\s*$", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex RxRgb =
        new(@"rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex RxEspaciosSeguidos =
        new(@"  +", System.Text.RegularExpressions.RegexOptions.Compiled);
}
