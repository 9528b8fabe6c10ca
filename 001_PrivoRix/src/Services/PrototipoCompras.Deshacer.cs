using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Servicio y reglas del prototipo de compras: leer la factura del proveedor (XML o PDF del SII),
/// deshacer lo que se ingresó y limpiar el prototipo para volver a probar.
/// </summary>
public static partial class PrototipoCompras
{
    /// <summary>
    /// Deshacer una factura que ya se ingresó. Si la importación quedó ligada a una compra, se
    /// restaura el estado pago/adeudado de la factura de referencia, se revierte la conciliación
    /// de sus líneas, el costo y el costo promedio vuelven a los de antes sólo si todavía son
    /// exactamente los que esta importación dejó, la compra que creó se marca borrada y cada
    /// producto queda en la bitácora como DESHECHA. Si no, se devuelve el stock: en modo directo
    /// con su movimiento de kardex, en el prototipo restándolo de proto_productos. El precio de
    /// venta no se toca.
    /// </summary>
    public static int DeshacerImportacion(long importacionId, string usuario = "")
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        var imp = Db.Query(cn, "SELECT * FROM proto_importaciones WHERE id = $i",
                ("$i", importacionId)).FirstOrDefault()
            ?? throw new InvalidOperationException("Esa importación ya no existe.");
        // This check and the row read share the transaction, so an undo that fails partway leaves
        // nothing applied.
        if (Convert.ToString(imp["estado"]) == "DESHECHA")
            throw new InvalidOperationException("Esa importación ya estaba deshecha.");
        long compraId = imp["compra_id"] is null or DBNull ? 0 : Convert.ToInt64(imp["compra_id"]);
        var lineas = Db.Query(cn,
            "SELECT producto_id, cantidad, costo, det_id, calce FROM proto_importacion_lineas WHERE importacion_id = $i",
            ("$i", importacionId));

