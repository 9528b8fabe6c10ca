using System.Text.Json;
using System.Text.Json.Serialization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Adjunto de una venta: la factura del cliente (PDF, JPG o PNG). Se guarda como BLOB en
/// <c>ventas_documentos</c>. Las ventas antiguas pueden traer la imagen en base64 en
/// <c>ventas.docu_imagen_base64</c>, que se sigue leyendo como respaldo.
/// </summary>
public static class FacturaAdjunta
{
    /// <summary>Formatos que se aceptan.</summary>
    public const string Extensiones = "pdf,jpg,jpeg,png";
    /// <summary>
    /// Eight mebibytes, 8 × 1024 × 1024 = 8388608 bytes; both Validar and Guardar compare against
    /// this, and messages show it as 8 MB by dividing by 1048576.
    /// </summary>
    public const long TopeBytes = 8L * 1024 * 1024;

    /// <summary>¿Tiene la venta su factura guardada? Cuenta el respaldo: también es una factura.</summary>
    public static bool Tiene(SqliteConnection cn, long ventaId)
    {
        // A row only counts if it is not deleted and its BLOB has at least one byte; replaced rows
        // have contenido set to NULL, so they never count.
        if (Db.Scalar<long>(cn,
                "SELECT COUNT(*) FROM ventas_documentos\n" +
                "                               WHERE venta_id = $v AND borrado = 0 AND contenido IS NOT NULL\n" +
                "                                 AND length(CAST(contenido AS BLOB)) > 0",
                ("$v", ventaId)) > 0) return true;
        // Respaldo: ventas importadas traen la imagen en la columna vieja.
        string datos = Db.Scalar<string>(cn, "SELECT docu_imagen_base64 FROM ventas WHERE id = $v",
            ("$v", ventaId)) ?? "";
        // Only a data URI for an image counts as a fallback invoice; any other text in the old
        // column is treated as no invoice.
        return datos.StartsWith("data:image/", StringComparison.Ordinal);
    }

    /// <summary>El nombre con que se ve en la ficha. Vacío si no hay adjunto por el nuevo medio.</summary>
    public static string Nombre(SqliteConnection cn, long ventaId) =>
        Db.Scalar<string>(cn,
            "SELECT nombre_archivo FROM ventas_documentos\n" +
            "                                 WHERE venta_id = $v AND borrado = 0 AND contenido IS NOT NULL\n" +
            "                                 ORDER BY id DESC LIMIT 1",
            ("$v", ventaId)) ?? "";

    /// <summary>El tipo de archivo, mirando sus primeros bytes — no la extensión, que se puede inventar.</summary>
    public static string MimeDe(byte[] datos)
    {
        // The type comes from the leading bytes only: four for PDF and PNG, three for JPEG.
        // Shorter input, or anything else, returns null, which callers treat as rejected.
        if (datos.Length >= 4 && datos[0] == 0x25 && datos[1] == 0x50 && datos[2] == 0x44 && datos[3] == 0x46)
            return "application/pdf";     // %PDF
        if (datos.Length >= 3 && datos[0] == 0xFF && datos[1] == 0xD8 && datos[2] == 0xFF)
            return "image/jpeg";
        if (datos.Length >= 4 && datos[0] == 0x89 && datos[1] == 0x50 && datos[2] == 0x4E && datos[3] == 0x47)
            return "image/png";
        return null;
    }

    /// <summary>Revisa el archivo elegido — tipo y tamaño — antes de guardarlo.</summary>
    public static string Validar(string ruta)
    {
        // Every failure comes back as a message instead of an exception, so the caller can show it
        // directly. A null return means the file passed.
        try
        {
            var info = new FileInfo(ruta);
            if (!info.Exists) return "No se encontró el archivo.";
            if (info.Length == 0) return "El archivo está vacío.";
            if (info.Length > TopeBytes)
                return $"La factura pesa {info.Length / 1024.0 / 1024.0:0.#} MB; el máximo es {TopeBytes / 1048576} MB.";
            // Reading at most 8 bytes means a file shorter than 8 bytes leaves trailing zeros in
            // the buffer, which still cannot match a signature they don't actually carry.
            byte[] cabeza = new byte[8];
            using (var fs = File.OpenRead(ruta))
                fs.ReadExactly(cabeza, 0, (int)Math.Min(8, info.Length));
            return MimeDe(cabeza) is null ? "Solo se aceptan facturas en PDF, JPG o PNG." : null;
        }
        catch (Exception ex) { return "No se pudo leer el archivo: " + ex.Message; }
    }

