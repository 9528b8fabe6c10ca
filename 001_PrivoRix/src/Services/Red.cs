using System;
using System.Net.Http;
using System.Net.Sockets;

namespace PrivoRix.Services;

/// <summary>
/// Diagnóstico de conexión cuando no se puede llegar al servidor.
///
/// Distingue tres causas:
///  1) sin internet,
///  2) hay internet pero el DNS no encuentra al servidor (se arregla cambiando el DNS del equipo),
///  3) cualquier otra.
/// </summary>
public static class Red
{
    /// <summary>Mensaje base cuando no se logra conectar sin más información.</summary>
    public const string SinInternet = "Sin conexión con el servidor.";

    // No repetimos el diagnóstico completo (son dos intentos de red) en cada reintento.
    private static readonly object _cerrojo = new();
    private static DateTime _cuando = DateTime.MinValue;
    private static string _ultimo = SinInternet;

    /// <summary>
    /// Última causa técnica real (tipo y mensaje de la excepción, incluida la más interna).
    /// El mensaje de usuario no deja ver si detrás está un SocketException de DNS, un timeout, TLS, etc.
    /// </summary>
    public static string UltimaCausa { get; private set; } = "";

    /// <summary>
    /// Mensaje a mostrarle al cajero. Comprueba a qué se debe realmente la falla.
    /// </summary>
    public static string Explicar(Exception ex)
    {
        lock (_cerrojo)
        {
            // A cached verdict is returned for two minutes whatever exception is passed in.
            // DateTime.MinValue makes the first call and any call after Reiniciar always diagnose.
            if (DateTime.Now - _cuando < TimeSpan.FromMinutes(2)) return _ultimo;
        }

        // The diagnosis runs outside the lock so that the network probes never hold it. Two
        // callers can both diagnose at the same time, and the last one to finish sets the cache.
        var mensaje = Diagnosticar(ex);

        lock (_cerrojo)
        {
            _ultimo = mensaje;
            _cuando = DateTime.Now;
        }
        return mensaje;
    }

    /// <summary>
    /// Anota la causa exacta de la última falla de conexión: la excepción externa, la más interna
    /// y, si la hay, el código del SocketException.
    /// </summary>
    public static void AnotarCausa(Exception ex)
    {
        // The property read and formatting are guarded so that recording the cause can never throw
        // into error handling.
        try
        {
            var raiz = ex;
            while (raiz.InnerException != null) raiz = raiz.InnerException;
            var s = Buscar(ex);
            // For example, an HttpRequestException wrapping a SocketException gives
            // "HttpRequestException → SocketException: msg (socket HostNotFound)".
            UltimaCausa = $"{ex.GetType().Name} → {raiz.GetType().Name}: {raiz.Message}"
                        + (s != null ? $" (socket {s.SocketErrorCode})" : "");
        }
        catch { /* nunca debe romper al llamador */ }
    }

    /// <summary>Forzar recomprobar la próxima vez (p.ej. al cambiar de servidor).</summary>
    public static void Reiniciar()
    {
        lock (_cerrojo) _cuando = DateTime.MinValue;
    }

    private static string Diagnosticar(Exception ex)
    {
        // Without internet, the socket code is not checked.
        if (!HayInternet()) return SinInternet;

        var s = Buscar(ex);
        // These three socket codes are the name-resolution failures. Only they produce the DNS
        // advice.
        if (s is { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData })
        {
            return "Hay internet, pero el DNS de tu proveedor no encuentra nordavan.cl. "
                 + "Cambia el DNS de este equipo a 8.8.8.8 y 1.1.1.1 (Configuración de Windows → Red e Internet), o usa datos móviles. Lo que hagas se guarda aquí y sube solo cuando vuelva la conexión.";
        }

        return "Hay internet, pero esta red no deja llegar al servidor de Gescom (puede ser un bloqueo de tu proveedor de internet). "
             + "Prueba con datos móviles y avísanos a soporte. Lo que hagas se guarda aquí y sube solo cuando vuelva la conexión.";
    }

    /// <summary>Recorre la cadena completa de excepciones buscando el SocketException real.</summary>
    private static SocketException Buscar(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is SocketException se) return se;
        }

        // The loop above follows only the first InnerException. This branch also searches every
        // sibling inside an AggregateException.
        if (ex is AggregateException ag)
        {
            foreach (var inner in ag.InnerExceptions)
            {
                var se = Buscar(inner);
                if (se != null) return se;
            }
        }
        return null;
    }

    /// <summary>
    /// ¿Se alcanza algún sitio público? Si sí, la falla está en el camino al servidor;
    /// si no, es internet.
    /// </summary>
    private static bool HayInternet()
    {
        // Any HTTP response, whatever its status, counts as internet. Only an exception moves on
        // to the next target.
        foreach (var url in Environment.GetEnvironmentVariable("GESCOM_URL_INTERNET") is { Length: > 0 } prueba
                     ? new[] { prueba } : new[] { "https://www.google.com/generate_204", "https://1.1.1.1/" })
        {
            try
            {
                // Each probe has its own 4-second timeout, so with no internet the diagnosis can
                // take about 8 seconds.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                using var r = http.GetAsync(url).Result;
                return true;
            }
            catch { /* siguiente objetivo */ }
        }
        return false;
    }

    /// <summary>
    /// Cliente para hablar con el servidor. En iOS y Android se usa el cliente por defecto;
    /// en el resto, las conexiones reutilizadas se descartan pronto.
    /// </summary>
    public static HttpClient ClienteNordavan(TimeSpan timeout)
    {
        // Mobile platforms get the default handler. Every other platform gets the
        // pooled-connection limits below.
        if (OperatingSystem.IsIOS() || OperatingSystem.IsAndroid())
            return new HttpClient { Timeout = timeout };

        var h = new SocketsHttpHandler
        {
            // Una conexión ociosa se descarta pronto para no reutilizar una que el servidor ya cerró.
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(2),
            PooledConnectionLifetime    = TimeSpan.FromMinutes(5)
        };
        return new HttpClient(h) { Timeout = timeout };
    }
}
