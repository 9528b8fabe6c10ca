using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Licencia por equipo. El servidor manda un archivo FIRMADO con la llave
/// privada; aquí se verifica con la pública y se comprueba que
/// diga el código de esta instalación y la huella de este equipo. Copiar el
/// carpeta a otra compu no sirve: la huella no calza.
/// </summary>
public static class Licencia
{
    public static readonly string UrlApi = Environment.GetEnvironmentVariable("GESCOM_URL_LICENCIA") ?? "https://pdv-api.example/puntodeventas/pdv_win_api.php";

    private const string ClavePublicaPem = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA3srtHhSidG3p7pEWCUc0\n1jwaeQQELJQeB02wFthaQOEZWBYfwxfWepfOamzHsbCGAy47H224nLeOu9MLOF0a\nNeZAOVJbwIpqP7cc5GX75qNp+LwhdKckvpQUJb8ZkNeMBTbPfs2uzDqSjpMeFzeg\nk+35cohx/cH43eSoDXN3FKUoLcD8V+5DOPiw0Sxydcpm8GHTXjCPibm+E0ITNSMa\nJjliYAmwSErH2mEaPcvB6JOQxmeIm+8eRQBs/zY0wYAwnqKECmLo+W8CAm/c7uTA\nKVB7KOQc4PU45oeC3VTaSnC27F81HlXWgYcPEoxSUj7z5ABIEi/+xSj+ZJ8kCcVi\n7QIDAQAB\n-----END PUBLIC KEY-----";

    public static string RutaArchivo => Path.Combine(
        Path.GetDirectoryName(Db.DbPath)!, "gescom.lic");

    /// <summary>
    /// Huella estable del equipo: hash de datos del sistema que rara vez
    /// cambian (GUID de Windows, máquina, usuario). Opaca y corta.
    /// </summary>
    public static string Huella()
    {
        string origen = "";
        try
        {
            if (OperatingSystem.IsWindows())
                origen = LeerComando("reg", @"query HKLM\SOFTWARE\Microsoft\Cryptography /v MachineGuid");
            else if (OperatingSystem.IsMacOS())
            {
                var ioreg = File.Exists("/usr/sbin/ioreg") ? "/usr/sbin/ioreg" : "ioreg";
                origen = LeerComando(ioreg, "-rd1 -c IOPlatformExpertDevice");
            }
            else if (OperatingSystem.IsLinux() && File.Exists("/etc/machine-id"))
                origen = File.ReadAllText("/etc/machine-id");
        }
        catch { }
        // Fewer than 8 non-blank characters means the platform source failed or is absent; the
        // fallback of machine, user and platform changes if the user or computer name changes.
        if (origen.Trim().Length < 8)
            origen = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.Platform;
        // Only the first 16 bytes of the SHA-256 are kept, giving 32 lowercase hex characters;
        // changing the "gescom|" prefix, the trim or the length changes every fingerprint and
        // invalidates all issued licences.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes("gescom|" + origen.Trim())), 0, 16).ToLowerInvariant();
    }

