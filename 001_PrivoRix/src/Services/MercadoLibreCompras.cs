using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrivoRix.Services;

/// <summary>
/// Las compras de la empresa en MercadoLibre. MercadoLibre se conecta por la nube de la empresa:
/// la nube guarda la conexión con la cuenta (el apareo, hecho una vez en el navegador) y le
/// pregunta a MercadoLibre; este equipo le pide el acceso, las órdenes de un rango, el detalle
/// de una orden y los XML de sus facturas.
/// <para>
/// Acciones de la nube (mismo <c>{token, esquema, app}</c> que las demás): <c>ml_token</c> →
/// <c>ml_token</c> (vacío si la cuenta no está conectada); <c>ml_apareo</c> {codigo} → <c>url</c>;
/// <c>ml_apareo_estado</c> {codigo} → <c>listo</c>; <c>ml_ordenes</c> {ml_token, desde, hasta,
/// offset, limite} → <c>ordenes</c> [{id, pack_id, fecha, titulo, items, total}] y <c>total</c>;
/// <c>ml_orden</c> {ml_token, id} → <c>orden</c> {fecha, total, items [{titulo, cantidad,
/// precio}]}; <c>ml_documentos</c> {ml_token, id, pack_id} → <c>origen</c> («ml» o «vendedor»)
/// y <c>xmls</c> [texto].
/// </para>
/// </summary>
public static class MercadoLibreCompras
{
    /// <summary>Una compra (orden) hecha en MercadoLibre. <c>Fecha</c> en yyyy-MM-dd.</summary>
    public sealed record OrdenMl(string Id, string PackId, string Fecha, string Titulo, int CantItems, double Total);

    /// <summary>La última petición de acceso no se pudo porque la cuenta de MercadoLibre de la
    /// empresa todavía no está conectada (hay que aparearla).</summary>
    public static bool UltimaFueSinConexion { get; private set; }

    /// <summary>El acceso que entregó la nube la última vez; va en cada consulta.</summary>
    private static string _acceso = "";

    /// <summary>Órdenes que se piden a la nube de una vez.</summary>
    private const int PorPagina = 50;

    private static (JsonElement? Json, string? Error) Pedir(string accion, object carga)
        => NubeService.Llamar(accion, carga);

    private static string Texto(JsonElement j, string campo)
        => j.TryGetProperty(campo, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        } : "";

