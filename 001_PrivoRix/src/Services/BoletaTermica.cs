using System.Text;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Arma la boleta térmica (HTML) de una venta con el <b>timbre electrónico</b> que entrega
/// el SII, extraído del PDF del documento que se almacena en <c>ventas_documentos</c>.
/// </summary>
public static class BoletaTermica
{
    /// <summary>
    /// es-CL is used for anything shown to the customer. Invariant culture is used for CSS numbers,
    /// which must use a dot as decimal mark.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Toma del PDF del SII la imagen ancha de mayor tamaño (el timbre) y la devuelve como
    /// PNG o JPEG. Si no hay ninguna o la lectura falla, null.
    /// </summary>
    public static Timbre? ExtraerTimbre(byte[] pdf)
    {
        // Buffers under 100 bytes are not opened as a PDF and simply give no timbre.
        if (pdf == null || pdf.Length < 100) return null;
        try
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(pdf);
            Timbre? mejor = null;
            long mejorArea = 0;
            foreach (var page in doc.GetPages())
            {
                foreach (var img in page.GetImages())
                {
                    int W = img.WidthInSamples, H = img.HeightInSamples;
                    if (W < 80 || H < 20) continue;
                    double ratio = (double)W / H;
                    // Only wide images are kept, from 1.8 to 7 times as wide as tall. For example,
                    // 630 × 160 has a ratio of about 3.94 and passes.
                    if (ratio < 1.8 || ratio > 7.0) continue;       // el timbre es ancho
                    long area = (long)W * H;
                    // Only a strictly larger area replaces the current choice, so among equal
                    // sizes the first one found wins. Images that fail conversion are skipped and
                    // do not count.
                    if (area <= mejorArea) continue;
                    var png = APng(img);
                    if (png == null) continue;
                    mejor = new Timbre(png.Value.Bytes, png.Value.Mime, W, H);
                    mejorArea = area;
                }
            }
            return mejor;
        }
        catch (Exception ex) { Bitacora.Escribir("BoletaTermica.ExtraerTimbre", ex); return null; }
    }

    private static (byte[] Bytes, string Mime)? APng(UglyToad.PdfPig.Content.IPdfImage img)
    {
        // 1) Lo que ya viene como PNG / JPEG dentro del PDF, tal cual.
        try
        {
            // TryGetPng may throw on some encodings. The exception is swallowed so the raw JPEG
            // and manual decoding paths still get tried.
            if (img.TryGetPng(out var png) && png is { Length: > 0 }) return (png, "image/png");
        }
        catch { }
        var raw = img.RawBytes.ToArray();
        // FF D8 is the JPEG start-of-image marker, so these bytes can go into the data URI
        // unchanged.
        if (raw.Length > 3 && raw[0] == 0xFF && raw[1] == 0xD8) return (raw, "image/jpeg");   // ya es JPEG

        // 2) Imagen cruda (1 o 8 bits): se toma el brillo de cada muestra tal cual viene.
        try
        {
            if (!img.TryGetBytesAsMemory(out var mem)) return null;
            var b = mem.ToArray();
            int W = img.WidthInSamples, H = img.HeightInSamples, bpc = img.BitsPerComponent;
            using var bmp = new SkiaSharp.SKBitmap(W, H, SkiaSharp.SKColorType.Gray8, SkiaSharp.SKAlphaType.Opaque);
            var gris = new byte[W * H];
            if (bpc == 1)
            {
                // Each 1-bit row is padded to whole bytes. Example: W = 100 gives (100+7)/8 = 13
                // bytes per row.
                int stride = (W + 7) / 8;
                if (b.Length < stride * H) return null;
                for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    gris[y * W + x] = (b[y * stride + (x >> 3)] & (0x80 >> (x & 7))) != 0 ? (byte)255 : (byte)0;   // 1 = blanco
            }
            else if (bpc == 8 && b.Length >= W * H * 3)
                for (int i = 0; i < W * H; i++) gris[i] = (byte)((b[i * 3] + b[i * 3 + 1] + b[i * 3 + 2]) / 3);
            else if (bpc == 8 && b.Length >= W * H)
                Array.Copy(b, gris, W * H);
            else return null;

            // Bits crudos -> Skia: sin pasar por ningún codec intermedio.
            System.Runtime.InteropServices.Marshal.Copy(gris, 0, bmp.GetPixels(), gris.Length);
            using var image = SkiaSharp.SKImage.FromBitmap(bmp);
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return (data.ToArray(), "image/png");
        }
        catch { return null; }
    }

    /// <summary>
    /// La resolución del timbre se busca en el texto del PDF que entrega el SII.
    /// Ej.: "Res. 154 de 2014". Si el PDF no lo trae o la lectura falla, cadena vacía.
    /// </summary>
    public static string ResolucionDe(byte[]? pdf)
    {
        if (pdf == null) return "";
        try
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(pdf);
            string texto = string.Join(" ", doc.GetPages().Select(p => p.Text));
            var m = System.Text.RegularExpressions.Regex.Match(
                texto, @"Res\.?\s*(?:Ex\.?\s*)?(?:N[°ºo]\.?\s*)?(\d{1,4})\s*(?:de|del|/)\s*(\d{4})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Every match is normalized to "Res. N de AAAA", whatever spelling the PDF used (Res.
            // Ex. N°, /, del). Only the first match is taken.
            return m.Success ? $"Res. {m.Groups[1].Value} de {m.Groups[2].Value}" : "";
        }
        catch { return ""; }
    }

    private static string Esc(string? s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    /// <summary>
    /// Amounts are rounded to whole pesos and grouped with es-CL separators. For example, 5960
    /// prints as "$ 5.960".
    /// </summary>
    private static string Pesos(double v) => "$ " + Math.Round(v).ToString("N0", Cl);

    /// <summary>RUT con puntos: 76543210-K → 76.543.210-K.</summary>
    private static string RutConPuntos(string? rut)
    {
        // Everything except letters and digits is dropped and the result is uppercased. The last
        // character is taken as the check digit.
        string s = new((rut ?? "").Where(char.IsLetterOrDigit).ToArray());
        s = s.ToUpperInvariant();
        // Input with fewer than two usable characters is returned as it came.
        if (s.Length < 2) return rut ?? "";
        string cuerpo = s[..^1], dv = s[^1].ToString();
        // A body that is not numeric is left ungrouped rather than rejected.
        string miles = long.TryParse(cuerpo, out var n) ? n.ToString("N0", Cl) : cuerpo;
        return $"{miles}-{dv}";
    }

    /// <summary>El PDF que el SII generó para esa venta (se guarda al emitir el DTE).
    /// Sólo se acepta si el contenido empieza como un PDF.</summary>
    private static byte[]? PdfAdjunto(SqliteConnection cn, long ventaId)
    {
        var filas = Db.Query(cn, @"SELECT CAST(contenido AS BLOB) AS contenido FROM ventas_documentos
                                WHERE venta_id = $v AND borrado = 0 AND contenido IS NOT NULL
                                ORDER BY id DESC LIMIT 1", ("$v", ventaId));
        // Only the newest non-deleted attachment is checked. It is accepted only if it starts with
        // "%P", the opening of a PDF header.
        if (filas.Count > 0 && filas[0]["contenido"] is byte[] bin
            && bin.Length > 4 && bin[0] == '%' && bin[1] == 'P')    // un PDF de verdad
            return bin;
        return null;
    }

    /// <summary>Timbre de muestra generado por la app, para cuando no hay documento todavía.</summary>
    private static Timbre? TimbreDeMuestra()
    {
        try
        {
            using var s = Avalonia.Platform.AssetLoader.Open(new Uri("avares://Gescom/Assets/timbre-muestra.png"));
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            // The demo image is always tagged 630 × 160, whatever the asset's real size.
            return new Timbre(ms.ToArray(), "image/png", 630, 160);
        }
        catch { return null; }
    }

    /// <summary>
    /// Informa a la vista de Boletas si la venta es boleta y tiene guardado el PDF del SII
    /// para poder consultarlo.
    /// </summary>
    public static bool TieneBoletaSii(long ventaId)
    {
        try
        {
            using var cn = Db.Open();
            // The type is compared trimmed and case-insensitively, so "boleta " matches.
            string tipo = (Db.Scalar<string>(cn, "SELECT tipo_documento FROM ventas WHERE id = $id", ("$id", ventaId)) ?? "").Trim();
            return tipo.Equals("BOLETA", StringComparison.OrdinalIgnoreCase)
                && PdfAdjunto(cn, ventaId) != null;
        }
        catch { return false; }
    }

    /// <summary>Último documento (boleta o factura) que tiene guardado el PDF del SII.</summary>
    public static long UltimoConPdfSii(bool factura)
    {
        try
        {
            using var cn = Db.Open();
            // Quedan fuera los ANULADO.
            return Db.Scalar<long>(cn, @"SELECT IFNULL(MAX(v.id), 0) FROM ventas v
                                          WHERE v.borrado = 0
                                            AND UPPER(TRIM(v.tipo_documento)) " + (factura ? "LIKE 'FACTURA%'" : "= 'BOLETA'") + @"
                                            AND UPPER(TRIM(IFNULL(v.estado_documento, ''))) <> 'ANULADO'
                                            AND EXISTS (SELECT 1 FROM ventas_documentos d
                                                         WHERE d.venta_id = v.id AND d.borrado = 0 AND d.contenido IS NOT NULL)");
        }
        catch { return 0; }
    }

    public static long UltimaBoleta()
    {
        try
        {
            using var cn = Db.Open();
            return Db.Scalar<long>(cn, @"SELECT IFNULL(MAX(id), 0) FROM ventas
                                          WHERE borrado = 0 AND UPPER(TRIM(tipo_documento)) = 'BOLETA'
                                            AND UPPER(TRIM(IFNULL(estado_documento, ''))) <> 'ANULADO'");
        }
        catch { return 0; }
    }

    /// <summary>Con <paramref name="pdfDeMuestra"/> la boleta de muestra lleva el timbre extraído
    /// de ese PDF; sigue marcada como muestra.</summary>
    public static string GenerarHtml(long ventaId, bool autoImprimir = true, bool forzarMuestra = false,
                                     byte[]? pdfDeMuestra = null, string? motivoBorrador = null,
                                     bool facturaDeMuestra = false)
    {
        using var cn = Db.Open();
        // Assumes config_empresa always has the row with id 1. If it is missing, indexing [0]
        // throws before anything is built.
        var e = Db.Query(cn, "SELECT * FROM config_empresa WHERE id = 1")[0];
        double iva = Convert.ToDouble(e["iva"] ?? 0.19);
        // The rate may be stored as a percentage (19) or as a fraction (0.19). Both end up as
        // 0.19. When the column is null, 0.19 is used.
        if (iva > 1) iva /= 100;

        string folio = "0000000", sucDir = "", sucComuna = "", vend = "", medio = "";
        bool esFactura = facturaDeMuestra;
        string cliRut = "", cliNom = "", cliGiro = "", cliDir = "";
        DateTime fecha = DateTime.Now;
        double total = 0, ivaMonto = 0, exentoMonto = 0, totalVenta = 0, pagoTarjeta = 0;
        var lineas = new List<(string Nom, double Cant, double Precio, double Subtotal)>();
        byte[]? pdfSii = null;

        if (ventaId > 0 && Db.Query(cn, @"
            SELECT v.*, IFNULL(s.direccion,'') AS suc_dir, IFNULL(s.comuna,'') AS suc_comuna,
                   COALESCE(NULLIF(TRIM(IFNULL(p.nombres,'') || ' ' || IFNULL(p.apellidos,'')), ''), u.usuario, '') AS vendedor,
                   IFNULL(p.nombres,'') AS vend_nombres, IFNULL(p.apellidos,'') AS vend_apellidos,
                   IFNULL(m.tipo, '') AS medio,
                   IFNULL(c.giro, '') AS cli_giro,
                   CASE WHEN TRIM(IFNULL(c.direccion, '')) <> '' AND TRIM(IFNULL(c.comuna, '')) <> ''
                        THEN TRIM(c.direccion) || ', ' || TRIM(c.comuna)
                        ELSE TRIM(IFNULL(c.direccion, '') || IFNULL(c.comuna, '')) END AS cli_dir
              FROM ventas v
              LEFT JOIN clientes c ON c.id = v.id_cliente
              LEFT JOIN sucursales s ON s.id = v.sucursal_id
              LEFT JOIN usuarios u ON u.id = v.usuario_id
              LEFT JOIN personal p ON p.id = u.personal_id
              LEFT JOIN medios_de_pago m ON m.id = v.medio_pago_id
             WHERE v.id = $id", ("$id", ventaId))
            is { Count: > 0 } f)
        {
            var r = f[0];
            sucDir = (r["suc_dir"] as string) ?? "";
            sucComuna = (r["suc_comuna"] as string) ?? "";
            vend = VendedorCorto((r["vend_nombres"] as string) ?? "", (r["vend_apellidos"] as string) ?? "",
                                 (r["vendedor"] as string) ?? "");
            medio = (r["medio"] as string) ?? "";
            esFactura = ((r["tipo_documento"] as string) ?? "").Trim().StartsWith("FACTURA", StringComparison.OrdinalIgnoreCase);
            cliRut = (r["rut_cliente"] as string) ?? "";
            cliNom = (r["razon_social"] as string) ?? "";
            cliGiro = (r["cli_giro"] as string) ?? "";
            cliDir = (r["cli_dir"] as string) ?? "";
            total = Convert.ToDouble(r["total"] ?? 0);
            // If the stored date does not parse, the current time is printed instead.
            if (DateTime.TryParse(r["fecha"] as string, out var fv)) fecha = fv;
            double exentoBruto = 0;
            foreach (var l in Db.Query(cn, @"
                SELECT d.cantidad, d.precio_unitario, d.subtotal, IFNULL(NULLIF(TRIM(d.descripcion),''), IFNULL(pr.nombre,'Producto')) AS nombre,
                       IFNULL(pr.iva_exento, 0) AS exento
                  FROM ventas_detalles d LEFT JOIN productos pr ON pr.id = d.producto_id
                 WHERE d.venta_id = $id ORDER BY d.id", ("$id", ventaId)))
            {
                double sub = Convert.ToDouble(l["subtotal"] ?? 0);
                lineas.Add(((l["nombre"] as string) ?? "", Convert.ToDouble(l["cantidad"] ?? 0),
                            Convert.ToDouble(l["precio_unitario"] ?? 0), sub));
                if (Convert.ToInt64(l["exento"] ?? 0) == 0) exentoBruto += sub;
            }
            // The variable exentoBruto adds up the lines whose exento flag is 0, and their prices
            // already include VAT. The VAT is that gross amount minus gross/(1+iva). Example:
            // 11900 at iva 0.19 gives 11900 − 10000 = 1900.
            ivaMonto = Math.Round(exentoBruto - exentoBruto / (1 + iva));       // IVA incluido en el precio
            // The exempt amount is the total of all lines minus the taxed gross. It is floored at
            // 0 so rounding never yields a negative Exento row.
            exentoMonto = Math.Max(0, Math.Round(lineas.Sum(l => l.Subtotal) - exentoBruto));
            if (!esFactura)
            {
                // La parte pagada con tarjeta sale en el voucher y la boleta muestra sólo lo
                // que queda: IVA y exento se ajustan en la misma proporción.
                double con = Math.Round(BoletaSii.MontoTarjeta(cn, ventaId));
                // This only applies when part of the sale was paid by card. If the card covered
                // the whole total (con ≥ total), nothing is scaled and the full sale is shown.
                // This also keeps total from being divided by zero below.
                if (con > 0 && con < total)
                {
                    // f1 is the share still owed after the card. Example: total 24930 and card
                    // 10000 give f1 = 14930/24930 ≈ 0.599. An IVA of 3980 then becomes round(3980
                    // × 0.599) = 2384.
                    double f1 = (total - con) / total;
                    // totalVenta and pagoTarjeta are set only here. pagoTarjeta > 0 later switches
                    // on the "Total venta / Pagado con tarjeta" rows and the "TOTAL BOLETA" label.
                    totalVenta = total; pagoTarjeta = con;
                    total -= con;
                    ivaMonto = Math.Round(ivaMonto * f1);
                    exentoMonto = Math.Round(exentoMonto * f1);
                }
            }
            // pdfSii stays null when a sample is forced, so the document is always marked as a
            // sample even if a real PDF exists.
            if (!forzarMuestra) pdfSii = PdfAdjunto(cn, ventaId);      // la muestra nunca usa un timbre real
            // The folio comes from doc_numero only when a real tax-office PDF was found. Samples
            // and drafts keep "0000000".
            if (pdfSii != null) folio = ((r["doc_numero"] as string) ?? "").Trim();
        }
        else
        {
            // Without a sale, fixed example lines are used. Their VAT is taken from the whole
            // total as if every line were taxed.
            lineas.Add(("Rollo térmico 80 x 80 mm", 4, 1490, 5960));
            lineas.Add(("Tóner alternativo 85A", 1, 12990, 12990));
            lineas.Add(("Cable USB-C 1 m", 2, 2990, 5980));
            total = lineas.Sum(l => l.Subtotal);
            ivaMonto = Math.Round(total - total / (1 + iva));
            medio = "EFECTIVO";
            // Customer data is filled in only for a sample invoice, so the "Señor(es)" block has
            // something to show.
            if (esFactura)
            {
                cliRut = "76.543.210-K"; cliNom = "Empresa Cliente de Ejemplo SpA";
                cliGiro = "Comercio al por menor"; cliDir = "Av. Ejemplo 123, Osorno";
            }
        }

        // Sin PDF del SII la boleta es de muestra: timbre de demostración y sin resolución.
        string tituloDoc = esFactura ? "FACTURA ELECTRÓNICA" : "BOLETA ELECTRÓNICA";
        // A document without the stored PDF is a sample. Its timbre comes from pdfDeMuestra when
        // given, otherwise from the bundled demo image. No resolution is printed for a sample.
        bool muestra = pdfSii == null;
        var timbre = muestra
            ? (pdfDeMuestra != null ? ExtraerTimbre(pdfDeMuestra) : TimbreDeMuestra())
            : ExtraerTimbre(pdfSii!);
        string resolucion = muestra ? "" : ResolucionDe(pdfSii!);

        // Todo lo que se imprime depende de los ajustes (papel, márgenes, tipografía).
        double papel  = ImpresionAjustes.PapelMm;
        string smI    = ImpresionAjustes.MargenIzqMm.ToString("0.#", Inv);
        string smD    = ImpresionAjustes.MargenDerMm.ToString("0.#", Inv);
        double fBase  = ImpresionAjustes.FuentePt;   // tamaño único de toda la letra
        string P(double f) => (fBase * f).ToString("0.##", Inv) + "pt";   // todo se mide respecto de ese
        // This is the printable width in mm. Example: 80 mm paper with 3 mm margins on each side
        // gives 80 − 3 − 3 − 2 = 72. It is never less than 30.
        double area   = Math.Max(30, papel - ImpresionAjustes.MargenIzqMm - ImpresionAjustes.MargenDerMm - 2);
        string smSup  = ImpresionAjustes.MargenSupMm.ToString("0.#", Inv);
        string smInf  = ImpresionAjustes.MargenInfMm.ToString("0.#", Inv);
        string peso   = ImpresionAjustes.Negrita ? "700" : "400";
        string logoAl = ImpresionAjustes.LogoAltoMm.ToString("0.#", Inv);

        // <body> sin márgenes propios: sólo lleva el padding que fija @page, de modo que al
        // imprimir el margen de la hoja y el de la boleta coinciden y no se acumulan.
        var sb = new StringBuilder();
        // This is an interpolated verbatim string, so every literal CSS brace is doubled ({{ }}).
        // A single brace would be read as an interpolation.
        sb.Append($@"<!doctype html><html><head><meta charset='utf-8'><title>{(esFactura ? "Factura" : "Boleta")}</title><style>
@page {{ size: {papel}mm auto; margin: {smSup}mm {smD}mm {smInf}mm {smI}mm; }}
html,body {{ margin:0; padding:0; }} body {{ padding-top:{smSup}mm; padding-bottom:{smInf}mm; width:{area.ToString("0.#", Inv)}mm; margin:0 auto; font-family: Arial, 'Helvetica Neue', Helvetica, sans-serif; font-size:{P(1)}; font-weight:{peso}; color:#000; line-height:1.22; }}
.c {{ text-align:center; }} .n {{ font-weight:700; }} .ch {{ font-size:{P(0.86)}; }} .gr {{ font-size:{P(1.25)}; }}
img.logo {{ display:block; margin:0 auto 2mm; max-width:{(area - 8).ToString("0.#", Inv)}mm; max-height:{logoAl}mm; }}
.caja {{ border:0.5mm solid #000; padding:1.6mm 1mm; margin:2mm auto 1mm; text-align:center; font-weight:700; }}
.raya {{ border-top:0.25mm dashed #000; margin:1.6mm 0; }}
table {{ width:100%; border-collapse:collapse; }} td {{ vertical-align:top; padding:0.35mm 0; }} td.d {{ text-align:right; white-space:nowrap; padding-left:1.5mm; }} td.d.w {{ white-space:normal; overflow-wrap:anywhere; }}
.tot td {{ font-weight:700; font-size:{P(1.3)}; padding-top:1mm; }}
img.timbre {{ display:block; margin:2.5mm auto 1mm; width:{Math.Min(area - 2, 66).ToString("0.#", Inv)}mm; image-rendering:pixelated; image-rendering:crisp-edges; }}
.muestra {{ border:0.4mm solid #000; text-align:center; font-weight:700; padding:1mm; margin:1.5mm 0; letter-spacing:0.3mm; }}
</style>");
        // Imprime solo (window.print sobre esta página) fuera de Windows.
        if (autoImprimir && !OperatingSystem.IsWindows())
            sb.Append("<script>window.addEventListener('load', async () => { for (const i of document.images) { if (i.decode) { try { await i.decode(); } catch (e) {} } } setTimeout(() => window.print(), 150); });" +
                "window.addEventListener('afterprint', () => setTimeout(() => window.close(), 200));</script>");
        sb.Append("</head><body>");

        // Draft wording is used only for a sample that also carries a reason. A non-null but blank
        // reason still counts as a draft.
        bool borrador = muestra && motivoBorrador != null;
        string etqMuestra = borrador ? "BORRADOR · NO ES DOCUMENTO TRIBUTARIO" : "MUESTRA · SIN VALOR TRIBUTARIO";
        if (muestra) sb.Append($"<div class='muestra'>{etqMuestra}</div>");
        if (ImpresionAjustes.MostrarLogo && ImpresionDialogo.LogoEmpresa() is { } logo)
            sb.Append($"<img class='logo' src='data:{logo.Item2};base64,{logo.Item1}'>");
        sb.Append($"<div class='c n'>{Esc(e["nombre"] as string)}</div>");
        string giro = ((e["giro"] as string) ?? "").Trim();
        if (giro.Length > 0) sb.Append($"<div class='c ch'>{Esc(giro)}</div>");
        // The branch address replaces the company address when present. Blank parts are dropped so
        // no stray commas appear.
        string dirComp = string.Join(", ", new[] { sucDir.Length > 0 ? sucDir : e["direccion"] as string, sucComuna }
                                           .Where(x => !string.IsNullOrWhiteSpace(x)));
        if (dirComp.Length > 0) sb.Append($"<div class='c ch'>{Esc(dirComp)}</div>");
        string fono = ((e["fono"] as string) ?? "").Trim();
        if (fono.Length > 0) sb.Append($"<div class='c ch'>Fono: {Esc(fono)}</div>");

        sb.Append("<div class='caja'>");
        sb.Append($"<div>R.U.T.: {Esc(RutConPuntos(e["rut"] as string))}</div>");
        sb.Append($"<div class='gr'>{tituloDoc}</div>");
        sb.Append($"<div class='gr'>N° {Esc(folio)}</div></div>");
        string ciudad = ((e["ciudad_sii"] as string) ?? "").Trim();
        // A configured city takes priority. The branch commune is used only while ciudad_sii is
        // empty.
        if (ciudad.Length == 0) ciudad = sucComuna;   // mientras no se configure, la de la sucursal
        if (ciudad.Length > 0) sb.Append($"<div class='c n ch'>S.I.I. - {Esc(ciudad.ToUpperInvariant())}</div>");

        sb.Append("<div class='raya'></div><table>");
        sb.Append($"<tr><td>Fecha emisión</td><td class='d'>{fecha:dd-MM-yyyy} {fecha:HH:mm}</td></tr>");
        if (esFactura)
        {
            sb.Append("</table><div class='raya'></div><table>");
            if (cliNom.Trim().Length > 0) sb.Append($"<tr><td colspan='2'><span class='n'>Señor(es):</span> {Esc(cliNom.Trim())}</td></tr>");
            if (cliRut.Trim().Length > 0) sb.Append($"<tr><td colspan='2'><span class='n'>R.U.T.:</span> {Esc(RutConPuntos(cliRut))}</td></tr>");
            if (cliGiro.Trim().Length > 0) sb.Append($"<tr><td colspan='2'><span class='n'>Giro:</span> {Esc(cliGiro.Trim())}</td></tr>");
            if (cliDir.Trim().Length > 0) sb.Append($"<tr><td colspan='2'><span class='n'>Dirección:</span> {Esc(cliDir.Trim())}</td></tr>");
        }
        if (ventaId > 0) sb.Append($"<tr><td>Venta N°</td><td class='d'>{ventaId}</td></tr>");
        if (vend.Length > 0) sb.Append($"<tr><td>Vendedor</td><td class='d w'>{Esc(vend)}</td></tr>");
        sb.Append("</table><div class='raya'></div><table>");
        foreach (var l in lineas)
        {
            sb.Append($"<tr><td colspan='2'>{Esc(l.Nom)}</td></tr>");
            // Whole quantities print without decimals (4). Fractional ones print up to three
            // decimals with the es-CL comma (1,5).
            string ct = l.Cant.ToString(l.Cant % 1 == 0 ? "0" : "0.###", Cl);
            sb.Append($"<tr><td class='ch'>&nbsp;&nbsp;{ct} x {Pesos(l.Precio)}</td><td class='d'>{Pesos(l.Subtotal)}</td></tr>");
        }
        sb.Append("</table><div class='raya'></div><table>");
        if (pagoTarjeta > 0)
        {
            sb.Append($"<tr><td>Total venta</td><td class='d'>{Pesos(totalVenta)}</td></tr>");
            sb.Append($"<tr><td>Pagado con tarjeta (voucher)</td><td class='d'>-{Pesos(pagoTarjeta)}</td></tr>");
            sb.Append("</table><div class='raya'></div><table>");
        }
        // Exempt is capped at the total, which can be smaller after the card share is removed. The
        // Exento row appears only when the value is above 0.
        double exentoI = Math.Min(exentoMonto, total);   // sólo sale si alguna línea es exenta
        // Neto = total − IVA − exempt, floored at 0. Example: 24930 with IVA 3980 and no exempt
        // lines gives 20950.
        sb.Append($"<tr><td>Neto</td><td class='d'>{Pesos(Math.Max(0, total - ivaMonto - exentoI))}</td></tr>");
        if (exentoI > 0) sb.Append($"<tr><td>Exento</td><td class='d'>{Pesos(exentoI)}</td></tr>");
        sb.Append($"<tr><td>IVA ({(iva * 100).ToString("0.#", Cl)}%)</td><td class='d'>{Pesos(ivaMonto)}</td></tr>");
        sb.Append($"<tr class='tot'><td>{(pagoTarjeta > 0 ? "TOTAL BOLETA" : "TOTAL")}</td><td class='d'>{Pesos(total)}</td></tr>");
        if (medio.Length > 0) sb.Append($"<tr><td>Forma de pago</td><td class='d'>{Esc(medio)}</td></tr>");
        sb.Append("</table>");
        if (!esFactura) sb.Append($"<div class='c ch' style='margin-top:1.2mm'>El IVA incluido en esta boleta es de: {Pesos(ivaMonto)}</div>");

        // A real document whose timbre can't be extracted gets a notice pointing to the attached
        // PDF. A sample without an image shows nothing in its place.
        if (timbre != null)
            sb.Append($"<img class='timbre' src='data:{timbre.Mime};base64,{Convert.ToBase64String(timbre.Bytes)}'>");
        else if (!muestra)
            sb.Append("<div class='c ch' style='margin-top:2mm'>(El timbre no se pudo leer del documento del SII: imprime el PDF adjunto a la venta.)</div>");
        sb.Append("<div class='c n ch'>Timbre Electrónico SII</div>");
        sb.Append($"<div class='c ch'>{(resolucion.Length > 0 ? Esc(resolucion) + " · " : "")}Verifique documento: www.sii.cl</div>");
        if (muestra)
        {
            // El timbre de muestra es inventado: hay que decirlo para que nadie lo confunda con
            // un documento tributario real.
            string detalleMuestra = borrador
                ? $"El SII no emitió esta {(esFactura ? "factura" : "boleta")}" +
                  (motivoBorrador!.Trim().Length > 0 ? $": {Esc(motivoBorrador.Trim())}" : ".") +
                  " El timbre es de demostración."
                : $"El timbre es de demostración. La {(esFactura ? "factura" : "boleta")} real lleva el folio y el timbre que entrega el SII.";
            sb.Append($"<div class='muestra'>{etqMuestra}<br><span class='ch' style='font-weight:400;letter-spacing:0'>{detalleMuestra}</span></div>");
        }
        if (ventaId > 0 && PuntosService.Resumen(ventaId) is { } pts)
            sb.Append($"<div class='c ch' style='margin-top:2mm'>{Esc(PuntosService.ResumenTexto(pts))}</div>");
        sb.Append("<div class='c ch' style='margin-top:2mm'>Gracias por su compra</div>");
        // Ticket de cambio de la venta, si corresponde.
        if (ventaId > 0)
        {
            try
            {
                using var cnv = Db.Open();
                // The change ticket uses its own connection. Failures are logged and do not stop
                // the receipt.
                var d = TicketCambio.Leer(cnv, ventaId, $"{tituloDoc} N° {folio}");
                if (d != null) sb.Append(TicketCambio.Html(d, Esc));
            }
            catch (Exception ex) { Bitacora.Escribir("BoletaTermica: ticket de cambio", ex); }
        }
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Vista previa: genera la boleta, la dibuja como PDF y la abre en el sistema; si el
    /// dibujo falla, abre la página HTML.
    /// </summary>
    public static async Task<string?> VerAsync(long ventaId, string? motivoBorrador = null, string nombre = "")
    {
        try
        {
            // A draft reason always forces the sample version, so a draft never shows a real
            // timbre or folio.
            string html = GenerarHtml(ventaId, autoImprimir: false, forzarMuestra: motivoBorrador != null,
                                      motivoBorrador: motivoBorrador);
            string rol = nombre.Trim().Length > 0 ? nombre.Trim() : $"Boleta venta {ventaId}";
            try
            {
                // Se dibuja como PDF al ancho del papel.
                var dib = await SiiBridge.RenderizarHtmlAsync(html, ImpresionAjustes.PapelMm, default, false);
                string ruta = Carpetas.RutaLibre(rol, ".pdf");
                await File.WriteAllBytesAsync(ruta, dib.Pdf);
                Plataforma.AbrirEnSistema(ruta);     // el visor PDF del sistema
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("BoletaTermica.Ver (sin puente: se abre la página)", ex);
                // The temporary HTML name depends only on the sale id, so opening the same sale
                // again overwrites the earlier file.
                string ruta = Path.Combine(Path.GetTempPath(), $"gescom_boleta_{ventaId}.html");
                await File.WriteAllTextAsync(ruta, html);
                Plataforma.AbrirEnSistema(ruta);
            }
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("BoletaTermica.Ver", ex); return "No se pudo mostrar la boleta: " + ex.Message; }
    }

    /// <summary>
    /// Forma la boleta de la venta (vista previa e impresión) y la manda a imprimir con diálogo.
    /// Con <paramref name="forzarMuestra"/> se imprime la boleta de MUESTRA; si viene
    /// <paramref name="motivoBorrador"/> dice por qué el SII no la emitió.
    /// </summary>
    public static async Task<string?> ImprimirAsync(long ventaId, bool forzarMuestra = false, string? motivoBorrador = null)
    {
        try
        {
            bool muestra = forzarMuestra || motivoBorrador != null;
            // Two versions are built. The preview has no script, and the printable one may carry
            // the auto-print script, which is added only outside Windows.
            string htmlVista = GenerarHtml(ventaId, autoImprimir: false, forzarMuestra: muestra, motivoBorrador: motivoBorrador);
            string htmlImp = GenerarHtml(ventaId, autoImprimir: true, forzarMuestra: muestra, motivoBorrador: motivoBorrador);
            string titulo = ImpresionFactura.EsFactura(ventaId) ? "Vista previa · Factura" : "Vista previa · Boleta";
            return await ImpresionDirecta.ImprimirAsync(htmlVista, htmlImp, "gescom_boleta", true, titulo, ventaId);
        }
        catch (Exception ex) { Bitacora.Escribir("BoletaTermica.Imprimir", ex); return "No se pudo preparar la boleta: " + ex.Message; }
    }

    /// <summary>
    /// Nombre y apellido del vendedor para el comprobante: como mucho 20 caracteres.
    /// Si nombre + apellido no caben, se queda el nombre solo, también hasta 20.
    /// </summary>
    public static string VendedorCorto(string nombres, string apellidos, string completo)
    {
        // Only the first word of the names and of the surnames is used.
        string nom = nombres.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        string ape = apellidos.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // With no first name, the full name is cut to 20 characters.
        if (nom.Length == 0) return completo.Trim().Length > 20 ? completo.Trim()[..20] : completo.Trim();
        string preferido = ape.Length > 0 ? nom + " " + ape : nom;
        // Example: "Maximiliano" + "Santibáñez" is 22 characters, so only "Maximiliano" is
        // returned.
        if (preferido.Length > 20) return nom.Length > 20 ? nom[..20] : nom;   // nombre + apellido no caben
        return preferido;
    }

    /// <summary>Imagen del timbre (PNG o JPEG) con su tamaño en muestras.</summary>
    public sealed record Timbre(byte[] Bytes, string Mime, int Ancho, int Alto);
}
