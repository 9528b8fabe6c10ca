using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace PrivoRix.Services;

/// <summary>
/// Abre diseños de etiqueta que se hicieron en otros programas y los convierte en una <see cref="Etiquetador.Plantilla"/> de Gescom, para poder
/// imprimirlos sin rehacerlos a mano. Lee dos formatos:
/// <list type="bullet">
/// <item><b>ZPL</b> — el texto que se manda a las impresoras térmicas: un archivo con el ZPL adentro.</item>
/// <item><b>DYMO</b> — el XML de las etiquetas de DYMO, en su formato viejo y en el nuevo.</item>
/// </list>
/// Lo que no se puede pasar se <b>avisa</b>.
///
/// <para><b>Qué se entiende del ZPL.</b> Bloques de texto (^FO/^FT con ^A, ^CF, ^FB, ^FH), códigos de barras (^BC, ^B3, ^BE, ^B8, ^BU, ^B2,
/// ^BK, ^BQ) traducidos a la simbología de Gescom, cajas y líneas (^GB), círculos y óvalos (^GC, ^GE) y dibujos que vienen dentro del
/// archivo (^GFA). Los comandos que sólo ajustan la impresora (velocidad, oscuridad, cantidad, codificación…) se ignoran; los demás se avisan.
/// Las etiquetas de Gescom llevan además su propio diseño, que se recupera tal cual.</para>
///
/// <para><b>Qué se entiende del DYMO.</b> Textos, códigos de barras y QR, líneas, cajas y óvalos, e imágenes que vienen dentro del mismo
/// archivo en base64. Las fechas y los contadores quedan como texto fijo y se avisa.</para>
/// </summary>
public static partial class EtiquetasDeOtros
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Qué resultó de abrirlo. <see cref="P"/> es <c>null</c> si no se pudo traducir nada.
    /// <see cref="Avisos"/> lleva lo que NO se trajo — y por qué — para que el que abrió el archivo lo sepa y lo arregle a mano.
    /// </summary>
    public sealed record Resultado(Etiquetador.Plantilla? P, List<string> Avisos, string? Error);

    // ------------------------------------------------------------------ abrir

    /// <summary>Abre el archivo y lo traduce: si es ZPL (por adentro) o DYMO (el XML).</summary>
    public static Resultado Abrir(string ruta)
    {
        try
        {
            var texto = File.ReadAllText(ruta);
            var nombre = Path.GetFileNameWithoutExtension(ruta);
            // El DYMO es XML; el ZPL lleva ^XA.
            if (texto.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<'))
                return Dymo(texto, nombre);
            if (texto.Contains("^XA", StringComparison.OrdinalIgnoreCase))
                return Zpl(texto, nombre);
            return new Resultado(null, new List<string>(), "Ese archivo no es ZPL ni una etiqueta de DYMO.");
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Etiquetas de otros: abrir", ex);
            return new Resultado(null, new List<string>(), "No se pudo leer el archivo: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------ ZPL

    /// <param name="puntosPorMm">A cuánto está la impresora: 8 puntos por mm si no se dice otra cosa.</param>
    public static Resultado Zpl(string zpl, string nombre, double puntosPorMm = 8)
    {
        var avisos = new List<string>();
        // La etiqueta de Gescom lleva adentro su propio diseño: si se trae esa, no se vuelve a adivinar del dibujo.
        var inicio = zpl.IndexOf("GESCOM-ETIQUETA-1:", StringComparison.Ordinal);
        if (inicio >= 0)
        {
            // The embedded payload ends at the next command, line break or end of file, whichever
            // comes first.
            var fin = zpl.IndexOfAny(['^', '~', '\r', '\n'], inicio + "GESCOM-ETIQUETA-1:".Length);
            // If unpacking or parsing fails, the code falls through and rebuilds the label from
            // the drawing commands instead.
            if (Etiquetador.Descomprimir(zpl[(inicio + "GESCOM-ETIQUETA-1:".Length)..(fin < 0 ? zpl.Length : fin)].Trim()) is { } json
                && Etiquetador.DeArchivoJson(json) is { } guardada)
            {
                if (guardada.Nombre.Trim().Length == 0) guardada.Nombre = nombre;
                return new Resultado(guardada, avisos, null);
            }
        }

        var sinTraducir = new SortedSet<string>();
        var pl = new Etiquetador.Plantilla { Nombre = nombre, Uso = "universal" };
        var campos = new Dictionary<string, string>();

        // ^LH corre el origen de todo lo que sigue; ^FO/^FT dan la posición del campo.
        var lhX = 0.0;
        var lhY = 0.0;
        var foX = 0.0;
        var foY = 0.0;
        // Converts printer dots to millimetres. For example, 203 dots at 8 dots per mm gives 25.38
        // mm.
        double Mm(double puntos) => Math.Round(puntos / puntosPorMm, 2);
        // Field positions are always ^LH plus ^FO/^FT. ^LH itself is never reset, so it carries
        // over to every later field.
        double X() => lhX + foX;
        double Y() => lhY + foY;
        // El alto de letra actual (h) y el que fija ^CF para los campos que no traen el suyo.
        var h = 20.0; var wRaro = 20.0;
        double modulo = 2, barraAlto = 80;                                // BY — ancho de la barra angosta y alto de las barras
        double lineaFija = 0;                                             // FB — el bloque de texto tiene ancho fijo
        var justFija = 0;                                                 // FB — con qué se justifica
        var desdeBase = false;                                            // FT — la posición es la de abajo del campo
        var hexTexto = false;                                             // FH — el texto trae caracteres escritos en hex (_20, _25…)
        double papelAncho = 0, papelAlto = 0;                             // PW, LL — el tamaño que pide la impresora
        string r = "", simb = "code128";                                  // qué campo se está armando ("barras", "qr") y su simbología
        double det = 0;                                                   // el alto de las barras del código que se está armando
        var conNumero = true;                                             // el número de abajo de la barra
        double qrMult = 2;                                                // el QR: ancho de punto
        var w = false;                                                    // estamos dentro de un bloque  ^XA … ^XZ  (una etiqueta)

        var i = 0;
        while (i < zpl.Length)
        {
            // Los comandos empiezan con ^ (o con ~) y van de a dos letras.
            if (zpl[i] is not ('^' or '~')) { i++; continue; }
            if (i + 2 >= zpl.Length) break;
            // ^A lleva la fuente pegada a la orden (^A0N,20,20), salvo ^A@.
            var cmd = char.ToUpperInvariant(zpl[i + 1]) == 'A' && zpl[i + 2] != '@' ? "A" : zpl.Substring(i + 1, 2).ToUpperInvariant();
            var desde = i + 1 + cmd.Length;
            string datos;
            switch (cmd)
            {
                case "FD" or "FV":
                {
                    // Field data runs to the next ^FS rather than the next caret, because the text
                    // itself may hold ^ or ~. Without a ^FS it takes the rest of the file.
                    var fin = zpl.IndexOf("^FS", desde, StringComparison.OrdinalIgnoreCase);
                    if (fin < 0) fin = zpl.Length;
                    // Moving i to the ^FS leaves that ^FS to be read as its own command on the
                    // next pass, which resets the per-field state.
                    datos = zpl[desde..fin]; i = fin;          // el texto puede traer ^ y ~ sueltos: llega hasta el ^FS
                    break;
                }
                default:
                {
                    var fin = zpl.IndexOfAny(['^', '~'], desde);
                    if (fin < 0) fin = zpl.Length;
                    datos = zpl[desde..fin]; i = fin;
                    break;
                }
            }

            // Line breaks inside a command's parameters are dropped before splitting on commas.
            // Par returns "" for a missing position, so Num falls back to its default.
            var p = datos.Replace("\r", "").Replace("\n", "").Split(',');
            string Par(int k) => k < p.Length ? p[k].Trim() : "";

            switch (cmd)
            {
                // Lo que sólo ajusta la impresora (velocidad, oscuridad, cantidad, codificación…) no cambia el diseño.
                case "TA": case "JZ": case "PO": case "MT": case "LT": case "XF": case "DF": case "MF": case "JU":
                case "PQ": case "MD": case "SD": case "ID": case "LS": case "FX": case "CI": case "PR": case "LR":
                case "FR": case "MM": case "PM": case "JM": case "MN":
                    break;

                case "XA":
                    w = true;
                    break;
                // Se traduce la primera etiqueta del archivo.
                case "XZ":
                    // Only the first ^XA…^XZ block is read. Jumping i to the end stops the loop,
                    // so any later labels in the file are skipped silently.
                    if (w) i = zpl.Length;
                    break;
                case "PW": papelAncho = Num(Par(0)); break;
                case "LL": papelAlto = Num(Par(0)); break;

                case "LH": lhX = Num(Par(0)); lhY = Num(Par(1)); break;
                // FO es la esquina de arriba a la izquierda; FT es la parte de abajo del campo.
                case "FO":
                    foX = Num(Par(0)); foY = Num(Par(1));
                    desdeBase = false;
                    break;
                case "FT":
                    foX = Num(Par(0)); foY = Num(Par(1));
                    desdeBase = true;
                    break;
                case "CF":
                    // ^CF changes the default only when it gives a positive height. Either way,
                    // the current height snaps to that default.
                    if (Num(Par(1)) > 0) wRaro = Num(Par(1));
                    h = wRaro;
                    break;
                // Letra: "A0N,24,18". Sin alto se queda el de ^CF.
                case "A":
                {
                    var tamaño = Num(p.Length > 1 ? p[1] : "");
                    // A missing or zero height in ^A keeps the ^CF default.
                    h = tamaño > 0 ? tamaño : wRaro;
                    break;
                }
                case "A@": { var t = Num(Par(1)); h = t > 0 ? t : wRaro; break; }
                case "BY":
                    // ^BY values are kept only when positive, so a partial ^BY leaves the rest of
                    // the earlier settings in place.
                    if (Num(Par(0)) > 0) modulo = Num(Par(0));
                    if (Num(Par(2)) > 0) barraAlto = Num(Par(2));
                    break;
                case "FB":
                {
                    lineaFija = Num(Par(0));
                    var just = Par(3).ToUpperInvariant();
                    justFija = just == "C" ? 1 : just == "R" ? 2 : 0;       // L o J = a la izquierda
                    break;
                }
                case "FH":
                    hexTexto = true;
                    break;

                // Códigos de barras de una dimensión: el campo que sigue es el código.
                case "BC": case "B3": case "BE": case "B8": case "BU": case "B2": case "BK":
                {
                    r = "barras";
                    simb = cmd switch { "B3" => "code39", "BE" => "ean13", "B8" => "ean8", "BU" => "upca", "B2" => "itf", "BK" => "codabar", _ => "code128" };
                    // En ^B3 y ^BK el alto y el número de abajo van un lugar más adelante.
                    var (iAlto, iNumero) = cmd is "B3" or "BK" ? (2, 3) : (1, 2);
                    // The height falls back to the ^BY bar height when the barcode command gives
                    // none.
                    det = Num(Par(iAlto)) > 0 ? Num(Par(iAlto)) : barraAlto;
                    // Only an explicit "N" hides the number under the bars. A missing value shows
                    // it.
                    conNumero = Par(iNumero).ToUpperInvariant() != "N";
                    break;
                }
                // Código QR: el tercer dato es el ancho de punto.
                case "BQ":
                    r = "qr";
                    qrMult = Num(Par(2)) > 0 ? Num(Par(2)) : 2;
                    break;

                case "FD": case "FV":
                {
                    // ^FH applies to the next field only, so it is cleared here, right after use.
                    var dato = hexTexto ? QuitarEscapes(datos) : datos; hexTexto = false;
                    if (r == "barras")
                    {
                        var pieza = new Etiquetador.Pieza { Tipo = "barras", Texto = dato.Trim(), Simbologia = simb, ConNumero = conNumero, Pt = 8 };
                        var mods = Etiquetador.ModulosDe(pieza, pieza.Texto);
                        if (mods is null)
                        {
                            avisos.Add($"El código «{pieza.Texto}» no sirve para {Etiquetador.NombreSimbologia(simb)}: quedó como Code 128.");
                            // If the data doesn't fit the requested symbology, it falls back to
                            // Code 128. If even that yields no modules, the width is set to 30 mm
                            // below.
                            pieza.Simbologia = "code128"; mods = Etiquetador.ModulosDe(pieza, pieza.Texto);
                        }
                        // El ancho sale de los módulos del código por el ancho de la barra angosta (^BY).
                        pieza.W = mods is not null ? Math.Round(mods.Length * modulo / puntosPorMm, 3) : 30;
                        var td = Mm(det);
                        // The interpretation line adds its text height to the bar height. 8 pt ×
                        // 25.4/72 × 1.2 + 0.8 ≈ 4.19 mm, so 80 dots of bars (10 mm) give 14.19 mm.
                        pieza.H = Math.Round(td + (conNumero ? pieza.Pt * (25.4 / 72) * 1.2 + 0.8 : 0), 2);
                        // With ^FT the position is the bottom of the bars, so the bar height is
                        // subtracted to get the top.
                        pieza.X = Mm(X()); pieza.Y = Mm(desdeBase ? Y() - det : Y());
                        pl.Piezas.Add(pieza);
                        break;
                    }
                    // Con ^BQ el campo empieza con el nivel de corrección y el modo ("QA,"); lo de después de la coma es el código.
                    if (r == "qr")
                    {
                        var coma = dato.IndexOf(',');
                        // The prefix is removed only when the comma sits within the first four
                        // characters. A comma further in is treated as part of the code.
                        if (coma is >= 0 and <= 3) dato = dato[(coma + 1)..];
                        var lado = 12.0;   // si el código no se puede armar, queda de 12 mm
                        // The side is the matrix size plus one module of margin on each side,
                        // times the dot width. For example, a 21×21 matrix at a width of 2 and 8
                        // dots per mm gives 23 × 2 / 8 = 5.75 mm. Any failure building the matrix
                        // leaves the 12 mm fallback.
                        try { lado = Math.Round((CodigoQr.Matriz(dato, -1).GetLength(0) + 2) * qrMult / puntosPorMm, 2); }
                        catch { }
                        // With ^FT, lado is in mm, so it is turned back into dots before being
                        // subtracted from the dot position.
                        pl.Piezas.Add(new() { Tipo = "qr", Texto = dato, X = Mm(X()), Y = Mm(desdeBase ? Y() - lado * puntosPorMm : Y()), W = lado, H = lado });
                        break;
                    }
                    // Blank text fields add no piece, but the field still ends at ^FS.
                    if (dato.Trim().Length <= 0) break;
                    // El alto del ZPL va en puntos de la impresora; se pasa a puntos de letra y se achica un poco para que se vea igual.
                    var texto = new Etiquetador.Pieza { Tipo = "texto", Texto = dato.Replace("\\&", "\n"),
                        Pt = Math.Round(Math.Max(4, h / puntosPorMm / (25.4 / 72) * 0.85), 1),
                        Alinear = justFija };
                    texto.X = Mm(X()); texto.Y = Mm(desdeBase ? Y() - h : Y());
                    // With ^FB, the width is fixed and the text is fitted to it. Without ^FB, the
                    // piece starts 3 mm wide and the last argument asks AjustarTexto to size it
                    // from the text.
                    if (lineaFija > 0)
                    {
                        texto.W = Mm(lineaFija);
                        Etiquetador.AjustarTexto(texto, campos, 400, false);
                    }
                    else
                    {
                        texto.W = 3;
                        Etiquetador.AjustarTexto(texto, campos, 400, true);
                    }
                    pl.Piezas.Add(texto);
                    break;
                }
                // Fin del campo: lo que se había fijado para él se olvida.
                case "FS":
                    r = "";
                    lineaFija = 0;
                    justFija = 0;
                    h = wRaro;
                    break;

                // Caja: ancho, alto, grosor, color (B o W) y redondeo de las esquinas (0 a 8).
                case "GB":
                {
                    // Missing sizes default to 1 dot, and every size is at least 1, so an empty
                    // ^GB still draws a one-dot mark.
                    var anchoCaja = Math.Max(1, Num(Par(0), 1));
                    var altoCaja = Math.Max(1, Num(Par(1), 1));
                    var gB = Math.Max(1, Num(Par(2), 1));
                    anchoCaja = Math.Max(anchoCaja, gB); altoCaja = Math.Max(altoCaja, gB);   // un grosor mayor que la caja la agranda
                    var negro = Par(3).ToUpperInvariant() != "W";
                    Etiquetador.Pieza g;
                    // Si el grosor no llena la caja es un marco; si la llena, es una caja rellena o, si es angosta, una línea.
                    if (gB < Math.Min(anchoCaja, altoCaja))
                        g = new() { Tipo = "caja", Grosor = Math.Max(0.1, Mm(gB)), Radio = Math.Round(Num(Par(4), 0) / 8 * Math.Min(Mm(anchoCaja), Mm(altoCaja)) / 2, 2) };
                    else if (Math.Min(anchoCaja, altoCaja) > 4 * puntosPorMm / 8 * 4)
                        g = new() { Tipo = "caja", Grosor = 0, Relleno = negro ? "#000000" : "#FFFFFF" };
                    else g = new() { Tipo = "linea" };
                    // A white (W) box is kept as white ink, so it erases what lies under it.
                    if (!negro) g.Tinta = "#FFFFFF";
                    g.X = Mm(X()); g.Y = Mm(Y()); g.W = Mm(anchoCaja); g.H = Mm(altoCaja);
                    pl.Piezas.Add(g);
                    break;
                }
                // Círculo (^GC: diámetro, grosor) u óvalo (^GE: ancho, alto, grosor).
                case "GC" or "GE":
                {
                    var d = Num(Par(0), 8); var d2 = cmd == "GC" ? d : Num(Par(1), 8);
                    var grosor = Math.Max(1, Num(Par(cmd == "GC" ? 1 : 2), 1));
                    var e = new Etiquetador.Pieza { Tipo = "elipse", X = Mm(X()), Y = Mm(Y()), W = Mm(d), H = Mm(d2), Grosor = Math.Max(0.1, Mm(grosor)) };
                    // When the stroke reaches half the shorter diameter, the ring closes up, so
                    // the shape is drawn as a solid black fill instead.
                    if (grosor >= Math.Min(d, d2) / 2) { e.Grosor = 0; e.Relleno = "#000000"; }   // relleno entero
                    pl.Piezas.Add(e);
                    break;
                }
                // Un dibujo que viene dentro del mismo archivo: ^GFA,bytes totales,bytes del campo,bytes por fila,datos.
                case "GF":
                {
                    // Splitting into at most five parts keeps any commas inside the data, which
                    // mark row ends, in the last part.
                    var fg = datos.Split(',', 5);
                    // Only the ASCII-hex form "A" with a positive bytes-per-row count is decoded.
                    // Anything else is reported as ^GF.
                    if (fg.Length == 5 && fg[0].Trim().ToUpperInvariant() == "A" && int.TryParse(fg[3].Trim(), out var porFila) && porFila > 0
                        && !fg[4].TrimStart().StartsWith(":Z64:", StringComparison.OrdinalIgnoreCase)
                        && !fg[4].TrimStart().StartsWith(":B64:", StringComparison.OrdinalIgnoreCase))
                    {
                        var dibu = DescomprimirGf(fg[4], porFila);
                        // Trailing bytes that don't make a full row are dropped by the integer
                        // division.
                        var totalFilas = dibu.Length / porFila;
                        if (totalFilas <= 0) break;
                        var png = PngDePuntos(dibu, porFila, totalFilas);
                        if (png is not null)
                            pl.Piezas.Add(new() { Tipo = "imagen", Imagen = png, X = Mm(X()), Y = Mm(Y()), W = Mm(porFila * 8), H = Mm(totalFilas), Nombre = "Dibujo" });
                        break;
                    }
                    sinTraducir.Add("^GF"); break;
                }
                default:
                    // Unknown commands are reported only inside a label block, and only when they
                    // look like real command names. Stray carets in other text are not listed.
                    if (w && cmd.All(c => char.IsLetterOrDigit(c) || c == '@')) sinTraducir.Add("^" + cmd);
                    break;
            }
        }

        if (pl.Piezas.Count == 0)
            return new Resultado(null, avisos, "No se encontró nada que se pueda traducir en ese ZPL.");

        // El tamaño lo da ^PW/^LL; si no viene, el de lo que hay adentro.
        var anchoEtiqueta = papelAncho > 0 ? Mm(papelAncho) : pl.Piezas.Max(x => x.X + x.W) + 2;
        var altoEtiqueta = papelAlto > 0 ? Mm(papelAlto) : pl.Piezas.Max(x => x.Y + x.H) + 2;
        pl.Ancho = Math.Round(Math.Clamp(anchoEtiqueta, 10, 300), 1);
        pl.Alto = Math.Round(Math.Clamp(altoEtiqueta, 10, 300), 1);
        foreach (var pz in pl.Piezas)
        {
            // ^FT and ^LH can leave pieces above or left of the origin. They are pinned to 0
            // instead.
            pz.X = Math.Max(0, pz.X);
            pz.Y = Math.Max(0, pz.Y);
        }
        if (sinTraducir.Count > 0) avisos.Add("No se tradujeron estos comandos: " + string.Join(" ", sinTraducir) + ".");
        return new Resultado(pl, avisos, null);
    }

    /// <summary>Cambia los caracteres escritos en hex con ^FH (<c>_41</c>) por el caracter.</summary>
    private static string QuitarEscapes(string s)
    {
        var bytes = new List<byte>();
        for (int k = 0; k < s.Length; k++)
        {
            // Only an underscore followed by two hex digits is decoded. Any other underscore is
            // kept as written.
            if (s[k] == '_' && k + 2 < s.Length && byte.TryParse(s.AsSpan(k + 1, 2), NumberStyles.HexNumber, Inv, out var b))
            {
                bytes.Add(b);
                k += 2;
            }
            else bytes.AddRange(Encoding.UTF8.GetBytes(s[k].ToString()));
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    /// <summary>
    /// Descomprime los datos de un ^GFA a <paramref name="porFila"/> bytes por fila. Las letras G…Y y g…z repiten el hex que sigue; la coma
    /// completa la fila con 0, el ! con F y los dos puntos repiten la fila de arriba.
    /// </summary>
    private static byte[] DescomprimirGf(string datos, int porFila)
    {
        var anchoHex = porFila * 2;
        var filas = new List<string>();
        var fila = new StringBuilder();
        void Cerrar()
        {
            if (fila.Length < anchoHex) fila.Append('0', anchoHex - fila.Length);
            // A row that overflows is cut to the row width, and a short one is padded with 0
            // (white).
            filas.Add(fila.ToString(0, anchoHex));
            fila.Clear();
        }

        var repetir = 0;
        foreach (var ch in datos)
        {
            if (ch is '\n' or '\r' or ' ') continue;
            // Repeat letters add up. For example, "hH" is 40 + 2 = 42 copies of the next hex
            // digit, and a bare digit counts once.
            if (ch is >= 'G' and <= 'Y') repetir += ch - 'G' + 1;
            else if (ch is >= 'g' and <= 'z') repetir += (ch - 'g' + 1) * 20;
            else if (ch == ',') { Cerrar(); repetir = 0; }
            else if (ch == '!') { fila.Append('F', Math.Max(0, anchoHex - fila.Length)); Cerrar(); repetir = 0; }
            else if (ch == ':') { filas.Add(filas.Count > 0 ? filas[^1] : new string('0', anchoHex)); repetir = 0; }
            else if (Uri.IsHexDigit(ch))
            {
                fila.Append(char.ToUpperInvariant(ch), Math.Max(1, repetir));
                repetir = 0;
                // Rows can run on without commas, so any full row is split off as soon as it
                // fills.
                while (fila.Length >= anchoHex)
                {
                    filas.Add(fila.ToString(0, anchoHex));
                    fila.Remove(0, anchoHex);
                }
            }
        }
        if (fila.Length > 0) Cerrar();

        byte[] bytes = new byte[filas.Count * porFila];
        for (int n = 0; n < filas.Count; n++)
            for (int k = 0; k < porFila; k++) bytes[n * porFila + k] = Convert.ToByte(filas[n].Substring(k * 2, 2), 16);
        return bytes;
    }

    /// <summary>Arma un PNG (en base64) de los puntos del dibujo: <paramref name="porFila"/> bytes por fila y <paramref name="filas"/> filas.</summary>
    private static string? PngDePuntos(byte[] puntos, int porFila, int filas)
    {
        try
        {
            var ancho = porFila * 8;
            using var bmp = new WriteableBitmap(new Avalonia.PixelSize(ancho, filas), new Avalonia.Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (var frame = bmp.Lock())
            {
                // The buffer uses the stride from Lock, which may be larger than width × 4. Every
                // row starts from zero, meaning transparent.
                var fila = new byte[frame.RowBytes];
                for (int y = 0; y < filas; y++)
                {
                    Array.Clear(fila);
                    for (int x = 0; x < ancho; x++)
                        // Bit más importante del byte primero; 1 = punto negro.
                        if ((puntos[y * porFila + x / 8] & (0x80 >> (x % 8))) != 0)
                        {
                            // With premultiplied alpha, only alpha = 255 is needed for black. B, G
                            // and R stay 0.
                            fila[x * 4 + 3] = 255;          // BGRA: negro y opaco
                        }
                    Marshal.Copy(fila, 0, frame.Address + y * frame.RowBytes, fila.Length);
                }
            }
            using var ms = new MemoryStream();
            bmp.Save(ms);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception ex) { Bitacora.Escribir("Etiquetas de otros: dibujo ZPL", ex); return null; }
    }

    // ------------------------------------------------------------------ DYMO

    /// <summary>
    /// Una etiqueta de DYMO: el formato viejo (<c>DieCutLabel</c>/<c>ContinuousLabel</c>, en twips) o el nuevo (<c>DYMOLabel</c>, en pulgadas).
    /// </summary>
    public static Resultado Dymo(string xml, string nombre)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch { return new Resultado(null, new List<string>(), "Ese archivo no es una etiqueta de DYMO (no es un XML válido)."); }

        var raiz = doc.Root;
        if (raiz is null) return new Resultado(null, new List<string>(), "El archivo está vacío.");

        var avisos = new List<string>();
        var sinTraducir = new SortedSet<string>();
        var pl = new Etiquetador.Plantilla { Nombre = nombre, Uso = "universal" };

        void PonerBarras(string dato, string tipo, bool conNumero, double x, double y, double w, double h)
        {
            // QR is decided by the type name alone. It is centred in the shorter side of the box.
            var simb = SimbologiaDeDymo(tipo, out var esQr);
            if (esQr)
            {
                var lado = Math.Min(w, h);
                pl.Piezas.Add(new() { Tipo = "qr", Texto = dato, X = x + (w - lado) / 2, Y = y, W = lado, H = lado });
                return;
            }
            // PDF417 and Data Matrix have no Gescom equivalent and are only listed.
            if (tipo.Contains("pdf", StringComparison.OrdinalIgnoreCase) || tipo.Contains("matrix", StringComparison.OrdinalIgnoreCase))
            {
                sinTraducir.Add("código " + tipo); return;
            }
            var pieza = new Etiquetador.Pieza { Tipo = "barras", Texto = dato, Simbologia = simb, ConNumero = conNumero, Pt = 8, X = x, Y = y, W = w, H = h };
            if (Etiquetador.ModulosDe(pieza, dato) is null)
            {
                pieza.Simbologia = "code128";
                avisos.Add($"El código «{dato}» no sirve para {tipo}: quedó como Code 128.");
            }
            pl.Piezas.Add(pieza);
        }

        void PonerTexto(string texto, string fuente, double pt, bool negrita, bool cursiva, bool subrayado,
            string tinta, string alinear, double x, double y, double w, double h)
        {
            if (texto.Trim().Length == 0) return;
            var fuentes = Etiquetador.Fuentes();
            var t = new Etiquetador.Pieza
            {
                Tipo = "texto", Texto = texto, Pt = pt > 0 ? pt : 10, Negrita = negrita, Cursiva = cursiva, Subrayado = subrayado,
                X = x, Y = y, W = Math.Max(3, w), H = Math.Max(2, h),
                // La fuente que no se tiene queda en blanco: se usa la de reserva.
                Fuente = fuentes.FirstOrDefault(f => f.Equals(fuente, StringComparison.OrdinalIgnoreCase)) ?? "",
                Tinta = tinta.Length > 0 ? tinta : "#000000",
                Alinear = alinear.ToLowerInvariant() switch { "center" => 1, "right" => 2, _ => 0 },
            };
            pl.Piezas.Add(t);
        }

        const int escala = 1440;   // unidades de las etiquetas viejas de DYMO: twips, un vigésimo de punto
        // For example, 1440 twips is one inch, 25.4 mm.
        double Tw(string? s) => Math.Round(Num(s) / escala * 25.4, 2);
        var datosTexto = new Dictionary<string, string>();

        if (raiz.Name.LocalName is "DieCutLabel" or "ContinuousLabel")
        {
            // The old format gives the label size through the RoundRectangle under DrawCommands.
            var roundRect = Descendiente(Hijo(raiz, "DrawCommands"), "RoundRectangle");
            var ancho = Tw(Atributo(roundRect, "Width")); var alto = Tw(Atributo(roundRect, "Height"));
            // «Landscape» pone el lado largo a lo ancho.
            var picada = Uno(Hijo(raiz, "PaperOrientation")).Equals("Landscape", StringComparison.OrdinalIgnoreCase);
            // Whatever order the width and height come in, Landscape puts the longer side across
            // and any other orientation puts it down.
            pl.Ancho = picada ? Math.Max(ancho, alto) : Math.Min(ancho, alto);
            pl.Alto = picada ? Math.Min(ancho, alto) : Math.Max(ancho, alto);
            foreach (var objeto in raiz.Elements().Where(e => e.Name.LocalName == "ObjectInfo"))
            {
                var bounds = Hijo(objeto, "Bounds");
                double bx = Tw(Atributo(bounds, "X")), by = Tw(Atributo(bounds, "Y")),
                    bw = Tw(Atributo(bounds, "Width")), bh = Tw(Atributo(bounds, "Height"));
                // Each ObjectInfo holds its bounds plus a single object. Only the first child that
                // isn't Bounds is read.
                var hijo = objeto.Elements().FirstOrDefault(e => e.Name.LocalName != "Bounds");
                if (hijo is null) continue;
                switch (hijo.Name.LocalName)
                {
                    case "TextObject" or "AddressObject" or "CounterObject" or "DateTimeObject":
                    {
                        var spans = hijo.Descendants().Where(e => e.Name.LocalName == "Element").ToList();
                        var texto = string.Concat(spans.Select(e => Hijo(e, "String")?.Value ?? ""));
                        var fuente = Descendiente(spans.FirstOrDefault(), "Font");
                        PonerTexto(texto, Atributo(fuente, "Family"), Num(Atributo(fuente, "Size")),
                            Atributo(fuente, "Bold").Equals("True", StringComparison.OrdinalIgnoreCase),
                            Atributo(fuente, "Italic").Equals("True", StringComparison.OrdinalIgnoreCase),
                            Atributo(fuente, "Underline").Equals("True", StringComparison.OrdinalIgnoreCase),
                            Color(Descendiente(spans.FirstOrDefault(), "ForeColor") ?? Hijo(hijo, "ForeColor")),
                            Uno(Hijo(hijo, "HorizontalAlignment")), bx, by, bw, bh);
                        // La fecha y el contador los calcula DYMO al imprimir: acá queda el texto de muestra.
                        if (hijo.Name.LocalName is "DateTimeObject" or "CounterObject")
                            avisos.Add("«" + hijo.Name.LocalName + "» quedó como un texto fijo.");
                        break;
                    }
                    case "BarcodeObject":
                        PonerBarras(Uno(Hijo(hijo, "Text")), Uno(Hijo(hijo, "Type")),
                            !Uno(Hijo(hijo, "TextPosition")).Equals("None", StringComparison.OrdinalIgnoreCase), bx, by, bw, bh);
                        break;
                    case "ShapeObject":
                    {
                        var tipo = Uno(Hijo(hijo, "ShapeType"));
                        var grosor = Math.Max(0.1, Tw(Uno(Hijo(hijo, "LineWidth"))));
                        var linea = Color(Hijo(hijo, "LineColor"));
                        var relleno = Color(Hijo(hijo, "FillColor"));
                        Etiquetador.Pieza forma = tipo switch
                        {
                            "HorizontalLine" => new() { Tipo = "linea", X = bx, Y = by + (bh - grosor) / 2, W = bw, H = grosor },
                            "VerticalLine" => new() { Tipo = "linea", X = bx + (bw - grosor) / 2, Y = by, W = grosor, H = bh },
                            "Ellipse" => new() { Tipo = "elipse", X = bx, Y = by, W = bw, H = bh, Grosor = grosor, Relleno = relleno },
                            _ => new() { Tipo = "caja", X = bx, Y = by, W = bw, H = bh, Grosor = grosor, Relleno = relleno },
                        };
                        if (linea.Length > 0) forma.Tinta = linea;
                        pl.Piezas.Add(forma);
                        break;
                    }
                    case "ImageObject":
                    {
                        var datos = Uno(Hijo(hijo, "Image"));
                        // Short content, 100 characters or fewer, is taken as a reference to an
                        // outside file rather than inline base64.
                        if (datos != null && datos.Length > 100)
                            pl.Piezas.Add(new() { Tipo = "imagen", Imagen = datos.Replace(("\n"), "").Replace(("\r"), "").Replace(" ", ""),
                                X = bx, Y = by, W = bw, H = bh });
                        else sinTraducir.Add("una imagen que no viene dentro del archivo");
                        break;
                    }
                    default:
                        sinTraducir.Add(hijo.Name.LocalName);
                        break;
                }
            }
        }
        else
        {
            // The new format may wrap DYMOLabel inside another root or use it as the root. A
            // DYMOLabel under the root is tried first.
            var dymoLabel = Descendiente(raiz, "DYMOLabel") ?? (raiz.Name.LocalName == "DYMOLabel" ? raiz : null);
            if (dymoLabel is null)
                return new Resultado(null, avisos, "Ese XML no es una etiqueta de DYMO que se pueda leer.");

            // La zona de impresión es la etiqueta menos un margen igual a cada lado.
            var drawCmds2 = Hijo(dymoLabel, "DYMORect");
            var margenX = Pulgadas(Hijo(Hijo(drawCmds2, "DYMOPoint"), "X"));
            var margenY = Pulgadas(Hijo(Hijo(drawCmds2, "DYMOPoint"), "Y"));
            // DYMORect is the printable area, so its size plus the margin on both sides gives the
            // label size.
            pl.Ancho = Pulgadas(Hijo(Hijo(drawCmds2, "Size"), "Width")) + 2 * margenX;
            pl.Alto = Pulgadas(Hijo(Hijo(drawCmds2, "Size"), "Height")) + 2 * margenY;
            foreach (var objeto in Descendiente(dymoLabel, "LabelObjects")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var desc = Hijo(objeto, "ObjectLayout");
                var posicion = Hijo(desc, "DYMOPoint");
                var size = Hijo(desc, "Size");
                double x = Pulgadas(Hijo(posicion, "X")), y = Pulgadas(Hijo(posicion, "Y")),
                    w = Pulgadas(Hijo(size, "Width")), h = Pulgadas(Hijo(size, "Height"));
                switch (objeto.Name.LocalName)
                {
                    case "TextObject" or "AddressObject" or "CounterObject" or "DateTimeObject":
                    {
                        var spans = objeto.Descendants().Where(e => e.Name.LocalName == "TextSpan").ToList();
                        var lineas = objeto.Descendants().Where(e => e.Name.LocalName == "LineTextSpan")
                            .Select(l => string.Concat(l.Descendants().Where(e => e.Name.LocalName == "Text").Select(t => t.Value))).ToList();
                        string texto;
                        if (lineas.Count > 0) texto = string.Join("\n", lineas);
                        else texto = string.Concat(spans.Select(t => Hijo(t, "Text")?.Value ?? ""));

                        var fuente = Descendiente(spans.FirstOrDefault(), "FontInfo");
                        PonerTexto(texto, Uno(Hijo(fuente, "FontName")), Num(Uno(Hijo(fuente, "FontSize"))),
                            Verdad(Hijo(fuente, "IsBold")),
                            Verdad(Hijo(fuente, "IsItalic")),
                            Verdad(Hijo(fuente, "IsUnderline")),
                            ColorNuevo(Descendiente(Descendiente(spans.FirstOrDefault(), "FontBrush"), "Color")),
                            Uno(Hijo(objeto, "HorizontalAlignment")), x, y, w, h);
                        break;
                    }
                    case "BarcodeObject":
                    case "QRCodeObject":
                        PonerBarras(Uno(Descendiente(Hijo(objeto, "Data"), "DataString") ?? Hijo(objeto, "Data")),
                            objeto.Name.LocalName == "QRCodeObject" ? "QRCode" : Uno(Hijo(objeto, "BarcodeFormat")),
                            !Uno(Hijo(objeto, "TextPosition")).Equals("None", StringComparison.OrdinalIgnoreCase), x, y, w, h);
                        break;
                    case "ShapeObject":
                    {
                        var tipo = Uno(Hijo(objeto, "ShapeType"));
                        // The stroke width is in points, defaulting to 1. For example, 1 pt
                        // becomes 0.35 mm, with a floor of 0.1 mm.
                        var grosor = Math.Max(0.1, Math.Round(Num(Uno(Hijo(objeto, "StrokeWidth")), 1) / 72.0 * 25.4, 2));
                        var p = tipo.Contains("Ellipse", StringComparison.OrdinalIgnoreCase) ? new Etiquetador.Pieza { Tipo = "elipse", Grosor = grosor }
                            : tipo.Contains("Line", StringComparison.OrdinalIgnoreCase) ? new Etiquetador.Pieza { Tipo = "linea" }
                            : new Etiquetador.Pieza { Tipo = "caja", Grosor = grosor };
                        p.X = x; p.Y = y;
                        (p.W, p.H) = (Math.Max(w, p.Tipo == "linea" ? grosor : 1), Math.Max(h, p.Tipo == "linea" ? grosor : 1));
                        pl.Piezas.Add(p);
                        break;
                    }
                    case "LineObject":
                    {
                        var grL = Math.Max(0.2, Math.Round(Num(Uno(Hijo(objeto, "StrokeWidth")), 1) / 72.0 * 25.4, 2));
                        pl.Piezas.Add(new() { Tipo = "linea", X = x, Y = y, W = Math.Max(w, grL), H = Math.Max(h, grL) });
                        break;
                    }
                    case "ImageObject":
                    {
                        var datosImg = Uno(Hijo(objeto, "Data"));
                        if (datosImg != null && datosImg.Length > 100)
                            pl.Piezas.Add(new() { Tipo = "imagen", Imagen = datosImg.Replace(("\n"), "").Replace(("\r"), "").Replace(" ", ""), X = x, Y = y, W = w, H = h });
                        else sinTraducir.Add("una imagen que no viene dentro del archivo");
                        break;
                    }
                    default:
                        sinTraducir.Add(objeto.Name.LocalName);
                        break;
                }
            }
        }

        if (pl.Piezas.Count == 0)
            return new Resultado(null, avisos, "La etiqueta de DYMO no trae nada que se pueda traducir.");

        // A size under 10 mm on either side is treated as missing. Both sides are then taken from
        // the contents plus 2 mm.
        if (pl.Ancho < 10 || pl.Alto < 10)
        {
            // En algunos archivos el tamaño de la etiqueta no se escribe: se toma el de lo que trae adentro.
            pl.Ancho = Math.Max(10, pl.Piezas.Max(x => x.X + x.W) + 2);
            pl.Alto = Math.Max(10, pl.Piezas.Max(x => x.Y + x.H) + 2);
        }
        pl.Ancho = Math.Round(Math.Clamp(pl.Ancho, 10, 300), 1);
        pl.Alto = Math.Round(Math.Clamp(pl.Alto, 10, 300), 1);

        // Barcodes are adjusted only after the final label width is known, since it is passed in.
        foreach (var b in pl.Piezas.Where(x => x.Tipo == "barras"))
            Etiquetador.AjustarBarras(b, datosTexto, pl.Ancho, false);

        if (sinTraducir.Count > 0) avisos.Add("No se tradujo: " + string.Join(", ", sinTraducir) + ".");
        return new Resultado(pl, avisos, null);
    }

    /// <summary>
    /// Parsing uses the invariant culture so a decimal point is always read as a point. Empty or
    /// unreadable values give the default.
    /// </summary>
    private static double Num(string? s, double porDefecto = 0) =>
        double.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Float, Inv, out var v) ? v : porDefecto;

    /// <summary>El texto de un elemento del XML, o "" si no está.</summary>
    internal static string Uno(XElement? e) => (e?.Value ?? "").Trim();
    internal static bool Verdad(XElement? e) => Uno(e).Equals("True", StringComparison.OrdinalIgnoreCase);

    /// <summary>La simbología de Gescom que corresponde al tipo de código de DYMO; <paramref name="esQr"/> dice si es un QR.</summary>
    internal static string SimbologiaDeDymo(string tipo, out bool esQr)
    {
        var t = tipo.ToLowerInvariant();
        esQr = t.Contains("qr");
        if (t.Contains("ean13")) return "ean13";
        if (t.Contains("ean8")) return "ean8";
        if (t.Contains("upca")) return "upca";
        if (t.Contains("code39") || t.Contains("code3of9")) return "code39";
        if (t.Contains("itf") || t.Contains("2of5")) return "itf";
        if (t.Contains("codabar")) return "codabar";
        return "code128";
    }

    /// <summary>El color de las etiquetas viejas (Alpha, Red, Green y Blue de 0 a 255) como «#RRGGBB», o cadena vacía si es transparente o no viene.</summary>
    internal static string Color(XElement? c)
    {
        // Missing colour channels count as 0, but a missing Alpha counts as opaque.
        if (c is null || Num(Atributo(c, "Alpha"), 255) == 0) return "";
        return $"#{(int)Num(Atributo(c, "Red")):X2}{(int)Num(Atributo(c, "Green")):X2}{(int)Num(Atributo(c, "Blue")):X2}";
    }

    /// <summary>El color de las etiquetas nuevas (A, R, G y B de 0 a 1) como «#RRGGBB», o cadena vacía si es transparente o no viene.</summary>
    internal static string ColorNuevo(XElement? c)
    {
        if (c is null || Num(Atributo(c, "A"), 1) == 0) return "";
        // Channels are clamped to 0–1 and rounded. For example, 0.5 becomes 128, which is 80 in
        // hex.
        int Canal(string n) => (int)Math.Round(Math.Clamp(Num(Atributo(c, n)), 0, 1) * 255);
        return $"#{Canal("R"):X2}{Canal("G"):X2}{Canal("B"):X2}";
    }

    /// <summary>Una medida en pulgadas (las etiquetas nuevas de DYMO), pasada a mm.</summary>
    internal static double Pulgadas(XElement? e) => Math.Round(Num(Uno(e)) * 25.4, 2);

    /// <summary>El primer hijo directo con ese nombre (sin mirar el espacio de nombres), o null.</summary>
    internal static XElement? Hijo(XElement? e, string nombre) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == nombre);

    /// <summary>El primer elemento con ese nombre en cualquier nivel debajo (sin mirar el espacio de nombres), o null.</summary>
    internal static XElement? Descendiente(XElement? e, string nombre) => e?.Descendants().FirstOrDefault(x => x.Name.LocalName == nombre);

    /// <summary>El valor de un atributo (sin mirar el espacio de nombres), o "" si no está.</summary>
    internal static string Atributo(XElement? e, string nombre) =>
        (e?.Attributes().FirstOrDefault(a => a.Name.LocalName == nombre)?.Value ?? "").Trim();
}
