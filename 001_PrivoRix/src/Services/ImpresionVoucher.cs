/*
 * Prints a plain-text voucher on the printer chosen in ImpresionAjustes and returns null on
 * success or a message the user can read. On Windows, ImprimirWindows lays the lines out with
 * System.Drawing and sizes a custom page to the receipt's own height. The PrintPage handler keeps
 * its place between pages in local variables it closes over: the next line, the font and the
 * usable width. ImprimirMac instead renders the same layout with Avalonia into a 203 dpi PNG
 * through DibujarVoucher and hands it to ImpresionDirecta for CUPS. Both paths shrink the font
 * when the widest line does not fit the paper.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PrivoRix.Services;

/// <summary>Imprime el voucher en la impresora configurada: con la cola de Windows
/// o, en macOS/Linux, dibujado a un PNG y enviado por CUPS.</summary>
public static class ImpresionVoucher
{
    /// <summary>Nombre de la opción que usa la impresora predeterminada del sistema.</summary>
    public static readonly string Predeterminada = OperatingSystem.IsWindows()
        ? "Impresora predeterminada de Windows"
        : "Impresora predeterminada del sistema";

    /// <summary>
    /// The default-printer label always comes first, followed by the printer names ImpresionDirecta
    /// reports.
    /// </summary>
    public static List<string> OpcionesImpresora()
    {
        var lista = new List<string> { Predeterminada };
        lista.AddRange(ImpresionDirecta.Impresoras());
        return lista;
    }

    public static string? Imprimir(string texto)
    {
        if (OperatingSystem.IsWindows()) return ImprimirWindows(texto);
        return null;
    }

    [SupportedOSPlatform("windows")]
    private static string? ImprimirWindows(string texto)
    {
        // Removing CR makes CRLF and LF text split alike, and trimming trailing newlines keeps
        // blank lines from adding page height. An empty text still yields one empty line.
        var lineas = texto.Replace("\r", "").TrimEnd('\n').Split('\n');

        using var doc = new PrintDocument();
        var nombre = ImpresionAjustes.Impresora;
        // An empty name keeps the system default printer, so IsValid checks either the named
        // printer or the default one.
        if (nombre.Length > 0) doc.PrinterSettings.PrinterName = nombre;
        if (!doc.PrinterSettings.IsValid)
            return nombre.Length > 0
                ? $"Windows no encuentra la impresora «{nombre}». Elige otra en Configuración → Impresión."
                : "Este equipo no tiene una impresora predeterminada. Elige una en Configuración → Impresión.";

        doc.DocumentName = "Voucher Gescom";
        // StandardPrintController prints without the progress dialog that PrintDocument shows by
        // default.
        doc.PrintController = new StandardPrintController();
        // With OriginAtMargins false and zero margins, drawing starts at the corner of the
        // printable area. This is why the handler subtracts the hard margins.
        doc.OriginAtMargins = false;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

        double papel = ImpresionAjustes.PapelMm;
        double mIzq = ImpresionAjustes.MargenIzqMm;
        double mDer = ImpresionAjustes.MargenDerMm;
        double mSup = ImpresionAjustes.MargenSupMm;
        double mInf = ImpresionAjustes.MargenInfMm;
        // Usable width never drops below 20 mm. For example, 80 mm paper with 4 mm side margins
        // gives 72 mm.
        double util = Math.Max(20, papel - mIzq - mDer);
        var logo = ImpresionAjustes.MostrarLogo ? CargarLogo() : null;
        // PaperSize takes hundredths of an inch, rounded up here. For example, 80 mm becomes
        // 314.96 and then 315.
        int cent(double mm) => (int)Math.Ceiling(mm / 25.4 * 100);

        Font fuente;
        string familia;
        System.Drawing.FontStyle estilo;
        StringFormat formato;
        float altoLinea;
        float ancho;
        // These locals are shared with the PrintPage handler, which may run several times, once
        // per page.
        var siguiente = 0;                  // próxima línea por escribir (varias hojas si no cabe)
        double util2 = util;                // ancho útil real en la hoja: se recalcula con los márgenes físicos
        double logoAncho, logoAlto, separacion;
        float logoMirror = 0;
        var logoDibujado = false;
        try
        {
            // Picks the first of these monospace fonts that is installed, so columns padded with
            // spaces stay aligned.
            familia = new[] { "Consolas", "Lucida Console", "Courier New" }
                .FirstOrDefault(f => System.Drawing.FontFamily.Families.Any(x => x.Name == f)) ?? "Courier New";
            estilo = ImpresionAjustes.Negrita ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;
            float pt = (float)ImpresionAjustes.FuentePt;

            formato = StringFormat.GenericTypographic;
            // MeasureTrailingSpaces counts padding at the ends of lines, and NoWrap keeps each
            // line on one row.
            formato.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            using (var g = doc.PrinterSettings.CreateMeasurementGraphics())
            {
                g.PageUnit = GraphicsUnit.Millimeter;
                fuente = new Font(familia, pt, estilo, GraphicsUnit.Point);
                // Width in mm of the widest line. Empty lines are measured as a single space.
                ancho = lineas.Length == 0 ? 0 : lineas.Max(l => g.MeasureString(l.Length == 0 ? " " : l, fuente, int.MaxValue, formato).Width);
                // La boleta puede ser más ancha que el ancho útil: la fuente se achica.
                if (ancho > util)
                {
                    // Scales the font by the overflow ratio with 2% slack and a 5 pt floor. For
                    // example, 10 pt with usable 72 mm and text 90 mm gives 7.84 pt. At the floor,
                    // a line can still overflow.
                    float pequeno = Math.Max(5f, pt * (float)(util / ancho) * 0.98f);
                    fuente.Dispose();
                    fuente = new Font(familia, pequeno, estilo, GraphicsUnit.Point);
                    ancho = lineas.Max(l => g.MeasureString(l.Length == 0 ? " " : l, fuente, int.MaxValue, formato).Width);
                }
                // Lines get 2% extra spacing.
                altoLinea = fuente.GetHeight(g) * 1.02f;
            }

            // Dimensiones del logo en mm.
            logoAlto = 0; logoAncho = 0;
            if (logo != null)
            {
                logoAlto = ImpresionAjustes.LogoAltoMm;
                // Width follows the image's aspect ratio. A logo wider than the usable width is
                // clamped and its height recomputed to keep the proportion.
                logoAncho = logoAlto * logo.Width / logo.Height;
                if (logoAncho > util) { logoAncho = util; logoAlto = util * logo.Height / logo.Width; }
            }
            separacion = logo != null ? 2 : 0;

            // Alto real del recibo: la hoja se hace a su medida.
            double altoMm = mSup + logoAlto + separacion + lineas.Length * altoLinea + mInf;
            // The page height is the measured content height. For example, 2 + 20 + 2 + 30×4 + 5
            // gives a 149 mm page.
            doc.DefaultPageSettings.PaperSize = new PaperSize("Voucher Gescom", cent(papel), cent(altoMm));

            doc.PrintPage += (_, e) =>
            {
                var g = e.Graphics;
                if (g == null) { e.HasMorePages = false; return; }
                g.PageUnit = GraphicsUnit.Millimeter;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                // Hard margins come in hundredths of an inch, and ×0.254 turns them into mm.
                float hx = e.PageSettings.HardMarginX * 0.254f;
                float hy = e.PageSettings.HardMarginY * 0.254f;
                float altoHoja = e.PageSettings.PaperSize.Height * 0.254f - 2 * hy;
                // y is measured from the printable edge, so the hard margin is subtracted and the
                // result clamped at 0.
                float y = (float)mSup - hy;   // padding respecto del borde imprimible
                if (y < 0) y = 0;

                // Primera hoja: los márgenes se miden desde el borde del papel, no
                // desde el área imprimible.
                if (siguiente == 0)
                {
                    // On the first page only, fit to the area the driver really prints. When the
                    // driver reports no area width, the paper width is used, and the usable width
                    // stays at least 10 mm.
                    var area = e.PageSettings.PrintableArea;
                    float anchoArea = area.Width > 0 ? area.Width * 0.254f : (float)papel;
                    float izq = Math.Max(0, (float)mIzq - hx);
                    float der = Math.Min(anchoArea, (float)(papel - mDer) - hx);
                    float anchoUtil = Math.Max(10f, der - izq);
                    if (ancho > anchoUtil)   // boleta más ancha que la hoja: se achican los caracteres
                    {
                        // A second shrink against the real area. altoLinea is recomputed, but the
                        // page height set earlier is not.
                        float p = Math.Max(5f, fuente.SizeInPoints * anchoUtil / ancho * 0.98f);
                        fuente.Dispose();
                        fuente = new Font(familia, p, estilo, GraphicsUnit.Point);
                        ancho = lineas.Max(l => g.MeasureString(l.Length == 0 ? " " : l, fuente, int.MaxValue, formato).Width);
                        altoLinea = fuente.GetHeight(g) * 1.02f;
                    }
                    // Centrado en el ancho útil real, no en todo el papel.
                    util2 = anchoUtil;
                    // logoMirror is the left edge of the usable area, and both the logo and the
                    // text are offset from it.
                    logoMirror = izq;
                    if (logoAncho > util2)
                    {
                        logoAlto = logoAlto * util2 / logoAncho;
                        logoAncho = util2;
                    }
                }

                // logoDibujado keeps the logo on the first page when the voucher spills onto more
                // pages.
                if (!logoDibujado && logo != null)
                {
                    float x = (float)(logoMirror + (util2 - logoAncho) / 2);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(logo, Math.Max(0, x), y, (float)logoAncho, (float)logoAlto);
                    y += (float)(logoAlto + separacion);
                    logoDibujado = true;
                }

                // The whole block is centred by its widest line, so lines stay left-aligned with
                // each other.
                float lx = logoMirror + Math.Max(0, ((float)util2 - ancho) / 2);
                if (lx < 0) lx = 0;
                while (siguiente < lineas.Length)
                {
                    // Starts a new page when the next line would pass the sheet. The y > altoLinea
                    // test forces at least one line per page, which avoids endless empty pages
                    // when a line is taller than the sheet.
                    if (y + altoLinea > altoHoja && y > altoLinea)
                    {
                        e.HasMorePages = true;
                        return;
                    }
                    g.DrawString(lineas[siguiente], fuente, System.Drawing.Brushes.Black, lx, y, formato);
                    y += altoLinea;
                    siguiente++;
                }
                e.HasMorePages = false;
            };

            try
            {
                // Print raises PrintPage for each page before it returns.
                doc.Print();
                return null;
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("ImpresionVoucher", ex);
                return $"La impresora «{doc.PrinterSettings.PrinterName}» no recibió el voucher: {ex.Message}";
            }
            finally { fuente.Dispose(); }
        }
        finally { logo?.Dispose(); }
    }

    [SupportedOSPlatform("windows")]
    private static System.Drawing.Image? CargarLogo()
    {
        try
        {
            // Any failure, including bad Base64, yields null and the voucher prints without a
            // logo. The stream stays open because GDI+ images read from their stream for their
            // whole lifetime.
            var logo = ImpresionDialogo.LogoEmpresa();
            if (logo == null) return null;
            var ms = new MemoryStream(Convert.FromBase64String(logo.Value.Base64));
            return System.Drawing.Image.FromStream(ms);
        }
        catch { return null; }
    }

    /// <summary>Imprime el voucher en macOS/Linux dibujándolo a un PNG y enviándolo por CUPS.
    /// El ticket monoespaciado se dibuja con Avalonia con los mismos márgenes que en Windows.</summary>
    public static string? ImprimirMac(string texto)
    {
        try
        {
            // Failures in drawing are reported here; CUPS errors come back as the return value of
            // ImprimirPngCups.
            var (png, altoMm) = DibujarVoucher(texto);
            return ImpresionDirecta.ImprimirPngCups(png, ImpresionAjustes.Impresora,
                ImpresionAjustes.PapelMm, altoMm, "gescom_voucher");
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("ImpresionVoucher.ImprimirMac", ex);
            return "No se pudo dibujar el voucher: " + ex.Message;
        }
    }

    /// <summary>Dibuja el voucher a un PNG a 203 dpi con los márgenes configurados y
    /// devuelve también su alto en mm.</summary>
    public static (byte[] Png, double AltoMm) DibujarVoucher(string texto)
    {
        // For example, 80 mm becomes about 302.4 dip.
        static double Dip(double mm) => mm / 25.4 * 96.0;   // mm a dip (1/96 in)

        double papel = ImpresionAjustes.PapelMm;
        double mIzq = ImpresionAjustes.MargenIzqMm;
        double mDer = ImpresionAjustes.MargenDerMm;
        double util = Math.Max(20, papel - mIzq - mDer);

        // En dip (1 dip = 1/96 in, igual que el px de Avalonia): FontSize = puntos × 96/72.
        var linea = new TextBlock
        {
            Text = texto.Replace("\r", "").TrimEnd('\n'),
            FontFamily = new Avalonia.Media.FontFamily("Menlo, Courier New, monospace"),
            FontSize = ImpresionAjustes.FuentePt * 96.0 / 72.0,
            FontWeight = ImpresionAjustes.Negrita ? FontWeight.Bold : FontWeight.Normal,
            Foreground = Avalonia.Media.Brushes.Black,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Measuring with infinite space gives the natural width of the text without wrapping.
        linea.Measure(Avalonia.Size.Infinity);
        if (linea.DesiredSize.Width > Dip(util))
        {
            // Igual que en Windows: la boleta más ancha que el rollo se achica para caber.
            linea.FontSize = Math.Max(96.0 / 72.0 * 5, linea.FontSize * Dip(util) / linea.DesiredSize.Width * 0.98);
            // Invalidation makes the new font size count when the border is measured.
            linea.InvalidateMeasure();
        }

        // Logo arriba, centrado.
        var panel = new StackPanel();
        if (ImpresionAjustes.MostrarLogo)
        {
            var logo = ImpresionDialogo.LogoEmpresa();
            if (logo != null)
            {
                // If decoding fails, the logo is left out.
                var bmp = Imagenes.Decodificar(logo.Value.Base64, 600);
                if (bmp != null)
                    panel.Children.Add(new Avalonia.Controls.Image
                    {
                        Source = bmp,
                        Height = Dip(ImpresionAjustes.LogoAltoMm),
                        MaxWidth = Dip(util),
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, Dip(2))
                    });
            }
        }
        // Text goes below the logo in the stack.
        panel.Children.Add(linea);

        // Hoja del ancho del papel, con los márgenes configurados en mm.
        var borde = new Border
        {
            Background = Avalonia.Media.Brushes.White,
            Width = Dip(papel),
            Padding = new Thickness(Dip(mIzq), Dip(ImpresionAjustes.MargenSupMm),
                Dip(mDer), Dip(ImpresionAjustes.MargenInfMm)),
            Child = panel
        };

        // Width is fixed to the paper and height is unbounded, so the sheet grows to its content.
        // Arrange must run before rendering.
        borde.Measure(new Avalonia.Size(Dip(papel), double.PositiveInfinity));
        borde.Arrange(new Rect(borde.DesiredSize));
        double ancho = borde.DesiredSize.Width, altoDip = borde.DesiredSize.Height;

        // A 203 dpi (8 puntos/mm).
        using var rtb = new RenderTargetBitmap(
            new PixelSize((int)Math.Ceiling(ancho * 203.0 / 96.0), (int)Math.Ceiling(altoDip * 203.0 / 96.0)),
            new Vector(203, 203));
        rtb.Render(borde);
        using var ms = new MemoryStream();
        rtb.Save(ms);
        // Height is converted back to mm so CUPS can use a page of matching length.
        return (ms.ToArray(), altoDip / 96.0 * 25.4);
    }
}
