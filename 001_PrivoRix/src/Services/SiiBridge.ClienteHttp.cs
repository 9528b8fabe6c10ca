/*
 * Part of the static SiiBridge class that talks over HTTP to a bridge service on the local
 * machine. It holds the shared HTTP clients and timing state. Its JSON readers turn parse failures
 * or missing values into "", 0 or false instead of throwing. It rewrites raw bridge error text
 * into Spanish messages for the user, and it polls the health endpoint for browser installation
 * progress. It also declares the records and exceptions used for issuing boletas.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoRix.Services;

/// <summary>
/// Puente hacia el cliente del SII: se comunica con su API local.
/// </summary>
public static partial class SiiBridge
{
    /// <summary>
    /// A loopback address, so these requests reach only a service running on this same computer.
    /// </summary>
    private static readonly Uri BaseUri = new("http://127.0.0.1:37124/");

    /// <summary>
    /// The client-level timeout is disabled, so HttpClient never cuts these requests off by itself;
    /// ConsultarNavegadorAsync passes its own three-second value to EnviarAsync instead.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };
    private static readonly object Sync = new();

    /// <summary>
    /// DateTime.MinValue is the starting value, meaning no time has been recorded yet.
    /// </summary>
    private static DateTime _ultimoCalentar = DateTime.MinValue;

    /// <summary>Último intento de reabrir.</summary>
    private static DateTime _ultimoReabrir = DateTime.MinValue;

    /// <summary>
    /// A separate client whose own ten-second limit applies to every request, unlike Http.
    /// </summary>
    private static readonly HttpClient HttpPublico = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>Una sola operación de reapertura cada vez.</summary>
    private static readonly SemaphoreSlim _reabriendo = new(1, 1);

    /// <summary>Último reabrir exitoso.</summary>
    private static DateTime _ultimoReabrirOk = DateTime.MinValue;

    /// <summary>Formato fijo del rechazo por un RUT que no está en las empresas del Portal Mipyme.</summary>
    private static readonly Regex RutNoAutorizado = new(
        @"^\s*([\d.]+-[\dkK])\s+no está en tus empresas del Portal MIPYME",
        RegexOptions.IgnoreCase);

    /// <summary>Recorta el texto, lo pasa a mayúsculas y colapsa los espacios en uno solo.</summary>
    internal static string NormalizarTexto(string t)
    {
        // Null becomes "" first; for example "  ab \t c " becomes "AB C".
        return Regex.Replace((t ?? "").Trim().ToUpperInvariant(), @"\s+", " ");
    }

    // ------------------------------------------------------------------
    // Lectura de JSON: se apoya sólo en System.Text.Json.
    // ------------------------------------------------------------------

    private static string LeerTexto(string json, string propiedad)
    {
        // Parses the whole string on every call. Invalid JSON, or GetString on a found value that
        // is not a JSON string (which throws), both give "".
        try
        {
            using JsonDocument documento = JsonDocument.Parse(json);
            return Buscar(documento.RootElement, propiedad)?.GetString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string TextoDirecto(JsonElement elemento, string propiedad)
    {
        // Accepts strings and numbers only; a missing property, null, boolean, object or array
        // gives "".
        if (!elemento.TryGetProperty(propiedad, out JsonElement valor)
            || valor.ValueKind is not (JsonValueKind.String or JsonValueKind.Number))
        {
            return "";
        }
        // For a number this yields its JSON text, so 123 becomes "123".
        return valor.ToString() ?? "";
    }

    private static string NormalizarRut(string valor)
    {
        // Keeps only letters and digits and uppercases them, so "1.234-k" becomes "1234K"; null
        // gives "".
        return new string((valor ?? "")
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    private static double NumeroDirecto(JsonElement elemento, string propiedad)
    {
        // A missing value, a non-number or a number that does not fit a double all give 0, so 0
        // cannot be told apart from a missing value.
        if (!elemento.TryGetProperty(propiedad, out JsonElement valor) || valor.ValueKind != JsonValueKind.Number
            || !valor.TryGetDouble(out double numero))
        {
            return 0;
        }
        return numero;
    }

    private static bool LeerBooleano(string json, string propiedad)
    {
        try
        {
            using JsonDocument documento = JsonDocument.Parse(json);
            // True only when the value is the JSON literal true; the string "true", false, a
            // missing property or invalid JSON all give false.
            return Buscar(documento.RootElement, propiedad)?.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    private static string MensajeRespuesta(string json, string defecto)
    {
        string mensaje = LeerTexto(json, "message");
        // Checked first, so any message that mentions this command becomes SesionVencida before
        // SinDatosAjenos sees it.
        if (mensaje.Contains("sii auth login", StringComparison.OrdinalIgnoreCase))
        {
            return SesionVencida;
        }
        if (!string.IsNullOrWhiteSpace(mensaje))
        {
            return SinDatosAjenos(mensaje);
        }
        return defecto;
    }

    public static string SinDatosAjenos(string mensaje)
    {
        if (string.IsNullOrEmpty(mensaje))
        {
            return mensaje;
        }
        // The checks run in a fixed order and the first match wins: missing browser, no prior
        // session, unauthorized company, then trimming of the list of available companies.
        if (Regex.IsMatch(mensaje, "Executable doesn't exist|playwright install|Looks like Playwright", RegexOptions.IgnoreCase))
        {
            return NavegadorFaltante;
        }
        if (mensaje.Contains("No hay sesión local previa", StringComparison.OrdinalIgnoreCase))
        {
            return SinSesionPrevia;
        }
        Match rut = RutNoAutorizado.Match(mensaje);
        if (rut.Success
            || mensaje.Contains("no está en tus empresas", StringComparison.OrdinalIgnoreCase)
            || mensaje.Contains("Empresas disponibles:", StringComparison.OrdinalIgnoreCase))
        {
            // When the regex matches, group 1 is the RUT as written, so "1.234-5 no está en tus
            // empresas del Portal MIPYME" gives NoAutorizada("1.234-5"); the other two matches use
            // the generic "esta empresa".
            return NoAutorizada(rut.Success ? rut.Groups[1].Value : "esta empresa");
        }
        // Any "Empresas disponibles:" text already returned above, so this only reaches other
        // messages that list available items.
        int disponibles = mensaje.IndexOf("Disponibles:", StringComparison.OrdinalIgnoreCase);
        if (disponibles >= 0)
        {
            // Drops everything from the marker on; "Sin acceso. Disponibles: A, B" becomes "Sin
            // acceso. ", then "Sin acceso", then "Sin acceso.".
            return mensaje.Substring(0, disponibles).TrimEnd(' ', '.') + ".";
        }
        return mensaje;
    }

    public static bool EsNavegadorInstalando(string mensaje)
    {
        // Matches the exact NavegadorFaltante text produced by SinDatosAjenos, or either of two
        // wordings that contain the phrase.
        return !string.IsNullOrEmpty(mensaje)
            && (mensaje == NavegadorFaltante
                || mensaje.Contains("faltaba parte de su navegador", StringComparison.OrdinalIgnoreCase)
                || mensaje.Contains("falta parte de su navegador", StringComparison.OrdinalIgnoreCase));
    }

    public static async Task<AvanceNavegador> ConsultarNavegadorAsync(CancellationToken ct = default)
    {
        // Any failure gives the same result as "not installing, 0%": a non-success status, a
        // missing "navegador" object, or an exception such as a timeout or cancellation.
        try
        {
            using HttpResponseMessage respuesta = await EnviarAsync(HttpMethod.Get, "health", null, ct, TimeSpan.FromSeconds(3));
            if (!respuesta.IsSuccessStatusCode)
            {
                return new AvanceNavegador(false, 0, "", "");
            }
            using JsonDocument documento = JsonDocument.Parse(await respuesta.Content.ReadAsStringAsync(ct));
            if (!documento.RootElement.TryGetProperty("navegador", out JsonElement navegador)
                || navegador.ValueKind != JsonValueKind.Object)
            {
                return new AvanceNavegador(false, 0, "", "");
            }
            bool instalando = navegador.TryGetProperty("instalando", out JsonElement inst)
                && inst.ValueKind == JsonValueKind.True;
            int pct = navegador.TryGetProperty("pct", out JsonElement porcentaje)
                && porcentaje.ValueKind == JsonValueKind.Number ? porcentaje.GetInt32() : 0;
            string pieza = navegador.TryGetProperty("pieza", out JsonElement p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() ?? ""
                : "";
            string tamano = navegador.TryGetProperty("tamano", out JsonElement t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() ?? ""
                : "";
            return new AvanceNavegador(instalando, pct, pieza, tamano);
        }
        catch
        {
            return new AvanceNavegador(false, 0, "", "");
        }
    }

    public static string NoAutorizada(string rutEmpresa)
    {
        return "La persona con la sesión del SII en este computador no está autorizada para facturar por "
            + rutEmpresa
            + ". Inicia la sesión del SII con la persona autorizada de esta empresa (Impuestos → Configuración SII).";
    }

    private static string Quote(string texto)
    {
        // Puts a backslash before each inner double quote and wraps the result in double quotes,
        // so a"b becomes "a\"b".
        return "\"" + texto.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>Última línea no vacía de una salida.</summary>
    private static string UltimaLinea(string texto)
    {
        // Both '\r' and '\n' are separators, and empty pieces are dropped, so "a\r\n\r\n b \n"
        // gives "b"; empty input gives "".
        return texto.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault()?.Trim() ?? "";
    }

    /// <summary>Toda falla de red contra el puente (no arrancó, cayó, se colgó).</summary>
    private static bool EsErrorDeConexion(Exception ex)
    {
        // OperationCanceledException also covers cancellation through the caller's token, so a
        // cancellation the caller asked for is classified the same way as a network failure.
        return ex is HttpRequestException or TaskCanceledException or OperationCanceledException;
    }

    /// <summary>
    /// Only Ensayo, Latitud, Longitud and DesdeCola have defaults: false, no coordinates, and not
    /// from the queue.
    /// </summary>
    public sealed record SolicitudBoleta(
        string Referencia, string Empresa, long Monto, int TipoDte, int MedioPago,
        string Sucursal, string Detalle, bool Ensayo = false,
        double? Latitud = null, double? Longitud = null,
        bool DesdeCola = false);

    /// <summary>
    /// The PDF can arrive as bytes, as a URL, or as neither, since both are nullable; Tiempos
    /// defaults to "".
    /// </summary>
    public sealed record BoletaEmitida(
        string Estado, string Folio, int TipoDte, long Monto,
        byte[]? Pdf, string? PdfUrl,
        string Sucursal, string MedioPago, bool Repetida, string Tiempos = "");

    public sealed record EstadoBoleta(
        bool Abierta, string Estado, string EmisorRut, string EmisorNombre, string Mensaje);

    /// <summary>La sesión está vencida de verdad (lo confirmó el navegador).</summary>
    public sealed class BoletaSinSesionException(string mensaje) : InvalidOperationException(mensaje);

    /// <summary>El SII rechazó el documento; es dato nuestro, no se reintenta.</summary>
    public sealed class BoletaRechazadaException(string mensaje) : InvalidOperationException(mensaje);

    /// <summary>
    /// El puente se vino abajo durante el envío: si el SII recibió la boleta no podemos
    /// saberlo. NO debe imprimirse como "falta" (imprimir dos veces es peor que no emitir);
    /// hay que verificar antes.
    /// </summary>
    public sealed class BoletaInciertaException(string mensaje) : InvalidOperationException(mensaje);
}
