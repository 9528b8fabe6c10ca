/*
 * Builds a printable HTML receipt for cylinder guarantees and sends it to the configured printer.
 * The receipt is either the list of guarantees a client still has in custody or the record of one
 * returned guarantee. EnCustodia selects and orders the custody rows. Html reads company and
 * client data, picks the rows for the mode and assembles the page. Imprimir calls Html and turns a
 * null result or any exception into a message for the user.
 */
using System.Net;
using System.Text;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Comprobante de garantía de cilindros (custodia del dinero que el cliente deja al llevarse tubos
/// en arriendo). Es una constancia local, no un documento tributario.
/// </summary>
public static class CilindrosGarantiaImpresa
{
    /// <summary>
    /// HTML-encodes every text placed in the page; null becomes an empty string, so callers need no
    /// null checks.
    /// </summary>
    static string H(string s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>Garantías cobradas y aún en custodia de un cliente (las 'por_devolver' también),
    /// ordenadas por fecha de cobro y código.</summary>
    public static List<CilindrosService.Garantia> EnCustodia(long clienteId)
        => CilindrosService.Garantias(null, clienteId)
            .Where(g => g.Estado is "cobrada" or "por_devolver")
            .OrderBy(g => g.CobradaEn ?? g.Fecha).ThenBy(g => g.Codigo).ToList();

    /// <summary>HTML imprimible. Sin <paramref name="devueltaId"/> lista lo que el cliente tiene
    /// en custodia (comprobante de recepción, el que lleva al devolver cilindros); con él, la
    /// constancia de DEVOLUCIÓN de esa garantía puntual con firma del cliente. null si no hay.</summary>
    public static string? Html(long clienteId, long? devueltaId = null)
    {
        // Only a positive id selects return mode; null, zero or a negative id fall back to the
        // custody receipt, and Imprimir repeats this test to pick its error message.
        bool devolucion = devueltaId.HasValue && devueltaId.Value > 0;
        // In return mode only rows whose id matches and whose state is 'devuelta' are kept, so a
        // guarantee still in custody gives an empty list and the method returns null.
        var lista = devolucion ? CilindrosService.Garantias(null, clienteId).Where(g => g.Id == devueltaId && g.Estado == "devuelta").ToList()
                               : EnCustodia(clienteId);
        if (lista.Count == 0) return null;

        using var cn = Db.Open();
        // A missing company row becomes an empty dictionary, so every txt lookup yields an empty
        // string; non-string column values also read as empty.
        var emp = Db.Query(cn, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault() ?? new();
        string txt(string col) => (emp.GetValueOrDefault(col) as string ?? "").Trim();
        string empresa = txt("nombre_fantasia").Length > 0 ? txt("nombre_fantasia") : txt("nombre");
        // cli is null for an unknown client id; cliTxt then returns empty strings instead of
        // failing.
        var cli = Db.Query(cn, "SELECT razon_social, rut, direccion, comuna FROM clientes WHERE id = $id", ("$id", clienteId)).FirstOrDefault();
        static string cliTxt(Dictionary<string, object?>? c, string col) => c == null ? "" : (Convert.ToString(c[col]) ?? "").Trim();
        var logo = ImpresionDialogo.LogoEmpresa();

        string titulo = devolucion ? "Comprobante de devolución de garantía" : "Comprobante de garantía de cilindros";
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>").Append(H(titulo)).Append("</title><style>")
          .Append("@page { size: letter; margin: 18mm 16mm; } body { font-family: Helvetica, Arial, sans-serif; font-size: 11pt; color: #111; margin: 0; }")
          .Append("h1 { font-size: 16pt; margin: 14pt 0 2pt; } h2 { font-size: 11.5pt; margin: 16pt 0 5pt; } .suave { color: #555; font-size: 9.5pt; }")
          .Append("table { border-collapse: collapse; width: 100%; } td, th { padding: 5pt 8pt; text-align: left; vertical-align: top; }")
          .Append(".lista th { border-bottom: 1.5px solid #111; font-size: 10pt; } .lista td { border-bottom: 1px solid #ddd; } .n { text-align: right; }")
          .Append(".total td { border-top: 1.5px solid #111; font-weight: bold; font-size: 12pt; }")
          .Append(".firmas td { width: 50%; text-align: center; padding-top: 58pt; } .linea { border-top: 1px solid #111; margin: 0 22pt; padding-top: 4pt; }")
          .Append("</style></head><body>");

        sb.Append("<table><tr>");
        // The logo is embedded as a base64 data URI, so the page needs no external file to show
        // it.
        if (logo is { } lg) sb.Append($"<td style='width:90pt;padding:0 12pt 0 0'><img src='data:{lg.Mime};base64,{lg.Base64}' style='max-width:86pt;max-height:60pt'></td>");
        // Empty company fields are dropped before joining, e.g. with only rut and fono set the
        // line reads 'rut · fono' with no stray separators.
        sb.Append($"<td style='padding:0'><b style='font-size:13pt'>{H(empresa)}</b><br><span class='suave'>")
          .Append(H(string.Join(" · ", new[] { txt("rut"), txt("giro"), txt("direccion"), txt("fono") }.Where(x => x.Length > 0))))
          .Append($"</span></td><td class='n suave' style='padding:0;width:110pt'>{DateTime.Now:dd-MM-yyyy}</td></tr></table>");

        sb.Append($"<h1>{H(titulo)}</h1>");
        sb.Append($"<div><b>{H(cliTxt(cli, "razon_social"))}</b>{(cliTxt(cli, "rut").Length > 0 ? " · RUT " + H(cliTxt(cli, "rut")) : "")}</div><div class='suave'>{H(string.Join(", ", new[] { cliTxt(cli, "direccion"), cliTxt(cli, "comuna") }.Where(x => x.Length > 0)))}</div>");

        sb.Append(devolucion
            ? $"<p>{H(empresa)} devuelve al cliente la garantía del cilindro indicado, que fue recibido de vuelta.</p>"
            : $"<p>{H(empresa)} recibe del cliente el dinero indicado como <b>garantía</b> por los cilindros que se lleva en arriendo. La garantía no es una venta ni un pago del arriendo: queda en custodia y se devuelve cuando el cilindro vuelve.</p>");
        sb.Append("<table class='lista'><tr><th>Cilindro</th><th>Gas</th><th>").Append(devolucion ? "Devuelta el" : "Recibida el").Append("</th><th>Forma de pago</th><th class='n'>Garantía</th></tr>");
        foreach (var g in lista)
        {
            // Return mode dates each row by its return; custody mode uses the charge date and
            // falls back to the row date, the same key EnCustodia sorts by.
            var fecha = devolucion ? g.DevueltaEn : (g.CobradaEn ?? g.Fecha);
            sb.Append($"<tr><td><b>{H(g.Codigo)}</b></td><td>{H(g.Gas)}</td><td>{fecha:dd-MM-yyyy}</td><td>{H(devolucion ? g.DevueltaMedio : g.Medio)}</td><td class='n'>{H(EnvioDocumento.Pesos(g.Monto))}</td></tr>");
        }
        // The total is the sum of all listed amounts, e.g. guarantees of 20000 and 15000 print a
        // total of 35000 in the Pesos format.
        sb.Append($"<tr class='total'><td colspan='4'>{(devolucion ? "Total devuelto" : "Total en garantía")}</td><td class='n'>{H(EnvioDocumento.Pesos(lista.Sum(g => g.Monto)))}</td></tr></table>");
        // Takes the first non-empty user in list order, which in custody mode belongs to the
        // earliest charged guarantee; only the custody receipt prints it.
        var recibio = lista.Select(g => g.Usuario).FirstOrDefault(u => u.Length > 0);
        if (!devolucion && recibio != null)
            sb.Append($"<div class='suave' style='margin-top:6pt'>Recibido por {H(recibio)}.</div>");

        sb.Append("<table class='firmas'><tr>")
          .Append($"<td><div class='linea'>{H(cliTxt(cli, "razon_social"))}<br><span class='suave'>{(devolucion ? "Recibí conforme: nombre, RUT y firma" : "Nombre, RUT y firma")}</span></div></td>")
          .Append($"<td><div class='linea'>{H(empresa)}<br><span class='suave'>Firma y timbre</span></div></td></tr></table>");

        // Outside Windows the page prints itself: after load it waits for the first image (the
        // logo) to decode, ignoring decode errors, then calls print after 150 ms so the image is
        // rendered.
        if (!OperatingSystem.IsWindows())
            sb.Append("<script>window.addEventListener('load', async () => { const img = document.querySelector('img'); if (img && img.decode) { try { await img.decode(); } catch (e) {} } setTimeout(() => window.print(), 150); });</script>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>Imprime el comprobante (o constancia de devolución con
    /// <paramref name="devueltaId"/>) por la misma impresora configurada.</summary>
    public static string Imprimir(long clienteId, long? devueltaId = null)
    {
        // Exceptions while building or printing are logged and returned as a message, so callers
        // get a string rather than an exception.
        try
        {
            var html = Html(clienteId, devueltaId);
            // A null page means nothing matched; the message depends on whether a specific
            // returned guarantee was asked for.
            if (html == null)
                return devueltaId.HasValue && devueltaId.Value > 0
                    ? "Esa garantía no está devuelta."
                    : "Ese cliente no tiene garantías cobradas en custodia: primero cóbrala.";
            return ImpresionDialogo.ImprimirHtml(html, "torrenex_garantia_cilindros");
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Cilindros: imprimir comprobante de garantía", ex);
            return "No se pudo preparar la impresión: " + ex.Message;
        }
    }
}
