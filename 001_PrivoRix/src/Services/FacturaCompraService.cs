using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    /// <summary>
    /// Ingreso de XML de proveedor (DTE 33/34/46/61/56/52) a las compras: lee neto/IVA/total
    /// del XML, conserva el código del ítem y guarda el documento sin tocar inventario.
    /// También cambia el estado de pago de las compras, con su reversa o reingreso de stock.
    /// </summary>
    public static class FacturaCompraService
    {
        public static readonly IReadOnlyDictionary<string, string> TipoDteMap = new Dictionary<string, string>
        {
            { "33", "Factura Electrónica" },
            { "34", "Factura Exenta Electrónica" },
            { "46", "Factura de Compra Electrónica" },
            { "56", "Nota de Débito Electrónica" },
            { "61", "Nota de Crédito Electrónica" },
            { "52", "Guía de Despacho Electrónica" },
        };

        public const string NC = "Nota de Crédito Electrónica";
        public const string ND = "Nota de Débito Electrónica";
        public const string Guia = "Guía de Despacho Electrónica";

        private const string RefCompra = "Compra Prov. RUT: ";
        private const string RefReversa = "Reversa Compra Prov. RUT: ";

        public static readonly string[] TiposFiltro =
        {
            "Factura Electrónica", "Factura Exenta Electrónica", "Factura de Compra Electrónica",
            "Nota de Crédito Electrónica", "Nota de Débito Electrónica", "Guía de Despacho Electrónica",
        };
        public static readonly string[] Medios = { "TRANSFERENCIA", "EFECTIVO", "TARJETA", "CHEQUE", "OTRO" };

        public const string FiltroFaltaDetalle = @"FALTA DETALLE";

        /// <summary>
        /// FAMILIA del tipo_doc de una compra. La factura, su nota de crédito y su guía de
        /// despacho de UN MISMO folio son documentos DISTINTOS, así que el folio solo no basta:
        /// esta llave compara por FAMILIA y no por el texto literal del documento.
        /// </summary>
        public static string FamiliaDoc(string tipoDoc)
        {
            // Credit is tested before debit and guide, and everything else counts as an invoice. A
            // type text that contains none of these words therefore falls in the invoice family.
            string t = (tipoDoc ?? "").ToLowerInvariant();
            if (t.Contains("crédito") || t.Contains("credito")) return "nc";
            if (t.Contains("débito") || t.Contains("debito")) return "nd";
            if (t.Contains("guía") || t.Contains("guia")) return "guia";
            return "factura"; // FACTURA ELECTRONICA, FACTURA EXENTA, FACTURA DE COMPRA
        }

        /// <summary>Es un documento NO editable en Compras (se gestiona como tal).</summary>
        public static bool NoEditable(string tipoDoc) =>
            tipoDoc is NC or ND or Guia;

        /// <summary>
        /// Importa uno o más XML seleccionados: se crea el documento SIN tocar inventario.
        /// Una NC (61) importa sólo con referencia; el RUT receptor debe ser el de la empresa.
        /// </summary>
        public static ResultadoImportacion Importar(IEnumerable<string> rutas)
        {
            var res = new ResultadoImportacion();
            var files = rutas.ToList();
            if (files.Count == 0)
            {
                res.Info.Add("No se recibieron archivos .xml.");
                return res;
            }
            foreach (string ruta in files)
            {
                string nombre = Path.GetFileName(ruta);
                byte[] bytes;
                try { bytes = File.ReadAllBytes(ruta); }
                catch { res.Advertencias.Add("El archivo " + nombre + " no se consideró válido."); continue; }
                ImportarArchivo(res, nombre, bytes);
            }
            Resumen(res);
            AprenderCorreos(res);
            return res;
        }

        /// <summary>
        /// Misma importación, pero con el XML ya en texto; se procesa con la misma rutina.
        /// </summary>
        public static ResultadoImportacion ImportarContenido(string nombre, string xml)
        {
            var res = new ResultadoImportacion();
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            ImportarArchivo(res, nombre, bytes, yaEsUtf8: true);
            Resumen(res);
            AprenderCorreos(res);
            return res;
        }

        /// <summary>
        /// Guarda el correo del emisor de cada documento importado (uno por RUT).
        /// </summary>
        private static void AprenderCorreos(ResultadoImportacion res)
        {
            // DistinctBy keeps the first address seen for each RUT. Later documents from the same
            // supplier do not overwrite it within one import.
            foreach (var (rut, razon, correo) in res.CorreosEmisor.DistinctBy(c => c.Item1))
                CorreoFacturacion.Aprender(rut, razon, correo, "Del XML de su factura");
        }

        private static void Resumen(ResultadoImportacion res)
        {
            if (res.Importados > 0) res.Info.Add($"{res.Importados} documentos importados correctamente");
            if (res.Duplicados > 0) res.Info.Add($"{res.Duplicados} documentos duplicados no fueron importados");
            if (res.ErroresFormato > 0) res.Info.Add($"{res.ErroresFormato} documento(s) con formato no reconocido no fue importado");
            if (res.SinDte > 0) res.Info.Add($"{res.SinDte} archivo(s) no contienen nodos <DTE>");
        }

        private static XmlDocument? Leer(byte[] bytes, bool yaEsUtf8)
        {
            try
            {
                // Registering the code-page provider lets the reader load XML that declares
                // ISO-8859-1 or another legacy encoding. Without it, .NET Core cannot decode such
                // files and Leer returns null.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // ISO-8859-1
                var p = new XmlDocument { XmlResolver = null! };
                // DTDs are ignored and no resolver is set, so the XML never fetches external
                // entities or files while it loads.
                var s = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                // Text that was already decoded is read as a string, which ignores the encoding
                // named in the XML declaration. Raw bytes let the reader honour that declaration.
                if (yaEsUtf8) // texto ya decodificado: no se vuelve a adivinar su codificación
                {
                    using var sr = new StringReader(Encoding.UTF8.GetString(bytes));
                    using var xr = XmlReader.Create(sr, s);
                    p.Load(xr);
                }
                else
                {
                    using var ms = new MemoryStream(bytes);
                    using var xr = XmlReader.Create(ms, s);
                    p.Load(xr);
                }
                return p;
            }
            catch { return null; }
        }

        /// <summary>El primer hijo directo llamado <c>nombre</c> de un elemento, por ruta.</summary>
        private static XmlElement? Hijo(XmlNode? nodo, params string[] camino)
        {
            XmlNode? n = nodo;
            foreach (var nombre in camino)
                n = n?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == nombre);
            return n as XmlElement;
        }

        private static IEnumerable<XmlElement> Hijos(XmlNode? nodo, string nombre) =>
            nodo?.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == nombre)
            ?? Enumerable.Empty<XmlElement>();

        private static string Txt(XmlNode? nodo, params string[] camino) =>
            (Hijo(nodo, camino)?.InnerText ?? "").Trim();

        private static double Num(XmlNode? nodo, params string[] camino) =>
            double.TryParse(Txt(nodo, camino), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

        /// <summary>RUT normalizado: quita puntos y espacios, en mayúsculas.</summary>
        public static string NormalizarRut(string? rut) =>
            (rut ?? "").Replace(".", "").Replace(" ", "").Trim().ToUpperInvariant();

        private static void ImportarArchivo(ResultadoImportacion res, string nombre, byte[] bytes, bool yaEsUtf8 = false)
        {
            XmlDocument? doc = Leer(bytes, yaEsUtf8);
            // An unreadable file adds one to ErroresFormato and stops here. The other files in the
            // batch are still processed.
            if (doc?.DocumentElement == null) { res.ErroresFormato++; return; }

            // Cada DTE del XML, en cualquier profundidad: un DTE suelto es la raíz,
            // un EnvioDTE lo trae anidado.
            List<XmlElement> dtes = doc.DocumentElement.LocalName == "DTE"
                ? new List<XmlElement> { doc.DocumentElement }
                : doc.DocumentElement.GetElementsByTagName("*").OfType<XmlElement>()
                     .Where(e => e.LocalName == "DTE").ToList();
            // Well-formed XML with no DTE element is counted apart from format errors.
            if (dtes.Count == 0) { res.SinDte++; return; }

            string rutEmp;
            using (var c = Db.Open())
                rutEmp = Db.Scalar<string>(c, "SELECT rut FROM config_empresa WHERE id = 1") ?? "";
            // With no company RUT configured, receivers are compared against this fixed RUT. Any
            // DTE addressed to another receiver is skipped.
            if (rutEmp.Trim().Length == 0) rutEmp = "11111111-1";

            int okPorArchivo = 0;
            foreach (var dteXml in dtes)
            {
                XmlElement? documento = Hijo(dteXml, "Documento");
                XmlElement? encabezado = Hijo(documento, "Encabezado");

                // Both sides are normalized, so "76.123.456-K" and "76123456-k" compare as equal.
                if (NormalizarRut(Txt(encabezado, "Receptor", "RUTRecep")) != NormalizarRut(rutEmp))
                {
                    res.Advertencias.Add($"Se omitió Folio {Txt(encabezado, "IdDoc", "Folio")} => RUT Receptor no coincide con la empresa ({rutEmp})");
                    continue;
                }

                string tipoCore = Txt(encabezado, "IdDoc", "TipoDTE");
                string folio = Txt(encabezado, "IdDoc", "Folio");
                // An issue date that is missing or not in yyyy-MM-dd form falls back to today.
                string fecha = DateTime.TryParseExact(Txt(encabezado, "IdDoc", "FchEmis"), "yyyy-MM-dd",
                               CultureInfo.InvariantCulture, DateTimeStyles.None, out var fe)
                               ? fe.ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd");

                string rut = Txt(encabezado, "Emisor", "RUTEmisor");
                string razon = Txt(encabezado, "Emisor", "RznSoc");
                string giro = Txt(encabezado, "Emisor", "GiroEmis");
                string correo = Txt(encabezado, "Emisor", "CorreoEmisor");
                // Only addresses that CorreoFacturacion.Valido accepts are collected. They are
                // saved after the whole import, once per RUT.
                if (CorreoFacturacion.Valido(correo)) res.CorreosEmisor.Add((rut, razon, correo));

                double neto = Num(encabezado, "Totales", "MntNeto");
                double iva = Num(encabezado, "Totales", "IVA");
                double total = Num(encabezado, "Totales", "MntTotal");

                string tipoDoc = TipoDteMap.TryGetValue(tipoCore, out var td) ? td : "Desconocido";
                // Despite its name, this flag also covers debit notes (56) and dispatch guides
                // (52). All three are stored as PAGADO with nothing owed, so only invoices enter
                // the payables balance.
                bool esNc = tipoCore == "61" || tipoCore == "56" || tipoCore == "52";
                string pago = esNc ? "PAGADO" : "DEBE";
                double adeudado = esNc ? 0 : total;

                var lineas = Hijos(documento, "Detalle").Select(d =>
                {
                    double precio = Num(d, "PrcItem");
                    bool tieneMonto = Hijo(d, "MontoItem") != null;
                    double montoItem = Num(d, "MontoItem");
                    double qty = Num(d, "QtyItem");
                    // A missing, zero or negative QtyItem counts as 1. This keeps the later
                    // MontoItem / qty division away from zero and avoids negative quantities.
                    if (qty <= 0) qty = 1;
                    double neto0 = precio;
                    // Each line's unit net comes from PrcItem unless MontoItem is present and
                    // either the price is zero or price times quantity differs from MontoItem by
                    // one or more. For example, PrcItem 100, QtyItem 3 and MontoItem 270 give 270
                    // / 3 = 90 per unit. A difference under 1 keeps PrcItem, so rounding in the
                    // XML does not change the price.
                    if (tieneMonto && (precio == 0 || (montoItem > 0 && Math.Abs(precio * qty - montoItem) >= 1)))
                        neto0 = montoItem / qty;
                    string nombre = Txt(d, "NmbItem");
                    string detalle = Txt(d, "DscItem");
                    return new DetalleFacturaLinea
                    {
                        Descripcion = nombre,
                        Cantidad = qty,
                        Neto = neto0,
                        Subtotal = tieneMonto ? montoItem : qty * precio,
                        Codigo = string.Join(" | ", Hijos(d, "CdgItem").Select(c => Txt(c, "VlrCodigo")).Where(v => v.Length > 0).Distinct()),
                        Detalle = string.Equals(Regex.Replace(detalle, @"\s+", " "), Regex.Replace(nombre, @"\s+", " "),
                                               StringComparison.OrdinalIgnoreCase) ? "" : detalle, // no repite el nombre
                    };
                }).ToList();

                try
                {
                    using var cn = Db.Open();
                    if (tipoCore == "61") // NC
                    {
                        // La referencia a la factura lleva un TpoDocRef de factura; si no hay,
                        // se toma la primera <Referencia>.
                        XmlElement? refe = Hijos(documento, "Referencia").FirstOrDefault(r =>
                        {
                            string t = Txt(r, "TpoDocRef");
                            // Only references to invoice-type documents are preferred. If no
                            // reference has such a type, the first Referencia of any type is used.
                            return t is "33" or "34" or "46" or "30" or "32";
                        }) ?? Hijo(documento, "Referencia");
                        if (refe == null) { res.Advertencias.Add($"Folio {folio}: Nota de Crédito sin referencia, no se importó."); continue; }
                        string folioRef = Txt(refe, "FolioRef");
                        // An empty FolioRef is stored as "0". The pending row and the lookup then
                        // always have a value to compare.
                        if (folioRef.Length == 0) folioRef = "0";

                        // The duplicate check runs before either branch. A credit note already
                        // stored is neither applied to its invoice again nor queued again as
                        // pending.
                        if (Existe(cn, folio, tipoDoc, rut)) { res.Duplicados++; continue; }
                        // Si la factura referenciada ya está en Compras, la NC se aplica de una vez;
                        // si no, queda pendiente hasta que llegue.
                        var factura = Db.Query(cn, @"
                        SELECT id FROM compras_factura
                         WHERE folio = $fr AND rut_proveedor = $rut AND tipo_doc NOT IN ($nc, $nd, $gd) AND COALESCE(borrado,0) = 0
                         ORDER BY id LIMIT 1",
                            ("$fr", folioRef), ("$rut", rut), ("$nc", NC), ("$nd", ND), ("$gd", Guia));
                        // The referenced invoice is matched by folio and by the supplier RUT
                        // exactly as written. Credit notes, debit notes and dispatch guides do not
                        // qualify, and the lowest id wins when several match.
                        if (factura.Count > 0)
                        {
                            long faId = Convert.ToInt64(factura[0]["id"]);
                            // The header, its lines and the change to the invoice balance are
                            // committed together. A failure in any of them leaves neither the note
                            // nor the balance change behind.
                            using var txA = cn.BeginTransaction();
                            long ncIdA = InsertarCabecera(cn, fecha, rut, razon, giro, tipoDoc, folio, neto, iva, total, "PAGADO", 0, folioRef, "Factura Electrónica", faId);
                            InsertarLineas(cn, ncIdA, lineas);
                            AplicarNcCompra(cn, faId, neto, total);
                            txA.Commit();
                        }
                        else
                        {
                            // A pending credit note counts as repeated when folio, referenced
                            // folio and total all match. Unlike Existe, this check does not
                            // compare the supplier.
                            if (Db.Scalar<long>(cn, @"
                            SELECT COUNT(*) FROM notas_credito_compra_pendientes
                             WHERE folio_nc = $f AND folio_ref = $fr AND total = $t AND COALESCE(borrado,0) = 0",
                                ("$f", folio), ("$fr", folioRef), ("$t", total)) > 0)
                            { res.Duplicados++; continue; }
                            Db.Execute(cn, @"
                            INSERT INTO notas_credito_compra_pendientes
                                (folio_nc, tipo_nc, monto_neto, iva, total, folio_ref, tipo_dte_ref, fecha_emision)
                            VALUES ($f, $tnc, $n, $i, $t, $fr, 'Factura Electrónica', $fe)",
                                ("$f", folio), ("$tnc", NC), ("$n", neto), ("$i", iva), ("$t", total),
                                ("$fr", folioRef), ("$fe", fecha));
                        }
                        okPorArchivo++; res.Importados++;
                        continue;
                    }
                    // la espera de detalle manda sobre el duplicado
                    long completa = EsperaDetalle(cn, folio, tipoDoc, rut);
                    if (completa > 0)
                    {
                        using var txC = cn.BeginTransaction();
                        CompletarDetalle(cn, completa, fecha, razon, giro, neto, iva, total, lineas);
                        txC.Commit();
                        okPorArchivo++; res.Importados++; res.Completados++;
                        continue;
                    }
                    if (Existe(cn, folio, tipoDoc, rut)) { res.Duplicados++; continue; }

                    using (var tx = cn.BeginTransaction())
                    {
                        long compraId = InsertarCabecera(cn, fecha, rut, razon, giro, tipoDoc, folio, neto, iva, total, pago, adeudado, null, null, null);
                        InsertarLineas(cn, compraId, lineas);
                        tx.Commit();
                    }
                    okPorArchivo++; res.Importados++;
                }
                catch (Exception ex) { res.Errores.Add((tipoCore == "61" ? "Error insertando NC Folio " : "Error insertando Folio ") + folio + ": " + ex.Message); }
            }
            // The per-file message depends only on documents actually imported or completed. Files
            // with only duplicates or skipped receivers get the warning.
            if (okPorArchivo > 0) res.Info.Add($"Archivo {nombre} importado ({okPorArchivo} doc(s)).");
            else res.Advertencias.Add("No se importó ningún doc válido en " + nombre + ".");
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Registro de documentos ya leídos. Una compra puede existir antes sin detalle
        //  (por completar): se completa la que esté y no se duplica.
        // ─────────────────────────────────────────────────────────────────────
        /// <summary>
        /// Resultado de registrar documentos leídos: el id de la compra, si se creó, y, en el
        /// mismo orden que <c>lineas</c>, el id de cada fila de detalle y si ya estaba conciliada.
        /// </summary>
        public sealed record CompraImportada(long CompraId, bool Creada, List<(long DetalleId, bool YaConciliado)> Filas);

        public static CompraImportada RegistrarImportada(SqliteConnection cn,
            string tipoDoc, string fecha, string rut, string razon, string giro,
            string folio, double neto, double iva, double total,
            IReadOnlyList<DetalleFacturaLinea> lineas,
            string? folioRef = null, long? facturaRefId = null)
        {
            string rutN = NormalizarRut(rut);
            // Una NC/ND/GUIA se compara por FAMILIA, no por el texto: mismo folio con OTRO
            // documento (la guía y su factura, que comparten número) no cae encima.
            var ex = Db.Query(cn,
                    @"SELECT id, pago, is_manual, tipo_doc FROM compras_factura
                       WHERE folio = $f AND REPLACE(REPLACE(UPPER(rut_proveedor), '.', ''), ' ', '') = $r
                         AND COALESCE(borrado, 0) = 0 ORDER BY (tipo_doc = $t) DESC, id",
                    ("$f", folio), ("$t", tipoDoc), ("$r", rutN))
                .FirstOrDefault(p => FamiliaDoc(Convert.ToString(p["tipo_doc"])!) == FamiliaDoc(tipoDoc));

            var filas = new List<(long, bool)>();
            if (ex == null)
            {
                // New NC, ND and guide documents start as PAGADO with 0 owed. Invoices start as
                // DEBE, owing their whole total.
                string pago = tipoDoc is NC or ND or Guia ? "PAGADO" : "DEBE";
                long id = InsertarCabecera(cn, fecha, rutN, razon, giro, tipoDoc, folio, neto, iva, total,
                    pago, pago == "PAGADO" ? 0 : total, folioRef, folioRef == null ? null : "Factura Electrónica", facturaRefId);
                foreach (var l in lineas) filas.Add((InsertarLinea(cn, id, l), false));
                return new CompraImportada(id, true, filas);
            }

            long cid = Convert.ToInt64(ex["id"]);
            // A cancelled purchase is never filled in silently. The caller gets an exception and
            // must reactivate it or leave the document out.
            if (Convert.ToString(ex["pago"])! == "ANULADO")
                throw new InvalidOperationException("La factura N° " + folio + " está ANULADA en Compras: reactívala allá o déjala fuera.");
            // manual + XML: el XML manda, pero si el manual ya tiene productos su stock ya está contado
            if (Convert.ToInt64(ex["is_manual"]) == 1)
            {
                // A manual purchase whose lines already point to products has already added stock.
                // Accepting the XML on top of it would count that stock twice, so it is refused.
                long conComp = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM compras_factura_detalle WHERE compra_id = $c AND producto_id IS NOT NULL",
                    ("$c", Convert.ToInt64(ex["id"])));
                if (conComp > 0)
                    throw new InvalidOperationException("La factura N° " + folio + " ya se ingresó a mano en Compras: su stock ya está contado.");
                // From here on the purchase counts as coming from XML. This matters for Reentrada,
                // which takes its target quantities from reconciled lines instead of the stock
                // ledger.
                Db.Execute(cn, "UPDATE compras_factura SET is_manual = 0 WHERE id = $c", ("$c", Convert.ToInt64(ex["id"])));
            }

            var existentes = Db.Query(cn, @"SELECT id, descripcion, cantidad, conciliado
                                              FROM compras_factura_detalle WHERE compra_id = $c ORDER BY id",
                ("$c", cid));
            var usadas = new HashSet<long>();
            foreach (var l in lineas)
            {
                // emparejar por nombre (espacios y caja normalizados) y, a igual nombre, igual cantidad
                var cand = existentes.Where(f => !usadas.Contains(Convert.ToInt64(f["id"])) &&
                                                 CompactarTexto(Convert.ToString(f["descripcion"])!) == CompactarTexto(l.Descripcion)).ToList();
                // Among lines with the same name, the first with the same quantity wins, within
                // 0.0001. Otherwise the first same-name line is taken. An XML line with no pair is
                // added as a new detail row.
                var match = cand.FirstOrDefault(f => Math.Abs(Convert.ToDouble(f["cantidad"]) - l.Cantidad) < 0.0001) ?? cand.FirstOrDefault();
                if (match == null) { filas.Add((InsertarLinea(cn, cid, l), false)); continue; }
                long did = Convert.ToInt64(match["id"]);
                usadas.Add(did);
                // The result keeps the order of lineas, and it reports whether each paired row was
                // already reconciled.
                filas.Add((did, Convert.ToInt64(match["conciliado"]) == 1));
                // Code and description extra are written only where the stored row is blank.
                // Values someone already entered are kept.
                Db.Execute(cn, @"UPDATE compras_factura_detalle SET codigo = CASE WHEN IFNULL(codigo, '') = '' THEN $co ELSE codigo END,
                                    detalle = CASE WHEN IFNULL(detalle, '') = '' THEN $de ELSE detalle END WHERE id = $id",
                    ("$co", l.Codigo), ("$de", l.Detalle), ("$id", did));
            }
            // Clearing por_completar here stops EsperaDetalle from offering this purchase again.
            Db.Execute(cn, "UPDATE compras_factura SET por_completar = 0 WHERE id = $c AND por_completar = 1", ("$c", cid));
            return new CompraImportada(cid, false, filas);
        }

        /// <summary>
        /// La compra por completar que espera su detalle: al llegar, el XML completa esa fila
        /// en vez de duplicar la factura. Sólo cuenta una SIN detalle.
        /// </summary>
        public static long EsperaDetalle(SqliteConnection cn, string folio, string tipoDoc, string rut)
        {
            // A blank folio never matches a waiting purchase.
            if (folio.Trim().Length == 0) return 0;
            object? id = Db.Scalar<object>(cn, @"
            SELECT f.id FROM compras_factura f
             WHERE f.folio = $f AND f.tipo_doc = $t AND COALESCE(f.borrado,0) = 0 AND COALESCE(f.por_completar,0) = 1
               AND REPLACE(REPLACE(UPPER(f.rut_proveedor), '.', ''), ' ', '') = $r
               AND NOT EXISTS (SELECT 1 FROM compras_factura_detalle d WHERE d.compra_id = f.id)
             ORDER BY f.id LIMIT 1",
                ("$f", folio.Trim()), ("$t", tipoDoc), ("$r", NormalizarRut(rut)));
            return id is null or DBNull ? 0 : Convert.ToInt64(id);
        }

        /// <summary>El detalle de una compra que esperaba.</summary>
        public static void CompletarDetalle(SqliteConnection cn, long compraId, string fecha, string razon, string giro,
            double neto, double iva, double total, List<DetalleFacturaLinea> lineas)
        {
            InsertarLineas(cn, compraId, lineas);
            // Supplier name, business line and date are filled only when blank. Amounts replace
            // the stored ones only when the XML value is above 0. IVA follows the total's test, so
            // a document with total 0 keeps its stored IVA.
            Db.Execute(cn, @"UPDATE compras_factura SET por_completar = 0, is_manual = 0,
                             razon_social_prov = CASE WHEN TRIM(IFNULL(razon_social_prov,'')) = '' THEN $rz ELSE razon_social_prov END,
                             giro_prov = CASE WHEN TRIM(IFNULL(giro_prov,'')) = '' THEN $g ELSE giro_prov END,
                             fecha = CASE WHEN TRIM(IFNULL(fecha,'')) = '' THEN $fe ELSE fecha END,
                             monto_neto = CASE WHEN $n > 0 THEN $n ELSE monto_neto END,
                             iva = CASE WHEN $t > 0 THEN $i ELSE iva END,
                             total = CASE WHEN $t > 0 THEN $t ELSE total END
                          WHERE id = $c",
                ("$rz", razon.Trim()), ("$g", giro.Trim()), ("$fe", fecha),
                ("$n", neto), ("$i", iva), ("$t", total), ("$c", compraId));
        }

        /// <summary>
        /// Registra un documento ya leído: completa la compra que esperaba su detalle, informa
        /// la repetida o crea una nueva.
        /// </summary>
        public static (long compraId, string estado) RegistrarLeida(string tipoDoc, string fecha, string rut,
            string razon, string giro, string folio, double neto, double iva,
            double total, List<DetalleFacturaLinea> lineas)
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            string rutN = NormalizarRut(rut);

            // Completing a waiting purchase takes priority over reporting a repeat, for the same
            // reason as in ImportarArchivo.
            long completa = EsperaDetalle(cn, folio, tipoDoc, rutN);
            if (completa > 0)
            {
                CompletarDetalle(cn, completa, fecha, razon, giro, neto, iva, total, lineas);
                tx.Commit();
                return (completa, "completada");
            }
            // Mismo folio, mismo tipo y mismo proveedor: ya está.
            object? ex = Db.Scalar<object>(cn,
                @"SELECT id FROM compras_factura WHERE folio = $f AND tipo_doc = $t AND COALESCE(borrado,0) = 0
                                               AND REPLACE(REPLACE(UPPER(rut_proveedor), '.', ''), ' ', '') = $r ORDER BY id LIMIT 1",
                ("$f", folio.Trim()), ("$t", tipoDoc), ("$r", rutN));
            // A repeat returns before anything is written. The transaction ends without a commit
            // when it is disposed.
            if (ex != null && ex is not DBNull) return (Convert.ToInt64(ex), "repetida");

            bool esFin = tipoDoc is NC or ND or Guia;
            long compraId = InsertarCabecera(cn, fecha, rutN, razon.Trim(), giro.Trim(), tipoDoc, folio.Trim(), neto, iva, total,
                esFin ? "PAGADO" : "DEBE", esFin ? 0 : total, null, null, null);
            InsertarLineas(cn, compraId, lineas);
            tx.Commit();
            return (compraId, "nueva");
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Lote: pasar documentos a PAGADO / DEBE / ANULADO y/o cambiar su medio de pago.
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Cambia el estado de pago (DEBE/PAGADO/ANULADO) y/o el medio (TRANSFERENCIA/EFECTIVO/
        /// TARJETA/CHEQUE/OTRO, o sin medio con medio="") de los documentos <paramref name="ids"/>.
        /// <c>estado == ""</c> sólo cambia el medio; los dos en blanco no hacen nada.
        /// Al pasar a ANULADO se reversa el stock del documento y al salir de ANULADO se vuelven
        /// a aplicar las entradas. Los ids que no existen se omiten. Una sola transacción para todo el lote.
        /// </summary>
        public static (int Actualizados, int Reversados, int Reaplicados, int Omitidos, string? Error) ActualizarEstadoPago(
            string nuevo, string medio, IReadOnlyList<long> ids)
        {
            // Both inputs are trimmed and upper-cased, so "pagado " is accepted as PAGADO.
            nuevo = (nuevo ?? "").Trim().ToUpperInvariant();
            medio = (medio ?? "").Trim().ToUpperInvariant();
            if (nuevo != "" && nuevo != "DEBE" && nuevo != "PAGADO" && nuevo != "ANULADO")
                return (0, 0, 0, 0, "Estado inválido");
            if (medio != "" && !Medios.Contains(medio))
                return (0, 0, 0, 0, "Medio de pago inválido");
            if (nuevo == "" && medio == "")
                return (0, 0, 0, 0, "Nada que actualizar (estado/medio vacíos)");
            if (ids.Count == 0) return (0, 0, 0, 0, "Sin ids");

            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            try
            {
                int act = 0, reversados = 0, reaplicados = 0, omitidos = 0;
                // Duplicate ids are handled once, so stock is never reversed twice for the same
                // purchase within a batch.
                foreach (var id in ids.Distinct())
                {
                    var prev = Db.Query(cn, "SELECT pago FROM compras_factura WHERE id = $id", ("$id", id));
                    // Ids at or below zero, and ids with no row, are counted as skipped rather
                    // than treated as errors.
                    if (id <= 0 || prev.Count == 0) { omitidos++; continue; }
                    string pagoPrev = Convert.ToString(prev[0]["pago"]) ?? "";

                    // ANULADO and PAGADO leave 0 owed. DEBE restores the full total only when the
                    // balance was 0, so a partly paid purchase keeps its remainder. medio_pago
                    // takes the given value on every row, including "".
                    act += Db.Execute(cn, @"
                    UPDATE compras_factura
                       SET pago = CASE WHEN $n = '' THEN pago ELSE $n END,
                           adeudado = CASE WHEN $n IN ('ANULADO','PAGADO') THEN 0
                                           WHEN $n = 'DEBE' AND adeudado = 0 THEN total
                                           ELSE adeudado END,
                           medio_pago = $m
                     WHERE id = $id",
                        ("$n", nuevo), ("$m", medio), ("$id", id));

                    // Stock moves only when the state crosses the ANULADO boundary. Cancelling
                    // twice, or changing PAGADO to DEBE, does not touch the ledger.
                    if (nuevo == "ANULADO" && pagoPrev != "ANULADO") reversados += ReversaEnTransaccion(cn, id);
                    else if ((nuevo == "DEBE" || nuevo == "PAGADO") && pagoPrev == "ANULADO")
                        reaplicados += Reentrada(cn, id);
                }
                tx.Commit();
                return (act, reversados, reaplicados, omitidos, null);
            }
            catch (Exception ex) { tx.Rollback(); return (0, 0, 0, 0, ex.Message); }
        }

        /// <summary>
        /// Aplica los abonos: cada fila baja su saldo en el monto indicado y, al llegar a cero,
        /// queda PAGADO. Una sola transacción para todas; los montos en cero o negativos y los
        /// ids que no calzan con nada se omiten.
        /// </summary>
        public static string? AplicarAbonos(IReadOnlyList<(long Id, double Monto)> abonos)
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            try
            {
                foreach (var (id, monto) in abonos)
                {
                    // Zero or negative amounts and ids at or below zero are skipped without an
                    // error.
                    if (id <= 0 || monto <= 0) continue;
                    var fila = Db.Query(cn, "SELECT adeudado FROM compras_factura WHERE id = $id", ("$id", id));
                    if (fila.Count == 0) continue;
                    // The balance is floored at 0. For example, 1000 owed with a 300 payment
                    // leaves 700 in DEBE, while a 1200 payment leaves 0 and PAGADO.
                    double nuevo = Math.Max(0, D(fila[0]["adeudado"]) - monto);
                    // The state is written on every payment, so a payment on an ANULADO row sets
                    // it to DEBE or PAGADO.
                    Db.Execute(cn, "UPDATE compras_factura SET pago = $p, adeudado = $a WHERE id = $id",
                        ("$p", nuevo == 0 ? "PAGADO" : "DEBE"), ("$a", nuevo), ("$id", id));
                }
                tx.Commit();
                return null;
            }
            catch (Exception ex) { tx.Rollback(); return ex.Message; }
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Consulta de los documentos de compra y su detalle.
        // ─────────────────────────────────────────────────────────────────────

        private const string ColumnasFila = @"f.id, IFNULL(f.fecha,'') AS fecha, IFNULL(f.rut_proveedor,'') AS rut, IFNULL(f.razon_social_prov,'') AS razon,
            IFNULL(f.giro_prov,'') AS giro, IFNULL(f.tipo_doc,'') AS tipo_doc, IFNULL(f.folio,'') AS folio, IFNULL(f.monto_neto,0) AS neto,
            IFNULL(f.iva,0) AS iva, IFNULL(f.extras,0) AS extras, IFNULL(f.total,0) AS total, IFNULL(f.pago,'') AS pago,
            IFNULL(f.adeudado,0) AS adeudado, IFNULL(f.medio_pago,'') AS medio, IFNULL(f.is_manual,0) AS manual,
            IFNULL(f.factura_ref_id,0) AS ref_id, IFNULL(f.folio_ref,'') AS folio_ref, IFNULL(f.por_completar,0) AS por_completar,
            IFNULL(f.visado,'') AS visado, IFNULL(f.tipo_gasto,'') AS tipo_gasto";

        private static FacturaCompraFila Fila(Dictionary<string, object?> r)
        {
            string fecha = Convert.ToString(r["fecha"]) ?? "";
            string iso = fecha.Length >= 10 ? fecha[..10] : fecha;
            string folio = Convert.ToString(r["folio"]) ?? "";
            return new FacturaCompraFila
            {
                Id = Convert.ToInt64(r["id"]), FechaIso = iso,
                // Para mostrar: 2026-03-07 → 07-03-2026.
                Fecha = DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd-MM-yyyy") : iso,
                Rut = Convert.ToString(r["rut"]) ?? "", RazonSocial = Convert.ToString(r["razon"]) ?? "", Giro = Convert.ToString(r["giro"]) ?? "",
                TipoDoc = Convert.ToString(r["tipo_doc"]) ?? "", Folio = folio, FolioNum = ConciliacionService.FolioNumerico(folio),
                Neto = D(r["neto"]), Iva = D(r["iva"]), Extras = D(r["extras"]), Total = D(r["total"]),
                Pago = Convert.ToString(r["pago"]) ?? "", Adeudado = D(r["adeudado"]), MedioPago = Convert.ToString(r["medio"]) ?? "",
                EsManual = Convert.ToInt64(r["manual"]) == 1, FacturaRefId = Convert.ToInt64(r["ref_id"]),
                FolioRef = Convert.ToString(r["folio_ref"]) ?? "", PorCompletar = Convert.ToInt64(r["por_completar"]) == 1,
                Visado = Convert.ToString(r["visado"]) ?? "", TipoGasto = Convert.ToString(r["tipo_gasto"]) ?? "",
            };
        }

        /// <summary>
        /// Los documentos de compra del período (por fecha del documento, sin los borrados), los más
        /// nuevos primero. <paramref name="pago"/>: DEBE, PAGADO, ANULADO, <see cref="FiltroFaltaDetalle"/>
        /// (los que esperan su detalle) o "" para todos; <paramref name="tipoDoc"/>: el tipo o "all";
        /// <paramref name="buscar"/> busca en el proveedor, su RUT y el folio. Los totales no cuentan
        /// los anulados ni las guías; las notas de crédito van aparte, en Creditos.
        /// </summary>
        public static (List<FacturaCompraFila> Filas, TotalesFacturas Totales) Consultar(string pago, DateTime? desde, DateTime? hasta,
            string tipoDoc, string buscar)
        {
            using var cn = Db.Open();
            string b = (buscar ?? "").Trim();
            var filas = Db.Query(cn, $@"SELECT {ColumnasFila} FROM compras_factura f
                 WHERE COALESCE(f.borrado,0) = 0
                   AND ($d = '' OR substr(f.fecha,1,10) >= $d) AND ($h = '' OR substr(f.fecha,1,10) <= $h)
                   AND ($p = '' OR ($p = $falta AND COALESCE(f.por_completar,0) = 1) OR f.pago = $p)
                   AND ($t = 'all' OR f.tipo_doc = $t)
                   AND ($b = '' OR f.razon_social_prov LIKE $bl OR f.rut_proveedor LIKE $bl OR f.folio LIKE $bl)
                 ORDER BY substr(f.fecha,1,10) DESC, f.id DESC",
                ("$d", desde?.ToString("yyyy-MM-dd") ?? ""), ("$h", hasta?.ToString("yyyy-MM-dd") ?? ""),
                ("$p", pago ?? ""), ("$falta", FiltroFaltaDetalle), ("$t", string.IsNullOrEmpty(tipoDoc) ? "all" : tipoDoc),
                ("$b", b), ("$bl", "%" + b + "%"))
                .Select(Fila).ToList();

            var tot = new TotalesFacturas();
            foreach (var f in filas.Where(f => f.Pago != "ANULADO"))
            {
                switch (FamiliaDoc(f.TipoDoc))
                {
                    case "nc": tot.Creditos += f.Total; break;
                    case "guia": break;
                    default:
                        tot.Neto += f.Neto; tot.Iva += f.Iva; tot.Extras += f.Extras; tot.Total += f.Total; tot.Adeudado += f.Adeudado;
                        break;
                }
            }
            return (filas, tot);
        }

        /// <summary>La cabecera de un documento de compra y sus líneas, en el orden en que se ingresaron.
        /// Sin el documento, la cabecera es null y no hay líneas.</summary>
        public static (FacturaCompraFila? Cabecera, List<DetalleFacturaLinea> Lineas) Detalle(long compraId)
        {
            using var cn = Db.Open();
            var r = Db.Query(cn, $"SELECT {ColumnasFila} FROM compras_factura f WHERE f.id = $id", ("$id", compraId)).FirstOrDefault();
            if (r is null) return (null, new List<DetalleFacturaLinea>());
            var lineas = Db.Query(cn, @"SELECT IFNULL(descripcion,'') AS descripcion, IFNULL(codigo,'') AS codigo, IFNULL(detalle,'') AS detalle,
                                              IFNULL(cantidad,0) AS cantidad, IFNULL(neto,0) AS neto, IFNULL(subtotal,0) AS subtotal
                                         FROM compras_factura_detalle WHERE compra_id = $id ORDER BY id", ("$id", compraId))
                .Select(l => new DetalleFacturaLinea
                {
                    Descripcion = Convert.ToString(l["descripcion"]) ?? "", Codigo = Convert.ToString(l["codigo"]) ?? "",
                    Detalle = Convert.ToString(l["detalle"]) ?? "", Cantidad = D(l["cantidad"]), Neto = D(l["neto"]), Subtotal = D(l["subtotal"]),
                }).ToList();
            return (Fila(r), lineas);
        }

        /// <summary>
        /// Saldo neto (entradas menos salidas) por producto y sucursal que el kardex tiene para
        /// esta compra y su reversa, con el último precio unitario registrado.
        /// </summary>
        private static List<Saldo> SaldosKardex(SqliteConnection cn, string rut, long folio)
        {
            var res = new List<Saldo>();
            // A purchase without a positive numeric folio or without a RUT has no ledger rows to
            // match, so it gets an empty list.
            if (folio <= 0 || rut.Length == 0) return res;
            // Purchase entries and reversal exits share the folio and a reference text that
            // includes the RUT. Netting them per product and branch gives what is still in stock
            // from this purchase.
            foreach (var r in Db.Query(cn, @"
            SELECT producto_id, sucursal_id,
                   SUM(COALESCE(entrada,0)) - SUM(COALESCE(salida,0)) AS neto,
                   (SELECT m2.precio_unit FROM inventario_movimientos m2
                     WHERE m2.producto_id = m.producto_id AND m2.doc_ref_id = $f
                       AND m2.doc_ref_tipo IN ($c, $rv) ORDER BY m2.id DESC LIMIT 1) AS precio
              FROM inventario_movimientos m
             WHERE doc_ref_id = $f AND doc_ref_tipo IN ($c, $rv) AND producto_id > 0
             GROUP BY producto_id, sucursal_id", ("$f", folio), ("$c", RefCompra + rut), ("$rv", RefReversa + rut)))
                res.Add(new Saldo(Convert.ToInt64(r["producto_id"]), Convert.ToInt64(r["sucursal_id"]),
                    Math.Round(D(r["neto"]), 4), D(r["precio"])));
            return res;
        }

        /// <summary>Proveedor, folio y origen de la compra — lo que identifica el kardex.</summary>
        private static (string rut, long folio, bool manual, long sucId, string tipoDoc, string folioStr) Cab(SqliteConnection cn, long id)
        {
            var r = Db.Query(cn, "SELECT rut_proveedor, folio, is_manual, sucursal_id, tipo_doc FROM compras_factura WHERE id = $id", ("$id", id))[0];
            string f = Convert.ToString(r["folio"]) ?? "";
            return ((Convert.ToString(r["rut_proveedor"]) ?? "").Trim(), ConciliacionService.FolioNumerico(f),
                Convert.ToInt64(r["is_manual"]) == 1, Convert.ToInt64(r["sucursal_id"]), Convert.ToString(r["tipo_doc"]) ?? "", f);
        }

        private static double D(object? o) => o is null or DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);

        /// <summary>
        /// Saca del inventario lo que la compra todavía tiene en el kardex (registrando la
        /// SALIDA de reversa), recalcula los packs del componente y devuelve las líneas manuales.
        /// </summary>
        internal static int ReversaEnTransaccion(SqliteConnection cn, long id)
        {
            var (rut, folio, _, _, _, _) = Cab(cn, id);
            int n = 0;
            // Only positive balances are reversed. A product already fully reversed has net 0 and
            // is skipped, which keeps a second reversal from taking stock out twice.
            foreach (var s in SaldosKardex(cn, rut, folio).Where(s => s.Neto > 0))
            {
                InvComun.SumarStock(cn, s.Pid, s.Sid, -s.Neto);
                // The exit is recorded under the reversal reference. SaldosKardex then sees it and
                // nets the product to 0.
                InvComun.Kardex(cn, s.Pid, s.Sid, "SALIDA", RefReversa + rut, folio, 0, s.Neto, s.PrecioUnit);
                CompraService.RecalcularPacksConComponente(cn, s.Pid);
                n++;
            }
            // Manual lines are returned in addition to the ledger balances, and their count adds
            // to the result.
            n += CompraService.DevolverLineasManuales(cn, id); // compras a mano
            return n;
        }

        /// <summary>
        /// Vuelve a dar entrada a lo que la reversa bajó: por producto, la diferencia entre lo
        /// que la compra debe aportar y lo que el kardex aún tiene, con WAC, kardex, costo del
        /// maestro y packs del componente.
        /// </summary>
        private static int Reentrada(SqliteConnection cn, long id)
        {
            // The target is what the purchase should contribute. Only the difference from what the
            // ledger still holds is entered, so repeating a restore adds nothing.
            var (rut, folio, manual, sucId, _, _) = Cab(cn, id);
            int n = 0;
            var saldos = SaldosKardex(cn, rut, folio);
            if (folio > 0 && rut.Length > 0)
            {
                Dictionary<long, double> objetivo;
                // For XML purchases the target is the quantity of reconciled lines per product.
                // Lines not reconciled add nothing back.
                if (!manual) // compra desde XML: lo conciliado en sus líneas
                {
                    objetivo = Db.Query(cn, @"
                    SELECT producto_id_conciliado AS pid, SUM(cantidad) AS q FROM compras_factura_detalle
                     WHERE compra_id = $id AND conciliado = 1 AND producto_id_conciliado IS NOT NULL
                     GROUP BY producto_id_conciliado", ("$id", id))
                        .ToDictionary(r => Convert.ToInt64(r["pid"]), r => Math.Round(D(r["q"]), 4));
                }
                else // compra a mano: lo que entró por el kardex
                    objetivo = Db.Query(cn, @"
                    SELECT producto_id AS pid, SUM(COALESCE(entrada,0)) AS q FROM inventario_movimientos
                     WHERE doc_ref_id = $f AND doc_ref_tipo = $c AND producto_id > 0
                     GROUP BY producto_id", ("$f", folio), ("$c", RefCompra + rut))
                        .ToDictionary(r => Convert.ToInt64(r["pid"]), r => Math.Round(D(r["q"]), 4));

                double iva = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
                foreach (var (pid, v) in objetivo)
                {
                    double yaEsta = saldos.Where(s => s.Pid == pid).Sum(s => s.Neto);
                    // For example, a target of 10 with 4 still in the ledger enters 6. A target
                    // already met, or exceeded, is skipped.
                    double falta = Math.Round(v - yaEsta, 4);
                    if (falta <= 0) continue;
                    var ent = saldos.Where(s => s.Pid == pid).OrderByDescending(s => s.Neto).FirstOrDefault();
                    // Stock goes back to the branch of this purchase's most recent ledger row for
                    // the product. Only with no such row does it fall back to the session branch,
                    // and then to the purchase's branch.
                    long sid = Db.Scalar<long>(cn, @"
                    SELECT sucursal_id FROM inventario_movimientos
                     WHERE producto_id = $p AND doc_ref_id = $f AND doc_ref_tipo IN ($c, $rv)
                     ORDER BY id DESC LIMIT 1", ("$p", pid), ("$f", folio), ("$c", RefCompra + rut), ("$rv", RefReversa + rut));
                    if (sid <= 0) sid = Session.SucursalId > 0 ? Session.SucursalId : sucId;
                    double precio = ent?.PrecioUnit ?? 0;
                    // Without a positive price in the ledger, the unit price is the average
                    // subtotal over quantity of the lines reconciled to this product. If there is
                    // none, it stays 0.
                    if (precio <= 0)
                        precio = Db.Scalar<double>(cn, @"
                        SELECT CASE WHEN SUM(cantidad) > 0 THEN SUM(subtotal) / SUM(cantidad) ELSE 0 END
                          FROM compras_factura_detalle WHERE compra_id = $id AND producto_id_conciliado = $p", ("$id", id), ("$p", pid));
                    // The weighted average cost is recalculated with the quantity being added,
                    // before the stock itself is raised.
                    CompraService.RecalcularWac(cn, pid, falta, precio, iva);
                    InvComun.SumarStock(cn, pid, sid, falta);
                    InvComun.Kardex(cn, pid, sid, "ENTRADA", RefCompra + rut, folio, falta, 0, precio);
                    // The master cost is overwritten only with a positive price. A restore without
                    // a known price keeps the current cost.
                    if (precio > 0)
                        Db.Execute(cn, "UPDATE productos SET costo = $c, updated_at = datetime('now','localtime') WHERE id = $p", ("$c", precio), ("$p", pid));
                    CompraService.RecalcularPacksConComponente(cn, pid);
                    n++;
                }
            }
            n += CompraService.ReingresarLineasManuales(cn, id);
            return n;
        }

        /// <summary>
        /// Splitting on whitespace with no separators given collapses every run of spaces, tabs or
        /// line breaks to a single space and drops leading and trailing blanks.
        /// </summary>
        internal static string CompactarTexto(string t) => string.Join(' ', (t ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        private sealed record Saldo(long Pid, long Sid, double Neto, double PrecioUnit);

        /// <summary>
        /// Un (tipo, folio, proveedor) se ingresa UNA sola vez.
        /// </summary>
        private static bool Existe(SqliteConnection cn, string folio, string tipoDoc, string rut) =>
            Db.Scalar<long>(cn, @"
            SELECT COUNT(*) FROM compras_factura
             WHERE folio = $f AND tipo_doc = $t AND rut_proveedor = $r AND COALESCE(borrado,0) = 0",
                ("$f", folio), ("$t", tipoDoc), ("$r", rut)) > 0;

        private static long InsertarCabecera(SqliteConnection cn, string fecha, string rut, string razon, string giro,
            string tipoDoc, string folio, double neto, double iva, double total, string pago, double adeudado,
            string? folioRef, string? refTipoDoc, long? facturaRefId)
        {
            // The branch is the session's when it is set, and otherwise the lowest branch id.
            long suc = Session.SucursalId > 0 ? Session.SucursalId : Db.Scalar<long>(cn, "SELECT id FROM sucursales ORDER BY id LIMIT 1");
            Db.Execute(cn, @"
            INSERT INTO compras_factura (fecha, rut_proveedor, razon_social_prov, giro_prov, tipo_doc, folio,
                monto_neto, iva, total, pago, medio_pago, adeudado, nota, sucursal_id, is_manual,
                folio_ref, ref_tipo_doc, factura_ref_id)
            VALUES ($fe, $rut, $rzn, $giro, $td, $fol, $n, $i, $t, $pg, '', $ad, '', $s, 0, $fr, $rtd, $frid)",
                ("$fe", fecha), ("$rut", rut), ("$rzn", razon), ("$giro", giro), ("$td", tipoDoc), ("$fol", folio),
                ("$n", neto), ("$i", iva), ("$t", total), ("$pg", pago), ("$ad", adeudado), ("$s", suc),
                ("$fr", folioRef), ("$rtd", refTipoDoc), ("$frid", facturaRefId));
            return Db.LastInsertId(cn);
        }

        private static void InsertarLineas(SqliteConnection cn, long compraId, List<DetalleFacturaLinea> lineas)
        {
            foreach (var l in lineas) InsertarLinea(cn, compraId, l);
        }

        private static long InsertarLinea(SqliteConnection cn, long compraId, DetalleFacturaLinea l)
        {
            Db.Execute(cn, @"
            INSERT INTO compras_factura_detalle (compra_id, descripcion, cantidad, neto, subtotal, codigo, detalle)
            VALUES ($c, $d, $q, $n, $s, $co, $de)",
                ("$c", compraId), ("$d", l.Descripcion), ("$q", l.Cantidad), ("$n", l.Neto),
                ("$s", l.Subtotal), ("$co", l.Codigo), ("$de", l.Detalle));
            return Db.LastInsertId(cn);
        }

        /// <summary>
        /// Aplica una NC a su factura: si cubre el neto (o el total, cuando no hay neto) la
        /// deja ANULADO con saldo 0; si no, baja el saldo y, al llegar a cero, la deja PAGADO.
        /// </summary>
        internal static void AplicarNcCompra(SqliteConnection cn, long facturaId, double netoNc, double totalNc)
        {
            var fa = Db.Query(cn, "SELECT monto_neto, total, adeudado, pago FROM compras_factura WHERE id = $id", ("$id", facturaId));
            if (fa.Count == 0) return;
            double netoOrig = Convert.ToDouble(fa[0]["monto_neto"]);
            double totalOrig = Convert.ToDouble(fa[0]["total"]);
            double adeudado = Convert.ToDouble(fa[0]["adeudado"]);

            // The full-cancellation test compares net amounts. Only when the invoice net is 0 does
            // it compare totals instead. For example, an invoice net of 100000 with a credit note
            // net of 100000 or more becomes ANULADO.
            bool total = (Math.Abs(netoOrig) > 0 ? Math.Abs(netoNc) >= Math.Abs(netoOrig) : Math.Abs(totalNc) >= Math.Abs(totalOrig));
            if (total)
            {
                Db.Execute(cn, "UPDATE compras_factura SET pago = 'ANULADO', adeudado = 0 WHERE id = $id", ("$id", facturaId));
                return;
            }
            // A partial note lowers the balance by the note's total, floored at 0. For example,
            // 50000 owed less a 20000 note leaves 30000.
            double nuevoAdeudado = Math.Max(0, adeudado - totalNc);
            Db.Execute(cn, "UPDATE compras_factura SET adeudado = $a WHERE id = $id", ("$a", nuevoAdeudado), ("$id", facturaId));
            // A balance that reaches 0 marks the invoice PAGADO unless it is already ANULADO.
            if ((string)fa[0]["pago"] != "ANULADO" && nuevoAdeudado <= 0)
                Db.Execute(cn, "UPDATE compras_factura SET pago = 'PAGADO' WHERE id = $id", ("$id", facturaId));
        }
    }
}
