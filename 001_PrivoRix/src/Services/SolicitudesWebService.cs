using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Acceso desde el escritorio a solicitudes.php: la bandeja de solicitudes y sus descargas
/// (adjuntos y el PDF de la aprobación).
/// </summary>
public static class SolicitudesWebService
{
    /// <summary>HttpClient de la nube, con 90 segundos de tiempo máximo.</summary>
    private static readonly HttpClient Http = Red.ClienteNordavan(TimeSpan.FromSeconds(90));

    /// <summary>Estados, en el orden y con la etiqueta de la lista del panel.</summary>
    public static readonly (string Clave, string Texto)[] Estados =
    [
        ("NUEVA", "Nueva"), ("COTIZADA", "Cotización lista"), ("APROBADA", "Aprobada"), ("ENVIADA", "Enviada"),
        ("ACEPTADA", "Aceptada"), ("RECHAZADA", "Rechazada"), ("DESCARTADA", "Descartada (spam)"),
        ("REVISAR", "Por revisar (¿spam?)"),
    ];

    /// <summary>Ruta de solicitudes.php: la misma carpeta que api.php.</summary>
    private static string Api
    {
        // Keeps everything up to and including the last slash of the cloud API URL, so
        // "…/privorix/api.php" becomes "…/privorix/solicitudes.php". If there is no slash past
        // position 0, the fixed base is used.
        get { var u = NubeService.Api; var i = u.LastIndexOf('/'); return (i > 0 ? u[..(i + 1)] : "https://nube.example/privorix/") + "solicitudes.php"; }
    }

    /// <summary>Sucursal con la bandeja habilitada: hay nube y la última revisión la dio por habilitada.</summary>
    public static bool Habilitado => NubeService.Conectada && Prefs.GetTexto("solweb_ok", "") == "1";

    /// <summary>
    /// Returns true only when the saved "solweb_ok" flag was changed. Callers can use that to
    /// refresh the screen only when access really turned on or off.
    /// </summary>
    public static async Task<bool> RevisarHabilitado()
    {
        // Sin nube, el estado guardado se apaga (si no lo estaba ya). Nunca se enciende.
        if (!NubeService.Conectada)
        {
            if (Prefs.GetTexto("solweb_ok", "") == "1")
            {
                Prefs.SetTexto("solweb_ok", "0");
                return true;
            }
            return false;
        }
        // Calls the raw version rather than Llamar because only it exposes the HTTP code. That
        // code is needed to tell a revoked authorization (401/403) from a network failure (0) or a
        // server error.
        var (datos, _, codigo) = await LlamarCrudo("estado", new());
        if (datos == null)
        {
            // 401/403: la sucursal ya no está autorizada o el token cambió: fuera. Sin respuesta válida (red o 500), se espera.
            if ((codigo == 401 || codigo == 403) && Prefs.GetTexto("solweb_ok", "") == "1")
            {
                Prefs.SetTexto("solweb_ok", "0");
                return true;
            }
            return false;
        }
        // Only a JSON true enables access. A missing field, a string "true" or a 1 all count as
        // disabled.
        var ok = datos.Value.TryGetProperty("habilitado", out var h) && h.ValueKind == JsonValueKind.True;
        if (ok == (Prefs.GetTexto("solweb_ok", "") == "1"))
            return false;
        Prefs.SetTexto("solweb_ok", ok ? "1" : "0");
        return true;                                                                        // el estado cambió
    }

    /// <summary>Una llamada JSON: error con mensaje si no se pudo (sin nube, red, caída o respuesta inesperada).</summary>
    public static async Task<(JsonElement? Datos, string? Error)> Llamar(string accion, Dictionary<string, object?>? datos = null)
    {
        var (respuesta, error, _) = await LlamarCrudo(accion, datos ?? new());
        return (respuesta, error);
    }

    private static HttpContent Cuerpo(Dictionary<string, object?> datos)
    {
        // Writes the token and user into the caller's dictionary. Any "token" or "usuario" key the
        // caller passed is overwritten, and the caller's dictionary is modified.
        datos["token"] = NubeService.Token;
        datos["usuario"] = Session.Usuario;
        return new StringContent(JsonSerializer.Serialize(datos), Encoding.UTF8, "application/json");
    }

