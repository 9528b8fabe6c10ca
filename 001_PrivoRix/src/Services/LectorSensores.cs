using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoRix.Services;

// El vigilante que trae los datos solo mientras el programa está abierto.
//
// Cada segundo mira la lista de sensores (que recarga cada 30 segundos) y a
// los que les toca hace la lectura EN SEGUNDO PLANO: así el programa sigue
// respondiendo aunque un sensor tarde o no haya conexión. Cada minuto pide
// la revisión de los sensores.
public static partial class LectorSensores
{
    static CancellationTokenSource? _fin;

    // Las conexiones que se mantienen abiertas, una por clave (MQTT o serie).
    static readonly ConcurrentDictionary<string, Task> Conexiones = new();
    static readonly ConcurrentDictionary<long, DateTime> Proxima = new();
    // La lista de sensores activos, la recarga el bucle.
    static List<SensoresService.Sensor> _sensores = [];
    static ServidorEntradaSensores? _entrada;

    // El mensaje de por qué no pudo abrir el puerto de entrada, para la
    // pantalla (vacío si está todo bien).
    public static string ErrorEntrada { get; private set; } = "";
    /// <summary>
    /// This is 0 while no input server is open.
    /// </summary>
    public static int PuertoEntrada => _entrada?.Puerto ?? 0;

    public static bool Corriendo => _fin is { IsCancellationRequested: false };

    // ¿Este equipo es el que lee los sensores? Solo uno de los de la red
    // debe hacerlo, o se comen mensajes y duplican avisos.
    public static bool EsteEquipoLee()
    {
        // If the setting cannot be read, this computer does not act as the reader.
        try { return Prefs.GetTexto("sensores_lector") == "1"; }
        catch { return false; }
    }

    // Al abrirse el programa: si este equipo es el que lee, arranca solo;
    // si no, no se mete.
    public static void ArrancarSiCorresponde()
    {
        // Phones never read. Nothing happens if the reader is already running.
        if (Plataforma.EsTelefono || !EsteEquipoLee() || Corriendo) return;
        Arrancar();
    }

    public static void Arrancar()
    {
        // Stopping first makes sure a restart never leaves two loops or an old input server
        // running.
        Detener();
        _fin = new();
        var ct = _fin.Token;
        _ = Task.Run(() => Bucle(ct), ct);
    }

    public static void Detener()
    {
        // Cancelling is what ends the running sessions. Clearing the dictionaries only forgets
        // them, so the next start opens fresh sessions and reads every sensor at once.
        _fin?.Cancel();
        _fin = null;
        _entrada?.Dispose();
        _entrada = null;
        Conexiones.Clear();
        Proxima.Clear();
    }

    // Lo que le llega a la dirección de entrada: busca el sensor por el
    // código que trae la key, saca el número y se lo pasa a la lectura de
    // siempre (ajuste, redondeo y todo igual que a los demás). Vale cualquier
    // programa o equipo que sepa mandar un GET. «ok» si todo salió bien; el
    // mensaje dice por qué no.
    public static string Recibir(string codigo, string texto)
    {
        var s = SensoresService.PorCodigo(codigo);
        // Each answer starts with a status code and then the reason. Only "ok" means success.
        if (s is null || !s.Activo) return "404 No hay un sensor activo con el código " + codigo + ".";
        var valor = ConectoresSensores.ExtraerNumero(texto);
        if (valor is null) return "400 No viene un número en «valor».";
        try
        {
            SensoresService.Procesar(s, valor.Value);
            return "ok";
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Sensores: procesar", ex);
            // The exception message goes back to the sender as it is.
            return "400 " + ex.Message;
        }
    }

