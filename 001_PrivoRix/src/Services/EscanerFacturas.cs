namespace PrivoRix.Services;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using SkiaSharp;

/// <summary>
/// ESCANER DE FACTURAS. Recoge un archivo (una foto, una imagen ya escaneada
/// o un PDF), lo prepara, le pregunta a la IA qué trae y deja la lectura
/// convertida en el ingreso que corresponde:
///
/// <list type="bullet">
/// <item>Factura / nota de crédito / nota de débito / guía de despacho →
/// <c>compras_factura</c>, igual que si se hubiera ingresado en la ventana
/// de Compras.</item>
/// <item>Boleta (u otro documento sin RUT del proveedor) →
/// <c>compras_boleta</c>.</item>
/// </list>
///
/// <para>
/// La lectura queda VISADA cuando quien la guarda la visa (permiso «Visar
/// facturas escaneadas»); si no, queda PENDIENTE hasta que alguien con ese
/// permiso la revise.
/// </para>
/// </summary>
public static partial class EscanerFacturas
{
    /// <summary>Tope de lo que se guarda para que el documento se pueda ver otra vez (compras_documentos, BLOB).</summary>
    public const int TopeGuardarBytes = 100 * 1024;

    /// <summary>Tope de lo que se le manda a la IA: bajo esto cabe holgado y la lectura igual se entiende.</summary>
    public const int TopeIaBytes = 900 * 1024;

    /// <summary>Extensiones que la ventana acepta (filtro del selector).</summary>
    public const string Extensiones = "jpg,jpeg,png,pdf";

    /// <summary>Estado de visado: la IA dejó la lectura, falta que alguien la revise.</summary>
    public const string Pendiente = "PENDIENTE";

    /// <summary>Estado de visado: la lectura quedó revisada y visada.</summary>
    public const string Visada = "VISADA";

    /// <summary>Valor de <c>origen_doc</c> en los registros que salen de esta ventana.</summary>
    public const string OrigenEscaner = "escaner";

    /// <summary>Tipo de gasto comodín (mercadería = bodega).</summary>
    public const string TipoMercaderia = "Mercadería (inventario)";

    /// <summary>Tipos de gasto que la IA puede elegir al clasificar el documento.</summary>
    public static readonly string[] TiposGasto =
    [
        TipoMercaderia, "Arriendo", "Luz, agua y gas", "Teléfono e internet", "Combustible",
        "Transporte y fletes", "Mantención y reparaciones", "Insumos y materiales",
        "Artículos de oficina y aseo", "Publicidad", "Honorarios y servicios", "Remuneraciones",
        "Impuestos y patentes", "Seguros", "Bancarios y comisiones", "Software y suscripciones",
        "Otros gastos"
    ];

    public static string Peso(long bytes) =>
        bytes < 1024 ? bytes + " B"
        : bytes < 1048576 ? (bytes / 1024.0).ToString("0", Cl) + " KB"
        : (bytes / 1048576.0).ToString("0.0", Cl) + " MB";

    public static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Lo que queda listo para ir a la IA y, si se acepta el borrador, para
    /// guardarse en <c>compras_documentos</c>: dos versiones en JPG, una
    /// para la IA y una más chica para la base (si el documento es un PDF
    /// chico, se guarda tal cual).
    /// </summary>
    public sealed record Preparado(
        byte[]? ParaIa, string MimeIa, string Texto,
        byte[] ParaGuardar, string MimeGuardar, int Ancho, int Alto, string Nombre)
    {
        /// <summary>True cuando hay imagen para la IA.</summary>
        public bool HayImagen => ParaIa is { Length: > 0 };
        /// <summary>Tamaño de lo que se guarda como documento, ya formateado.</summary>
        public string PesoTexto => Peso(ParaGuardar.Length);
    }

    /// <summary>
    /// Prepara un archivo para escanear: PDF (texto + imagen más grande) o
    /// imagen (JPG/PNG, con rotación de cámara aplicada). Lo que sale se
    /// achica/comprime según el destino. Lanza <see cref="InvalidOperationException"/>
    /// con un texto claro cuando el archivo no se puede abrir.
    /// </summary>
    public static Preparado Preparar(string ruta)
    {
        var archivo = new FileInfo(ruta);
        if (!archivo.Exists || archivo.Length == 0)
            throw new InvalidOperationException("El archivo no existe o está vacío.");

        var nombre = Path.GetFileName(ruta);
        var ext = Path.GetExtension(ruta).TrimStart('.').ToLowerInvariant();
        // Only the first four bytes are needed for the PDF signature; the content, not the
        // extension, decides the format.
        var encabezado = new byte[4];
        using (var f = File.OpenRead(ruta))
            f.Read(encabezado, 0, 4);

        // Firma de PDF (%PDF) en el contenido.
        var esPdf = encabezado[0] == (byte)'%' && encabezado[1] == (byte)'P'
                    && encabezado[2] == (byte)'D' && encabezado[3] == (byte)'F';
        // A PDF takes its own path; everything else is tried as an image and fails with a readable
        // message if it is not one.
        if (esPdf)
            return PrepararPdf(ruta, nombre);

        SKBitmap? bmp = null;
        byte[] guardar, ia;
        int ancho, alto;
        string mimeGuardar;

        try
        {
            bmp = DecodificarConOrientacion(ruta)
                  ?? throw new InvalidOperationException(
                      $"No se pudo leer la imagen «{nombre}» (se aceptan JPG, PNG o PDF).");

            // Versión para la IA: legible, holgada.
            ia = Comprimir(bmp, 1800, TopeIaBytes, 78);

            // Versión para guardar: lo aceptado como documento de compras es
            // PDF/JPG/PNG; esto va como JPG comprimido.
            (guardar, ancho, alto) = ComprimirConMedida(bmp, 1400, TopeGuardarBytes, 68);
            mimeGuardar = "image/jpeg";
        }
        finally
        {
            // The bitmap is disposed even when compression throws.
            bmp?.Dispose();
        }

        return new Preparado(
            ia, "image/jpeg", "",
            guardar, mimeGuardar, ancho, alto,
            Path.ChangeExtension(nombre, ".jpg"));
    }