    /// <summary>Una llamada, y el código HTTP de la respuesta (0 si no llegó respuesta): el que revisa la autorización ve 401/403.</summary>
    private static async Task<(JsonElement? Datos, string? Error, int Codigo)> LlamarCrudo(string accion, Dictionary<string, object?> datos)
    {
        if (!NubeService.Conectada)
            return (null, "Este equipo no está conectado a la nube de la empresa.", 0);
        try
        {
            using var respuesta = await Http.PostAsync(Api + "?a=" + Uri.EscapeDataString(accion), Cuerpo(datos));
            var texto = await respuesta.Content.ReadAsStringAsync();
            JsonElement raiz;
            // Clone lets the element outlive the JsonDocument, which is never disposed here.
            // Without Clone, the returned element would depend on the document's pooled buffers.
            try { raiz = JsonDocument.Parse(texto).RootElement.Clone(); }
            catch (JsonException) { return (null, "El servidor respondió algo que no se entiende.", (int)respuesta.StatusCode); }
            // A body containing an "error" field counts as failure even with a 2xx status. If
            // "error" is not a string, GetString throws, and the general catch reports it as a
            // connection failure.
            if (!respuesta.IsSuccessStatusCode || raiz.TryGetProperty("error", out _))
                return (null, raiz.TryGetProperty("error", out var err) ? err.GetString() : $"El servidor rechazó la operación ({(int)respuesta.StatusCode}).", (int)respuesta.StatusCode);
            return (raiz, null, (int)respuesta.StatusCode);
        }
        catch (TaskCanceledException) { return (null, "El servidor no respondió a tiempo. Vuelve a intentarlo.", 0); }
        catch (Exception) { return (null, "Sin conexión con el servidor. Esta sección necesita internet.", 0); }
    }

