using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PrivoRix.Services;

/// <summary>
/// Editor de la suscripción desde dentro del programa (plan y módulos).
/// Solo cambia el ESTADO de una suscripción — cancelar o reanudar — o pide la baja.
/// El servidor lo revisa todo: qué suscripción es de esta licencia y cuándo se puede.
/// Necesita internet; sin él no se puede y se informa claro.
/// </summary>
public static class SuscripcionService
{
    /// <summary>Solo tiene sentido con la Empresa instalada (licencia válida).</summary>
    public static bool Disponible => Licencia.Verificar() is { Valida: true } e && e.Codigo.Length > 0;

    /// <summary>Consulta. Lanza si no hay licencia.</summary>
    private static async Task<JsonElement> Llamar(string op, Dictionary<string, object> extra)
    {
        var est = Licencia.Verificar();
        // Texto shows an InvalidOperationException's message to the user as it is, so this text is
        // what appears when there is no licence.
        if (!est.Valida) throw new InvalidOperationException("Este equipo no tiene una licencia activa.");
        // The fixed keys are set after the caller's entries are copied, so they override any
        // "accion", "op", "codigo" or "huella" passed in extra.
        var dato = new Dictionary<string, object>(extra)
        {
            ["accion"] = "suscripcion", ["op"] = op,
            ["codigo"] = est.Codigo, ["huella"] = Licencia.Huella(),
        };
        // When this 20-second limit runs out, it surfaces as a TaskCanceledException, which Texto
        // reports as a timeout.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var resp = await http.PostAsync(Environment.GetEnvironmentVariable("GESCOM_URL_LICENCIA") ?? "https://servidor.example/puntodeventas/pdv_win_api.php",
            new StringContent(JsonSerializer.Serialize(dato), Encoding.UTF8, "application/json"));
        // The HTTP status is not checked. Success depends only on "ok" in the body, and a body
        // that is not JSON throws here and ends in the generic message.
        var texto = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<JsonElement>(texto);
    }

    /// <summary>El mensaje del servidor si lo rechazó; null si salió bien.</summary>
    private static string? Error(JsonElement j) =>
        j.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True ? null
        : j.TryGetProperty("error", out var e) ? e.GetString() ?? "No se pudo completar."
        : "No se pudo completar.";

    /// <summary>Los fallos del proceso con el rostro técnico fuera.</summary>
    private static string Texto(Exception ex) => ex switch
    {
        TaskCanceledException => "No se pudo llegar al servidor (tiempo agotado). Revisa tu conexión y reintenta.",
        HttpRequestException => "Sin conexión a internet. Para ver o cambiar tu suscripción necesitas internet.",
        InvalidOperationException => ex.Message,
        _ => "No se pudo completar: " + ex.Message,
    };

    /// <summary>Estado actual: plan, módulos y si se puede pagar desde aquí.</summary>
    public static async Task<(Datos? dato, string? mensaje)> Ver()
    {
        try
        {
            var j = await Llamar("ver", new Dictionary<string, object>());
            var err = Error(j);
            // The response is only parsed when "ok" is true. Otherwise the server's error text is
            // returned with no data.
            return err != null ? (null, err) : (Parsear(j), null);
        }
        catch (Exception ex)
        {
            // Timeouts and lost connections are expected in normal use and are not logged; any
            // other failure, including a JSON parse error or a missing licence, goes to Bitacora
            // before being turned into a message.
            if (ex is not (HttpRequestException or TaskCanceledException)) Bitacora.Escribir("Suscripcion.Ver", ex);
            return (null, Texto(ex));
        }
    }

    /// <summary>La respuesta del servidor, ya ordenada para mostrarla.</summary>
    public static Datos Parsear(JsonElement j)
    {
        // A missing key or a value of the wrong JSON type gives "", 0 or false instead of
        // throwing, so a partial response still renders.
        string S(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        // GetInt32 throws for a number that is fractional or out of int range. In Ver, that
        // exception is caught and logged.
        int N(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
        bool B(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        // A missing or non-array key yields an empty list, never null.
        IEnumerable<JsonElement> Arr(string k) => j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Array.Empty<JsonElement>();

        var subs = new List<Item>();
        foreach (var s in Arr("suscripciones"))
            subs.Add(new Item(N(s, "id"), S(s, "nombre"), S(s, "tipo"), S(s, "estado"), S(s, "estado_txt"),
                N(s, "precio"), S(s, "pagado_hasta"), B(s, "puede_cancelar"), B(s, "puede_reanudar")));

        var renovar = new List<Renovacion>();
        foreach (var r in Arr("renovar"))
            renovar.Add(new Renovacion(N(r, "monto"), S(r, "enlace")));

        var enlaces = new List<string>();
        // Entries that are not strings are skipped, so list positions may not match the server
        // array.
        foreach (var e in Arr("enlaces")) if (e.ValueKind == JsonValueKind.String) enlaces.Add(e.GetString() ?? "");

        var mods = new List<Modulo>();
        foreach (var m in Arr("modulos"))
            mods.Add(new Modulo(S(m, "clave"), S(m, "nombre"), B(m, "activo")));

        return new Datos(S(j, "empresa"), S(j, "codigo"), S(j, "plan"), S(j, "estado"),
            B(j, "compra_en_linea"), subs, renovar, enlaces, mods);
    }

    /// <summary>Cancela una suscripción activa.</summary>
    public static Task<string?> Cancelar(int id) => Cambiar("cancelar", new Dictionary<string, object> { ["id"] = id });

    /// <summary>Reanuda una suscripción cancelada.</summary>
    public static Task<string?> Reanudar(int id) => Cambiar("reanudar", new Dictionary<string, object> { ["id"] = id });

    /// <summary>Solicita dar de baja la licencia.</summary>
    public static Task<string?> PedirBaja(string clave, string motivo) =>
        Cambiar("baja", new Dictionary<string, object> { ["clave"] = clave, ["motivo"] = motivo });

    private static async Task<string?> Cambiar(string op, Dictionary<string, object> extra)
    {
        // A null result means success, and any string is a message ready to show.
        try { return Error(await Llamar(op, extra)); }
        catch (Exception ex)
        {
            if (ex is not (HttpRequestException or TaskCanceledException)) Bitacora.Escribir("Suscripcion." + op, ex);
            return Texto(ex);
        }
    }

    // ---- Lo que el servidor devuelve, ya ordenado para mostrarlo ----------

    /// <summary>Una suscripción, con lo que se puede hacer con ella.</summary>
    public sealed record Item(int Id, string Nombre, string Tipo, string Estado, string EstadoTxt,
        int Precio, string PagadoHasta, bool PuedeCancelar, bool PuedeReanudar);

    /// <summary>Una renovación pendiente: monto y enlace de pago.</summary>
    public sealed record Renovacion(int Monto, string Enlace);

    /// <summary>Todo lo que se ve en el editor.</summary>
    public sealed record Datos(string Empresa, string Codigo, string Plan, string Estado,
        bool CompraEnLinea, List<Item> Suscripciones, List<Renovacion> Renovar, List<string> Enlaces,
        List<Modulo> Modulos);

    /// <summary>Un módulo adicional y si está activo.</summary>
    public sealed record Modulo(string Clave, string Nombre, bool Activo);
}
