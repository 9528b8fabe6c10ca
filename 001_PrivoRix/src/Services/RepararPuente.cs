/*
 * Restarts a stuck bridge process and checks that it answers again. RepararAsync runs the steps in
 * order: it kills the bridge processes, deletes the browser lock files left in its profiles,
 * starts it again and then polls its status. If the bridge still does not answer, it reinstalls it
 * and polls once more. The static _corriendo flag allows one repair at a time. External commands
 * go through Correr and Ejecutar, which collect what the commands write.
 */
using System.Diagnostics;
using System.IO;

namespace PrivoRix.Services;

/// <summary>
/// Reparación del puente SII cuando se queda pegado y ya no contesta: cierra sus procesos,
/// quita los candados del navegador y lo vuelve a encender (reinstalando si hace falta).
/// </summary>
public static class RepararPuente
{
    /// <summary>
    /// Reentrancy flag, 1 while a repair runs. It is set and cleared only through
    /// Interlocked.Exchange so two callers cannot both claim it.
    /// </summary>
    private static int _corriendo;

    /// <summary>
    /// Gives the current user id for the launchctl domain on macOS. It is only reached from the
    /// macOS branch of CerrarTodo.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "getuid")]
    private static extern uint getuid();

    /// <summary>Cierra y vuelve a encender el puente SII. <paramref name="avance"/> informa paso a paso.</summary>
    public static async System.Threading.Tasks.Task<(bool ok, string mensaje)> RepararAsync(
        System.Action<string>? avance = null, System.Threading.CancellationToken ct = default)
    {
        if (BoletaSii.ModoPruebas)
            return (true, "Modo de pruebas: no se toca el puente real.");
        if (!System.OperatingSystem.IsWindows() && !System.OperatingSystem.IsMacOS())
            return (false, "La reparación del puente es para Windows y Mac.");
        // The flag is claimed after the test-mode and OS checks, so those early returns never
        // touch it. Everything after this point is inside the try, so the finally clears the flag
        // on every path, including the early return when a receipt is being issued.
        if (System.Threading.Interlocked.Exchange(ref _corriendo, 1) == 1)
            return (false, "Ya se está reparando el puente.");
        try
        {
            // Si hay una boleta saliendo AHORA, no se cierra el puente (interrumpiría la emisión).
            if (AvanceBoleta.Instancia is { Visible: true, EnCurso: true })
                return (false, "Hay una boleta saliendo ahora. Espera a que termine y vuelve a intentarlo.");

            avance?.Invoke("Cerrando el puente y sus ventanas del SII…");
            var cerrados = CerrarTodo();
            // Pause so the killed processes can exit and release their lock files before
            // QuitarCandados tries to delete them.
            await System.Threading.Tasks.Task.Delay(1500, ct);

            avance?.Invoke("Limpiando los bloqueos del navegador del puente…");
            var candados = QuitarCandados();

            avance?.Invoke("Encendiendo el puente…");
            // The returned text is added to the log entry only when it is not empty.
            var reparado = PuenteSiempreActivo.RepararArranque();
            // If Encender reports failure, SiiBridge.AsegurarInicioAsync is the fallback that
            // starts the bridge.
            if (!PuenteSiempreActivo.Encender())
                await SiiBridge.AsegurarInicioAsync(ct);

            if (await EsperarAsync(System.TimeSpan.FromSeconds(40), ct))
            {
                Registrar($"reparado (procesos cerrados {cerrados}, candados {candados}{(reparado.Length > 0 ? ", " + reparado : "")}).");
                return (true, "Listo: el puente SII volvió a funcionar.");
            }

            // Siguió sin responder: se reinstala y se reintenta.
            avance?.Invoke("El puente no respondió: reinstalándolo (puede tardar unos minutos)…");
            var r = await SiiBridge.InstalarAsync(ct);
            // Short-circuit: if the install already reports the bridge as available, there is no
            // wait. Otherwise the status is polled for up to 30 more seconds.
            var h = r.Disponible || await EsperarAsync(System.TimeSpan.FromSeconds(30), ct);
            if (h)
            {
                Registrar("reinstalado tras no responder.");
                return (true, "Listo: el puente SII se reinstaló y ya responde.");
            }
            Registrar("no se pudo reparar: " + r.Mensaje);
            return (false, "No se pudo reparar el puente: " + r.Mensaje);
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation is rethrown and not turned into a failure message. The finally still
            // clears _corriendo.
            throw;
        }
        catch (System.Exception ex)
        {
            Bitacora.Escribir("Reparar puente SII", ex);
            return (false, "No se pudo reparar el puente: " + ex.Message);
        }
        finally
        {
            System.Threading.Interlocked.Exchange(ref _corriendo, 0);
        }
    }