    // Mientras el programa esté vivo, abre el puerto de entrada enseguida y
    // cada segundo mira qué sensores les toca; los que se miden con una
    // conexión abierta (serie, MQTT) los abre aparte y esta revisión nada más
    // los vigila. Todo aparte: así el programa sigue respondiendo aunque uno
    // de los sensores tarde o no haya conexión. Al cerrar el programa no
    // espera a lo que esté pendiente.
    static async Task Bucle(CancellationToken ct)
    {
        // MinValue makes the first pass reload the list, open connections and run the review right
        // away.
        var recargar = DateTime.MinValue;
        var revisar = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            var ahora = DateTime.Now;
            try
            {
                if (ahora >= recargar)
                {
                    _sensores = SensoresService.Lista(true);
                    recargar = ahora.AddSeconds(30);
                    // This runs every 30 seconds, not just once. It brings back MQTT and serial
                    // sessions that have ended, and starts sessions for sensors added since the
                    // last pass.
                    AbrirConexiones(ct);
                    AbrirEntrada();
                }

                foreach (var s in _sensores.Where(x =>
                             x.Protocolo is "SIMULADO" or "HTTP_CONSULTA" or "MODBUS_TCP" or "OPC_UA"))
                {
                    // A sensor is skipped only while its next turn is still ahead. Sensors with no
                    // entry yet are always read, so the first pass after starting reads every
                    // polled sensor.
                    if (Proxima.TryGetValue(s.Id, out var toca) && toca > ahora) continue;
                    // The next turn is booked before the read starts, so a slow read is not
                    // launched again every second. With CadaSeg 60, a read at 10:00:00 makes
                    // 10:01:00 the next turn, however long the read takes.
                    Proxima[s.Id] = ahora.AddSeconds(s.CadaSeg);
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // This copies the loop variable for the task, so the value goes to the
                            // same sensor that was read.
                            var sensor = s;
                            var valor = await LeerUnaVez(s, ct).ConfigureAwait(false);
                            SensoresService.Procesar(sensor, valor);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            SensoresService.AnotarError(s.Id, Explicar(ex));
                        }
                    }, ct);
                }

                if (ahora >= revisar)
                {
                    SensoresService.Revisar(ahora);
                    revisar = ahora.AddMinutes(1);
                }
            }
            catch (Exception ex) { Bitacora.Escribir("Sensores: lector", ex); }

            // The wait fails only when cancelled. That ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
            catch { break; }
        }
    }

    // Abre (si no están abiertos o cayeron) los corredores que necesitan una
    // conexión que mantener viva: MQTT y el puerto serie.
    static void AbrirConexiones(CancellationToken ct)
    {
        foreach (var grupo in _sensores.Where(x => x.Protocolo == "MQTT")
                     .GroupBy(x => x.Direccion.Trim().ToLowerInvariant()))
        {
            var clave = "mqtt|" + grupo.Key;
            // A session is replaced only when missing or finished. A running session is never
            // started twice.
            if (!Conexiones.TryGetValue(clave, out var t) || t.IsCompleted)
                Conexiones[clave] = Task.Run(() => SesionMqtt(grupo.Key, ct), ct);
        }

        foreach (var s in _sensores.Where(x => x.Protocolo == "SERIE"))
        {
            var clave = "serie|" + s.Direccion.Trim();
            if (!Conexiones.TryGetValue(clave, out var t) || t.IsCompleted)
                Conexiones[clave] = Task.Run(() => SesionSerie(s, ct), ct);
        }
    }

    // Abre el servidor chiquito que recibe en el puerto configurado (8765 por
    // defecto) si algún sensor usa «Entrada»; si ya nadie lo usa, lo cierra.
    static void AbrirEntrada()
    {
        var usa = _sensores.Any(x => x.Protocolo == "HTTP_ENTRADA");
        if (usa && _entrada is null)
        {
            // el puerto se lee de la configuración (ajuste sensores_puerto).
            var puerto = int.TryParse(Prefs.GetTexto("sensores_puerto"), out var p) && p > 0
                ? p : 8765;
            // Recibir (no el cálculo a secas): así las lecturas que entran
            // también llevan su alerta.
            try { _entrada = new ServidorEntradaSensores(puerto, Recibir, false); ErrorEntrada = ""; }
            catch (Exception ex)
            {
                // On failure _entrada stays null, so the attempt is repeated on the next reload
                // every 30 seconds.
                ErrorEntrada = $"No se pudo abrir el puerto {puerto} para recibir datos: {ex.Message}";
                Bitacora.Escribir("Sensores: entrada", ex);
            }
        }
        else if (!usa && _entrada is not null) { _entrada.Dispose(); _entrada = null; }
    }

    static async Task SesionMqtt(string direccion, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The sensor list is read again on every reconnect, so topic changes take effect on
            // the next connection. When no sensor remains, the task ends and AbrirConexiones will
            // not recreate it.
            var mios = _sensores.Where(x => x.Protocolo == "MQTT"
                                            && x.Direccion.Trim().ToLowerInvariant() == direccion).ToList();
            if (mios.Count == 0) return; // ya no queda ninguno: el corredor se cierra solo
            try
            {
                // credenciales en la propia dirección: usuario:clave@host:puerto
                var lugar = mios[0].Direccion.Trim();
                var usuario = "";
                var clave = "";
                // The last '@' is used and the text before it is split into at most two parts.
                // This lets the password contain '@' or ':'. For example, "ana:x:y@broker:1884"
                // gives user "ana", password "x:y", and broker:1884. A leading '@' (position 0) is
                // not read as credentials.
                var arroba = lugar.LastIndexOf('@');
                if (arroba > 0)
                {
                    var datos = lugar[..arroba].Split(':', 2);
                    usuario = datos[0];
                    clave = datos.Length > 1 ? datos[1] : "";
                    lugar = lugar[(arroba + 1)..];
                }
                // 1883 is used when the address gives no port.
                var (host, port) = ConectoresSensores.HostPuerto(lugar, 1883);
                await using var cli = new ClienteMqtt();
                cli.Mensaje += (topico, texto) =>
                {
                    foreach (var s in _sensores.Where(x => x.Protocolo == "MQTT"
                                                           && x.Direccion.Trim().ToLowerInvariant() == direccion))
                    {
                        var (patron, ruta) = ConectoresSensores.TopicoYRuta(s.Detalle);
                        if (!ConectoresSensores.CalzaTopico(patron, topico)) continue;
                        var v = ConectoresSensores.ExtraerNumero(texto, ruta);
                        if (v is null) continue;
                        try { SensoresService.Procesar(s, v.Value); }
                        catch (Exception ex) { Bitacora.Escribir("Sensores: MQTT", ex); }
                    }
                };
                // The client id includes the machine name, so each computer's connection has its
                // own id.
                await cli.Conectar(host, port, "gescom-" + Environment.MachineName.ToLowerInvariant(),
                    usuario, clave, ct).ConfigureAwait(false);
                await cli.Suscribir(mios.Select(m => ConectoresSensores.TopicoYRuta(m.Detalle).Item1), ct).ConfigureAwait(false);
                await cli.Escuchar(ct).ConfigureAwait(false); // devuelve si el corredor se cayó o se canceló
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                foreach (var s in mios) SensoresService.AnotarError(s.Id, "MQTT: " + Explicar(ex));
            }
            // There is a 15-second wait after an error or a dropped connection before
            // reconnecting. Cancellation during the wait ends the session.
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false); }
            catch { break; }
        }
    }

    static async Task SesionSerie(SensoresService.Sensor s, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Detalle holds the baud rate. If it is empty, not a number, or zero or less, 9600
                // is used.
                var baudios = int.TryParse(s.Detalle, out var b) && b > 0 ? b : 9600;
                // ReadTimeout lets the inner loop check for cancellation at least every 2 seconds,
                // even when no data arrives.
                using var port = new SerialPort(s.Direccion.Trim(), baudios) { ReadTimeout = 2000, NewLine = "\n" };
                port.Open();
                while (!ct.IsCancellationRequested)
                {
                    string linea;
                    try { linea = port.ReadLine(); }
                    catch (TimeoutException) { continue; } // pasó el rato sin datos
                    var v = ConectoresSensores.ExtraerNumero(linea);
                    // Lines without a number are ignored and do not count as an error.
                    if (v is not null) SensoresService.Procesar(s, v.Value);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                SensoresService.AnotarError(s.Id, "Puerto serie: " + Explicar(ex));
            }
            // After an error opening or reading the port, the next attempt comes in 10 seconds.
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false); }
            catch { break; }
        }
    }

    // Una lectura de un sensor que se consulta (simulado, HTTP, Modbus TCP u OPC UA): el valor
    // en crudo, antes del factor y el desplazamiento. Si el equipo no responde, lanza el motivo.
    public static async Task<double> LeerUnaVez(SensoresService.Sensor s, CancellationToken ct)
    {
        switch (s.Protocolo)
        {
            case SensoresService.Simulado:
                return ConectoresSensores.Simular(s, DateTime.Now);
            case SensoresService.HttpConsulta:
                return await ConectoresSensores.LeerHttp(s.Direccion.Trim(), (s.Detalle ?? "").Trim(), ct).ConfigureAwait(false);
            case SensoresService.ModbusTcp:
                if (!RegistroModbus.TryParse(s.Detalle, out var r))
                    throw new InvalidOperationException("El registro Modbus no es válido: por ejemplo 40001 o 1:30001.");
                return await ConectoresSensores.LeerModbus(s.Direccion, r, ct).ConfigureAwait(false);
            case SensoresService.OpcUa:
                return await ClienteOpcUa.LeerValor(s.Direccion, (s.Detalle ?? "").Trim(), ct).ConfigureAwait(false);
            default:
                throw new InvalidOperationException("Este sensor no se consulta: manda sus datos solo.");
        }
    }

    // Traduce un error técnico a algo que cualquiera entienda en la punta.
    public static string Explicar(Exception ex)
    {
        // Order matters. The specific socket error codes must come before the general
        // SocketException, or they would never be reached.
        return ex switch
        {
            SocketException { SocketErrorCode: SocketError.ConnectionRefused }
                => "El equipo no acepta la conexión: revisa la dirección y el puerto.",
            SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData }
                => "No se encuentra ese equipo en la red: revisa la dirección.",
            SocketException => "No hay conexión con el equipo: revisa que esté encendido y en la misma red.",
            OperationCanceledException => "El equipo no respondió a tiempo.",
            HttpRequestException h => "La página del sensor respondió con un error" + (h.StatusCode is { } c ? $" ({(int)c})" : "") + ".",
            UnauthorizedAccessException => "El puerto está ocupado por otro programa o no hay permiso para usarlo.",
            _ => ex.Message
        };
    }
}
