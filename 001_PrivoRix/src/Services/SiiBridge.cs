/*
 * Connects the app to a local bridge process over HTTP so it can open and query the e-Boleta
 * session, issue receipts, render print tickets, look up SII receivers and manage the SII login.
 * The prepare, issue and receiver paths first call AsegurarInicioAsync. That method polls the
 * bridge through ConsultarEstadoAsync and, if the bridge stays silent, switches on the
 * always-active service or launches its own node process. Each request then goes through
 * EnviarAsync with its own timeout, and the reply's payload is read from a top-level "data"
 * object. A 404 on a route is taken to mean an older bridge, and error bodies become messages
 * through MensajeRespuesta. Progress, care and already-issued queries turn any failure into null,
 * while the issue, prepare and render paths throw. Rate limits for warming and re-login live in
 * static timestamps shared by all callers.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PrivoRix.Services;

public static partial class SiiBridge
{
    /// <summary>
    /// Thrown whenever an e-Boleta route answers 404, which these methods take to mean the
    /// installed bridge has no such route.
    /// </summary>
    private const string PuenteViejo = "El puente SII de este equipo es anterior a e-Boleta. Actualízalo en Impuestos → Configuración SII → «Actualizar puente SII».";
    public const int Puerto = 37124;
    /// <summary>
    /// Handed to a bridge process launched by AsegurarInicioAsync, as the SII_BRIDGE_TOKEN
    /// environment variable.
    /// </summary>
    internal const string TokenLocal = "gescom-sii-bridge-token";
    /// <summary>
    /// Bridge process started by this class when no other start path worked. It is checked and
    /// replaced only inside lock(Sync), so concurrent callers cannot launch two copies, and it is
    /// started again once it has exited.
    /// </summary>
    private static Process? _procesoPropio;
    private static int _manteniendo;
    public const string PuenteRecomendado = "0.9.1";
    public const string UrlVersionPuente = "https://puente-sii.example/descargas/sii-bridge/version.txt";
    private static int _revisandoPuente;
    public const string UrlVersionPuentePiloto = "https://puente-sii.example/descargas/sii-bridge/version-piloto.txt";
    public const string PaquetePiloto = "sii-bridge-piloto.paquete";
    private static volatile bool _puentePiloto;
    private static int _vigilandoVersion;
    /// <summary>
    /// PowerShell command text that downloads an install script into the temp folder and runs it
    /// with -SoloInstalar.
    /// </summary>
    private const string OrdenInstalarWindows =
        "$p=Join-Path $env:TEMP 'gescom-sii-instalar.ps1'; " +
        "Invoke-WebRequest 'https://puente-sii.example/descargas/sii-bridge/instalar.ps1' -OutFile $p -UseBasicParsing; " +
        "& $p -SoloInstalar";
    public const string NavegadorFaltante = "Al puente SII le falta parte de su navegador. Se repara solo al actualizarse (unos minutos); si sigue, presiona «Preparar puente SII».";
    public const string SinSesionPrevia = "Todavía no hay una sesión del SII en este equipo. Ingresa el RUT de la persona autorizada y su Clave Tributaria y pulsa «Guardar en llavero e iniciar sesión».";
    public const string SesionVencida = "La sesión del SII de este equipo venció y no se pudo reabrir sola. Ve a Impuestos → Configuración SII y pulsa «Iniciar sesión».";

    public static async Task<EstadoBoleta> PrepararBoletaAsync(CancellationToken ct = default)
    {
        // Makes sure the bridge is running first; if it cannot be reached, the start message
        // becomes the exception text.
        var inicio = await AsegurarInicioAsync(ct);
        if (!inicio.Disponible) throw new InvalidOperationException(inicio.Mensaje);

        // Sends an empty JSON object and allows up to 100 seconds for the bridge to open e-Boleta.
        using var respuesta = await EnviarAsync(HttpMethod.Post, "boleta/preparar", new StringContent("{}", Encoding.UTF8, "application/json"), ct, TimeSpan.FromSeconds(100));
        // The body is read before the status is checked, so the error branch can pull the bridge's
        // own message from it.
        var json = await respuesta.Content.ReadAsStringAsync(ct);
        if (respuesta.StatusCode == System.Net.HttpStatusCode.NotFound) throw new InvalidOperationException(PuenteViejo);
        if (!respuesta.IsSuccessStatusCode) throw new InvalidOperationException(MensajeRespuesta(json, "No se pudo abrir e-Boleta."));
        return LeerEstadoBoleta(json);
    }

    /// <summary>
    /// Unlike PrepararBoletaAsync, this does not call AsegurarInicioAsync, so it only reports on a
    /// bridge that is already answering, and it waits at most 8 seconds.
    /// </summary>
    public static async Task<EstadoBoleta> EstadoBoletaAsync(CancellationToken ct = default)
    {
        using var respuesta = await EnviarAsync(
            HttpMethod.Get, "boleta/estado", null, ct, TimeSpan.FromSeconds(8));
        var json = await respuesta.Content.ReadAsStringAsync(ct);
        if (respuesta.StatusCode == System.Net.HttpStatusCode.NotFound) throw new InvalidOperationException(PuenteViejo);
        if (!respuesta.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(json, "No se pudo consultar e-Boleta."));
        return LeerEstadoBoleta(json);
    }

    /// <summary>Fase de la emisión en curso.
    /// null si el puente no la conoce o no responde: nunca bloquea.</summary>
    public static async Task<ProgresoPuente?> ProgresoBoletaAsync(CancellationToken ct = default)
    {
        // The bare catch also catches cancellation and a missing "data" property, so a caller
        // never sees an exception here, only null.
        try
        {
            using var respuesta = await EnviarAsync(HttpMethod.Get, "boleta/progreso", null, ct, TimeSpan.FromSeconds(2));
            if (!respuesta.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await respuesta.Content.ReadAsStringAsync(ct));
            var data = doc.RootElement.GetProperty("data");
            // "fin" counts as finished only when it is the JSON literal true; a string "true" or a
            // missing field gives false.
            return new ProgresoPuente(
                TextoDirecto(data, "referencia"),
                (int)NumeroDirecto(data, "paso"),
                TextoDirecto(data, "texto"),
                data.TryGetProperty("fin", out var fin) && fin.ValueKind == JsonValueKind.True);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns the bridge's e-Boleta state reply into EstadoBoleta. JsonException,
    /// KeyNotFoundException and InvalidOperationException from a malformed body are rewrapped as
    /// one "invalid response" InvalidOperationException, with the original kept as the inner
    /// exception.
    /// </summary>
    private static EstadoBoleta LeerEstadoBoleta(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var data = doc.RootElement.GetProperty("data");
            // Only a JSON true marks the session as open; any other value, or a missing field,
            // means closed.
            var abierta = data.TryGetProperty("abierta", out var abiertaRaw)
                && abiertaRaw.ValueKind == JsonValueKind.True;
            // The issuer's RUT and business name stay empty when "emisor" is missing or is not an
            // object.
            var rut = "";
            var razon = "";
            if (data.TryGetProperty("emisor", out var emisor)
                && emisor.ValueKind == JsonValueKind.Object)
            {
                rut = TextoDirecto(emisor, "rut");
                razon = TextoDirecto(emisor, "razonSocial");
            }
            return new EstadoBoleta(
                abierta,
                TextoDirecto(data, "estado"),
                rut,
                razon,
                TextoDirecto(data, "mensaje"));
        }
        catch (Exception ex) when (ex is JsonException or
                                   KeyNotFoundException or
                                   InvalidOperationException)
        {
            throw new InvalidOperationException("El puente devolvió una respuesta inválida.", ex);
        }
    }

    public static async Task<BoletaEmitida> EmitirBoletaAsync(SolicitudBoleta s, CancellationToken ct = default)
    {
        // Issuing requires a running bridge. If starting it fails, the start message is thrown
        // before any request is built.
        var inicio = await AsegurarInicioAsync(ct);
        if (!inicio.Disponible) throw new InvalidOperationException(inicio.Mensaje);

        // An anonymous object fixes the exact camelCase field names the bridge receives. The
        // optional flags (ensayo, desdeCola) and the coordinates are passed through unchanged.
        var body = JsonSerializer.Serialize(new
        {
            referencia = s.Referencia, empresa = s.Empresa, monto = s.Monto,
            tipoDte = s.TipoDte, medioPago = s.MedioPago, sucursal = s.Sucursal,
            detalle = s.Detalle,
            ensayo = s.Ensayo,
            latitud = s.Latitud, longitud = s.Longitud,
            desdeCola = s.DesdeCola
        });
        // Allows up to three minutes, the longest timeout in this class, for the issue call.
        using var respuesta = await EnviarAsync(HttpMethod.Post, "boleta/emitir", new StringContent(body, Encoding.UTF8, "application/json"), ct, TimeSpan.FromMinutes(3));
        var json = await respuesta.Content.ReadAsStringAsync(ct);
        if (respuesta.StatusCode == System.Net.HttpStatusCode.NotFound) throw new InvalidOperationException(PuenteViejo);
        if (!respuesta.IsSuccessStatusCode)
        {
            var msg = MensajeRespuesta(json, "El SII no pudo emitir la boleta.");
            // The "code" field of the error body chooses a typed exception, so callers can tell a
            // missing session, an uncertain outcome and a rejection apart. Any other code, or
            // none, ends as a plain InvalidOperationException carrying the same message.
            var code = LeerTexto(json, "code");
            if (code == "EBOLETA_SIN_SESION") throw new BoletaSinSesionException(msg);
            if (code == "EBOLETA_INCIERTA") throw new BoletaInciertaException(msg);
            if (code == "EBOLETA_RECHAZADA") throw new BoletaRechazadaException(msg);
            throw new InvalidOperationException(msg);
        }
        try
        {
            using var doc  = JsonDocument.Parse(json);
            var d          = doc.RootElement.GetProperty("data");
            byte[]? pdfBytes = null;
            var pdfText    = TextoDirecto(d, "pdfBase64");
            if (!string.IsNullOrWhiteSpace(pdfText))
            {
                // Bad base64 is ignored and leaves pdfBytes null. The receipt is still returned,
                // and pdfUrl remains for BajarPdfBoletaAsync.
                try { pdfBytes = Convert.FromBase64String(pdfText); }
                catch (FormatException) { }
            }
            return new BoletaEmitida(
                TextoDirecto(d, "estado"), TextoDirecto(d, "folio"), (int)NumeroDirecto(d, "tipoDte"),
                (long)NumeroDirecto(d, "monto"), pdfBytes,
                TextoDirecto(d, "pdfUrl"), TextoDirecto(d, "sucursal"), TextoDirecto(d, "medioPago"),
                d.TryGetProperty("repetida", out var rep) && rep.ValueKind == JsonValueKind.True,
                TextoDirecto(d, "tiempos"));
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("El puente devolvió una respuesta inválida.", ex);
        }
    }

    /// <summary>Pregunta al puente si esta venta (por su referencia) ya se emitió.
    /// null si no consta como emitida o no se pudo consultar.</summary>
    public static async Task<BoletaEmitida?> BoletaYaEmitidaAsync(
        string referencia, CancellationToken ct = default)
    {
        try
        {
            // The reference is escaped so characters such as '&', '=' or spaces cannot break the
            // query string.
            using var respuesta = await EnviarAsync(
                HttpMethod.Get, $"boleta/emitida?referencia={Uri.EscapeDataString(referencia)}",
                null, ct, TimeSpan.FromSeconds(8));
            if (!respuesta.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(
                await respuesta.Content.ReadAsStringAsync(ct));
            var data = doc.RootElement.GetProperty("data");
            // Only a reply with estado "emitida" and a non-empty folio counts as already issued;
            // anything else gives null, as any failure does.
            if (TextoDirecto(data, "estado") != "emitida") return null;
            if (TextoDirecto(data, "folio").Length == 0) return null;
            // Built without PDF bytes, with Repetida forced to true and Tiempos empty, so a caller
            // that needs the document must fetch it from pdfUrl.
            return new BoletaEmitida("emitida", TextoDirecto(data, "folio"),
                (int)NumeroDirecto(data, "tipoDte"), (long)NumeroDirecto(data, "monto"),
                null, TextoDirecto(data, "pdfUrl"),
                TextoDirecto(data, "sucursal"), TextoDirecto(data, "medioPago"),
                Repetida: true, Tiempos: "");
        }
        catch
        {
            return null;
        }
    }

    public static async Task<CuidadoBoleta?> CuidadoBoletaAsync(CancellationToken ct = default)
    {
        try
        {
            // Short 4-second limit; a non-success status, bad JSON or a timeout all give null.
            using var respuesta = await EnviarAsync(HttpMethod.Get, "boleta/cuidado", null, ct, TimeSpan.FromSeconds(4));
            if (!respuesta.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await respuesta.Content.ReadAsStringAsync(ct));
            var data = doc.RootElement.GetProperty("data");
            return new CuidadoBoleta(
                TextoDirecto(data, "estado"),
                TextoDirecto(data, "detalle"),
                TextoDirecto(data, "cuando"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Pide al puente una revisión inmediata de la emisión de boletas. Si el puente es
    /// viejo (sin la ruta), toma el último estado de cuidado como respuesta.</summary>
    public static async Task<CuidadoBoleta?> RevisarBoletaAsync(CancellationToken ct = default)
    {
        try
        {
            // Allows up to 150 seconds for the immediate check on the bridge's side.
            using var respuesta = await EnviarAsync(HttpMethod.Post, "boleta/revisar",
                new StringContent("{}", Encoding.UTF8, "application/json"), ct, TimeSpan.FromSeconds(150));
            // A bridge without this route answers 404, and the last stored care state from
            // CuidadoBoletaAsync is returned in place of a fresh check.
            if (respuesta.StatusCode == System.Net.HttpStatusCode.NotFound) return await CuidadoBoletaAsync(ct);
            if (!respuesta.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await respuesta.Content.ReadAsStringAsync(ct));
            var data = doc.RootElement.GetProperty("data");
            return new CuidadoBoleta(
                TextoDirecto(data, "estado"),
                TextoDirecto(data, "detalle"),
                TextoDirecto(data, "cuando"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Manda a dibujar el ticket al puente (ruta imprimir/render): pdf para mandar a la
    /// impresora y png de control. Lanza si el puente es viejo y no la conoce.</summary>
    public static async Task<DibujoImpresion?> RenderizarHtmlAsync(
        string html, int anchoMm, CancellationToken ct = default, bool soloPng = false)
    {
        // The anonymous object sends html, anchoMm and soloPng under those exact names.
        var body = JsonSerializer.Serialize(new { html, anchoMm, soloPng });
        using var respuesta = await EnviarAsync(HttpMethod.Post, "imprimir/render",
            new StringContent(body, Encoding.UTF8, "application/json"), ct, TimeSpan.FromSeconds(30));
        var json = await respuesta.Content.ReadAsStringAsync(ct);
        if (respuesta.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException("El puente SII de este equipo no sabe dibujar para la impresión directa: actualízalo en Configuración SII.");
        if (!respuesta.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(json, "El puente no pudo preparar la impresión."));
        // There is no try block here. Malformed JSON, a missing "data" property or bad base64
        // reach the caller as JsonException, KeyNotFoundException or FormatException.
        using var doc = JsonDocument.Parse(json);
        var d = doc.RootElement.GetProperty("data");
        return new DibujoImpresion(
            Convert.FromBase64String(TextoDirecto(d, "pdfBase64")),
            Convert.FromBase64String(TextoDirecto(d, "pngBase64")),
            NumeroDirecto(d, "anchoMm"), NumeroDirecto(d, "altoMm"));
    }

    /// <summary>Baja el PDF de la boleta desde una URL HTTPS; null si no se pudo.</summary>
    public static async Task<byte[]?> BajarPdfBoletaAsync(string url, CancellationToken ct = default)
    {
        // Accepts only absolute https URLs; any other input returns null before any network use.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
            return null;
        try
        {
            // The linked source ends the download on whichever comes first, the caller's
            // cancellation or 25 seconds, and the catch turns either into null.
            using var guardia = CancellationTokenSource.CreateLinkedTokenSource(ct);
            guardia.CancelAfter(TimeSpan.FromSeconds(25));
            return await Http.GetByteArrayAsync(uri, guardia.Token);
        }
        catch
        {
            return null;
        }
    }

    public static Uri? BasePruebas { get; set; }


    /// <summary>
    /// Returns null when "firma" is missing or is not an object. B reads firma, which the
    /// TryGetProperty call assigns before B is first called, and reports a flag as set only for a
    /// JSON true.
    /// </summary>
    private static FirmaAutomatica? LeerFirma(JsonElement data)
    {
        JsonElement firma;
        bool B(string n) =>
            firma.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        if (!data.TryGetProperty("firma", out firma) ||
            firma.ValueKind != JsonValueKind.Object)
            return null;
        return new FirmaAutomatica(
            B("firmada"), B("captcha"),
            TextoDirecto(firma, "mensaje"));
    }

    public static async Task<ReceptorSii> ConsultarReceptorAsync(
        string rutEmpresa, string rutCliente, CancellationToken ct = default)
    {
        // A blank company RUT is rejected before any session or network work.
        if (string.IsNullOrWhiteSpace(rutEmpresa))
            throw new InvalidOperationException("Falta el RUT de empresa en Parámetros → Empresa.");

        // Makes sure the bridge runs and has a session, logging in from the keychain if needed,
        // before the receiver query.
        await AsegurarSesionAsync(ct);
        // Both RUTs are trimmed and then escaped into the query string.
        var ruta = $"dte/receptor?empresa={Uri.EscapeDataString(rutEmpresa.Trim())}&rut={Uri.EscapeDataString(rutCliente.Trim())}";
        using var respuesta = await EnviarAsync(HttpMethod.Get, ruta,
            null, ct, TimeSpan.FromSeconds(90));
        var json = await respuesta.Content.ReadAsStringAsync(ct);
        if (!respuesta.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(json, "El SII no pudo entregar los datos de ese RUT."));

        try
        {
            using var doc = JsonDocument.Parse(json);
            // This InvalidOperationException is thrown inside the try, but only JsonException is
            // caught, so it reaches the caller as is.
            if (!doc.RootElement.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("El puente devolvió una respuesta inválida del SII.");
            var direcciones = new List<DireccionSii>();
            if (data.TryGetProperty("direcciones", out var listaDirecciones) &&
                listaDirecciones.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in listaDirecciones.EnumerateArray())
                {
                    // Address entries with a blank street are dropped. Comuna and ciudad are
                    // trimmed but may stay empty.
                    var direccion = TextoDirecto(item, "direccion").Trim();
                    if (direccion.Length == 0) continue;
                    direcciones.Add(new DireccionSii(
                        direccion,
                        TextoDirecto(item, "comuna").Trim(),
                        TextoDirecto(item, "ciudad").Trim()));
                }
            }
            var giros = new List<string>();
            if (data.TryGetProperty("giros", out var listaGiros) &&
                listaGiros.ValueKind == JsonValueKind.Array)
            {
                // Each business-line element is turned to text, trimmed, and dropped if blank. For
                // example, ["  Comercio ", ""] becomes ["Comercio"].
                giros.AddRange(listaGiros.EnumerateArray()
                    .Select(i => i.ToString().Trim())
                    .Where(g => g.Length > 0));
            }
            // The business name is trimmed but the RUT is passed as the bridge sent it.
            return new ReceptorSii(
                TextoDirecto(data, "rut"),
                TextoDirecto(data, "razonSocial").Trim(),
                direcciones,
                giros);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("El puente devolvió una respuesta inválida del SII.", ex);
        }
    }

    public static async Task AsegurarSesionAsync(CancellationToken ct = default)
    {
        var inicio = await AsegurarInicioAsync(ct);
        if (!inicio.Disponible) throw new InvalidOperationException(inicio.Mensaje);

        // Relies on the auth/status flag from ConsultarEstadoAsync rather than the whoami probe,
        // and logs in only when that flag says there is no session.
        var estado = await ConsultarEstadoAsync(ct);
        if (estado.SesionActiva) return;

        // Keychain login gets two and a half minutes. On failure the bridge's message is used, or
        // else a hint to set up the session.
        using var login = await EnviarAsync(HttpMethod.Post, "auth/login-llavero",
            new StringContent("{}", Encoding.UTF8, "application/json"), ct,
            TimeSpan.FromMinutes(2.5));
        if (!login.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(
                await login.Content.ReadAsStringAsync(ct),
                "No hay una sesión SII en este equipo. Configúrala en Impuestos → Configuración SII."));
    }

    /// <summary>Reabre la sesión del SII con la Clave Tributaria guardada en el llavero
    /// del equipo, sin que nadie escriba la clave.</summary>
    public static async Task ReabrirSesionConLlaveroAsync(CancellationToken ct = default)
    {
        // Does not make sure the bridge is running, so it assumes the caller has already checked
        // availability.
        using var login = await EnviarAsync(HttpMethod.Post, "auth/login-llavero",
            new StringContent("{}", Encoding.UTF8, "application/json"), ct,
            TimeSpan.FromMinutes(2.5));
        if (login.IsSuccessStatusCode) return;
        var json = await login.Content.ReadAsStringAsync(ct);
        // An ordinal search for SIN_LLAVERO anywhere in the error body picks a message asking for
        // the Tax Key to be entered once; other failures use the bridge's message.
        if (json.Contains("SIN_LLAVERO", StringComparison.Ordinal))
            throw new InvalidOperationException("La Clave Tributaria todavía no está guardada en este equipo. Escríbela una vez en «Persona autorizada en el SII».");
        throw new InvalidOperationException(MensajeRespuesta(json, "No se pudo reabrir la sesión del SII con la Clave guardada."));
    }

    /// <summary>Pide al puente que prepare la consulta de receptores de la empresa, como mucho
    /// una vez por minuto. Si falla, el próximo llamado lo reintenta.</summary>
    public static async Task CalentarReceptorAsync(string rutEmpresa)
    {
        // Throttled through _ultimoCalentar, which is set before the attempt, so calls within the
        // next minute return at once. Every failure path below resets it to MinValue so the next
        // call tries again. For example, a success at 10:00:00 blocks calls until 10:01:00, while
        // a failure lets a call at 10:00:05 through.
        if (string.IsNullOrWhiteSpace(rutEmpresa) || DateTime.UtcNow - _ultimoCalentar < TimeSpan.FromMinutes(1)) return;
        _ultimoCalentar = DateTime.UtcNow;
        try
        {
            // Only checks availability and never starts the bridge; a bridge that is down just
            // clears the throttle.
            if (!(await ConsultarEstadoAsync()).Disponible) { _ultimoCalentar = DateTime.MinValue; return; }
            var body = JsonSerializer.Serialize(new { empresa = rutEmpresa.Trim() });
            // Ignores cancellation on purpose through CancellationToken.None, and is limited to 5
            // seconds.
            using var respuesta = await EnviarAsync(HttpMethod.Post, "dte/receptor/calentar",
                new StringContent(body, Encoding.UTF8, "application/json"), CancellationToken.None,
                TimeSpan.FromSeconds(5));
            if (!respuesta.IsSuccessStatusCode) _ultimoCalentar = DateTime.MinValue;
        }
        catch
        {
            _ultimoCalentar = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Builds the state in two steps: health (3 seconds) decides availability, then auth/status (4
    /// seconds) decides the session. The positional Estado arguments are availability, active
    /// session, session RUT, message and version.
    /// </summary>
    public static async Task<Estado> ConsultarEstadoAsync(CancellationToken ct = default)
    {
        try
        {
            using var health = await EnviarAsync(HttpMethod.Get, "health", null, ct, TimeSpan.FromSeconds(3));
            // A non-success health reply counts as unavailable, with an empty version.
            if (!health.IsSuccessStatusCode) return new Estado(false, false, "", "El puente SII respondió con un estado no válido.", "");
            var jsonHealth = await health.Content.ReadAsStringAsync(ct);
            var version = LeerTexto(jsonHealth, "version");
            // El puente avisa en «reemplazo» la versión nueva que ya quedó instalada mientras él sigue abierto.
            VersionPuente = version;
            var reemplazo = LeerTexto(jsonHealth, "reemplazo");
            using var auth = await EnviarAsync(HttpMethod.Get, "auth/status", null, ct, TimeSpan.FromSeconds(4));
            // An auth/status failure still leaves the bridge available, only without a session.
            if (!auth.IsSuccessStatusCode) return new Estado(true, false, "", "El puente está listo; falta iniciar sesión en el SII.", version) { Reemplazo = reemplazo };
            var json = await auth.Content.ReadAsStringAsync(ct);
            var ok       = LeerBooleano(json, "authenticated");
            var rut      = LeerTexto(json, "rut");
            return ok
                ? new Estado(true, true, rut, "Sesión SII activa en este equipo.", version) { Reemplazo = reemplazo }
                : new Estado(true, false, "", "El puente está listo; falta iniciar sesión en el SII.", version) { Reemplazo = reemplazo };
        }
        catch (Exception ex) when (EsErrorDeConexion(ex))
        {
            // Only exceptions that EsErrorDeConexion accepts become "not started"; any other
            // exception reaches the caller.
            return new Estado(false, false, "", "El puente SII no está iniciado en este equipo.", "");
        }
    }

    /// <summary>Comprueba la sesión contra el puente (auth/whoami), no solo con la marca auth/status.
    /// Al ver una sesión rota, la reabre con el llavero y repite la comprobación (como mucho cada 90 segundos).</summary>
    public static async Task<Estado> ComprobarSesionRealAsync(CancellationToken ct = default)
    {
        // Returns the first result as is when the bridge is unavailable, the session is already
        // valid, or a reopen was tried in the last 90 seconds.
        var estado = await ComprobarSesionSinReabrirAsync(ct);
        if (!estado.Disponible || estado.SesionActiva ||
            DateTime.UtcNow - _ultimoReabrir < TimeSpan.FromSeconds(90)) return estado;
        // The timestamp is set before the attempt, so a failed reopen also waits 90 seconds. For
        // example, a failure at t=0 means calls at t=30 only report the broken state.
        _ultimoReabrir = DateTime.UtcNow;
        try { await ReabrirSesionConLlaveroAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return estado with { Mensaje = ex.Message }; }
        return await ComprobarSesionSinReabrirAsync(ct);
    }

    /// <summary>
    /// Probes auth/whoami only when auth/status already reports a session, giving it 20 seconds.
    /// </summary>
    private static async Task<Estado> ComprobarSesionSinReabrirAsync(CancellationToken ct = default)
    {
        var estado = await ConsultarEstadoAsync(ct);
        if (!estado.Disponible || !estado.SesionActiva) return estado;
        try
        {
            using var respuesta = await EnviarAsync(HttpMethod.Get, "auth/whoami", null, ct,
                TimeSpan.FromSeconds(20));
            if (respuesta.IsSuccessStatusCode)
                return estado with { Mensaje = "Sesión SII vigente en este equipo." };
            var json = await respuesta.Content.ReadAsStringAsync(ct);
            // A rejected whoami keeps the bridge available but marks the session inactive, keeping
            // the RUT and version seen earlier.
            return new Estado(true, false, estado.RutSesion,
                MensajeRespuesta(json, "La sesión SII guardada ya no es válida. Iníciala nuevamente."),
                estado.Version);
        }
        catch (Exception ex) when (EsErrorDeConexion(ex))
        {
            // A connection error during the probe reports the bridge as unavailable, adding the
            // exception text to the message.
            return new Estado(false, false, "",
                "No se pudo comprobar la sesión SII de este equipo: " + ex.Message,
                estado.Version);
        }
    }

    /// <summary>
    /// Tries to bring the bridge up in rising steps: recheck, the always-active service, then its
    /// own node process. The second Inicio argument is true only on paths where this call switched
    /// on or launched the bridge.
    /// </summary>
    public static async Task<Inicio> AsegurarInicioAsync(CancellationToken ct = default)
    {
        var estado = await ConsultarEstadoAsync(ct);
        if (estado.Disponible) return new Inicio(true, false, estado.Mensaje);

        // Two more checks one second apart give a bridge that is just starting about two seconds
        // before any start is tried.
        for (var i = 0; i < 2 && !estado.Disponible; i++)
        {
            await Task.Delay(1000, ct);
            estado = await ConsultarEstadoAsync(ct);
            if (estado.Disponible) return new Inicio(true, false, estado.Mensaje);
        }

        var candidatas = CandidatasRaiz();
        // Uses the first candidate folder that passes EsDistribucionCompleta; with none, nothing
        // is started.
        var raiz = candidatas.FirstOrDefault(EsDistribucionCompleta);
        if (raiz is null) return new Inicio(false, false, "El componente SII aún no está instalado en este equipo. Se instalará desde la pantalla Configuración SII.");

        if (PuenteSiempreActivo.Encender())
        {
            // After switching on the service, polls up to 30 times every 500 ms, about 15 seconds.
            for (var i = 0; i < 30; i++)
            {
                await Task.Delay(500, ct);
                estado = await ConsultarEstadoAsync(ct);
                if (estado.Disponible) return new Inicio(true, true, "Puente SII encendido en este equipo.");
            }
            // If the service is installed but still silent, this gives up without launching its
            // own process. Otherwise control falls through to the node launch below.
            if (PuenteSiempreActivo.Instalado) return new Inicio(false, false, "El puente SII de este equipo no responde todavía (se está encendiendo). La boleta quedó en cola y sale sola.");
        }

        var node = BuscarNode(raiz);
        if (node is null) return new Inicio(false, false, "No se encontró el runtime local del puente SII. Se podrá instalar desde Configuración SII.");

        // The lock covers only the check and the start, not the wait that follows, so a second
        // caller sees the live process and skips straight to polling.
        lock (Sync)
        {
            if (_procesoPropio is null || _procesoPropio.HasExited)
            {
                var psi = new ProcessStartInfo(node) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = raiz };
                // Runs src/server.js under the chosen folder, with that folder as the working
                // directory and no window.
                psi.ArgumentList.Add(Path.Combine(raiz, "src", "server.js"));
                psi.Environment["SII_BRIDGE_TOKEN"] = TokenLocal;
                // A start failure is returned as an unavailable Inicio rather than thrown.
                try { _procesoPropio = Process.Start(psi); }
                catch (Exception ex) { return new Inicio(false, false, "No se pudo iniciar el runtime del puente SII: " + ex.Message); }
            }
        }
        // Polls 12 times every 500 ms, about 6 seconds. If the process still does not answer, the
        // result is unavailable, yet it is marked as launched by this call.
        for (var i = 0; i < 12; i++)
        {
            await Task.Delay(500, ct);
            estado = await ConsultarEstadoAsync(ct);
            if (estado.Disponible) return new Inicio(true, true, "Puente SII iniciado en este equipo.");
        }
        return new Inicio(false, true, "El puente SII no respondió después de iniciarse. Revisa la instalación desde Configuración SII.");
    }
}
