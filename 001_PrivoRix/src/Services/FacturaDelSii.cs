using System.Linq;
using Microsoft.Data.Sqlite;
using static PrivoRix.Services.SiiBridge;
using Db = PrivoRix.Data.Db;

namespace PrivoRix.Services;

/// <summary>
/// Trae desde el SII la factura electrónica de una venta, como PDF local, para verla aunque el SII ya
/// no la entregue. El documento emitido se pide por folio y su PDF queda adjunto a la venta.
///
/// Reglas que mandan, porque esto escribe dentro de los documentos de la venta:
///   - Solo puede adjuntarse una FACTURA. Si el SII devuelve una Guía, una Nota de Crédito u otro
///     documento, no se guarda.
///   - Solo cuando el folio del documento que devolvió el SII es el mismo de la venta, y el RUT del
///     receptor coincide con el de la venta.
///   - Si quien lo trae es un equipo puesto, el SII vive en el computador: se le pide por SiiRemoto y
///     se espera a que el adjunto llegue a este equipo.
///
/// No pasa por aquí ninguna escritura al SII: solo se le pide el documento ya emitido; el folio, la fecha
/// y los montos de la venta no se tocan.
/// </summary>
public static class FacturaDelSii
{
    /// <summary>Resultado de traer una factura: el nombre con que quedó, su tamaño y si ya estaba adjunta.</summary>
    public sealed record Traida(string Nombre, int Bytes, bool YaEstaba);

    /// <summary>Solo una factura electrónica puede provenir del SII por folio, y además necesita un folio
    /// real — una venta que nunca se emitió no tiene de dónde traerla.</summary>
    public static bool SePuedeTraer(string tipoDocumento, string folio)
    {
        // Nulls become empty, and case and outer spaces are ignored, so "factura electrónica" and
        // " FACTURA " both count as a factura.
        var tipo = (tipoDocumento ?? "").Trim().ToUpperInvariant();
        var f = (folio ?? "").Trim();
        var esFactura = tipo is "FACTURA" or "FACTURA ELECTRÓNICA" or "FACTURA ELECTRONICA";
        // An empty folio or one with any non-digit, such as "F-120", makes the sale ineligible.
        return esFactura && f.Length > 0 && f.All(char.IsDigit);
    }

    /// <summary>Valida y guarda la factura que trajo la bridge: tiene que ser un PDF, una Factura con el
    /// folio de la venta y emitida al RUT de la venta. Devuelve el nombre con que quedó adjunta.</summary>
    public static string Guardar(long ventaId, string folio, string rutCliente, DocumentoEmitido doc)
    {
        // The content must be recognised as a PDF; the file name alone is not enough.
        if (doc.Pdf == null || Services.FacturaAdjunta.MimeDe(doc.Pdf) != "application/pdf")
            throw new InvalidOperationException("El SII no entregó el PDF de la factura.");
        // Tiene que ser una Factura, no una guía ni otro documento — eso lo dice el tipo o, si no
        // vino, que la representación no tenga folios de referencia. Además el folio debe coincidir.
        if (!(string.IsNullOrWhiteSpace(doc.Tipo) ? doc.Representacion.FoliosReferencia.Count == 0 : doc.EsFactura)
            || !doc.FolioEs(folio))
            throw new InvalidOperationException($"El SII devolvió otro documento para el folio {folio} " +
                $"({(doc.Tipo.Length > 0 ? doc.Tipo : "sin tipo")} N° {doc.Folio}). No se adjuntó.");
        // Una Factura ajena respaldaría la venta equivocada: el RUT del comprador de esa tiene que ser el
        // de esta venta.
        if (Rut(doc.ReceptorRut).Length > 0 && Rut(rutCliente).Length > 0 && Rut(doc.ReceptorRut) != Rut(rutCliente))
            throw new InvalidOperationException(
                "La factura N° " + folio + " del SII está emitida a otro RUT que el de esta venta. No se adjuntó.");
        // Only the folio's digits go into the file name, so folio "120" gives "Factura_120.pdf".
        var nombre = "Factura_" + new string(folio.Where(char.IsDigit).ToArray()) + ".pdf";
        var msg = Services.FacturaAdjunta.Guardar(ventaId, nombre, doc.Pdf);
        // A non-null message from FacturaAdjunta.Guardar means the file was not stored, and it
        // becomes the user-facing error.
        if (msg != null) throw new InvalidOperationException(msg);
        return nombre;
    }

    /// <summary>
    /// Keeps digits and 'K', uppercased, so "12.345.678-k" and "12345678K" compare equal. If either
    /// RUT reduces to empty, the buyer check above is skipped.
    /// </summary>
    private static string Rut(string? r) =>
        new string((r ?? "").ToUpperInvariant().Where(c => char.IsDigit(c) || c == 'K').ToArray());

