using System.Globalization;
using System.IO.Compression;
using System.Text;
using SkiaSharp;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.AdobeFontMetrics;
using WinAnsiEncoding = UglyToad.PdfPig.Fonts.Encodings.WinAnsiEncoding;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace PrivoRix.Services;

/// <summary>
/// El escritor de PDF del programa: hojas carta (612 × 792 puntos, o 792 × 612 en horizontal) con
/// texto en Helvetica, líneas, rectángulos (también redondeados), polígonos e imágenes.
/// Las coordenadas van desde la esquina SUPERIOR izquierda y la «y» crece hacia abajo, como en
/// pantalla; en el texto, «y» es el borde de arriba de la línea. El archivo que sale es PDF 1.4
/// con las fuentes estándar (WinAnsi), así que cualquier visor lo abre sin incrustar nada.
/// </summary>
public sealed partial class Pdf
{
    /// <summary>Alineación del texto respecto de su «x»: desde ella, centrado en ella o terminando en ella.</summary>
    public enum Align { Left, Center, Right }

    /// <summary>El verde de los títulos de los informes.</summary>
    public const string Verde = "#107C10";

    private const double Carta = 612, CartaAlto = 792;
    private const int CalidadPorDefecto = 85;

    private readonly List<StringBuilder> _paginas = new();
    private readonly List<Foto> _fotos = new();
    private readonly Dictionary<string, int> _fotoPorHuella = new();
    private readonly int _calidad;

    /// <summary>Alto de la hoja en puntos (para dar vuelta la «y»).</summary>
    private readonly double _alto;

    /// <summary>Ancho de la hoja en puntos: 612 en vertical, 792 en horizontal.</summary>
    public double AnchoPag { get; }

    public Pdf() : this(false) { }

    /// <summary>Hoja carta; <paramref name="horizontal"/> la deja apaisada (792 × 612).</summary>
    public Pdf(bool horizontal)
    {
        AnchoPag = horizontal ? CartaAlto : Carta;
        _alto = horizontal ? Carta : CartaAlto;
        _calidad = CalidadPorDefecto;
        NuevaPagina();
    }

    /// <summary>Hoja carta vertical con las fotos comprimidas a la calidad JPEG dada (1 a 100):
    /// más baja, archivo más liviano.</summary>
    public Pdf(double calidadFotos) : this(false)
    {
        _calidad = (int)Math.Clamp(Math.Round(calidadFotos), 1, 100);
    }

    // ───────────────────────────────────────────────────────────── páginas

    /// <summary>Empieza una hoja nueva; lo que se dibuje desde ahora va en ella.</summary>
    public void NuevaPagina() => _paginas.Add(new StringBuilder());

    /// <summary>Lo mismo que <see cref="NuevaPagina"/>.</summary>
    public void Salto() => NuevaPagina();

    private StringBuilder Hoja => _paginas[^1];

    // ───────────────────────────────────────────────────────────── texto

    /// <summary>
    /// Una línea de texto. <paramref name="y"/> es el borde superior de la línea;
    /// <paramref name="align"/>: 0 empieza en x, 1 centrado en x, 2 termina en x.
    /// </summary>
    public void Texto(double x, double y, string t, double tam = 10, bool bold = false, string? color = null, int align = 0)
    {
        var bytes = Codificar(t);
        if (bytes.Length == 0 || tam <= 0) return;
        double ancho = Ancho(bytes, tam, bold);
        if (align == 1) x -= ancho / 2;
        else if (align == 2) x -= ancho;
        var s = Hoja;
        s.Append("BT ");
        Color(s, color ?? "#000000", "rg");
        // La línea base queda bajo el borde superior lo que sube la letra (0,8 del cuerpo).
        s.Append('/').Append(bold ? "F2 " : "F1 ").Append(N(tam)).Append(" Tf 1 0 0 1 ")
         .Append(N(x)).Append(' ').Append(N(_alto - y - tam * 0.8)).Append(" Tm ");
        Cadena(s, bytes);
        s.Append(" Tj ET\n");
    }