    /// <summary>
    /// Guarda la factura desde un archivo del disco. Devuelve <c>null</c> si resultó, o el
    /// motivo por el que no se pudo.
    /// </summary>
    public static string Guardar(long ventaId, string ruta)
    {
        // The disk check runs first so an oversized file is rejected before it is read whole into
        // memory.
        string error = Validar(ruta);
        if (error != null) return error;
        byte[] datos;
        try { datos = File.ReadAllBytes(ruta); }
        catch (Exception ex) { return "No se pudo leer el archivo: " + ex.Message; }
        return Guardar(ventaId, Path.GetFileName(ruta), datos);
    }

    /// <summary>
    /// Guarda la factura (ya recibida lista). La anterior queda marcada como borrada y sin
    /// contenido.
    ///
    /// <paramref name="auditar"/> en <c>false</c> evita el registro de auditoría.
    /// </summary>
    public static string Guardar(long ventaId, string nombreArchivo, byte[] datos, bool auditar = true)
    {
        // These checks repeat Validar because this overload can also receive bytes that never came
        // from disk.
        if (datos.Length == 0) return "El archivo está vacío.";
        if (datos.Length > TopeBytes) return $"La factura supera los {TopeBytes / 1048576} MB.";
        string mime = MimeDe(datos);
        if (mime is null) return "Solo se aceptan facturas en PDF, JPG o PNG.";

        string nombre = Path.GetFileName(nombreArchivo ?? "").Trim();
        // With no usable name, a PDF gets "factura.pdf" but an image gets a bare "factura";
        // Descargar adds the extension from the MIME type anyway.
        if (nombre.Length == 0) nombre = mime == "application/pdf" ? "factura.pdf" : "factura";

        try
        {
            using var cn = Db.Open();
            var venta = Db.Query(cn,
                "SELECT tipo_documento, doc_numero FROM ventas WHERE id = $v AND borrado = 0",
                ("$v", ventaId));
            // A deleted or missing sale is rejected before any document row is touched.
            if (venta.Count == 0) return "La venta no existe.";

            // Read inside the transaction so the audit can say what was replaced; null means this
            // is the first invoice for the sale.
            string reemplazado;
            using (var tx = cn.BeginTransaction())
            {
                reemplazado = Db.Scalar<string>(cn,
                    "SELECT nombre_archivo FROM ventas_documentos\n                                                    WHERE venta_id = $v AND borrado = 0 ORDER BY id DESC LIMIT 1",
                    ("$v", ventaId));
                // Previous rows are soft-deleted and their content is cleared in the same
                // transaction as the insert, so each sale has at most one live invoice with
                // content.
                Db.Execute(cn,
                    "UPDATE ventas_documentos SET borrado = 1, contenido = NULL\n                                  WHERE venta_id = $v AND borrado = 0",
                    ("$v", ventaId));
                Db.Execute(cn,
                    "INSERT INTO ventas_documentos (venta_id, nombre_archivo, mime_type, contenido)\n                                  VALUES ($v, $n, $m, $c)",
                    ("$v", ventaId), ("$n", nombre), ("$m", mime), ("$c", datos));
                tx.Commit();
            }
            // Auditing runs after the commit, so an audit failure falls into the catch and reports
            // an error even though the invoice is already saved.
            if (auditar)
            {
                string etiqueta = $"{venta[0]["tipo_documento"]} N° {venta[0]["doc_numero"]}".Trim();
                ConsultaVentaService.Auditar("ventas", reemplazado is null ? "adjuntar_factura" : "reemplazar_factura",
                    "venta", ventaId, reemplazado is null
                        ? "Factura adjunta a " + etiqueta + ": " + nombre
                        : $"Factura de {etiqueta} reemplazada: {reemplazado} → {nombre}",
                    "info", new { venta = ventaId, archivo = nombre, bytes = datos.Length, anterior = reemplazado });
            }
            return null;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("FacturaAdjunta.Guardar", ex);
            return "No se pudo guardar la factura: " + ex.Message;
        }
    }

