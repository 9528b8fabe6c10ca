/*
 * Serves a touch-screen shop-floor web page and its JSON API over plain HTTP/1.1, built directly
 * on a TcpListener rather than a web framework. The constructor starts listening and launches
 * Bucle, which hands each accepted connection to Atender. Atender reads one request (request line,
 * headers, then a Content-Length body), writes one reply and closes the socket. Operator photos
 * are answered by Foto with a week-long cache header; every other request passes through Resolver,
 * ResolverPedido (static assets, key check, error-to-status mapping), Api (drops resent touches by
 * their id) and ApiInterna (routes to the plant, quality and staff services with a clamped event
 * time). The key delegate is read on every request, and each POST that replies ok bumps the
 * version the page polls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Página de captura de planta para una tablet junto a la máquina, servida desde este computador.
/// El operario toca su nombre y le aparece lo que está en curso (o la cola si no tiene nada) para seguir o empezar.
/// La página guarda lo que ve (personas, trabajo) y, si se corta la conexión, deja trabajar igual: cada toque va a una
/// cola en la tablet con su hora de reloj y un número único, y se manda solo en orden cuando vuelve la conexión. El
/// computador anota la hora que trae el toque y no confunde un reintento con un toque nuevo.
///
/// Identificación: solo el enlace del computador, en la dirección o en una cabecera.
///
/// La página no se actualiza a mano: le pregunta a Gescom su «versión» cada tres segundos; si cambió, busca lo nuevo sola.
/// </summary>
public sealed partial class ServidorTablet : IDisposable
{
    /// <summary>
    /// Bound and started in the constructor, read only by the accept loop, and stopped by Dispose.
    /// </summary>
    private readonly TcpListener _escucha;
    /// <summary>
    /// Called on every request that checks a key, so a key changed elsewhere in the program applies
    /// to the next request without restarting the listener.
    /// </summary>
    private readonly Func<string> _clave;

    /// <summary>
    /// The port actually bound, read back from the listener, so passing 0 to the constructor
    /// reports the port the operating system picked.
    /// </summary>
    public int Puerto { get; }

    /// <summary>
    /// Starts accepting connections before the constructor returns. soloLocal binds only the
    /// loopback address, so only programs on this computer can connect; otherwise every network
    /// interface is used. If the port is taken, Start throws and no accept loop is launched.
    /// </summary>
    public ServidorTablet(int puerto, Func<string> clave, bool soloLocal = false)
    {
        _clave = clave;
        _escucha = new TcpListener(soloLocal ? IPAddress.Loopback : IPAddress.Any, puerto);
        _escucha.Start();
        // For example, with puerto 0 this holds whatever free port the system assigned, which
        // callers must use to build the link for the tablet.
        Puerto = ((IPEndPoint)_escucha.LocalEndpoint).Port;
        // Fire-and-forget: the constructor does not wait for the loop, and the loop runs until
        // Dispose cancels it or an accept fails.
        _ = Task.Run(Bucle);
    }

    /// <summary>
    /// Shared by Dispose and Bucle. Cancelling it stops new accepts only; connections already
    /// handed to Atender finish on their own.
    /// </summary>
    private readonly CancellationTokenSource _fin = new();

    /// <summary>
    /// Cancels first so the loop sees the request when its pending accept ends, then stops the
    /// listener, which releases the port. Errors from Stop are ignored, so Dispose can run more
    /// than once.
    /// </summary>
    public void Dispose()
    {
        _fin.Cancel();
        try { _escucha.Stop(); } catch { }
    }

    /// <summary>
    /// Accepts in a loop and starts a separate task per client without awaiting it, so one slow or
    /// silent tablet does not delay the others.
    /// </summary>
    private async Task Bucle()
    {
        while (!_fin.IsCancellationRequested)
        {
            TcpClient c;
            // Any accept failure, not only cancellation, breaks the loop, and after that nothing
            // else is accepted until a new instance is created.
            try { c = await _escucha.AcceptTcpClientAsync(_fin.Token).ConfigureAwait(false); }
            catch { break; }
            // Each iteration has its own c, and Atender takes ownership: it disposes the client
            // when the reply is done or fails.
            _ = Task.Run(() => Atender(c));
        }
    }

    /// <summary>
    /// Reads a single line, one byte per call, so it never consumes bytes past the line end; the
    /// body is read afterwards from the same stream, and a buffered reader could swallow it.
    /// Carriage returns are dropped and the newline ends the line. Returns null when the stream
    /// ends before any byte arrives or when the line grows past the limit.
    /// </summary>
    private static async Task<string> LeerLinea(Stream st)
    {
        var bytes = new List<byte>();
        var b = new byte[1];
        // The loop keeps going while at most 8192 bytes are held, so a line without a newline
        // stops after 8193 bytes and yields null, which Atender treats like an empty line.
        while (bytes.Count <= 8192)
        {
            // At end of stream, a partial line is still returned; with nothing read, null tells
            // the caller the peer closed.
            if (await st.ReadAsync(b.AsMemory(0, 1)).ConfigureAwait(false) <= 0)
                return bytes.Count > 0 ? System.Text.Encoding.ASCII.GetString(bytes.ToArray()) : null;
            // The newline ends the line and is not kept; the collected bytes are decoded as UTF-8.
            if (b[0] == '\n') return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
            // Every carriage return is skipped, wherever it appears, so both CRLF and bare LF line
            // endings work.
            if (b[0] != '\r') bytes.Add(b[0]);
        }
        return null;
    }

    /// <summary>
    /// Content type shared by every JSON reply, whether success or error.
    /// </summary>
    private const string TipoJson = "application/json; charset=utf-8";

    /// <summary>
    /// Handles exactly one request per connection: it parses the request, builds the reply, and
    /// writes it with Connection: close, after which the using disposes the client. Socket and
    /// stream errors are swallowed because a tablet that drops mid-reply is normal; any other
    /// exception is logged, and the connection closes without a reply.
    /// </summary>
    private async Task Atender(TcpClient c)
    {
        using (c)
        try
        {
            // Both limits are 8000 ms, the same 8 seconds after which the page aborts its own
            // fetch.
            c.ReceiveTimeout = 8000;
            c.SendTimeout = 8000;
            var st = c.GetStream();

            // Pedido: «GET /ruta?consulta HTTP/1.1» y cabeceras hasta línea vacía.
            var primera = (await LeerLinea(st).ConfigureAwait(false)) ?? "";
            // For example, "GET /api/version?k=abc HTTP/1.1" gives metodo "GET" and ruta
            // "/api/version?k=abc"; the protocol part is ignored.
            var partes = primera.Split(' ');
            var metodo = partes.Length > 0 ? partes[0] : "GET";
            var ruta = partes.Length > 1 ? partes[1] : "/";
            var largo = 0;
            // Header names are compared without regard to case, so "content-length" is found as
            // "Content-Length"; a repeated header keeps its last value.
            var cabeceras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string l;
            // Stops at the blank line that ends the headers, and also when LeerLinea returns null
            // (closed stream or overlong line), because null is turned into "".
            while (!string.IsNullOrEmpty(l = (await LeerLinea(st).ConfigureAwait(false)) ?? ""))
            {
                var i = l.IndexOf(':');
                // Lines without a colon, or with the colon at position 0, are ignored; the name
                // and value are trimmed.
                if (i > 0) cabeceras[l[..i].Trim()] = l[(i + 1)..].Trim();
            }
            // A missing or unparsable Content-Length leaves largo at 0, so no body is read.
            if (cabeceras.TryGetValue("Content-Length", out var cl)) int.TryParse(cl, out largo);
            var cuerpo = "";
            // Only bodies from 1 to 262143 bytes are read; a negative, zero or larger length
            // leaves cuerpo empty, and those bytes stay unread on the socket, which closes after
            // the reply.
            if (largo > 0 && largo < 262144)
            {
                var buf = new byte[largo];
                var leidos = 0;
                // Loops because a single read can return fewer bytes than asked; if the stream
                // ends early, only the bytes that arrived are decoded.
                while (leidos < largo)
                {
                    int n = await st.ReadAsync(buf.AsMemory(leidos, largo - leidos)).ConfigureAwait(false);
                    if (n <= 0) break;
                    leidos += n;
                }
                cuerpo = System.Text.Encoding.UTF8.GetString(buf, 0, leidos);
            }

            // Las fotos de los operarios se guardan en el caché de la tablet. Lo demás no se guarda.
            string estado, tipo, leido;
            byte[] resp;
            // Every reply other than a photo tells the browser not to store it, so lists and work
            // views are always fetched fresh.
            var cache = "no-store";
            // Foto returns null both for other paths and for photo requests it refuses. A refused
            // photo then goes through Resolver: without a matching key it gets the 403 JSON reply,
            // and with a key but no photo it falls through ApiInterna to the 404 reply.
            if (Foto(ruta, cabeceras) is { } f)
            {
                (estado, tipo, resp) = f;
                // 604800 seconds is seven days. The page adds a v= number to each photo address,
                // so a changed photo gets a new address instead of waiting for the cache to
                // expire.
                cache = "max-age=604800";
            }
            else
            {
                (estado, tipo, leido) = Resolver(metodo, ruta, cabeceras, cuerpo);
                // The body is converted to bytes here so Content-Length below counts bytes, not
                // characters.
                resp = System.Text.Encoding.UTF8.GetBytes(leido);
            }

            // The header block is built from estado, which already carries the code and reason
            // (for example "403 Forbidden"). Content-Length is the byte count, so a reply
            // containing "ó" counts that character as two bytes.
            var entero = System.Text.Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {estado}\r\nContent-Type: {tipo}\r\nContent-Length: {resp.Length}\r\n" +
                $"Cache-Control: {cache}\r\nConnection: close\r\n\r\n");
            // The headers are written first and the body second, on the same stream, with no
            // chunking.
            await st.WriteAsync(entero).ConfigureAwait(false);
            await st.WriteAsync(resp).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or ObjectDisposedException) { }
        catch (Exception ex) { Bitacora.Escribir("Tablet de planta", ex); }
    }

    /// <summary>
    /// Parses the part after the first '?' into a dictionary whose keys ignore case; a repeated key
    /// keeps its last value, and a key without '=' maps to "". Values have '+' turned into a space
    /// before unescaping, so "k=a%2Bb+c" yields "a+b c": an encoded plus survives, while a literal
    /// plus becomes a space. Keys are unescaped but do not get the plus rule. A path without '?'
    /// gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> Consulta(string ruta)
    {
        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int i = ruta.IndexOf('?');
        if (i < 0) return q;
        foreach (var par in ruta[(i + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var e = par.Split('=', 2);
            q[Uri.UnescapeDataString(e[0])] = e.Length > 1 ? Uri.UnescapeDataString(e[1].Replace('+', ' ')) : "";
        }
        return q;
    }

    /// <summary>La foto de un operario (GET /api/foto?o=ID&amp;k=CLAVE), solo para un dispositivo enlazado.
    /// null si el pedido no es de una foto, no trae la clave buena o el operario no tiene foto: entonces
    /// responde lo de siempre (403 o 404).</summary>
    private (string estado, string tipo, byte[] resp)? Foto(string ruta, IReadOnlyDictionary<string, string> cabeceras)
    {
        // The path must match exactly once the query is removed; any other path is left to
        // Resolver.
        if (ruta.Split('?')[0] != "/api/foto") return null;
        var q = Consulta(ruta);
        // The header takes precedence over the k query value. The page's fetch calls send the
        // header, while its img tags can only carry the key in the address.
        string clave = cabeceras.TryGetValue("X-Gescom-Clave", out var ch) ? ch
            : q.TryGetValue("k", out var cq) ? cq : "";
        // An empty key is rejected before comparing. The byte comparison does not stop at the
        // first differing byte, and the stored key is fetched from the delegate at this moment.
        if (clave.Length == 0 || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(clave), System.Text.Encoding.UTF8.GetBytes(_clave())))
            return null;
        // A missing or non-numeric o makes this return null, and the request then ends as the 404
        // reply.
        if (!q.TryGetValue("o", out var o) || !long.TryParse(o, out var operarioId)) return null;
        byte[]? foto;
        // The connection is opened only for this lookup and is disposed before the reply is built.
        using (var cn = Db.Open()) foto = PersonalPlanta.FotoDeOperario(cn, operarioId);
        if (foto is null) return null;
        // The content type is taken from the photo bytes; when MimeDe returns null, the reply is
        // labelled image/jpeg.
        return ("200 OK", FacturaAdjunta.MimeDe(foto) ?? "image/jpeg", foto);
    }

    /// <summary>
    /// Fixes the digits and separators of every timestamp written for the page, whatever the
    /// computer's regional settings are.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The serializer settings Js uses for every JSON reply, naming properties in camelCase.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };

    /// <summary>La respuesta se decide solo con lo que el pedido trae y con la clave del enlace: este método no necesita
    /// la tablet conectada, así que se puede probar solo.</summary>
    public (string estado, string tipo, string cuerpo) Resolver(
        string metodo, string ruta, IReadOnlyDictionary<string, string> cabeceras, string cuerpo)
    {
        // All decisions are made in ResolverPedido; this wrapper only adds the version bump. The
        // check reads the serialized text, so any 200 POST whose JSON contains "ok":true counts,
        // including a resent touch that Api answers with repetido. A reply with ok false, or any
        // 400, 403 or 404, leaves the version as it was, so polling tablets reload nothing.
        var dev = ResolverPedido(metodo, ruta, cabeceras, cuerpo);
        // Solo un toque que se aplicó cuenta en la versión que la página pregunta.
        if (metodo == "POST" && dev.estado.StartsWith("200") && dev.cuerpo.Contains("\"ok\":true"))
            TabletPlanta.HuboCambio();
        // The reply is returned unchanged; the version bump is its only side effect.
        return dev;
    }

    /// <summary>
    /// Order matters: the manifest and icon are served without a key so the browser can install the
    /// page before it is linked, then the key is checked, then the root page is chosen, and only
    /// linked devices reach the API. Exceptions from the API are turned into status codes here.
    /// </summary>
    private (string estado, string tipo, string cuerpo) ResolverPedido(
        string metodo, string ruta, IReadOnlyDictionary<string, string> cabeceras, string cuerpo)
    {
        // The path without its query string, which is what every route compares against.
        string camino = ruta.Split('?')[0];
        var q = Consulta(ruta);
        // Same lookup as in Foto: the header first, then the k query value, else empty.
        string clave = cabeceras.TryGetValue("X-Gescom-Clave", out var ch) ? ch
            : q.TryGetValue("k", out var cq) ? cq : "";

        // Activos de la página.
        if (camino == "/manifest.json")
            return ("200 OK", "application/manifest+json; charset=utf-8",
                "{\"name\":\"Gescom · Planta\",\"short_name\":\"Planta\",\"start_url\":\"/\",\"display\":\"fullscreen\",\"orientation\":\"any\",\"background_color\":\"#1F2328\",\"theme_color\":\"#E67E22\",\n \"icons\":[{\"src\":\"/icono.svg\",\"sizes\":\"any\",\"type\":\"image/svg+xml\",\"purpose\":\"any\"}]}");
        // The icon the manifest and the page point to, returned as text with an SVG content type.
        if (camino == "/icono.svg")
            return ("200 OK", "image/svg+xml",
                "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 96 96\"><rect width=\"96\" height=\"96\" rx=\"22\" fill=\"#E67E22\"/><path d=\"M20 70V38l16 10V38l16 10V30l24 14v26z\" fill=\"#fff\"/></svg>");

        // Computed once per request; an empty key never links, whatever the stored key is.
        bool enlazado = clave.Length > 0 && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(clave), System.Text.Encoding.UTF8.GetBytes(_clave()));

        // Sin enlace, la raíz muestra un aviso que explica cómo enlazar el dispositivo.
        if (camino is "/" or "/index.html")
        {
            // A linked device gets the full app; an unlinked one gets the explanatory page with
            // status 403.
            return enlazado
                ? ("200 OK", "text/html; charset=utf-8", Pagina)
                : ("403 Forbidden", "text/html; charset=utf-8", PaginaSinEnlace);
        }

        // Sin enlace ninguna ruta /api/ entrega datos ni acepta toques.
        if (!enlazado) return ("403 Forbidden", TipoJson, Js(new { error = "Este dispositivo no está enlazado: escanea otra vez el código del computador de la planta." }));

        // Any unknown method or path makes ApiInterna throw KeyNotFoundException, which becomes
        // 404. Malformed JSON, a number that is not a whole number where an id is read, or a body
        // whose root is not an object becomes 400 with the exception text. Anything else
        // propagates to Atender, which logs it and closes the connection without replying.
        try { return ("200 OK", TipoJson, Api(metodo, camino, q, cuerpo)); }
        catch (KeyNotFoundException) { return ("404 Not Found", TipoJson, Js(new { error = "No existe." })); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or InvalidOperationException)
        { return ("400 Bad Request", TipoJson, Js(new { error = "Pedido mal armado: " + ex.Message })); }
    }

    /// <summary>
    /// Shown to unlinked devices. Its small script reloads the page with ?k= added when the browser
    /// still holds a key from an earlier visit and the address has none, so a device linked once
    /// recovers after the bare address is opened.
    /// </summary>
    private const string PaginaSinEnlace =
        "<!doctype html><html lang=\"es\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n" +
        "<title>Gescom · Planta</title><link rel=\"manifest\" href=\"/manifest.json\"><style>\n" +
        "body{font-family:system-ui,-apple-system,Segoe UI,Roboto,sans-serif;background:#F4F5F7;color:#1F2328;display:grid;place-items:center;min-height:100vh;margin:0;padding:24px}\n" +
        "@media (prefers-color-scheme:dark){body{background:#16181C;color:#E8EAED}}.c{max-width:520px;text-align:center}h1{font-size:26px}p{font-size:18px;line-height:1.5;opacity:.8}</style></head>\n" +
        "<body><div class=\"c\"><h1>Este dispositivo no está enlazado</h1><p>En el computador de la planta abre <b>Industria → Dispositivos de la planta</b> y escanea el código con la cámara de este dispositivo.</p></div>\n" +
        "<script>try{var k=localStorage.getItem('gescom_k');if(k&&location.search.indexOf('k=')<0)location.replace('/?k='+encodeURIComponent(k));}catch(e){}</script></body></html>";

    /// <summary>
    /// The app itself. It keeps the key from ?k= or local storage and sends it in the key header
    /// with each fetch, which is aborted after 8 seconds. Each touch goes through accion, which
    /// adds an id and a cuando time taken from the tablet clock shifted by the offset learned from
    /// each reply's ahora. When offline, or with a backlog, touches are stored and later replayed
    /// in order by mandarCola. Every 3 seconds it asks /api/version and reloads only when that
    /// number changes, and after 180 s without a touch the operator view returns to the name grid.
    /// </summary>
    private const string Pagina =
        "<!doctype html>\n" +
        "<html lang=\"es\"><head><meta charset=\"utf-8\">\n" +
        "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no\">\n" +
        "<meta name=\"theme-color\" content=\"#E67E22\"><meta name=\"mobile-web-app-capable\" content=\"yes\"><meta name=\"apple-mobile-web-app-capable\" content=\"yes\">\n" +
        "<title>Gescom · Planta</title><link rel=\"manifest\" href=\"/manifest.json\"><link rel=\"icon\" href=\"/icono.svg\">\n" +
        "<style>\n" +
        ":root{--fondo:#F4F5F7;--tarjeta:#FFFFFF;--texto:#1F2328;--tenue:#5D6570;--linea:#E1E4E8;--acento:#E67E22;--verde:#107C10;--rojo:#C42B1C;--ambar:#9A6700;--azul:#0063B1;--suave:#EEF0F3}\n" +
        "@media (prefers-color-scheme:dark){:root{--fondo:#16181C;--tarjeta:#22252B;--texto:#E8EAED;--tenue:#A3AAB3;--linea:#363A42;--suave:#2B2F36;--verde:#4CC24C;--rojo:#FF6B5E;--ambar:#E8B339;--azul:#5AA7F0}}\n" +
        "*{box-sizing:border-box;-webkit-tap-highlight-color:transparent}\n" +
        "html,body{margin:0;background:var(--fondo);color:var(--texto);font-family:system-ui,-apple-system,\"Segoe UI\",Roboto,sans-serif;font-size:18px}\n" +
        "header{display:flex;align-items:center;gap:12px;padding:12px 18px;background:var(--tarjeta);border-bottom:1px solid var(--linea);position:sticky;top:0;z-index:5}\n" +
        "header h1{font-size:20px;margin:0;flex:1}header .reloj{font-variant-numeric:tabular-nums;color:var(--tenue);font-size:18px}\n" +
        "main{padding:18px;max-width:1200px;margin:0 auto}\n" +
        "button{font:inherit;border:0;border-radius:14px;min-height:56px;padding:12px 20px;cursor:pointer;background:var(--suave);color:var(--texto);font-weight:600}\n" +
        "button:active{transform:scale(.98)}button.ok{background:var(--verde);color:#fff}button.malo{background:var(--rojo);color:#fff}button.acento{background:var(--acento);color:#fff}\n" +
        "button.chico{min-height:44px;padding:8px 14px;font-size:16px}\n" +
        ".rejilla{display:grid;grid-template-columns:repeat(auto-fill,minmax(180px,1fr));gap:14px}\n" +
        ".persona{background:var(--tarjeta);border-radius:18px;padding:18px;text-align:center;border:2px solid transparent;min-height:170px;display:flex;flex-direction:column;align-items:center;justify-content:center;gap:8px}\n" +
        ".persona .av{width:72px;height:72px;border-radius:50%;display:grid;place-items:center;font-size:28px;font-weight:700;color:#fff;background:#8A8F98;overflow:hidden}\n" +
        ".persona .av img{width:100%;height:100%;object-fit:cover;display:block}\n" +
        "#pend{display:none}\n" +
        ".persona .n{font-weight:700;font-size:19px}.persona .e{color:var(--tenue);font-size:15px}\n" +
        ".tarjeta{background:var(--tarjeta);border-radius:18px;padding:18px;margin-bottom:14px}\n" +
        ".fila{display:flex;align-items:center;gap:12px;flex-wrap:wrap}.crece{flex:1}\n" +
        ".etq{display:inline-block;border-radius:10px;padding:4px 10px;font-size:14px;font-weight:700;color:#fff}\n" +
        ".tenue{color:var(--tenue)}.grande{font-size:28px;font-weight:800}.medio{font-size:21px;font-weight:700}\n" +
        ".tarea{display:flex;align-items:center;gap:14px;padding:14px;border-radius:14px;background:var(--suave);margin-top:10px;min-height:56px}\n" +
        ".tarea.hecha{background:color-mix(in srgb,var(--verde) 18%,var(--tarjeta))}.tarea.sub{margin-left:36px}.tarea .caja{width:34px;height:34px;border-radius:9px;border:2px solid var(--tenue);display:grid;place-items:center;font-size:22px;font-weight:800;color:var(--verde)}\n" +
        ".tarea.grupo{background:transparent;font-weight:700}\n" +
        ".control{padding:14px;border-radius:14px;background:var(--suave);margin-top:10px}\n" +
        ".control input{font:inherit;font-size:22px;width:140px;min-height:52px;border-radius:12px;border:2px solid var(--linea);padding:6px 12px;background:var(--tarjeta);color:var(--texto)}\n" +
        ".aviso{border-radius:14px;padding:14px 16px;margin-bottom:14px;font-weight:600}.aviso.rojo{background:color-mix(in srgb,var(--rojo) 18%,var(--tarjeta));color:var(--rojo)}\n" +
        ".aviso.verde{background:color-mix(in srgb,var(--verde) 16%,var(--tarjeta));color:var(--verde)}.aviso.ambar{background:color-mix(in srgb,var(--ambar) 18%,var(--tarjeta));color:var(--ambar)}\n" +
        ".botones{display:flex;gap:12px;flex-wrap:wrap;margin-top:16px}.botones button{flex:1;min-width:180px}\n" +
        ".velo{position:fixed;inset:0;background:#0009;display:none;align-items:center;justify-content:center;z-index:20;padding:18px}.velo.ver{display:flex}\n" +
        ".modal{background:var(--tarjeta);border-radius:20px;padding:22px;max-width:640px;width:100%;max-height:90vh;overflow:auto}\n" +
        ".opciones{display:grid;grid-template-columns:repeat(auto-fill,minmax(200px,1fr));gap:10px;margin:12px 0}\n" +
        "textarea{font:inherit;width:100%;min-height:90px;border-radius:12px;border:2px solid var(--linea);padding:10px;background:var(--fondo);color:var(--texto)}\n" +
        ".cola .tarjeta{display:flex;gap:14px;align-items:center;flex-wrap:wrap}.barra{width:8px;align-self:stretch;border-radius:6px}\n" +
        "#sinred{display:none;width:10px;height:10px;border-radius:50%;background:var(--ambar);opacity:.85}body.sinred #sinred{display:inline-block}\n" +
        "body.sinred .solo-red{pointer-events:none;opacity:.45}\n" +
        "#toast{position:fixed;left:50%;bottom:24px;transform:translateX(-50%);background:var(--texto);color:var(--fondo);padding:14px 20px;border-radius:14px;font-weight:600;display:none;z-index:30;max-width:90vw}\n" +
        "</style></head>\n" +
        "<body>\n" +
        "<header><h1 id=\"titulo\">Gescom · Planta</h1><span id=\"sinred\" role=\"status\" aria-label=\"Sin conexión\" title=\"Sin conexión con el computador de la planta: lo que marques queda guardado con la hora real y se manda solo al volver. No cierres esta página.\"></span><span id=\"pend\"></span><button class=\"chico\" id=\"bPuesto\">Puesto</button><span class=\"reloj\" id=\"reloj\"></span></header>\n" +
        "<main id=\"app\"><p class=\"tenue\">Cargando…</p></main>\n" +
        "<div class=\"velo\" id=\"velo\"><div class=\"modal\" id=\"modal\"></div></div>\n" +
        "<div id=\"toast\"></div>\n" +
        "<script>\n" +
        "'use strict';\n" +
        "const qs=new URLSearchParams(location.search);let K=qs.get('k')||'';\n" +
        "try{if(K)localStorage.setItem('gescom_k',K);else K=localStorage.getItem('gescom_k')||'';}catch(e){}\n" +
        "let desfase=0,inicio=null,persona=null,ultimoToque=Date.now(),vista='personas';\n" +
        "let puesto=null;try{puesto=JSON.parse(localStorage.getItem('gescom_puesto')||'null');}catch(e){}\n" +
        "const $=s=>document.querySelector(s);\n" +
        "const esc=s=>String(s??'').replace(/[&<>\"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;',\"'\":'&#39;'}[c]));\n" +
        "const ahora=()=>new Date(Date.now()+desfase);\n" +
        "// Un número como lo escribe cualquiera (12-10-2026): «12,5», «12.5», «1.234,5», «-3», con espacios; el teclado de la tablet\n" +
        "// muestra coma o punto según su idioma y los dos sirven. Devuelve null si no es un número.\n" +
        "function numero(t){\n" +
        "  t=String(t??'').trim().replace(/\\s/g,'').replace(/[−–]/g,'-');\n" +
        "  if(!t)return null;\n" +
        "  if(t.includes(','))t=t.replace(/\\./g,'').replace(',','.');\n" +
        "  else if((t.match(/\\./g)||[]).length>1)t=t.replace(/\\./g,'');   // un solo punto es la coma decimal del teclado («1.234» = 1,234)\n" +
        "  if(!/^-?(\\d+\\.?\\d*|\\.\\d+)$/.test(t))return null;\n" +
        "  const v=parseFloat(t);return isFinite(v)?v:null;\n" +
        "}\n" +
        "function dur(min){min=Math.max(0,Math.floor(min));if(min<60)return min+' min';const h=Math.floor(min/60),m=min%60;return h+' h'+(m?' '+m+' min':'');}\n" +
        "// La conexión con el computador: si una consulta no llega (wifi caído, computador apagado o Gescom cerrado) se muestra\n" +
        "// el aviso rojo, los botones se apagan y se sigue reintentando; un toque que no llegó se dice en voz alta (nunca en silencio).\n" +
        "let enLinea=true,pendiente=false,version=null,revisando=false;\n" +
        "function conexion(ok){\n" +
        "  if(ok===enLinea)return;enLinea=ok;document.body.classList.toggle('sinred',!ok);\n" +
        "  if(ok){if(cola.length)mandarCola();else refrescar(true);}\n" +
        "}\n" +
        "// ── Sin conexión, la tablet sigue (12-10-2026) ──\n" +
        "// Lo que se ve se guarda en la tablet; lo que el operario marca sin conexión (tareas, controles, pausa, terminar, parada,\n" +
        "// problema) va a una cola con su hora real y un id, y se manda en orden cuando vuelve la conexión. El computador no aplica\n" +
        "// dos veces un mismo toque.\n" +
        "let cola=[];try{cola=JSON.parse(localStorage.getItem('gescom_cola')||'[]');}catch(e){}\n" +
        "let cache={};try{cache=JSON.parse(localStorage.getItem('gescom_cache')||'{}');}catch(e){}\n" +
        "function guardarCola(){try{localStorage.setItem('gescom_cola',JSON.stringify(cola));}catch(e){}pintarPendientes();}\n" +
        "function guardarCache(k,v){cache[k]=v;try{localStorage.setItem('gescom_cache',JSON.stringify(cache));}catch(e){}}\n" +
        "function pintarPendientes(){const e=$('#pend');if(e)e.textContent=String(cola.length);const d=$('#sinred');if(d)d.title='Sin conexión con el computador de la planta'+(cola.length?' · '+cola.length+' por mandar':'')+': lo que marques queda guardado con la hora real y se manda solo al volver. No cierres esta página.';}\n" +
        "function tsLocal(d){const p=n=>String(n).padStart(2,'0');return d.getFullYear()+'-'+p(d.getMonth()+1)+'-'+p(d.getDate())+'T'+p(d.getHours())+':'+p(d.getMinutes())+':'+p(d.getSeconds());}\n" +
        "function nuevoId(){return Date.now().toString(36)+'-'+Math.random().toString(36).slice(2,10);}\n" +
        "async function accion(ruta,cuerpo,texto,local){\n" +
        "  cuerpo=Object.assign({},cuerpo,{id:nuevoId(),cuando:tsLocal(ahora())});\n" +
        "  if(enLinea&&!cola.length){\n" +
        "    try{return await api(ruta,cuerpo,true);}catch(e){if(e.message!=='red')throw e;}\n" +
        "  }\n" +
        "  cola.push({ruta:ruta,cuerpo:cuerpo,texto:texto});guardarCola();\n" +
        "  if(local)try{local();}catch(e){}\n" +
        "  toast('Guardado ✓',1500);\n" +
        "  return {ok:true,guardado:true};\n" +
        "}\n" +
        "// Mientras hay conexión, la tablet guarda el trabajo de todos los que están trabajando (una sola consulta), y deja «sin\n" +
        "// trabajo» a los libres: así cualquiera puede seguir sin conexión aunque nunca se haya tocado su nombre aquí.\n" +
        "let guardando=false;\n" +
        "async function guardarTrabajos(personas){\n" +
        "  if(guardando||!enLinea)return;guardando=true;\n" +
        "  try{\n" +
        "    const j=await api('/api/trabajos');\n" +
        "    const hay={};(j.trabajos||[]).forEach(t=>{hay[t.operario]=1;guardarCache('t'+t.operario,{ahora:j.ahora,trabajo:t.trabajo});});\n" +
        "    ((personas&&personas.personas)||[]).forEach(p=>{if(!hay[p.id])guardarCache('t'+p.id,{ahora:j.ahora,trabajo:null});});\n" +
        "  }catch(e){}finally{guardando=false;}\n" +
        "}\n" +
        "let mandando=false;\n" +
        "async function mandarCola(){\n" +
        "  if(mandando||!cola.length)return;mandando=true;const malos=[];let n=0;\n" +
        "  try{\n" +
        "    while(cola.length){\n" +
        "      const a=cola[0];let r;\n" +
        "      try{r=await api(a.ruta,a.cuerpo,true);}catch(e){if(e.message==='red')break;r={ok:false,error:'no se pudo leer la respuesta'};}\n" +
        "      cola.shift();guardarCola();n++;\n" +
        "      if(r&&r.ok===false)malos.push(esc(a.texto||a.ruta)+': '+esc(r.error||''));\n" +
        "    }\n" +
        "  }finally{mandando=false;}\n" +
        "  if(!n)return;\n" +
        "  if(malos.length)abrirModal('<div class=\"medio\">Se mandó lo marcado sin conexión</div><p>'+(n-malos.length)+' quedaron bien. Estos no se pudieron aplicar (avisa al supervisor):</p><div class=\"aviso ambar\">'+malos.join('<br>')+'</div><div class=\"botones\"><button class=\"ok\" id=\"bEntendido\">Entendido</button></div>'),$('#bEntendido').onclick=cerrarModal;\n" +
        "  refrescar(true);\n" +
        "}\n" +
        "async function api(ruta,cuerpo,sinAviso){\n" +
        "  let r;\n" +
        "  try{\n" +
        "    const ctl=new AbortController();const t=setTimeout(()=>ctl.abort(),8000);\n" +
        "    r=await fetch(ruta,{method:cuerpo?'POST':'GET',headers:{'X-Gescom-Clave':K,'Content-Type':'application/json'},body:cuerpo?JSON.stringify(cuerpo):undefined,signal:ctl.signal,cache:'no-store'});\n" +
        "    clearTimeout(t);\n" +
        "  }catch(e){\n" +
        "    conexion(false);\n" +
        "    if(cuerpo&&!sinAviso)avisoNoLlego();\n" +
        "    throw new Error('red');\n" +
        "  }\n" +
        "  conexion(true);\n" +
        "  const j=await r.json().catch(()=>({error:'Respuesta inválida'}));\n" +
        "  if(j.ahora){desfase=new Date(j.ahora)-Date.now();}\n" +
        "  if(r.status===403){$('#app').innerHTML='<div class=\"aviso rojo\">'+esc(j.error||'Este dispositivo no está enlazado.')+'</div>';throw new Error('clave');}\n" +
        "  return j;\n" +
        "}\n" +
        "function toast(t,ms){const e=$('#toast');e.textContent=t;e.style.display='block';clearTimeout(e._t);e._t=setTimeout(()=>e.style.display='none',ms||3500);}\n" +
        "function cerrarModal(){$('#velo').classList.remove('ver');if(pendiente)setTimeout(()=>refrescar(true),50);}\n" +
        "function avisoNoLlego(){cerrarModalSinRefresco();abrirModal('<div class=\"medio\">No llegó al computador</div><div class=\"aviso rojo\" style=\"margin-top:12px\">Se cortó la conexión justo al tocar: eso NO quedó marcado.</div><p>Cuando desaparezca el aviso rojo de arriba, vuelve a tocarlo.</p><div class=\"botones\"><button class=\"acento\" id=\"bEntendido\">Entendido</button></div>');$('#bEntendido').onclick=cerrarModal;$('#bEntendido').style.pointerEvents='auto';$('#bEntendido').style.opacity='1';}\n" +
        "function cerrarModalSinRefresco(){$('#velo').classList.remove('ver');}\n" +
        "function abrirModal(html){$('#modal').innerHTML=html;$('#velo').classList.add('ver');}\n" +
        "$('#velo').addEventListener('click',e=>{if(e.target.id==='velo')cerrarModal();});\n" +
        "document.addEventListener('pointerdown',()=>ultimoToque=Date.now(),true);\n" +
        "setInterval(()=>{\n" +
        "  const t=ahora();$('#reloj').textContent=t.toLocaleTimeString('es-CL',{hour:'2-digit',minute:'2-digit'});\n" +
        "  document.querySelectorAll('[data-desde]').forEach(el=>{const d=new Date(el.dataset.desde);el.textContent=dur((t-d)/60000);});\n" +
        "  if(vista==='persona'&&Date.now()-ultimoToque>180000){persona=null;mostrarPersonas();}\n" +
        "},1000);\n" +
        "// Casi en vivo: cada 3 segundos se pregunta la «versión» de la planta (una consulta mínima); solo si cambió se recarga lo\n" +
        "// que se ve. Con un modal abierto o escribiendo una medida, queda pendiente y entra al terminar.\n" +
        "function ocupado(){const a=document.activeElement;return $('#velo').classList.contains('ver')||(a&&(a.tagName==='INPUT'||a.tagName==='TEXTAREA'));}\n" +
        "function refrescar(forzar){\n" +
        "  if(!inicio){arrancar();return;}\n" +
        "  if(enLinea&&cola.length){mandarCola();return;}\n" +
        "  if(ocupado()){pendiente=true;return;}\n" +
        "  pendiente=false;\n" +
        "  if(vista==='personas')mostrarPersonas(true);else if(persona)mostrarPersona(true);\n" +
        "}\n" +
        "async function revisar(forzar){\n" +
        "  if(revisando||document.hidden)return;revisando=true;\n" +
        "  try{const j=await api('/api/version');const cambio=version!==null&&j.v!==version;version=j.v;if(cola.length)mandarCola();else{if(cambio||forzar||pendiente)refrescar();if(cambio&&vista!=='personas')guardarTrabajos(cache.personas);}}\n" +
        "  catch(e){}finally{revisando=false;}\n" +
        "}\n" +
        "setInterval(()=>revisar(false),3000);\n" +
        "document.addEventListener('visibilitychange',()=>{if(!document.hidden)revisar(true);});\n" +
        "window.addEventListener('pageshow',()=>revisar(true));window.addEventListener('focus',()=>revisar(true));\n" +
        "window.addEventListener('online',()=>revisar(true));window.addEventListener('offline',()=>conexion(false));\n" +
        "document.addEventListener('focusout',()=>{if(pendiente)setTimeout(()=>{if(!ocupado())refrescar();},300);});\n" +
        "\n" +
        "async function arrancar(){\n" +
        "  pintarPendientes();\n" +
        "  try{inicio=await api('/api/inicio');guardarCache('inicio',inicio);}catch(e){\n" +
        "    if(e.message!=='red')return;\n" +
        "    if(cache.inicio&&!inicio){inicio=cache.inicio;}else{setTimeout(arrancar,3000);return;}\n" +
        "  }\n" +
        "  if(cola.length&&enLinea)mandarCola();\n" +
        "  $('#titulo').textContent=(inicio.empresa||'Gescom')+' · Planta';\n" +
        "  pintarPuesto();\n" +
        "  if(!puesto)elegirPuesto();else mostrarPersonas();\n" +
        "}\n" +
        "function pintarPuesto(){$('#bPuesto').textContent=puesto?('Puesto: '+puesto.nombre):'Todas las etapas';}\n" +
        "$('#bPuesto').onclick=()=>elegirPuesto();\n" +
        "function elegirPuesto(){\n" +
        "  const ops=[{id:0,nombre:'Todas las etapas'}].concat(inicio.puestos);\n" +
        "  abrirModal('<div class=\"medio\">¿En qué puesto está este dispositivo?</div><p class=\"tenue\">Así muestra primero el trabajo de esa etapa. Se puede cambiar cuando quieras.</p><div class=\"opciones\">'+\n" +
        "    ops.map(p=>'<button data-p=\"'+p.id+'\">'+esc(p.nombre)+'</button>').join('')+'</div>');\n" +
        "  $('#modal').querySelectorAll('[data-p]').forEach(b=>b.onclick=()=>{const id=+b.dataset.p;puesto=id?ops.find(o=>o.id===id):null;\n" +
        "    try{localStorage.setItem('gescom_puesto',JSON.stringify(puesto));}catch(e){} pintarPuesto();cerrarModal();mostrarPersonas();});\n" +
        "}\n" +
        "async function mostrarPersonas(silencio){\n" +
        "  vista='personas';persona=null;\n" +
        "  let j;\n" +
        "  if(!enLinea&&cache.personas)j=cache.personas;\n" +
        "  else{try{j=await api('/api/personas');guardarCache('personas',j);guardarTrabajos(j);}catch(e){if(e.message!=='red'||!cache.personas)return;j=cache.personas;}}\n" +
        "  if(vista!=='personas')return;\n" +
        "  $('#app').innerHTML='<div class=\"medio\" style=\"margin-bottom:12px\">¿Quién eres?</div>'+\n" +
        "    (j.personas.length?'':'<div class=\"aviso ambar\">No hay operarios activos. Agrégalos en Gescom (Industria → Habilidades y turnos).</div>')+\n" +
        "    '<div class=\"rejilla\">'+j.personas.map(p=>'<div class=\"persona\" data-id=\"'+p.id+'\"><div class=\"av\" style=\"background:'+(p.trabajando?esc(p.color||'#E67E22'):'#8A8F98')+'\">'+\n" +
        "      (p.foto?'<img alt=\"\" src=\"/api/foto?o='+p.id+'&v='+p.foto+'&k='+encodeURIComponent(K)+'\" onerror=\"this.remove()\">':esc(p.iniciales))+'</div>'+\n" +
        "      '<div class=\"n\">'+esc(p.nombre)+'</div><div class=\"e\">'+(p.trabajando?'N° '+p.numero+' · '+esc(p.etapa)+' · <span data-desde=\"'+p.desde+'\"></span>':'Libre')+'</div></div>').join('')+'</div>'+\n" +
        "    (j.ausentes.length?'<p class=\"tenue\" style=\"margin-top:16px\">Hoy no vienen: '+j.ausentes.map(esc).join(', ')+'</p>':'');\n" +
        "  document.querySelectorAll('.persona').forEach(el=>el.onclick=()=>{persona=j.personas.find(p=>p.id===+el.dataset.id);ultimoToque=Date.now();mostrarPersona();});\n" +
        "}\n" +
        "async function mostrarPersona(silencio){\n" +
        "  vista='persona';\n" +
        "  const ck='t'+persona.id;let j;\n" +
        "  if(!enLinea&&cache[ck])j=cache[ck];\n" +
        "  else{try{j=await api('/api/trabajo?operario='+persona.id);guardarCache(ck,j);}catch(e){if(e.message!=='red')return;j=cache[ck]||(persona.trabajando?null:{trabajo:null});}}\n" +
        "  if(!j){$('#app').innerHTML='<div class=\"fila\" style=\"margin-bottom:12px\"><button class=\"chico\" id=\"bSalir\">← Salir</button><div class=\"medio crece\">Hola, '+esc(persona.nombre.split(' ')[0])+'</div></div><div class=\"aviso ambar\">Tu trabajo todavía no está aquí. Espera un momento y vuelve a tocar tu nombre.</div>';$('#bSalir').onclick=()=>mostrarPersonas();return;}\n" +
        "  const w=j.trabajo;\n" +
        "  // Cambios a lo guardado en la tablet (lo que se marca sin conexión se ve al tiro)\n" +
        "  const tocar=f=>{f(w);guardarCache(ck,j);};\n" +
        "  const libre=ids=>{(cache.personas?.personas||[]).forEach(p=>{if(ids.includes(p.id)){p.trabajando=false;p.numero=null;p.etapa='';}});guardarCache('personas',cache.personas);ids.forEach(i=>guardarCache('t'+i,{trabajo:null}));};\n" +
        "  if(!w)return mostrarCola();\n" +
        "  const parada=w.parada?'<div class=\"aviso rojo\">La máquina está detenida desde las '+esc(w.parada.desde.substr(11,5))+': '+esc(w.parada.motivo)+'<div class=\"botones\"><button class=\"ok\" id=\"bVolvio\">Volvió la máquina</button></div></div>':'';\n" +
        "  $('#app').innerHTML='<div class=\"fila\" style=\"margin-bottom:12px\"><button class=\"chico\" id=\"bSalir\">← Salir</button><div class=\"medio crece\">Hola, '+esc(persona.nombre.split(' ')[0])+'</div></div>'+parada+\n" +
        "    '<div class=\"tarjeta\"><div class=\"fila\"><span class=\"etq\" style=\"background:'+esc(w.color||'#E67E22')+'\">'+esc(w.etapa)+'</span><span class=\"tenue\">'+esc(w.centro)+'</span></div>'+\n" +
        "    '<div class=\"grande\" style=\"margin-top:8px\">Orden N° '+w.numero+' · '+esc(w.cliente)+'</div><div class=\"tenue\" style=\"margin-top:4px\">'+esc(w.resumen)+'</div>'+\n" +
        "    (w.observaciones?'<div class=\"aviso ambar\" style=\"margin-top:12px\">'+esc(w.observaciones)+'</div>':'')+\n" +
        "    '<div class=\"fila\" style=\"margin-top:12px\"><div class=\"crece\">Llevas <b data-desde=\"'+w.desde+'\"></b>'+(w.minEstandar>0?' <span class=\"tenue\">· el estándar es '+dur(w.minEstandar)+'</span>':'')+'</div>'+\n" +
        "    (w.companeros.length?'<div class=\"tenue\">Contigo: '+w.companeros.map(esc).join(', ')+'</div>':'')+'</div></div>'+\n" +
        "    (w.tareas.length?'<div class=\"tarjeta\"><div class=\"medio\">Paso a paso</div>'+w.tareas.map(t=>'<div class=\"tarea '+(t.hecha?'hecha ':'')+(t.sub?'sub ':'')+(t.grupo?'grupo':'')+'\" data-t=\"'+t.id+'\" data-h=\"'+(t.hecha?1:0)+'\" data-g=\"'+(t.grupo?1:0)+'\">'+\n" +
        "      (t.grupo?'':'<div class=\"caja\">'+(t.hecha?'✓':'')+'</div>')+'<div class=\"crece\">'+esc(t.nombre)+'</div><div class=\"tenue\">'+esc(t.detalle)+'</div></div>').join('')+'</div>':'')+\n" +
        "    (w.controles.length?'<div class=\"tarjeta\"><div class=\"medio\">Control de calidad</div>'+w.controles.map(c=>'<div class=\"control\"><div class=\"fila\"><div class=\"crece\"><b>'+esc(c.nombre)+'</b>'+(c.pcc?' <span class=\"etq\" style=\"background:var(--rojo)\">PUNTO CRÍTICO</span>':'')+\n" +
        "      '<div class=\"tenue\">'+esc(c.rango)+(c.piezas>1?' · revisar '+c.piezas+' piezas':'')+'</div>'+(c.aviso?'<div class=\"tenue\" style=\"color:var(--ambar)\">'+esc(c.aviso)+'</div>':'')+'</div>'+\n" +
        "      '<div style=\"font-weight:700;color:'+(c.pend||c.aprobado===null?'var(--ambar)':c.aprobado?'var(--verde)':'var(--rojo)')+'\">'+(c.pend?'Guardado · '+esc(c.ultimo):c.aprobado===null?'Falta':(c.aprobado?'Aprobado · ':'Rechazado · ')+esc(c.ultimo))+'</div></div>'+\n" +
        "      '<div class=\"botones\">'+(c.medida?'<input type=\"text\" inputmode=\"decimal\" autocomplete=\"off\" autocorrect=\"off\" spellcheck=\"false\" placeholder=\"'+esc(c.unidad)+'\" id=\"v'+c.id+'\"><button class=\"acento\" data-c=\"'+c.id+'\" data-m=\"1\">Guardar medida</button>'\n" +
        "        :'<button class=\"ok\" data-c=\"'+c.id+'\" data-s=\"1\">Sí, está bien</button><button class=\"malo\" data-c=\"'+c.id+'\" data-s=\"0\">No</button>')+'</div></div>').join('')+'</div>':'')+\n" +
        "    '<div class=\"botones\"><button id=\"bPausar\">Pausar</button><button id=\"bParada\"'+(w.centroId?'':' disabled')+'>La máquina se detuvo</button><button id=\"bProblema\">Problema con la pieza</button><button class=\"ok\" id=\"bTerminar\">Terminar «'+esc(w.etapa)+'»</button></div>';\n" +
        "  $('#bSalir').onclick=()=>mostrarPersonas();\n" +
        "  document.querySelectorAll('.tarea[data-t]').forEach(el=>{if(el.dataset.g==='1')return;el.onclick=async()=>{const id=+el.dataset.t,hecha=el.dataset.h!=='1';\n" +
        "    const t0=w.tareas.find(x=>x.id===id);\n" +
        "    const r=await accion('/api/tarea',{operario:persona.id,orden:w.orden,tarea:id,hecha:hecha},'Tarea «'+(t0?t0.nombre:id)+'»',()=>tocar(x=>{const t=x.tareas.find(y=>y.id===id);if(t){t.hecha=hecha;t.detalle=hecha?tsLocal(ahora()).substr(11,5)+' · sin mandar':'';}}));\n" +
        "    if(!r.ok)toast(r.error);mostrarPersona();};});\n" +
        "  document.querySelectorAll('[data-c]').forEach(b=>b.onclick=async()=>{const id=+b.dataset.c;const cuerpo={operario:persona.id,orden:w.orden,punto:id};\n" +
        "    if(b.dataset.m){const v=numero($('#v'+id).value);if(v===null){toast('Escribe la medida con números (por ejemplo 12,5)');return;}cuerpo.valor=v;}else cuerpo.sino=b.dataset.s==='1';\n" +
        "    const c0=w.controles.find(x=>x.id===id);\n" +
        "    const r=await accion('/api/control',cuerpo,'Control «'+(c0?c0.nombre:id)+'»',()=>tocar(x=>{const c=x.controles.find(y=>y.id===id);if(c){c.pend=true;c.ultimo=cuerpo.valor!==undefined?String(cuerpo.valor)+' '+(c.unidad||''):(cuerpo.sino?'Sí':'No');}}));\n" +
        "    if(!r.ok)toast(r.error);else if(!r.guardado)toast(r.mas.aprobado?'Aprobado':'Rechazado: avisa al supervisor',r.mas.aprobado?2500:5000);mostrarPersona();});\n" +
        "  $('#bPausar').onclick=async()=>{const r=await accion('/api/pausar',{operario:persona.id},'Pausa de '+persona.nombre,()=>libre([persona.id]));\n" +
        "    if(!r.ok)toast(r.error);else if(!r.guardado)toast('En pausa. Tus compañeros siguen.');mostrarPersonas();};\n" +
        "  if(w.parada)$('#bVolvio').onclick=async()=>{const r=await accion('/api/volvio',{parada:w.parada.id,centro:w.centroId},'Volvió '+(w.centro||'la máquina'),()=>tocar(x=>{x.parada=null;}));if(!r.ok)toast(r.error);mostrarPersona();};\n" +
        "  $('#bParada').onclick=()=>{abrirModal('<div class=\"medio\">¿Por qué se detuvo '+esc(w.centro)+'?</div><div class=\"opciones\">'+inicio.motivosParada.map(m=>'<button data-m=\"'+esc(m)+'\">'+esc(m)+'</button>').join('')+'</div><button id=\"bCancelar\">Cancelar</button>');\n" +
        "    $('#bCancelar').onclick=cerrarModal;$('#modal').querySelectorAll('[data-m]').forEach(b=>b.onclick=async()=>{const m=b.dataset.m;\n" +
        "      const r=await accion('/api/parada',{centro:w.centroId,motivo:m},'Parada de '+(w.centro||'la máquina'),()=>tocar(x=>{x.parada={id:0,motivo:m,desde:tsLocal(ahora())};}));cerrarModal();if(!r.ok)toast(r.error);mostrarPersona();});};\n" +
        "  $('#bProblema').onclick=()=>{abrirModal('<div class=\"medio\">¿Qué pasó con la pieza?</div><div class=\"opciones\">'+inicio.motivosProblema.map(m=>'<button data-m=\"'+esc(m)+'\">'+esc(m)+'</button>').join('')+\n" +
        "    '</div><textarea id=\"tDesc\" placeholder=\"Cuéntalo en pocas palabras (opcional)\"></textarea><div class=\"fila\" style=\"margin-top:10px\"><span>Cantidad</span><input id=\"tCant\" type=\"text\" inputmode=\"decimal\" autocomplete=\"off\" inputmode=\"decimal\" value=\"1\" style=\"font:inherit;width:110px;min-height:48px;border-radius:12px;border:2px solid var(--linea);padding:6px;background:var(--fondo);color:var(--texto)\"></div><div class=\"botones\"><button id=\"bCancelar\">Cancelar</button></div>');\n" +
        "    $('#bCancelar').onclick=cerrarModal;$('#modal').querySelectorAll('[data-m]').forEach(b=>b.onclick=async()=>{const r=await accion('/api/problema',{operario:persona.id,motivo:b.dataset.m,descripcion:$('#tDesc').value,cantidad:numero($('#tCant').value)||1},'Problema con la pieza');\n" +
        "      cerrarModal();if(!r.guardado)toast(r.ok?'Avisado: el supervisor lo verá en Calidad.':r.error,4000);mostrarPersona();});};\n" +
        "  $('#bTerminar').onclick=()=>{const fin=async()=>{cerrarModal();\n" +
        "      const juntos=(cache.personas?.personas||[]).filter(p=>p.trabajando&&p.numero===w.numero&&p.etapa===w.etapa).map(p=>p.id).concat([persona.id]);\n" +
        "      const r=await accion('/api/terminar',{operario:persona.id,orden:w.orden,etapa:w.etapaId},'Terminar «'+w.etapa+'» de la orden N° '+w.numero,()=>libre(juntos));\n" +
        "      if(!r.ok){toast(r.error,5000);return;}if(!r.guardado)toast('¡Listo! '+(r.mas||''),5000);mostrarPersonas();};\n" +
        "    if(!w.falta.length)return fin();\n" +
        "    abrirModal('<div class=\"medio\">Antes de terminar</div><div class=\"aviso ambar\" style=\"margin-top:12px\">Falta: '+w.falta.map(esc).join(', ')+'.</div><div class=\"botones\"><button id=\"bVolver\">Volver y completar</button><button class=\"ok\" id=\"bIgual\">Terminar igual</button></div>');\n" +
        "    $('#bVolver').onclick=cerrarModal;$('#bIgual').onclick=fin;};\n" +
        "}\n" +
        "async function mostrarCola(){\n" +
        "  vista='persona';\n" +
        "  let j;\n" +
        "  if(!enLinea){$('#app').innerHTML='<div class=\"fila\" style=\"margin-bottom:12px\"><button class=\"chico\" id=\"bSalir\">← Salir</button><div class=\"medio crece\">Hola, '+esc(persona.nombre.split(' ')[0])+'</div></div><div class=\"aviso ambar\">No tienes nada en curso. Para empezar una orden nueva, espera un momento y vuelve a tocar tu nombre.</div>';$('#bSalir').onclick=()=>mostrarPersonas();return;}\n" +
        "  try{j=await api('/api/cola'+(puesto?'?etapa='+puesto.id:''));}catch(e){return;}\n" +
        "  $('#app').innerHTML='<div class=\"fila\" style=\"margin-bottom:12px\"><button class=\"chico\" id=\"bSalir\">← Salir</button><div class=\"medio crece\">Hola, '+esc(persona.nombre.split(' ')[0])+' · ¿qué vas a hacer?</div></div>'+\n" +
        "    (j.cola.length?'':'<div class=\"aviso verde\">No hay órdenes esperando en '+esc(puesto?puesto.nombre:'la planta')+'.</div>')+\n" +
        "    '<div class=\"cola\">'+j.cola.map(c=>'<div class=\"tarjeta\"><div class=\"barra\" style=\"background:'+esc(c.color||'#E67E22')+'\"></div><div class=\"crece\"><div class=\"medio\">N° '+c.numero+' · '+esc(c.cliente)+'</div>'+\n" +
        "      '<div class=\"tenue\">'+esc(c.resumen)+'</div><div class=\"tenue\">'+esc(c.etapa)+' · '+esc(c.avance)+' · <span style=\"color:'+(c.atrasada?'var(--rojo)':'inherit')+'\">'+esc(c.cuando)+'</span>'+\n" +
        "      (c.trabajando.length?' · Trabajando: '+c.trabajando.map(esc).join(', '):'')+'</div></div>'+\n" +
        "      (c.afuera?'<span class=\"tenue\">En el proveedor</span>':'<button class=\"acento solo-red\" data-o=\"'+c.orden+'\" data-e=\"'+c.etapaId+'\">'+esc(c.boton)+'</button>')+'</div>').join('')+'</div>';\n" +
        "  $('#bSalir').onclick=()=>mostrarPersonas();\n" +
        "  document.querySelectorAll('[data-o]').forEach(b=>b.onclick=async()=>{const r=await api('/api/empezar',{operario:persona.id,orden:+b.dataset.o,etapa:+b.dataset.e});\n" +
        "    if(!r.ok){toast(r.error,5000);return;}if(r.mas&&r.mas.length)toast(r.mas.join(' · '),5000);mostrarPersona();});\n" +
        "}\n" +
        "arrancar();\n" +
        "</script>\n" +
        "</body></html>";

    /// <summary>Hora local sin «Z», o vacío si no hay: la tablet la lee igual que su propio reloj.</summary>
    private static string Ts(DateTime? d) => d is { } x ? x.ToString("yyyy-MM-ddTHH:mm:ss", Inv) : "";

    /// <summary>
    /// Shapes one job into the JSON the page renders and caches. Times go through Ts, so they carry
    /// no time zone, and parada is null when no stop is open. For each task, detalle is "2 de 4"
    /// for a group with 2 of 4 sub-tasks done, "HH:mm · name" for a finished task (without the name
    /// part when nobody is recorded), and "" otherwise. falta lists what FaltaParaTerminar reports,
    /// and the page shows it before letting the operator finish.
    /// </summary>
    private static object TrabajoJson(TerminalPlantaService.Trabajo w) => new
    {
        orden = w.OrdenId, numero = w.Numero, cliente = w.Cliente, resumen = w.Resumen,
        etapaId = w.EtapaId, etapa = w.Etapa, color = w.Color,
        desde = Ts(w.Desde), minEstandar = w.MinEstandar,
        centroId = w.CentroId, centro = w.Centro, observaciones = w.Observaciones,
        companeros = w.Companeros,
        parada = w.ParadaAbierta is { } pa ? new { id = pa.Id, motivo = pa.Motivo, desde = Ts(pa.Inicio) } : null,
        tareas = w.Tareas.Select(t => new
        {
            id = t.TareaId, nombre = t.Nombre, hecha = t.Hecha,
            grupo = t.TieneSubtareas, sub = t.EsSubtarea,
            detalle = t.TieneSubtareas ? $"{t.SubHechas} de {t.SubTotal}"
                      : t.Hecha ? $"{t.HechaEn:HH:mm}" + (t.Quien.Length > 0 ? " · " + t.Quien : "") : ""
        }),
        controles = w.Controles.Select(c => new
        {
            id = c.Punto.Id, nombre = c.Punto.Nombre, medida = c.Punto.EsMedida,
            unidad = c.Punto.Unidad, rango = c.Punto.RangoTxt, pcc = c.Punto.EsPcc,
            piezas = c.Piezas, aprobado = c.Aprobado, ultimo = c.Ultimo,
            aviso = c.AvisoInstrumento
        }),
        falta = TerminalPlantaService.FaltaParaTerminar(w)
    };

    /// <summary>
    /// Runs ApiInterna while ignoring resent touches. A POST body carrying a string id of 5 to 79
    /// characters is first looked up in fabrica_tablet_recibidos; if it is already there, nothing
    /// is applied and the reply is ok with repetido. Otherwise the request runs and the id is
    /// recorded afterwards, whatever the reply says. So a resend of a touch that came back with an
    /// error still gets ok with repetido, while a request that threw records nothing and is applied
    /// again when resent.
    /// </summary>
    private static string Api(string metodo, string camino, Dictionary<string, string> q, string cuerpo)
    {
        // --- Toque con número único ---
        // La tablet se queda sin conexión y junta los toques; al volver, manda la cola completa. Un pedido ya mandado que no vio
        // la respuesta se reenviaría y aplicaría dos veces: tareas, controles, paradas y piezas malas. Cada toque lleva un id
        // único; lo ya recibido no se aplica, pero se le acusa ✓ igual.
        string idToque = null;
        // GET requests and empty bodies are never looked up, so reads are not recorded.
        if (metodo == "POST" && cuerpo.Length > 0)
        {
            try
            {
                // A separate short parse only to read the id; ApiInterna parses the body again for
                // its own use.
                using var chico = System.Text.Json.JsonDocument.Parse(cuerpo);
                if (chico.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var v = idEl.GetString();
                    // The page builds ids as a base-36 timestamp, a dash and up to 8 random
                    // characters, roughly 17 to 18 characters, well inside the 5 to 79 range; an
                    // id outside that range is treated as no id.
                    if (v is { Length: > 4 and < 80 }) idToque = v;
                }
            }
            catch (System.Text.Json.JsonException) { /* sin id: se aplica como un toque cualquiera */ }
        }
        if (idToque is not null)
        {
            using var cn0 = Db.Open();
            // The repeated-touch reply still carries ahora, so the page keeps correcting its clock
            // offset while it replays a backlog.
            if (Db.Scalar<long>(cn0, "SELECT COUNT(*) FROM fabrica_tablet_recibidos WHERE id = $i",
                ("$i", idToque)) > 0)
                return Js(new { ok = true, repetido = true, ahora = Ts(System.DateTime.Now) });
        }
        // The real work runs between the lookup and the insert, on its own connections.
        var resp = ApiInterna(metodo, camino, q, cuerpo);
        if (idToque is not null)
        {
            try
            {
                using var cn = Db.Open();
                // INSERT OR IGNORE makes recording an id that already exists a no-op instead of an
                // error. Times are stored as "yyyy-MM-dd HH:mm:ss" text, so comparing them as
                // strings gives chronological order.
                Db.Execute(cn, "INSERT OR IGNORE INTO fabrica_tablet_recibidos (id, en) VALUES ($i, $e)",
                    ("$i", idToque), ("$e", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv)));
                // Each recorded touch also deletes ids older than seven days, so the table only
                // holds a week of history; an id resent after that is applied as new.
                Db.Execute(cn, "DELETE FROM fabrica_tablet_recibidos WHERE en < $d",
                    ("$d", System.DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd HH:mm:ss", Inv)));
            }
            catch (Exception ex) { Bitacora.Escribir("Tablet de planta: recibidos", ex); }
        }
        // If recording failed, the error is only logged and the reply is still returned, because
        // the touch has already been applied.
        return resp;
    }

    /// <summary>
    /// Parses the body (an empty body counts as "{}"), picks the time the touch is booked at, and
    /// routes by method and path to the plant services. The helper readers look in the JSON first
    /// and then in the query string, so a GET can pass operario or etapa in the address. A
    /// combination that matches no case ends in KeyNotFoundException.
    /// </summary>
    private static string ApiInterna(string metodo, string camino, Dictionary<string, string> q, string cuerpo)
    {
        var ahora = DateTime.Now;   // hora local, la misma de los partes de planta
        // Malformed JSON throws JsonException here, and ResolverPedido turns it into 400.
        using var doc = cuerpo.Length > 0 ? System.Text.Json.JsonDocument.Parse(cuerpo)
                                          : System.Text.Json.JsonDocument.Parse("{}");
        var raiz = doc.RootElement;
        // Con trabajo sin conexión la tablet manda la hora a la que ocurrió el toque. Solo se acepta una hora de hasta
        // 36 h atrás y no más de 2 min adelantada respecto del computador; si no, se anota la hora del computador.
        if (metodo == "POST")
        {
            // txtJson is a local function declared further down; C# lets it be called before its
            // declaration.
            var cuando = txtJson(raiz, "cuando");
            // Worked example with the computer at 10:00:00: a cuando of 09:15:00 the same day
            // books the touch at 09:15. A cuando of 10:01:30 passes the two-minute window but is
            // capped at 10:00:00. A cuando of 10:05, or one 37 hours back, fails the window and is
            // replaced by 10:00:00. At least 16 characters are needed, enough for
            // "yyyy-MM-ddTHH:mm", and the parsed time has no zone, so it is read as local clock
            // time.
            if (cuando is { Length: >= 16 } && DateTime.TryParse(cuando, Inv, System.Globalization.DateTimeStyles.None, out var cl)
                && cl <= ahora.AddMinutes(2) && cl >= ahora.AddHours(-36))
                ahora = cl < ahora ? cl : ahora;
        }
        // Reads a whole number from the JSON when the property is a JSON number; otherwise it
        // tries the query string, and else returns 0. A string such as "7" in the JSON therefore
        // gives 0 unless the query also has it, and a JSON value like 7.5 throws FormatException,
        // which becomes 400.
        long num(string n) => raiz.TryGetProperty(n, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number
            ? e.GetInt64() : q.TryGetValue(n, out var v) && long.TryParse(v, out var l) ? l : 0;
        // A JSON string value wins; otherwise the query value is used, else ""; a JSON null string
        // also becomes "".
        string txtJson(System.Text.Json.JsonElement r, string n) => r.TryGetProperty(n, out var e)
            && e.ValueKind == System.Text.Json.JsonValueKind.String ? (e.GetString() ?? "") : (q.GetValueOrDefault(n) ?? "");
        string txt(string n) => txtJson(raiz, n);
        // Only JSON numbers count, so a text measure like "12,5" gives null; the page converts
        // what is typed with its numero function before sending.
        double? dbl(string n) => raiz.TryGetProperty(n, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number ? e.GetDouble() : null;
        // Only the literals true and false count; anything else, including "true" as a string,
        // gives null.
        bool? bln(string n) => raiz.TryGetProperty(n, out var e)
            && e.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? e.GetBoolean() : null;

        // Any method other than GET or POST skips both inner switches and ends in the final throw.
        switch (metodo)
        {
            case "GET":
                switch (camino)
                {
                    // The reply is kept minimal because every linked page asks for it every three
                    // seconds; ahora also corrects the tablet clock.
                    case "/api/version":
                        // Lo que esta página pregunta cada tres segundos: una consulta mínima; se trae lo demás solo si cambió.
                        return Js(new { v = TabletPlanta.Version(), ahora = Ts(ahora) });
                    // Startup data the page caches for offline use: company name, stations for the
                    // station chooser, and the two reason lists for stops and part problems.
                    case "/api/inicio":
                    {
                        string empresa;
                        // Reads row id 1 of config_empresa; a missing name becomes "", and the
                        // page then shows its default title.
                        using (var cn = Db.Open()) empresa = Db.Scalar<string>(cn, "SELECT nombre FROM config_empresa WHERE id = 1") ?? "";
                        return Js(new { ahora = Ts(ahora), empresa,
                            puestos = FabricaService.Etapas(true).Select(e => new { id = e.Id, nombre = e.Nombre, color = e.Color }),
                            motivosParada = IndustriaService.MotivosParada,
                            motivosProblema = CalidadService.MotivosTipicos });
                    }
                    // Names for the "who are you" grid, including what each person is working on,
                    // plus who is absent today.
                    case "/api/personas":
                    {
                        Dictionary<long, string> fotos;
                        // Loaded once per request and keyed by operator id, rather than queried
                        // per person.
                        using (var cn = Db.Open()) fotos = PersonalPlanta.FotosDeOperarios(cn);
                        // The foto number is the length of the stored photo string modulo 100 000,
                        // and 0 when there is no photo; the page puts it in the photo address as
                        // v=. A photo stored as 153240 characters gives 53240, so any change in
                        // that number changes the address and skips the seven-day cache.
                        return Js(new { ahora = Ts(ahora),
                            personas = TerminalPlantaService.Personas().Select(p => new
                            {
                                id = p.OperarioId, nombre = p.Nombre, iniciales = p.Iniciales,
                                trabajando = p.Trabajando,
                                foto = fotos.TryGetValue(p.OperarioId, out var fo) ? fo.Length % 100_000 : 0,
                                numero = p.Numero, etapa = p.Etapa, color = p.Color, desde = Ts(p.Desde)
                            }),
                            ausentes = TerminalPlantaService.AusentesHoy().Select(a => a.Nombre) });
                    }
                    // The queue of orders waiting, optionally for one stage, limited to the first
                    // 60 items the service returns.
                    case "/api/cola":
                    {
                        // A missing, zero or negative etapa means all stages.
                        long? puesto = num("etapa") > 0 ? num("etapa") : null;
                        // How the labels are built. cuando is "Atrasada · " when the order is
                        // late, "Hoy" when it is due today, and otherwise the due date as dd-MM,
                        // followed by the hour when there is one. avance for 2 of 5 stages done
                        // reads "Etapa 3 de 5". boton reads "Sumarme" when someone is already on
                        // the job, "Seguir" when the stage is in progress with nobody on it, and
                        // "Empezar" otherwise.
                        return Js(new { ahora = Ts(ahora),
                            cola = TerminalPlantaService.Cola(puesto, ahora).Take(60).Select(c => new
                            {
                                orden = c.OrdenId, numero = c.Numero, cliente = c.Cliente, resumen = c.Resumen,
                                etapaId = c.EtapaId, etapa = c.Etapa, color = c.Color,
                                cuando = (c.Atrasada(ahora.Date) ? "Atrasada · " : c.Fecha.Date == ahora.Date ? "Hoy" : c.Fecha.ToString("dd-MM"))
                                         + (c.Hora.Length > 0 ? " " + c.Hora : ""),
                                atrasada = c.Atrasada(ahora.Date),
                                avance = $"Etapa {c.EtapasHechas + 1} de {c.EtapasTotal}",
                                afuera = c.Afuera, enCurso = c.EnCurso, trabajando = c.Trabajando,
                                boton = c.Trabajando.Count > 0 ? "Sumarme" : c.EnCurso ? "Seguir" : "Empezar"
                            }) });
                    }
                    // trabajo is null when the operator has nothing in progress; the page then
                    // shows the queue so the operator can pick work.
                    case "/api/trabajo":
                    {
                        var w = TerminalPlantaService.TrabajoDe(num("operario"), ahora);
                        return Js(new { ahora = Ts(ahora), trabajo = w is null ? null : TrabajoJson(w) });
                    }
                    // Bulk data the page stores for offline work. The page marks any listed person
                    // missing here as free.
                    case "/api/trabajos":
                    {
                        // Una sola consulta con el trabajo de todos los que están trabajando: la tablet lo guarda para
                        // poder seguir sin conexión.
                        var lista = new List<object>();
                        // Only people flagged as working are asked for; one whose TrabajoDe
                        // returns null is left out.
                        foreach (var p in TerminalPlantaService.Personas().Where(p => p.Trabajando))
                        {
                            var w = TerminalPlantaService.TrabajoDe(p.OperarioId, ahora);
                            if (w is not null) lista.Add(new { operario = p.OperarioId, trabajo = TrabajoJson(w) });
                        }
                        return Js(new { ahora = Ts(ahora), trabajos = lista });
                    }
                }
                // A GET to an unlisted path reaches the throw below and becomes 404.
                break;

            case "POST":
                switch (camino)
                {
                    // The page sends this straight away rather than through its offline queue, and
                    // disables the button without a connection. mas carries notices the page shows
                    // joined by " · ".
                    case "/api/empezar":
                    {
                        var (error, mas) = TerminalPlantaService.Empezar(num("operario"), num("orden"), num("etapa"), ahora);
                        return Js(Respuesta(error, mas));
                    }
                    // Respuesta is given the error text only; when that is null the reply is ok.
                    case "/api/pausar":
                        return Js(Respuesta(TerminalPlantaService.Pausar(num("operario"), ahora)));
                    // Only the order and stage reach the service; the operator id in the body is
                    // used for nothing here.
                    case "/api/terminar":
                    {
                        var (error, aviso) = TerminalPlantaService.TerminarEtapa(num("orden"), num("etapa"), ahora);
                        return Js(Respuesta(error, aviso));
                    }
                    // A missing hecha counts as done, and an operator id of 0 or less is passed as
                    // null.
                    case "/api/tarea":
                        return Js(Respuesta(PerfilesFabricaService.Marcar(num("orden"), num("tarea"),
                            bln("hecha") ?? true, num("operario") is > 0 and var o ? o : null, ahora)));
                    // The service's text result becomes the error, so a non-null text yields ok
                    // false with that text; otherwise the reply is ok with mas.aprobado. valor is
                    // sent for measures and sino for yes/no checks, and the one not sent arrives
                    // as null.
                    case "/api/control":
                    {
                        var (ok, mas) = CalidadService.Inspeccionar(
                            num("orden"), num("punto"), dbl("valor"), bln("sino"),
                            txt("observacion"), num("operario") is > 0 and var op ? op : null, ahora);
                        return Js(Respuesta(mas, new { aprobado = ok }));
                    }
                    // Every stop recorded this way gets the same fixed description, marking that
                    // it came from a plant device.
                    case "/api/parada":
                        return Js(Respuesta(TerminalPlantaService.Parada(
                            num("centro"), txt("motivo"), "Desde un dispositivo de la planta", ahora)));
                    // Ends a machine stop. It uses the stop id the page saw, or the machine's open
                    // stop when the id is missing.
                    case "/api/volvio":
                    {
                        var parada = num("parada");
                        // Sin id de parada (no la vio porque no había red al parar): se cierra la abierta de la máquina.
                        if (parada <= 0 && num("centro") > 0)
                        {
                            using var cn2 = Db.Open();
                            // Takes the latest stop of that machine with no end time; when there
                            // is none the id stays 0.
                            parada = Db.Scalar<long?>(cn2,
                                "SELECT id FROM fabrica_paradas WHERE centro_id = $c AND fin IS NULL ORDER BY inicio DESC LIMIT 1",
                                ("$c", num("centro"))) ?? 0;
                        }
                        // With no stop to close, the reply carries this message as its error, so
                        // the page shows it.
                        var r = parada <= 0 ? "La máquina ya no estaba detenida." : TerminalPlantaService.VolvioLaMaquina(parada, ahora);
                        return Js(Respuesta(r));
                    }
                    // Records a part problem against the operator's current job; without a current
                    // job nothing is recorded.
                    case "/api/problema":
                    {
                        var w = TerminalPlantaService.TrabajoDe(num("operario"), ahora);
                        // The page queues problems like other touches, so a replay for an operator
                        // who has since finished gets this error.
                        if (w is null) return Js(Respuesta("No tienes un trabajo en curso."));
                        // The name comes from the current staff list; if the operator is not in
                        // it, null is passed to the service.
                        var nombre = TerminalPlantaService.Personas()
                            .FirstOrDefault(p => p.OperarioId == num("operario"))?.Nombre;
                        // A missing or non-numeric cantidad counts as 1.
                        return Js(Respuesta(TerminalPlantaService.Problema(
                            w, txt("motivo"), txt("descripcion"), dbl("cantidad") ?? 1, nombre)));
                    }
                }
                // A POST to an unlisted path reaches the throw below and becomes 404.
                break;
        }
        // The only way out for an unmatched route; ResolverPedido maps it to 404.
        throw new KeyNotFoundException();
    }

    /// <summary>
    /// Serializes every JSON reply with the shared camelCase settings; Respuesta below is the shape
    /// most POST routes use, carrying ok, then mas or error, and ahora.
    /// </summary>
    private static string Js(object o) => System.Text.Json.JsonSerializer.Serialize(o, Json);

    /// <summary>La respuesta que lleva la hora del computador: la tablet ajusta su reloj con ella.</summary>
    internal static object Respuesta(string error, object mas = null) => error is null
        ? new { ok = true, mas, ahora = Ts(DateTime.Now) }
        : new { ok = false, error, ahora = Ts(DateTime.Now) };
}
