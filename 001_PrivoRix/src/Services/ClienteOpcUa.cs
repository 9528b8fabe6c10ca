using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace PrivoRix.Services;

/// <summary>
/// Cliente OPC UA binario (opc.tcp, Binary encoding) para leer UN nodo: canal
/// abierto, sesión anónima, lectura del valor y a recoger. Sin el paquete de
/// OPC Foundation: basta la pila de red, poco que necesitar ni que distribuir
/// con el programa. Solo seguridad «None» y acceso anónimo.
/// </summary>
public sealed class ClienteOpcUa
{
    // Ids binarios de los tipos de mensaje OPC UA que usa este cliente.
    private const string PoliticaNone = "http://opcfoundation.org/UA/SecurityPolicy#None";
    public const int IdOpenReq = 446, IdOpenResp = 449, IdCloseChannelReq = 452;
    public const int IdCreateSessionReq = 461, IdCreateSessionResp = 464;
    public const int IdActivateReq = 467, IdActivateResp = 470;
    public const int IdCloseSessionReq = 473, IdCloseSessionResp = 476;
    public const int IdReadReq = 631, IdReadResp = 634, IdServiceFault = 397;
    public const int IdAnonimo = 321;

    /// <summary>
    /// Lee el valor de un nodo de un servidor OPC UA y se desconecta: el
    /// contrato de un lector (un protocolo por sensor). Lanza
    /// <see cref="ErrorOpcUa"/> con un motivo legible si el servidor no vale,
    /// el nodo no existe o pide algo que este cliente no trae.
    /// </summary>
    public static async Task<double> LeerValor(string url, string nodo, CancellationToken ct)
    {
        var (host, puerto) = Separar(url);
        using var tcp = new TcpClient();
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 10-second limit covers the connection and the entire exchange, not only the connect
        // step. The caller's token can still cancel earlier.
        limite.CancelAfter(TimeSpan.FromSeconds(10));
        await tcp.ConnectAsync(host, puerto, limite.Token).ConfigureAwait(false);
        // The URL is sent trimmed in HEL and in CreateSession. Some servers reject an endpoint URL
        // that does not match exactly (see 0x80830000).
        return await new ClienteOpcUa { _st = tcp.GetStream(), _url = url.Trim() }
            .Leer(nodo, limite.Token).ConfigureAwait(false);
    }

    /// <summary>Lee el valor por un stream ya abierto (para harness/pruebas).</summary>
    public static async Task<double> LeerValor(Stream st, string url, string nodo, CancellationToken ct)
    {
        return await new ClienteOpcUa { _st = st, _url = url.Trim() }.Leer(nodo, ct).ConfigureAwait(false);
    }

