using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Revisión de las compras hechas en MercadoLibre.
///
/// Por cada orden se leen sus documentos tributarios (XML) y se compara cada uno con
/// lo registrado en Compras. Estados posibles de la revisión:
///   ya_esta       — el documento ya está en compras
///   falta_detalle — hay una factura «por completar» que le corresponde
///   nueva         — el documento aún no está registrado
///   ajena         — la factura no está a nombre de la empresa
///   sin_factura   — no hay nada: revisión manual
///   no_soportado / error
/// </summary>
public static class MercadoLibreRevision
{
    private const string RutMercadoLibre = "77398220-1";
    /// <summary>
    /// The date window runs from 2 days before to 12 days after the order date. Only the first 10
    /// characters of fecha are compared, so any time part is ignored.
    /// </summary>
    private const string SqlVentana =
        "julianday(substr(fecha,1,10)) BETWEEN julianday($fe) - 2 AND julianday($fe) + 12";
    // RUT normalizado para comparar.
    private static string Rut(string r) => FacturaCompraService.NormalizarRut(r);
    private static string TipoNombre(string tipo) =>
        FacturaCompraService.TipoDteMap.TryGetValue(tipo, out var n) ? n : "Tipo " + tipo;

    /// <summary>Documentos tributarios electrónicos dentro de un XML de descarga MercadoLibre.</summary>
    public sealed record Dte(string Tipo, string Folio, string Fecha, string Rut, string Razon,
        string Giro, string Receptor, double Neto, double Exento, double Iva, double Total,
        List<LineaDte> Lineas, List<string> FoliosRef);
    public sealed record LineaDte(string Descripcion, double Cantidad, double Neto, double Subtotal);

    /// <summary>Extrae cada elemento «Documento» del XML.</summary>
    public static List<Dte> Parsear(string xml)
    {
        var dtes = new List<Dte>();
        var dom = new XmlDocument { XmlResolver = null };
        try
        {
            using var sr = new StringReader(xml);
            using var rd = XmlReader.Create(sr, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore, XmlResolver = null
            });
            dom.Load(rd);
        }
        catch { return dtes; }