    /// <summary>
    /// Polls the bridge status about once a second until it is available or the deadline passes.
    /// Each pause comes before its probe, so with a 40 s limit the first check happens after 1 s,
    /// and the last one can start just before the deadline and finish after it.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> EsperarAsync(System.TimeSpan max, System.Threading.CancellationToken ct)
    {
        var fin = System.DateTime.UtcNow + max;
        while (System.DateTime.UtcNow < fin)
        {
            await System.Threading.Tasks.Task.Delay(1000, ct);
            if ((await SiiBridge.ConsultarEstadoAsync(ct)).Disponible) return true;
        }
        return false;
    }

    /// <summary>Corta el puente y fuerza el cierre de sus procesos. Devuelve cuántos se cerraron
    /// (en Mac, 1 si se intentó).</summary>
    private static int CerrarTodo()
    {
        try
        {
            if (System.OperatingSystem.IsMacOS())
            {
                // On macOS it first asks launchctl to send SIGTERM to the bridge service, waits
                // 0.8 s, then uses pkill -9 on any process whose command line contains the install
                // folder. The method returns 1 whether or not anything matched.
                Correr("launchctl", "kill", "SIGTERM", Dominio + "/cl.torrenex.sii-bridge", out _);
                System.Threading.Thread.Sleep(800);
                Correr("pkill", "-9", "-f", "Application Support/TorrenexSiiBridge", out _);
                return 1;
            }
            if (System.OperatingSystem.IsWindows())
            {
                // The PowerShell script skips its own process, force-stops every process whose
                // command line names the bridge install, and prints how many it stopped. Output
                // that is not a number counts as 0.
                Correr("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"$n=0; Get-CimInstance Win32_Process | Where-Object { $_.ProcessId -ne $PID -and $_.CommandLine -like '*TorrenexSiiBridge*' } | ForEach-Object { try { Stop-Process -Id $_.ProcessId -Force -ErrorAction Stop; $n++ } catch {} }; $n\"", out var sal, true);
                return int.TryParse(sal.Trim(), out var n) ? n : 0;
            }
        }
        catch (System.Exception ex) { Bitacora.Escribir("Reparar puente SII: cerrar procesos", ex); }
        // Reached on other systems or after a logged exception.
        return 0;
    }

    /// <summary>Quita los candados del navegador de los perfiles del puente, que quedan cuando
    /// el proceso muere sin limpiar.</summary>
    private static int QuitarCandados()
    {
        var n = 0;
        foreach (var perfil in new[] { "perfil-sii", "perfil-eboleta" })
        {
            var dir = Path.Combine(PuenteSiempreActivo.Base, perfil);
            if (!Directory.Exists(dir)) continue;
            foreach (var lock_ in new[] { "SingletonLock", "SingletonCookie", "SingletonSocket", "lockfile" })
            {
                var ruta = Path.Combine(dir, lock_);
                try
                {
                    var fi = new FileInfo(ruta);
                    // A lock that exists as a symbolic link is detected through LinkTarget even
                    // when Exists reports false. Files that fail to delete are not counted.
                    if (fi.Exists || fi.LinkTarget != null) { fi.Delete(); n++; }
                }
                catch { /* candado en uso por un proceso vivo */ }
            }
        }
        return n;
    }

    private static void Registrar(string texto) => Bitacora.Escribir("Puente SII: " + texto, null);

    /// <summary>
    /// launchctl target of the form gui/&lt;uid&gt; for the logged-in user.
    /// </summary>
    private static string Dominio => "gui/" + getuid();

    /// <summary>
    /// The list-based overloads pass each argument through ArgumentList, so no quoting is needed.
    /// The string overload passes a ready-made command line instead.
    /// </summary>
    private static void Correr(string programa, string a1, string a2, out string salida) =>
        CorrerLista(programa, new[] { a1, a2 }, out salida);

    private static void Correr(string programa, string a1, string a2, string a3, out string salida) =>
        CorrerLista(programa, new[] { a1, a2, a3 }, out salida);

    private static void Correr(string programa, string argumentos, out string salida, bool unaLinea)
    {
        var psi = new ProcessStartInfo(programa, argumentos)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        Ejecutar(psi, out salida);
    }

    private static void CorrerLista(string programa, string[] args, out string salida)
    {
        var psi = new ProcessStartInfo(programa)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Ejecutar(psi, out salida);
    }

    private static void Ejecutar(ProcessStartInfo psi, out string salida)
    {
        salida = "";
        using var p = Process.Start(psi);
        if (p == null) return;
        // Standard output is read asynchronously while standard error is drained synchronously, so
        // neither pipe can fill up and block the child. If the process does not finish within 30
        // s, the output is discarded and the result is "".
        var sal = p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEnd();
        p.WaitForExit(30000);
        salida = sal.IsCompleted ? sal.Result : "";
    }
}