    /// <summary>Igual que el otro, con la alineación como enumeración: <see cref="Align"/> o la
    /// Alineacion del editor (Izquierda / Centro / Derecha).</summary>
    public void Texto(double x, double y, string t, double tam, bool bold, string? color, Enum align)
        => Texto(x, y, t, tam, bold, color, align.ToString() switch
        {
            "Center" or "Centro" => 1,
            "Right" or "Derecha" => 2,
            _ => 0,
        });

    /// <summary>Ancho en puntos que ocupa el texto con ese tamaño.</summary>
    public double Medir(string t, double tam, bool bold = false) => Ancho(Codificar(t), tam, bold);

    /// <summary>
    /// Parte el texto en líneas que caben en <paramref name="ancho"/> puntos, cortando entre
    /// palabras (un salto de línea del texto también corta). Una palabra más ancha que todo queda
    /// sola en su línea. Un texto vacío no da líneas.
    /// </summary>
    public List<string> Envolver(string t, double ancho, double tam = 10, bool bold = false)
    {
        var lineas = new List<string>();
        if (string.IsNullOrWhiteSpace(t)) return lineas;
        foreach (var parrafo in t.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var actual = "";
            foreach (var palabra in parrafo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var prueba = actual.Length == 0 ? palabra : actual + " " + palabra;
                if (actual.Length > 0 && Medir(prueba, tam, bold) > ancho)
                {
                    lineas.Add(actual);
                    actual = palabra;
                }
                else actual = prueba;
            }
            lineas.Add(actual);
        }
        return lineas;
    }

    // ───────────────────────────────────────────────────────────── líneas y figuras

    public void Linea(double x1, double y1, double x2, double y2, string? color = "#000000", double grosor = 1)
    {
        var s = Hoja;
        Color(s, color ?? "#000000", "RG");
        s.Append(N(grosor)).Append(" w ").Append(N(x1)).Append(' ').Append(N(_alto - y1)).Append(" m ")
         .Append(N(x2)).Append(' ').Append(N(_alto - y2)).Append(" l S\n");
    }

    /// <summary>La misma línea, con el grosor antes del color.</summary>
    public void Linea(double x1, double y1, double x2, double y2, double grosor, string color = "#000000")
        => Linea(x1, y1, x2, y2, color, grosor);

    /// <summary>Línea horizontal a trazos, de x1 a x2 a la altura y.</summary>
    public void LineaPunteada(double x1, double y, double x2, string? color = "#000000", double grosor = 1)
    {
        var s = Hoja;
        s.Append("q [3 2] 0 d ");
        Color(s, color ?? "#000000", "RG");
        s.Append(N(grosor)).Append(" w ").Append(N(x1)).Append(' ').Append(N(_alto - y)).Append(" m ")
         .Append(N(x2)).Append(' ').Append(N(_alto - y)).Append(" l S Q\n");
    }

    /// <summary>Rectángulo sin relleno, con borde negro.</summary>
    public void Rect(double x, double y, double w, double h) => Rect(x, y, w, h, null, "#000000");