    private static string LeerComando(string exe, string args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
        { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = System.Diagnostics.Process.Start(psi);
        if (p == null) return "";
        var salida = p.StandardOutput.ReadToEnd();
        // Output is read to the end before waiting, so a full pipe cannot block the process; the 4
        // second wait only limits how long exit is awaited after that.
        p.WaitForExit(4000);
        // Windows: la línea útil trae el GUID; ioreg: la línea IOPlatformUUID.
        foreach (var linea in salida.Split('\n'))
            if (linea.Contains("MachineGuid") || linea.Contains("IOPlatformUUID"))
                return linea.Trim();
        // When no known line is present the whole output is hashed, so any change in the command's
        // wording would change the fingerprint.
        return salida.Trim();
    }

    /// <summary>Nombre del equipo según la plataforma.</summary>
    public static string NombreEquipo()
    {
        return Plataforma.NombreEquipo.Invoke();
    }

    /// <summary>Sistema operativo (resumen).</summary>
    public static string SistemaOperativo() => OperatingSystem.IsWindows() ? "Windows"
        : OperatingSystem.IsMacOS() ? "macOS"
        : OperatingSystem.IsLinux() ? "Linux"
        : OperatingSystem.IsIOS() ? "iOS"
        : OperatingSystem.IsAndroid() ? "Android"
        : "otro";

    /// <summary>Verifica la firma RSA PKCS#1/SHA256 del payload con la llave pública.</summary>
    public static bool FirmaValida(string payload, byte[] firma)
    {
        // Any import or verify error returns false, so a malformed signature simply counts as
        // invalid.
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(ClavePublicaPem);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(payload), firma,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>Estado actual de la licencia (leyendo gescom.lic).</summary>
    public static Estado Verificar()
    {
        try
        {
            // A missing file is reported separately as "sin-licencia", so it is never confused
            // with a damaged one.
            if (!File.Exists(RutaArchivo))
                return new Estado(false, "", "", "sin-licencia");
            // Any missing property, bad base64 or broken JSON throws and is reported as
            // "ilegible", never as valid.
            var doc = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(RutaArchivo));
            string licB64 = doc.GetProperty("licencia").GetString() ?? "";
            byte[] firma = Convert.FromBase64String(doc.GetProperty("firma").GetString() ?? "");

            using var rsa = RSA.Create();
            rsa.ImportFromPem(ClavePublicaPem);
            // The signature covers the base64 text exactly as stored, not the decoded JSON, so the
            // "licencia" field must be written back byte for byte as the server sent it.
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(licB64),
                                firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return new Estado(false, "", "", "firma-invalida");

            var lic = JsonSerializer.Deserialize<JsonElement>(
                Encoding.UTF8.GetString(Convert.FromBase64String(licB64)));
            string huella = lic.GetProperty("huella").GetString() ?? "";
            // The fingerprint is recomputed on every check, so a licence file copied to another
            // machine fails here with "otro-equipo" even though its signature is good.
            if (!string.Equals(huella, Huella(), StringComparison.OrdinalIgnoreCase))
                return new Estado(false, "", "", "otro-equipo");

            return new Estado(true,
                lic.GetProperty("codigo").GetString() ?? "",
                lic.GetProperty("empresa").GetString() ?? "", "");
        }
        catch { return new Estado(false, "", "", "ilegible"); }
    }

    /// <summary>
    /// Activa la licencia con el código de EMPRESA + serial (flujo antiguo:
    /// descarga gescom.lic y los datos del negocio). Devuelve null si fue bien,
    /// o el motivo.
    /// </summary>
    public static async Task<string?> Activar(string codigo, string serial)
    {
        // The company code is lowercased and trimmed before sending, while the serial keeps its
        // case.
        codigo = codigo.Trim().ToLowerInvariant();
        serial = serial.Trim();
        if (codigo.Length < 2) return "Escribe el código de empresa.";
        if (serial.Length < 10) return "Escribe el serial completo.";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var body = JsonSerializer.Serialize(new
            {
                accion = "activar", codigo, serial, huella = Huella(),
                nombre = NombreEquipo(), sistema = SistemaOperativo(), version = VersionApp(),
            });
            var resp = await http.PostAsync(UrlApi,
                new StringContent(body, Encoding.UTF8, "application/json"));
            var doc = JsonSerializer.Deserialize<JsonElement>(await resp.Content.ReadAsStringAsync());
            if (!doc.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return doc.TryGetProperty("error", out var err) ? err.GetString() : "El servidor no aceptó la activación.";

            // The file is written before it is verified, because Verificar only reads from disk; a
            // failing file is deleted right after so no invalid licence remains.
            File.WriteAllText(RutaArchivo, JsonSerializer.Serialize(new
            {
                licencia = doc.GetProperty("licencia").GetString(),
                firma = doc.GetProperty("firma").GetString(),
            }));
            var est = Verificar();
            if (!est.Valida)
            {
                try { File.Delete(RutaArchivo); } catch { }
                return "La licencia recibida no pasó la verificación (" + est.Motivo + ").";
            }
            // Business details are applied only after the licence passes, so a rejected activation
            // leaves the settings untouched.
            AplicarEmpresa(doc.GetProperty("empresa"));
            return null;
        }
        catch (TaskCanceledException) { return "No se pudo llegar al servidor (tiempo agotado). Revisa tu conexión."; }
        catch (HttpRequestException ex) { return SinRed(ex); }
        catch (Exception ex) { Bitacora.Escribir("Licencia.Activar", ex); return "Error al activar: " + ex.Message; }
    }

    /// <summary>
    /// Mensaje para una falla de red al activar: si no hay conexión, recuerda
    /// que la activación necesita internet una sola vez.
    /// </summary>
    private static string SinRed(HttpRequestException ex)
    {
        var resumen = Red.Explicar(ex);
        // The rewrite depends on the exact text returned by Red.Explicar; if that text changes,
        // the generic message is shown instead.
        return resumen == "Sin conexión con el servidor."
            ? "Sin conexión a internet. La activación necesita internet una sola vez."
            : resumen;
    }

    /// <summary>
    /// Activa la licencia con el CÓDIGO DE INSTALACIÓN de 8 letras y números.
    /// Escribe gescom.lic y los datos del negocio. Devuelve la instalación
    /// (código, empresa en la nube y si instalar el puente SII) o el motivo.
    /// </summary>
    public static async Task<(Instalacion? Inst, string? Error)> ActivarConCodigo(string codigoInstalacion)
    {
        // Hyphens, spaces and other symbols are dropped and letters uppercased, so "k7pq-m3xr"
        // becomes "K7PQM3XR".
        string codigo = new string(codigoInstalacion.ToUpperInvariant()
            .Where(char.IsAsciiLetterOrDigit).ToArray());
        // The length is checked after cleaning, so separators typed by the user do not count.
        if (codigo.Length != 8)
            return (null, "El código de instalación tiene 8 letras y números (ej. K7PQ-M3XR).");

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var body = JsonSerializer.Serialize(new
            {
                accion = "instalar", codigo, huella = Huella(),
                nombre = NombreEquipo(), sistema = SistemaOperativo(), version = VersionApp(),
            });
            var resp = await http.PostAsync(UrlApi,
                new StringContent(body, Encoding.UTF8, "application/json"));
            var doc = JsonSerializer.Deserialize<JsonElement>(await resp.Content.ReadAsStringAsync());
            if (!doc.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return (null, doc.TryGetProperty("error", out var err) ? err.GetString()
                    : "El servidor no aceptó el código.");

            File.WriteAllText(RutaArchivo, JsonSerializer.Serialize(new
            {
                licencia = doc.GetProperty("licencia").GetString(),
                firma = doc.GetProperty("firma").GetString(),
            }));
            var est = Verificar();
            if (!est.Valida)
            {
                try { File.Delete(RutaArchivo); } catch { }
                return (null, "La licencia recibida no pasó la verificación (" + est.Motivo + ").");
            }
            AplicarEmpresa(doc.GetProperty("empresa"));
            string nube = doc.TryGetProperty("nube", out var nbe) ? nbe.GetString() ?? "" : "";
            // Only a JSON true enables the bridge; a string "true", a number or a missing field
            // leave it off.
            bool puente = doc.TryGetProperty("puente_sii", out var ps)
                && ps.ValueKind == JsonValueKind.True;
            return (new Instalacion(est.Codigo, nube, puente), null);
        }
        catch (TaskCanceledException)
        {
            return (null, "No se pudo llegar al servidor (tiempo agotado). Revisa tu conexión.");
        }
        catch (HttpRequestException ex)
        {
            return (null, SinRed(ex));
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Licencia.ActivarConCodigo", ex);
            return (null, "Error al activar: " + ex.Message);
        }
    }

    /// <summary>Resultado de activar con código de instalación.</summary>
    public record Instalacion(string Codigo, string EmpresaNube, bool InstalarPuenteSii);

    /// <summary>Estado de la licencia leída de gescom.lic.</summary>
    public record Estado(bool Valida, string Codigo, string Empresa, string Motivo);

    public static readonly TimeSpan CadaCuanto = TimeSpan.FromMinutes(15);
    private static DateTime _ultimaConsulta = DateTime.MinValue;

    /// <summary>
    /// Consulta al servidor los módulos comprados (como mucho cada 15 minutos,
    /// salvo que se fuerce) y los aplica si cambiaron. Un fallo de red NO
    /// afecta lo guardado.
    /// </summary>
    public static async Task<bool> RevisarModulos(bool forzar = false)
    {
        try
        {
            // The throttle stamp is set only after a valid licence is found, so an unlicensed or
            // practice start does not delay the first real check.
            if (!forzar && DateTime.Now - _ultimaConsulta < CadaCuanto) return false;
            // En modo de práctica no se consulta al servidor.
            if (PlantaPractica.Activa) return false;
            var lic = Verificar();
            if (!lic.Valida || lic.Codigo.Length == 0) return false;
            // The stamp is set before the request, so a failed or slow request still counts and
            // the next try waits the full 15 minutes unless forced.
            _ultimaConsulta = DateTime.Now;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            var body = JsonSerializer.Serialize(new
                { accion = "estado", codigo = lic.Codigo, huella = Huella() });
            var resp = await http.PostAsync(UrlApi, new StringContent(body, Encoding.UTF8, "application/json"));
            var json = JsonSerializer.Deserialize<JsonElement>(await resp.Content.ReadAsStringAsync());
            if (!json.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean()) return false;

            // Fotos del login: se bajan solo las que cambiaron.
            if (json.TryGetProperty("login_fotos", out var fotoEl)
                && fotoEl.ValueKind == JsonValueKind.Object)
            {
                // A failure while syncing photos is caught here so it never stops the module list
                // from being applied below.
                try { await SincronizarFotosLogin(http, fotoEl, lic.Codigo); }
                catch (Exception fex)
                {
                    // Network errors and timeouts are expected offline and are not logged;
                    // anything else is.
                    if (fex is not HttpRequestException && fex is not TaskCanceledException)
                        Bitacora.Escribir("Licencia.FotosLogin", fex);
                }
            }

            // A reply without "modulos" keeps the stored list as it is, rather than clearing it.
            if (!json.TryGetProperty("modulos", out var modEl)) return false;
            return AplicarModulos(modEl.GetString() ?? "");
        }
        catch (Exception ex)
        {
            // Sin red, timeout o respuesta chueca: el sistema sigue tal cual.
            if (ex is not HttpRequestException && ex is not TaskCanceledException)
                Bitacora.Escribir("Licencia.RevisarModulos", ex);
            return false;
        }
    }

    /// <summary>
    /// Hace una acción autenticada de la CASILLA de este equipo: del mismo
    /// modo que la activación, la identidad es el código + la huella del
    /// equipo que firmó la licencia — copiar el .lic a otra máquina no abre
    /// su casilla.
    /// </summary>
    public static (JsonElement? Resp, string? Error) Casilla(string accion,
        Dictionary<string, object?>? extra = null)
    {
        try
        {
            var lic = Verificar();
            if (!lic.Valida || lic.Codigo.Length == 0)
                return (null, "Este equipo no tiene una licencia activa de Gescom.");
            // The licence's code and fingerprint go in first, and keys in extra overwrite them if
            // they reuse the same names.
            var datos = new Dictionary<string, object?>
            {
                ["accion"] = accion, ["codigo"] = lic.Codigo, ["huella"] = Huella(),
            };
            if (extra != null)
                foreach (var kv in extra) datos[kv.Key] = kv.Value;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
            var body = JsonSerializer.Serialize(datos);
            // This blocks the calling thread for up to 90 seconds while it waits for the server.
            using var resp = http.PostAsync(UrlApi, new StringContent(body, Encoding.UTF8, "application/json"))
                .GetAwaiter().GetResult();
            var raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var json = JsonSerializer.Deserialize<JsonElement>(raw);
            // Only a JSON true counts as success here, unlike the activation replies, which call
            // GetBoolean on "ok".
            if (json.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                return (json, null);
            return (null, json.TryGetProperty("error", out var er)
                ? er.GetString() : "La consola no respondió bien.");
        }
        catch (HttpRequestException)
        {
            return (null, "Sin conexión con Evrera: revisa el internet de este equipo.");
        }
        catch (TaskCanceledException)
        {
            return (null, "Evrera no respondió a tiempo. Intenta de nuevo.");
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Licencia.Casilla", ex);
            return (null, "No se pudo consultar la casilla: " + ex.Message);
        }
    }

    /// <summary>Carpeta local de fotos del login.</summary>
    public static string CarpetaFotosLogin() => Path.Combine(
        Path.GetDirectoryName(Db.DbPath)!, "login");

    /// <summary>
    /// Baja a la carpeta local los comprobantes de login SOLO si el hash que
    /// manda el servidor cambió (o falta el archivo). Índice aparte por archivo,
    /// así un PC recién instalado descarga igual.
    /// </summary>
    public static async Task SincronizarFotosLogin(HttpClient http, JsonElement fotos,
        string codigo)
    {
        string carpeta = CarpetaFotosLogin();
        string indice = Path.Combine(carpeta, "descargadas.json");
        Dictionary<string, string> antes = new();
        try
        {
            if (File.Exists(indice))
                antes = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(indice)) ?? new();
        }
        catch { }
        var ahora = new Dictionary<string, string>(antes);
        string huellaEquipo = Huella();
        // Only slots 1 to 4 are handled; keys outside that range in the server reply are ignored.
        for (int n = 1; n <= 4; n++)
        {
            string clave = n.ToString();
            string ruta = Path.Combine(carpeta, n + ".jpg");
            if (fotos.TryGetProperty(clave, out var hEl)
                && hEl.GetString() is { Length: > 0 } huella)
            {
                // A photo is skipped only when the hash matches and the file still exists, so a
                // deleted local copy is fetched again.
                if (antes.TryGetValue(clave, out var prev) && prev == huella && File.Exists(ruta))
                    continue; // ya está al día
                var body = JsonSerializer.Serialize(new
                { accion = "login_foto", codigo, huella = huellaEquipo, n });
                using var resp = await http.PostAsync(UrlApi,
                    new StringContent(body, Encoding.UTF8, "application/json"));
                if (!resp.IsSuccessStatusCode
                    || resp.Content.Headers.ContentType?.MediaType != "image/jpeg")
                    continue; // mantiene la copia anterior si la hubo
                byte[] bytes = await resp.Content.ReadAsByteArrayAsync();
                // Anything under 1000 bytes is taken as an error body even when typed as JPEG, and
                // the old copy stays.
                if (bytes.Length < 1000) continue; // respuesta de error, no una foto
                Directory.CreateDirectory(carpeta);
                // Writing to a temporary file and then moving it over the target means a cut-off
                // download never replaces a good photo.
                string tmp = ruta + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes);
                File.Move(tmp, ruta, true);
                // The index is updated only after the file is in place, so a failed download is
                // retried on the next sync.
                ahora[clave] = huella;
            }
            else if (antes.ContainsKey(clave))
            {
                // El servidor ya no la manda: se borra la copia descargada
                // para no mostrar una imagen obsoleta.
                try { File.Delete(ruta); } catch { }
                ahora.Remove(clave);
            }
        }
        // Índice: ni siquiera se crea la carpeta si nunca hubo nada que bajar
        // ni indexar.
        if (ahora.Count == 0 && antes.Count == 0) return;
        Directory.CreateDirectory(carpeta);
        File.WriteAllText(indice, JsonSerializer.Serialize(ahora));
    }