    private static double Numero(JsonElement j, string campo)
        => j.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble()
         : double.TryParse(Texto(j, campo), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>La fecha de MercadoLibre (ISO con hora y zona) a yyyy-MM-dd; si no se lee, tal cual.</summary>
    private static string Dia(string s) => s.Length >= 10 && DateOnly.TryParseExact(s[..10], "yyyy-MM-dd",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? s[..10] : s;

    /// <summary>
    /// Pide a la nube el acceso a la cuenta de MercadoLibre de la empresa. Sin nube, o con la
    /// cuenta sin conectar (<see cref="UltimaFueSinConexion"/>), devuelve false y la razón.
    /// </summary>
    public static async Task<(bool Ok, string? Razon)> ObtenerTokenAsync()
    {
        UltimaFueSinConexion = false;
        if (!NubeService.Conectada)
            return (false, "este equipo no está conectado a la nube de la empresa.");
        var (json, err) = await Task.Run(() => Pedir("ml_token",
            new { token = NubeService.Token, esquema = 1, app = NubeService.VersionApp }));
        if (err != null) return (false, err);
        _acceso = Texto(json!.Value, "ml_token");
        if (_acceso.Length == 0)
        {
            UltimaFueSinConexion = true;
            return (false, "la cuenta de MercadoLibre de la empresa todavía no está conectada.");
        }
        return (true, null);
    }

    /// <summary>
    /// Empieza a conectar la cuenta: la nube anota un código y devuelve la página de MercadoLibre
    /// donde se autoriza, que se abre en el navegador. Devuelve el código para esperar el apareo.
    /// </summary>
    public static string IniciarApareo()
    {
        if (!NubeService.Conectada)
            throw new InvalidOperationException("Este equipo no está conectado a la nube de la empresa: MercadoLibre se conecta por ella.");
        var codigo = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        var (json, err) = Pedir("ml_apareo",
            new { token = NubeService.Token, esquema = 1, app = NubeService.VersionApp, codigo });
        if (err != null) throw new InvalidOperationException(err);
        // Solo una dirección web: lo que se abre en el navegador no puede ser otra cosa.
        if (!Uri.TryCreate(Texto(json!.Value, "url"), UriKind.Absolute, out var url)
            || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException("La nube no devolvió la página para conectar la cuenta.");
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        return codigo;
    }

    /// <summary>
    /// Espera a que la nube confirme el apareo del código: pregunta cada 3 segundos, hasta
    /// 5 minutos. Una consulta que falla no corta la espera. Cancelar lanza
    /// <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async Task<bool> EsperarApareoAsync(string codigo, CancellationToken ct)
    {
        var hasta = DateTime.Now.AddMinutes(5);
        while (DateTime.Now < hasta)
        {
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            var (json, err) = await Task.Run(() => Pedir("ml_apareo_estado",
                new { token = NubeService.Token, esquema = 1, app = NubeService.VersionApp, codigo }), ct);
            if (err == null && json!.Value.TryGetProperty("listo", out var l) && l.ValueKind == JsonValueKind.True)
                return true;
        }
        return false;
    }

    /// <summary>Las compras hechas entre las dos fechas (ambas incluidas), de a páginas.</summary>
    public static async Task<List<OrdenMl>> ListarOrdenesAsync(DateOnly desde, DateOnly hasta)
    {
        var lista = new List<OrdenMl>();
        var offset = 0;
        // Tope de 40 páginas (2000 compras) para que una respuesta rara no deje el ciclo abierto.
        for (int pagina = 0; pagina < 40; pagina++)
        {
            var (json, err) = await Task.Run(() => Pedir("ml_ordenes", new
            {
                token = NubeService.Token, esquema = 1, app = NubeService.VersionApp, ml_token = _acceso,
                desde = desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                hasta = hasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                offset, limite = PorPagina
            }));
            if (err != null) throw new InvalidOperationException(err);
            var j = json!.Value;
            var llegaron = 0;
            if (j.TryGetProperty("ordenes", out var ords) && ords.ValueKind == JsonValueKind.Array)
                foreach (var o in ords.EnumerateArray())
                {
                    llegaron++;
                    var id = Texto(o, "id");
                    if (id.Length == 0) continue;
                    lista.Add(new OrdenMl(id, Texto(o, "pack_id"), Dia(Texto(o, "fecha")), Texto(o, "titulo"),
                        (int)Numero(o, "items"), Numero(o, "total")));
                }
            offset += llegaron;
            // Se sigue mientras llegue una página llena y, si la nube informa el total, falten.
            var total = (long)Numero(j, "total");
            if (llegaron < PorPagina || (total > 0 && offset >= total)) break;
        }
        return lista;
    }

    /// <summary>El detalle de una compra (fecha, total y productos), o null si la nube no la tiene.</summary>
    public static async Task<MercadoLibreRevision.Orden?> OrdenAsync(string id)
    {
        var (json, err) = await Task.Run(() => Pedir("ml_orden", new
        {
            token = NubeService.Token, esquema = 1, app = NubeService.VersionApp, ml_token = _acceso, id
        }));
        if (err != null) throw new InvalidOperationException(err);
        if (!json!.Value.TryGetProperty("orden", out var o) || o.ValueKind != JsonValueKind.Object) return null;
        var items = new List<(string Desc, double Cantidad, double Unitario)>();
        if (o.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Array)
            foreach (var i in its.EnumerateArray())
                items.Add((Texto(i, "titulo"), Numero(i, "cantidad"), Numero(i, "precio")));
        return new MercadoLibreRevision.Orden(Dia(Texto(o, "fecha")), Numero(o, "total"), items);
    }

    /// <summary>
    /// Los XML de las facturas de una compra y de dónde salieron: «ml» si los emitió
    /// MercadoLibre, «vendedor» si los subió el vendedor. Sin facturas, la lista va vacía.
    /// </summary>
    public static async Task<(string Origen, List<string> Xmls)> DocumentosAsync(string id, string packId)
    {
        var (json, err) = await Task.Run(() => Pedir("ml_documentos", new
        {
            token = NubeService.Token, esquema = 1, app = NubeService.VersionApp, ml_token = _acceso, id, pack_id = packId
        }));
        if (err != null) throw new InvalidOperationException(err);
        var j = json!.Value;
        var xmls = new List<string>();
        if (j.TryGetProperty("xmls", out var xs) && xs.ValueKind == JsonValueKind.Array)
            foreach (var x in xs.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String && (x.GetString() ?? "").Trim().Length > 0)
                    xmls.Add(x.GetString()!);
        return (Texto(j, "origen"), xmls);
    }
}