    /// <summary>
    /// Rectángulo de esquina superior izquierda (x, y). Sin <paramref name="fill"/> no se rellena y
    /// sin <paramref name="stroke"/> no lleva borde. Las esquinas se redondean con radio
    /// <paramref name="r"/> (arriba a la izquierda) y c1, c2, c3 (arriba a la derecha, abajo a la
    /// derecha, abajo a la izquierda); una esquina que no se da (negativa) usa el mismo radio r.
    /// </summary>
    public void Rect(double x, double y, double w, double h, string? fill = null, string? stroke = null,
                     double grosor = 1, double r = 0, double c1 = -1, double c2 = -1, double c3 = -1)
    {
        if (fill == null && stroke == null) return;
        if (c1 < 0) c1 = r;
        if (c2 < 0) c2 = r;
        if (c3 < 0) c3 = r;
        var s = Hoja;
        Pintura(s, fill, stroke, grosor);
        if (r <= 0 && c1 <= 0 && c2 <= 0 && c3 <= 0)
            s.Append(N(x)).Append(' ').Append(N(_alto - y - h)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re ");
        else
        {
            // Ningún radio pasa de la mitad del lado más corto.
            double max = Math.Min(w, h) / 2;
            double tl = Math.Min(r, max), tr = Math.Min(c1, max), br = Math.Min(c2, max), bl = Math.Min(c3, max);
            var p = new List<Tramo>();
            p.Add(new('M', x + tl, y));
            p.Add(new('L', x + w - tr, y));
            Esquina(p, x + w - tr, y, x + w, y + tr, tr, x + w, y);
            p.Add(new('L', x + w, y + h - br));
            Esquina(p, x + w, y + h - br, x + w - br, y + h, br, x + w, y + h);
            p.Add(new('L', x + bl, y + h));
            Esquina(p, x + bl, y + h, x, y + h - bl, bl, x, y + h);
            p.Add(new('L', x, y + tl));
            Esquina(p, x, y + tl, x + tl, y, tl, x, y);
            Camino(s, p);
            s.Append("h ");
        }
        s.Append(Operador(fill, stroke)).Append(" Q\n");
    }

    /// <summary>Polígono cerrado por sus vértices (x, y), con relleno y/o borde.</summary>
    public void Poligono(IEnumerable<(double x, double y)> puntos, string? relleno, string? borde = null, double grosor = 1)
    {
        var p = puntos.Select((v, i) => new Tramo(i == 0 ? 'M' : 'L', v.x, v.y)).ToList();
        if (p.Count < 2 || relleno == null && borde == null) return;
        var s = Hoja;
        Pintura(s, relleno, borde, grosor);
        Camino(s, p);
        s.Append("h ").Append(Operador(relleno, borde)).Append(" Q\n");
    }

    // ───────────────────────────────────────────────────────────── imágenes

    /// <summary>Ancho y alto en píxeles de una imagen (PNG, JPEG, …); (0, 0) si no se puede leer.</summary>
    public static (double Ancho, double Alto) MedirImagen(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return (0, 0);
        try
        {
            using var datos = SKData.CreateCopy(bytes);
            using var codec = SKCodec.Create(datos);
            return codec == null ? (0, 0) : (codec.Info.Width, codec.Info.Height);
        }
        catch { return (0, 0); }
    }

    /// <summary>Dibuja la imagen en el cuadro de esquina (x, y) y tamaño w × h. Una imagen que no
    /// se puede leer no se dibuja.</summary>
    public void Imagen(byte[] bytes, double x, double y, double w, double h)
    {
        if (w <= 0 || h <= 0) return;
        int n = Registrar(bytes);
        if (n < 0) return;
        Hoja.Append("q ").Append(N(w)).Append(" 0 0 ").Append(N(h)).Append(' ').Append(N(x)).Append(' ')
            .Append(N(_alto - y - h)).Append(" cm /Im").Append(n + 1).Append(" Do Q\n");
    }

    /// <summary>Dibuja la imagen del archivo con ese ancho y el alto que le da su proporción.</summary>
    public void Imagen(double x, double y, string ruta, double ancho)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(ruta); }
        catch { return; }
        var (w, h) = MedirImagen(bytes);
        if (w > 0 && h > 0) Imagen(bytes, x, y, ancho, ancho * h / w);
    }

    /// <summary>Deja la imagen lista para el archivo (una sola vez por imagen igual) y devuelve su número.</summary>
    private int Registrar(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return -1;
        var huella = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(bytes));
        if (_fotoPorHuella.TryGetValue(huella, out var ya)) return ya;
        Foto? foto;
        try { foto = Foto.Desde(bytes, _calidad); }
        catch { foto = null; }
        if (foto == null) return -1;
        _fotos.Add(foto);
        return _fotoPorHuella[huella] = _fotos.Count - 1;
    }

    /// <summary>
    /// Una imagen ya convertida para el PDF: las opacas van en JPEG (DCTDecode) con la calidad
    /// pedida; las que traen transparencia, en RGB comprimido con su máscara de opacidad aparte.
    /// </summary>
    private sealed record Foto(int Ancho, int Alto, byte[] Datos, string Filtro, byte[]? Mascara)
    {
        public static Foto? Desde(byte[] bytes, int calidad)
        {
            using var img = SKImage.FromEncodedData(bytes);
            if (img == null || img.Width <= 0 || img.Height <= 0) return null;
            using var bmp = new SKBitmap(new SKImageInfo(img.Width, img.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            if (!img.ReadPixels(bmp.PeekPixels())) return null;
            var px = bmp.Bytes;
            bool transparente = false;
            for (int i = 3; i < px.Length && !transparente; i += 4) transparente = px[i] < 255;
            if (!transparente)
            {
                using var opaca = SKImage.FromBitmap(bmp);
                using var jpg = opaca.Encode(SKEncodedImageFormat.Jpeg, calidad);
                return new Foto(bmp.Width, bmp.Height, jpg.ToArray(), "/DCTDecode", null);
            }
            var rgb = new byte[bmp.Width * bmp.Height * 3];
            var alfa = new byte[bmp.Width * bmp.Height];
            for (int i = 0, j = 0, k = 0; i < px.Length; i += 4, k++)
            {
                rgb[j++] = px[i]; rgb[j++] = px[i + 1]; rgb[j++] = px[i + 2];
                alfa[k] = px[i + 3];
            }
            return new Foto(bmp.Width, bmp.Height, Comprimir(rgb), "/FlateDecode", Comprimir(alfa));
        }
    }

    // ───────────────────────────────────────────────────────────── archivo

    /// <summary>Los bytes del PDF con todas las hojas dibujadas hasta ahora.</summary>
    public byte[] Generar()
    {
        using var ms = new MemoryStream();
        var offsets = new List<long>();
        void Escribir(string t) { var b = Encoding.ASCII.GetBytes(t); ms.Write(b, 0, b.Length); }
        int Abrir() { offsets.Add(ms.Position); Escribir($"{offsets.Count} 0 obj\n"); return offsets.Count; }
        void Flujo(string dic, byte[] datos)
        {
            Escribir($"<< {dic}/Length {datos.Length} >>\nstream\n");
            ms.Write(datos, 0, datos.Length);
            Escribir("\nendstream\nendobj\n");
        }

        ms.Write(new byte[] { (byte)'%', (byte)'P', (byte)'D', (byte)'F', (byte)'-', (byte)'1', (byte)'.', (byte)'4',
                              (byte)'\n', (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' });
        // Objetos fijos: 1 catálogo, 2 árbol de páginas, 3 y 4 las fuentes; luego las imágenes y las hojas.
        Abrir(); Escribir("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        int primeraHoja = 5 + _fotos.Sum(f => f.Mascara == null ? 1 : 2);
        var kids = string.Join(" ", Enumerable.Range(0, _paginas.Count).Select(i => $"{primeraHoja + 2 * i} 0 R"));
        Abrir(); Escribir($"<< /Type /Pages /Kids [{kids}] /Count {_paginas.Count} >>\nendobj\n");
        Abrir(); Escribir("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");
        Abrir(); Escribir("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>\nendobj\n");

        var objFoto = new List<int>();
        foreach (var f in _fotos)
        {
            int mascara = 0;
            if (f.Mascara != null)
            {
                mascara = Abrir();
                Flujo($"/Type /XObject /Subtype /Image /Width {f.Ancho} /Height {f.Alto} /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode ", f.Mascara);
            }
            objFoto.Add(Abrir());
            Flujo($"/Type /XObject /Subtype /Image /Width {f.Ancho} /Height {f.Alto} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter {f.Filtro} "
                  + (mascara > 0 ? $"/SMask {mascara} 0 R " : ""), f.Datos);
        }
        var xobjetos = objFoto.Count == 0 ? ""
            : " /XObject << " + string.Join(" ", objFoto.Select((o, i) => $"/Im{i + 1} {o} 0 R")) + " >>";

        foreach (var hoja in _paginas)
        {
            int propio = Abrir();
            Escribir($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(AnchoPag)} {N(_alto)}] "
                     + $"/Resources << /Font << /F1 3 0 R /F2 4 0 R >>{xobjetos} >> /Contents {propio + 1} 0 R >>\nendobj\n");
            Abrir();
            Flujo("/Filter /FlateDecode ", Comprimir(Encoding.ASCII.GetBytes(hoja.ToString())));
        }

        long xref = ms.Position;
        var tabla = new StringBuilder();
        tabla.Append($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) tabla.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        tabla.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        Escribir(tabla.ToString());
        return ms.ToArray();
    }

    /// <summary>Escribe el PDF en el archivo (crea la carpeta si falta) y devuelve su ruta.</summary>
    public string Guardar(string ruta)
    {
        var carpeta = Path.GetDirectoryName(Path.GetFullPath(ruta));
        if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
        File.WriteAllBytes(ruta, Generar());
        return ruta;
    }

    // ───────────────────────────────────────────────────────────── apoyo

    /// <summary>Un tramo de un camino en coordenadas de la hoja (y hacia abajo).</summary>
    private readonly record struct Tramo(char Op, double X, double Y, double X1 = 0, double Y1 = 0, double X2 = 0, double Y2 = 0);

    /// <summary>Cuarto de círculo de (x0, y0) a (x1, y1) alrededor de la esquina (ex, ey).</summary>
    private static void Esquina(List<Tramo> p, double x0, double y0, double x1, double y1, double radio, double ex, double ey)
    {
        if (radio <= 0) return;
        const double k = 0.5523;
        p.Add(new('C', x1, y1, x0 + (ex - x0) * k, y0 + (ey - y0) * k, x1 + (ex - x1) * k, y1 + (ey - y1) * k));
    }

    private void Camino(StringBuilder s, IEnumerable<Tramo> tramos)
    {
        foreach (var t in tramos)
            switch (t.Op)
            {
                case 'M': s.Append(N(t.X)).Append(' ').Append(N(_alto - t.Y)).Append(" m "); break;
                case 'L': s.Append(N(t.X)).Append(' ').Append(N(_alto - t.Y)).Append(" l "); break;
                case 'C':
                    s.Append(N(t.X1)).Append(' ').Append(N(_alto - t.Y1)).Append(' ')
                     .Append(N(t.X2)).Append(' ').Append(N(_alto - t.Y2)).Append(' ')
                     .Append(N(t.X)).Append(' ').Append(N(_alto - t.Y)).Append(" c ");
                    break;
                case 'Z': s.Append("h "); break;
            }
    }

    /// <summary>Abre el estado gráfico con los colores y el grosor del trazo.</summary>
    private static void Pintura(StringBuilder s, string? relleno, string? borde, double grosor)
    {
        s.Append("q ");
        if (relleno != null) Color(s, relleno, "rg");
        if (borde != null) { Color(s, borde, "RG"); s.Append(N(grosor)).Append(" w "); }
    }

    private static string Operador(string? relleno, string? borde) =>
        relleno != null && borde != null ? "B" : relleno != null ? "f" : "S";

    /// <summary>«#RRGGBB» (o «#RGB») al operador de color; lo que no se entiende queda negro.</summary>
    private static void Color(StringBuilder s, string color, string op)
    {
        var h = color.Trim().TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
        if (h.Length == 8) h = h[2..];
        int rgb = h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : 0;
        s.Append(N(((rgb >> 16) & 255) / 255.0)).Append(' ').Append(N(((rgb >> 8) & 255) / 255.0)).Append(' ')
         .Append(N((rgb & 255) / 255.0)).Append(' ').Append(op).Append(' ');
    }

    private static string N(double v) =>
        (Math.Abs(v) < 0.0005 ? 0 : v).ToString("0.###", CultureInfo.InvariantCulture);

    private static byte[] Comprimir(byte[] datos)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(datos, 0, datos.Length);
        return ms.ToArray();
    }

    /// <summary>Cadena literal del PDF, con ( ) y \ escapados.</summary>
    private static void Cadena(StringBuilder s, byte[] bytes)
    {
        s.Append('(');
        foreach (var b in bytes)
        {
            if (b is (byte)'(' or (byte)')' or (byte)'\\') s.Append('\\').Append((char)b);
            else if (b < 32 || b > 126) s.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
            else s.Append((char)b);
        }
        s.Append(')');
    }

    // ───────────────────────────────────────────────────────────── fuentes

    private static readonly Lazy<(Dictionary<char, byte> Codigo, double[] Normal, double[] Negrita)> Fuentes = new(() =>
    {
        var codigo = new Dictionary<char, byte>();
        var normal = new double[256];
        var negrita = new double[256];
        var helv = Standard14.GetAdobeFontMetrics(Standard14Font.Helvetica);
        var helvB = Standard14.GetAdobeFontMetrics(Standard14Font.HelveticaBold);
        foreach (var (cod, nombre) in WinAnsiEncoding.Instance.CodeToNameMap)
        {
            if (cod < 32 || cod > 255) continue;
            var uni = GlyphList.AdobeGlyphList.NameToUnicode(nombre);
            if (string.IsNullOrEmpty(uni) || uni.Length != 1) continue;
            // El espacio duro se escribe como espacio común.
            codigo.TryAdd(uni[0] == '\u00A0' ? ' ' : uni[0], (byte)cod);
            normal[cod] = AnchoAfm(helv, nombre);
            negrita[cod] = AnchoAfm(helvB, nombre);
        }
        return (codigo, normal, negrita);
    });

    private static double AnchoAfm(AdobeFontMetrics afm, string nombre) =>
        afm.CharacterMetrics.TryGetValue(nombre, out var m) ? m.Width.X : afm.CharacterMetrics["space"].Width.X;

    /// <summary>Lo que la Helvetica no trae se escribe con lo más parecido que sí trae.</summary>
    private static readonly Dictionary<char, string> Parecidos = new()
    {
        ['\u2212'] = "-", ['\u2010'] = "-", ['\u2011'] = "-", ['\u2192'] = "->", ['\u2190'] = "<-",
        ['\u2265'] = ">=", ['\u2264'] = "<=", ['\u2713'] = "v", ['\u2714'] = "v", ['\u2717'] = "x",
        ['\u2009'] = " ", ['\u202F'] = " ", ['\t'] = " ",
    };

    /// <summary>El texto en bytes WinAnsi; lo que no tiene letra queda sin tilde o como «?».</summary>
    private static byte[] Codificar(string? t)
    {
        if (string.IsNullOrEmpty(t)) return Array.Empty<byte>();
        var (codigo, _, _) = Fuentes.Value;
        var salida = new List<byte>(t.Length);
        void Agregar(char c)
        {
            if (codigo.TryGetValue(c, out var b)) { salida.Add(b); return; }
            if (Parecidos.TryGetValue(c, out var p)) { foreach (var q in p) Agregar(q); return; }
            if (char.IsControl(c) || char.IsLowSurrogate(c)) return;
            if (char.IsHighSurrogate(c)) { salida.Add((byte)'?'); return; }
            var simple = c.ToString().Normalize(NormalizationForm.FormD);
            if (simple.Length > 0 && simple[0] != c && codigo.TryGetValue(simple[0], out var b2)) salida.Add(b2);
            else salida.Add((byte)'?');
        }
        foreach (var c in t) Agregar(c);
        return salida.ToArray();
    }

    private static double Ancho(byte[] bytes, double tam, bool bold)
    {
        var anchos = bold ? Fuentes.Value.Negrita : Fuentes.Value.Normal;
        double total = 0;
        foreach (var b in bytes) total += anchos[b];
        return total * tam / 1000;
    }
}
