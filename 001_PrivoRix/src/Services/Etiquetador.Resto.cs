using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.Services;

/// <summary>
/// El dibujo de la etiqueta (textos, códigos, figuras e imágenes sobre el papel), el ajuste
/// de las piezas a lo que traen, los códigos de barras por simbología y el archivo
/// <c>.etiqueta</c> (el diseño en JSON, con sus datos aparte).
/// </summary>
public static partial class Etiquetador
{
    #region Texto de una pieza

    /// <summary>El texto que muestra la pieza con estos datos: las llaves resueltas y, si la pieza
    /// pide formato de número, el número escrito a la chilena (1.234 · $1.234 · 15%).</summary>
    public static string TextoDe(Pieza p, IReadOnlyDictionary<string, string> datos)
    {
        var t = Resolver(p.Texto, datos);
        if (p.Formato.Length == 0 || !LeerNumero(t, out var n)) return t;
        var nf = (NumberFormatInfo)NumeroCl.Clone();
        // Sin decimales pedidos (-1) se muestran los que traiga el número, hasta cuatro.
        string fmt = p.Decimales >= 0 ? "#,##0" + (p.Decimales > 0 ? "." + new string('0', p.Decimales) : "") : "#,##0.####";
        return p.Formato switch
        {
            "moneda" => "$" + n.ToString(fmt, nf),
            "porcentaje" => n.ToString(fmt, nf) + "%",
            _ => n.ToString(fmt, nf),
        };
    }

