/*
 * Lists the suppliers that invoiced the company in the last 12 months, keeps their contact data
 * and notice stamps in the proveedores table, and writes the emails asking them to send their tax
 * documents to the company's mailbox. Lista joins purchase invoices grouped by supplier RUT with
 * the supplier's record, matched by normalized RUT. GuardarContacto, MarcarAvisado and
 * MarcarRecibe find that record through IdDe, and the first two create it when missing. The
 * templates are read from config_empresa, falling back to fixed defaults, and Rellenar fills them
 * with the dictionary from DatosEmpresa plus the case data.
 */
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Los proveedores que facturaron a esta empresa en los últimos 12 meses, con el estado del aviso
/// de la casilla a la que deben mandar sus documentos tributarios. El SII sabe quién facturó a cada
/// RUT, pero no hacia dónde se manda cada documento. Se avisa una vez y se vigila hasta que llega.
/// </summary>
public static class AvisoProveedores
{
    /// <summary>
    /// A null RUT becomes an empty string before normalizing, so callers can pass null and get an
    /// empty key.
    /// </summary>
    private static string RutNormal(string r) => FacturaCompraService.NormalizarRut(r ?? "");

    /// <summary>
    /// AvisadoEn and RecibeDesde are the raw text stamps that MarcarAvisado and MarcarRecibe write,
    /// or empty when unset; TieneFicha is false when the supplier appears only in invoices.
    /// </summary>
    public sealed record Fila(string Rut, string Nombre, int Facturas, int SinDetalle, string Telefono,
        string CorreoContacto, string CorreoFacturacion, string AvisadoEn, string RecibeDesde, bool TieneFicha);