        if (compraId > 0)
        {
            string lote = Convert.ToString(imp["lote"]) ?? "";
            var bit = Db.Query(cn, "SELECT * FROM compras_importacion_bitacora WHERE lote = $l AND "
                + "accion IN ('INGRESO', 'NUEVO', 'NOTA_CREDITO') ORDER BY id", ("$l", lote));
            // The state of each product is captured before anything is reverted, so the DESHECHA
            // log row can record both the state before undoing and the state after it.
            var despues = bit.Select(r => Convert.ToInt64(r["producto_id"])).Distinct()
                .ToDictionary(p => p, p => FotoProducto(cn, p));
            // These are only the lines that were matched to a product with an action that changed
            // it. The conciliation is reverted for these lines alone.
            var dets = Db.Query(cn, "SELECT det_id FROM proto_importacion_lineas WHERE importacion_id = $i "
                + "AND producto_id > 0 AND calce IN ('INGRESO', 'NUEVO', 'NOTA_CREDITO')",
                ("$i", importacionId)).Select(r => Convert.ToInt64(r["det_id"])).ToList();

            // 1. Estado pago/adeudado de la factura de referencia: se restaura el que quedó
            //    guardado en la importación, no se recalcula acá.
            if (imp["compra_ref_id"] is not null and not DBNull)
            {
                Db.Execute(cn,
                    "UPDATE compras_factura SET pago = $p, adeudado = $a WHERE id = $id",
                    ("$p", Convert.ToString(imp["ref_pago"])),
                    ("$a", Convert.ToDouble(imp["ref_adeudado"])),
                    ("$id", Convert.ToInt64(imp["compra_ref_id"])));
            }

            // 2. Conciliación antes que el costo, mientras el producto todavía tiene los valores
            //    que le dejó esta importación.
            if (dets.Count > 0) ConciliacionService.RevertirEn(cn, dets, false);

            // 3. Costo y promedio de cada producto cuyo primer movimiento fue INGRESO, en orden de
            //    id de la bitácora: vuelven a los de antes del primero sólo si todavía son los que
            //    dejó el último.
            foreach (var g in bit.GroupBy(r => Convert.ToInt64(r["producto_id"])))
            {
                // The rows are ordered by log id, so the first row holds the values from before
                // this lot and the last row holds the values this lot left.
                var primero = g.First();
                // A product whose first action was NUEVO or NOTA_CREDITO keeps its cost, because
                // no earlier cost was taken from it.
                if (Convert.ToString(primero["accion"]) != "INGRESO") continue;
                var ultimo = g.Last();
                // A product's costo and costo_promedio are restored only if each still matches,
                // within 0.001, what the last log row for the product left. Example: last
                // costo_despues 1200 and current costo 1200.0004 gives back costo_antes, while a
                // current costo of 1250 means a later change happened, so it is left as is.
                Db.Execute(cn, "UPDATE productos SET costo = CASE WHEN ABS(IFNULL(costo, 0) - $kd) "
                    + "< 0.001 THEN $ka ELSE costo END,\n"
                    + "costo_promedio = CASE WHEN ABS(IFNULL(costo_promedio, 0) - $pd) < 0.001 "
                    + "THEN $pa ELSE costo_promedio END,\n"
                    + "updated_at = datetime('now','localtime') WHERE id = $id",
                    ("$kd", Convert.ToDouble(ultimo["costo_despues"])),
                    ("$ka", Convert.ToDouble(primero["costo_antes"])),
                    ("$pd", Convert.ToDouble(ultimo["promedio_despues"])),
                    ("$pa", Convert.ToDouble(primero["promedio_antes"])),
                    ("$id", g.Key));
                // Packs that contain this product are recalculated after its cost changes, so
                // their derived cost does not keep the undone value.
                CompraService.RecalcularPacksConComponente(cn, g.Key);
            }

            // 4. Borrado lógico de la compra, si la creó esta importación.
            if (Convert.ToInt64(imp["compra_creada"]) == 1)
                Db.Execute(cn, "UPDATE compras_factura SET borrado = 1 WHERE id = $id",
                    ("$id", compraId));

            // 5. Bitácora: deja por escrito cada producto que volvió a su estado anterior.
            foreach (var r in bit)
            {
                long pid = Convert.ToInt64(r["producto_id"]);
                EscribirBitacora(cn, lote, compraId, pid, "DESHECHA", usuario,
                    Convert.ToString(r["archivo"]) ?? "", Convert.ToString(r["proveedor_rut"]) ?? "",
                    Convert.ToString(r["proveedor_nombre"]) ?? "", Convert.ToString(r["tipo_doc"]) ?? "",
                    Convert.ToString(r["folio"]) ?? "", Convert.ToString(r["fecha_documento"]) ?? "",
                    Convert.ToString(r["descripcion"]) ?? "", Convert.ToString(r["codigo_proveedor"]) ?? "",
                    Convert.ToString(r["producto_nombre"]) ?? "",
                    "Deshecha por " + (usuario.Length > 0 ? usuario : "el sistema"),
                    Convert.ToDouble(r["cantidad"]), Convert.ToDouble(r["costo"]),
                    despues[pid], FotoProducto(cn, pid));
            }
        }
        else
        {
            bool directo = ModoDirecto();
            foreach (var r in lineas)
            {
                long pid = Convert.ToInt64(r["producto_id"]);
                double cant = Convert.ToDouble(r["cantidad"]);
                if (directo)
                {
                    // Lines with no product, and lines that never added stock, are not undone.
                    if (pid <= 0 || Convert.ToString(r["calce"]) is "SERVICIO" or "YA_EN_COMPRAS")
                        continue;
                    // The branch is taken from the latest COMPRA movement for this product and
                    // import. If there is none, the session branch is used, and failing that the
                    // lowest sucursales id.
                    long sid = Db.Scalar<long>(cn,
                        "SELECT sucursal_id FROM inventario_movimientos WHERE producto_id = $p AND doc_ref_tipo = 'COMPRA'\n                                                     AND doc_ref_id = $i ORDER BY id DESC LIMIT 1",
                        ("$p", pid), ("$i", importacionId));
                    if (sid <= 0) sid = Session.SucursalId > 0
                        ? Session.SucursalId
                        : Db.Scalar<long>(cn, "SELECT MIN(id) FROM sucursales");
                    // Stock is subtracted even when it goes below zero. The kardex row records the
                    // quantity as an outflow at the cost of the line.
                    ViewModels.InvComun.SumarStock(cn, pid, sid, -cant);
                    ViewModels.InvComun.Kardex(cn, pid, sid,
                        $"Deshace compra factura N° {imp["folio"]} · {imp["proveedor_nombre"]}".Trim(),
                        "COMPRA_DESHECHA", importacionId, 0, cant, Convert.ToDouble(r["costo"]));
                }
                else
                    Db.Execute(cn, "UPDATE proto_productos SET stock = stock - $q, "
                        + "updated_at = datetime('now','localtime') WHERE id = $p",
                        ("$q", cant), ("$p", pid));
            }
        }
        // The import is marked DESHECHA in the same transaction, so a second call fails on the
        // estado check at the top.
        Db.Execute(cn, "UPDATE proto_importaciones SET estado = 'DESHECHA', "
            + "deshecha_en = datetime('now','localtime'), deshecha_por = $u WHERE id = $id",
            ("$u", usuario), ("$id", importacionId));
        tx.Commit();
        // The count is of all lines of the import, including lines that were never matched to a
        // product.
        return lineas.Count;
    }

    /// <summary>
    /// Aviso de lo que se limpió: en modo directo es importante porque el stock vuelve atrás.
    /// Se devuelve aparte de Vaciar para no mezclarlo con los otros retornos.
    /// </summary>
    public static string? AvisoLimpiar { get; private set; }

    /// <summary>
    /// Deja el estado parecido a como estaba antes de este trabajo, para hacer pruebas desde cero.
    /// Devuelve cuántos códigos de proveedor aprendidos se dieron de baja. En modo directo cada
    /// ingreso se DESHACE (vuelve el stock, con su movimiento) en vez de vaciar nada.
    /// </summary>
    public static int Vaciar()
    {
        // With real intake nothing is cleared. Each invoice has to be undone on its own.
        if (IngresoReal())
        {
            AvisoLimpiar = "Con el ingreso real no se limpia: deshaz cada factura en Importaciones.";
            return 0;
        }
        if (ModoDirecto())
        {
            // Limpiar = deshacer cada importación, que devuelve el stock con su movimiento.
            var ids = Importaciones().Where(i => i.Activa).Select(i => i.Id).ToList();
            // Each undo opens its own connection and transaction. If one fails, the exception
            // stops the loop, and the undos already done stay committed.
            foreach (var id in ids) DeshacerImportacion(id, Session.Usuario ?? "");
            // AvisoLimpiar is set only after every undo has succeeded.
            AvisoLimpiar = ids.Count == 0
                ? "No había compras ingresadas."
                : $"Se deshicieron {ids.Count} compra(s): el stock volvió atrás (queda en el historial de movimientos).";
            return 0;
        }
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // Primero se dan de baja los códigos de proveedor que aprendió el prototipo.
        int n = Db.Execute(cn, "UPDATE productos_codigos_proveedor SET borrado = 1, updated_at = datetime('now','localtime')" +
            " WHERE id IN (SELECT codigo_id FROM proto_codigos_aprendidos) AND IFNULL(borrado, 0) = 0");
        // Errors from these two statements are swallowed, so a missing table or column does not
        // stop the cleanup.
        try
        {
            Db.Execute(cn, "UPDATE productos_codigos_proveedor SET descripcion = '', updated_at = datetime('now','localtime') WHERE IFNULL(descripcion, '') <> ''");
            Db.Execute(cn, "DELETE FROM compras_abreviaturas");
        }
        catch { }
        // The previous brands are read before proto_marcas is emptied, because they are needed to
        // restore the providers afterwards.
        var marcasAntes = Db.Query(cn, "SELECT rut, nombre, antes FROM proto_marcas");
        AvisoLimpiar = null;
        // The order of the tables is kept: lines are deleted before their imports.
        foreach (var t in new[] { "proto_importacion_lineas", "proto_importaciones",
                                  "proto_codigos_proveedor", "proto_codigos_aprendidos",
                                  "proto_marcas", "proto_productos" })
            Db.Execute(cn, $"DELETE FROM {t}");
        // Provider brands are restored after the commit, outside the transaction. A failure there
        // leaves the tables already emptied.
        tx.Commit();
        // Cada proveedor marcado por el prototipo vuelve a la marca que tenía antes.
        foreach (var m in marcasAntes)
        {
            // A null antes passes null, so the provider goes back to having no brand set.
            EmparejadorCompras.MarcarProveedor(Convert.ToString(m["rut"]) ?? "",
                Convert.ToString(m["nombre"]) ?? "",
                m["antes"] is null or DBNull ? null : Convert.ToInt64(m["antes"]) == 1);
        }
        return n;
    }

    /// <summary>Tipo de documento acortado (NCE, NDE, GDE, FCE, FEE o FE); si no se reconoce,
    /// queda como viene.</summary>
    public static string TipoCorto(string tipo)
    {
        // The order of checks matters. A credit note that mentions FACTURA must return NCE before
        // the FACTURA test, and a purchase invoice (FCE) must be caught before the generic FE.
        string t = Norm(tipo);
        if (t.Contains("NOTA DE CREDITO")) return "NCE";
        if (t.Contains("NOTA DE DEBITO")) return "NDE";
        if (t.Contains("GUIA")) return "GDE";
        if (t.Contains("COMPRA")) return "FCE";
        if (t.Contains("EXENTA") || t.Contains("NO AFECTA")) return "FEE";
        if (t.Contains("FACTURA")) return "FE";
        return tipo;
    }

    /// <summary>
    /// Lee un archivo PDF o XML y devuelve las facturas del proveedor que contiene: un XML del
    /// SII puede traer varios DTE, y cada uno sale como una factura aparte.
    /// </summary>
    public static List<FacturaArchivo> LeerArchivo(string ruta, List<string> avisos)
    {
        string nombre = Path.GetFileName(ruta);
        var lista = new List<FacturaArchivo>();
        try
        {
            byte[] bytes = File.ReadAllBytes(ruta);
            // Only the .pdf extension decides the format. Any other file is attempted as XML.
            if (nombre.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                LeerPdf(bytes, nombre, lista, avisos);
            else
                LeerXml(bytes, nombre, lista, avisos);
        }
        catch (Exception ex)
        {
            // Any read or parse error becomes a warning for the file. Documents already added
            // before the error stay in the returned list.
            avisos.Add(nombre + ": no se pudo leer (" + ex.Message + ").");
        }
        return lista;
    }

    private static void LeerXml(byte[] bytes, string nombre, List<FacturaArchivo> lista, List<string> avisos)
    {
        // The code-pages provider is registered before loading, so XML declared in encodings such
        // as ISO-8859-1 can be read.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        XDocument xd;
        using (var ms = new MemoryStream(bytes))
        using (var rd = System.Xml.XmlReader.Create(ms, new System.Xml.XmlReaderSettings
               { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null }))
            xd = XDocument.Load(rd);
        // The match is on LocalName alone, so DTE elements are found whatever their namespace and
        // however deep they sit inside an envelope.
        var dtes = xd.Descendants().Where(e => e.Name.LocalName == "DTE").ToList();
        if (dtes.Count == 0)
        {
            avisos.Add(nombre + ": no es un XML de factura del SII (no tiene <DTE>).");
            return;
        }
        // With the test company the receiver RUT is not checked.
        string rutEmpresa = EmpresaDePruebas() ? "" : RutLimpio(CompraSiiService.RutEmpresa());
        foreach (var dte in dtes)
        {
            var doc = El(dte, "Documento");
            var enc = El(doc, "Encabezado");
            string tipo = ElT(enc, "IdDoc", "TipoDTE");
            string fol = ElT(enc, "IdDoc", "Folio");
            if (rutEmpresa.Length > 0 && RutLimpio(ElT(enc, "Receptor", "RUTRecep")) != rutEmpresa)
            { avisos.Add(nombre + ": el documento N° " + fol + " no es una compra de la empresa (va a otro RUT o lo emitió la empresa)."); continue; }
            // A document whose issuer and receiver are the same RUT is skipped even when the
            // receiver check above is off.
            if (RutLimpio(ElT(enc, "Emisor", "RUTEmisor")) == RutLimpio(ElT(enc, "Receptor", "RUTRecep")))
            { avisos.Add(nombre + ": el documento N° " + fol + " lo emitió la misma empresa, no es una compra."); continue; }
            // Una nota de débito nunca suma stock; una nota de crédito sólo se acepta en modo directo.
            if (tipo == "56" || (tipo == "61" && !ModoDirecto()))
            { avisos.Add(nombre + ": el documento N° " + fol + " es una nota de crédito o débito, no suma stock."); continue; }
            // Documento de referencia de una nota de crédito: a qué factura va.
            var refs = doc?.Elements().Where(e => e.Name.LocalName == "Referencia").ToList() ?? new();
            // For a credit note, the reference taken is the first one pointing to a document type
            // 33, 34, 46, 30 or 32. If there is none, the first reference is used. For any other
            // type folRef stays empty.
            string folRef = tipo != "61" ? "" : ElT(refs.FirstOrDefault(r => { string t = ElT(r, "TpoDocRef"); return t == "33" || t == "34" || t == "46" || t == "30" || t == "32"; }) ?? refs.FirstOrDefault(), "FolioRef");
            var items = doc?.Elements().Where(e => e.Name.LocalName == "Detalle").Select(d =>
            {
                var codes = d.Elements().Where(c => c.Name.LocalName == "CdgItem")
                    .Select(c => ElT(c, "VlrCodigo")).Where(v => v.Length > 0).Distinct();
                // Distinct codes are joined with SeparadorCodigos. The result is empty when the
                // item has no CdgItem.
                string codigo = string.Join(SeparadorCodigos, codes);
                // A missing or zero quantity counts as 1, so the division below never divides by
                // zero.
                double qty = ElD(d, "QtyItem"); if (qty <= 0) qty = 1;
                double precio = ElD(d, "PrcItem");
                double totalLinea = ElD(d, "MontoItem");
                // The unit price is replaced by the line total divided by the quantity when it is
                // zero or when it differs from the total by one or more. Example: qty 3, PrcItem
                // 333 and MontoItem 1000 gives 999, which is off by 1, so the price becomes
                // 333.33.
                if (precio == 0 || (totalLinea > 0 && Math.Abs(precio * qty - totalLinea) >= 1))
                    precio = totalLinea / qty;
                return (codigo: codigo, desc: ElT(d, "NmbItem"), qty: qty, precio: precio, dsc: ElT(d, "DscItem"));
            }).ToList() ?? new();
            string tipoTxt = TiposDte.TryGetValue(tipo, out var tt) ? tt : "DTE " + tipo;
            lista.Add(new FacturaArchivo(new Documento("ARCHIVO:" + nombre + ":" + fol,
                ElT(enc, "Emisor", "RUTEmisor"), ElT(enc, "Emisor", "RznSoc"), tipoTxt, fol,
                ElT(enc, "IdDoc", "FchEmis"), ElD(enc, "Totales", "MntTotal"),
                ElT(enc, "Emisor", "GiroEmis"), ElD(enc, "Totales", "MntNeto"), ElD(enc, "Totales", "IVA"),
                folRef),
                items, nombre));
        }
    }

    private static void LeerPdf(byte[] bytes, string nombre, List<FacturaArchivo> lista, List<string> avisos)
    {
        var f = FacturaSiiParser.Leer(bytes);
        if (f.RutEmisor.Length == 0 || f.Items.Count == 0)
        { avisos.Add(nombre + ": no se reconoció como factura del SII (sin RUT del proveedor o sin detalle)."); return; }
        // Una nota de crédito en PDF no suma stock: se avisa y se salta (por XML se acepta en
        // modo directo, ver LeerXml).
        if (f.Texto.Contains("NOTA DE CR", StringComparison.OrdinalIgnoreCase))
        { avisos.Add(nombre + ": es una nota de crédito, no suma stock (se omitió)."); return; }
        // The name is looked up by cleaned RUT. If the provider is not known, the document is
        // named after its RUT.
        string nom = Proveedores().FirstOrDefault(p => p.Rut == RutLimpio(f.RutEmisor))?.Nombre ?? "";
        // A PDF has no DTE type, so it is treated as type 34 when its text says NO AFECTA and as
        // type 33 otherwise.
        string tde = f.Texto.Contains("NO AFECTA", StringComparison.OrdinalIgnoreCase) ? TiposDte["34"] : TiposDte["33"];
        lista.Add(new FacturaArchivo(new Documento("ARCHIVO:" + nombre, f.RutEmisor,
            nom.Length > 0 ? nom : "Proveedor " + f.RutEmisor, tde, f.Folio, "", 0, "", 0, 0, ""),
            f.Items.Select(i => (codigo: i.Codigo, desc: i.Descripcion, qty: i.Cantidad, precio: i.Precio, dsc: "")).ToList(), nombre));
    }

    // ---------------------------------------------------------------- parser

    public static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    private static readonly System.Text.RegularExpressions.Regex RxPackPalabra = new(
        @"\b(SIX\s*PACK|SIXPACK|MEDIA\s+DOCENA|DOCENA)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxPackN = new(
        @"\b(?:PACK|PAQUETE|PACKS|PCK|PK|CAJA|CJ|CAJON|DISPLAY|BANDEJA|BOLSA|FARDO|BULTO|BOX|MULTIPACK|TRIPACK|PROMO)\s*(?:DE|X|\*)?\s*(\d{1,3})\b(?:\s*(?:UN|UND|UNID|UNIDADES|U|PZ|PZAS|PIEZAS)\b)?",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The lookahead rejects a count followed by a size unit, so "6 UN" counts as a pack but "500
    /// ML" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxNPack = new(
        @"\b(\d{1,3})\s*(?:PACK|PACKS|PK|UN|UND|UNID|UNIDADES|U|PZ|PZAS|PIEZAS|BOT|BOTELLAS|LATAS|LATA|SOBRES|SACHET|SACHETS)\b(?!\s*(?:ML|CC|GR?|KG|LT?|CM|MM))",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxNxTamano = new(
        @"\b(\d{1,3})\s*[xX×]\s*(\d{1,4}(?:[.,]\d+)?)\s*(ML|CC|GRS?|G|KG|LTS?|L|MLS|UN|UND|UNID)\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>Pack escrito como una 'x' suelta (al inicio o tras un espacio) seguida del número:
    /// "X 24 1,5 LTS" o "x24 1LT". No cuenta si el número es un tamaño (ML, GR, LT, ...) o un
    /// decimal.</summary>
    private static readonly System.Text.RegularExpressions.Regex RxXN = new(
        @"(?:^|\s)[xX×]\s*(\d{1,3})\b(?!\s*(?:ML|CC|GRS?|G|KG|LTS?|L|CM|MM|[.,]\d))",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>Un número con medida opcional (800MM, 2.5, 40X20X20CM, ...).</summary>
    private static readonly System.Text.RegularExpressions.Regex Medida = new(
        @"^\d+([.,]\d+)?(X\d+([.,]\d+)?)*(MM|CM|MT|MTS|M|W|V|A|AH|MAH|GB|TB|MB|ML|LT|L|KG|G|GR|GRS|UN|CC|OZ|PULG|HZ|MHZ|GHZ|K)?$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// This matches a whole token of uppercase letters and digits, optionally joined by hyphens,
    /// such as "AB-12".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FormaModelo = new(
        @"^[A-Z0-9]+(-[A-Z0-9]+)+$|^[A-Z0-9]+$");

    private static readonly string[] GirosServicio = new[]
    {
        "TELECOMUNIC", "TELEFON", "TRANSPORTE", "COURIER", "CORREO", "COMBUSTIBLE", "ESTACION DE SERVICIO",
        "BANCO", "FINANCIER", "SANITARI", "AGUA POTABLE", "ELECTRICIDAD", "DISTRIBUCION DE ENERGIA",
        "SEGURO", "ARRIENDO", "ASESORIA", "PUBLICIDAD", "HOSTING", "PROCESAMIENTO DE DATOS", "SERVICIOS DE INFORMACION",
    };
    private static readonly string[] PalabrasServicio = new[]
    {
        "CARGO FIJO", "PLAN ", "INTERES", "SERVICIO", "COURIER", "ENVIO", "FLETE", "ARRIENDO", "CONSUMO",
        "MENSUALIDAD", "SUSCRIP", "HOSTING", "DOMINIO", "COMISION", "DIESEL", "PETROLEO", "GASOLINA",
        "BENCINA", "POR PAGAR", "REPOSICION", "CUOTA",
    };

    /// <summary>
    /// "Es un producto" (inventariable) es una característica del ítem, no de la empresa que lo
    /// emitió: la misma empresa puede facturar unas veces un producto y otras un servicio. La
    /// respuesta elegida para cada ítem (proveedor e índice) se recuerda mientras el programa
    /// siga abierto.
    /// </summary>
    private static readonly Dictionary<(long proveedorId, int indice), bool> _inventariableElegido = new();

    /// <summary>
    /// Document types that are not listed fall back to the text "DTE " followed by the code.
    /// </summary>
    private static readonly Dictionary<string, string> TiposDte = new()
    {
        ["33"] = "FACTURA ELECTRONICA", ["34"] = "FACTURA NO AFECTA O EXENTA ELECTRONICA",
        ["46"] = "FACTURA DE COMPRA ELECTRONICA", ["52"] = "GUIA DE DESPACHO ELECTRONICA",
        ["56"] = "NOTA DE DEBITO ELECTRONICA", ["61"] = "NOTA DE CREDITO ELECTRONICA",
    };

    internal static string ElT(XElement? e, params string[] camino)
        => (El(e, camino)?.Value ?? "").Trim();
    /// <summary>
    /// Amounts are parsed with the invariant culture, since SII XML uses a dot for decimals. Empty
    /// or bad values give 0.
    /// </summary>
    internal static double ElD(XElement? e, params string[] camino)
        => double.TryParse(ElT(e, camino), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
}