    /// <summary>
    /// Guarda la factura de una venta en <c>Descargas</c>. Devuelve la ruta o un mensaje.
    /// </summary>
    public static (string Ruta, string Error) Descargar(long ventaId, string nombreBase, bool nombreFijo = false)
    {
        try
        {
            using var cn = Db.Open();

            // Primero la factura recibida — así queda tal cual llegó, sin reprocesarla.
            var filas = Db.Query(cn,
                "SELECT nombre_archivo, mime_type, CAST(contenido AS BLOB) AS contenido\n" +
                "                                     FROM ventas_documentos\n" +
                "                                    WHERE venta_id = $v AND borrado = 0 AND contenido IS NOT NULL\n" +
                "                                    ORDER BY id DESC LIMIT 1",
                ("$v", ventaId));
            // The newest live row wins. An empty or non-byte value falls through to the old base64
            // column.
            if (filas.Count > 0 && filas[0]["contenido"] is byte[] datos && datos.Length > 0)
            {
                // El mime se mira en el archivo mismo: prevalece sobre lo guardado.
                string mime = MimeDe(datos) ?? filas[0]["mime_type"] as string ?? "application/pdf";
                string ext = mime switch
                {
                    "image/jpeg" => ".jpg",
                    "image/png" => ".png",
                    _ => ".pdf",
                };

                // Si el adjunto trae su propio nombre, ese es el que manda.
                string limpio = Path.GetFileNameWithoutExtension((filas[0]["nombre_archivo"] as string ?? "").Trim());
                // With nombreFijo, the caller's base name always replaces the stored file name, so
                // repeat downloads aim at the same path.
                if (limpio.Length == 0 || nombreFijo) limpio = nombreBase;
                string destino = Path.Combine(Carpetas.Descargas, Carpetas.Limpiar(limpio) + ext);

                // If that fixed path already holds identical bytes, it is reused rather than
                // writing a numbered copy.
                if (nombreFijo && File.Exists(destino) &&
                    File.ReadAllBytes(destino).AsSpan().SequenceEqual(datos))
                    return (destino, null);

                string ruta = Carpetas.RutaLibre(limpio, ext);
                File.WriteAllBytes(ruta, datos);
                return (ruta, null);
            }

            // Respaldo: ventas importadas antes de la migración traen la imagen en la columna
            // vieja.
            string datosBase64 = Db.Scalar<string>(cn, "SELECT docu_imagen_base64 FROM ventas WHERE id = $v",
                ("$v", ventaId)) ?? "";
            int coma = datosBase64.IndexOf(',');
            // A comma at position 0 or missing means there is no payload to decode, so nothing is
            // written.
            if (datosBase64.StartsWith("data:image/", StringComparison.Ordinal) && coma > 0)
            {
                // Any image subtype other than PNG is saved as .jpg.
                string extImg = datosBase64.Contains("image/png") ? ".png" : ".jpg";
                string ruta = Carpetas.RutaLibre(nombreBase, extImg);
                File.WriteAllBytes(ruta, Convert.FromBase64String(datosBase64[(coma + 1)..]));
                return (ruta, null);
            }

            return (null, "Esta venta no tiene factura guardada.");
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("FacturaAdjunta.Descargar", ex);
            return (null, "No se pudo guardar la factura: " + ex.Message);
        }
    }
}
