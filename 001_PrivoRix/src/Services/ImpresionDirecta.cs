using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Threading;

namespace PrivoRix.Services;

/// <summary>
/// Imprime las boletas <b>sin abrir el navegador</b>, mandándolas a la impresora
/// elegida en Configuración.
/// <para>
/// En <b>Windows</b> la boleta, ya dibujada como imagen PNG, se dibuja sobre la
/// impresora con <see cref="PrintDocument"/>, en el tamaño de la hoja.
/// En <b>Linux y macOS</b> se encola el PDF con <c>lp</c> (CUPS).
/// </para>
/// <para>
/// Si la impresora no está lista, el trabajo se cae al diálogo del sistema para
/// que el cajero no se quede mudo.  Por eso nada de esto puede lanzar.
/// </para>
/// <para>
/// Además abre la <b>vista previa</b>: se ve la pieza antes de gastar papel.  El
/// campo «Vista previa antes de imprimir» de Configuración
/// (<see cref="ImpresionAjustes.VistaPrevia"/>) la apaga, y los llamadores que
/// ya la tienen propia la excluyen con <c>conVistaPrevia: false</c>.
/// </para>
/// </summary>
public static partial class ImpresionDirecta
{
    /// <summary>Clave vieja de la impresora de boletas (respaldo).</summary>
    public const string PrefImpresora = "boleta_impresora";

    /// <summary>Clave de la impresora de etiquetas.</summary>
    public const string PrefEtiquetas = "etiquetas_impresora";

    // ---- Windows: cuadro de impresión CLÁSICO (comdlg32 PrintDlg) ----------

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PrintDlg32
    {
        public int lStructSize;
        public nint hwndOwner, hDevMode, hDevNames, hDC;
        public int Flags;
        public ushort nFromPage, nToPage, nMinPage, nMaxPage, nCopies;
        public nint hInstance, lCustData, lpfnPrintHook, lpfnSetupHook;
        public nint lpPrintTemplateName, lpSetupTemplateName, hPrintTemplate, hSetupTemplate;
    }

    private struct PrintDlg64
    {
        public int lStructSize;
        public nint hwndOwner, hDevMode, hDevNames, hDC;
        public int Flags;
        public ushort nFromPage, nToPage, nMinPage, nMaxPage, nCopies;
        public nint hInstance, lCustData, lpfnPrintHook, lpfnSetupHook;
        public nint lpPrintTemplateName, lpSetupTemplateName, hPrintTemplate, hSetupTemplate;
    }

    [DllImport("comdlg32.dll", EntryPoint = "PrintDlgW", SetLastError = true)]
    private static extern bool PrintDlg(ref PrintDlg64 pd);

    [DllImport("comdlg32.dll", EntryPoint = "PrintDlgW", SetLastError = true)]
    private static extern bool PrintDlg(ref PrintDlg32 pd);

    [DllImport("comdlg32.dll", EntryPoint = "CommDlgExtendedError")]
    private static extern int CommDlgExtendedError();

