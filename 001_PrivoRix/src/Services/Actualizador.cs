using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrivoRix.Data;

namespace PrivoRix.Services;

public static class Actualizador
{
    // version.json: { "version": "1.62.3", "url": "…Setup.exe", "url_mac": "…dmg",
    //                 "sha256": "…", "sha256_mac": "…", "notas": "…" }
    public static readonly string UrlVersion = Environment.GetEnvironmentVariable("GESCOM_URL_ACTUALIZACION") ?? "https://descargas.example/privorix/version.json";
    public static readonly string UrlVersionPiloto = UrlVersion[..(UrlVersion.LastIndexOf('/') + 1)] + "version-piloto.json";

    /// <summary>Programa instalado: Gescom o GescomLabel. En solo-etiqueta la versión es la
    /// de la app de etiquetas.</summary>
    public static string Programa => Session.EsAppLabel ? "GescomLabel" : "Gescom";
    public static string VersionInstalada => Session.EsAppLabel ? "1.0.3" : Licencia.VersionApp();

    public record Info(string Version, string Url, string Sha256, string Notas);

    public static async Task<Info?> Chequear()
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS()) return null;
        try
        {
            // The short timeout keeps the check from stalling; a timeout falls into the outer
            // catch and reads as "no update".
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            if (Session.EsAppLabel)
            {
                // The Ticks suffix makes each request URL unique so a cache does not return a
                // stale version file.
                var lbl = Parsear(await http.GetStringAsync(LabelApp.UrlVersionVigente + "?t=" + DateTime.UtcNow.Ticks));
                // The label app compares against the same fixed version that VersionInstalada
                // reports for it.
                return lbl != null && EsMasNueva("1.0.3", lbl.Version) ? lbl : null;
            }
            // Empresa del fabricante: prueba primero la versión piloto y, si ésta no
            // responde, cae a la vigente para no perder el aviso.
            Info? info = null;
            if (Session.EsEmpresaNordavan())
            {
                // Any failure of the pilot file, including a timeout, is swallowed so the regular
                // file is still checked; if the pilot JSON parses to null the regular file is used
                // too.
                try { var jb = await http.GetStringAsync(UrlVersionPiloto); info = Parsear(jb); }
                catch { /* cae a vigente */ }
            }
            if (info == null)
            {
                var json = await http.GetStringAsync(UrlVersion);
                info = Parsear(json);
            }
            return info != null && EsMasNueva(Licencia.VersionApp(), info.Version) ? info : null;
        }
        catch { return null; }
    }

    public static Info? Parsear(string json)
    {
        // Only an X64 process on macOS counts as Intel; every other macOS architecture takes the
        // Apple Silicon fields.
        var so = !OperatingSystem.IsMacOS() ? "win"
            : System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
                  == System.Runtime.InteropServices.Architecture.X64 ? "mac-intel" : "mac";
        return Parsear(json, so);
    }

    /// <summary>so: "win" | "mac" (Apple Silicon) | "mac-intel".
    /// El JSON remoto nombra los campos por SO: url/sha256 (win), url_mac/sha256_mac
    /// (Apple Silicon) y url_mac_intel/sha256_mac_intel. "version" y "notas" son comunes.</summary>
    public static Info? Parsear(string json, string so)
    {
        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(json);
            // "mac" picks url_mac/sha256_mac and "mac-intel" picks url_mac_intel/sha256_mac_intel;
            // any other value falls back to the plain Windows fields.
            var sfx = so == "mac" ? "_mac"
                    : so == "mac-intel" ? "_mac_intel"
                    : "";
            var version = doc.GetProperty("version").GetString() ?? "";
            var url = doc.TryGetProperty("url" + sfx, out var vu) ? (vu.GetString() ?? "") : "";
            var sha = doc.TryGetProperty("sha256" + sfx, out var vs) ? (vs.GetString() ?? "") : "";
            var notas = doc.TryGetProperty("notas", out var vn) ? (vn.GetString() ?? "") : "";
            var info = new Info(version, url, sha, notas);
            // A SHA-256 in hex is always 64 characters; any other length, or a missing version or
            // url for this platform, rejects the whole entry and the caller sees no update.
            return info.Version.Length > 0 && info.Url.Length > 0 && info.Sha256.Length == 64 ? info : null;
        } catch { return null; }
    }

    /// <summary>"Application Control policy has blocked this file" (Windows 11): el
    /// instalador quedó guardado y el operador sabe qué pasó y dónde está, en vez de un
    /// mensaje genérico.</summary>
    public static string MensajeNoAbre(Exception ex, string archivo)
    {
        var nombre = Path.GetFileName(archivo);
        // Error 4551 is Windows reporting that an Application Control policy blocked the file; the
        // message checks cover the cases where only the localized text says so.
        bool bloqueada = (ex as System.ComponentModel.Win32Exception)?.NativeErrorCode == 4551
                         || ex.Message.Contains("Control de aplicaciones", StringComparison.OrdinalIgnoreCase)
                         || ex.Message.Contains("Application Control", StringComparison.OrdinalIgnoreCase);
        return bloqueada
            ? "La actualización se descargó bien, pero Windows no dejó abrir el instalador: " +
              "lo bloqueó el «Control inteligente de aplicaciones» de este equipo. Quedó en Descargas como " +
              $"{nombre}. Para instalarla, llama a soporte de Gescom o revisa Seguridad de Windows → " +
              "Control de aplicaciones y navegador → Control inteligente de aplicaciones."
            : $"La actualización se descargó bien, pero no se pudo abrir el instalador " +
              $"({ex.Message}). Quedó en Descargas como {nombre}: ábrelo desde ahí o presiona Reintentar.";
    }

    public static bool EsMasNueva(string actual, string remota)
    {
        // Version.Parse needs 2 to 4 numeric parts, so "1.62.3" works but "1.62.3-beta" throws and
        // is treated as not newer.
        try { return Version.Parse(remota.Trim()) > Version.Parse(actual.Trim()); }
        catch { return false; }
    }

    /// <summary>Texto devuelto cuando el operador cancela la descarga: no es un error.</summary>
    public const string Cancelada = "Actualización dejada para después.";

    /// <summary>Descarga el instalador, verifica su SHA-256 y lo abre; en macOS con
    /// automatico reemplaza el bundle y reabre la app. Progreso 0..1. Null = lanzado;
    /// si no, mensaje para el operador.</summary>
    public static async Task<string?> DescargarEInstalar(Info info, Action<double>? progreso = null,
        bool automatico = false, CancellationToken cancelar = default)
    {
        var esMac = OperatingSystem.IsMacOS();
        var programa = Programa;           // macOS: el .app es Gescom.app / GescomLabel.app
        var minus = programa.ToLowerInvariant();
        // Ruta libre: no pisa un archivo ya existente.
        var destino = Carpetas.RutaLibre((esMac ? programa + "-" : "Setup-" + programa + "-") +
                                         info.Version + (esMac ? "-mac" : ""),
                                         esMac ? ".dmg" : ".exe");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // instead of being held in memory.
            using (var resp = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, cancelar))
            {
                resp.EnsureSuccessStatusCode();
                // ContentLength is null for chunked responses, so 0 here means the size is
                // unknown.
                var total = resp.Content.Headers.ContentLength ?? 0L;
                await using var red = await resp.Content.ReadAsStreamAsync(cancelar);
                await using var archivo = File.Create(destino);
                var buffer = new byte[81920];
                long leidos = 0; int n;
                // Copia en async para poder cancelar entre vueltas.
                while ((n = await red.ReadAsync(buffer, cancelar)) > 0)
                {
                    await archivo.WriteAsync(buffer.AsMemory(0, n), cancelar);
                    leidos += n;
                    // With no Content-Length header total stays 0 and no progress is reported;
                    // with one, the value runs from 0 up to 1, e.g. 40 MB of 80 MB gives 0.5.
                    if (total > 0) progreso?.Invoke((double)leidos / total);
                }
            }
            var errHash = VerificarSha256(destino, info.Sha256);
            // A hash mismatch deletes the file, so a rejected installer is never left for the
            // operator to open by hand.
            if (errHash != null) { try { File.Delete(destino); } catch { } return errHash; }

            // Cancelada justo al terminar la descarga: no se instala.
            if (cancelar.IsCancellationRequested) { try { File.Delete(destino); } catch { } return Cancelada; }

            // Actualización automática en macOS: un script espera a que la app cierre,
            // monta el DMG, reemplaza el bundle y vuelve a abrirla.
            if (esMac && automatico)
            {
                var bundleAuto = BundleMac();
                if (bundleAuto != null)
                {
                    var helper = Path.Combine(Path.GetTempPath(), minus + "-actualizar.sh");
                    var montaje = Path.Combine(Path.GetTempPath(), minus + "-dmg-" + info.Version);
                    var argsRelaunch = Db.Perfil.Length > 0 ? $" --args --perfil={Db.Perfil}" : "";
                    var log = Path.Combine(Path.GetDirectoryName(Db.DbPath)!, "actualizacion.log");
                    File.WriteAllText(helper, string.Join("\n",
                        "#!/bin/bash",
                        "exec >> \"" + log + "\" 2>&1",
                        "echo \"== $(date) actualizar a " + info.Version + "\"",
                        // Espera hasta 40 s a que la app termine de cerrarse.
                        "for i in $(seq 1 80); do pgrep -x " + programa + " >/dev/null || break; sleep 0.5; done",
                        "hdiutil detach \"" + montaje + "\" >/dev/null 2>&1",
                        "hdiutil attach -nobrowse -quiet -mountpoint \"" + montaje + "\" \"" + destino + "\" || { echo no monta; exit 1; }",
                        "APP=$(ls -d \"" + montaje + "\"/*.app | head -1)",
                        "[ -d \"$APP\" ] || { hdiutil detach \"" + montaje + "\" >/dev/null 2>&1; echo sin app; exit 1; }",
                        // Sin .app nuevo copiado no se toca el instalado.
                        "rm -rf \"" + bundleAuto + ".nuevo\" && ditto \"$APP\" \"" + bundleAuto + ".nuevo\" || { hdiutil detach \"" + montaje + "\" >/dev/null 2>&1; echo no copia; exit 1; }",
                        "xattr -dr com.apple.quarantine \"" + bundleAuto + ".nuevo\" >/dev/null 2>&1",
                        "rm -rf \"" + bundleAuto + ".anterior\"; mv \"" + bundleAuto + "\" \"" + bundleAuto + ".anterior\" && mv \"" + bundleAuto + ".nuevo\" \"" + bundleAuto + "\" || { echo no reemplaza; exit 1; }",
                        "rm -rf \"" + bundleAuto + ".anterior\"",
                        "hdiutil detach \"" + montaje + "\" >/dev/null 2>&1",
                        "rm -f \"" + destino + "\"",
                        "echo listo; open -n \"" + bundleAuto + "\"" + argsRelaunch,
                        ""));
                    Process.Start(new ProcessStartInfo("/bin/bash", "\"" + helper + "\"")
                    {
                        UseShellExecute = false, CreateNoWindow = true
                    });
                    return null;
                }
            }

            // --perfil: el instalador reabre con el mismo perfil de datos.
            var args = esMac ? "" : string.Join(" ", new[]
            {
                automatico ? "--auto" : "",
                Db.Perfil.Length > 0 ? "--perfil=" + Db.Perfil : ""
            }.Where(a => a.Length > 0));
            try
            {
                Process.Start(new ProcessStartInfo { FileName = destino, UseShellExecute = true, Arguments = args });
            }
            catch (Exception ex)
            {
                // El instalador ya quedó guardado (no se borra): el llamador muestra el
                // mensaje y ofrece reintentar o abrir la carpeta.
                Bitacora.Escribir("Actualizador.AbrirInstalador", ex);
                return MensajeNoAbre(ex, destino);
            }
            return null;
        }
        // Cancelada: no propagar — es un desenlace aceptado por el operador.
        catch (OperationCanceledException) when (cancelar.IsCancellationRequested)
        {
            try { if (File.Exists(destino)) File.Delete(destino); } catch { }
            return Cancelada;
        }
        catch (Exception ex)
        {
            // Parcial descargado no debe quedar en Downloads/: el operador ve un .exe/.dmg
            // corrupto y lo podría ejecutar a mano. Borrar antes de devolver el error.
            try { if (File.Exists(destino)) File.Delete(destino); } catch { }
            Bitacora.Escribir("Actualizador.DescargarEInstalar", ex);
            return "No se pudo descargar la actualización: " + ex.Message;
        }
    }

    /// <summary>Ruta del .app si la app corre desde /Applications o ~/Applications y el
    /// bundle existe; en cualquier otro lugar null → flujo manual con el DMG.</summary>
    public static string? BundleMac()
    {
        if (!OperatingSystem.IsMacOS()) return null;
        // The base directory sits inside the bundle, e.g.
        // /Applications/Gescom.app/Contents/MacOS/, so the first segment ending in .app marks the
        // bundle root.
        var partes = AppContext.BaseDirectory.TrimEnd('/').Split('/');
        for (int i = 0; i < partes.Length; i++)
        {
            if (!partes[i].EndsWith(".app", StringComparison.OrdinalIgnoreCase)) continue;
            var bundle = string.Join("/", partes.Take(i + 1));
            var carpeta = Path.GetDirectoryName(bundle) ?? "";
            var permitidas = new[]
            {
                "/Applications",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications")
            };
            // Only the first .app segment is looked at; if its parent folder is not one of the two
            // allowed ones, null is returned without checking deeper segments.
            return permitidas.Any(a => string.Equals(a.TrimEnd('/'), carpeta.TrimEnd('/'), StringComparison.Ordinal))
                   && Directory.Exists(bundle) ? bundle : null;
        }
        return null;
    }

    public static bool PuedeAutoInstalar() =>
        OperatingSystem.IsWindows() || BundleMac() != null;

    /// <summary>SHA-256 hex minúscula del archivo vs. el esperado. Null = coinciden;
    /// no-null = mensaje de rechazo para que el caller no ejecute nada.</summary>
    public static string? VerificarSha256(string ruta, string esperado)
    {
        using var fs = File.OpenRead(ruta);
        var hash = System.Security.Cryptography.SHA256.HashData(fs);
        // The expected value is trimmed and lowercased, so upper-case or padded hex in the version
        // file still matches.
        return string.Equals(Convert.ToHexString(hash).ToLowerInvariant(),
            esperado.Trim().ToLowerInvariant(), StringComparison.Ordinal)
                ? null
                : "El instalador descargado no coincide con el publicado (verificación de integridad). "
                + "Descarga cancelada por seguridad: intenta de nuevo.";
    }
}
