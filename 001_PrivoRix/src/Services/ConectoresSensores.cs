/*
 * Reads numeric values from field devices in several ways. ExtraerNumero turns a JSON, plain-text
 * or XML reply into a double, and LeerHttp fetches a URL and passes the body to it. LeerModbus
 * sends one Modbus TCP register read and joins the returned words into an integer, while Simular
 * produces synthetic values from the time of day. HostPuerto splits "host:port" addresses for the
 * TCP and MQTT paths, and TopicoYRuta with CalzaTopico map MQTT topics and JSON paths. ClienteMqtt
 * is a small MQTT 3.1.1 client whose Conectar must run before Suscribir and Escuchar, because both
 * use the stream it opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static PrivoRix.Services.SensoresService;

namespace PrivoRix.Services;

public static class ConectoresSensores
{
    public const int PuertoEntradaPorOmision = 8765;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Shared by every HTTP read; the 8-second timeout applies to each GetStringAsync on top of the
    /// caller's token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Finds the first signed number with either a dot or a comma as decimal separator, e.g. "Temp:
    /// -3,5 C" matches "-3,5".
    /// </summary>
    private static readonly Regex Numero = new(@"[-+]?\d+(?:[.,]\d+)?", RegexOptions.Compiled);
    /// <summary>
    /// Shared by all Modbus reads and incremented atomically, so concurrent requests get distinct
    /// transaction ids once truncated to 16 bits.
    /// </summary>
    private static int _transaccion;

    /// Saca el número de una respuesta del equipo: JSON ({"valor":12.5,…} o el ruta indicada, o {"temperature":21.2}),
    /// texto suelto («12.5», «Run»/«ON»/«OFF») o XML de una línea. `null` si no hay ninguno.
    public static double? ExtraerNumero(string texto, string ruta = null)
    {
        // Null and whitespace-only text both give null.
        var t = (texto ?? "").Trim();
        if (t.Length == 0) return null;
        // With a path, the text must be JSON: a parse error or a missing step returns null instead
        // of falling through to the plain-text rules below.
        if (!string.IsNullOrWhiteSpace(ruta))
        {
            try
            {
                using var doc = JsonDocument.Parse(t);
                var e = doc.RootElement;
                // Each dot-separated step indexes an array when the current element is an array
                // and the step parses as an integer, otherwise it names an object property; e.g.
                // path "datos.0.t" on {"datos":[{"t":5}]} yields 5.
                foreach (var p in ruta.Split('.', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (e.ValueKind == JsonValueKind.Array && int.TryParse(p, out var i))
                    {
                        // An index past the end of the array yields null.
                        if (i >= e.GetArrayLength()) return null;
                        e = e[i];
                    }
                    else if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var h)) e = h;
                    else return null;
                }
                // Booleans become 1 or 0, and strings are parsed again without a path, so "21.5"
                // or "on" still produce numbers.
                return e.ValueKind switch
                {
                    JsonValueKind.Number => e.GetDouble(),
                    JsonValueKind.True => 1,
                    JsonValueKind.False => 0,
                    JsonValueKind.String => ExtraerNumero(e.GetString()),
                    _ => null,
                };
            }
            catch (JsonException) { return null; }
        }
        // Surrounding quotes are stripped only for these word checks, so a JSON string such as
        // "ON" counts as 1.
        var baja = t.ToLowerInvariant().Trim('"');
        if (baja is "on" or "si" or "sí" or "true" or "marcha" or "run" or "running") return 1;
        if (baja is "off" or "false" or "parada" or "stop" or "stopped" or "no") return 0;
        // Without a path, a JSON object is searched for the first of these field names in order.
        // If none exists, the generic number search below still runs on the raw text, so
        // {"temperature":21.2} gives 21.2.
        if (t.StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(t);
                foreach (var campo in new[] { "valor", "value", "val", "v" })
                    if (doc.RootElement.TryGetProperty(campo, out var v))
                        return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : ExtraerNumero(v.ToString());
            }
            catch (JsonException) { }
        }
        var m = Numero.Match(t);
        // The comma becomes a dot and parsing uses the invariant culture, so "12,5" reads as 12.5
        // whatever the machine's locale.
        return m.Success && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, Inv, out var d) ? d : null;
    }

    /// Curva de prueba: senoides suaves, ruido y algún pico,
    /// o ESTADO/CONTADOR/ENERGIA como las máquinas que no miden nada.
    public static double Simular(Sensor s, DateTime t)
    {
        // seg counts seconds since midnight, so every curve repeats daily; adding s.Id to the
        // phases keeps sensors from moving in step.
        var seg = (t - t.Date).TotalSeconds;
        var centro = Math.Sin(seg / 7.3 + s.Id) * 0.3;
        var ruido = Math.Sin(seg / 2.1 + s.Id * 3L) * 0.2;
        // Each sensor is off for 6 of every 90 minutes, offset by its Id; e.g. Id 0 at 00:03 gives
        // 3 % 90 = 3 < 6, so it is off.
        var encendido = (seg / 60.0 + s.Id * 13L) % 90 >= 6;
        switch (s.Senal)
        {
            case "ESTADO": return encendido ? 1 : 0;
            case "CONTADOR":
                {
                    // Rebuilds the count from midnight: 60 for every full minute the machine was
                    // on, plus the seconds of the current minute if it is on now, then one unit
                    // per 20 seconds, divided by Factor. For example, 10 on-minutes give 600 / 20
                    // = 30 before Factor.
                    int minutos = (int)(seg / 60); double acum = 0;
                    for (int m = 0; m < minutos; m++) if (((m + s.Id * 13L) % 90) >= 6) acum += 60;
                    if (encendido) acum += seg - minutos * 60;
                    return Math.Floor(acum / 20.0) / s.Factor;
                }
            case "ENERGIA":
                // Minutes since January 1 drive a steadily rising total that restarts each year.
                var año = (t - new DateTime(t.Year, 1, 1)).TotalMinutes;
                return (100_000 + año * 0.4) / s.Factor;
        }
        // Without limits the range runs from the minimum to 100 above it; the half-range is at
        // least 0.01, so a zero-width range still moves.
        var bajo = s.Minimo ?? 0;
        var alto = s.Maximo ?? bajo + 100;
        var centroRango = (bajo + alto) / 2;
        var semirrango = Math.Max(0.01, (alto - bajo) / 2);
        // Sensors whose Id is a multiple of 5 spike for 3 of every 25 minutes, the rest for 4 of
        // every 360. Each spike adds 1.4 half-ranges, which pushes the value past the maximum.
        var período = s.Id % 5 == 0 ? 25 : 360;
        var pico = (seg / 60 + s.Id * 37L) % período < (período == 25 ? 3 : 4) ? semirrango * 1.4 : 0;
        // The result combines a slow sine spanning 0.45 of the half-range, 0.12 of the half-range
        // of faster wobble and any spike. Desplazamiento is then subtracted and the total divided
        // by Factor.
        return (centroRango + semirrango * 0.45 * Math.Sin(seg / 300 + s.Id) + semirrango * 0.12 * (centro + ruido) + pico - s.Desplazamiento) / s.Factor;
    }

    /// Pide el valor a la dirección del sensor y saca un número de lo que responda.
    public static async Task<double> LeerHttp(string url, string ruta, CancellationToken ct)
    {
        // Network failures, non-success status codes and timeouts surface as exceptions from
        // GetStringAsync; only a body without a number becomes an InvalidOperationException here.
        var cuerpo = await Http.GetStringAsync(url, ct).ConfigureAwait(false);
        return ExtraerNumero(cuerpo, ruta) ?? throw new InvalidOperationException(
            "La respuesta del sensor no trae un número" + (ruta.Length > 0 ? $" en «{ruta}»" : "") + ".");
    }

    // ------------------------------------------------------------ 'host:puerto' (TCP · MQTT)

    public static (string Host, int Puerto) HostPuerto(string direccion, int puertoPorOmision)
    {
        var d = (direccion ?? "").Trim();
        if (d.StartsWith("mqtt://", StringComparison.OrdinalIgnoreCase)) d = d[7..];
        if (d.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase)) d = d[6..];
        var i = d.LastIndexOf(':');
        if (i > 0 && int.TryParse(d[(i + 1)..], out var p)) return (d[..i], p);
        return (d, puertoPorOmision);
    }

    /// Lee un valor de un equipo Modbus TCP (CLP, analizador...): una lectura de registros con la
    /// función, el registro, la unidad y la cantidad de palabras configurados. La dirección es "host:puerto".
    public static async Task<double> LeerModbus(string direccion, RegistroModbus r, CancellationToken ct)
    {
        // Port 502 is the standard Modbus TCP port, used when the address gives none.
        var (host, puerto) = HostPuerto(direccion, 502);
        using var tcp = new TcpClient();
        // The linked source caps connect, write and both reads at 5 seconds in total, while still
        // honouring the caller's token.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(TimeSpan.FromSeconds(5));
        await tcp.ConnectAsync(host, puerto, limite.Token).ConfigureAwait(false);
        var st = tcp.GetStream();
        var tid = (ushort)Interlocked.Increment(ref _transaccion);
        // MBAP header: transaction id, protocol 0, and length 6 for the unit byte plus a 5-byte
        // PDU. Then come the unit, the function, the big-endian start register and a quantity
        // whose high byte is 0.
        var pedido = new byte[] { (byte)(tid >> 8), (byte)tid, 0, 0, 0, 6, r.Unidad, r.Funcion,
            (byte)(r.Direccion >> 8), (byte)r.Direccion, 0, (byte)r.Palabras };
        await st.WriteAsync(pedido, limite.Token).ConfigureAwait(false);
        // The 7-byte header ends with the unit byte, and its length field at bytes 4–5 counts that
        // byte, hence largo - 1 remaining bytes.
        var cabecera = await LeerExacto(st, 7, limite.Token).ConfigureAwait(false);
        var largo = (cabecera[4] << 8) | cabecera[5];
        var cuerpo = await LeerExacto(st, largo - 1, limite.Token).ConfigureAwait(false);
        // An exception response sets the high bit of the function code and carries the exception
        // code in the next byte.
        if ((cuerpo[0] & 0x80) != 0) throw new InvalidOperationException($"El equipo respondió con el error Modbus {cuerpo[1]} (registro o unidad que no existe).");
        // The byte count must cover Palabras 16-bit words.
        if (cuerpo[1] < 2 * r.Palabras) throw new InvalidOperationException("El equipo respondió menos datos de los pedidos.");
        long v = 0;
        // Registers are joined big-endian, so words 0x0001 0x0002 give 65538; the result is
        // unsigned and unscaled.
        for (var i = 0; i < r.Palabras * 2; i++) v = (v << 8) | cuerpo[2 + i];
        return v;
    }

    /// <summary>
    /// A stream read can return fewer bytes than asked, so this loops until exactly n arrive; a
    /// zero-byte read means the peer closed.
    /// </summary>
    private static async Task<byte[]> LeerExacto(Stream st, int n, CancellationToken ct)
    {
        var b = new byte[n];
        int leidos = 0;
        while (leidos < n)
        {
            var k = await st.ReadAsync(b.AsMemory(leidos, n - leidos), ct).ConfigureAwait(false);
            if (k == 0) throw new IOException("Se cortó la conexión.");
            leidos += k;
        }
        return b;
    }

    // ------------------------------------------------------------ MQTT 3.1.1 (lo poco: CONNECT, SUBSCRIBE y PUBLISH entrante)

    /// "tema" o "tema|campo.del.json" — el valor del mensaje es JSON.
    public static (string Topico, string Ruta) TopicoYRuta(string detalle)
    {
        // Splits at the first '|'; e.g. "planta/temp|datos.t" gives ("planta/temp", "datos.t"),
        // and text without '|' gives an empty path.
        var d = (detalle ?? "").Trim();
        var p = d.IndexOf('|');
        return p >= 0 ? (d[..p].Trim(), d[(p + 1)..].Trim()) : (d, "");
    }

    /// Comparación de un tópico contra un filtro MQTT: «+» vale por un nivel, «#» por el resto.
    public static bool CalzaTopico(string filtro, string topico)
    {
        // Compares level by level: "#" matches the rest and "+" matches any single level. So
        // "a/+/c" matches "a/b/c" but not "a/b", and "a/#" matches "a/b/c". Without "#", the level
        // counts must be equal.
        var f = filtro.Split('/');
        var t = topico.Split('/');
        for (int i = 0; i < f.Length; i++)
        {
            if (f[i] == "#") return true;
            if (i >= t.Length) return false;
            if (f[i] != "+" && f[i] != t[i]) return false;
        }
        return f.Length == t.Length;
    }
}

/// <summary>
/// Holds one TCP connection to a broker. Every write goes through Enviar, which serialises it with
/// _escribir, so the keepalive task and the read loop's PUBACKs never interleave bytes.
/// </summary>
public sealed class ClienteMqtt : IAsyncDisposable
{
    private readonly TcpClient _tcp = new();
    private readonly SemaphoreSlim _escribir = new(1, 1);
    private NetworkStream? _st;
    /// <summary>
    /// Packet identifier for SUBSCRIBE; it wraps from 65535 to 0.
    /// </summary>
    private ushort _paquete;
    /// <summary>
    /// First byte of the last packet read. LeerPaquete returns only its type, so Escuchar takes the
    /// QoS bits from here.
    /// </summary>
    private byte _ultimaCabecera;
    public event Action<string, string>? Mensaje;

    /// <summary>
    /// Connects within 8 seconds, sends CONNECT and waits for CONNACK; usuario and clave cannot be
    /// null, because their lengths decide the flags.
    /// </summary>
    public async Task Conectar(string host, int puerto, string clienteId, string usuario, string clave, CancellationToken ct)
    {
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(TimeSpan.FromSeconds(8));
        await _tcp.ConnectAsync(host, puerto, limite.Token).ConfigureAwait(false);
        _st = _tcp.GetStream();
        // CONNECT
        var cuerpo = new List<byte>();
        cuerpo.AddRange(Cadena("MQTT"));
        cuerpo.Add(4); // nivel 3.1.1
        byte banderas = 0x02; // clean session
        // Flag 0x80 marks a user name and 0x40 a password, and the payload order below must be
        // client id, user, then password.
        if (usuario.Length > 0) banderas |= 0x80;
        if (clave.Length > 0) banderas |= 0x40;
        cuerpo.Add(banderas);
        cuerpo.Add(0); cuerpo.Add(60); // keepalive 60 s
        cuerpo.AddRange(Cadena(clienteId));
        if (usuario.Length > 0) cuerpo.AddRange(Cadena(usuario));
        if (clave.Length > 0) cuerpo.AddRange(Cadena(clave));
        await Enviar(0x10, cuerpo, limite.Token).ConfigureAwait(false);
        var (tipo, rta) = await LeerPaquete(limite.Token).ConfigureAwait(false);
        // CONNACK is packet type 2; its second byte is the return code, where 4 and 5 mean bad
        // credentials or not authorised.
        if (tipo != 2 || rta.Length < 2) throw new IOException("El servidor MQTT no respondió como se esperaba.");
        if (rta[1] != 0)
            throw new IOException(rta[1] is 4 or 5 ? "El servidor MQTT rechazó el usuario o la clave." : $"El servidor MQTT rechazó la conexión (código {rta[1]}).");
    }

    public async Task Suscribir(IEnumerable<string> topicos, CancellationToken ct)
    {
        var cuerpo = new List<byte>();
        // Subscribes each distinct topic at QoS 1 in one packet. The SUBACK is not awaited here;
        // it arrives in Escuchar's loop, which drops it.
        _paquete++;
        cuerpo.Add((byte)(_paquete >> 8)); cuerpo.Add((byte)_paquete);
        foreach (var t in topicos.Distinct())
        {
            cuerpo.AddRange(Cadena(t));
            cuerpo.Add(1); // QoS 1
        }
        // 0x82 is the SUBSCRIBE type with the reserved flag bits 0010 that the protocol requires.
        await Enviar(0x82, cuerpo, ct).ConfigureAwait(false);
    }

    /// Bucle de lectura: PUBLISH entrante (con su acuse) y PINGRESP del keepalive.
    public async Task Escuchar(CancellationToken ct)
    {
        // Pings every 30 seconds, well inside the 60-second keepalive sent in CONNECT.
        using var ping = new PeriodicTimer(TimeSpan.FromSeconds(30));
        // El keepalive en un hilo aparte: si lo mandáramos dentro del mismo bucle, un PUBLISH empezado a leer se
        // interrumpiría a medias y se perdería la conexión.
        _ = Task.Run(async () =>
        {
            // 0xC0 is PINGREQ with an empty body; any exception simply ends this task.
            try { while (await ping.WaitForNextTickAsync(ct).ConfigureAwait(false)) await Enviar(0xC0, new List<byte>(), ct).ConfigureAwait(false); }
            catch { }
        }, ct);
        // Only PUBLISH packets are handled; PINGRESP, SUBACK and other types are read and
        // discarded, and read errors propagate to the caller.
        while (!ct.IsCancellationRequested)
        {
            var (tipo, datos) = await LeerPaquete(ct).ConfigureAwait(false);
            if (tipo == 3)
            {
                // QoS sits in bits 1–2 of the fixed header; when it is above zero, a 2-byte packet
                // id follows the topic.
                var bandera = ((datos.Length > 0 ? _ultimaCabecera : (byte)0) >> 1) & 0x03;
                var largo = (datos[0] << 8) | datos[1];
                var topico = System.Text.Encoding.UTF8.GetString(datos, 2, largo);
                var p = 2 + largo;
                if (bandera > 0) // QoS 1: el publicador espera el acuse (PUBACK)
                {
                    var acuse = new List<byte> { datos[p], datos[p + 1] };
                    p += 2;
                    await Enviar(0x40, acuse, ct).ConfigureAwait(false);
                }
                // Handlers run on the read loop itself, so a slow handler delays reading the next
                // packet.
                Mensaje?.Invoke(topico, System.Text.Encoding.UTF8.GetString(datos, p, datos.Length - p));
            }
        }
    }

    /// <summary>
    /// Reads one packet: the fixed-header byte, then the remaining length in up to four 7-bit
    /// groups, least significant first. For example, bytes 0xC1 0x02 give 65 + 2·128 = 321 bytes of
    /// data.
    /// </summary>
    private async Task<(int Tipo, byte[] Datos)> LeerPaquete(CancellationToken ct)
    {
        var st = _st ?? throw new IOException("Sin conexión.");
        var cab = new byte[1];
        if (await st.ReadAsync(cab, ct).ConfigureAwait(false) == 0) throw new IOException("El servidor MQTT cerró la conexión.");
        _ultimaCabecera = cab[0];
        int largo = 0, mult = 1;
        for (int i = 0; i < 4; i++)
        {
            var b = new byte[1];
            if (await st.ReadAsync(b, ct).ConfigureAwait(false) == 0) throw new IOException("Se cortó la conexión MQTT.");
            largo += (b[0] & 0x7F) * mult;
            mult *= 128;
            if ((b[0] & 0x80) == 0) break;
        }
        var datos = new byte[largo];
        int leidos = 0;
        while (leidos < largo)
        {
            var k = await st.ReadAsync(datos.AsMemory(leidos), ct).ConfigureAwait(false);
            if (k == 0) throw new IOException("Se cortó la conexión MQTT.");
            leidos += k;
        }
        // The type is the high nibble; the flag bits stay available in _ultimaCabecera.
        return (cab[0] >> 4, datos);
    }

    /// <summary>
    /// Encodes the remaining length the way LeerPaquete decodes it, so 321 becomes 0xC1 0x02. The
    /// whole packet is built before taking the lock, so each packet is one WriteAsync.
    /// </summary>
    private async Task Enviar(byte cabecera, List<byte> cuerpo, CancellationToken ct)
    {
        var st = _st ?? throw new IOException("Sin conexión.");
        var paquete = new List<byte> { cabecera };
        int largo = cuerpo.Count;
        do
        {
            byte b = (byte)(largo % 128);
            largo /= 128;
            if (largo > 0) b |= 0x80;
            paquete.Add(b);
        } while (largo > 0);
        paquete.AddRange(cuerpo);
        var datos = paquete.ToArray();
        await _escribir.WaitAsync(ct).ConfigureAwait(false);
        try { await st.WriteAsync(datos, ct).ConfigureAwait(false); }
        finally { _escribir.Release(); }
    }

    /// <summary>
    /// An MQTT string is a 2-byte big-endian byte length followed by the UTF-8 bytes.
    /// </summary>
    private static byte[] Cadena(string s)
    {
        var b = System.Text.Encoding.UTF8.GetBytes(s);
        return new byte[] { (byte)(b.Length >> 8), (byte)b.Length }.Concat(b).ToArray();
    }

    public ValueTask DisposeAsync()
    {
        // Closes the socket, and with it the stream that Enviar and LeerPaquete use.
        _tcp.Dispose();
        return ValueTask.CompletedTask;
    }
}
