using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Conexiones a la nube diferidas: si al instalar en un equipo no hay internet, el código
/// queda anotado y una tarea -que hay una sola vez por proceso- reintenta (primero a los
/// 30 segundos y cada vez más espaciado, hasta 5 minutos) hasta que esté.
/// </summary>
public static class NubePendiente
{
    private const string Clave = "nube_pendiente";
    private static int _corriendo;

    /// <summary>Mensaje visible sobre el estado de la conexión pendiente, mientras no esté (vacío = no hay nada).</summary>
    public static string Estado { get; private set; } = "";

    /// <summary>Desde qué momento lleva el estado actual, para el texto del reloj.</summary>
    public static DateTime PasoDesde { get; private set; } = DateTime.Now;
    /// <summary>El mensaje con cuánto lleva: lo lento SE VE, no se queda un "conectando…" quieto que da la sensación de colgado.</summary>
    public static string EstadoConTiempo()
    {
        if (Estado.Length == 0) return "";
        var s = (DateTime.Now - PasoDesde).TotalSeconds;
        // Under 3 s only the message shows. At 45 s it adds " · 45 s", and at 150 s it adds " · 2
        // min", with whole minutes truncated.
        return s < 3 ? Estado : Estado + " · " + (s < 120 ? (int)s + " s" : ((int)(s / 60)) + " min");
    }
    /// <summary>Si el último intento ha fallado.</summary>
    public static bool ConProblema { get; private set; }
    /// <summary>Cuántas vueltas de reintento llevamos, para que el mensaje lo diga.</summary>
    public static int Intentos { get; private set; }
    /// <summary>Avisa a la ventana para que vuelva a leer <see cref="Estado"/>.</summary>
    public static event Action? Cambio;

    /// <summary>True si hay algo que conectar y no se ha conseguido todavía.</summary>
    public static bool Hay
    {
        get
        {
            // Any failure reading the state counts as nothing pending, which stops or never starts
            // the loop.
            try { return !NubeService.Conectada && (Prefs.GetTexto(Clave, "") ?? "").Length > 0; }
            catch { return false; }
        }
    }

    /// <summary>Anota el código para conectar en cuanto haya red. Sitúa el corte de la cola de este equipo en lo que YA tenía: lo hecho hasta entonces se hizo SIN el certificado y no es de aquí.</summary>
    /// <param name="instalarPuenteSii">Si se debe instalar el puente del SII.</param>
    public static void Encargar(string codigo, bool instalarPuenteSii)
    {
        if (instalarPuenteSii) Prefs.SetTexto("sii_puente_auto", "1");
        // The bridge preference is saved even when the code is blank or the cloud is already
        // connected.
        if (string.IsNullOrWhiteSpace(codigo) || NubeService.Conectada) return;
        try
        {
            using var cn = Db.Open();
            // This stores the highest queue id already present, or 0 when the queue is empty, as
            // the cut for this equipment's work.
            Prefs.SetTexto("nube_cola_hasta", Db.Scalar<long>(cn, "SELECT IFNULL(MAX(id), 0) FROM sync_cola").ToString());
        }
        catch (Exception ex) { Bitacora.Escribir("NubePendiente.Encargar", ex); }
        Prefs.SetTexto(Clave, codigo!.Trim());
    }

    private static void Poner(string estado, bool problema)
    {
        // The start time is reset only when the text actually changes, so repeating the same
        // message does not restart the elapsed time.
        if (estado != Estado) PasoDesde = DateTime.Now;
        Estado = estado; ConProblema = problema;
        try { Cambio?.Invoke(); } catch { }
    }

    public static void Iniciar()
    {
        // The pending check comes before the flag, and the exchange lets only one caller start the
        // loop; any later call while it runs returns without doing anything.
        if (!Hay || Interlocked.Exchange(ref _corriendo, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                int espera = 30;
                while (Hay)                                                     // reintentar HASTA conectar
                {
                    Intentos++;
                    Poner(Intentos == 1 ? "Conectando este equipo a la nube de la empresa…"
                                        : $"Conectando este equipo a la nube de la empresa (intento {Intentos})…", false);
                    var codigo = Prefs.GetTexto(Clave, "") ?? "";
                    var tarea = Task.Run(() => Preconfiguracion.ConectarEmpresaAsync(codigo, false, t => Poner(t, false)));
                    // The 90-second wait only changes the message. The attempt is not cancelled,
                    // and the await below still waits for it to finish however long it takes.
                    if (await Task.WhenAny(tarea, Task.Delay(TimeSpan.FromSeconds(90))) != tarea)
                    {
                        Bitacora.Escribir("NubePendiente: el intento lleva más de 90 s", null);
                        Poner("La conexión a la nube está tardando más de lo normal. Puedes seguir trabajando: lo que registres queda guardado en este equipo y sube cuando termine.", true);
                    }
                    string? aviso;
                    try { aviso = await tarea; }
                    catch (Exception ex) { Bitacora.Escribir("NubePendiente.intento", ex); aviso = "error inesperado (" + ex.Message + ")"; }
                    if (NubeService.Conectada)
                    {
                        // The saved code is removed only after a confirmed connection, so a
                        // failure keeps it for the next attempt.
                        Prefs.Borrar(Clave);
                        if (aviso != null) Bitacora.Escribir("NubePendiente: conectada con aviso: " + aviso, null);
                        Poner("", false);
                        return;
                    }
                    Bitacora.Escribir("NubePendiente: no se pudo conectar: " + (aviso ?? "sin motivo"), null);
                    var motivo = (aviso ?? "sin respuesta").Replace("La licencia quedó activa, pero no se pudo conectar a la nube: ", "");
                    // The countdown ends early if the pending state disappears, for example
                    // because a connection was made elsewhere.
                    for (var s = espera; s > 0 && Hay; s--)   // cuenta atrás visible: se ve que reintenta sin spammear intentos
                    {
                        // This sets Estado directly instead of going through Poner, so PasoDesde
                        // is not reset every second and the clock keeps counting from the last
                        // real change.
                        Estado = $"Sin conexión con la nube ({motivo.TrimEnd('.')}). " +
                                 $"Se vuelve a intentar en {s} s. " +
                                 "Puedes seguir trabajando: lo que registres queda guardado aquí.";
                        ConProblema = true;
                        try { Cambio?.Invoke(); } catch { }
                        await Task.Delay(1000);
                    }
                    // The wait doubles after each failure up to a limit: 30, 60, 120, 240, then
                    // 300 s from then on.
                    espera = Math.Min(espera * 2, 300);                          // 30s, 60s, … máx 5 min
                }
            }
            catch (Exception ex) { Bitacora.Escribir("NubePendiente", ex); }
            finally
            {
                // The flag is released before the last clean-up, so a new Iniciar can start
                // another loop if something is pending again.
                Interlocked.Exchange(ref _corriendo, 0);
                // Si quedó un mensaje puesto y ya no hay nada pendiente, se limpia para que
                // el cartel no se quede ahí para siempre.
                if (!Hay && Estado.Length > 0) Poner("", false);
            }
        });
    }
}
