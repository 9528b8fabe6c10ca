using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrivoRix.Services;

public static partial class SiiBridge
{
    private static RepresentacionDte LeerRepresentacion(JsonElement rep)
    {
        string fecha = rep.TryGetProperty("documento", out var d)
                       && d.ValueKind == JsonValueKind.Object
            ? TextoDirecto(d, "fecha") : "";

        JsonElement totales = rep.TryGetProperty("totales", out var t)
                              && t.ValueKind == JsonValueKind.Object
            ? t : default;
        double Monto(string campo) => totales.ValueKind != JsonValueKind.Object
            ? 0
            : MontoChileno(totales, campo);

        var referencias = new List<string>();
        if (rep.TryGetProperty("referencias", out var refs)
            && refs.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in refs.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                string folio = TextoDirecto(item, "folio");
                if (!string.IsNullOrEmpty(folio)) referencias.Add(folio);
            }
        }
        return new RepresentacionDte(
            fecha,
            Monto("neto"), Monto("iva"), Monto("exento"), Monto("total"),
            referencias);
    }

    /// <summary>Monto del SII: el JSON lo trae ya como número; venía como texto
    /// chileno (1.234,56). Acepta ambas formas.</summary>
    public static double MontoChileno(JsonElement elemento, string propiedad)
    {
        if (!elemento.TryGetProperty(propiedad, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number)
            return v.TryGetDouble(out var d) ? d : 0;
        return MontoChileno(v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "");
    }

    public static double MontoChileno(string? texto)
    {
        string limpio = (texto ?? "").Trim()
            .Replace("$", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal)
            .Replace(".", "", StringComparison.Ordinal);
        bool negativo = limpio.StartsWith('-');
        string entero = SoloDigitos(limpio.Split(',')[0]);
        return entero.Length == 0 ? 0 : (negativo ? -1 : 1) * double.Parse(entero, CultureInfo.InvariantCulture);
    }

    private static string SoloDigitos(string s)
        => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Abre en el SII uno de los documentos que el usuario acaba de emitir.</summary>
    public static async Task AbrirDocumentoEmitidoAsync(
        string empresa, string folio, int tipoDte, CancellationToken ct = default)
    {
        // Las notas son los únicos tipos que Gescom puede emitir acá y tienen una
        // pantalla de SII propia. No es una validación nueva: hoy cualquier otro
        // tipo llegaría al puente y fallaría igual, pero sin explicarse.
        if (tipoDte is not (56 or 61))
            throw new InvalidOperationException("Tipo de nota SII inválido.");
        string json = JsonSerializer.Serialize(new
        {
            empresa = empresa.Trim(),
            folio = folio.Trim(),
            tipoDte
        });
        using var respuesta = await EnviarAsync(
            HttpMethod.Post,
            "dte/documento-emitido",
            new StringContent(json, Encoding.UTF8, "application/json"),
            ct,
            TimeSpan.FromMinutes(1));
        if (!respuesta.IsSuccessStatusCode)
        {
            string cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                MensajeRespuesta(cuerpo, "El SII no pudo abrir la nota."));
        }
    }

    public static async Task CancelarEmisionAsync(string emisionId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(emisionId)) return;
        using var respuesta = await EnviarAsync(
            HttpMethod.Delete,
            "dte/emision/" + Uri.EscapeDataString(emisionId),
            null,
            ct,
            TimeSpan.FromSeconds(10));
        if (!respuesta.IsSuccessStatusCode)
        {
            string cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                MensajeRespuesta(cuerpo, "No se pudo cancelar el seguimiento de la emisión."));
        }
    }

    public static async Task<RegistroRcv> ConsultarRegistroAsync(
        string periodo, bool venta, string rutEmpresa,
        CancellationToken ct = default)
    {
        if (!Regex.IsMatch(periodo ?? "", @"^\d{4}-(0[1-9]|1[0-2])$"))
            throw new InvalidOperationException("El período debe tener formato AAAA-MM.");
        if (string.IsNullOrWhiteSpace(rutEmpresa))
            throw new InvalidOperationException(
                "Falta el RUT de empresa en Parámetros → Empresa.");
        string ruta = "rcv/todo?periodo=" + Uri.EscapeDataString(periodo ?? "")
            + "&venta=" + (venta ? "true" : "false")
            + "&rut=" + Uri.EscapeDataString(rutEmpresa.Trim());
        using var respuesta = await EnviarAsync(
            HttpMethod.Get, ruta, null, ct, TimeSpan.FromMinutes(2));
        string json = await respuesta.Content.ReadAsStringAsync(ct);
        if (!respuesta.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                MensajeRespuesta(
                    json,
                    "El SII no pudo consultar el Registro de Compras y Ventas."));
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement raiz = doc.RootElement;
            if (!raiz.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException(
                    "El puente devolvió un Registro de Compras y Ventas inválido.");
            }
            var docs = new List<DocumentoRcv>();
            if (data.TryGetProperty("docs", out var docsJson)
                && docsJson.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in docsJson.EnumerateArray())
                {
                    JsonElement raw = item.TryGetProperty("raw", out var rawJson)
                        && rawJson.ValueKind == JsonValueKind.Object
                        ? rawJson : default;
                    docs.Add(new DocumentoRcv(
                        TextoDirecto(item, "codigoTipoDoc"),
                        TextoDirecto(item, "folio"),
                        TextoDirecto(item, "rutEmisor"),
                        TextoDirecto(item, "razonSocial"),
                        TextoDirecto(item, "fechaEmision"),
                        NumeroDirecto(item, "montoNeto"),
                        NumeroDirecto(item, "montoIva"),
                        NumeroDirecto(item, "montoExento"),
                        NumeroDirecto(item, "montoTotal"),
                        raw.ValueKind == JsonValueKind.Object
                            ? TextoDirecto(raw, "detTipoDocRef")
                            : "",
                        raw.ValueKind == JsonValueKind.Object
                            ? TextoDirecto(raw, "detFolioDocRef")
                            : ""));
                }
            }
            var rechazados = new List<string>();
            if (data.TryGetProperty("rejectedTypes", out var rechazadosJson)
                && rechazadosJson.ValueKind == JsonValueKind.Array)
            {
                rechazados.AddRange(rechazadosJson.EnumerateArray()
                    .Select(x => x.ToString())
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            return new RegistroRcv(
                TextoDirecto(data, "rut"),
                TextoDirecto(data, "periodo"),
                venta,
                docs,
                data.TryGetProperty("incomplete", out var incompleto)
                    && incompleto.ValueKind == JsonValueKind.True,
                rechazados);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                "El puente devolvió una respuesta inválida del Registro de Compras y Ventas.",
                ex);
        }
    }

    public static async Task<List<DocumentoRecibido>> ListarRecibidosAsync(
        string empresa, int pagina, CancellationToken ct = default)
    {
        var ruta = "recibidos/documentos?empresa=" + Uri.EscapeDataString(empresa)
                    + "&pagina=" + pagina;
        using var resp = await EnviarAsync(HttpMethod.Get, ruta, null, ct);
        if (!resp.IsSuccessStatusCode) return new();
        string cuerpo = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(cuerpo);
        var lista = new List<DocumentoRecibido>();
        if (!doc.RootElement.TryGetProperty("data", out var data)) return lista;
        foreach (var it in data.EnumerateArray())
            lista.Add(DocumentoRecibido.DesdeJson(it));
        return lista;
    }
    public static async Task<RecibidoSii?> ObtenerRecibidoAsync(
        string empresa, string codigo, CancellationToken ct = default)
    {
        var ruta = "recibidos/documento?empresa=" + Uri.EscapeDataString(empresa)
                    + "&codigo=" + Uri.EscapeDataString(codigo);
        using var resp = await EnviarAsync(HttpMethod.Get, ruta, null, ct);
        if (!resp.IsSuccessStatusCode) return null;
        string cuerpo = await resp.Content.ReadAsStringAsync(ct);
        return RecibidoSii.DesdeJsonTexto(cuerpo);
    }
    /// <summary>Las dos formas del SII en que viene una fecha: el Registro de
    /// Compras/Ventas la trae "AAAA-MM-DD" y el buzón de RecibidosPyme en
    /// "DD-MM-AAAA". Ambas se devuelven como "AAAA-MM-DD"; un texto que no
    /// se reconoce se devuelve tal cual.</summary>
    public static string FechaIsoDe(string texto)
    {
        string f = (texto ?? "").Trim();
        var iso = Regex.Match(f, @"^(\d{4})-(\d{2})-(\d{2})");
        if (iso.Success) return iso.Value;
        var dmy = Regex.Match(f, @"^(\d{1,2})[-/](\d{1,2})[-/](\d{4})");
        return dmy.Success
            ? $"{dmy.Groups[3].Value}-{int.Parse(dmy.Groups[2].Value):00}-{int.Parse(dmy.Groups[1].Value):00}"
            : f;
    }

    public static async Task ArrancarEnSegundoPlanoAsync()
    {
        try
        {
            // Sin instalación no hay nada que arrancar.
            await Preconfiguracion.InstalarPuenteSiFaltaAsync();
            await InstalarSiFaltaAsync();
            string reparado = PuenteSiempreActivo.RepararArranque();
            if (reparado.Length > 0) Bitacora.Escribir("Puente SII: " + reparado + ".");
            Inicio estado = await AsegurarInicioAsync();
            if (!estado.Disponible && estado.IniciadoPorGescom)
                Bitacora.Escribir("SII Bridge: " + estado.Mensaje);
            if (estado.Disponible && !BoletaSii.ModoPruebas)
            {
                await ActualizarPuenteSiEsAntiguoAsync();
                CuidarSesion();
            }
            // Gescom se encarga de que el arranque automático del puente exista.
            if (!BoletaSii.ModoPruebas) PuenteSiempreActivo.Vigilar();
            // Un puente dejado abierto en una versión anterior hay que
            // cerrarlo y abrir uno nuevo.
            if (!BoletaSii.ModoPruebas) VigilarVersionPuente();
            // La cola de envío de boletas corre sin esperar al operador.
            if (!BoletaSii.ModoPruebas) ColaBoletas.Iniciar();
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("SII Bridge: no se pudo comprobar el arranque.", ex);
        }
    }

    /// <summary>Mantiene la sesión del SII abierta mientras Gescom esté arriba.</summary>
    public static void CuidarSesion()
    {
        if (BoletaSii.ModoPruebas) return;
        if (Interlocked.Exchange(ref _manteniendo, 1) == 1) return;
        _ = MantenerSesionVivaAsync();
    }

    /// <summary>Versión del puente publicada para descargar; vacía si no se
    /// pudo consultar.</summary>
    public static async Task<string> PuentePublicadoAsync()
    {
        // Sólo la empresa de pruebas recibe el puente piloto; el resto sigue
        // con la versión estable.
        if (Session.EsEmpresaNordavan())
        {
            try
            {
                string piloto = (await HttpPublico.GetStringAsync(
                    "https://descargas.example/sii-bridge/version-piloto.txt?t=" + DateTime.UtcNow.Ticks)).Trim();
                if (Version.TryParse(piloto, out _))
                {
                    _puentePiloto = true;
                    return piloto;
                }
            }
            catch { /* sin puente piloto publicado: queda el estable */ }
        }
        _puentePiloto = false;
        try
        {
            string texto = (await HttpPublico.GetStringAsync(
                "https://descargas.example/sii-bridge/version.txt?t=" + DateTime.UtcNow.Ticks))
                .Trim();
            return Version.TryParse(texto, out _) ? texto : "";
        }
        catch { return ""; }
    }

    /// <summary>La versión a exigir localmente. Nunca baja del mínimo que este
    /// programa conoce, aunque la publicación remota no avance: el aviso
    /// nace del código ya instalado, no sólo de la red.</summary>
    public static string VersionObjetivo(string publicada)
    {
        return EsVersionAnterior(PuenteRecomendado, publicada)
            ? publicada.Trim()
            : PuenteRecomendado;
    }

    private static async Task<bool> PuenteOcupadoAsync()
    {
        try
        {
            using var resp = await EnviarAsync(HttpMethod.Get, "health",
                                               null, CancellationToken.None,
                                               TimeSpan.FromSeconds(5));
            using var doc = JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync());
            return doc.RootElement.TryGetProperty("ocupado", out var ocupado)
                   && ocupado.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    /// <summary>Reemplaza solo al Puente SII cuando la versión instalada es
    /// anterior a la objetivo. No molesta mientras el puente esté emitiendo
    /// documentos ni bajo una ventana de avance.</summary>
    public static async Task ActualizarPuenteSiEsAntiguoAsync()
    {
        if (Interlocked.Exchange(ref _revisandoPuente, 1) == 1) return;
        try
        {
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS()) return;
            if (BoletaSii.ModoPruebas) return;

            var estado = await ConsultarEstadoAsync();
            if (!estado.Disponible) return;
            string publicada = await PuentePublicadoAsync();
            string objetivo = VersionObjetivo(publicada);
            if (!EsVersionAnterior(estado.Version, objetivo)) return;
            if (await PuenteOcupadoAsync()) return;
            var ventana = AvanceBoleta.Instancia;
            if (ventana is not null && ventana.Visible && ventana.EnCurso) return;

            // Un intento por versión y por hora: si no fue posible actualizarlo,
            // no se reintenta en bucle.
            if (!TocaActualizar(Prefs.GetTexto("sii_puente_auto_actualizado", ""),
                                objetivo, DateTime.UtcNow)) return;
            Prefs.SetTexto("sii_puente_auto_actualizado",
                           objetivo + "|" + DateTime.UtcNow.ToString("o"));
            var resultado = await InstalarAsync();
            Bitacora.Escribir(
                $"SII Bridge: actualización automática {estado.Version} → {objetivo}: {resultado.Mensaje}");
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("SII Bridge: actualización automática", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _revisandoPuente, 0);
        }
    }

    /// <summary>Instala el puente en un equipo que no lo tiene, sin que el
    /// usuario tenga que entrar a Configuración → Puente SII.</summary>
    public static async Task InstalarSiFaltaAsync()
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS()) return;
        if (BoletaSii.ModoPruebas || Plataforma.EsTelefono) return;
        if (Interlocked.Exchange(ref _revisandoPuente, 1) == 1) return;
        try
        {
            // Ya en disco: no hace falta descargarlo.
            if (CandidatasRaiz().Any(EsDistribucionCompleta)) return;
            var estado = await ConsultarEstadoAsync();
            if (estado.Disponible) return;

            // Un intento fallido no se repite antes de una hora: se descarga
            // todo el puente. Cada hora alcanza para el caso real (abrir y
            // cerrar el programa) sin que un equipo sin internet quede en un bucle.
            if (DateTime.TryParse(Prefs.GetTexto("sii_puente_auto_intento", ""),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var previo)
                && DateTime.UtcNow - previo.ToUniversalTime() < TimeSpan.FromHours(1))
                return;
            Prefs.SetTexto("sii_puente_auto_intento", DateTime.UtcNow.ToString("o"));

            var resultado = await InstalarAsync();
            Bitacora.Escribir("Puente SII: instalación automática (no estaba en este computador): " + resultado.Mensaje);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Puente SII: instalación automática", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _revisandoPuente, 0);
        }
    }

    /// <summary>Cierra en silencio un puente dejado abierto en una versión
    /// anterior a esta: no lo corrige ningún aviso, así que ocurre sólo. Nunca
    /// se retira uno que esté trabajando — el puente lo rehúsa él mismo.</summary>
    public static void VigilarVersionPuente()
    {
        if (BoletaSii.ModoPruebas || Interlocked.Exchange(ref _vigilandoVersion, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try { await Task.Delay(TimeSpan.FromMinutes(3)); }
                catch { return; }
                try
                {
                    await Preconfiguracion.InstalarPuenteSiFaltaAsync();
                    string reemplazo = (await ConsultarEstadoAsync()).Reemplazo;
                    if (reemplazo.Length == 0) continue;

                    string vieja = Prefs.GetTexto("sii_puente_version_cerrada", "");
                    DateTime destello = Prefs.GetTexto("sii_puente_version_cerrada_en", "") is string d
                        && DateTime.TryParse(d, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : DateTime.MinValue;

                    // Primera pasada sobre un puente viejo: recuerda su versión y el
                    // momento. Un único fallo no basta para retirarlo.
                    if (vieja.Length == 0)
                    {
                        Prefs.SetTexto("sii_puente_version_cerrada",
                                       (VersionPuente ?? "").Length == 0 ? "-" : VersionPuente);
                        Prefs.SetTexto("sii_puente_version_cerrada_en", DateTime.UtcNow.ToString("o"));
                        continue;
                    }
                    await RetirarPuenteViejoAsync(vieja, destello);
                }
                catch (Exception ex)
                {
                    Bitacora.Escribir("Puente SII: vigilancia de versión", ex);
                }
            }
        });
    }

    /// <summary>True si toca (de nuevo) actualizar: distinto objetivo, o el
    /// último intento para ese mismo objetivo quedó hace más de una hora.</summary>
    public static bool TocaActualizar(string marca, string objetivo, DateTime ahoraUtc)
    {
        string[] partes = (marca ?? "").Split('|', 2);
        if (partes.Length < 2 || partes[0] != objetivo) return true;
        return !DateTime.TryParse(partes[1], CultureInfo.InvariantCulture,
                                  DateTimeStyles.RoundtripKind, out var previo)
               || ahoraUtc - previo.ToUniversalTime() >= TimeSpan.FromHours(1);
    }

    public static bool EsVersionAnterior(string actual, string recomendada)
    {
        return Version.TryParse((actual ?? "").Trim(), out var actualVersion)
            && Version.TryParse(recomendada, out var objetivo)
            && actualVersion < objetivo;
    }

    public static bool InstaladoEnEsteEquipo()
    {
        try
        {
            // El arranque automático queda registrado antes de que termine de
            // copiarse el puente.
            return PuenteSiempreActivo.Instalado
                   || CandidatasRaiz().Any(EsDistribucionCompleta);
        }
        catch { return false; }
    }

    /// <summary>Una copia sin node_modules no sirve: sólo cuenta como instalada
    /// una distribución completa.</summary>
    public static bool EsDistribucionCompleta(string raiz)
        => !string.IsNullOrWhiteSpace(raiz)
           && File.Exists(Path.Combine(raiz, "package.json"))
           && File.Exists(Path.Combine(raiz, "src", "server.js"))
           && Directory.Exists(Path.Combine(raiz, "node_modules"));
    public static IEnumerable<string> CandidatasRaiz()
    {
        string? env = Environment.GetEnvironmentVariable("GESCOM_SII_BRIDGE_DIR");
        if (!string.IsNullOrWhiteSpace(env)) yield return env;
        yield return Path.Combine(AppContext.BaseDirectory, "sii-bridge");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PrivoRix", "sii-bridge");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GescomSiiBridge", "app");
        // El instalador actual deja el puente bajo LocalApplicationData
        // (que en Windows apunta a %LocalAppData%, no a ApplicationData/Roaming).
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            yield return Path.Combine(localAppData, "GescomSiiBridge", "app");
        }
    }

    internal static string BuscarNode(string raiz)
    {
        string? env = Environment.GetEnvironmentVariable("GESCOM_SII_NODE");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (OperatingSystem.IsWindows())
        {
            string instalado = Path.Combine(localAppData, "GescomSiiBridge", "node", "node.exe");
            if (File.Exists(instalado)) return instalado;
        }
        if (OperatingSystem.IsMacOS())
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string instalado = Path.Combine(home, ".local", "node", "bin", "node");
            if (File.Exists(instalado)) return instalado;
        }
        string hermana = Path.Combine(
            Directory.GetParent(raiz)?.FullName ?? raiz,
            "node", OperatingSystem.IsWindows() ? "node.exe" : "bin/node");
        if (File.Exists(hermana)) return hermana;
        return "node";
    }

    public static async Task<Inicio> InstalarAsync(CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            return new Inicio(false, false,
                "La instalación automática del puente sólo está disponible en Windows y macOS.");
        }

        InstalandoPuente = true;
        try
        {
            var psi = OperatingSystem.IsWindows()
                ? new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -Command "
                    + Quote(OrdenInstalarWindows
                            + (_puentePiloto ? " -Paquete 'sii-bridge-piloto.paquete'" : "")))
                : new ProcessStartInfo("/bin/bash",
                    "-lc " + Quote((_puentePiloto ? "export GESCOM_SII_PAQUETE=sii-bridge-piloto.paquete; " : "")
                        + "curl -fsSL https://descargas.example/sii-bridge/instalar-macos.txt | /bin/bash"));
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using var p = Process.Start(psi);
            if (p is null)
                return new Inicio(false, false, "No se pudo iniciar el instalador del puente SII.");
            var salida = p.StandardOutput.ReadToEndAsync(ct);
            var salidaError = p.StandardError.ReadToEndAsync(ct);
            await Task.WhenAll(p.WaitForExitAsync(ct), salida, salidaError);
            string error = await salidaError;
            if (p.ExitCode != 0)
            {
                // El instalador deja el detalle de un fracaso en la salida de
                // error; nunca se muestra crudo, sólo su última línea.
                string linea = UltimaLinea(error);
                return new Inicio(false, false,
                    string.IsNullOrWhiteSpace(linea)
                        ? "No se pudo preparar el puente SII. Comprueba la conexión a internet e inténtalo otra vez."
                        : "No se pudo preparar el puente SII: " + linea);
            }

            for (int intento = 0; intento < 10; intento++)
            {
                await Task.Delay(500, ct);
                if ((await ConsultarEstadoAsync(ct)).Disponible)
                    return new Inicio(true, true, "Puente SII preparado en este equipo.");
            }
            return new Inicio(false, true,
                "La instalación terminó, pero el puente no respondió. Intenta comprobarlo otra vez.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new Inicio(false, false, "No se pudo preparar el puente SII: " + ex.Message);
        }
        finally
        {
            InstalandoPuente = false;
        }
    }

    /// <summary>True mientras se está descargando o instalando el puente.</summary>
    public static bool InstalandoPuente { get; private set; }

    [SuppressMessage("Reliability", "CA2000",
        Justification = "Process is a local launcher and ownership is transferred to the shell.")]
    public static string? InstalarConVentana()
    {
        if (!OperatingSystem.IsWindows())
            return "Solo en Windows.";
        try
        {
            // -NoExit: la ventana se queda abierta para que el usuario vea el
            // avance y si hubo algún error. Al terminar espera Enter, así la
            // ventana no desaparece por sí sola.
            string orden = OrdenInstalarWindows
                + "; Write-Host ''; Write-Host '  Puedes cerrar esta ventana y volver a Gescom.'"
                + " -ForegroundColor Green; Read-Host '  Presiona Enter para cerrar' | Out-Null";
            _ = Process.Start(new ProcessStartInfo(
                "powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -NoExit -Command " + Quote(orden))
            {
                UseShellExecute = true,
                CreateNoWindow = false
            });
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private static async Task<HttpResponseMessage> EnviarAsync(
        HttpMethod metodo, string ruta, HttpContent? contenido,
        CancellationToken ct, TimeSpan? tiempoMaximo = null)
    {
        // Las rutas de sesión y de estado no se reintentan: ahí no hay sesión
        // que reabrir, y dejarlas fuera evita que reabrir se llame a sí mismo.
        bool deSesion = ruta.StartsWith("auth/", StringComparison.Ordinal)
                        || ruta.StartsWith("health", StringComparison.Ordinal);

        // El cuerpo se guarda aparte por si hay que repetirlo: enviarlo ya
        // consume el HttpContent y no se puede reusar.
        byte[]? cuerpo = null;
        MediaTypeHeaderValue? tipo = null;
        if (contenido is not null && !deSesion)
        {
            cuerpo = await contenido.ReadAsByteArrayAsync(ct);
            tipo = contenido.Headers.ContentType;
        }

        var respuesta = await EnviarUnaVezAsync(metodo, ruta, contenido, ct, tiempoMaximo);
        if (deSesion || respuesta.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            return respuesta;

        // Sesión del SII vencida: se reabre sola y se repite la petición una vez.
        string contenido401 = await respuesta.Content.ReadAsStringAsync(ct);
        if (!contenido401.Contains("NOT_AUTHENTICATED", StringComparison.Ordinal))
            return respuesta;
        if (!await ReabrirSolaAsync(ct))
            return respuesta;

        respuesta.Dispose();
        HttpContent? repetido = null;
        if (cuerpo is not null)
        {
            repetido = new ByteArrayContent(cuerpo);
            if (tipo is not null) repetido.Headers.ContentType = tipo;
        }
        return await EnviarUnaVezAsync(metodo, ruta, repetido, ct, tiempoMaximo);
    }

    /// <summary>Una sola reapertura a la vez y no una cada 401; como mucho un
    /// intento cada 90 segundos.</summary>
    private static async Task<bool> ReabrirSolaAsync(CancellationToken ct)
    {
        await _reabriendo.WaitAsync(ct);
        try
        {
            if (DateTime.UtcNow - _ultimoReabrirOk < TimeSpan.FromSeconds(90))
                return true;
            if (DateTime.UtcNow - _ultimoReabrir < TimeSpan.FromSeconds(90))
                return false;
            _ultimoReabrir = DateTime.UtcNow;
            try
            {
                using var r = await EnviarUnaVezAsync(HttpMethod.Post, "auth/login-llavero",
                    new StringContent("{}", Encoding.UTF8, "application/json"),
                    ct, TimeSpan.FromMinutes(2.5));
                if (!r.IsSuccessStatusCode) return false;
                _ultimoReabrirOk = DateTime.UtcNow;
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Bitacora.Escribir("SII Bridge: no se pudo reabrir la sesión sola.", ex);
                return false;
            }
        }
        finally { _reabriendo.Release(); }
    }

    public static async Task MantenerSesionVivaAsync(CancellationToken ct = default)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if ((await ConsultarEstadoAsync(ct)).Disponible)
                    await ComprobarSesionRealAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("SII Bridge: mantener la sesión", ex);
            }

            try { await Task.Delay(TimeSpan.FromMinutes(20), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static async Task<HttpResponseMessage> EnviarUnaVezAsync(
        HttpMethod metodo, string ruta, HttpContent? contenido,
        CancellationToken ct, TimeSpan? tiempoMaximo = null)
    {
        using var request = new HttpRequestMessage(metodo, new Uri(BasePruebas ?? BaseUri, ruta));
        request.Headers.Add("X-GESCOM-TOKEN", TokenLocal);
        request.Content = contenido;

        // Tope propio por petición cuando quien llama lo pide.
        using var limite = tiempoMaximo is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (limite is not null && tiempoMaximo is not null)
            limite.CancelAfter(tiempoMaximo.Value);
        return await Http.SendAsync(request, limite?.Token ?? ct);
    }
}