    /// <summary>
    /// Trae y guarda el PDF del SII para la venta. Avanza en orden: ya adjunta, preparar entorno,
    /// sesión, descargar. Devuelve null cuando el PDF quedó adjunto; si no, el motivo en una frase
    /// de usuario.
    /// </summary>
    public static async Task<string?> TraerAsync(long ventaId, CancellationToken ct = default,
        IProgress<string>? avance = null)
    {
        string folio, rutCliente, empresa;
        string uuid, tipo;
        try
        {
            using var cn = Db.Open();
            var rows = Db.Query(cn, "SELECT uuid, tipo_documento, doc_numero, rut_cliente FROM ventas WHERE id = $v AND borrado = 0",
                ("$v", ventaId));
            // A soft-deleted sale (borrado = 1) is reported the same as a missing one.
            if (rows.Count == 0) return "La venta no existe.";

            // Si ya se trajo, nada más que hacer.
            if (Services.FacturaAdjunta.Tiene(cn, ventaId)) return null;

            // A NULL column value comes back as an empty string, so a missing folio or tipo fails
            // SePuedeTraer rather than throwing.
            uuid = Convert.ToString(rows[0]["uuid"]) ?? "";
            tipo = Convert.ToString(rows[0]["tipo_documento"]) ?? "";
            folio = (Convert.ToString(rows[0]["doc_numero"]) ?? "").Trim();
            rutCliente = Convert.ToString(rows[0]["rut_cliente"]) ?? "";
            empresa = (Db.Scalar<string>(cn, "SELECT rut FROM config_empresa WHERE id = 1") ?? "").Trim();
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("FacturaDelSii.Traer", ex);
            return "No se pudo leer la venta: " + ex.Message;
        }

        // These checks run only after the attachment check, so a sale that already has its PDF
        // returns null even if it would fail them now.
        if (!SePuedeTraer(tipo, folio)) return "Solo se puede traer del SII una factura electrónica con folio.";
        if (empresa.Length == 0) return "Falta el RUT de empresa en Parámetros → Empresa.";

        var puente = SiiPuente.Actual;
        try
        {
            // On a remote machine nothing is fetched or validated here. Only the arrival of the
            // attachment is awaited.
            if (puente.ADistancia)
            {
                // El computador donde está registrado el SII recibe el pedido y lo trae; la venta se
                // identifica por su uuid. Aquí se espera a que el adjunto llegue a este equipo.
                await SiiRemoto.PedirAsync("factura_venta", "factura_venta|" + uuid, new { empresa, folio },
                    uuid, ct, avance);
                avance?.Report("Recibiendo la factura…");
                var amb = SiiRemoto.Actual;
                var desde = amb.AhoraUtc();
                // The wait is bounded at 40 seconds of the remote clock. If it runs out, the user
                // gets a "still arriving" message rather than an error.
                while (amb.AhoraUtc() - desde < TimeSpan.FromSeconds(40))
                {
                    using (var cn2 = Db.Open())
                        if (Services.FacturaAdjunta.Tiene(cn2, ventaId)) return null;
                    // Each pass re-checks the local database, then pushes and waits one polling
                    // interval. The cancellation token ends the wait early.
                    amb.Empujar();
                    await amb.Esperar(amb.Sondeo, ct);
                }
                return "El computador ya trajo la factura y está llegando a este equipo. " +
                       "Vuelve a abrir el documento en unos segundos.";
            }

            var ini = await puente.AsegurarInicioAsync(ct);
            // If the environment is unavailable, its own message goes straight to the user and no
            // session is attempted.
            if (!ini.Disponible) return ini.Mensaje;
            await puente.AsegurarSesionAsync(ct);

            var doc = await puente.ObtenerDocumentoEmitidoAsync(empresa, folio, 0, ct);
            // Guardar reports mismatches as InvalidOperationException. The catch below turns them
            // into the returned message, so the audit line runs only after a successful save.
            var guardado = Guardar(ventaId, folio, rutCliente, doc);
            ConsultaVentaService.Auditar("ventas", "adjuntar_factura", "venta", ventaId,
                "Factura N° " + folio + " traída del SII: " + guardado,
                "info", datos: new { ventaId, archivo = guardado, bytes = doc.Pdf?.Length ?? 0 });
            return null;
        }
        catch (OperationCanceledException) { return "Se canceló."; }
        catch (InvalidOperationException ex) { return ex.Message; }
        catch (Exception ex)
        {
            Bitacora.Escribir("FacturaDelSii.Traer", ex);
            return "No se pudo traer la factura del SII (" + ex.GetType().Name + ").";
        }
    }
}