        // The search runs by local name over every element, so documents are found whatever their
        // namespace or nesting depth.
        foreach (var doc in dom.GetElementsByTagName("*").OfType<XmlElement>()
                     .Where(e => e.LocalName == "Documento"))
        {
            var folio = Inner(doc, "Encabezado/IdDoc/Folio");
            // Documents with no folio are dropped, because nothing could match them in Compras.
            if (folio.Length == 0) continue;
            var lineas = new List<LineaDte>();
            var refs = new List<string>();
            foreach (var n in doc.ChildNodes.OfType<XmlElement>())
            {
                if (n.LocalName == "Detalle")
                {
                    double q = Num(n, "QtyItem"), p = Num(n, "PrcItem");
                    var monto = Inner(n, "MontoItem");
                    var dsc = (Inner(n, "NmbItem") + (Inner(n, "DscItem") is { Length: > 0 } d ? " " + d : "")).Trim();
                    lineas.Add(new LineaDte(
                        dsc.Length > 500 ? dsc[..500] : dsc,
                        q != 0 ? q : 1, p != 0 ? p : Num(n, "MontoItem"),
                        monto.Length > 0 ? Num(n, "MontoItem") : q * p));
                }
                else if (n.LocalName == "Referencia")
                    refs.Add(Inner(n, "FolioRef"));
            }
            dtes.Add(new Dte(
                Inner(doc, "Encabezado/IdDoc/TipoDTE"),
                folio,
                Inner(doc, "Encabezado/IdDoc/FchEmis"),
                Rut(Inner(doc, "Encabezado/Emisor/RUTEmisor")),
                Inner(doc, "Encabezado/Emisor/RznSoc") is { Length: > 0 } r ? r
                    : Inner(doc, "Encabezado/Emisor/RznSocEmisor"),
                Inner(doc, "Encabezado/Emisor/GiroEmis") is { Length: > 0 } g ? g
                    : Inner(doc, "Encabezado/Emisor/GiroEmisor"),
                Rut(Inner(doc, "Encabezado/Receptor/RUTRecep")),
                Num(doc, "Encabezado/Totales/MntNeto"),
                Num(doc, "Encabezado/Totales/MntExe"),
                Num(doc, "Encabezado/Totales/IVA"),
                Num(doc, "Encabezado/Totales/MntTotal"),
                lineas, refs));
        }
        return dtes;
    }

    /// <summary>
    /// El documento que se registra en Compras: el primero de un tipo soportado cuyo
    /// receptor es la empresa (si se conoce su RUT).
    /// </summary>
    public static Dte? Principal(IEnumerable<Dte> dtes, string rutEmpresa) =>
        dtes.FirstOrDefault(d =>
            FacturaCompraService.TipoDteMap.ContainsKey(d.Tipo) &&
            (rutEmpresa.Length == 0 || d.Receptor == rutEmpresa));

    /// <summary>(id, por_completar) del documento ya registrado, o null.</summary>
    public static (long Id, bool PorCompletar)? Existente(Dte d)
    {
        using var conn = Db.Open();
        var rows = Db.Query(conn, """
            SELECT id, COALESCE(por_completar,0) AS pc FROM compras_factura
                                WHERE folio = $f AND COALESCE(borrado,0) = 0
                                  AND (tipo_doc = $t AND REPLACE(REPLACE(UPPER(rut_proveedor),'.',''),' ','') = $r)
                                ORDER BY pc DESC, id LIMIT 1
            """,
            ("$f", d.Folio), ("$t", TipoNombre(d.Tipo)), ("$r", d.Rut));
        return rows.Count == 0 ? null : (Convert.ToInt64(rows[0]["id"]), Convert.ToInt64(rows[0]["pc"]) == 1);
    }

    /// <summary>(accion, compraId): no_soportado | ajena | falta_detalle | ya_esta | nueva.</summary>
    public static (string Accion, long CompraId) Estado(Dte d, string rutEmpresa)
    {
        if (!FacturaCompraService.TipoDteMap.ContainsKey(d.Tipo))
            return ("no_soportado", 0);
        // The receiver check only applies when the company RUT is known. With an empty RUT every
        // supported document counts as the company's.
        if (rutEmpresa.Length > 0 && d.Receptor != rutEmpresa)
            return ("ajena", 0); // la factura no está a nombre de la empresa
        var ex = Existente(d);
        if (ex.HasValue)
            return (ex.Value.PorCompletar ? "falta_detalle" : "ya_esta", ex.Value.Id);
        return ("nueva", 0);
    }

    public sealed record Orden(string Fecha, double Total,
        List<(string Desc, double Cantidad, double Unitario)> Items);

    /// <summary>
    /// Factura del vendedor «por completar» cuyo monto es el de la orden y cae al lado.
    /// <paramref name="usadas"/> evita amarrar la misma a dos órdenes.
    /// </summary>
    public static (long Id, string Folio, string Emisor)? Candidata(Orden o, HashSet<long> usadas)
    {
        using var conn = Db.Open();
        var rows = Db.Query(conn, $"""
            SELECT id, folio, razon_social_prov FROM compras_factura
                                           WHERE COALESCE(por_completar,0) = 1 AND COALESCE(borrado,0) = 0 AND ABS(total - $t) <= 2
                                             AND {SqlVentana} AND tipo_doc <> $nc
                                             AND REPLACE(REPLACE(UPPER(rut_proveedor),'.',''),' ','') <> $ml
                                           ORDER BY ABS(julianday(substr(fecha,1,10)) - julianday($fe)), id
            """,
            ("$t", o.Total), ("$fe", o.Fecha), ("$nc", "Nota de Crédito Electrónica"), ("$ml", RutMercadoLibre));
        foreach (var r in rows)
        {
            long id = Convert.ToInt64(r["id"]);
            // Add fails for an id that is already in the set, so the next candidate by date is
            // tried. The set is shared across every order in one run, so one invoice can be tied
            // to one order only.
            if (!usadas.Add(id)) continue; // ya la usó otra orden
            return (id, Convert.ToString(r["folio"]) ?? "", Convert.ToString(r["razon_social_prov"]) ?? "");
        }
        return null;
    }

    /// <summary>
    /// Orden ya registrada: factura completa con el monto de la orden y dentro de la
    /// ventana de fechas. La orden queda contada sin nada nuevo en Compras.
    /// </summary>
    public static (long Id, string Folio, string Emisor, int Lineas)? YaEstaPorMonto(Orden o)
    {
        using var conn = Db.Open();
        // Solo las que no están «por completar»: esas las amarra Candidata.
        var rows = Db.Query(conn, $"""
            SELECT f.id, f.folio, f.razon_social_prov,
                                       (SELECT COUNT(*) FROM compras_factura_detalle d WHERE d.compra_id = f.id) AS lineas
                                  FROM compras_factura f
                                 WHERE COALESCE(f.por_completar,0) = 0 AND COALESCE(f.borrado,0) = 0 AND ABS(f.total - $t) <= 2
                                   AND REPLACE(REPLACE(UPPER(f.rut_proveedor),'.',''),' ','') <> $ml
                                   AND julianday(substr(f.fecha,1,10)) BETWEEN julianday($fe) - 2 AND julianday($fe) + 12
                                   AND f.tipo_doc <> $nc
                                 ORDER BY ABS(julianday(substr(f.fecha,1,10)) - julianday($fe)) LIMIT 1
            """,
            ("$t", o.Total), ("$fe", o.Fecha), ("$nc", "Nota de Crédito Electrónica"), ("$ml", RutMercadoLibre));
        return rows.Count == 0 ? null
            : (Convert.ToInt64(rows[0]["id"]),
               Convert.ToString(rows[0]["folio"]) ?? "",
               Convert.ToString(rows[0]["razon_social_prov"]) ?? "",
               Convert.ToInt32(rows[0]["lineas"]));
    }

    /// <summary>
    /// Compone el detalle a partir de los ítems de la orden, repartiendo el
    /// neto + extras en proporción a lo facturado y cerrando los redondeos en
    /// la última línea, para que sume lo registrado.
    /// </summary>
    public static List<LineaDte> LineasDeOrden(Orden o, double neto, double extras, double total)
    {
        var items = o.Items.Select(i => (i.Desc, i.Cantidad, Sub: i.Cantidad * i.Unitario)).ToList();
        double suma = items.Sum(l => l.Sub);
        // Envío cobrado aparte: queda como línea propia.
        if (total - suma > 1)
        {
            // A gap of more than 1 between the order total and the item sum is taken as shipping
            // and gets its own line. After that the proportional split also covers it, and smaller
            // gaps count as rounding.
            items.Add(("Envío", 1, total - suma));
            suma = total;
        }
        double objetivo = neto + extras;
        // If the invoice has no neto or extras recorded, the total is split instead, so the lines
        // never all come out as zero.
        if (objetivo <= 0) objetivo = total;
        // If the item sum is zero the factor is 0, so every line but the last gets 0 and the last
        // one takes the whole target.
        double factor = suma > 0 ? objetivo / suma : 0;

        var lineas = new List<LineaDte>();
        double asignado = 0;
        for (int i = 0; i < items.Count; i++)
        {
            // The last line takes whatever is left of the target instead of its own scaled amount,
            // so rounding differences end there and the lines add up exactly to neto + extras. For
            // example, a target of 100 split over three equal items gives 33, 33 and 34.
            double sub = i == items.Count - 1 ? Math.Round(objetivo - asignado) : Math.Round(items[i].Sub * factor);
            asignado += sub;
            // The unit price is worked out from the rounded subtotal, so unit price times quantity
            // can be off by a few cents. The subtotal is the value that must add up. A zero
            // quantity would divide by zero here.
            lineas.Add(new LineaDte(items[i].Desc, items[i].Cantidad, Math.Round(sub / items[i].Cantidad, 2), sub));
        }
        return lineas;
    }

    /// <summary>
    /// Reemplaza el detalle de una compra por completar, pone la razón social/giro
    /// si vienen, la deja completa y guarda la nota.
    /// </summary>
    public static void Completar(long compraId, IEnumerable<LineaDte> lineas, string nota,
        string razon = "", string giro = "")
    {
        using var conn = Db.Open();
        // The delete, the inserts and the update are applied together or not at all. If one fails,
        // the purchase keeps its old detail and stays pending.
        using var tx = conn.BeginTransaction();
        Db.Execute(conn, "DELETE FROM compras_factura_detalle WHERE compra_id = $c", ("$c", compraId));
        foreach (var l in lineas)
            Db.Execute(conn, """
                INSERT INTO compras_factura_detalle (compra_id, descripcion, cantidad, neto, subtotal)
                                VALUES ($c, $d, $q, $n, $s)
                """,
                ("$c", compraId), ("$d", l.Descripcion), ("$q", l.Cantidad), ("$n", l.Neto), ("$s", l.Subtotal));
        Db.Execute(conn, """
            UPDATE compras_factura
                            SET razon_social_prov = CASE WHEN $rz <> '' THEN $rz ELSE razon_social_prov END,
                                giro_prov = CASE WHEN $gi <> '' THEN $gi ELSE giro_prov END,
                                por_completar = 0, is_manual = 0, nota = $nota
                          WHERE id = $c
            """,
            ("$rz", razon.Length > 255 ? razon[..255] : razon),
            ("$gi", giro.Length > 255 ? giro[..255] : giro),
            ("$nota", nota), ("$c", compraId));
        tx.Commit();
    }

    public sealed record Revision(string Id, string Estado, long CompraId, string Origen,
        string TipoNombre, string Folio, string Emisor, int Lineas, string Mensaje = "");

    /// <summary>
    /// Lee los documentos de cada orden, los parsea y resuelve su estado. No escribe
    /// en la base: para ver qué pasará antes de traerlo.
    /// </summary>
    public static async Task<List<Revision>> RevisarAsync(IEnumerable<(string Id, string PackId)> ordenes)
    {
        var rutEmpresa = PrivoRix.Services.CompraSiiService.RutEmpresa();
        var usadas = new HashSet<long>();
        var res = new List<Revision>();
        foreach (var (id, packId) in ordenes)
        {
            try
            {
                var (origen, xmls) = await MercadoLibreCompras.DocumentosAsync(id, packId);
                var todos = xmls.SelectMany(Parsear).ToList();
                var principal = Principal(todos, rutEmpresa);
                if (principal != null)
                {
                    var (accion, compraId) = Estado(principal, rutEmpresa);
                    res.Add(new Revision(id, accion, compraId, origen,
                        TipoNombre(principal.Tipo), principal.Folio, principal.Razon, principal.Lineas.Count));
                }
                else if (todos.Count > 0)
                    res.Add(new Revision(id, "ajena", 0, origen, "", "", "", 0));
                else
                {
                    // Sin factura: ¿la orden ya existe en Compras?
                    var orden = await MercadoLibreCompras.OrdenAsync(id);
                    // Candidata runs before YaEstaPorMonto so that a pending invoice is claimed
                    // first. Evaluating it also records its id in usadas, even though this pass
                    // writes nothing to the database.
                    if (orden != null && Candidata(orden, usadas) is var c && c.HasValue)
                        res.Add(new Revision(id, "falta_detalle", c.Value.Id, "productos",
                            "Factura del vendedor", c.Value.Folio, c.Value.Emisor, orden.Items.Count));
                    else if (orden != null && YaEstaPorMonto(orden) is var y && y.HasValue)
                        res.Add(new Revision(id, "ya_esta", y.Value.Id, "monto",
                            "En Compras:", y.Value.Folio, y.Value.Emisor, y.Value.Lineas));
                    else
                        res.Add(new Revision(id, "sin_factura", 0, origen, "", "", "", 0));
                }
            }
            catch (Exception ex) { res.Add(new Revision(id, "error", 0, "", "", "", "", 0, ex.Message)); }
        }
        return res;
    }

    // ------------------------------------------------------------------
    // 2) Traerlas de verdad: importar o completar las facturas de cada
    //    orden. Las órdenes ya traídas se anotan en Prefs.
    // ------------------------------------------------------------------

    private const string ClaveHechas = "ml_ordenes_hechas";

    /// <summary>Órdenes que ya se trajeron con el botón «Traer».</summary>
    public static HashSet<string> OrdenesHechas() =>
        Prefs.GetTexto(ClaveHechas, "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();

    public static void AnotarHechas(IEnumerable<string> ids)
    {
        var lista = Prefs.GetTexto(ClaveHechas, "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var set = lista.ToHashSet();
        // Empty ids and duplicates are skipped, so the stored list never holds the same order
        // twice.
        foreach (var id in ids.Where(i => i.Length > 0))
            if (set.Add(id)) lista.Add(id);
        // Only the latest 5000 ids are kept, in insertion order. Older ones drop off and can be
        // brought in again, where Estado or the importer then reports them as already present.
        Prefs.SetTexto(ClaveHechas, string.Join(",", lista.TakeLast(5000)));
    }

    /// <summary>
    /// Trae los documentos de cada orden: cuando hay XML registra su factura (reusa
    /// <see cref="FacturaCompraService.ImportarContenido"/>) o completa la que estaba
    /// «por completar»; cuando no hay XML completa una factura «por completar» del
    /// mismo monto con el detalle de la orden.
    /// </summary>
    public static async Task<List<Traida>> TraerAsync(IEnumerable<(string Id, string PackId)> ordenes,
        Action<int, int>? progreso = null)
    {
        var rutEmpresa = PrivoRix.Services.CompraSiiService.RutEmpresa();
        var usadas = new HashSet<long>();
        var res = new List<Traida>();
        var lista = ordenes.ToList();
        int hecho = 0;
        foreach (var (id, packId) in lista)
        {
            progreso?.Invoke(hecho++, lista.Count);
            try
            {
                var (origen, xmls) = await MercadoLibreCompras.DocumentosAsync(id, packId);
                var todos = xmls.SelectMany(Parsear).ToList();
                var dtes = todos
                    .Where(d => FacturaCompraService.TipoDteMap.ContainsKey(d.Tipo) &&
                                (rutEmpresa.Length == 0 || d.Receptor == rutEmpresa))
                    .ToList();
                if (dtes.Count == 0)
                {
                    // Solo cuando no hay ningún XML se busca la factura «por completar» de la orden.
                    var orden = todos.Count > 0 ? null : await MercadoLibreCompras.OrdenAsync(id);
                    if (orden != null && Candidata(orden, usadas) is var c && c.HasValue)
                    {
                        // El vendedor no subió el XML: se completa el detalle con los productos de la orden.
                        using var conn = Db.Open();
                        var fac = Db.Query(conn,
                                "SELECT monto_neto, COALESCE(extras,0) AS extras, total FROM compras_factura WHERE id = $c",
                                ("$c", c.Value.Id))[0];
                        var lineas = LineasDeOrden(orden,
                            Convert.ToDouble(fac["monto_neto"]), Convert.ToDouble(fac["extras"]), Convert.ToDouble(fac["total"]));
                        // The connection is closed before Completar opens its own connection and
                        // transaction, so no read connection is left open during the write.
                        conn.Close();
                        Completar(c.Value.Id, lineas,
                            "Detalle tomado de la compra " + id + " de MercadoLibre (el vendedor no subió el XML de la factura; revisa que corresponda).");
                        res.Add(new Traida(id, "completada", c.Value.Folio, ""));
                    }
                    else
                        res.Add(new Traida(id,
                            todos.Count > 0 ? "ajena" : "sin_factura",
                            "", todos.Count > 0 ? "La factura no está a nombre de la empresa." : "No hay XML de la factura ni una factura «Falta detalle» del mismo monto."));
                    continue;
                }
                var acciones = new List<(string A, string F)>();
                foreach (var d in dtes)
                {
                    var (accion, compraId) = Estado(d, rutEmpresa);
                    if (accion == "ya_esta") { acciones.Add(("ya_esta", d.Folio)); continue; }
                    string nota = origen == "ml"
                        ? "Factura traída de MercadoLibre (compra " + id + ")."
                        : "Factura subida por el vendedor a la compra " + id + " de MercadoLibre.";
                    if (accion == "falta_detalle")
                    {
                        Completar(compraId, d.Lineas, nota + " Detalle completado automáticamente.", d.Razon, d.Giro);
                        acciones.Add(("completada", d.Folio));
                    }
                    else
                    {
                        // El XML crudo de este documento para el importador.
                        var xml = xmls.FirstOrDefault(x => Parsear(x).Any(p => p.Folio == d.Folio && p.Tipo == d.Tipo)) ?? "";
                        var r = FacturaCompraService.ImportarContenido("ml-" + id + ".xml", xml);
                        acciones.Add((r.Importados > 0 ? "importada" : r.Duplicados > 0 ? "ya_esta" : "error", d.Folio));
                        // The note is only written where it is still empty, so notes already on
                        // existing rows are kept.
                        if (r.Importados > 0) // Solo si esta corrida lo importó: no tocar lo registrado de antes.
                            using (var conn = Db.Open()) // Anotar de dónde salió.
                                Db.Execute(conn,
                                    "UPDATE compras_factura SET nota = $n WHERE folio = $f AND tipo_doc = $t AND rut_proveedor = $r AND nota = ''",
                                    ("$n", nota), ("$f", d.Folio), ("$t", TipoNombre(d.Tipo)), ("$r", d.Rut));
                    }
                }
                // El peor resultado gana lo que se muestra.
                int peor(string s) => s switch { "error" => 0, "importada" => 1, "completada" => 2, "ya_esta" => 3, _ => 9 };
                var primero = acciones.OrderBy(a => peor(a.A)).First();
                res.Add(new Traida(id, primero.A, primero.F,
                    primero.A == "error" ? "No se pudo guardar en Compras." : acciones.Count > 1 ? $"{acciones.Count} documentos en esta compra." : ""));
            }
            catch (Exception ex) { res.Add(new Traida(id, "error", "", ex.Message)); }
        }
        return res;
    }

    public sealed record Traida(string Id, string Accion, string Folio, string Mensaje);

    internal static XmlElement? Nodo(XmlNode n, string ruta)
    {
        foreach (var parte in ruta.Split('/'))
            if ((n = n?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == parte)!) == null)
                return null;
        return n as XmlElement;
    }
    internal static string Inner(XmlNode n, string ruta) => (Nodo(n, ruta)?.InnerText ?? "").Trim();
    /// <summary>
    /// Numbers are read in invariant culture, and a missing or unreadable value becomes 0.
    /// </summary>
    internal static double Num(XmlNode n, string ruta) => double.TryParse(Inner(n, ruta),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
