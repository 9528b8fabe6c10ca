using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Los datos mínimos de una venta para trabajar con su documento.</summary>
public static class DocumentoVenta
{
    /// <summary>
    /// Id is the requested ventaId, not read from the row; Tipo is trimmed by the query but Folio
    /// is trimmed here.
    /// </summary>
    public sealed record Venta(long Id, string Tipo, string Folio, string Cliente, double Total, long ClienteId);

    public static Venta? Leer(long ventaId)
    {
        using var conn = Db.Open();
        var r = Db.Query(conn, @"SELECT TRIM(tipo_documento) AS tipo, IFNULL(doc_numero,'') AS folio, IFNULL(razon_social,'') AS cliente,
                                      total, id_cliente FROM ventas WHERE id = $v",
            ("$v", ventaId)).FirstOrDefault();
        // A missing sale gives null so the caller can report it instead of failing.
        if (r is null) return null;
        return new Venta(ventaId, r["tipo"] as string ?? "", ((string)(r["folio"] ?? "")).Trim(),
            r["cliente"] as string ?? "", Convert.ToDouble(r["total"] ?? 0.0), Convert.ToInt64(r["id_cliente"] ?? 0L));
    }

    public static bool EsBoleta(string tipo) => string.Equals(tipo.Trim(), "BOLETA", StringComparison.OrdinalIgnoreCase);

    /// <summary>Obtiene el documento de la venta como un archivo y devuelve su ruta, o su
    /// motivo de no existir. Una boleta se reconstruye a su medida de impresión y se dibuja
    /// en PDF; si eso falla, o si no es boleta, se entrega el documento guardado.</summary>
    public static async Task<(string? Ruta, string? Error)> ArchivoAsync(long ventaId)
    {
        var v = Leer(ventaId);
        if (v is null) return (null, "La venta no existe.");

        if (EsBoleta(v.Tipo))
        {
            try
            {
                using (var conn = Db.Open())
                    if (!FacturaAdjunta.Tiene(conn, ventaId)) return (null, "Esta venta no tiene su boleta guardada.");
                var html = BoletaTermica.GenerarHtml(ventaId, autoImprimir: false);
                var d = await SiiBridge.RenderizarHtmlAsync(html, ImpresionAjustes.PapelMm);
                var ruta = Carpetas.RutaLibre($"Boleta {v.Folio}".Trim(), ".pdf");
                await File.WriteAllBytesAsync(ruta, d.Pdf);
                return (ruta, null);
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("CompartirVenta: boleta térmica", ex);
            }
        }

        // The file is named from type and folio; Trim drops the trailing space when the folio is
        // empty.
        var descarga = FacturaAdjunta.Descargar(ventaId, $"{v.Tipo} {v.Folio}".Trim());
        return descarga.Ruta is not null ? (descarga.Ruta, null) : (null, descarga.Error ?? "Esta venta no tiene su documento guardado.");
    }
}
