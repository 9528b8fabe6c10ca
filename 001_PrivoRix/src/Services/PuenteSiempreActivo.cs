using System.Diagnostics;
using System.IO;
using System.Security;

namespace PrivoRix.Services;

/// <summary>
/// El arranque automático del puente SII: el sistema lo enciende al iniciar la sesión del usuario y lo
/// vuelve a levantar si se cae, aunque Gescom esté cerrado. En macOS es el agente de launchd
/// «cl.torrenex.sii-bridge»; en Windows, la tarea programada «TorrenexSiiBridge». En otros sistemas no
/// hay arranque automático: todo responde que no está y el puente lo enciende Gescom
/// (<see cref="SiiBridge.AsegurarInicioAsync"/>).
/// </summary>
public static class PuenteSiempreActivo
{
    public const string Etiqueta = "cl.torrenex.sii-bridge";
    private const string Tarea = "TorrenexSiiBridge";
    private static int _vigilando;

    /// <summary>Carpeta de trabajo del puente: los perfiles del navegador (perfil-sii, perfil-eboleta),
    /// su registro y, en Windows, el lanzador.</summary>
    public static string Base => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorrenexSiiBridge");

    private static string Plist => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents", Etiqueta + ".plist");

    private static string Lanzador => Path.Combine(Base, "arrancar.cmd");

    /// <summary>Si el arranque automático está registrado en este equipo.</summary>
    public static bool Instalado
    {
        get
        {
            try
            {
                if (OperatingSystem.IsMacOS()) return File.Exists(Plist);
                if (OperatingSystem.IsWindows()) return Correr("schtasks", "/Query", "/TN", Tarea) == 0;
            }
            catch (Exception ex) { Bitacora.Escribir("Puente SII: arranque automático", ex); }
            return false;
        }
    }

    /// <summary>Pide al sistema que encienda ya el puente del arranque automático. False si no está
    /// registrado o el sistema no lo aceptó.</summary>
    public static bool Encender()
    {
        if (!Instalado) return false;
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // Si el agente no está cargado (recién escrito), se carga antes de encenderlo.
                Correr("launchctl", "bootstrap", Dominio, Plist);
                return Correr("launchctl", "kickstart", Dominio + "/" + Etiqueta) == 0;
            }
            if (OperatingSystem.IsWindows()) return Correr("schtasks", "/Run", "/TN", Tarea) == 0;
        }
        catch (Exception ex) { Bitacora.Escribir("Puente SII: encender", ex); }
        return false;
    }

    /// <summary>
    /// Deja el arranque automático apuntando al puente instalado (la primera distribución completa de
    /// <see cref="SiiBridge.CandidatasRaiz"/>) con su runtime. Devuelve qué se arregló, o "" si no hizo
    /// falta nada o no hay puente instalado que arrancar.
    /// </summary>
    public static string RepararArranque()
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsWindows()) return "";
        try
        {
            var raiz = SiiBridge.CandidatasRaiz().FirstOrDefault(SiiBridge.EsDistribucionCompleta);
            if (raiz is null) return "";
            var node = SiiBridge.BuscarNode(raiz);
            var server = Path.Combine(raiz, "src", "server.js");
            Directory.CreateDirectory(Base);
            if (OperatingSystem.IsMacOS())
            {
                var contenido = ContenidoPlist(node, raiz, server);
                var habia = File.Exists(Plist);
                if (habia && File.ReadAllText(Plist) == contenido) return "";
                Directory.CreateDirectory(Path.GetDirectoryName(Plist)!);
                // Uno que ya estaba cargado se descarga para que launchd lea el nuevo.
                if (habia) Correr("launchctl", "bootout", Dominio + "/" + Etiqueta);
                File.WriteAllText(Plist, contenido);
                Correr("launchctl", "bootstrap", Dominio, Plist);
                return habia ? "arranque automático corregido" : "arranque automático registrado";
            }
            // Windows: un lanzador que vuelve a encender el puente si se cae, y la tarea que lo corre
            // al iniciar la sesión.
            var lanzador = "@echo off\r\n"
                + $"cd /d \"{raiz}\"\r\n"
                + $"set SII_BRIDGE_TOKEN={SiiBridge.TokenLocal}\r\n"
                + ":otra\r\n"
                + $"\"{node}\" \"{server}\"\r\n"
                + "timeout /t 5 /nobreak >nul\r\n"
                + "goto otra\r\n";
            var cambio = !File.Exists(Lanzador) || File.ReadAllText(Lanzador) != lanzador;
            if (cambio) File.WriteAllText(Lanzador, lanzador);
            if (Instalado) return cambio ? "arranque automático corregido" : "";
            var r = Correr("schtasks", "/Create", "/F", "/SC", "ONLOGON", "/RL", "LIMITED",
                "/TN", Tarea, "/TR", $"\"{Lanzador}\"");
            return r == 0 ? "arranque automático registrado" : "";
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Puente SII: reparar el arranque automático", ex);
            return "";
        }
    }

    /// <summary>Revisa cada 10 minutos, mientras Gescom esté abierto, que el arranque automático siga
    /// existiendo y apuntando al puente instalado. Una sola vigilancia por proceso.</summary>
    public static void Vigilar()
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsWindows()) return;
        if (Interlocked.Exchange(ref _vigilando, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try { await Task.Delay(TimeSpan.FromMinutes(10)); }
                catch { return; }
                var hecho = RepararArranque();
                if (hecho.Length > 0) Bitacora.Escribir("Puente SII: " + hecho + ".", null);
            }
        });
    }

    private static string ContenidoPlist(string node, string raiz, string server)
    {
        static string X(string s) => SecurityElement.Escape(s) ?? "";
        var log = Path.Combine(Base, "puente.log");
        return $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <!DOCTYPE plist PUBLIC "-//Apple//DTD PLIST 1.0//EN" "http://www.apple.com/DTDs/PropertyList-1.0.dtd">
            <plist version="1.0">
            <dict>
              <key>Label</key><string>{Etiqueta}</string>
              <key>ProgramArguments</key>
              <array><string>{X(node)}</string><string>{X(server)}</string></array>
              <key>WorkingDirectory</key><string>{X(raiz)}</string>
              <key>EnvironmentVariables</key>
              <dict><key>SII_BRIDGE_TOKEN</key><string>{SiiBridge.TokenLocal}</string></dict>
              <key>RunAtLoad</key><true/>
              <key>KeepAlive</key><true/>
              <key>StandardOutPath</key><string>{X(log)}</string>
              <key>StandardErrorPath</key><string>{X(log)}</string>
            </dict>
            </plist>

            """;
    }

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "getuid")]
    private static extern uint getuid();

    /// <summary>El dominio de launchd de la sesión gráfica del usuario, p. ej. «gui/501».</summary>
    private static string Dominio => "gui/" + getuid();

    /// <summary>Corre un programa sin ventana y devuelve su código de salida (-1 si no terminó en 30 s).</summary>
    private static int Correr(string programa, params string[] args)
    {
        var psi = new ProcessStartInfo(programa)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        if (p is null) return -1;
        var sal = p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEnd();
        return p.WaitForExit(30000) ? p.ExitCode : -1;
    }
}
