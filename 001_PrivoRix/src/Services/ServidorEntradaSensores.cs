/*
 * Accepts values that devices push through a minimal HTTP/1.1 server. Each connection carries one
 * request, whose path and Content-Length are parsed by hand. The value comes from a valor, value
 * or v query parameter, or else from the body, and the callback passed to the constructor decides
 * the reply. Listening starts in the constructor and continues until Dispose cancels it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoRix.Services;

/// Entrada de los sensores "Publican el valor": un servidor HTTP mínimo en el puerto configurado.
/// El equipo (analizador, CLP, scrap counter) manda `POST http://esta-pc:PUERTO/sensor/CODIGO?valor=12.5`
/// o deja el número crudo como cuerpo de la petición.
public sealed class ServidorEntradaSensores : IDisposable
{
    private readonly TcpListener _escucha;
    /// <summary>
    /// Callback taking (code, text) that returns "ok" or a message with a 4-character prefix; a
    /// prefix starting "404" gives 404, anything else 400.
    /// </summary>
    private readonly Func<string, string, string> _recibir;
    private readonly CancellationTokenSource _fin = new();

    public int Puerto { get; }

    public ServidorEntradaSensores(int puerto, Func<string, string, string> recibir, bool soloLocal = false)
    {
        _recibir = recibir;
        _escucha = new TcpListener(soloLocal ? IPAddress.Loopback : IPAddress.Any, puerto);
        _escucha.Start();
        // Read back from the bound endpoint, so a requested port 0 reports the port actually
        // assigned.
        Puerto = ((IPEndPoint)_escucha.LocalEndpoint).Port;
        _ = Task.Run(Bucle);
    }

    private async Task Bucle()
    {
        while (!_fin.IsCancellationRequested)
        {
            TcpClient cliente;
            // Cancellation or Stop makes the accept throw, ending the loop; each client is served
            // on its own task.
            try { cliente = await _escucha.AcceptTcpClientAsync(_fin.Token).ConfigureAwait(false); }
            catch { break; }
            _ = Task.Run(() => Atender(cliente));
        }
    }

    private async Task Atender(TcpClient c)
    {
        using (c)
        {
            try
            {
                c.ReceiveTimeout = 5000;
                var st = c.GetStream();
                var lector = new StreamReader(st, Encoding.UTF8, false, 4096, true);
                var parametros = ((await lector.ReadLineAsync().ConfigureAwait(false)) ?? "").Split(' ');
                var ruta = parametros.Length > 1 ? parametros[1] : "/";
                int largo = 0;
                string linea;
                // Headers end at the first empty line, and only Content-Length is used from them.
                while (!string.IsNullOrEmpty(linea = await lector.ReadLineAsync().ConfigureAwait(false)))
                    if (linea.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(linea[15..].Trim(), out largo);
                string cuerpo = "";
                // Bodies of 65536 or more are ignored, and a short read keeps whatever arrived.
                if (largo > 0 && largo < 65536)
                {
                    var buf = new char[largo];
                    var leidos = 0;
                    while (leidos < largo)
                    {
                        var k = await lector.ReadAsync(buf, leidos, largo - leidos).ConfigureAwait(false);
                        if (k <= 0) break;
                        leidos += k;
                    }
                    cuerpo = new string(buf, 0, leidos);
                }
                var (estado, mensaje) = Resolver(ruta, cuerpo);
                var resp = Encoding.UTF8.GetBytes(mensaje);
                var cab = Encoding.ASCII.GetBytes($"HTTP/1.1 {estado}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {resp.Length}\r\nConnection: close\r\n\r\n");
                await st.WriteAsync(cab).ConfigureAwait(false);
                await st.WriteAsync(resp).ConfigureAwait(false);
            }
            catch (Exception ex) { Bitacora.Escribir("Sensores: entrada HTTP", ex); }
        }
    }

    private (string Estado, string Mensaje) Resolver(string ruta, string cuerpo)
    {
        // /sensor/CODIGO?valor=...   (o el cuerpo con el número solo)
        var partes = ruta.Split('?', 2);
        // For "/sensor/M01?valor=12%2C5", camino is "sensor/M01" and the query is "valor=12%2C5".
        // The first valor, value or v parameter wins, unescaped with '+' as a space, so the text
        // is "12,5".
        var camino = Uri.UnescapeDataString(partes[0]).Trim('/');
        var query = partes.Length > 1 ? partes[1] : "";
        if (!camino.StartsWith("sensor/", StringComparison.OrdinalIgnoreCase))
            return ("404 Not Found", "Usa /sensor/CÓDIGO?valor=12,5");
        var codigo = camino[7..];
        var texto = query.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2 && p[0].ToLowerInvariant() is "valor" or "value" or "v")
                         .Select(p => Uri.UnescapeDataString(p[1].Replace('+', ' '))).FirstOrDefault() ?? cuerpo;
        var r = _recibir(codigo, texto);
        if (r == "ok") return ("200 OK", "ok");
        // r[4..] drops the prefix and one separator; e.g. "404 no existe" returns 404 with "no
        // existe".
        return r.StartsWith("404") ? ("404 Not Found", r[4..]) : ("400 Bad Request", r.Length > 4 ? r[4..] : r);
    }

    public void Dispose()
    {
        // Cancelling ends the accept loop, and Stop closes the listening socket.
        _fin.Cancel();
        try { _escucha.Stop(); } catch { }
    }
}
