using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using static PrivoRix.Services.SiiBridge;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Traer las COMPRAS que el SII tiene registradas a nombre de esta empresa (el RCV —Registro de
/// Compras y Ventas—) y amarrarlas como documentos por completar de Compras y Pagos. Así la factura
/// entra sin esperar a que el proveedor nos la mande en XML.
/// </summary>
public static class CompraSiiService
{
    /// <summary>Documento que trae el SII: lo que hay en el Registro de Compras y Ventas.</summary>
    public sealed record DocumentoSii(string Codigo, bool SoloRcv, string EmisorRut, string RazonSocial,
                                      string Tipo, string Folio, string Fecha, double Monto,
                                      double Neto = 0, double Iva = 0, double Exento = 0)
    {
        public int? CodigoTipo => CompraSiiService.CodigoTipo(Tipo);
        public string Clave    => $"{CodigoTipo}|{Folio}";
    }

    public sealed record ResultadoRcv(string Clave, bool Ok, bool Duplicada, long Id, string Mensaje);

    /// <summary>Código SII de cada tipo de documento (lo que sale del XML del DTE).</summary>
    public static readonly IReadOnlyDictionary<int, string> NombreTipo = new Dictionary<int, string>
    {
        { 33, "Factura Electrónica" }, { 34, "Factura Exenta Electrónica" },
        { 46, "Factura de Compra Electrónica" }, { 52, "Guía de Despacho Electrónica" },
        { 56, "Nota de Débito Electrónica" }, { 61, "Nota de Crédito Electrónica" },
    };

    /// <summary>
    /// Mapa del nombre del RCV a tipoDte del SII.
    /// Las liquidaciones NO entran: se devuelven como null.
    /// </summary>
    public static int? CodigoTipo(string texto)
    {
        string t = (texto ?? "").ToUpperInvariant();
        // Order matters: credit and debit notes, exempt and purchase invoices must be tested
        // before the plain "FACTURA" check, and liquidations before it too, since their names also
        // contain "FACTURA".
        if (t.Contains("NOTA DE CR")) return 61;
        if (t.Contains("NOTA DE D"))  return 56;
        if (t.Contains("EXENTA") || t.Contains("NO AFECTA")) return 34;
        if (t.Contains("FACTURA DE COMPRA")) return 46;
        if (t.Contains("GUIA") || t.Contains("GUÍA")) return 52;
        if (t.Contains("LIQUIDACI")) return null;   // liquidaciones: fuera de este flujo
        if (t.Contains("FACTURA")) return 33;
        return null;
    }

    /// <summary>RUT de la empresa, sin puntos.</summary>
    public static string RutEmpresa()
    {
        using var con = Db.Open();
        return (Db.Scalar<string>(con, "SELECT rut FROM config_empresa WHERE id = 1") ?? "")
               .Trim().ToUpperInvariant().Replace(".", "");
    }

    private static string Rut(string rut) => FacturaCompraService.NormalizarRut(rut);

    /// <summary>
    /// Para cada documento del SII: ¿ya está en nuestras compras?
    ///
    /// La llave es (RUT proveedor, folio) contra nuestras compras. Como el folio y el proveedor
    /// identifican un documento, no hace falta saber el tipo para reconocer que ya lo tenemos.
    /// </summary>
    public static HashSet<string> Existentes(IEnumerable<(int tipo, string folio, string rut)> docs)
    {
        var res = new HashSet<string>();
        using var con = Db.Open();
        // At most 3000 documents are checked per call; the rest are ignored and never reported as
        // existing.
        foreach (var (tipo, folioOriginal, rutOriginal) in docs.Take(3000))
        {
            string folio = new string((folioOriginal ?? "").Where(char.IsDigit).ToArray());
            if (folio.Length == 0 || !NombreTipo.TryGetValue(tipo, out string nom)) continue;

            string rut = Rut(rutOriginal);
            // An empty normalized RUT matches nothing, so it never matches every purchase with
            // that folio.
            bool ya = Db.Scalar<long>(con, @"SELECT COUNT(*) FROM compras_factura
                                              WHERE folio = $f AND COALESCE(borrado,0) = 0
                                                AND $r <> '' AND REPLACE(REPLACE(UPPER(rut_proveedor),'.',''),' ','') = $r",
                ("$f", folio), ("$t", nom), ("$r", rut)) > 0;

            // Una nota de crédito del proveedor que se guardó como PENDIENTE también cuenta como
            // ya registrada contra este folio.
            if (!ya && tipo == 61)
                ya = Db.Scalar<long>(con, "SELECT COUNT(*) FROM notas_credito_compra_pendientes WHERE folio_nc = $f AND COALESCE(borrado,0) = 0", ("$f", folio)) > 0;

            // The key uses the digits-only folio, so callers must build DocumentoSii.Clave from a
            // folio already containing only digits for the keys to match.
            if (ya) res.Add($"{tipo}|{folio}");
        }
        return res;
    }

    /// <summary>
    /// Crea como DOCUMENTO INCOMPLETO las compras del SII que todavía no tenemos:
    ///   el SII NO entrega el detalle de los productos (qué se compró) en el Registro de Compras y
    ///   Ventas. Se crean con «por_completar» y una nota que explica lo que falta por asociar.
    /// </summary>
    public static List<ResultadoRcv> CrearSinDetalle(IEnumerable<DocumentoSii> docs)
    {
        var resultado = new List<ResultadoRcv>();
        using var con = Db.Open();
        // Without an active branch the lowest branch id is used; with no branches at all this
        // scalar yields its default value.
        long suc = Session.SucursalId > 0 ? Session.SucursalId : Db.Scalar<long>(con, "SELECT id FROM sucursales ORDER BY id LIMIT 1");

        // At most 300 documents are created per call; anything beyond is silently left out of the
        // result.
        foreach (var d in docs.Take(300))
        {
            int? tipo = d.CodigoTipo;
            string folio = new string((d.Folio ?? "").Where(char.IsDigit).ToArray());
            string rut = Rut(d.EmisorRut);
            string clave = $"{tipo}|{folio}";

            // Invalid documents are still reported, with their key, so each input produces exactly
            // one result in the same order.
            if (tipo is null || !NombreTipo.TryGetValue(tipo.Value, out string nombre)
                || folio.Length == 0 || !Regex.IsMatch(rut, @"^\d{7,8}-[\dK]$")
                || !Regex.IsMatch(d.Fecha, @"^\d{4}-\d{2}-\d{2}$"))
            { resultado.Add(new ResultadoRcv(clave, false, false, 0, "Datos incompletos del documento.")); continue; }

            // ¿Ya está registrada esta compra? (el mismo folio del mismo proveedor)
            long ya = Db.Scalar<long>(con, @"SELECT id FROM compras_factura
                                             WHERE folio = $f AND COALESCE(borrado,0) = 0
                                               AND REPLACE(REPLACE(UPPER(rut_proveedor),'.',''),' ','') = $r LIMIT 1",
                ("$f", folio), ("$t", nombre), ("$r", rut));
            // A duplicate counts as success and reports the existing id, so callers can link it
            // without creating a second row.
            if (ya > 0) { resultado.Add(new ResultadoRcv(clave, true, true, ya, "")); continue; }

            // A credit note is stored as paid with zero owed so it never adds debt; any other type
            // owes its full total.
            bool comoPagado = tipo == 61;   // una N/C no genera deuda: ya descuenta lo adeudado
            double total = Math.Round(d.Monto, 2);
            Db.Execute(con, @"
                INSERT INTO compras_factura (fecha, rut_proveedor, razon_social_prov, tipo_doc, folio, monto_neto, iva, extras, total,
                                             pago, medio_pago, adeudado, nota, sucursal_id, is_manual, por_completar)
                VALUES ($fe, $rut, $rz, $td, $fo, $n, $i, $x, $t, $pg, '', $ad, $nota, $s, 1, 1)",
                ("$fe", d.Fecha), ("$rut", rut), ("$rz", Corta(d.RazonSocial, 255)), ("$td", nombre), ("$fo", folio),
                ("$n", Math.Round(d.Neto, 2)), ("$i", Math.Round(d.Iva, 2)), ("$x", (long)Math.Round(d.Exento)),
                ("$t", total), ("$pg", comoPagado ? "PAGADO" : "DEBE"), ("$ad", comoPagado ? 0 : total),
                ("$nota", "Traída del Registro de Compras (RCV) del SII SIN DETALLE: el SII no entrega lo que se compró. Usa «Editar» para cargar los productos" + (comoPagado ? " y la factura a la que se refiere." : ".")),
                ("$s", suc));
            resultado.Add(new ResultadoRcv(clave, true, false, Db.LastInsertId(con), ""));
        }
        return resultado;
    }

    private static string Corta(string s, int max) { string t = (s ?? "").Trim(); return t.Length <= max ? t : t.Substring(0, max); }

    // ---------------- DTE armado desde el PDF oficial ----------------

    /// <summary>Un número en formato chileno ("187.132.050" → 187132050; "20,0000" → 20).</summary>
    public static double Num(string s)
    {
        // Dots are thousand separators and the comma is the decimal mark; anything unparsable
        // becomes 0, which callers treat as a missing value.
        return double.TryParse((s ?? "").Replace("$", "").Replace(" ", "").Replace(".", "")
                                           .Replace(',', '.'), System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
    }

    public sealed record LineaXml(string Codigo, string Descripcion, double Cantidad, double Precio, double Valor);

    /// <summary>
    /// Líneas del detalle del PDF listas para un DTE.
    /// Si las líneas no cuadran con los totales del PDF (el XML oficial trae más decimales que el
    /// impreso), se escala cada línea al total del PDF.
    /// </summary>
    public static List<LineaXml> Lineas(RecibidoSii rep)
    {
        double totalDoc = rep.Neto + rep.Exento;
        // Una línea del PDF puede partirse en dos renglones si la descripción no cabe: el renglón
        // siguiente queda sin cantidad ni valor pero trae texto. Se une al renglón anterior en lugar
        // de perderse.
        var prov = new List<(string codigo, string desc, double qty, double precio, double monto)>();
        foreach (var it in rep.Detalle)
        {
            string desc = Regex.Replace(it.Descripcion ?? "", @"\s+", " ").Trim();
            // El PDF a veces repite el nombre completo pegado en la línea. Se deja el nombre una
            // sola vez cuando la segunda mitad es igual a la primera.
            if (desc.Length > 3 && desc.Length % 2 == 1)
            {
                int mitad = desc.Length / 2;
                if (desc.Substring(0, mitad) == desc.Substring(mitad + 1))
                    desc = desc.Substring(0, mitad);
            }
            double monto = Num(it.Valor), qty = Num(it.Cantidad);
            // A row with no quantity and no amount is a wrapped continuation of the previous
            // description; it is only merged when a previous line exists, otherwise it falls
            // through and is kept or dropped by the next check.
            if (qty == 0 && monto == 0 && prov.Count > 0)
            { var last = prov[prov.Count - 1]; prov[prov.Count - 1] = (last.codigo, last.desc + " " + desc, last.qty, last.precio, last.monto); continue; }
            if (desc.Length == 0 && monto == 0) continue;
            // When quantity is zero the line is treated as one unit priced at its amount; when a
            // quantity exists but the printed price is zero, price is derived as amount /
            // quantity, e.g. 10000 / 4 = 2500.
            double precio = qty != 0 ? (Num(it.Precio) is var pr && pr != 0 ? pr : monto / qty) : monto;
            prov.Add((PrototipoCompras.CodigoLimpio(it.Codigo), desc, qty != 0 ? qty : 1, precio, monto));
        }

        double sumaLib = prov.Sum(l => l.monto);
        // Solo se escala en documentos afectos (con IVA), cuando la suma de las líneas se acerca
        // más al total con IVA que al neto más exento del documento.
        if (rep.Iva > 0 && Math.Abs(sumaLib - rep.Total) < Math.Abs(sumaLib - totalDoc) && Math.Abs(sumaLib - totalDoc) > prov.Count + 2 && sumaLib != 0)
        {
            // Example: lines summing 119000 against net 100000 give f = 100000 / 119000; a 59500
            // line becomes 50000. Prices keep two decimals, amounts are rounded to whole units.
            double f = totalDoc / sumaLib;
            prov = prov.Select(l => (l.codigo, l.desc, l.qty, Math.Round(l.precio * f * 100) / 100, Math.Round(l.monto * f))).ToList();
        }
        return prov.Select(l => new LineaXml(l.codigo, l.desc, l.qty, l.precio, l.monto)).ToList();
    }

    /// <summary>
    /// Every text value goes through XML escaping so names with "&amp;" or "&lt;" keep the document
    /// well formed.
    /// </summary>
    private static string X(string s) => System.Security.SecurityElement.Escape(s ?? "") ?? "";

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark regardless of the machine's locale.
    /// </summary>
    private static string N(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Arma un EnvioDTE mínimo del documento a partir de lo que leyó el SII en su PDF. Permite
    /// ver las líneas que el RCV no entrega.
    /// No es un DTE para declarar, sólo para procesar: sin TED ni CAF.
    /// </summary>
    public static string ArmarXml(DocumentoSii doc, RecibidoSii rep, string rutEmpresa)
    {
        // An unmapped type falls back to 33 so the XML always carries a type.
        int tipo = doc.CodigoTipo ?? 33;

        var det = new StringBuilder();
        int linea = 0;
        foreach (var l in Lineas(rep))
        {
            linea++;
            det.Append($"\n      <Detalle><NroLinDet>{linea}</NroLinDet>");
            if (l.Codigo.Length > 0) det.Append($"<CdgItem><TpoCodigo>INT1</TpoCodigo><VlrCodigo>{X(l.Codigo)}</VlrCodigo></CdgItem>");
            det.Append($"<NmbItem>{X(l.Descripcion)}</NmbItem><QtyItem>{N(l.Cantidad)}</QtyItem><PrcItem>{N(l.Precio)}</PrcItem><MontoItem>{N(l.Valor)}</MontoItem></Detalle>");
        }

        // Referencia: las notas de crédito/débito se ligan a su factura original.
        string referencias = "";
        if (rep.Referencias.Count > 0 && (tipo == 56 || tipo == 61))
        {
            var r = rep.Referencias[0];
            // Only the first reference is used, and it is always written as pointing to a type 33
            // invoice.
            referencias = $"<Referencia><NroLinRef>1</NroLinRef><TpoDocRef>33</TpoDocRef><FolioRef>{X(r.Folio)}</FolioRef><FchRef>{X(r.Fecha)}</FchRef><RazonRef>{X(r.Motivo)}</RazonRef></Referencia>";
        }

        // The total from the PDF wins; the RCV amount is used only when the PDF total is zero.
        double total = rep.Total != 0 ? rep.Total : doc.Monto;
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<EnvioDTE><!-- Armado por Gescom desde el PDF oficial del SII (documento recibido) -->
  <DTE><Documento>
    <Encabezado>
      <IdDoc><TipoDTE>{tipo}</TipoDTE><Folio>{X(doc.Folio)}</Folio><FchEmis>{X(doc.Fecha)}</FchEmis></IdDoc>
      <Emisor><RUTEmisor>{X(doc.EmisorRut)}</RUTEmisor><RznSoc>{X(doc.RazonSocial.Length > 0 ? doc.RazonSocial : rep.RazonSocialEmisor)}</RznSoc><GiroEmis>{X(rep.GiroEmisor)}</GiroEmis></Emisor>
      <Receptor><RUTRecep>{X(rutEmpresa)}</RUTRecep></Receptor>
      <Totales><MntNeto>{N(rep.Neto)}</MntNeto><MntExe>{N(rep.Exento)}</MntExe><IVA>{N(rep.Iva)}</IVA><MntTotal>{N(total)}</MntTotal></Totales>
    </Encabezado>{det}{referencias}
  </Documento></DTE>
</EnvioDTE>";
    }
}