    public static List<Fila> Lista()
    {
        using var cn = Db.Open();
        // Keyed by normalized RUT; rows come in id order and only the first is kept, so among
        // duplicate records for one RUT the oldest one supplies the contact data.
        var fichas = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
        foreach (var r in Db.Query(cn, @"SELECT rut, razon_social, IFNULL(telefono,'') AS tel, IFNULL(email,'') AS em, IFNULL(correo_facturacion,'') AS cf,
                                                IFNULL(casilla_avisado_en,'') AS av, IFNULL(casilla_recibe_desde,'') AS rc
                                           FROM proveedores WHERE IFNULL(borrado,0) = 0 ORDER BY id"))
        {
            var k = RutNormal(Convert.ToString(r["rut"])!);
            // Rows whose RUT normalizes to empty are never indexed, since no invoice could match
            // them.
            if (k.Length > 0 && !fichas.ContainsKey(k)) fichas[k] = r;
        }

        var lista = new List<Fila>();
        // Groups non-deleted, non-annulled invoices from the last 12 months by RUT with dots and
        // spaces removed and upper-cased, so "76.123.456-K" and "76123456-k" count as one
        // supplier. The column sd counts invoices still flagged por_completar.
        foreach (var r in Db.Query(cn, @"SELECT rut_proveedor AS rut, MAX(IFNULL(razon_social_prov,'')) AS nom, COUNT(*) AS n,
                                                SUM(IFNULL(por_completar,0)) AS sd
                                           FROM compras_factura
                                          WHERE IFNULL(borrado,0) = 0 AND IFNULL(pago,'') <> 'ANULADO' AND fecha >= date('now','-12 months')
                                          GROUP BY REPLACE(REPLACE(UPPER(rut_proveedor),'.',''),' ','')"))
        {
            // The RUT as written on one invoice of the group is kept so it can be shown when there
            // is no supplier record.
            var rutCc = Convert.ToString(r["rut"]) ?? "";
            var rut = RutNormal(rutCc);
            // Auto-facturas (una caja del SII) y CC sin RUT (extranjeros, "66666666-6") no son proveedores.
            if (rut.Length < 3 || rut == RutNormal(CompraSiiService.RutEmpresa())) continue;
            fichas.TryGetValue(rut, out var f);
            // Reads a trimmed column from the matched record, or "" when there is none, so every
            // contact field of a Fila is empty for suppliers without a record.
            string T(string campo) => f == null ? "" : (Convert.ToString(f[campo]) ?? "").Trim();
            // Name priority is the record's razon_social, then the longest-sorting invoice name
            // from MAX, then the raw RUT.
            var nombre = f != null && T("razon_social").Length > 0 ? T("razon_social") : (Convert.ToString(r["nom"]) ?? "").Trim();
            lista.Add(new Fila(f != null ? T("rut") : rutCc, nombre.Length > 0 ? nombre : rutCc,
                Convert.ToInt32(r["n"]), Convert.ToInt32(r["sd"] ?? 0),
                T("tel"), T("em"), T("cf"), T("av"), T("rc"), f != null));
        }
        // Suppliers with the most invoices lacking detail come first, then by invoice count, then
        // by name; for example, 3 pending out of 4 ranks above 0 pending out of 20.
        return lista.OrderByDescending(x => x.SinDetalle).ThenByDescending(x => x.Facturas).ThenBy(x => x.Nombre).ToList();
    }

    /// <summary>Datos de contacto escritos a mano para el proveedor.</summary>
    public static string? GuardarContacto(string rut, string nombre, string telefono, string correo)
    {
        // Returns null on success or a message to show the user; validation runs before any
        // database access, so a rejected call writes nothing.
        telefono = (telefono ?? "").Trim();
        correo = CorreoFacturacion.Normal(correo);
        if (correo.Length > 0 && !CorreoFacturacion.Valido(correo))
            return "El correo de contacto no es válido (ej.: ventas@proveedor.cl).";
        // Only digits are counted, so "+56 9 1234 5678" has 11 and passes, while "1234-567" has 7
        // and is rejected. An empty phone is allowed.
        if (telefono.Length > 0 && telefono.Count(char.IsDigit) < 8)
            return "El WhatsApp debe tener al menos 8 números (ej.: +56 9 1234 5678).";
        using var cn = Db.Open();
        var id = IdDe(cn, rut);
        if (id == 0)
        {
            // With no record and nothing to store, nothing is inserted and the call still counts
            // as success.
            if (telefono.Length == 0 && correo.Length == 0) return null;       // no hay nada — no crear una ficha vacía
            Db.Execute(cn, @"INSERT INTO proveedores (rut, razon_social, activo, telefono, email) VALUES ($r, $n, 1, $t, $e)",
                ("$r", (rut ?? "").Trim()), ("$n", (nombre ?? "").Trim()), ("$t", telefono), ("$e", correo));
        }
        else
        {
            // Both fields are overwritten, so saving empty values clears an existing phone or
            // email.
            Db.Execute(cn, @"UPDATE proveedores SET telefono = $t, email = $e, actualizado_en = datetime('now','localtime') WHERE id = $id",
                ("$t", telefono), ("$e", correo), ("$id", id));
        }
        return null;
    }

    /// <summary>
    /// Picks the oldest non-deleted record whose RUT matches once dots and spaces are stripped and
    /// it is upper-cased; callers treat 0 as no record.
    /// </summary>
    private static long IdDe(SqliteConnection cn, string rut) => Db.Scalar<long>(cn,
        "SELECT id FROM proveedores WHERE REPLACE(REPLACE(UPPER(rut),'.',''),' ','') = $r AND IFNULL(borrado,0) = 0 ORDER BY id LIMIT 1", ("$r", RutNormal(rut)));

    /// <summary>Se mandó el mail: queda registrado cuándo se avisó.</summary>
    public static void MarcarAvisado(string rut, string nombre)
    {
        try
        {
            using var cn = Db.Open();
            // Stored to the minute with invariant culture; each new notice replaces the previous
            // stamp, so it holds the latest one.
            var cuando = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            var id = IdDe(cn, rut);
            // A supplier known only from invoices gets a record here, so later calls find it
            // through IdDe.
            if (id == 0)
                Db.Execute(cn, "INSERT INTO proveedores (rut, razon_social, activo, casilla_avisado_en) VALUES ($r, $n, 1, $h)",
                    ("$r", (rut ?? "").Trim()), ("$n", (nombre ?? "").Trim()), ("$h", cuando));
            else
                Db.Execute(cn, "UPDATE proveedores SET casilla_avisado_en = $h, actualizado_en = datetime('now','localtime') WHERE id = $id",
                    ("$h", cuando), ("$id", id));
        }
        catch (Exception ex) { Bitacora.Escribir("AvisoProveedores.MarcarAvisado", ex); }
    }

    /// <summary>Llegó una factura a la casilla — se guarda la primera fecha en que llegó.</summary>
    public static void MarcarRecibe(string rut)
    {
        try
        {
            using var cn = Db.Open();
            var id = IdDe(cn, rut);
            // Without a record nothing is stored. The WHERE clause only fills an empty value, so
            // the first arrival date is kept on later calls.
            if (id > 0)
                Db.Execute(cn, @"UPDATE proveedores SET casilla_recibe_desde = $h, actualizado_en = datetime('now','localtime')
                                  WHERE id = $id AND TRIM(IFNULL(casilla_recibe_desde,'')) = ''",
                    ("$h", DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)), ("$id", id));
        }
        catch (Exception ex) { Bitacora.Escribir("AvisoProveedores.MarcarRecibe", ex); }
    }

    /// <summary>Teléfono y correo para escribirles, de la ficha del proveedor (el SII no los trae).</summary>
    public static (string Telefono, string Correo, string Cc) Contacto(string rut)
    {
        using var cn = Db.Open();
        // Same matching rule as IdDe, so it reads the record that the other methods update.
        var r = Db.Query(cn, @"SELECT IFNULL(telefono,'') AS t, IFNULL(email,'') AS e, IFNULL(correo_facturacion,'') AS cf FROM proveedores
                                WHERE REPLACE(REPLACE(UPPER(rut),'.',''),' ','') = $r AND IFNULL(borrado,0) = 0 ORDER BY id LIMIT 1",
                ("$r", RutNormal(rut))).FirstOrDefault();
        if (r == null) return ("", "", "");
        var tel = (Convert.ToString(r["t"]) ?? "").Trim();
        // A phone with fewer than 8 digits is returned as empty, the same threshold
        // GuardarContacto enforces, so numbers too short to write to are not offered.
        return (tel.Count(char.IsDigit) >= 8 ? tel : "", (Convert.ToString(r["e"]) ?? "").Trim(), (Convert.ToString(r["cf"]) ?? "").Trim());
    }

    /// <summary>Las facturas de los últimos 12 meses que emitió ESTE proveedor a esta empresa, con cuántas
    /// líneas tiene cada una y cuántas están conciliadas.</summary>
    public static List<FacturaProveedor> FacturasDe(string rut)
    {
        using var cn = Db.Open();
        // Unlike Lista, annulled invoices are included here and carry their pago value. n counts
        // every line, and nc counts lines that are reconciled or already linked to a product.
        return Db.Query(cn, @"SELECT f.id, f.fecha, IFNULL(f.tipo_doc,'') AS tipo, IFNULL(f.folio,'') AS folio, IFNULL(f.total,0) AS total, IFNULL(f.pago,'') AS pago,
                                     IFNULL(f.por_completar,0) AS pc, IFNULL(f.nota,'') AS nota,
                                     (SELECT COUNT(*) FROM compras_factura_detalle d WHERE d.compra_id = f.id) AS n,
                                     (SELECT COUNT(*) FROM compras_factura_detalle d WHERE d.compra_id = f.id AND (d.conciliado = 1 OR d.producto_id IS NOT NULL)) AS nc
                                FROM compras_factura f
                               WHERE IFNULL(f.borrado,0) = 0 AND f.fecha >= date('now','-12 months')
                                 AND REPLACE(REPLACE(UPPER(f.rut_proveedor),'.',''),' ','') = $r
                               ORDER BY f.fecha DESC, f.id DESC", ("$r", RutNormal(rut)))
            .Select(r =>
            {
                var id = Convert.ToInt64(r["id"]);
                // La fecha de la base es ISO (2026-07-08); se muestra con el formato de Chile.
                string fecha; if (!DateTime.TryParse(Convert.ToString(r["fecha"]), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fd)) fecha = Convert.ToString(r["fecha"]) ?? ""; else fecha = fd.ToString("dd-MM-yyyy");
                return new FacturaProveedor(id, fecha, Convert.ToString(r["tipo"]) ?? "",
                    Convert.ToString(r["folio"]) ?? "", Convert.ToDouble(r["total"]), Convert.ToString(r["pago"]) ?? "",
                    Convert.ToInt64(r["pc"]) == 1, Convert.ToInt32(r["n"]), Convert.ToInt32(r["nc"]),
                    Convert.ToString(r["nota"]) ?? "");
            }).ToList();
    }

    public sealed record FacturaProveedor(long Id, string Fecha, string Documento, string Folio, double Total,
        string Pago, bool SinDetalle, int Lineas, int Conciliadas, string Nota);

    /// <summary>Los productos de una factura, con el nombre del producto del catálogo cuando se hizo el match.</summary>
    public static List<LineaFactura> LineasDe(long compraId)
    {
        using var cn = Db.Open();
        // The reconciled product takes priority over the original product_id; Producto is empty
        // when neither exists or the product row is gone.
        return Db.Query(cn, @"SELECT IFNULL(d.descripcion,'') AS des, IFNULL(d.cantidad,0) AS q, IFNULL(d.neto,0) AS n,
                                     IFNULL(p.nombre, '') AS prod
                                FROM compras_factura_detalle d
                                LEFT JOIN productos p ON p.id = IFNULL(d.producto_id_conciliado, d.producto_id)
                               WHERE d.compra_id = $c ORDER BY d.id", ("$c", compraId))
            .Select(r => new LineaFactura(Convert.ToString(r["des"]) ?? "", Convert.ToDouble(r["q"]),
                Convert.ToDouble(r["n"]), Convert.ToString(r["prod"]) ?? ""))
            .ToList();
    }

    public sealed record LineaFactura(string Descripcion, double Cantidad, double Neto, string Producto);

    // ===== PLANTILLAS ===========================================================
    // Lo que se les manda en nombre de la empresa: asunto y cuerpo guardados en config_empresa.
    // Las que no tienen nada escrito quedan las de fábrica de abajo.

    private static string Col(TipoPlantilla t, string parte) =>
        "plantilla_" + (t == TipoPlantilla.Pedido ? "pedido" : "aviso") + "_" + parte;

    /// <summary>
    /// Pedido asks again for one specific document, while Aviso is the general request to send
    /// everything to the mailbox. The braces are the placeholders that Rellenar replaces.
    /// </summary>
    public static Plantilla PorDefecto(TipoPlantilla t) => t == TipoPlantilla.Pedido
        ? new("Solicitud de reenvío de {documento} N° {folio} del {fecha}",
            "Estimado Proveedor:\n\nJunto con saludar,\n\n" +
            "Solicitamos reenviar al correo {casilla} la {documento} n° {folio} emitida el {fecha} por {monto} a nombre de {empresa}, en PDF o en XML.\n\n" +
            "Desde ahora en adelante, por favor enviar todos los DTE a esa dirección de correo.\n\n" +
            "La vemos en el registro del SII, pero no hemos recibido el documento con su detalle.\n\n" +
            "Datos Empresa:\n{empresa}\nRUT: {rut_empresa}\n\n" +
            "Para cualquier consulta o duda, por favor contactar a:\n\n" +
            "Atentamente,\n{empresa}\n{correo_empresa}\nTeléfono: {fono_empresa}")
        : new("Envío de facturas a {empresa}: {casilla}",
            "Estimado Proveedor:\n\nJunto con saludar,\n\n" +
            "Les solicitamos que, desde ahora en adelante, envíen todas las facturas y documentos tributarios electrónicos (DTE) que emitan a {empresa} al correo {casilla}, en PDF o en XML.\n\n" +
            "Datos Empresa:\n{empresa}\nRUT: {rut_empresa}\n\n" +
            "Para cualquier consulta o duda, por favor contactar a:\n\n" +
            "Atentamente,\n{empresa}\n{correo_empresa}\nTeléfono: {fono_empresa}");

    /// <summary>
    /// La plantilla guardada en config_empresa; cada parte vacía (o si no se puede leer) toma la
    /// de <see cref="PorDefecto"/>.
    /// </summary>
    public static Plantilla Leer(TipoPlantilla t)
    {
        var def = PorDefecto(t);
        try
        {
            using var cn = Db.Open();
            // Col builds the column names, for example Pedido plus "asunto" gives
            // plantilla_pedido_asunto; any type other than Pedido uses the aviso columns.
            var filas = Db.Query(cn, $"SELECT {Col(t, "asunto")} AS asunto, {Col(t, "cuerpo")} AS cuerpo FROM config_empresa WHERE id = 1");
            if (filas.Count == 0) return def;
            string asunto = Convert.ToString(filas[0]["asunto"]) ?? "";
            string cuerpo = Convert.ToString(filas[0]["cuerpo"]) ?? "";
            // Each part falls back on its own, and whitespace counts as empty; for example, a
            // saved subject with a blank body returns the saved subject with the default body.
            return new Plantilla(asunto.Trim().Length > 0 ? asunto : def.Asunto,
                                 cuerpo.Trim().Length > 0 ? cuerpo : def.Cuerpo);
        }
        catch (Exception ex)
        {
            // A read error, such as a missing column, yields the default template instead of an
            // exception.
            Bitacora.Escribir("Aviso a proveedores: leer plantilla", ex);
            return def;
        }
    }

    public static void Guardar(TipoPlantilla t, Plantilla p)
    {
        using var cn = Db.Open();
        // Line breaks are normalized to \n and both parts are trimmed; saving blank parts behaves
        // like Restaurar, because Leer then falls back to the defaults.
        Db.Execute(cn, $"UPDATE config_empresa SET {Col(t, "asunto")} = $a, {Col(t, "cuerpo")} = $c WHERE id = 1",
            ("$a", (p.Asunto ?? "").Trim()), ("$c", (p.Cuerpo ?? "").Replace("\r\n", "\n").Trim()));
    }

    public static void Restaurar(TipoPlantilla t)
    {
        using var cn = Db.Open();
        // Blank values are what Leer treats as "use the default", so this brings the defaults back
        // without copying them into the table.
        Db.Execute(cn, $"UPDATE config_empresa SET {Col(t, "asunto")} = '', {Col(t, "cuerpo")} = '' WHERE id = 1");
    }

    /// <summary>Los datos de LA EMPRESA para rellenar un mail que sale en su nombre: no tiene sentido
    /// que vengan de donde emite facturas, sino de la ficha propia.</summary>
    public static Dictionary<string, string> DatosEmpresa(string casilla)
    {
        // {casilla} is set before the read, so it survives even if the company data cannot be
        // loaded.
        var d = new Dictionary<string, string> { ["{casilla}"] = casilla };
        try
        {
            using var cn = Db.Open();
            var r = Db.Query(cn, "SELECT IFNULL(nombre,'') AS n, IFNULL(nombre_fantasia,'') AS f, IFNULL(rut,'') AS r, IFNULL(fono,'') AS t, IFNULL(email,'') AS e FROM config_empresa WHERE id = 1").FirstOrDefault();
            if (r != null)
            {
                var nom = (Convert.ToString(r["n"]) ?? "").Trim();
                // If the legal name is blank, the trade name is used instead.
                d["{empresa}"] = nom.Length > 0 ? nom : (Convert.ToString(r["f"]) ?? "").Trim();
                d["{rut_empresa}"] = CotizacionPdf.FormatearRut(Convert.ToString(r["r"]) ?? "");
                d["{fono_empresa}"] = (Convert.ToString(r["t"]) ?? "").Trim();
                d["{correo_empresa}"] = (Convert.ToString(r["e"]) ?? "").Trim();
            }
        }
        catch (Exception ex) { Bitacora.Escribir("AvisoProveedores.DatosEmpresa", ex); }
        // Keys that could not be filled are simply missing; Rellenar then replaces those
        // placeholders with empty text.
        return d;
    }

    /// <summary>Rellena una plantilla con los datos de un caso. Los campos sin dato quedan vacíos.</summary>
    public static Plantilla Rellenar(Plantilla p, IReadOnlyDictionary<string, string> datos)
    {
        // Only the placeholders listed in Campos are replaced; other brace text stays as written.
        string R(string t)
        {
            foreach (var (c, _) in Campos)
                t = t.Replace(c, datos.TryGetValue(c, out var v) ? v : "", System.StringComparison.OrdinalIgnoreCase);
            return t;
        }
        return new Plantilla(R(p.Asunto), R(p.Cuerpo));
    }

    public enum TipoPlantilla { Pedido, Aviso }

    public sealed record Plantilla(string Asunto, string Cuerpo);

    /// <summary>
    /// Each entry pairs a placeholder with its description; the same list drives the replacement
    /// loop in Rellenar.
    /// </summary>
    public static readonly (string Campo, string Desc)[] Campos =
    {
        ("{documento}", "factura, nota de crédito…"),
        ("{folio}", "N° del documento"),
        ("{fecha}", "Fecha de emisión"),
        ("{monto}", "Total"),
        ("{proveedor}", "Nombre del proveedor"),
        ("{casilla}", "Tu casilla de facturas"),
        ("{empresa}", "Nombre de tu empresa"),
        ("{rut_empresa}", "RUT de tu empresa"),
        ("{fono_empresa}", "Teléfono de tu empresa"),
        ("{correo_empresa}", "Correo de tu empresa"),
    };
}