    /// <summary>PDF: arma el texto de las primeras páginas y toma la imagen más grande incrustada en ellas.</summary>
    private static Preparado PrepararPdf(string ruta, string nombre)
    {
        string texto;
        SKBitmap? pagina = null;

        try
        {
            using (var doc = UglyToad.PdfPig.PdfDocument.Open(ruta))
            {
                var sb = new StringBuilder();
                int paginaNum = 0;
                foreach (var page in doc.GetPages())
                {
                    // Only four pages are read, which bounds both text length and image decoding
                    // time.
                    if (++paginaNum > 4) break; // solo las primeras cuatro páginas
                    // A page whose text extraction throws is skipped; its images are still
                    // considered.
                    try { sb.AppendLine(page.Text); } catch { /* página sin texto legible */ }

                    // Imagen más grande de la página: el escaneo suele traer una sola.
                    if (pagina is null)
                    {
                        long mejorPixeles = 0;
                        foreach (var img in page.GetImages())
                        {
                            long pixeles = (long)img.WidthInSamples * img.HeightInSamples;
                            // Images under 40,000 pixels (about 200×200) are ignored as logos or
                            // stamps; the largest decodable one wins.
                            if (pixeles < 40_000 || pixeles <= mejorPixeles) continue;
                            var bytes = BytesDeImagenPdf(img);
                            var decodificada = bytes is null ? null : SKBitmap.Decode(bytes);
                            if (decodificada is null) continue;
                            // The previous candidate is disposed when a bigger one replaces it.
                            pagina?.Dispose();
                            pagina = decodificada;
                            mejorPixeles = pixeles;
                        }
                    }
                }
                texto = Regex.Replace(sb.ToString(), @"[ \t]+", " ").Trim();
            }
        }
        catch (Exception ex)
        {
            // Any PdfPig failure becomes one readable message; the inner exception type is not
            // kept.
            throw new InvalidOperationException("No se pudo abrir el PDF: " + ex.Message);
        }

        try
        {
            // Fewer than 120 characters is treated as no text, so scanned PDFs go by their image.
            bool hayTexto = texto.Length >= 120; // menos que esto es ruido de escaneo, no layout

            byte[]? ia = pagina is not null ? Comprimir(pagina, 1800, TopeIaBytes, 78) : null;
            if (!hayTexto && ia is null)
                throw new InvalidOperationException("El PDF no trae texto ni una imagen legible.");

            var original = File.ReadAllBytes(ruta);
            // PDFs up to 100 KB are stored unchanged with zero width and height, since no pixels
            // were measured.
            if (original.Length <= TopeGuardarBytes)
                // Cabe tal cual (es chico): el PDF se guarda como está, sin pérdida.
                return new Preparado(ia, "image/jpeg", hayTexto ? texto : "",
                    original, "application/pdf", 0, 0, nombre);

            // Muy grande y escaneado: guardar la imagen achicada.
            if (pagina is not null)
            {
                var (jpg, ancho, alto) = ComprimirConMedida(pagina, 1400, TopeGuardarBytes, 68);
                return new Preparado(ia, "image/jpeg", hayTexto ? texto : "",
                    jpg, "image/jpeg", ancho, alto, Path.ChangeExtension(nombre, ".jpg"));
            }

            // PDF solo digital muy grande (raro): se guarda el texto como .txt.
            var enTexto = Encoding.UTF8.GetBytes(texto.Length > 60_000 ? texto[..60_000] : texto);
            return new Preparado(null, "image/jpeg", texto,
                enTexto, "text/plain", 0, 0, Path.ChangeExtension(nombre, ".txt"));
        }
        finally
        {
            pagina?.Dispose();
        }
    }

    private static byte[]? BytesDeImagenPdf(UglyToad.PdfPig.Content.IPdfImage img)
    {
        // TryGetPng (lo convierte a PNG) o, si no sirve, los bytes crudos
        // del stream de imagen cuando son JPEG.
        try
        {
            if (img.TryGetPng(out var png) && png is { Length: > 0 })
                return png;
        }
        catch
        {
            // imagen con un filtro que PdfPig no implementa: se prueba el Raw
        }
        try
        {
            var raw = img.RawBytes.ToArray();
            // Solo se acepta JPEG crudo: lo demás (CMYK, indexado, 1 bpp) lo
            // interpreta SkiaSharp como otra cosa y rompe.
            if (raw.Length > 3 && raw[0] == 0xFF && raw[1] == 0xD8)
                return raw;
        }
        catch
        {
            // imagen sin el formato esperado por PdfPig del todo
        }
        return null;
    }