    /// <summary>Separa opc.tcp://host[:puerto][/ruta] en host y puerto.</summary>
    public static (string Host, int Puerto) Separar(string url)
    {
        var u = (url ?? "").Trim();
        if (!u.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase))
            throw new ErrorOpcUa("La dirección OPC UA empieza con opc.tcp:// (por ejemplo opc.tcp://192.168.1.30:4840).");
        var resto = u[10..];
        var barra = resto.IndexOf('/');
        if (barra >= 0) resto = resto[..barra];
        var dos = resto.LastIndexOf(':');
        if (dos > 0 && int.TryParse(resto[(dos + 1)..], out var port))
            return (resto[..dos], port);
        return (resto, 4840);
    }

    public sealed class ErrorOpcUa : Exception
    {
        public ErrorOpcUa(string m) : base(m) { }
    }

    private uint _canal;
    private uint _token;
    private uint _secuencia = 1;
    private uint _pedido = 1;
    /// <summary>
    /// Two zero bytes encode the null NodeId (two-byte form, id 0). It is the authenticationToken
    /// sent in OpenSecureChannel and CreateSession, before the server hands out a real one.
    /// </summary>
    private byte[] _autenticacion = new byte[2];
    private Stream _st = null!;
    private string _url = "";
    private char _ultimoTrozo = 'F';

    // Flujo de una lectura: HEL/ACK, OPN/OPNRes, CreateSession,
    // ActivateSession anónimo (PolicyId del endpoint), Read del nodo y
    // cierre de sesión y canal.
    private async Task<double> Leer(string nodo, CancellationToken ct)
    {
        // The node is encoded before any network traffic, so a mistyped node fails without opening
        // a channel.
        var idNodo = CodificarNodo(nodo);

        // HEL → ACK
        var hel = new Escritor();
        // HEL fields in order: protocol version 0, receive and send buffer sizes of 65536, and 0
        // for max message size and max chunk count, meaning no limit requested. The endpoint URL
        // follows.
        hel.U32(0); hel.U32(65536); hel.U32(65536); hel.U32(0); hel.U32(0);
        hel.Texto(_url);
        await Enviar("HEL", hel.Bytes(), ct).ConfigureAwait(false);
        var (t, cuerpo) = await Recibir(ct).ConfigureAwait(false);
        if (t == "ERR") throw ErrorDe(cuerpo);
        if (t != "ACK") throw new ErrorOpcUa("El equipo no respondió como un servidor OPC UA.");

        // OPN → OPNRes
        var opn = new Escritor();
        // With the channel not open yet, channel id 0 asks the server for a new one. It is
        // followed by the asymmetric header: policy URI, null certificate and null thumbprint.
        opn.U32(0);
        opn.Texto(PoliticaNone);
        opn.BytesUa(null); opn.BytesUa(null);
        opn.U32(_secuencia++);
        opn.U32(_pedido);
        opn.IdTipo(IdOpenReq);
        EncabezadoPedido(opn);
        // Client protocol version 0, request type 0 (issue), security mode 1 (None), null client
        // nonce, and a requested lifetime of 600000 ms.
        opn.U32(0); opn.U32(0); opn.U32(1); opn.BytesUa(null); opn.U32(600000);
        await Enviar("OPN", opn.Bytes(), ct).ConfigureAwait(false);
        (t, cuerpo) = await Recibir(ct).ConfigureAwait(false);
        if (t == "ERR") throw ErrorDe(cuerpo);
        if (t != "OPN") throw new ErrorOpcUa("El servidor no abrió el canal.");
        var lector = new Lector(cuerpo);
        _canal = lector.U32();
        var politica = lector.Texto();
        // Skips the sender certificate, receiver thumbprint, sequence number and request id, so
        // the reader lands on the response type id.
        lector.BytesUa(); lector.BytesUa(); lector.U32(); lector.U32();
        Esperar(lector, IdOpenResp);
        // The response header is followed by the server protocol version and then the security
        // token. The token repeats the channel id, which replaces the one from the chunk header,
        // and its token id must go in every later MSG and CLO. createdAt and revisedLifetime are
        // skipped.
        lector.U32(); _canal = lector.U32(); _token = lector.U32(); lector.I64(); lector.U32();
        // The policy is checked only after the whole response is read, so a malformed body is
        // still reported as incomplete rather than as a security mismatch.
        if (politica != PoliticaNone) throw new ErrorOpcUa("El servidor respondió con otra seguridad.");

        try
        {
            // CreateSession
            var cs = new Escritor();
            cs.IdTipo(IdCreateSessionReq);
            EncabezadoPedido(cs);
            cs.Texto("urn:torrenex:sensores"); cs.Texto("urn:torrenex");
            cs.TextoLocal("Torrenex");                 // applicationName
            cs.U32(1); cs.Texto(null); cs.Texto(null); // applicationType, gatewayServerUri, discoveryProfileUri
            cs.I32(-1); cs.Texto(null); cs.Texto(_url); // discoveryUrls, serverUri, endpointUrl
            cs.Texto("Torrenex sensores");             // nombre de sesión
            cs.BytesUa(RandomNumberGenerator.GetBytes(32));
            cs.BytesUa(null);
            cs.Doble(60_000);
            cs.U32(0);
            // Servicio increments _pedido before sending, so the requestHandle written by
            // EncabezadoPedido at build time is one less than the request id in the chunk header.
            var resp = await Servicio(cs, IdCreateSessionResp, ct).ConfigureAwait(false);
            resp.NodoCrudo();
            // The first NodeId is the session id, which is discarded. The second is the
            // authentication token, kept as raw encoded bytes so EncabezadoPedido can copy it
            // unchanged into every later request header.
            _autenticacion = resp.NodoCrudo();       // authenticationToken
            resp.Doble();                            // revisedTimeout
            resp.BytesUa(); resp.BytesUa();
            var policyId = "";
            var primerAnonimo = "";
            int n = resp.I32();
            for (int i = 0; i < n; i++)
            {
                var endpointUrl = resp.Texto();
                LeerDescripcionApp(resp);
                resp.BytesUa();                      // serverCertificate
                var mode = resp.U32();
                var policy = resp.Texto();
                var tokens = resp.I32();
                for (int j = 0; j < tokens; j++)
                {
                    var id = resp.Texto();
                    var tipo = resp.U32();
                    resp.Texto(); resp.Texto(); resp.Texto();
                    // Token type 0 is anonymous. A token from an endpoint with mode 1 or the None
                    // policy is preferred. The next line keeps the first anonymous token of any
                    // endpoint as a fallback, used after the loop if none matched.
                    if (tipo == 0 && policyId.Length == 0 && (mode == 1 || policy == PoliticaNone)) policyId = id ?? "";
                    if (tipo == 0 && primerAnonimo.Length == 0) primerAnonimo = id ?? "";
                }
                resp.Texto(); resp.Byte();           // transportProfileUri, securityLevel
            }
            if (policyId.Length == 0) policyId = primerAnonimo;
            // With no endpoints listed (n == 0), activation still goes ahead with the "Anonymous"
            // policy id. The error is raised only when endpoints exist and none offers an
            // anonymous token.
            if (n > 0 && policyId.Length == 0)
                throw new ErrorOpcUa("El servidor no acepta conexiones anónimas: pide usuario y clave (usa un gateway o habilita el acceso anónimo en la red de la planta).");

            // ActivateSession anónimo (firma y certificados vacíos)
            var act = new Escritor();
            act.IdTipo(IdActivateReq);
            EncabezadoPedido(act);
            act.Texto(null); act.BytesUa(null);
            act.I32(0); act.I32(0);                  // certificados de software y locales vacíos
            var identidad = new Escritor();
            identidad.Texto(policyId.Length > 0 ? policyId : "Anonymous");   // PolicyId

            // The identity token travels as an ExtensionObject: the AnonymousIdentityToken type
            // id, encoding byte 1 (binary body), then the body as a length-prefixed byte string
            // holding only the PolicyId.
            act.IdTipo(IdAnonimo);
            act.Byte(1);
            act.BytesUa(identidad.Bytes());
            act.Texto(null); act.BytesUa(null);      // firma del token vacía
            await Servicio(act, IdActivateResp, ct).ConfigureAwait(false);

            // Read del valor
            var rd = new Escritor();
            rd.IdTipo(IdReadReq);
            EncabezadoPedido(rd);
            // maxAge 0 asks for a fresh value. TimestampsToReturn 3 is Both, followed by an array
            // of exactly one ReadValueId.
            rd.Doble(0); rd.U32(3); rd.I32(1);       // maxAge, Both, 1 nodo
            rd.Crudo(idNodo);
            // Attribute 13 is Value. The null index range and the empty data encoding name ask for
            // the whole default value.
            rd.U32(13);                              // AttributeId Value
            rd.Texto(null);                          // indexRange
            rd.U16(0);                               // DataEncoding: namespace
            rd.Texto(null);                          // DataEncoding: nombre
            var rr = await Servicio(rd, IdReadResp, ct).ConfigureAwait(false);
            var results = rr.I32();
            if (results < 1) throw new ErrorOpcUa("El servidor no devolvió el valor.");
            var valor = LeerDataValue(rr, nodo);

            // cierre de sesión (el canal se recoge aparte)
            try
            {
                var cl = new Escritor();
                cl.IdTipo(IdCloseSessionReq);
                EncabezadoPedido(cl);
                cl.Byte(1);
                await Servicio(cl, IdCloseSessionResp, ct).ConfigureAwait(false);
            }
            catch (ErrorOpcUa) { /* el cierre no impide devolver el valor */ }
            return valor;
        }
        finally
        {
            // canal cerrado (CloseSecureChannel no genera respuesta)
            try
            {
                var clo = new Escritor();
                // CLO reuses the channel and token ids from OPN. If OPN never completed, the
                // finally block is not reached, because the try only starts after OPN. Any send
                // failure here is swallowed so that the value or the original exception still
                // propagates.
                clo.U32(_canal); clo.U32(_token);
                clo.U32(_secuencia++);
                clo.U32(_pedido++);
                clo.IdTipo(IdCloseChannelReq);
                EncabezadoPedido(clo);
                await Enviar("CLO", clo.Bytes(), ct).ConfigureAwait(false);
            }
            catch { /* el canal ya estaba cerrado */ }
        }
    }

    // Encabezado de petición: token de autenticación, hora, requestHandle,
    // returnDiagnostics, auditEntryId, timeoutHint y additionalHeader vacío.
    private void EncabezadoPedido(Escritor e)
    {
        e.Crudo(_autenticacion);                     // authenticationToken
        // OPC UA DateTime is 100-ns ticks since 1601 UTC, the same as a Windows FILETIME.
        e.I64(DateTime.UtcNow.ToFileTimeUtc());      // timestamp
        e.U32(_pedido);                              // requestHandle
        e.U32(0);                                    // returnDiagnostics
        e.Texto(null);                               // auditEntryId
        e.U32(10000);                                // timeoutHint
        // The additionalHeader is an empty ExtensionObject: a two-byte null NodeId and encoding
        // byte 0 (no body).
        e.Byte(0); e.Byte(0); e.Byte(0);             // additionalHeader vacío
    }

    private async Task<Lector> Servicio(Escritor cuerpo, int idRespuesta, CancellationToken ct)
    {
        var msg = new Escritor();
        msg.U32(_canal); msg.U32(_token);
        msg.U32(_secuencia++); msg.U32(++_pedido);
        msg.Crudo(cuerpo.Bytes());
        await Enviar("MSG", msg.Bytes(), ct).ConfigureAwait(false);

        var junto = new MemoryStream();
        while (true)
        {
            var (t, col) = await Recibir(ct).ConfigureAwait(false);
            if (t == "ERR") throw ErrorDe(col);
            if (t != "MSG") throw new ErrorOpcUa("Respuesta inesperada del servidor.");
            // Each MSG chunk body starts with channel id, token id, sequence number and request
            // id, 4 bytes each. Only what follows them is joined, so a response split over several
            // chunks reads as one continuous body.
            junto.Write(col, 16, col.Length - 16);   // salta canal, token, secuencia y pedido
            // _ultimoTrozo is set by Recibir from the fourth header byte of the chunk just read.
            // 'F' ends the message, 'C' means more chunks follow, and 'A' means the server aborted
            // it.
            if (_ultimoTrozo == 'F') break;
            if (_ultimoTrozo == 'A') throw new ErrorOpcUa("El servidor canceló la respuesta.");
        }
        var l = new Lector(junto.ToArray());
        Esperar(l, idRespuesta);
        return l;
    }

    /// <summary>Lee el tipo y la cabecera de respuesta; lanza error si es un fallo o no es el tipo esperado.</summary>
    private static void Esperar(Lector l, int id)
    {
        var t = l.IdTipo();
        l.I64();                                     // timestamp
        l.U32();                                     // requestHandle
        var resultado = l.U32();
        LeerDiagnostico(l);
        // The string table and the additional header must be consumed even when unused, so the
        // reader is left at the start of the response body.
        int tablaN = l.I32();
        for (int i = 0; i < tablaN; i++) l.Texto();  // cadenas de diagnóstico
        l.ExtensionObject();
        // The high bit of a StatusCode marks Bad. A ServiceFault, or any response whose header
        // carries a Bad result, is reported through ExplicarEstado before the type id is compared.
        if (t == IdServiceFault || (resultado & 0x8000_0000) != 0)
            throw new ErrorOpcUa(ExplicarEstado(resultado, ""));
        if (t != id)
            throw new ErrorOpcUa($"El servidor respondió otra cosa (tipo {t}).");
    }

    /// <summary>Salta un DiagnosticInfo (byte de máscara y lo que indica).</summary>
    private static void LeerDiagnostico(Lector l)
    {
        byte b = l.Byte();
        if ((b & 0x01) != 0) l.I32();
        if ((b & 0x02) != 0) l.I32();
        if ((b & 0x04) != 0) l.I32();
        if ((b & 0x08) != 0) l.I32();
        if ((b & 0x10) != 0) l.Texto();
        if ((b & 0x20) != 0) l.U32();
        // Bit 0x40 means an inner DiagnosticInfo follows, so nesting is handled by recursion.
        if ((b & 0x40) != 0) LeerDiagnostico(l);
    }

    private static void LeerDescripcionApp(Lector l)
    {
        l.Texto(); l.Texto();
        byte m = l.Byte();
        if ((m & 1) != 0) l.Texto();
        if ((m & 2) != 0) l.Texto();
        l.U32(); l.Texto(); l.Texto();
        int n = l.I32();
        for (int i = 0; i < n; i++) l.Texto();
    }

    // DataValue de la lectura: variante (escalar o el primero de un array)
    // con su número; si el estado es malo o no es un número, un error con lo
    // que el servidor dijo.
    private static double LeerDataValue(Lector l, string nodo)
    {
        var mask = l.Byte();
        double? n = null;
        string? aviso = null;
        if ((mask & 0x01) != 0)
            (n, aviso) = LeerVariante(l);
        uint estado = 0;
        if ((mask & 0x02) != 0) estado = l.U32();
        // A Bad status wins over any value present. When the status is absent (bit 0x02 clear) it
        // counts as Good (0).
        if ((estado & 0x8000_0000) != 0) throw new ErrorOpcUa(ExplicarEstado(estado, nodo));
        if (n is not null) return (double)n;
        throw new ErrorOpcUa(aviso ?? $"El nodo «{nodo}» no tiene valor.");
    }

    private static (double? Valor, string? Aviso) LeerVariante(Lector l)
    {
        byte encoding = l.Byte();
        // The low 6 bits are the built-in type. Bit 0x80 marks an array, and its element count
        // comes first. Only the first element is decoded, which is enough because nothing else is
        // read from this reader.
        int tipo = encoding & 0x3F;
        bool array = (encoding & 0x80) != 0;
        if (array)
        {
            int n = l.I32();
            if (n < 1) return (null, "El nodo es una lista vacía.");
            var (v, a) = LeerEscalar(l, tipo);
            return v is not null ? (v, null) : (null, a);
        }
        return LeerEscalar(l, tipo);
    }

    /// <summary>
    /// Número de un escalar; los tipos que no son números devuelven un aviso
    /// en vez del valor.
    /// </summary>
    private static (double? Valor, string? Aviso) LeerEscalar(Lector l, int tipo) => tipo switch
    {
        1 => (l.Byte() != 0 ? 1.0 : 0.0, null),       // Boolean
        2 => ((sbyte)l.Byte(), null),                  // SByte
        3 => (l.Byte(), null),                         // Byte
        4 => ((short)l.U16(), null),                   // Int16
        5 => (l.U16(), null),                          // UInt16
        6 => (l.I32(), null),                          // Int32
        7 => (l.U32(), null),                          // UInt32
        8 => (l.I64(), null),                          // Int64
        9 => ((ulong)l.I64(), null),           // UInt64
        10 => (l.Flotante(), null),                    // Float
        11 => (l.Doble(), null),                       // Double
        12 => NumeroDeTexto(l.Texto()),                // String (texto con número)
        0 => (null, "El nodo no tiene valor (vacío)."),
        _ => (null, $"El nodo no es un número (es de tipo {tipo}).")
    };

    private static (double? Valor, string? Aviso) NumeroDeTexto(string? texto)
    {
        var n = ConectoresSensores.ExtraerNumero(texto, null);
        if (n.HasValue) return (n.Value, null);
        return (null, "El nodo tiene un texto sin número.");
    }

    /// <summary>Explicación del estado OPC UA (los conocidos), o el número.</summary>
    public static string ExplicarEstado(uint codigo, string nodo = "") => codigo switch
    {
        0x80340000 => $"No existe el nodo «{nodo}» en el servidor: revisa el NodeId (por ejemplo ns=2;s=Horno.Temperatura).",
        0x80350000 => $"El nodo «{nodo}» no tiene ese atributo.",
        0x803A0000 => $"El nodo «{nodo}» no se puede leer (BadNotReadable).",
        0x801F0000 => "El servidor no deja leer sin usuario (BadUserAccessDenied).",
        0x80200000 or 0x80210000 => "El servidor no acepta conexiones anónimas: pide usuario y clave.",
        0x80130000 => "El servidor exige conexión cifrada: usa un endpoint «None» en la red de la planta o un gateway.",
        0x80550000 => "El servidor rechazó la seguridad pedida (BadSecurityPolicyRejected): exige cifrado.",
        0x80250000 => "La sesión no es válida o venció.",
        0x80560000 => "El servidor tiene demasiadas sesiones abiertas; se reintenta en la próxima lectura.",
        0x800E0000 => "El servidor OPC UA está detenido.",
        0x800A0000 => "El servidor no respondió a tiempo.",
        0x80830000 => "La dirección (endpoint) no es la que espera el servidor: copia la URL exacta que muestra el PLC.",
        _ => $"El servidor respondió con el error 0x{codigo:X8}."
    };

    private static ErrorOpcUa ErrorDe(byte[] err)
    {
        var l = new Lector(err);
        var c = l.U32();
        var m = l.Texto() ?? "";
        return new ErrorOpcUa(ExplicarEstado(c, "") + (m.Length > 0 ? $" ({m})" : ""));
    }

    #region codificación del NodeId (lo que se teclea)

    /// <summary>
    /// Codifica un nodo escrito como se muestra en un cliente OPC UA:
    /// opcionalmente primero «ns=2;» y luego «i=13», «s=Horno.Temperatura»,
    /// «g=09087e75-8e5e-499b-954f-f2a9603db28a» o «b=AQID». Sin «ns=» el
    /// namespace es 0.
    /// </summary>
    public static byte[] CodificarNodo(string texto)
    {
        var t = (texto ?? "").Trim();
        if (t.Length == 0) throw new ErrorOpcUa("Escribe el nodo (por ejemplo ns=2;s=Horno.Temperatura).");
        ushort ns = 0;
        if (t.StartsWith("ns=", StringComparison.OrdinalIgnoreCase))
        {
            int semi = t.IndexOf(';');
            // The namespace must be an unsigned 16-bit number. For example, "ns=70000;" fails
            // TryParse and is rejected.
            if (semi < 0 || !ushort.TryParse(t[3..semi], out ns))
                throw new ErrorOpcUa("El nodo no se entiende: ns=número;s=nombre o ns=número;i=número.");
            t = t[(semi + 1)..];
        }
        var w = new Escritor();
        // At least one character must follow the '=' sign. For example, "s=" alone is rejected, as
        // is text without a one-letter prefix.
        if (t.Length < 3 || t[1] != '=')
            throw new ErrorOpcUa("El nodo no se entiende: después de ns=…; va s=, i=, g= o b=.");
        var val = t[2..];
        switch (char.ToLowerInvariant(t[0]))
        {
            case 'i':
                if (!uint.TryParse(val, NumberStyles.None, CultureInfo.InvariantCulture, out var idn))
                    throw new ErrorOpcUa("En i= va un número.");
                // This picks the smallest NodeId form. Namespace 0 with an id up to 255 uses two
                // bytes (for example i=85 gives 00 55). A namespace up to 255 with an id up to
                // 65535 uses the four-byte form. Anything larger uses the full numeric form.
                if (ns == 0 && idn <= 255) { w.Byte(0x00); w.Byte((byte)idn); }
                else if (ns <= 255 && idn <= 65535) { w.Byte(0x01); w.Byte((byte)ns); w.U16((ushort)idn); }
                else { w.Byte(0x02); w.U16(ns); w.U32(idn); }
                break;
            case 's':
                w.Byte(0x03);
                w.U16(ns);
                w.Texto(val);
                break;
            case 'g':
                if (!Guid.TryParse(val, out var g)) throw new ErrorOpcUa("En g= va un GUID.");
                w.Byte(0x04);
                w.U16(ns);
                // Guid.ToByteArray produces the mixed-endian layout (little-endian first three
                // fields) that the binary GUID encoding uses.
                w.Crudo(g.ToByteArray());
                break;
            case 'b':
                byte[] nb;
                try { nb = Convert.FromBase64String(val); }
                catch { throw new ErrorOpcUa("En b= va un texto base64."); }
                w.Byte(0x05);
                w.U16(ns);
                w.BytesUa(nb);
                break;
            default:
                throw new ErrorOpcUa("El nodo no se entiende: usa s= (nombre), i= (número), g= (GUID) o b= (bytes).");
        }
        return w.Bytes();
    }

    #endregion

    #region trozos opc.tcp y binario OPC UA

    /// <summary>
    /// Escritor binario en little-endian con los tipos de OPC UA.
    /// </summary>
    public sealed class Escritor
    {
        public byte[] Bytes() => _m.ToArray();
        public void Byte(byte b) => _m.WriteByte(b);
        public void Crudo(byte[] b) => _m.Write(b);
        public void U16(ushort v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, v); _m.Write(s); }
        public void U32(uint v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(s, v); _m.Write(s); }
        public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _m.Write(s); }
        public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); _m.Write(s); }
        public void Doble(double v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteDoubleLittleEndian(s, v); _m.Write(s); }
        public void Flotante(float v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteSingleLittleEndian(s, v); _m.Write(s); }
        public void Texto(string? t)
        {
            if (t is null) { I32(-1); return; }
            var b = Encoding.UTF8.GetBytes(t);
            I32(b.Length);
            _m.Write(b);
        }
        public void BytesUa(byte[]? b)
        {
            if (b is null) { I32(-1); return; }
            I32(b.Length);
            _m.Write(b);
        }
        /// <summary>LocalizedText solo con texto (máscara 2).</summary>
        public void TextoLocal(string t) { Byte(2); Texto(t); }
        public void IdTipo(int id) { Byte(0x01); Byte(0x00); U16((ushort)id); }   // NodeId numérico de protocolo
        private readonly MemoryStream _m = new();
    }

    /// <summary>
    /// Lector binario en little-endian con los tipos de OPC UA.
    /// </summary>
    public sealed class Lector
    {
        public Lector(byte[] b) => _b = b;

        private ReadOnlySpan<byte> Tomar(int n)
        {
            // Every read is bounds-checked against the buffer. A negative length from a null
            // marker that reaches here, or a truncated body, becomes a readable ErrorOpcUa instead
            // of an out-of-range exception.
            if (n < 0 || _i + n > _b.Length) throw new ErrorOpcUa("La respuesta del servidor viene incompleta.");
            var s = _b.AsSpan(_i, n);
            _i += n;
            return s;
        }
        public byte Byte() => Tomar(1)[0];
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Tomar(2));
        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Tomar(4));
        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Tomar(4));
        public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Tomar(8));
        public double Doble() => BinaryPrimitives.ReadDoubleLittleEndian(Tomar(8));
        public float Flotante() => BinaryPrimitives.ReadSingleLittleEndian(Tomar(4));
        public string? Texto() { int n = I32(); return n < 0 ? null : Encoding.UTF8.GetString(Tomar(n)); }
        public byte[]? BytesUa() { int n = I32(); return n < 0 ? null : Tomar(n).ToArray(); }

        /// <summary>Lee un NodeId (con namespace URI e índice de servidor si los lleva) y devuelve sus bytes.</summary>
        public byte[] NodoCrudo()
        {
            int empieza = _i;
            byte mask = Byte();
            switch (mask & 0x3F)
            {
                case 0x00: Tomar(1); break;
                case 0x01: Tomar(3); break;
                case 0x02: Tomar(6); break;
                case 0x03: Tomar(2); Texto(); break;
                case 0x04: Tomar(18); break;
                case 0x05: Tomar(2); BytesUa(); break;
                default: throw new ErrorOpcUa("NodeId desconocido en la respuesta.");
            }
            // Bit 0x80 adds a namespace URI and bit 0x40 adds a server index (ExpandedNodeId).
            // They are consumed so the returned bytes cover the whole encoding.
            if ((mask & 0x80) != 0) Texto();
            if ((mask & 0x40) != 0) U32();
            return _b.AsSpan(empieza, _i - empieza).ToArray();
        }

        /// <summary>El id numérico de un NodeId (-1 si es de otra forma).</summary>
        public int IdTipo()
        {
            switch (Byte() & 0x3F)
            {
                case 0x00: return Byte();
                case 0x01: Byte(); return U16();
                case 0x02: U16(); return (int)U32();
                // For non-numeric forms, the position steps back one byte so NodoCrudo can reread
                // the mask and skip the full NodeId. The result is -1, which never matches an
                // expected id.
                default: _i--; NodoCrudo(); return -1;
            }
        }

        /// <summary>Un ExtensionObject: NodeId + codificación + cuerpo.</summary>
        public void ExtensionObject()
        {
            NodoCrudo();
            byte enc = Byte();
            // Encoding 1 (binary) and 2 (XML) carry a length-prefixed body. Encoding 0 has none.
            if (enc is 1 or 2) BytesUa();
        }

        private readonly byte[] _b;
        private int _i;
    }

    /// <summary>
    /// Envía un mensaje en un solo trozo, con su cabecera de tipo y tamaño.
    /// </summary>
    private async Task Enviar(string tipo, byte[] cuerpo, CancellationToken ct)
    {
        var m = new byte[8 + cuerpo.Length];
        Encoding.ASCII.GetBytes(tipo, 0, 3, m, 0);
        // Every outgoing message is a single final chunk ('F'). The size field counts the 8-byte
        // header. For example, a 92-byte body gives 100.
        m[3] = (byte)'F';
        BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(4), (uint)m.Length);
        cuerpo.CopyTo(m, 8);
        await _st.WriteAsync(m, ct).ConfigureAwait(false);
        await _st.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Recibe un trozo: tipo, marca de trozo (F, C o A) y cuerpo.
    /// </summary>
    private async Task<(string Tipo, byte[] Cuerpo)> Recibir(CancellationToken ct)
    {
        var cab = await Exacto(8, ct).ConfigureAwait(false);
        var tipo = Encoding.ASCII.GetString(cab, 0, 3);
        _ultimoTrozo = (char)cab[3];
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(cab.AsSpan(4));
        // The size counts the header itself, so anything under 8 is invalid. The 16 MB cap stops a
        // corrupt header from allocating a huge buffer.
        if (size < 8 || size > 16 * 1024 * 1024) throw new ErrorOpcUa("El servidor mandó un mensaje de tamaño imposible.");
        var cuerpo = await Exacto((int)size - 8, ct).ConfigureAwait(false);
        return (tipo, cuerpo);
    }

    /// <summary>
    /// Lee exactamente la cantidad indicada del flujo hasta completarla.
    /// </summary>
    private async Task<byte[]> Exacto(int n, CancellationToken ct)
    {
        var b = new byte[n];
        int x = 0;
        while (x < n)
        {
            int r = await _st.ReadAsync(b.AsMemory(x, n - x), ct).ConfigureAwait(false);
            // A read of 0 means the peer closed the stream before the promised length arrived.
            if (r == 0) throw new ErrorOpcUa("El servidor cortó la conexión.");
            x += r;
        }
        return b;
    }

    #endregion
}