    [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
    private static extern nint GlobalFree(nint h);

    /// <summary>Impresora elegida en Configuración; vacío = la del sistema.</summary>
    public static string Impresora
    {
        get
        {
            try
            {
                // Manda la elegida en ImpresionAjustes; la clave vieja queda de respaldo.
                string nueva = ImpresionAjustes.Impresora;
                // An empty value in the new setting falls back to the old key, trimmed.
                return nueva.Length > 0 ? nueva : Prefs.GetTexto(PrefImpresora, "").Trim();
            }
            catch
            {
                // Any exception while reading is treated as "no printer chosen", which then means
                // the system printer.
                return ""; // una lectura rota no impide imprimir
            }
        }
    }

    /// <summary>
    /// Fija la impresora de las <b>boletas</b> y limpia la clave vieja
    /// «boleta_impresora», para que no vuelva a salir de respaldo.
    /// </summary>
    public static void FijarImpresora(string nombre)
    {
        // Saving, even an empty value, clears the old key so that Impresora reads only the new
        // setting from now on.
        ImpresionAjustes.Impresora = nombre ?? "";
        Prefs.SetTexto(PrefImpresora, "");
    }

    /// <summary>Impresoras instaladas en el equipo (para llenar el selector).</summary>
    public static List<string> Impresoras()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return ImpresorasWindows();
            if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
            {
                var r = Ejecutar("lpstat", "-e", 6000);
                // lpstat -e lists one destination per line. Blank lines and a failed command give
                // an empty list.
                return r.Ok
                    ? r.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                           .Select(l => l.Trim()).Where(l => l.Length > 0).ToList()
                    : [];
            }
        }
        catch (Exception e)
        {
            Bitacora.Escribir("ImpresionDirecta.Impresoras", e);
        }
        return [];
    }

    [SupportedOSPlatform("windows")]
    private static List<string> ImpresorasWindows()
        => [.. PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(x => x)];

    /// <summary>
    /// Manda el HTML a la impresora y, si no hay a dónde mandarlo o falla, al
    /// diálogo del sistema (con <paramref name="htmlParaDialogo"/>).
    /// <para>
    /// Con <paramref name="conVistaPrevia"/> abre primero la <b>vista previa</b>,
    /// que Configuración puede apagar (<see cref="ImpresionAjustes.VistaPrevia"/>).
    /// Los llamadores que ya traen su propia vista previa pasan <c>false</c>.
    /// </para>
    /// <para>
    /// Devuelve <c>null</c> si lo mandó a la impresora o abrió la vista previa;
    /// si no, lo que devuelva el diálogo del sistema.
    /// </para>
    /// </summary>
    public static async Task<string?> ImprimirAsync(
        string html, string htmlParaDialogo, string prefijo, bool conVistaPrevia = true,
        string titulo = "Vista previa", long ventaId = 0)
    {
        // En las pruebas no se gasta papel.
        if (BoletaSii.ModoPruebas) return null;

        string impresora = Impresora;

        // A distancia, o sin destino posible, se queda el diálogo del sistema.
        if (SiiPuente.EsADistancia || !HayDestino(impresora))
            return ImpresionDialogo.ImprimirHtml(htmlParaDialogo, prefijo);

        try
        {
            var dibujo = await SiiBridge.RenderizarHtmlAsync(
                html, ImpresionAjustes.PapelMm, default, OperatingSystem.IsWindows());

            if (conVistaPrevia && ImpresionAjustes.VistaPrevia)
            {
                var previa = Plataforma.MostrarVistaPreviaImpresion;
                if (previa != null)
                {
                    // The preview window has to be created on the UI thread. From any other thread
                    // the call is marshalled there and awaited.
                    if (Dispatcher.UIThread.CheckAccess())
                        previa(dibujo.Png, titulo, () => Task.FromResult(ImprimirDibujo(dibujo, impresora, prefijo)), ventaId);
                    else
                        await Dispatcher.UIThread.InvokeAsync(() =>
                            previa(dibujo.Png, titulo, () => Task.FromResult(ImprimirDibujo(dibujo, impresora, prefijo)), ventaId));
                    // The preview window takes over printing. Returning null tells the caller not
                    // to open the dialog or show an error.
                    return null; // la ventana imprime o guarda la foto: sin cuadro ni error encima
                }
            }

            // Windows draws the PNG through GDI. Other systems queue the PDF with lp.
            string? error = OperatingSystem.IsWindows()
                ? ImprimirImagenWindows(dibujo.Png, impresora, dibujo.AnchoMm)
                : ImprimirPdfCups(dibujo.Pdf, impresora, dibujo.AnchoMm, dibujo.AltoMm, prefijo);
            // Any error, whether returned or thrown, falls through to the system dialog, so this
            // method does not throw.
            if (error == null) return null;
            Bitacora.Escribir($"ImpresionDirecta: {error} → se usa el diálogo.", null);
        }
        catch (Exception e)
        {
            Bitacora.Escribir("ImpresionDirecta.ImprimirAsync → se usa el diálogo", e);
        }

        return ImpresionDialogo.ImprimirHtml(htmlParaDialogo, prefijo);
    }

    /// <summary>Manda a la impresora un dibujo que ya se tiene (el mismo de la vista previa).</summary>
    private static string? ImprimirDibujo(SiiBridge.DibujoImpresion dibujo, string impresora, string prefijo)
    {
        try
        {
            return OperatingSystem.IsWindows()
                ? ImprimirImagenWindows(dibujo.Png, impresora, dibujo.AnchoMm)
                : ImprimirPdfCups(dibujo.Pdf, impresora, dibujo.AnchoMm, dibujo.AltoMm, prefijo);
        }
        catch (Exception e)
        {
            Bitacora.Escribir("ImpresionDirecta.ImprimirDibujo", e);
            return "No se pudo imprimir: " + e.Message;
        }
    }

    /// <summary>
    /// Si queda un destino posible: impresora elegida, predeterminada del
    /// sistema (Windows siempre puede nombrar una) o la de CUPS.
    /// </summary>
    public static bool HayDestino(string impresora)
        => impresora.Length > 0 || OperatingSystem.IsWindows() || PredeterminadaCups().Length > 0;

    /// <summary>Nombre de la impresora predeterminada del sistema; vacío si no hay.</summary>
    public static string PredeterminadaCups()
    {
        try
        {
            var r = Ejecutar("lpstat", "-d", 4000);
            if (!r.Ok) return "";
            // Only the text after the last colon of the lpstat -d output is taken as the name.
            // Output with no colon means there is no default.
            int dos = r.Out.LastIndexOf(':');
            return dos < 0 ? "" : r.Out[(dos + 1)..].Trim();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Encola el PDF con CUPS al tamaño del papel.
    /// </summary>
    private static string? ImprimirPdfCups(byte[] pdf, string impresora, double anchoMm, double altoMm, string prefijo)
        => ImprimirArchivoCups(pdf, "pdf", impresora, anchoMm, altoMm, prefijo);

    /// <summary>
    /// Imprime una imagen PNG encolada con CUPS al tamaño del papel
    /// (<paramref name="anchoMm"/> × <paramref name="altoMm"/>).
    /// </summary>
    public static string? ImprimirPngCups(byte[] png, string impresora, double anchoMm, double altoMm, string prefijo)
        => ImprimirArchivoCups(png, "png", impresora, anchoMm, altoMm, prefijo);

    /// <summary>Escribe el archivo en temp y lo encola con <c>lp</c> en el tamaño pedido.</summary>
    private static string? ImprimirArchivoCups(byte[] datos, string extension, string impresora, double anchoMm, double altoMm, string prefijo)
    {
        if (!HayDestino(impresora))
            return "Este equipo no tiene una impresora predeterminada. Elige una en Configuración → Impresión.";

        // The millisecond timestamp, together with the prefix, keeps successive jobs from writing
        // to the same temporary file.
        string archivo = Path.Combine(Path.GetTempPath(), $"{prefijo}_{DateTime.Now:HHmmssfff}.{extension}");
        File.WriteAllBytes(archivo, datos);

        // The invariant culture forces a dot as the decimal separator, and "0.#" keeps at most one
        // decimal. For example, 57.5 × 40 gives Custom.57.5x40mm.
        string caja = $"Custom.{anchoMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}x"
                    + $"{altoMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}mm";
        // Quotes are removed from the name so it cannot close the quoted -d argument early. An
        // empty name leaves out -d and lp uses the default printer.
        string destino = impresora.Length > 0 ? $"-d \"{impresora.Replace("\"", "")}\" " : "";
        var r = Ejecutar("lp", $"{destino}-o media={caja} -o fit-to-page \"{archivo}\"", 15000);
        // The message names the printer that was actually used, which is the default when none was
        // chosen.
        string donde = impresora.Length > 0 ? impresora : PredeterminadaCups();
        if (!r.Ok)
            return "lp no pudo imprimir en «"
                 + donde
                 + "»: " + (r.Err.Trim().Length > 0 ? r.Err.Trim() : "sin detalle");
        return null;
    }

    // ---- Etiquetas ------------------------------------------------------------

    /// <summary>Impresora guardada para las etiquetas; vacío = la del sistema.</summary>
    public static string ImpresoraEtiquetas
    {
        get
        {
            try { return Prefs.GetTexto(PrefEtiquetas, "").Trim(); } catch { return ""; }
        }
        set => Prefs.SetTexto(PrefEtiquetas, (value ?? "").Trim());
    }

    /// <summary>
    /// Manda a la impresora las etiquetas ya dibujadas como PNG (un PNG por
    /// etiqueta).  Devuelve <c>null</c> si las mandó; si no, el mensaje de error.
    /// </summary>
    public static string? ImprimirEtiquetas(IReadOnlyList<byte[]> pngs, string impresora, double anchoMm, double altoMm)
    {
        // In test mode, or with no images, nothing is printed and the call reports success.
        if (BoletaSii.ModoPruebas || pngs.Count == 0) return null;   // pruebas: cero etiquetas

        try
        {
            if (OperatingSystem.IsWindows())
                return ImprimirEtiquetasWindows(pngs, impresora, anchoMm, altoMm);

            // CUPS: una llamada de lp por etiqueta.
            for (int i = 0; i < pngs.Count; i++)
            {
                // Each label gets its own prefix, so two labels written in the same millisecond
                // still get different files.
                string? error = ImprimirArchivoCups(pngs[i], "png", impresora, anchoMm, altoMm, $"etiqueta{i + 1}");
                // The first lp failure stops the loop, and the labels that were already queued
                // stay queued.
                if (error != null) return error;
            }
            return null;
        }
        catch (Exception e)
        {
            Bitacora.Escribir("ImprimirEtiquetas", e);
            return "No se pudo imprimir: " + e.Message;
        }
    }

    /// <summary>
    /// <c>True</c> si el cuadro clásico de Windows se llegó a abrir; <c>False</c>
    /// si no se pudo (quien llama puede caerse a <see cref="ImprimirEtiquetas"/>).
    /// <paramref name="error"/> / <paramref name="cancelado"/> llevan el resultado
    /// una vez cerrado el cuadro.
    /// </summary>
    public static bool EtiquetasConCuadroWindows(
        LoteEtiquetas lote, string titulo, out string? error, out bool cancelado, out string? aviso)
    {
        error = null; cancelado = false; aviso = null;
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // Returns true even when the dialog ends in an error or is cancelled. False only means
            // the dialog could not be shown.
            error = CuadroWindows(lote, titulo, out cancelado, out aviso);
            return true;
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetas: cuadro de impresión de Windows", e);
            // This case is logged only, and the caller decides what to do next.
            return false;   // el llamador se cae a lo que ya existía
        }
    }

    /// <summary>
    /// Abre el cuadro clásico de impresión de Windows (PrintDlg) y manda el lote a la
    /// impresora, las copias y el papel que ahí se elijan. Devuelve el error, o null si
    /// salió o si el usuario cerró el cuadro (<paramref name="cancelado"/>).
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? CuadroWindows(LoteEtiquetas lote, string titulo, out bool cancelado, out string? aviso)
    {
        cancelado = false; aviso = null;
        // PD_NOSELECTION | PD_NOPAGENUMS | PD_USEDEVMODECOPIESANDCOLLATE: sin rango de páginas;
        // las copias quedan en el DEVMODE que se le pasa al documento.
        const int Flags = 0x4 | 0x8 | 0x40000;
        nint dueno = Avalonia.Application.Current?.ApplicationLifetime is
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } w }
            ? w.TryGetPlatformHandle()?.Handle ?? 0 : 0;
        bool ok;
        nint hDevMode, hDevNames;
        // La estructura va empaquetada a 1 byte en 32 bits y con alineación natural en 64.
        if (Environment.Is64BitProcess)
        {
            var pd = new PrintDlg64 { lStructSize = Marshal.SizeOf<PrintDlg64>(), hwndOwner = dueno, Flags = Flags, nCopies = 1 };
            ok = PrintDlg(ref pd);
            (hDevMode, hDevNames) = (pd.hDevMode, pd.hDevNames);
        }
        else
        {
            var pd = new PrintDlg32 { lStructSize = Marshal.SizeOf<PrintDlg32>(), hwndOwner = dueno, Flags = Flags, nCopies = 1 };
            ok = PrintDlg(ref pd);
            (hDevMode, hDevNames) = (pd.hDevMode, pd.hDevNames);
        }
        try
        {
            if (!ok)
            {
                // Sin código de error extendido, el usuario cerró el cuadro.
                int codigo = CommDlgExtendedError();
                if (codigo == 0) { cancelado = true; return null; }
                return $"El cuadro de impresión de Windows falló (código {codigo}).";
            }
            using var doc = new PrintDocument();
            // Impresora y ajustes (copias, papel) tal como quedaron en el cuadro.
            if (hDevNames != 0) doc.PrinterSettings.SetHdevnames(hDevNames);
            if (hDevMode != 0)
            {
                doc.PrinterSettings.SetHdevmode(hDevMode);
                doc.DefaultPageSettings.SetHdevmode(hDevMode);
            }
            if (!doc.PrinterSettings.IsValid)
                return $"Windows no reconoce la impresora «{doc.PrinterSettings.PrinterName}».";
            doc.DocumentName = titulo;
            return MandarEtiquetasWindows(doc, lote, out aviso);
        }
        finally
        {
            // Los bloques que devuelve PrintDlg son del llamador.
            if (hDevMode != 0) GlobalFree(hDevMode);
            if (hDevNames != 0) GlobalFree(hDevNames);
        }
    }

    /// <summary>
    /// Manda las etiquetas a la impresora con <see cref="PrintDocument"/>
    /// (como <see cref="ImprimirImagenWindows"/>).
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? ImprimirEtiquetasWindows(IReadOnlyList<byte[]> pngs, string impresora, double anchoMm, double altoMm)
    {
        using var doc = new PrintDocument();
        if (impresora.Length > 0) doc.PrinterSettings.PrinterName = impresora;
        // An empty name keeps the system default, so this check also catches a machine with no
        // printer at all.
        if (!doc.PrinterSettings.IsValid)
            return $"Windows no reconoce la impresora «{impresora}».";

        doc.DocumentName = "Etiquetas Gescom";
        return MandarEtiquetasWindows(doc, new LoteEtiquetas(anchoMm, altoMm, pngs.Count,
            (_, _) => pngs, ALaMedida: false), out _);
    }

    /// <summary>
    /// Manda las etiquetas a un <see cref="PrintDocument"/> ya abierto: papel
    /// del driver que calce con la hoja (o uno a la medida), márgenes quitados y
    /// las etiquetas repartidas en los lugares de cada hoja.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? MandarEtiquetasWindows(PrintDocument doc, LoteEtiquetas lote, out string? aviso)
    {
        aviso = null;
        // The standard controller prints without the progress window that PrintDocument shows by
        // default.
        doc.PrintController = new StandardPrintController();   // sin barra de progreso ni diálogo extra
        doc.OriginAtMargins = false;
        var papel = doc.DefaultPageSettings;
        papel.Margins = new Margins(0, 0, 0, 0);

        // Tamaño físico de la hoja, en centésimas de pulgada.
        int w = (int)Math.Round(lote.Papel.Ancho / 25.4 * 100),
            h = (int)Math.Round(lote.Papel.Alto / 25.4 * 100);

        // Un papel calza si mide lo mismo (± 2 centésimas) en la orientación pedida.
        bool Calza(PaperSize s, bool girado)
            => Math.Abs((girado ? s.Height : s.Width) - w) <= 2
            && Math.Abs((girado ? s.Width : s.Height) - h) <= 2;

        // Se elige el papel del driver que calce con la hoja (en cualquier
        // orientación); si no hay ninguno, se pide uno a la medida.
        bool aplicado = false;
        try
        {
            // The current paper is tested in its current orientation first, so a matching default
            // keeps its settings untouched.
            if (Calza(papel.PaperSize, papel.Landscape)) aplicado = true;
            else
            {
                var lista = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().ToList();
                var derecho = lista.FirstOrDefault(s => Calza(s, false));
                if (derecho != null) { papel.Landscape = false; papel.PaperSize = derecho; aplicado = true; }
                else
                {
                    var girado = lista.FirstOrDefault(s => Calza(s, true));
                    if (girado != null) { papel.PaperSize = girado; papel.Landscape = true; aplicado = true; }
                }
            }
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetas: papeles de la impresora", e);
        }
        // When no driver paper matches or the list could not be read, a custom size is requested
        // in portrait.
        if (!aplicado)
        {
            papel.Landscape = false;
            papel.PaperSize = new PaperSize("Etiqueta Gescom", w, h);
        }

        // DPI físico de la impresora; fuera de 72–9600 ppp se toma 203.
        double pppX = 203, pppY = 203;
        bool color = true;
        try
        {
            using var g = doc.PrinterSettings.CreateMeasurementGraphics(papel);
            pppX = g.DpiX;
            pppY = g.DpiY;
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetas: resolución de la impresora", e);
        }
        try { color = doc.PrinterSettings.SupportsColor; } catch { }
        // An unreadable or implausible resolution falls back to 203 ppp, so the division on the
        // next lines always uses a sane value.
        if (pppX < 72 || pppY < 72 || pppX > 9600 || pppY > 9600) pppX = pppY = 203;

        // Resolución de las imágenes: la de la impresora, dividida hasta no pasar de 610 ppp.
        double ppp = Math.Min(pppX, pppY);
        // The image resolution is the printer's resolution divided by the smallest whole number
        // that keeps it at or under 610 ppp. For example, 1200 ppp is divided by 2 to give 600,
        // while 600 and 203 stay as they are. Labels that are not stretched to fit are always
        // drawn at 203.
        double pppImagen = lote.ALaMedida ? ppp / Math.Max(1, (int)Math.Ceiling(ppp / 610)) : 203;
        // Labels are drawn in black and white only when they are stretched to fit and the printer
        // reports no color.
        var pngs = lote.Dibujar(pppImagen, lote.ALaMedida && !color);
        // An empty drawing produces no job and counts as success.
        if (pngs.Count == 0) return null;

        int pagina = 0;
        string? nota = null;
        // Without a label sheet every page holds a single label.
        int porHoja = lote.Hoja?.PorHoja ?? 1;
        int saltar = lote.SaltarValido;

        doc.PrintPage += (_, e) =>
        {
            if (e.Graphics == null) return;
            // Cada hoja tiene porHoja lugares; en la primera se saltan los ya usados.
            float alto = e.PageBounds.Height / (float)porHoja;
            // Page p covers labels from p*porHoja - saltar onward, and only the first page starts
            // at slot saltar. For example, with porHoja 4, saltar 1 and 10 labels, page 0 prints
            // labels 0–2 in slots 1–3, page 1 prints 3–6 and page 2 prints 7–9.
            int primero = pagina * porHoja - saltar;
            for (int lugar = pagina == 0 ? saltar : 0; lugar < porHoja; lugar++)
            {
                int i = primero + lugar;
                if (i >= pngs.Count) break;
                try
                {
                    using var img = Image.FromStream(new MemoryStream(pngs[i]));
                    // Pixels divided by ppp and times 100 give hundredths of an inch, the GDI page
                    // unit. For example, 406 px at 203 ppp is 200, which is 2 inches.
                    float ancho = (float)(img.Width / pppImagen * 100),
                          largo = (float)(img.Height / pppImagen * 100);
                    // A stretched label fills the full page width and the height of its slot,
                    // whatever its pixel size.
                    if (lote.ALaMedida) { ancho = e.PageBounds.Width; largo = alto; }
                    e.Graphics.DrawImage(img, (e.PageBounds.Width - ancho) / 2, lugar * alto, ancho, largo);
                }
                catch (ArgumentException)
                {
                    // A PNG that GDI cannot decode leaves its slot blank, and the rest of the
                    // batch still prints. The note is handed back as the warning.
                    nota = "Alguna etiqueta no se pudo dibujar y salió en blanco.";
                }
            }
            pagina++;
            // Another page is requested while the next page's first index is still below the
            // count. In the example, after page 2 we get 3*4-1 = 11, which is not below 10, so
            // printing stops.
            e.HasMorePages = pagina * porHoja - saltar < pngs.Count;
        };

        // The warning is only set when Print returns. A rejected job returns only the error.
        try { doc.Print(); aviso = nota; return null; }
        catch (Exception e) { return "La impresora rechazó el trabajo: " + e.Message; }
    }

    /// <summary>
    /// Lote de etiquetas para imprimir: tamaño de cada etiqueta, cuántas son, la
    /// función que las dibuja (resolución, blanco y negro), si se estiran a la
    /// medida del lugar, la hoja de etiquetas y cuántos lugares de la primera
    /// hoja se saltan.
    /// </summary>
    public sealed record LoteEtiquetas(
        double AnchoMm, double AltoMm, int Cuantas,
        Func<double, bool, IReadOnlyList<byte[]>> Dibujar,
        bool ALaMedida,
        HojaEtiquetas? Hoja = null,
        int Saltar = 0)
    {
        /// <summary>Tamaño del papel en milímetros (<c>Hoja</c> si lo hay; si no, el de la etiqueta).</summary>
        public (double Ancho, double Alto) Papel => Hoja is { } h
            ? (h.Ancho, h.Alto)
            : (AnchoMm, AltoMm);

        /// <summary>Valor de <see cref="Saltar"/> acotado a los lugares de la hoja.</summary>
        public int SaltarValido => Hoja is { } h ? Math.Clamp(Saltar, 0, h.PorHoja - 1) : 0;

        /// <summary>Páginas que va a usar el lote (etiquetas + lugares saltados).</summary>
        public int Paginas
        {
            get
            {
                if (Hoja is not { } h) return Cuantas;
                // For example, 10 labels, with 3 slots skipped and 4 per sheet, gives ceil(13/4) =
                // 4 pages.
                return (int)Math.Ceiling((Cuantas + SaltarValido) / (double)h.PorHoja);
            }
        }
    }

    // ---- Windows ------------------------------------------------------------

    /// <summary>
    /// Dibuja la imagen sobre la impresora con <see cref="PrintDocument"/>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? ImprimirImagenWindows(byte[] png, string impresora, double anchoMm)
    {
        using var destino = new MemoryStream(png);
        using var imagen = Image.FromStream(destino);

        using var doc = new PrintDocument();
        if (impresora.Length > 0) doc.PrinterSettings.PrinterName = impresora;
        if (!doc.PrinterSettings.IsValid)
            return $"Windows no reconoce la impresora «{impresora}».";

        doc.DocumentName = "Boleta Gescom";
        doc.PrintController = new StandardPrintController();
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.OriginAtMargins = false;       // la imagen arranca en la esquina de la hoja

        // Centésimas de pulgada.  El largo lo da la imagen, así la boleta entra
        // completa aunque el driver tenga una hoja estándar.
        int ancho100 = (int)Math.Round(anchoMm / 25.4 * 100);
        // The page height follows the image's aspect ratio plus 20 hundredths of slack. For
        // example, 80 mm gives 315, and a 640×1600 image gives 315*2.5 = 787.5, rounded up to 788,
        // plus 20, for 808.
        int alto100 = (int)Math.Ceiling(ancho100 * (double)imagen.Height / imagen.Width) + 20;
        doc.DefaultPageSettings.PaperSize = new PaperSize("Boleta Gescom", ancho100, alto100);

        doc.PrintPage += (_, e) =>
        {
            if (e.Graphics == null) return;
            // The width is limited to the driver's printable area when it reports one, and the
            // height is scaled by the same ratio.
            float ancho = e.PageSettings.PrintableArea.Width > 0
                ? Math.Min(ancho100, e.PageSettings.PrintableArea.Width)
                : ancho100;
            float alto = ancho * imagen.Height / imagen.Width;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(imagen, 0, 0, ancho, alto);
            // The whole receipt fits on the one page sized above.
            e.HasMorePages = false;         // una sola página
        };

        try
        {
            doc.Print();
            return null;
        }
        catch (Exception e)
        {
            return $"La impresora «{impresora}» rechazó el trabajo: {e.Message}";
        }
    }

    /// <summary>Corre un comando y vuelve cuando termina (o a los <paramref name="esperaMs"/>).</summary>
    private static (bool Ok, string Out, string Err) Ejecutar(string programa, string argumentos, int esperaMs)
    {
        var pi = new System.Diagnostics.ProcessStartInfo(programa, argumentos)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using var p = System.Diagnostics.Process.Start(pi);
        if (p == null) return (false, "", "no se pudo iniciar " + programa);
        // Both pipes are read asynchronously before waiting. If they were read only after exit, a
        // process that fills either pipe buffer would block and never finish.
        var salida = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(esperaMs))
        {
            // Kill can throw if the process ends by itself in between. In that case the timeout is
            // still reported.
            try { p.Kill(); } catch { }
            return (false, "", programa + " no respondió a tiempo");
        }
        // The process has already exited here, so Result only collects the text that was read.
        return (p.ExitCode == 0, salida.Result, error.Result);
    }
}
