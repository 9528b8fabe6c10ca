using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;
using PrivoRix.Data;
using static PrivoRix.Services.SiiBridge;

namespace PrivoRix.Services;

/// <summary>
/// La relación tributaria entre una nota de crédito/débito electrónica y la factura que corrige.
///
/// Los datos vienen de la respuesta del SII al emitir: queda un registro por nota emitida,
/// consultable después.
///
/// Regla de anulación total: solo una nota de crédito marcada como «anula» y que cubre el total de
/// su factura anula la venta y devuelve el stock.
/// </summary>
public static class NotasSii
{
    public const string SinPdf = "SIN_PDF";
    public const string FiltroFactura = "TRIM(tipo_documento) IN ('FACTURA','FACTURA ELECTRÓNICA')";

    public static string? AbrirPdf(Nota nota)
    {
        try
        {
            using var c = Db.Open();
            var pdf = Db.Scalar<byte[]?>(c, "SELECT contenido FROM ventas_notas_sii WHERE id = $id AND borrado = 0", ("$id", nota.Id));
            // SinPdf tells the caller nothing is stored, as opposed to null (opened) or an error
            // message.
            if (pdf == null || pdf.Length == 0) return SinPdf;
            // The file name comes from Carpetas.RutaLibre, so the PDF is written to a fresh path
            // for each opening.
            var path = Carpetas.RutaLibre((nota.TipoDte == 61 ? "Nota de credito " : "Nota de debito ") + nota.Folio, ".pdf");
            File.WriteAllBytes(path, pdf);
            Plataforma.AbrirEnSistema(path);
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("NotasSii.AbrirPdf", ex); return "No se pudo abrir el PDF de la nota: " + ex.Message; }
    }

