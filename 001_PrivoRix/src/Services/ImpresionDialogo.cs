using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Despacha la impresión de vouchers: fuera de Windows usa el HTML del navegador.</summary>
public static class ImpresionDialogo
{
    /// <summary>Logo de la empresa, con su MIME tomado del prefijo data: o detectado por los bytes.</summary>
    public static (string Base64, string Mime)? LogoEmpresa()
    {
        try
        {
            using var cn = Db.Open();
            // Any failure reading the database or the string makes the catch below return null, so
            // printing goes ahead without a logo.
            var b64 = Db.Scalar<string>(cn, "SELECT logo_base64 FROM config_empresa WHERE id = 1");
            if (string.IsNullOrWhiteSpace(b64)) return null;
            b64 = b64.Trim();
            string? mime = null;
            // For a data URI the MIME comes from between "data:" and the first ';', and the
            // payload is taken after the first ','.
            if (b64.StartsWith("data:"))
            {
                var coma = b64.IndexOf(';');
                // This applies only when a ';' appears after "data:"; otherwise the MIME is
                // detected from the bytes instead.
                if (coma > 5) mime = b64[5..coma];
                b64 = b64[(b64.IndexOf(',') + 1)..];
            }
            return (b64, mime ?? Imagenes.MimeDe(b64));
        }
        catch { return null; }
    }

    /// <summary>Imprime un documento. En Windows usa el motor nativo; en macOS intenta
    /// imprimir directo y, si no se puede (o en Linux), abre el HTML con el diálogo de
    /// impresión del navegador.</summary>
    public static string? Imprimir(string textoVoucher)
    {
        // Windows never reaches the HTML path here.
        if (OperatingSystem.IsWindows()) return ImpresionVoucher.Imprimir(textoVoucher);
        // macOS: intento directo a la impresora del sistema.
        // En modo pruebas del SII se va directo al diálogo.
        if (OperatingSystem.IsMacOS() && !BoletaSii.ModoPruebas)
        {
            var directa = ImpresionVoucher.ImprimirMac(textoVoucher);
            // A null from the direct Mac print means it printed; a message means it failed, and
            // that is logged before falling back to the HTML dialog.
            if (directa == null) return null;          // impreso
            Bitacora.Escribir("Voucher directo (macOS): " + directa + " → se usa el diálogo.", null);
        }
        return ImprimirHtml(GenerarHtml(textoVoucher), "gescom_voucher");
    }

    /// <summary>Escribe un HTML en un archivo temporal y abre el diálogo de impresión:
    /// en Windows el de mshtml, en Mac/Linux el del navegador predeterminado.
    /// Devuelve null si se abrió, o el mensaje de error.</summary>
    public static string? ImprimirHtml(string html, string prefijo)
    {
        try
        {
            // The millisecond timestamp keeps repeated prints from overwriting a file that is
            // still open; the files are not deleted here.
            var ruta = Path.Combine(Path.GetTempPath(), $"{prefijo}_{DateTime.Now:HHmmssfff}.html");
            File.WriteAllText(ruta, html);
            if (OperatingSystem.IsWindows())
            {
                // On Windows mshtml's PrintHTML opens the print dialog straight away;
                // UseShellExecute = false is needed to launch the executable with arguments.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rundll32.exe",
                    $"\"{Environment.SystemDirectory}\\mshtml.dll\",PrintHTML \"{ruta}\"") { UseShellExecute = false });
                return null;
            }
            // Elsewhere the shell opens the file in the default browser, where the embedded script
            // calls print.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            return "No se pudo abrir el diálogo de impresión: " + ex.Message;
        }
    }

    /// <summary>Genera el HTML del voucher con el ajuste de impresión (se centra solo en el papel).</summary>
    /// <param name="autoImprimir">false para previsualizar (no dispara la impresión).</param>
    public static string GenerarHtml(string texto, bool autoImprimir = true)
    {
        // Only &, < and > are escaped; that is enough for text placed inside a pre element.
        var escapado = texto.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        var logo = ImpresionAjustes.MostrarLogo ? LogoEmpresa() : null;   // null = sin logo
        // ancho máximo del logo = hoja − márgenes − 4 mm (mínimo 20 mm).
        var c = System.Globalization.CultureInfo.InvariantCulture;
        // Because of the 20 mm floor, even a very narrow printable area keeps room for the logo.
        // Example: 80 − 2 − 2 − 4 = 72 mm.
        var logoTag = logo == null ? "" : $"<img src='data:{logo.Value.Mime};base64,{logo.Value.Base64}' " +
            $"style='display:block;margin:0 auto 2mm;max-width:{Math.Max(20, ImpresionAjustes.PapelMm - ImpresionAjustes.MargenIzqMm - ImpresionAjustes.MargenDerMm - 4):0}mm;" +
            $"max-height:{ImpresionAjustes.LogoAltoMm.ToString("0.#", c)}mm'>";
        // Mac/Linux: al abrir el HTML se dispara el diálogo de impresión (window.print) tras
        // decodificar el logo; al terminar de imprimir se cierra la ventana.
        // En Windows o en vista previa no se dispara.
        string printScript = OperatingSystem.IsWindows() || !autoImprimir ? "" : """
<script>window.addEventListener('load', async () => {
  const img = document.querySelector('img');
  if (img && img.decode) { try { await img.decode(); } catch (e) {} }
  setTimeout(() => window.print(), 150);
});
window.addEventListener('afterprint', () => setTimeout(() => window.close(), 200));</script>
""";
        // The page width comes from the paper setting and its height is computed from the lines,
        // logo and margins, so the page fits the receipt; margins follow the CSS order top, right, bottom, left.
        int papel = ImpresionAjustes.PapelMm;
        var I = System.Globalization.CultureInfo.InvariantCulture;
        // alto = líneas × interlineado (1 pt = 25.4/72 mm) + logo + márgenes superior e inferior.
        var alto = Math.Ceiling(texto.Split('\n').Length * (double)ImpresionAjustes.FuentePt * 1.15 * 25.4 / 72
            + (logo == null ? 0 : (double)ImpresionAjustes.LogoAltoMm + 2)
            + (double)ImpresionAjustes.MargenSupMm + (double)ImpresionAjustes.MargenInfMm).ToString("0", I);
        var mIzq = ImpresionAjustes.MargenIzqMm.ToString("0.#", I);
        var mDer = ImpresionAjustes.MargenDerMm.ToString("0.#", I);
        var fuente = ImpresionAjustes.FuentePt.ToString("0.##", I);
        return "<!doctype html><html><head><meta charset='utf-8'><title>Voucher</title><style>" +
               $"@page {{ size: {papel}mm {alto}mm; margin: {ImpresionAjustes.MargenSupMm.ToString("0.#", I)}mm {mDer}mm {ImpresionAjustes.MargenInfMm.ToString("0.#", I)}mm {mIzq}mm; }}" +
               $"body {{ margin: 0; }}pre {{ font-family: 'Consolas', 'Courier New', monospace; font-size: {fuente}pt;" +
               (ImpresionAjustes.Negrita ? " font-weight: bold;" : "") +
               " line-height: 1.15; white-space: pre; width: max-content; margin: 0 auto; }</style>" +
               printScript + "</head><body>" + logoTag + $"<pre>{escapado}</pre></body></html>";
    }
}