    /// <summary>Decodifica una imagen y la deja ya enderezada según la etiqueta de orientación de la cámara (las fotos de celular suelen venir giradas).</summary>
    public static SKBitmap? DecodificarConOrientacion(string ruta)
    {
        using var codec = SKCodec.Create(ruta);
        if (codec is null) return null;
        var bmp = SKBitmap.Decode(codec);
        if (bmp is null) return null;

        var origen = codec.EncodedOrigin;
        // TopLeft is the natural orientation, so the bitmap goes back untouched.
        if (origen == SKEncodedOrigin.TopLeft) return bmp;

        // Grados que hay que girar para que quede derecho.
        int grados = origen switch
        {
            SKEncodedOrigin.RightTop => 90,    // giró a la derecha (sentido horario)
            SKEncodedOrigin.BottomRight => 180,
            SKEncodedOrigin.LeftBottom => 270, // giró a la izquierda
            SKEncodedOrigin.RightBottom => 90,
            SKEncodedOrigin.LeftTop => 270,
            SKEncodedOrigin.BottomLeft => 180,
            _ => 0,
        };
        if (grados == 0) return bmp;

        // A quarter turn swaps width and height of the target.
        bool intercambia = grados == 90 || grados == 270;
        var rota = new SKBitmap(intercambia ? bmp.Height : bmp.Width,
                                intercambia ? bmp.Width : bmp.Height,
                                bmp.ColorType, bmp.AlphaType);
        using (var canvas = new SKCanvas(rota))
        {
            // White fill so any uncovered edge reads as paper, not black.
            canvas.Clear(SKColors.White);
            // The canvas turns about the centre of the target and the source is drawn centred, so
            // the image stays inside the new bounds.
            canvas.Translate(rota.Width / 2f, rota.Height / 2f);
            canvas.RotateDegrees(grados);
            canvas.Translate(-bmp.Width / 2f, -bmp.Height / 2f);
            canvas.DrawBitmap(bmp, 0, 0);
        }
        // The original is disposed only when a rotated copy replaces it; callers own whichever is
        // returned.
        bmp.Dispose();
        return rota;
    }

    /// <summary>Achica (si hace falta), pasa la imagen a gris y la comprime en JPG hasta que quede bajo el tope.</summary>
    public static byte[] Comprimir(SKBitmap bmp, int ladoMaximo, int topeBytes, int calidadInicial)
        => ComprimirConMedida(bmp, ladoMaximo, topeBytes, calidadInicial).bytes;

    /// <summary>Como <see cref="Comprimir"/> pero devuelve también el tamaño final en píxeles.</summary>
    public static (byte[] bytes, int ancho, int alto) ComprimirConMedida(
        SKBitmap bmp, int ladoMaximo, int topeBytes, int calidadInicial)
    {
        int lado = ladoMaximo;
        byte[]? ultimo = null;
        int ultimoAncho = 0, ultimoAlto = 0;
        // Up to 8 rounds; each tries quality from the start down to 30 in steps of 8, then shrinks
        // the side to 80%. Example: 1800, 1440, 1152, 921, ...
        for (int intento = 0; intento < 8; intento++)
        {
            using var escala = EnGris(bmp, lado);
            for (int calidad = calidadInicial; calidad >= 30; calidad -= 8)
            {
                using var img = SKImage.FromBitmap(escala);
                using var datos = img.Encode(SKEncodedImageFormat.Jpeg, calidad);
                if (datos is null) break;
                ultimo = datos.ToArray();
                ultimoAncho = escala.Width;
                ultimoAlto = escala.Height;
                if (ultimo.Length <= topeBytes) return (ultimo, ultimoAncho, ultimoAlto);
            }
            lado = (int)(lado * 0.8);
            // Below 320 pixels text would be unreadable, so shrinking stops there.
            if (lado < 320) break;
        }
        // If nothing fit, the last and smallest attempt is returned even though it exceeds the
        // limit; an empty array only if encoding never worked.
        return (ultimo ?? [], ultimoAncho, ultimoAlto);
    }