    /// <summary>Notas SII vinculadas a una venta, de la más reciente a la más antigua.</summary>
    public static IReadOnlyList<Nota> DeVenta(long ventaId)
    {
        using var c = Db.Open();
        var lista = new List<Nota>();
        // tiene_pdf is computed in SQL so the list never loads PDF contents.
        foreach (var r in Db.Query(c, @"SELECT id, tipo_dte, folio, total, fecha_sii, nombre_archivo,
                                                 CASE WHEN contenido IS NOT NULL AND length(contenido) > 0 THEN 1 ELSE 0 END AS tiene_pdf
                                          FROM ventas_notas_sii WHERE venta_id = $v AND borrado = 0
                                          ORDER BY id DESC", ("$v", ventaId)))
            lista.Add(new Nota(Convert.ToInt64(r["id"]), Convert.ToInt32(r["tipo_dte"]), Convert.ToString(r["folio"]) ?? "", Convert.ToDouble(r["total"]),
                               Convert.ToString(r["fecha_sii"]) ?? "", Convert.ToString(r["nombre_archivo"]) ?? "", Convert.ToInt64(r["tiene_pdf"]) == 1));
        return lista;
    }

    /// <summary>Una NC que anula y cuyo total coincide (±1) con el de la factura la deja anulada.</summary>
    public static bool BloqueaFactura(int tipoDte, string modo, double totalNota, double totalFactura)
        => tipoDte == 61 && modo == "anula"
           && Math.Abs(Math.Round(totalNota, MidpointRounding.AwayFromZero) - Math.Round(totalFactura, MidpointRounding.AwayFromZero)) <= 1;

    public sealed record Nota(long Id, int TipoDte, string Folio, double Total, string Fecha, string NombreArchivo, bool TienePdf = false)
    {
        public string Tipo => TipoDte == 61 ? "NC" : "ND";
        public string Texto => $"{Tipo} N° {Folio}{(Total != 0 ? $" · ${Math.Round(Total):N0}" : "")}";
        public string TextoBoton => "Ver " + (TipoDte == 61 ? "Nota de Crédito" : "Nota de Débito") + " N° " + Folio;
        public string Ayuda => TienePdf
            ? "Abrir el PDF de la nota: desde ahí se imprime, se guarda o se envía por correo"
            : "Esta nota no tiene su PDF guardado: se abre su ficha oficial en el SII";
    }

    public sealed record Resultado(string? Error, bool Bloqueada, string Mensaje);

    /// <summary>Quién emitió la nota y desde dónde. Null cuando es el propio equipo quien emitió.</summary>
    public sealed record Autor(long? UsuarioId, string? Usuario, string? Equipo);

    /// <summary>
    /// Archiva la NC/ND que el SII emitió para una venta, con su PDF si lo hay.
    ///
    /// Una nota de crédito que anula por el total marca la venta ANULADA y la deja sin stock y sin
    /// pago, igual que la anulación manual. Una nota de crédito parcial solo baja lo adeudado.
    ///
    /// Antes de guardar se revisa el tipo de nota, que el folio sea numérico y que el PDF sea
    /// realmente un PDF.
    /// </summary>
    public static Resultado Registrar(long ventaId, int tipoDte, string folio, string fechaNota,
                                      double neto, double iva, double total, string modo, byte[]? pdf,
                                      bool soloFactura = true, Autor? autor = null, double? totalDocumento = null)
    {
        folio = (folio ?? "").Trim();
        // Only 56 (debit note) and 61 (credit note) are accepted; everything else in this class
        // treats any non-61 code as a debit note.
        if (tipoDte != 56 && tipoDte != 61) return new Resultado("Tipo de nota SII inválido.", false, "");
        // The folio must be 1 to 18 digits, so a missing or empty folio is rejected before any
        // database access.
        if (!Regex.IsMatch(folio, @"^\d{1,18}$")) return new Resultado("El SII no informó un folio válido para la nota.", false, "");
        if (pdf != null && FacturaAdjunta.MimeDe(pdf) != "application/pdf") return new Resultado("El SII no devolvió un PDF válido para la nota.", false, "");
        // A date that is not yyyy-MM-dd is blanked and later stored as NULL, so on conflict the
        // existing fecha_nota is kept.
        if (!Regex.IsMatch(fechaNota ?? "", @"^\d{4}-\d{2}-\d{2}$")) fechaNota = "";
        // Any mode other than "anula" falls back to "corrige", so an unknown mode can never void a
        // sale.
        if (modo != "anula" && modo != "corrige") modo = "corrige";

        try
        {
            using var c = Db.Open();
            // With soloFactura the sale must be an electronic invoice; Guardar passes false so any
            // sale type can take a note.
            var filaVenta = Db.Query(c,
                "SELECT total, IFNULL(estado_documento, '') AS estado FROM ventas WHERE id = $v AND borrado = 0" +
                (soloFactura ? " AND TRIM(tipo_documento) IN ('FACTURA','FACTURA ELECTRÓNICA')" : ""), ("$v", ventaId));
            if (filaVenta.Count == 0) return new Resultado("La factura original no existe o no es una factura electrónica.", false, "");

            // Si no se informa el total del documento, se compara con el total de la venta.
            var bloqueaAnulacion = BloqueaFactura(tipoDte, modo, total, totalDocumento ?? Convert.ToDouble(filaVenta[0]["total"] ?? 0));
            var nombre = pdf == null ? "" : (tipoDte == 61 ? "NotaCredito_" : "NotaDebito_") + folio + ".pdf";
            // Counted before the upsert, so a re-sent note with the same sale, type and folio is
            // known as a repeat and does not lower the debt a second time.
            var yaExistia = Db.Scalar<long>(c, "SELECT COUNT(*) FROM ventas_notas_sii WHERE venta_id = $v AND tipo_dte = $t AND folio = $f AND borrado = 0",
                ("$v", ventaId), ("$t", tipoDte), ("$f", folio)) > 0;
            using var tx = c.BeginTransaction();
            // The upsert revives a soft-deleted row (borrado=0) and keeps the stored PDF and file
            // name when the new call brings none, so re-registering without a PDF never erases an
            // earlier one.
            Db.Execute(c, @"INSERT INTO ventas_notas_sii (venta_id, tipo_dte, folio, fecha_nota, neto, iva, total, modo,
                                                           bloquea_factura, usuario_id, fecha_sii, nombre_archivo, contenido)
                             VALUES ($v, $t, $f, $fn, $ne, $iv, $m, $mo, $b, $u, datetime('now','localtime'), $n, $c)
                             ON CONFLICT(venta_id, tipo_dte, folio) DO UPDATE SET
                               fecha_nota=COALESCE(excluded.fecha_nota, ventas_notas_sii.fecha_nota),
                               neto=excluded.neto, iva=excluded.iva, total=excluded.total, modo=excluded.modo,
                               bloquea_factura=excluded.bloquea_factura, usuario_id=excluded.usuario_id,
                               fecha_sii=excluded.fecha_sii,
                               nombre_archivo=CASE WHEN excluded.nombre_archivo <> '' THEN excluded.nombre_archivo ELSE ventas_notas_sii.nombre_archivo END,
                               contenido=COALESCE(excluded.contenido, ventas_notas_sii.contenido), borrado=0",
                ("$v", ventaId), ("$t", tipoDte), ("$f", folio), ("$fn", fechaNota == "" ? null : fechaNota),
                ("$ne", neto), ("$iv", iva), ("$m", total), ("$mo", modo), ("$b", bloqueaAnulacion ? 1 : 0),
                ("$u", autor != null ? (autor.UsuarioId > 0 ? autor.UsuarioId : null) : Session.UserId > 0 ? (object?)Session.UserId : null),
                ("$n", nombre), ("$c", pdf));

            var aviso = "";
            // El stock y el pago solo se revierten cuando la nota anula la factura completa.
            if (bloqueaAnulacion && filaVenta[0]["estado"] as string != "ANULADO")
                aviso = VentaService.RevertirPorNotaCredito(c, ventaId, folio);
            // The state is forced to ANULADO with zero owed even for a repeat, keeping the row
            // consistent with the stored bloquea_factura flag.
            if (bloqueaAnulacion)
                Db.Execute(c, "UPDATE ventas SET estado_pago = 'ANULADO', estado_documento = 'ANULADO', adeudado = 0\n                                 WHERE id = $v", ("$v", ventaId));

            // Corrección parcial: una NC nueva baja el monto adeudado, sin tocar stock, caja ni
            // estado_documento.
            var reintegrado = 0.0;
            // Only a new, non-voiding credit note with a positive total lowers the debt; debit
            // notes never change adeudado.
            if (!bloqueaAnulacion && tipoDte == 61 && total > 0 && !yaExistia)
            {
                var adeudado = Db.Scalar<double>(c, "SELECT IFNULL(adeudado, 0) FROM ventas WHERE id = $v", ("$v", ventaId));
                if (adeudado > 0)
                {
                    // The reduction is capped at what is owed: owing 10000 with a 15000 note gives
                    // 10000, leaving adeudado at 0.
                    reintegrado = Math.Min(adeudado, Math.Round(total, 2));
                    // Within 0.5 of zero counts as paid: owing 5000.40 minus a 5000 note leaves
                    // 0.40, so estado_pago becomes PAGADO.
                    Db.Execute(c, @"UPDATE ventas SET adeudado = MAX(0, adeudado - $r),
                                            estado_pago = CASE WHEN adeudado - $r <= 0.5 THEN 'PAGADO' ELSE estado_pago END
                                      WHERE id = $v", ("$r", reintegrado), ("$v", ventaId));
                }
            }

            // Notifications and the audit run after commit, so they only see saved changes; a
            // failure in them still returns an error even though the note is stored.
            tx.Commit();
            // Avisa a las pantallas que muestran pagos y deudas.
            PrefacturacionServicios.TrasCambioDePago();
            PuntosService.TrasCambioDeVenta(ventaId);
            var desc = $"{(tipoDte == 61 ? "NC" : "ND")} SII N° {folio} vinculada a factura de venta N° {ventaId}";
            // Without an author the audit goes to the current session; with one it is recorded
            // under that user and notes the station where it was issued.
            if (autor == null)
                ConsultaVentaService.Auditar("ventas", bloqueaAnulacion ? "anular_por_nc_sii" : "vincular_nota_sii", "venta", ventaId, desc, bloqueaAnulacion ? "warning" : "info", new { folio, tipo_dte = tipoDte, bloqueaAnulacion, total, con_pdf = pdf != null });
            else
                ConsultaVentaService.AuditarComo(autor.UsuarioId, autor.Usuario, "ventas",
                    bloqueaAnulacion ? "anular_por_nc_sii" : "vincular_nota_sii", "venta", ventaId,
                    desc + " (pedida a distancia; emitida en «" + autor.Equipo + "»)", bloqueaAnulacion ? "warning" : "info",
                    new { folio, tipo_dte = tipoDte, bloqueaAnulacion, total, con_pdf = pdf != null, desde_distancia = true, equipo = autor.Equipo });
            var mensaje = bloqueaAnulacion
                ? (soloFactura ? "Factura" : "Venta") + " anulada por NC N° " + folio + "." + (aviso.Length > 0 ? " " + aviso : "")
                : "Nota vinculada a la factura (corrección parcial: el stock y la caja no cambian)."
                  + (reintegrado > 0 ? $" Lo que el cliente debe bajó ${Math.Round(reintegrado):N0}." : "");
            return new Resultado(null, bloqueaAnulacion, mensaje);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("NotasSii.Registrar", ex);
            return new Resultado("No se pudo registrar la relación tributaria: " + ex.Message, false, "");
        }
    }

    /// <summary>Compatibilidad con llamadas antiguas: registra como corrección, sin exigir factura.</summary>
    public static string? Guardar(long ventaId, int tipoDte, string folio, double total, byte[] pdf)
        => Registrar(ventaId, tipoDte, folio, "", 0, 0, total, "corrige", pdf, false).Error;

    /// <summary>
    /// Busca en el SII (por el puente local) la nota de crédito ya emitida sobre una boleta y la
    /// vincula a su venta: anula si cubre el monto de la boleta, si no corrige.
    /// </summary>
    public static async Task<Resultado> VincularNotaDeBoletaAsync(long ventaId, CancellationToken ct = default)
    {
        string empresa, folioBoleta;
        List<string> yaVinculadas;
        using (var c = Db.Open())
        {
            empresa = (Db.Scalar<string>(c, "SELECT rut FROM config_empresa WHERE id = 1") ?? "").Trim();
            folioBoleta = (Db.Scalar<string>(c, "SELECT doc_numero FROM ventas WHERE id = $v AND borrado = 0", ("$v", ventaId)) ?? "").Trim();
            yaVinculadas = Db.Query(c, "SELECT folio FROM ventas_notas_sii WHERE tipo_dte = 61 AND borrado = 0")
                .Select(r => Convert.ToString(r["folio"]) ?? "").ToList();
        }
        if (empresa.Length == 0) return new Resultado("Falta el RUT de la empresa en Parámetros → Empresa.", false, "");
        if (folioBoleta.Length == 0) return new Resultado("La boleta no tiene folio: no se puede buscar su nota en el SII.", false, "");
        var (monto, _, fecha, _, _) = BoletaSii.DatosParaNota(ventaId);
        var nota = await SiiBridge.BuscarNotaDeBoletaAsync(empresa, folioBoleta, fecha, yaVinculadas, ct);
        if (nota is null || nota.Folio.Length == 0)
            return new Resultado("El SII no tiene una nota de crédito sobre la boleta N° " + folioBoleta + ".", false, "");
        var rep = nota.Representacion;
        double total = rep is not null && rep.Total > 0 ? rep.Total : nota.Monto;
        // Cubre la boleta (con un peso de holgura por redondeo) → la anula; si no, la corrige.
        var modo = total >= monto - 1 ? "anula" : "corrige";
        return Registrar(ventaId, 61, nota.Folio, rep?.FechaIso ?? "", rep?.Neto ?? 0, rep?.Iva ?? 0, total, modo, nota.Pdf,
            soloFactura: false, totalDocumento: monto);
    }
}
