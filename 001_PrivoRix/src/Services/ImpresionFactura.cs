using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Impresión y descarga de facturas: usa el PDF emitido por el SII cuando la venta
/// lo tiene; si no, el voucher o el PDF generado localmente.
/// </summary>
public static class ImpresionFactura
{
    public const string Clave = "factura";

    public static bool EsFactura(long ventaId)
    {
        try
        {
            using var c = Db.Open();
            // A sale that does not exist, or has no type, yields an empty string and therefore is
            // not an invoice. Any database error also counts as "not an invoice".
            var tipo = (Db.Scalar<string>(c,
                "SELECT IFNULL(tipo_documento, '') FROM ventas WHERE id = $v",
                ("$v", ventaId)) ?? "").Trim();
            return tipo.StartsWith("FACTURA", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static bool TienePdfSii(long ventaId)
    {
        try { using var c = Db.Open(); return FacturaAdjunta.Tiene(c, ventaId); }
        catch { return false; }
    }

    /// <summary>Imprime la factura en la térmica: el PDF del SII si la venta lo tiene;
    /// si no, el voucher.</summary>
    public static async Task<string?> TermicaAsync(long ventaId)
    {
        // In test mode nothing is printed and no error is reported.
        if (BoletaSii.ModoPruebas) return null;
        try
        {
            // The SII PDF takes priority. Without it, the text voucher is printed through the
            // print dialog.
            if (TienePdfSii(ventaId))
                return await BoletaTermica.ImprimirAsync(ventaId, false, null);
            return ImpresionDialogo.Imprimir(Voucher.Generar(ventaId));
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("ImpresionFactura.Termica", ex);
            return "No se pudo imprimir la factura: " + ex.Message;
        }
    }

    /// <summary>Nombre del documento: el folio y la razón social del cliente.</summary>
    public static string NombrePdf(long ventaId, string folio = "")
    {
        using var c = Db.Open();
        var v = Db.Query(c, "SELECT IFNULL(doc_numero, '') AS folio, IFNULL(razon_social, '') AS cliente FROM ventas WHERE id = $v", ("$v", ventaId)).FirstOrDefault();
        // An explicit folio overrides the one stored in the sale. If neither exists, the sale id
        // is used, so the name is never empty.
        var n = folio.Trim().Length > 0 ? folio.Trim() : (v?["folio"] as string ?? "").Trim();
        if (n.Length == 0) n = ventaId.ToString();
        var cliente = (v?["cliente"] as string ?? "").Trim();
        // The company name is cut to 100 characters to keep the file name bounded. Trim runs again
        // because the cut can leave a trailing space.
        if (cliente.Length > 100) cliente = cliente[..100].Trim();
        return cliente.Length > 0 ? $"Factura {n} - {cliente}" : $"Factura {n}";
    }

    /// <summary>Baja el PDF emitido por el SII. Devuelve el error, o null si quedó
    /// guardado o si la venta no tiene PDF del SII.</summary>
    public static string? BajarEmitida(long ventaId, string folio)
    {
        // This returns null both on success and when there is nothing to download, so a null alone
        // does not prove a file was saved.
        if (BoletaSii.ModoPruebas || !TienePdfSii(ventaId)) return null;
        var (ruta, error) = DescargarPdf(ventaId, folio);
        return ruta != null ? null : error;
    }

    public static string TextoDescarga(long ventaId, string folio)
    {
        if (BoletaSii.ModoPruebas || !TienePdfSii(ventaId)) return "";
        var error = BajarEmitida(ventaId, folio);
        return error == null
            ? $" Quedó en {Carpetas.DescargasNombre}."
            : $" {error}";
    }

    /// <summary>Guarda la factura en PDF: la del SII si existe; si no, la generada localmente.</summary>
    public static (string Ruta, string? Error) DescargarPdf(long ventaId, string folio = "")
    {
        try
        {
            if (TienePdfSii(ventaId))
                return FacturaAdjunta.Descargar(ventaId, NombrePdf(ventaId, folio), true);
            // Without the SII PDF, the file is generated locally and no error is returned.
            return (CotizacionPdf.Generar(ventaId), null);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("ImpresionFactura.DescargarPdf", ex);
            return (null, "No se pudo descargar la factura: " + ex.Message);
        }
    }

    /// <summary>Abre la factura en tamaño carta: el PDF del SII cuando la venta lo tiene.</summary>
    public static string? Carta(long ventaId, string folio = "")
    {
        if (BoletaSii.ModoPruebas) return null;
        try
        {
            if (TienePdfSii(ventaId))
            {
                var (ruta, error) = FacturaAdjunta.Descargar(ventaId, NombrePdf(ventaId, folio), true);
                // If the download fails, the error is returned and nothing is opened.
                if (ruta == null) return error;
                Plataforma.AbrirEnSistema(ruta);
                return null;
            }
            Plataforma.AbrirEnSistema(CotizacionPdf.Generar(ventaId));
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("ImpresionFactura.Carta", ex);
            return "No se pudo abrir la factura: " + ex.Message;
        }
    }
}
