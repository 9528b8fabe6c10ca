/*
 * Prints the commercial rules for cylinder rental, either the general rule or one client's terms,
 * as a page with a conditions table, a per-gas price table, optional agreement notes and two
 * signature lines. Gases decides which gas types appear and computes their prices for the given
 * client or for the general rule. Html reads the company, the rule and the client from the
 * database and builds the page, using Gases for the price table. Imprimir sends that page to the
 * configured printer and turns exceptions into a message.
 */
using System.Net;
using System.Text;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Impresión de la REGLA COMERCIAL del arriendo de cilindros (hoja para firmar y entregar al
/// cliente). Son condiciones locales, no un documento tributario. La constancia lleva sus
/// DOS firmas (cliente y empresa) y el cuadro de valores por tipo de gas.
/// </summary>
public static class CilindrosReglaImpresa
{
    /// <summary>
    /// HTML-encodes text for the page, treating null as empty.
    /// </summary>
    static string H(string s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>Un gas del cuadro impreso con sus valores.</summary>
    public sealed record GasImpreso(string Gas, double Mensual, double AtrasoDia, double Llenada = 0, double Garantia = 0);

    /// <summary>Los tipos de gas que corresponde imprimir: los que tienen valores guardados para el
    /// cliente si los hay; si no, todos.</summary>
    public static List<GasImpreso> Gases(long? clienteId)
    {
        using var cn = Db.Open();
        var gases = CilindrosService.TiposGas(cn);
        // Only a positive client id narrows the list; null or zero keeps every gas type.
        if (clienteId is { } cid and > 0)
        {
            // Keeps the gas types for which the client has saved values and falls back to the full
            // list if there are none, e.g. three types with values saved for one print one row,
            // and with none saved print three.
            var dejados = gases.Where(t => !CilindrosService.ValoresGuardados(cn, cid, t.Id).Vacio).ToList();
            if (dejados.Count > 0) gases = dejados;
        }
        // Each price comes from CilindrosService using the original clienteId, including null for
        // the general rule.
        return gases.Select(t => new GasImpreso(t.Nombre, CilindrosService.PrecioMensual(cn, clienteId, t.Id),
                                                 CilindrosService.AtrasoPorDia(cn, clienteId, t.Id),
                                                 CilindrosService.ValorLlenada(cn, clienteId, t.Id),
                                                 CilindrosService.ValorGarantia(cn, clienteId, t.Id))).ToList();
    }

    /// <summary>HTML imprimible de las condiciones vigentes: la regla general
    /// (<paramref name="clienteId"/> null) o la específica de un cliente. Lee la base.</summary>
    public static string Html(long? clienteId)
    {
        using var cn = Db.Open();
        var emp = Db.Query(cn, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault() ?? new();
        string txt(string col) => (emp.GetValueOrDefault(col) as string ?? "").Trim();
        string empresa = txt("nombre_fantasia").Length > 0 ? txt("nombre_fantasia") : txt("nombre");

        // r supplies term, grace days, billing mode and credit for this client or for the general
        // rule.
        var r = CilindrosService.ReglaDe(cn, clienteId);
        // Client data is read only for a positive id; otherwise cli stays null and the page shows
        // the general-rule text.
        var cli = clienteId is { } id and > 0 ? Db.Query(cn, "SELECT razon_social, rut, direccion, comuna FROM clientes WHERE id = $id", ("$id", id)).FirstOrDefault() : null;
        string cliTxt(string col) => cli == null ? "" : (Convert.ToString(cli[col]) ?? "").Trim();
        // Shows the display name of the matching billing mode, or the stored key when that name
        // comes back null.
        var facturacion = CilindrosService.ModosFacturacion.FirstOrDefault(m => m.Clave == r.Facturacion).Nombre ?? r.Facturacion;
        // Monthly billing adds its day, e.g. DiaFacturacion 5 appends ' (día 5 de cada mes)'.
        if (r.Facturacion == "mensual") facturacion += $" (día {r.DiaFacturacion} de cada mes)";
        // Valores por tipo de gas: si el cliente tiene valores propios, el cuadro muestra los SUYOS;
        // si no, el cuadro vigente es el general.
        var gases = Gases(clienteId);
        var logo = ImpresionDialogo.LogoEmpresa();
        // Zero or negative amounts print as 'No se cobra'; the late-fee column does not use this
        // and prints the amount even when it is zero.
        string money(double p) => p > 0 ? EnvioDocumento.Pesos(p) : "No se cobra";

        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>Condiciones de arriendo de cilindros</title><style>")
          .Append("@page { size: letter; margin: 18mm 16mm; } body { font-family: Helvetica, Arial, sans-serif; font-size: 11pt; color: #111; margin: 0; }")
          .Append("h1 { font-size: 16pt; margin: 14pt 0 2pt; } h2 { font-size: 11.5pt; margin: 16pt 0 5pt; } .suave { color: #555; font-size: 9.5pt; }")
          .Append("table { border-collapse: collapse; width: 100%; } td, th { padding: 5pt 8pt; text-align: left; vertical-align: top; }")
          .Append(".datos td { border-bottom: 1px solid #ddd; } .datos td.r { width: 38%; color: #444; }")
          .Append(".gases th { border-bottom: 1.5px solid #111; font-size: 10pt; } .gases td { border-bottom: 1px solid #ddd; } .n { text-align: right; }")
          .Append(".notas { border: 1px solid #ccc; padding: 8pt 10pt; white-space: pre-wrap; min-height: 30pt; }")
          .Append(".firmas td { width: 50%; text-align: center; padding-top: 58pt; } .linea { border-top: 1px solid #111; margin: 0 22pt; padding-top: 4pt; }")
          .Append("</style></head><body>");

        // Encabezado: logo, datos de la empresa y fecha.
        sb.Append("<table><tr>");
        if (logo is { } lg) sb.Append($"<td style='width:90pt;padding:0 12pt 0 0'><img src='data:{lg.Mime};base64,{lg.Base64}' style='max-width:86pt;max-height:60pt'></td>");
        sb.Append($"<td style='padding:0'><b style='font-size:13pt'>{H(empresa)}</b><br><span class='suave'>")
          .Append(H(string.Join(" · ", new[] { txt("rut"), txt("giro"), txt("direccion"), txt("fono") }.Where(x => x.Length > 0))))
          .Append($"</span></td><td class='n suave' style='padding:0;width:110pt'>{DateTime.Now:dd-MM-yyyy}</td></tr></table>");

        sb.Append("<h1>Condiciones de arriendo de cilindros de gas</h1>");
        sb.Append(cli != null
            ? $"<div><b>{H(cliTxt("razon_social"))}</b>{(cliTxt("rut").Length > 0 ? " · RUT " + H(cliTxt("rut")) : "")}</div><div class='suave'>{H(string.Join(", ", new[] { cliTxt("direccion"), cliTxt("comuna") }.Where(x => x.Length > 0)))}</div>"
            : "<div class='suave'>Regla general: vale para todos los clientes que no tengan condiciones propias.</div>");

        // Appends one label/value row to the conditions table, encoding both.
        void Fila(string rot, string valor) => sb.Append($"<tr><td class='r'>{H(rot)}</td><td><b>{H(valor)}</b></td></tr>");
        sb.Append("<h2>Condiciones</h2><table class='datos'>");
        Fila("Plazo del arriendo", $"{r.PlazoDias} días");
        // Grace days and credit rows appear only on a client's sheet, while the late-fee text
        // below mentions grace whenever the rule has any.
        if (cli != null && r.DiasGracia > 0) Fila("Días de gracia", $"{r.DiasGracia} días");
        Fila("Arriendo", "Mensual, por mes o fracción, según el tipo de gas");
        if (gases.Any(g => g.Llenada > 0)) Fila("Llenada", "Se cobra cada vez que se entrega un cilindro lleno, según el tipo de gas");
        Fila("Atraso", "Se cobra por cada día pasado el plazo" + (r.DiasGracia > 0 ? " más los días de gracia" : "") + ", según el tipo de gas");
        Fila("Facturación", facturacion);
        if (cli != null && r.Credito is { } credito) Fila("Crédito autorizado", EnvioDocumento.Pesos(credito));
        sb.Append("</table>");

        // A fill or guarantee column appears only if some gas has a positive value there; header
        // and rows test the same flags, so cells stay aligned.
        bool llenada = gases.Any(g => g.Llenada > 0), garantia = gases.Any(g => g.Garantia > 0);
        sb.Append("<h2>Valores por tipo de gas</h2><table class='gases'><tr><th>Gas</th><th class='n'>Arriendo mensual</th>")
          .Append(llenada ? "<th class='n'>Llenada</th>" : "").Append("<th class='n'>Atraso por día</th>").Append(garantia ? "<th class='n'>Garantía</th>" : "").Append("</tr>");
        // Each row adds its optional cells under the same flags; in a shown guarantee column,
        // gases without a guarantee print 'Sin garantía' instead of an amount.
        foreach (var g in gases)
            sb.Append($"<tr><td>{H(g.Gas)}</td><td class='n'>{H(money(g.Mensual))}</td>")
              .Append(llenada ? "<td class='n'>" + H(money(g.Llenada)) + "</td>" : "")
              .Append($"<td class='n'>{H(EnvioDocumento.Pesos(g.AtrasoDia))}</td>")
              .Append(garantia ? "<td class='n'>" + H(g.Garantia > 0 ? EnvioDocumento.Pesos(g.Garantia) : "Sin garantía") + "</td>" : "")
              .Append("</tr>");
        sb.Append("</table>");
        // The custody note is printed only when the guarantee column is.
        if (garantia)
            sb.Append("<div class='suave' style='margin-top:6pt'>La garantía no es una venta: queda en custodia por cada cilindro y se devuelve cuando el cilindro vuelve en buen estado.</div>");

        // Notes come from LeerRegla, which is keyed by the client's key from ClaveCliente or by
        // 'general' and is read separately from r.
        var reglaClienteEsp = CilindrosService.LeerRegla(cn, clienteId is { } ci && ci > 0 ? CilindrosService.ClaveCliente(cn, ci) : "general");
        // Blank or missing notes skip the section; the null-forgiving operator holds because a
        // non-blank string is not null.
        if ((reglaClienteEsp?.Notas ?? "").Trim().Length > 0)
            sb.Append($"<h2>Notas del acuerdo</h2><div class='notas'>{H(reglaClienteEsp!.Notas.Trim())}</div>");

        // Dos firmas: línea y nombre debajo.
        sb.Append("<table class='firmas'><tr>")
          .Append($"<td><div class='linea'>{H(cli == null ? "Cliente" : cliTxt("razon_social"))}<br><span class='suave'>Nombre, RUT y firma</span></div></td>")
          .Append($"<td><div class='linea'>{H(empresa)}<br><span class='suave'>Firma y timbre</span></div></td></tr></table>");

        // Outside Windows the page prints itself once loaded, after the logo decodes and a 150 ms
        // delay.
        if (!OperatingSystem.IsWindows())
            sb.Append("<script>window.addEventListener('load', async () => { const img = document.querySelector('img'); if (img && img.decode) { try { await img.decode(); } catch (e) {} } setTimeout(() => window.print(), 150); });</script>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>Imprime las condiciones vigentes por la impresora configurada (la general o la
    /// del cliente dado).</summary>
    public static string Imprimir(long? clienteId)
    {
        // Html never returns null here; any exception from reading the database or printing is
        // logged and returned as a message.
        try { return ImpresionDialogo.ImprimirHtml(Html(clienteId), "torrenex_regla_cilindros"); }
        catch (Exception ex)
        {
            Bitacora.Escribir("Cilindros: imprimir regla", ex);
            return "No se pudo preparar la impresión: " + ex.Message;
        }
    }
}