    public static SKBitmap EnGris(SKBitmap bmp, int ladoMaximo)
    {
        int lado = Math.Max(bmp.Width, bmp.Height);
        // Only shrinks, never enlarges: a 1200×900 image with a 1800 limit keeps its size.
        float factor = lado > ladoMaximo ? ladoMaximo / (float)lado : 1f;
        // At least one pixel per side so very thin images still produce a valid bitmap.
        int w = Math.Max(1, (int)Math.Round(bmp.Width * factor));
        int h = Math.Max(1, (int)Math.Round(bmp.Height * factor));

        // Gray8 output cuts size and the weights below add contrast for printed text.
        var destino = new SKBitmap(new SKImageInfo(w, h, SKColorType.Gray8, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(destino);
        canvas.Clear(SKColors.White);

        // Gris con más contraste: 0.34385·R + 0.67505·G + 0.1311·B, menos
        // un poco de brillo.
        using var filtro = SKColorFilter.CreateColorMatrix(
        [
            0.34385f, 0.67505f, 0.1311f, 0f, -0.07499999f,
            0.34385f, 0.67505f, 0.1311f, 0f, -0.07499999f,
            0.34385f, 0.67505f, 0.1311f, 0f, -0.07499999f,
            0f,       0f,       0f,       1f, 0f
        ]);
        using var paint = new SKPaint { ColorFilter = filtro, IsAntialias = true };
        var muestreo = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
        using var img = SKImage.FromBitmap(bmp);
        canvas.DrawImage(img, new SKRect(0, 0, bmp.Width, bmp.Height),
                         new SKRect(0, 0, w, h), muestreo, paint);
        return destino;
    }

    /// <summary>
    /// Pide la lectura a la IA (<see cref="NubeService"/>). Devuelve un error
    /// legible cuando no hubo lectura útil, y la cantidad de intentos.
    /// </summary>
    public static (FacturaLeida? lectura, string? error, int intentos) Leer(Preparado p)
    {
        var (json, costoUsd, modelo, error, intentos) =
            NubeService.LeerFacturaConIa(p.ParaIa, p.MimeIa, p.Texto, TiposGasto);
        // Either an error or a missing JSON means no usable reading; the attempt count is returned
        // in both cases.
        if (error is not null || json is null)
            return (null, error ?? "La IA no respondió.", intentos);

        var lectura = Desde(json.Value);
        lectura.Modelo = modelo;
        lectura.CostoUsd = costoUsd;
        return (lectura, null, intentos);
    }

    /// <summary>
    /// El documento que devolvió la IA (tipo_doc, folio, fecha, rut_emisor, razon_social, giro,
    /// rut_receptor, neto, exento, iva, total, pago, es_mercaderia, tipo_gasto, notas, confianza y
    /// lineas con codigo, descripcion, cantidad, unitario y total), con la fecha, el RUT y el folio
    /// ya limpios y revisado (<see cref="Revisar"/>).
    /// </summary>
    internal static FacturaLeida Desde(JsonElement doc)
    {
        string T(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => (v.GetString() ?? "").Trim(),
            JsonValueKind.Number => v.GetRawText(),
            _ => ""
        } : "";
        // Los montos pueden venir como número o como texto («1.190», «1190,5»).
        double N(JsonElement e, string k)
        {
            if (!e.TryGetProperty(k, out var v)) return 0;
            if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
            var s = v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Replace("$", "").Trim() : "";
            // Con coma decimal o con puntos de miles («1.190.000») se lee a la chilena; si no, «1190.5».
            var cultura = s.Contains(',') || Regex.IsMatch(s, @"^-?\d{1,3}(\.\d{3})+$") ? Cl : CultureInfo.InvariantCulture;
            return double.TryParse(s, NumberStyles.Number, cultura, out var d) ? d : 0;
        }

        var f = new FacturaLeida
        {
            TipoDoc = T(doc, "tipo_doc") is { Length: > 0 } tipo ? tipo : "Factura",
            Folio = SoloFolio(T(doc, "folio")),
            Fecha = FechaIso(T(doc, "fecha")),
            RutEmisor = RutLimpio(T(doc, "rut_emisor")),
            RazonSocial = T(doc, "razon_social"),
            Giro = T(doc, "giro"),
            RutReceptor = RutLimpio(T(doc, "rut_receptor")),
            Neto = N(doc, "neto"), Exento = N(doc, "exento"), Iva = N(doc, "iva"), Total = N(doc, "total"),
            Pago = T(doc, "pago"),
            EsMercaderia = doc.TryGetProperty("es_mercaderia", out var em) && em.ValueKind == JsonValueKind.True,
            // Un tipo de gasto fuera de la lista se deja en «Otros gastos».
            TipoGasto = TiposGasto.FirstOrDefault(t => string.Equals(t, T(doc, "tipo_gasto"), StringComparison.OrdinalIgnoreCase)) ?? "Otros gastos",
            Notas = T(doc, "notas"),
            Confianza = N(doc, "confianza"),
        };
        if (doc.TryGetProperty("lineas", out var ls) && ls.ValueKind == JsonValueKind.Array)
            foreach (var l in ls.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object))
                f.Lineas.Add(new LineaLeida
                {
                    Codigo = T(l, "codigo"), Descripcion = T(l, "descripcion"),
                    Cantidad = N(l, "cantidad"), Unitario = N(l, "unitario"), Total = N(l, "total"),
                });
        Revisar(f);
        return f;
    }

    /// <summary>Lo que la IA leyó del documento.</summary>
    public sealed class FacturaLeida
    {
        public string TipoDoc { get; set; } = "Factura";
        public string Folio { get; set; } = "";
        public string Fecha { get; set; } = "";
        public string RutEmisor { get; set; } = "";
        public string RazonSocial { get; set; } = "";
        public string Giro { get; set; } = "";
        public string RutReceptor { get; set; } = "";
        public double Neto { get; set; }
        public double Exento { get; set; }
        public double Iva { get; set; }
        public double Total { get; set; }
        public string Pago { get; set; } = "";
        public bool EsMercaderia { get; set; }
        public string TipoGasto { get; set; } = "";
        public string Notas { get; set; } = "";
        public List<LineaLeida> Lineas { get; } = [];
        public double Confianza { get; set; }
        public string Modelo { get; set; } = "";
        public double CostoUsd { get; set; }
        public List<string> Avisos { get; } = [];

        /// <summary>Línea de la seña de la IA (modelo y lo que costó leer el documento).</summary>
        public string ModeloTexto =>
            (Modelo.Contains("haiku", StringComparison.OrdinalIgnoreCase) ? "Haiku · económico"
             : Modelo.Contains("sonnet", StringComparison.OrdinalIgnoreCase) ? "Sonnet · 3× más caro"
             : Modelo.Length > 0 ? Modelo : "IA")
            + (CostoUsd > 0 ? " · US$" + CostoUsd.ToString("0.000", CultureInfo.InvariantCulture) : "");
    }

    /// <summary>Línea leída de la factura.</summary>
    public sealed class LineaLeida
    {
        public string Codigo { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public double Cantidad { get; set; }
        public double Unitario { get; set; }
        public double Total { get; set; }
    }

    public static void Revisar(FacturaLeida f)
    {
        // Warnings are rebuilt from scratch, so calling this again after edits never leaves stale
        // ones.
        f.Avisos.Clear();
        // The fill-ins run in this order so a missing total is rebuilt first, then VAT from the
        // total, then net; each step only fires when its own field is zero or negative and the
        // others it needs are positive.
        if (f.Total <= 0 && f.Neto > 0) f.Total = Math.Round(f.Neto + f.Exento + f.Iva);
        if (f.Iva <= 0 && f.Neto > 0 && f.Total > f.Neto + f.Exento)
            f.Iva = Math.Round(f.Total - f.Neto - f.Exento);
        if (f.Neto <= 0 && f.Total > 0 && f.Iva > 0)
            f.Neto = Math.Round(f.Total - f.Iva - f.Exento);

        // Tolerance is the larger of 5 pesos or 1% of the total, so on a 1,190 total up to 11.9 of
        // rounding is accepted; on small totals the floor of 5 governs.
        if (f.Total > 0 && Math.Abs(f.Neto + f.Exento + f.Iva - f.Total) > Math.Max(5, f.Total * 0.01))
            f.Avisos.Add($"Neto + exento + IVA ({(f.Neto + f.Exento + f.Iva).ToString("#,##0", Cl)}) no cuadra con el total ({f.Total.ToString("#,##0", Cl)}).");

        double sumaLineas = f.Lineas.Sum(l => l.Total);
        // Line totals are compared against net plus exempt, since lines carry pre-VAT amounts;
        // tolerance is the larger of 5 or 2% of the net.
        if (f.Lineas.Count > 0 && f.Neto > 0 && Math.Abs(sumaLineas - f.Neto - f.Exento) > Math.Max(5, f.Neto * 0.02))
            f.Avisos.Add($"Las líneas suman {sumaLineas.ToString("#,##0", Cl)} y el neto es {(f.Neto + f.Exento).ToString("#,##0", Cl)}: revisa cantidades y precios.");

        if (f.RutEmisor.Length > 0 && !RutValido(f.RutEmisor))
            f.Avisos.Add("El RUT del proveedor (" + f.RutEmisor + ") no tiene un dígito verificador válido.");
        // Boletas often carry no issuer RUT, so its absence is only flagged for other document
        // types.
        if (f.RutEmisor.Length == 0 && f.TipoDoc != "Boleta")
            f.Avisos.Add("No se leyó el RUT del proveedor.");
        if (f.Folio.Length == 0) f.Avisos.Add("No se leyó el número del documento.");
        if (f.Fecha.Length == 0) f.Avisos.Add("No se leyó la fecha.");
        // A confidence of zero is read as "not reported" and raises no warning; only values in (0,
        // 0.6) do.
        if (f.Confianza > 0 && f.Confianza < 0.6) f.Avisos.Add("La IA leyó el documento con poca seguridad: revisa todo antes de guardar.");
    }

    /// <summary>Folio limpio (solo letras, dígitos y guiones, sin ceros a la izquierda).</summary>
    public static string SoloFolio(string folio)
    {
        var s = Regex.Replace(folio, @"[^\dA-Za-z\-]", "").TrimStart('0');
        // If stripping leaves nothing (e.g. "000" or only symbols), the trimmed original is
        // returned rather than an empty folio.
        return s.Length > 0 ? s : folio.Trim();
    }

    /// <summary>RUT chileno «12345678-5» a partir de lo leído (quita todo lo que no es dígito o K y separa el dígito verificador con guion).</summary>
    public static string RutLimpio(string rut)
    {
        string limpio = Regex.Replace(rut.ToUpperInvariant(), @"[^0-9K]", "");
        // The last kept character is taken as the check digit whatever it is; fewer than two
        // characters give an empty string, not a half-formed RUT.
        return limpio.Length < 2 ? "" : limpio[..^1] + "-" + limpio[^1];
    }

    /// <summary>Valida el dígito verificador de un RUT chileno (cuerpo + DV).</summary>
    public static bool RutValido(string rut)
    {
        var limpio = Regex.Replace(rut.ToUpperInvariant(), @"[^0-9K]", "");
        if (limpio.Length < 2) return false;
        string cuerpo = limpio[..^1];
        char dv = limpio[^1];
        // A 'K' anywhere but the last position leaves non-digits in the body, so the RUT is
        // rejected here instead of being weighted as a number.
        if (!cuerpo.All(char.IsDigit)) return false;
        int suma = 0, factor = 2;
        for (int i = cuerpo.Length - 1; i >= 0; i--)
        {
            suma += (cuerpo[i] - '0') * factor;
            factor = factor == 7 ? 2 : factor + 1;
        }
        int r = 11 - suma % 11;
        // Modulo-11 check with weights cycling 2..7 from the rightmost body digit; remainder 11
        // maps to '0', 10 to 'K'. Example: body 12345678 gives sum 138, 138 % 11 = 6, 11 - 6 = 5,
        // so "12345678-5" is valid.
        char esperado = r == 11 ? '0' : r == 10 ? 'K' : (char)('0' + r);
        return dv == esperado;
    }

    /// <summary>
    /// Fecha en formato ISO filtrada: si la IA mandó 12/06/2026 o 2026-06-12,
    /// sale «2026-06-12». Cuando no se puede leer, vuelve vacía para que
    /// quien guarda ponga la fecha de hoy.
    /// </summary>
    public static string FechaIso(string texto)
    {
        var s = texto.Trim();
        // The regex alone would accept "2026-13-40"; the exact parse rejects dates that do not
        // exist.
        if (Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}$") &&
            DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return s;
        var m = Regex.Match(s, @"^(\d{1,2})[-/.](\d{1,2})[-/.](\d{2,4})$");
        if (m.Success)
        {
            int y = int.Parse(m.Groups[3].Value);
            // Two-digit years are taken as 20xx: "12/06/26" becomes 2026-06-12.
            if (y < 100) y += 2000;
            // Day-first order is assumed for slashed dates; the rebuilt string is then parsed so
            // impossible dates such as 31/02 fall through to an empty result.
            string iso = $"{y:0000}-{int.Parse(m.Groups[2].Value):00}-{int.Parse(m.Groups[1].Value):00}";
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d.ToString("yyyy-MM-dd");
        }
        return "";
    }

    /// <summary>Mapea el tipo de documento leído al tipo_doc que usa la ventana de Compras.</summary>
    public static string TipoEnCompras(string tipoLeido) => tipoLeido switch
    {
        "Factura exenta" => "Factura Exenta Electrónica",
        "Nota de crédito" => "Nota de Crédito Electrónica",
        "Nota de débito" => "Nota de Débito Electrónica",
        "Guía de despacho" => "Guía de Despacho Electrónica",
        _ => "Factura Electrónica"
    };

    /// <summary>True cuando la lectura debe ir al módulo B (boleta sin proveedor facturero).</summary>
    public static bool VaAEgresos(FacturaLeida f) =>
        f.TipoDoc == "Boleta" || (f.TipoDoc == "Otro" && f.RutEmisor.Length == 0);

    /// <summary>Id de la factura ya ingresada (mismo documento y mismo proveedor), o 0 si no existe.</summary>
    public static long YaIngresada(SqliteConnection cn, string tipoDoc, string rut, string folio)
    {
        // An empty folio never counts as a duplicate, so documents without a number can always be
        // inserted.
        if (folio.Trim().Length == 0) return 0;
        // The stored RUT is upper-cased and stripped of dots and spaces in SQL so it can match the
        // normalized RUT parameter regardless of how it was typed.
        object? o = Db.Scalar<object?>(cn,
            @"SELECT id FROM compras_factura WHERE folio = $f AND tipo_doc = $t
                                          AND REPLACE(REPLACE(UPPER(rut_proveedor), '.', ''), ' ', '') = $r AND COALESCE(borrado, 0) = 0 ORDER BY id LIMIT 1",
            ("$f", folio.Trim()), ("$t", tipoDoc), ("$r", FacturaCompraService.NormalizarRut(rut)));
        // A missing row comes back as null or DBNull depending on the driver path; both mean "not
        // found".
        return o is null or DBNull ? 0 : Convert.ToInt64(o);
    }

    /// <summary>
    /// Resultado de guardar un borrador: el id del documento creado o la
    /// cabecera de la misma factura que se usó para completarla, el módulo
    /// al que fue (A = mercadería, B = gastos) y el texto del problema
    /// cuando no se pudo guardar.
    /// </summary>
    public sealed record Guardado(long Id, bool EsEgreso, string? Error);

    /// <summary>
    /// Guarda una lectura como hace la ventana de Compras, con
    /// <c>origen_doc = 'escaner'</c> y VISADA o PENDIENTE según
    /// <paramref name="visar"/>. El documento se guarda aparte en
    /// <c>compras_documentos</c>, ligado a lo que se creó, para que se pueda
    /// ver desde la ventana de Compras.
    /// </summary>
    public static Guardado Guardar(FacturaLeida f, Preparado doc, bool visar, string usuario)
    {
        // The visa permission is checked before any write, so an unauthorized "visar" never
        // creates a pending record as a side effect.
        if (visar && !PuedeVisar())
            return new(0, false, "Tu usuario no tiene el permiso «Visar facturas escaneadas».");
        // Either a total or a net is enough; the boleta insert stores only the total, which may
        // then be zero if only net was read.
        if (f.Total <= 0 && f.Neto <= 0)
            return new(0, false, "Falta el total del documento.");

        // An empty date means FechaIso could not read one, so today's date is used.
        var fechaIso = f.Fecha.Length > 0 ? f.Fecha : DateTime.Now.ToString("yyyy-MM-dd");
        var ahora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            // Boletas, and "Otro" documents with no issuer RUT, go to the daily expense table;
            // everything else must have a RUT and goes to purchases.
            if (VaAEgresos(f))
            {
                // ===== Módulo B: egreso del día (compras_boleta) =====
                string pago = f.Pago == "CREDITO" ? "DEBE" : "PAGADO";
                // One line uses its description; several use the first plus a "(+n)" count; none
                // falls back to the business name, then to the expense type.
                string descripcion = f.Lineas.Count == 1 ? f.Lineas[0].Descripcion
                    : f.Lineas.Count > 1 ? $"{f.Lineas[0].Descripcion} (+{f.Lineas.Count - 1})" : f.RazonSocial;
                if (descripcion.Trim().Length == 0) descripcion = f.TipoGasto;

                Db.Execute(cn,
                    @"INSERT INTO compras_boleta (fecha, folio, producto_comprado, total, pago, adeudado, tipo_gasto, visado, visado_por, visado_en, origen_doc)
                                 VALUES ($fe, $fo, $d, $t, $p, $a, $g, $v, $vp, $ve, $o)",
                    ("$fe", fechaIso), ("$fo", f.Folio), ("$d", descripcion.Trim()),
                    ("$t", f.Total), ("$p", pago), ("$a", pago == "DEBE" ? f.Total : 0),
                    ("$g", f.TipoGasto), ("$v", visar ? Visada : Pendiente), ("$vp", visar ? usuario : ""), ("$ve", visar ? ahora : DBNull.Value), ("$o", OrigenEscaner));
                // last_insert_rowid is per connection, so it must run on this same connection
                // right after the insert and before any other insert.
                long boletaId = Db.Scalar<long>(cn, "SELECT last_insert_rowid()");

                GuardarDocumento(cn, null, boletaId, doc);
                tx.Commit();
                return new(boletaId, true, null);
            }

            string tipoCompra = TipoEnCompras(f.TipoDoc);
            // Rolled back explicitly because this is an early return inside the open transaction.
            if (f.RutEmisor.Length == 0)
            {
                tx.Rollback();
                return new(0, false, "Falta el RUT del proveedor.");
            }

            // ---- Factura esperada en Compras: se completa
            var esperaId = FacturaCompraService.EsperaDetalle(cn, f.Folio, tipoCompra, f.RutEmisor);
            if (esperaId > 0)
            {
                // Lo leído completa la cabecera y el detalle de la factura
                // esperada, con códigos y cantidades.
                FacturaCompraService.CompletarDetalle(cn, esperaId, fechaIso,
                    f.RazonSocial, f.Giro, f.Neto + f.Exento, f.Iva, f.Total,
                    f.Lineas.Where(l => l.Descripcion.Trim().Length > 0)
                        .Select(l => new DetalleFacturaLinea
                        {
                            Descripcion = l.Descripcion.Trim(),
                            Cantidad = l.Cantidad, Neto = l.Unitario, Subtotal = l.Total,
                            Codigo = l.Codigo.Trim()
                        }).ToList());
                // La lectura aporta el tipo de gasto cuando no había uno, y
                // los marcadores de visado y origen.
                Db.Execute(cn,
                    @"UPDATE compras_factura SET tipo_gasto = CASE WHEN TRIM(IFNULL(tipo_gasto,'')) = '' THEN $g ELSE tipo_gasto END,
                                         visado = $v, visado_por = $vp, visado_en = $ve, origen_doc = $o WHERE id = $c",
                    ("$g", f.TipoGasto), ("$v", visar ? Visada : Pendiente), ("$vp", visar ? usuario : ""), ("$ve", visar ? ahora : DBNull.Value), ("$o", OrigenEscaner), ("$c", esperaId));

                GuardarDocumento(cn, esperaId, null, doc);
                tx.Commit();
                return new(esperaId, false, null);
            }

            // Duplicate means same folio, document type and normalized RUT among non-deleted rows;
            // the existing id is returned along with the error.
            long duplicada = YaIngresada(cn, tipoCompra, f.RutEmisor, f.Folio);
            if (duplicada > 0)
            {
                tx.Rollback();
                return new(duplicada, false, $"Esta factura (N° {f.Folio} de {f.RazonSocial}) ya está ingresada en Compras.");
            }

            string pagoCompra = f.Pago == "CREDITO" ? "DEBE" : "PAGADO";
            // Exempt amount is folded into monto_neto; the completion path above passes the same
            // sum so both routes store it alike.
            double neto = f.Neto + f.Exento; // exento se guarda dentro del neto (coherente con la pantalla)
            Db.Execute(cn,
                @"INSERT INTO compras_factura (fecha, rut_proveedor, razon_social_prov, giro_prov, tipo_doc, folio, monto_neto, iva, total, pago,
                                     medio_pago, adeudado, nota, sucursal_id, is_manual, tipo_gasto, visado, visado_por, visado_en, origen_doc)
                                 VALUES ($fe, $r, $rz, $gi, $t, $fo, $n, $i, $to, $p, '', $a, $no, $s, 0, $g, $v, $vp, $ve, $o)",
                ("$fe", fechaIso), ("$r", f.RutEmisor), ("$rz", f.RazonSocial.Trim()),
                ("$gi", f.Giro.Trim()), ("$t", tipoCompra), ("$fo", f.Folio), ("$n", neto),
                ("$i", f.Iva), ("$to", f.Total), ("$p", pagoCompra),
                ("$a", pagoCompra == "DEBE" ? f.Total : 0), ("$no", f.Notas.Trim()),
                ("$s", Session.SucursalId > 0 ? Session.SucursalId : Db.Scalar<long>(cn, "SELECT MIN(id) FROM sucursales")),
                ("$g", f.TipoGasto), ("$v", visar ? Visada : Pendiente), ("$vp", visar ? usuario : ""), ("$ve", visar ? ahora : DBNull.Value), ("$o", OrigenEscaner));
            long compraId = Db.Scalar<long>(cn, "SELECT last_insert_rowid()");

            // Lines without a description are dropped, matching the filter in the completion path.
            var lineas = f.Lineas.Where(l => l.Descripcion.Trim().Length > 0).ToList();
            foreach (var l in lineas)
                // producto_id NULL: la línea queda sin conciliar con productos.
                Db.Execute(cn,
                    @"INSERT INTO compras_factura_detalle (compra_id, producto_id, descripcion, cantidad, neto, subtotal, conciliado, codigo, detalle)
                                     VALUES ($c, NULL, $d, $q, $u, $t, 0, $k, '')",
                    ("$c", compraId), ("$d", l.Descripcion.Trim()), ("$q", l.Cantidad),
                    ("$u", l.Unitario), ("$t", l.Total), ("$k", l.Codigo.Trim()));

            // The document insert is inside the transaction, so a failure here also rolls back the
            // purchase.
            GuardarDocumento(cn, compraId, null, doc);
            tx.Commit();
            return new(compraId, false, null);
        }
        catch (Exception ex)
        {
            // Rollback may itself throw if the transaction is already finished; that is swallowed
            // so the original error message is returned.
            try { tx.Rollback(); } catch { }
            return new(0, false, "No se pudo guardar: " + ex.Message);
        }
    }

    private static void GuardarDocumento(SqliteConnection cn, long? compraId, long? boletaId, Preparado doc)
    {
        // Empty stored bytes mean nothing is attached; the record is still valid.
        if (doc.ParaGuardar.Length == 0) return;
        Db.Execute(cn,
            @"INSERT INTO compras_documentos (compra_id, boleta_id, nombre_archivo, mime_type, contenido, ancho, alto)
                         VALUES ($c, $b, $n, $m, $d, $w, $h)",
            ("$c", compraId.HasValue ? compraId.Value : DBNull.Value),
            ("$b", boletaId.HasValue ? boletaId.Value : DBNull.Value),
            ("$n", doc.Nombre), ("$m", doc.MimeGuardar), ("$d", doc.ParaGuardar),
            ("$w", doc.Ancho), ("$h", doc.Alto));
    }

    /// <summary>Si el usuario de la sesión puede visar lecturas de la IA (el permiso «Visar facturas escaneadas»).</summary>
    public static bool PuedeVisar() => Session.HasPerm("compras_visar");

    /// <summary>
    /// Marca como visada una lectura pendiente. El visador queda registrado
    /// en <c>visado_por</c>, junto con el momento.
    /// </summary>
    public static string? Visar(long id, bool esEgreso, string usuario)
    {
        if (!PuedeVisar())
            return "Tu usuario no tiene el permiso «Visar facturas escaneadas».";
        using var cn = Db.Open();
        // The table name comes only from these two literals, never from input.
        string tabla = esEgreso ? "compras_boleta" : "compras_factura";
        // The "visado = PENDIENTE" condition makes the update a no-op for records already visaed
        // or never pending, so a second visa changes nothing and reports it.
        int n = Db.Execute(cn,
            "UPDATE " + tabla + " SET visado = $v, visado_por = $u, visado_en = $e WHERE id = $id AND visado = $p",
            ("$v", Visada), ("$u", usuario), ("$e", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), ("$id", id), ("$p", Pendiente));
        return n == 0 ? "Ese documento ya no está pendiente de visado." : null;
    }

    /// <summary>Estado de visado de una compra (vacío cuando no tiene).</summary>
    public static string EstadoVisado(SqliteConnection cn, long compraId) =>
        Db.Scalar<string>(cn, "SELECT IFNULL(visado, '') FROM compras_factura WHERE id = $id", ("$id", compraId)) ?? "";

    /// <summary>Cantidad de documentos que piden visado.</summary>
    public static int PorVisar()
    {
        // Any database failure counts as zero pending, so a badge or counter never breaks the
        // screen.
        try
        {
            using var cn = Db.Open();
            return (int)Db.Scalar<long>(cn,
                       "SELECT COUNT(*) FROM compras_factura WHERE visado = $p AND COALESCE(borrado, 0) = 0",
                       ("$p", Pendiente))
                 + (int)Db.Scalar<long>(cn,
                       "SELECT COUNT(*) FROM compras_boleta WHERE visado = $p AND COALESCE(borrado, 0) = 0",
                       ("$p", Pendiente));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Documento guardado de una compra, en bytes y con el mime para saber con qué visor abrirlo.</summary>
    public sealed record DocumentoGuardado(
        long Id, byte[] Bytes, string Mime, string Nombre, int Ancho, int Alto, string Creado);

    /// <summary>Trae el último documento guardado de una compra o de una boleta.</summary>
    public static DocumentoGuardado? Documento(long compraId = 0, long boletaId = 0)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn,
            @"SELECT id, contenido, mime_type, nombre_archivo, ancho, alto, created_at FROM compras_documentos
                                WHERE COALESCE(borrado, 0) = 0 AND (($c > 0 AND compra_id = $c) OR ($b > 0 AND boleta_id = $b)) ORDER BY id DESC LIMIT 1",
            ("$c", compraId), ("$b", boletaId)).FirstOrDefault();
        if (r is null) return null;
        byte[]? bytes = r["contenido"] as byte[];
        // A row without content is treated as no document.
        if (bytes is null || bytes.Length == 0) return null;
        return new(Convert.ToInt64(r["id"]), bytes, Convert.ToString(r["mime_type"]) ?? "image/jpeg",
            Convert.ToString(r["nombre_archivo"]) ?? "", Convert.ToInt32(r["ancho"]), Convert.ToInt32(r["alto"]),
            Convert.ToString(r["created_at"]) ?? "");
    }

    /// <summary>
    /// True si la compra trae su documento guardado en <c>compras_documentos</c>.
    /// </summary>
    public static bool TieneDocumento(SqliteConnection cn, long compraId) =>
        Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM compras_documentos WHERE compra_id = $c AND COALESCE(borrado, 0) = 0 AND contenido IS NOT NULL",
            ("$c", compraId)) > 0;

    /// <summary>
    /// Ids de las compras (módulo A) que traen su documento guardado, en una
    /// sola consulta.
    /// </summary>
    public static HashSet<long> ComprasConDocumento()
    {
        try
        {
            using var cn = Db.Open();
            return Db.Query(cn,
                "SELECT DISTINCT compra_id FROM compras_documentos WHERE compra_id IS NOT NULL AND COALESCE(borrado, 0) = 0")
                .Select(r => Convert.ToInt64(r["compra_id"]))
                .ToHashSet();
        }
        catch
        {
            return [];
        }
    }
}