    // Un número escrito como venga: «1.234.567», «1,234,567», «1234,5», «1234.5», con $ o % alrededor.
    private static bool LeerNumero(string texto, out double n)
    {
        var s = (texto ?? "").Trim().Trim('$', '%').Replace(" ", "");
        if (MilesPunto.IsMatch(s)) s = s.Replace(".", "");
        else if (MilesComa.IsMatch(s)) s = s.Replace(",", "");
        else s = s.Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n);
    }

    private static Typeface Letra(Pieza p) => new(
        p.Fuente.Length > 0 ? new FontFamily(p.Fuente) : FontFamily.Default,
        p.Cursiva ? FontStyle.Italic : FontStyle.Normal,
        p.Negrita ? FontWeight.Bold : FontWeight.Normal);

    /// <summary>El texto armado para medir o dibujar, en unidades de dibujo (<paramref name="escala"/> por mm).</summary>
    private static FormattedText Formado(Pieza p, string texto, double escala, IBrush tinta, double anchoMax)
    {
        var ft = new FormattedText(texto, Cl, FlowDirection.LeftToRight, Letra(p), Math.Max(0.5, p.Pt * PtAMm * escala), tinta)
        {
            TextAlignment = p.Alinear switch { 1 => TextAlignment.Center, 2 => TextAlignment.Right, _ => TextAlignment.Left },
        };
        if (anchoMax > 0) ft.MaxTextWidth = anchoMax;
        if (p.Subrayado) ft.SetTextDecorations(TextDecorations.Underline);
        return ft;
    }

    /// <summary>
    /// Acomoda una pieza de texto a lo que trae con estos datos. Con <paramref name="anchoDelTexto"/>
    /// el ancho sale del texto (la línea más larga, sin pasar del borde <paramref name="anchoMax"/>);
    /// si no, el ancho se respeta y el texto se reparte en líneas. El alto queda justo para sus líneas.
    /// </summary>
    public static void AjustarTexto(Pieza p, IReadOnlyDictionary<string, string> datos, double anchoMax, bool anchoDelTexto = false)
    {
        if (!p.EsTexto) return;
        var texto = TextoDe(p, datos);
        if (texto.Length == 0) texto = p.Texto.Length > 0 ? p.Texto : " ";
        // Se mide en milímetros (escala 1): el alto de cada línea es el de la letra por 1,25.
        double libre = Math.Max(3, anchoMax - p.X);
        if (anchoDelTexto && !p.AnchoFijo)
        {
            double largo = texto.Split('\n').Max(l => Formado(p, l.Length > 0 ? l : " ", 1, Brushes.Black, 0).Width);
            p.W = Math.Round(Math.Clamp(largo + 0.6, 3, libre), 2);
        }
        else if (p.W <= 0) p.W = libre;
        var ft = Formado(p, texto, 1, Brushes.Black, p.W);
        p.H = Math.Round(Math.Max(p.Pt * PtAMm * 1.25, ft.Height), 2);
    }

    /// <summary>
    /// Acomoda un código de barras: cada módulo tiene que caer en puntos enteros de la impresora
    /// (<see cref="Ppp"/>) y el código no puede pasar del borde <paramref name="anchoMax"/>. Con
    /// <paramref name="alCodigo"/> el ancho queda justo en el del código (con su margen blanco); si
    /// no, solo se agranda cuando no alcanza. El alto deja lugar al número de abajo.
    /// </summary>
    public static void AjustarBarras(Pieza p, IReadOnlyDictionary<string, string> datos, double anchoMax, bool alCodigo)
    {
        if (!p.EsBarras) return;
        if (ModulosDe(p, TextoDe(p, datos)) is not { } mods) return;
        double punto = 25.4 / Ppp;                       // un punto de la impresora, en mm
        int total = mods.Length + 20;                    // diez módulos blancos a cada lado
        double libre = Math.Max(punto * total, anchoMax - p.X);
        // Los puntos por módulo: los que da el ancho actual (al menos uno), sin pasar del borde.
        int porModulo = Math.Max(1, (int)Math.Floor(p.W / punto / total));
        while (porModulo > 1 && porModulo * total * punto > libre) porModulo--;
        double justo = Math.Round(porModulo * total * punto, 3);
        if (alCodigo || p.W < justo) p.W = justo;
        if (p.X + p.W > anchoMax && anchoMax > p.W) p.X = Math.Round(anchoMax - p.W, 2);
        double numero = p.ConNumero ? p.Pt * PtAMm * 1.2 + SeparaNumero : 0;
        p.H = Math.Round(Math.Max(p.H, numero + 4), 2);
    }

    #endregion
    #region Códigos de barras

    /// <summary>El nombre para mostrar de una simbología («ean13» → «EAN-13 (13 dígitos)»).</summary>
    public static string NombreSimbologia(string simbologia)
        => Simbologias.FirstOrDefault(s => s.Item1 == simbologia).Item2 ?? simbologia;

    /// <summary>
    /// Los módulos (true = barra) del código de la pieza para este dato según su simbología, o
    /// null si el dato no sirve para ella. «auto» elige EAN-13, EAN-8 o UPC-A cuando el dato lo
    /// es (con su dígito verificador correcto) y Code 128 para todo lo demás.
    /// </summary>
    public static bool[]? ModulosDe(Pieza p, string dato)
    {
        var d = (dato ?? "").Trim();
        if (d.Length == 0) return null;
        bool digitos = d.All(char.IsAsciiDigit);
        switch (p.Simbologia)
        {
            case "ean13":
                if (!digitos || d.Length is not (12 or 13)) return null;
                if (d.Length == 12) d += EtiquetasService.DigitoEan(d);
                return EtiquetasService.EsEan13(d) ? EtiquetasService.ModulosEan13(d) : null;
            case "upca":
                if (!digitos || d.Length is not (11 or 12)) return null;
                if (d.Length == 11) d += EtiquetasService.DigitoEan("0" + d);
                return EtiquetasService.EsEan13("0" + d) ? EtiquetasService.ModulosEan13("0" + d) : null;
            case "ean8":
                if (!digitos || d.Length is not (7 or 8)) return null;
                if (d.Length == 7) d += DigitoEan8(d);
                return DigitoEan8(d[..7]) == d[7] - '0' ? ModulosEan8(d) : null;
            case "code39": return Modulos39(d);
            case "itf": return digitos ? ModulosItf(d.Length % 2 == 1 ? "0" + d : d) : null;
            case "codabar": return ModulosCodabar(d);
            case "code128": return EtiquetasService.ModulosCode128(EtiquetasService.Limpio(d));
            default:
                if (digitos && d.Length == 13 && EtiquetasService.EsEan13(d)) return EtiquetasService.ModulosEan13(d);
                if (digitos && d.Length == 8 && DigitoEan8(d[..7]) == d[7] - '0') return ModulosEan8(d);
                if (digitos && d.Length == 12 && EtiquetasService.EsEan13("0" + d)) return EtiquetasService.ModulosEan13("0" + d);
                return EtiquetasService.ModulosCode128(EtiquetasService.Limpio(d));
        }
    }

    // EAN-8: juegos L a la izquierda y R a la derecha, como el EAN-13 sin paridad.
    private static readonly string[] Ean8L = { "0001101", "0011001", "0010011", "0111101", "0100011",
                                               "0110001", "0101111", "0111011", "0110111", "0001011" };
    private static int DigitoEan8(string siete)
    {
        int s = 0;
        // Pesos 3 y 1 desde la izquierda: 9638507 → 3·9+6+3·3+8+3·5+0+3·7 = 86 → 4.
        for (int i = 0; i < 7; i++) s += (siete[i] - '0') * (i % 2 == 0 ? 3 : 1);
        return (10 - s % 10) % 10;
    }
    private static bool[] ModulosEan8(string d)
    {
        var sb = new StringBuilder("101");
        for (int i = 0; i < 4; i++) sb.Append(Ean8L[d[i] - '0']);
        sb.Append("01010");
        // El juego R es el L invertido.
        for (int i = 4; i < 8; i++) sb.Append(new string(Ean8L[d[i] - '0'].Select(c => c == '0' ? '1' : '0').ToArray()));
        sb.Append("101");
        return sb.ToString().Select(c => c == '1').ToArray();
    }

    // Barras y espacios alternados de n (angosto = 1 módulo) y w (ancho = 3 módulos), empezando por barra.
    private static void Anchos(List<bool> m, string patron, bool separar)
    {
        bool barra = true;
        foreach (var c in patron) { for (int k = c == 'w' ? 3 : 1; k > 0; k--) m.Add(barra); barra = !barra; }
        if (separar) m.Add(false);
    }

    private const string Cars39 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%*";
    private static readonly string[] Patrones39 =
    {
        "nnnwwnwnn", "wnnwnnnnw", "nnwwnnnnw", "wnwwnnnnn", "nnnwwnnnw", "wnnwwnnnn", "nnwwwnnnn", "nnnwnnwnw", "wnnwnnwnn", "nnwwnnwnn",
        "wnnnnwnnw", "nnwnnwnnw", "wnwnnwnnn", "nnnnwwnnw", "wnnnwwnnn", "nnwnwwnnn", "nnnnnwwnw", "wnnnnwwnn", "nnwnnwwnn", "nnnnwwwnn",
        "wnnnnnnww", "nnwnnnnww", "wnwnnnnwn", "nnnnwnnww", "wnnnwnnwn", "nnwnwnnwn", "nnnnnnwww", "wnnnnnwwn", "nnwnnnwwn", "nnnnwnwwn",
        "wwnnnnnnw", "nwwnnnnnw", "wwwnnnnnn", "nwnnwnnnw", "wwnnwnnnn", "nwwnwnnnn", "nwnnnnwnw", "wwnnnnwnn", "nwwnnnwnn", "nwnwnwnnn",
        "nwnwnnnwn", "nwnnnwnwn", "nnnwnwnwn", "nwnnwnwnn",
    };
    private static bool[]? Modulos39(string d)
    {
        d = d.ToUpperInvariant().Trim('*');
        if (d.Length == 0 || d.Any(c => c == '*' || !Cars39.Contains(c))) return null;
        var m = new List<bool>();
        foreach (var c in "*" + d + "*") Anchos(m, Patrones39[Cars39.IndexOf(c)], true);
        m.RemoveAt(m.Count - 1);
        return m.ToArray();
    }

    private static readonly string[] PatronesItf = { "nnwwn", "wnnnw", "nwnnw", "wwnnn", "nnwnw", "wnwnn", "nwwnn", "nnnww", "wnnwn", "nwnwn" };
    private static bool[] ModulosItf(string d)
    {
        var m = new List<bool>();
        Anchos(m, "nnnn", false);
        // Cada par de dígitos: el primero va en las barras y el segundo en los espacios.
        for (int i = 0; i < d.Length; i += 2)
        {
            string a = PatronesItf[d[i] - '0'], b = PatronesItf[d[i + 1] - '0'];
            var par = new StringBuilder();
            for (int k = 0; k < 5; k++) par.Append(a[k]).Append(b[k]);
            Anchos(m, par.ToString(), false);
        }
        Anchos(m, "wnn", false);
        return m.ToArray();
    }

    private const string CarsCodabar = "0123456789-$:/.+ABCD";
    private static readonly string[] PatronesCodabar =
    {
        "nnnnnww", "nnnnwwn", "nnnwnnw", "wwnnnnn", "nnwnnwn", "wnnnnwn", "nwnnnnw", "nwnnwnn", "nwwnnnn", "wnnwnnn",
        "nnnwwnn", "nnwwnnn", "wnnnwnw", "wnwnnnw", "wnwnwnn", "nnwnwnw", "nnwwnwn", "nwnwnnw", "nnnwnww", "nnnwwwn",
    };
    private static bool[]? ModulosCodabar(string d)
    {
        d = d.ToUpperInvariant();
        // Sin su inicio y fin (A, B, C o D) se le pone A…A.
        if (!(d.Length >= 2 && "ABCD".Contains(d[0]) && "ABCD".Contains(d[^1]))) d = "A" + d + "A";
        var medio = d[1..^1];
        if (medio.Length == 0 || medio.Any(c => "ABCD".Contains(c) || !CarsCodabar.Contains(c))) return null;
        var m = new List<bool>();
        foreach (var c in d) Anchos(m, PatronesCodabar[CarsCodabar.IndexOf(c)], true);
        m.RemoveAt(m.Count - 1);
        return m.ToArray();
    }

    #endregion
    #region Dibujo

    /// <summary>Las fuentes instaladas en el equipo, por nombre.</summary>
    public static List<string> Fuentes()
    {
        try { return FontManager.Current.SystemFonts.Select(f => f.Name).Distinct().OrderBy(n => n, StringComparer.Create(Cl, true)).ToList(); }
        catch { return new List<string>(); }
    }

    /// <summary>Ángulo llevado a (-180, 180]: 270 → -90, -190 → 170.</summary>
    public static double Normal(double grados)
    {
        var g = grados % 360;
        if (g > 180) g -= 360;
        if (g <= -180) g += 360;
        return g;
    }

    /// <summary>La forma del papel: redonda (círculo del lado menor) o con las esquinas del radio dado.</summary>
    public static Geometry Silueta(Rect r, double radio, bool redonda)
    {
        if (!redonda) return new RectangleGeometry(r, radio, radio);
        double d = Math.Min(r.Width, r.Height);
        return new EllipseGeometry(new Rect(r.Center.X - d / 2, r.Center.Y - d / 2, d, d));
    }

    /// <summary>El papel de la etiqueta en pantalla: su sombra, el blanco y el borde.</summary>
    public static void DibujarPapel(DrawingContext dc, Rect r, double radio, bool redonda, double grosor)
    {
        using (dc.PushTransform(Matrix.CreateTranslation(0, 2)))
            dc.DrawGeometry(SombraPapel, null, Silueta(r.Inflate(1), radio + 1, redonda));
        dc.DrawGeometry(Brushes.White, new Pen(BordePapel.Brush, Math.Max(0.5, grosor)), Silueta(r, radio, redonda));
    }

    /// <summary>Lo mismo que <see cref="Etiquetador.Dibujar"/>, para quien dibuja la plantilla desde afuera.</summary>
    public static class PlantillaEtiqueta
    {
        public static void Dibujar(DrawingContext dc, Plantilla p, IReadOnlyDictionary<string, string> datos, double escala, bool pantalla, double ppp)
            => Etiquetador.Dibujar(dc, p, datos, escala, pantalla, ppp);
    }

    /// <summary>
    /// Dibuja las piezas de la plantilla con estos datos, en el orden de la lista (la última queda
    /// arriba). <paramref name="escala"/> = unidades de dibujo por mm; <paramref name="ppp"/> = puntos
    /// por pulgada de lo que se imprime, para que las barras caigan en puntos enteros. En
    /// <paramref name="pantalla"/> una llave sin dato se muestra tal cual, en gris; al imprimir no sale.
    /// </summary>
    public static void Dibujar(DrawingContext dc, Plantilla p, IReadOnlyDictionary<string, string> datos, double escala, bool pantalla, double ppp)
    {
        foreach (var pz in p.Piezas.ToList())
        {
            if (pz.Oculta) continue;
            var caja = new Rect(pz.X * escala, pz.Y * escala, Math.Max(0, pz.W) * escala, Math.Max(0, pz.H) * escala);
            using var giro = Math.Abs(pz.Angulo) > 0.05
                ? dc.PushTransform(Matrix.CreateTranslation(-caja.Center.X, -caja.Center.Y)
                                   * Matrix.CreateRotation(pz.Angulo * Math.PI / 180)
                                   * Matrix.CreateTranslation(caja.Center.X, caja.Center.Y))
                : (DrawingContext.PushedState?)null;
            try { DibujarPieza(dc, pz, caja, datos, escala, pantalla, ppp); }
            catch (Exception ex) { Bitacora.Escribir("Etiquetador: dibujar " + pz.Tipo, ex); }
        }
    }

    private static void DibujarPieza(DrawingContext dc, Pieza pz, Rect caja, IReadOnlyDictionary<string, string> datos, double escala, bool pantalla, double ppp)
    {
        var tinta = TintaDe(pz);
        var pen = pz.Grosor > 0 ? new Pen(tinta, Math.Max(0.1, pz.Grosor * escala)) : null;
        double radio = Math.Clamp(pz.Radio, 0, Math.Min(pz.W, pz.H) / 2) * escala;
        switch (pz.Tipo)
        {
            case "texto":
            {
                if (RellenoDe(pz) is { } fondo) dc.DrawRectangle(fondo, null, caja, radio, radio);
                var texto = TextoDe(pz, datos);
                if (texto.Length == 0)
                {
                    if (!pantalla || pz.Texto.Length == 0) return;
                    texto = pz.Texto; tinta = Brushes.Gray;
                }
                dc.DrawText(Formado(pz, texto, escala, tinta, caja.Width), caja.TopLeft);
                return;
            }
            case "caja":
                dc.DrawRectangle(RellenoDe(pz), pen, caja, radio, radio);
                return;
            case "elipse":
                dc.DrawEllipse(RellenoDe(pz), pen, caja.Center, caja.Width / 2, caja.Height / 2);
                return;
            case "linea":
            {
                var lapiz = new Pen(tinta, Math.Max(0.1, (pz.Grosor > 0 ? pz.Grosor : 0.3) * escala));
                // La línea va por el medio de su caja, a lo largo del lado mayor.
                if (caja.Width >= caja.Height) dc.DrawLine(lapiz, new Point(caja.Left, caja.Center.Y), new Point(caja.Right, caja.Center.Y));
                else dc.DrawLine(lapiz, new Point(caja.Center.X, caja.Top), new Point(caja.Center.X, caja.Bottom));
                return;
            }
            case "barras":
                DibujarBarras(dc, pz, caja, TextoDe(pz, datos), tinta, escala, pantalla, ppp);
                return;
            case "qr":
            {
                var dato = TextoDe(pz, datos).Trim();
                if (dato.Length == 0) { if (pantalla) Vacio(dc, caja); return; }
                var mat = CodigoQr.Matriz(dato, -1);
                int n = mat.GetLength(0);
                double lado = Math.Min(caja.Width, caja.Height);
                // El módulo, en puntos enteros de la impresora, pasado a unidades de dibujo.
                double porPunto = 25.4 / ppp * escala;
                double mod = Math.Max(porPunto, Math.Floor(lado / n / porPunto) * porPunto);
                double x0 = caja.X + (caja.Width - mod * n) / 2, y0 = caja.Y + (caja.Height - mod * n) / 2;
                for (int f = 0; f < n; f++)
                    for (int c = 0; c < n; )
                    {
                        if (!mat[f, c]) { c++; continue; }
                        int k = c;
                        while (k < n && mat[f, k]) k++;
                        dc.FillRectangle(tinta, new Rect(x0 + c * mod, y0 + f * mod, (k - c) * mod, mod));
                        c = k;
                    }
                return;
            }
            case "logo":
            case "imagen":
            {
                var img = pz.Tipo == "logo" ? Logo() : ImagenDe(pz.Imagen);
                if (img is null) { if (pantalla) Vacio(dc, caja); return; }
                // La imagen entra entera en su caja, sin deformarse, centrada.
                double k = Math.Min(caja.Width / img.Size.Width, caja.Height / img.Size.Height);
                var dest = new Rect(caja.Center.X - img.Size.Width * k / 2, caja.Center.Y - img.Size.Height * k / 2, img.Size.Width * k, img.Size.Height * k);
                dc.DrawImage(img, new Rect(img.Size), dest);
                return;
            }
        }
    }

    // Un recuadro punteado donde iría algo que todavía no tiene dato.
    private static void Vacio(DrawingContext dc, Rect caja)
        => dc.DrawRectangle(null, new Pen(Brushes.Gray, 1, new ImmutableDashStyle(new double[] { 3, 3 }, 0)), caja);

    private static void DibujarBarras(DrawingContext dc, Pieza pz, Rect caja, string dato, IBrush tinta, double escala, bool pantalla, double ppp)
    {
        if (ModulosDe(pz, dato) is not { } mods)
        {
            if (pantalla) Vacio(dc, caja);
            return;
        }
        double altoNumero = pz.ConNumero ? (pz.Pt * PtAMm * 1.2 + SeparaNumero) * escala : 0;
        double altoBarras = Math.Max(escala, caja.Height - altoNumero);
        double porPunto = 25.4 / ppp * escala;
        int total = mods.Length + 20;
        double mod = Math.Max(porPunto, Math.Floor(caja.Width / total / porPunto) * porPunto);
        double x0 = caja.X + Math.Max(0, (caja.Width - mod * total) / 2) + 10 * mod;
        // Las barras juntas se dibujan como un solo rectángulo: sin costuras entre ellas.
        for (int i = 0; i < mods.Length; )
        {
            if (!mods[i]) { i++; continue; }
            int j = i;
            while (j < mods.Length && mods[j]) j++;
            dc.FillRectangle(tinta, new Rect(x0 + i * mod, caja.Y, (j - i) * mod, altoBarras));
            i = j;
        }
        if (!pz.ConNumero) return;
        var numero = new FormattedText(dato.Trim(), Cl, FlowDirection.LeftToRight, Letra(pz), Math.Max(0.5, pz.Pt * PtAMm * escala), tinta);
        dc.DrawText(numero, new Point(caja.Center.X - numero.Width / 2, caja.Y + altoBarras + SeparaNumero * escala));
    }

    // La imagen de la pieza (PNG o JPG en base64), leída una vez y guardada por su contenido.
    private static Avalonia.Media.Imaging.Bitmap? ImagenDe(string base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        int clave = base64.GetHashCode();
        lock (_imagenes)
        {
            if (_imagenes.TryGetValue(clave, out var ya) && ya.Item1 == base64) return ya.Item2;
            try
            {
                var coma = base64.IndexOf(',');
                using var ms = new MemoryStream(Convert.FromBase64String(base64.StartsWith("data:") && coma > 0 ? base64[(coma + 1)..] : base64));
                var bmp = new Avalonia.Media.Imaging.Bitmap(ms);
                _imagenes[clave] = (base64, bmp);
                return bmp;
            }
            catch { return null; }
        }
    }

    #endregion
    #region Archivo .etiqueta

    /// <summary>El diseño de la etiqueta como archivo (JSON): medidas, forma, piezas y, si los hay,
    /// los datos de dónde sale la información (<paramref name="datos"/>).</summary>
    public static string ArchivoJson(Plantilla p, DatosEtiqueta? datos)
        => JsonSerializer.Serialize(new ArchivoEtiqueta(1, p.Nombre, Math.Round(p.Ancho, 2), Math.Round(p.Alto, 2),
            AJson(p.Piezas), datos, FormatoAJson(p)), new JsonSerializerOptions { WriteIndented = true });

    /// <summary>La plantilla de un archivo de etiqueta, o null si no es uno.</summary>
    public static Plantilla? DeArchivoJson(string json)
    {
        try
        {
            if (JsonSerializer.Deserialize<ArchivoEtiqueta>(json) is not { GescomEtiqueta: > 0 } a) return null;
            var p = new Plantilla
            {
                Nombre = a.Nombre ?? "", Uso = UsoUniversal,
                Ancho = Math.Clamp(a.AnchoMm, 5, 1000), Alto = Math.Clamp(a.AltoMm, 5, 1000),
                Piezas = DeJson(a.Piezas),
            };
            FormatoDeJson(p, a.Formato);
            return p;
        }
        catch { return null; }
    }

    /// <summary>Los datos que trae guardados un archivo de etiqueta, o null si no trae o no se lee.</summary>
    public static DatosEtiqueta? DatosDeArchivo(string ruta)
    {
        try { return JsonSerializer.Deserialize<ArchivoEtiqueta>(File.ReadAllText(ruta))?.Datos; }
        catch { return null; }
    }

    /// <summary>El diseño que va dentro de una etiqueta ZPL tras <see cref="MarcaZpl"/>: base64 del
    /// texto comprimido (deflate). Null si no se entiende.</summary>
    public static string? Descomprimir(string texto)
    {
        try
        {
            var bytes = Convert.FromBase64String((texto ?? "").Trim());
            using var entrada = new MemoryStream(bytes);
            // Se acepta también gzip (empieza con 1F 8B).
            using Stream z = bytes.Length > 2 && bytes[0] == 0x1F && bytes[1] == 0x8B
                ? new GZipStream(entrada, CompressionMode.Decompress)
                : new DeflateStream(entrada, CompressionMode.Decompress);
            using var lector = new StreamReader(z, Encoding.UTF8);
            return lector.ReadToEnd();
        }
        catch { return null; }
    }

    #endregion
}