    public static bool AplicarModulos(string lista)
    {
        try
        {
            HashSet<string> traidos = Session.ModulosDesde(lista);
            // Orden: los módulos del binario (en su orden fijo) y, al final,
            // los extra reconocidos.
            var resultante = Session.Modulos.Where(m => traidos.Contains(m.Item1))
                .Select(m => m.Item1).ToList();
            // Extra keys unknown to the binary are kept only if made of ASCII letters, digits and
            // underscores, and sorted ordinally, so the same set always yields the same text.
            var extraOrden = traidos
                .Where(t => !Session.Modulos.Any(m => string.Equals(m.Item1, t, StringComparison.OrdinalIgnoreCase)))
                .Where(t => t.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_'))
                .OrderBy(t => t, StringComparer.Ordinal);
            string listaFinal = string.Join(",", resultante.Concat(extraOrden));

            using var cn = Db.Open();
            string actual = Db.Scalar<string>(cn, "SELECT modulos FROM config_empresa WHERE id = 1") ?? "";
            // This flag is set before the comparison, so it is recorded even when the list did not
            // change.
            Prefs.SetTexto("modulos_consola", "1"); // la consola ya informó los módulos
            // The comparison ignores case and surrounding spaces, so only a real change writes to
            // the database and returns true.
            if (string.Equals(actual.Trim(), listaFinal, StringComparison.OrdinalIgnoreCase))
                return false; // nada cambió
            Db.Execute(cn, "UPDATE config_empresa SET modulos = $m WHERE id = 1", ("$m", listaFinal));
            return true;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Licencia.AplicarModulos", ex);
            return false;
        }
    }

    /// <summary>Solo llena lo que esté vacío: jamás pisa nombre/RUT reales.</summary>
    private static void AplicarEmpresa(JsonElement emp)
    {
        try
        {
            Db.EnsureCreated();
            using var cn = Db.Open();
            foreach (var (campo, key) in new[] {
                ("nombre", "nombre"), ("rut", "rut"), ("giro", "giro"),
                ("direccion", "direccion"), ("fono", "fono"), ("email", "email") })
            {
                string v = emp.TryGetProperty(key, out var e) ? e.GetString() ?? "" : "";
                // Blank values from the server are skipped, so the server can never empty a field.
                if (v.Trim().Length == 0) continue;
                // Se reemplaza lo vacío o el placeholder «Mi Empresa»; un dato
                // real del negocio nunca calza con esa lista.
                Db.Execute(cn,
                    $"UPDATE config_empresa SET {campo} = $v WHERE id = 1 "
                  + $"AND TRIM({campo}) IN ('', 'Mi Empresa')",
                    ("$v", v.Trim()));
            }
            // Nombre de fantasía solo si la instalación quedó sin ninguno
            // (una configurada a mano se respeta).
            string fan = emp.TryGetProperty("nombre_fantasia", out var f) ? (f.GetString() ?? "").Trim() : "";
            if (fan.Length > 0)
                Db.Execute(cn, "UPDATE config_empresa SET nombre_fantasia = $v WHERE id = 1 AND TRIM(nombre_fantasia) = ''",
                    ("$v", fan));
            // La comuna va en ciudad_sii, en mayúsculas y a lo más 15
            // caracteres, solo si está vacía.
            string comuna = emp.TryGetProperty("comuna", out var cm)
                ? (cm.GetString() ?? "").Trim().ToUpperInvariant() : "";
            // For example "PUERTO NATALES SUR" becomes "PUERTO NATALES " after cutting to 15
            // characters.
            if (comuna.Length > 15) comuna = comuna[..15];
            if (comuna.Length > 0)
                Db.Execute(cn, "UPDATE config_empresa SET ciudad_sii = $v WHERE id = 1 AND TRIM(ciudad_sii) = ''",
                    ("$v", comuna));
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Licencia.AplicarEmpresa", ex);
        }
    }

    /// <summary>Versión del ejecutable, para que la nube la muestre en la card del equipo.</summary>
    public static string VersionApp()
    {
        var asm = typeof(Licencia).Assembly;
        string? meta = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "VersionGescom")?.Value?.Trim();
        if (!string.IsNullOrEmpty(meta)) return meta!;
        return asm.GetName().Version?.ToString(3) ?? "1.0.0";
    }
}