    /// <summary>
    /// Descarga binaria (un adjunto o el PDF de la aprobación) a una carpeta del equipo.
    /// Devuelve la ruta del archivo, o (null, mensaje de error).
    /// </summary>
    public static async Task<(string? Ruta, string? Error)> Descargar(string accion, long id, string nombrePorDefecto)
    {
        if (!NubeService.Conectada)
            return (null, "Este equipo no está conectado a la nube de la empresa.");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Api + "?a=" + Uri.EscapeDataString(accion))
                { Content = Cuerpo(new() { ["id"] = id }) };
            using var respuesta = await Http.SendAsync(req);
            var tipo = respuesta.Content.Headers.ContentType?.MediaType ?? "";
            // The server signals errors either with a non-2xx status or by answering in JSON
            // instead of binary. Either way, the body is read as text and never saved as a file.
            if (!respuesta.IsSuccessStatusCode || tipo == "application/json")                       // error del servidor, en JSON
            {
                var texto = await respuesta.Content.ReadAsStringAsync();
                try
                {
                    using var doc = JsonDocument.Parse(texto);
                    return (null, doc.RootElement.TryGetProperty("error", out var err) ? err.GetString() : "No se pudo descargar.");
                }
                catch (JsonException) { return (null, "No se pudo descargar."); }
            }
            // The server's header name wins over the default. It is URL-decoded, so names with
            // spaces or accents arrive escaped.
            var nombre = respuesta.Headers.TryGetValues("X-Nombre-Archivo", out var vals) ? Uri.UnescapeDataString(vals.First()) : nombrePorDefecto;
            // Removing invalid file name characters also removes the path separators. This keeps
            // the decoded name from pointing into another folder.
            nombre = string.Concat(nombre.Split(Path.GetInvalidFileNameChars()));               // nada de estar en una carpeta distinta por la cabecera
            // If every character was invalid, the name becomes empty. Falling back to the default
            // keeps Path.Combine from yielding just the folder.
            if (nombre.Length == 0) nombre = nombrePorDefecto;
            // Checking for a free name and then writing is two separate steps. Two downloads with
            // the same name at the same moment can still pick the same path.
            var ruta = RutaLibre(Path.Combine(Carpetas.Descargas, nombre));
            await File.WriteAllBytesAsync(ruta, await respuesta.Content.ReadAsByteArrayAsync());
            return (ruta, null);
        }
        catch (TaskCanceledException) { return (null, "El servidor no respondió a tiempo. Vuelve a intentarlo."); }
        catch (Exception) { return (null, "Sin conexión con el servidor. Esta sección necesita internet."); }
    }

    /// <summary>
    /// El correo completo, para abrirlo en el navegador del equipo. Se le mete una
    /// política que no deja cargar nada de afuera: es el HTML de quien escribió. No se guarda en las descargas.
    /// </summary>
    public static async Task<(string? Ruta, string? Error)> GuardarHtml(long mensajeId)
    {
        var (datos, error) = await Llamar("html", new() { ["id"] = mensajeId });
        if (datos == null)
            return (null, error);
        var html = Txt(datos.Value, "html");
        // The file name is fixed per message id, so opening the same message again overwrites the
        // earlier temporary copy.
        var ruta = Path.Combine(Path.GetTempPath(), $"gescom-correo-{mensajeId}.html");
        // The CSP goes before the sender's HTML so the browser applies it from the start. It
        // blocks scripts and remote loads and allows only inline styles and data:/cid: images.
        await File.WriteAllTextAsync(ruta, "<!DOCTYPE html><meta charset=\"utf-8\">" +
            "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data: cid:; style-src 'unsafe-inline'\">" + html, Encoding.UTF8);
        return (ruta, null);
    }

    /// <summary>La ruta si está libre; si no, con un número (2), (3)… antes de la extensión. No se pisa lo que ya hay.</summary>
    private static string RutaLibre(string ruta)
    {
        if (!File.Exists(ruta))
            return ruta;
        var carpeta = Path.GetDirectoryName(ruta) ?? "";
        var sinExt = Path.GetFileNameWithoutExtension(ruta);
        var ext = Path.GetExtension(ruta);
        // The loop has no upper bound and ends at the first free number. For example, "a.pdf"
        // becomes "a (2).pdf", then "a (3).pdf".
        for (int i = 2; ; i++)
        {
            var candidata = Path.Combine(carpeta, $"{sinExt} ({i}){ext}");
            if (!File.Exists(candidata))
                return candidata;
        }
    }

    /// <summary>Un campo del JSON como texto ("" si falta o es null). Los números salen en su forma original (ej. «672.270»).</summary>
    public static string Txt(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True => "1",
        JsonValueKind.False => "0",
        _ => "",
    } : "";

    /// <summary>
    /// Parsing uses the invariant culture, so "672.270" reads as 672.27 on any machine. A missing
    /// or unreadable value gives 0.
    /// </summary>
    public static double Num(JsonElement e, string k) => double.TryParse(Txt(e, k), System.Globalization.NumberStyles.Any,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// The cast truncates toward zero: 3.9 becomes 3 and -3.9 becomes -3. Values beyond the long
    /// range do not give a meaningful result.
    /// </summary>
    public static long Ent(JsonElement e, string k) => (long)Num(e, k);

    public static bool Bool(JsonElement e, string k)
    {
        var t = Txt(e, k);
        return t == "1" || t == "true";
    }

    /// <summary>
    /// Only the exact "yyyy-MM-dd HH:mm:ss" format is accepted. Any other shape, or a missing
    /// field, gives null. The result has Kind Unspecified.
    /// </summary>
    public static DateTime? Fecha(JsonElement e, string k) =>
        DateTime.TryParseExact(Txt(e, k), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var f) ? f : null;

    /// <summary>
    /// A missing field, or one that is not an array, gives an empty sequence rather than throwing.
    /// </summary>
    public static IEnumerable<JsonElement> Lista(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>Etiqueta de un estado por su clave (la clave misma, si no está en la lista).</summary>
    public static string EstadoTexto(string clave) => Estados.FirstOrDefault(e => e.Clave == clave).Texto ?? clave;
}
