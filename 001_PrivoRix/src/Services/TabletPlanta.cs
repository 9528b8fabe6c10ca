namespace PrivoRix.Services;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

/// <summary>
/// Mitad que corre el servidor, dentro del PC del taller.
///  · ON/OFF, el puerto y la clave se guardan en las preferencias.
///  · Al encender, levanta el servidor de <see cref="ServidorTablet"/>; la firma de
///    <see cref="Version"/> permite a la tablet saber si la base de datos cambió.
/// </summary>
public static class TabletPlanta
{
    public const string PrefActiva = "tablet_planta_activa";
    public const string PrefClave = "tablet_planta_clave";
    public const string PrefPuerto = "tablet_planta_puerto";
    public const int PuertoPorOmision = 8770;
    public const string Pantalla = "Tablet de planta";

    private static readonly object _cerrojo = new();
    private static ServidorTablet? _servidor;
    private static long _contador;
    // Tablas del taller que entran en la firma. Si una tabla falta en la base, se omite.
    private static readonly string[] TablasPlanta =
    [
        "fabrica_tiempos", "fabrica_avance", "fabrica_tareas_hechas", "fabrica_inspecciones",
        "fabrica_paradas", "produccion_ordenes", "produccion_ordenes_detalle",
        "fabrica_operarios", "fabrica_asistencia",
    ];
    // Cache de la firma: la base se consulta como mucho una vez por segundo.
    private static (DateTime cuando, string firma) _ultimaFirma = (DateTime.MinValue, "");
    private static readonly object _cerrojoFirma = new();

    public static event Action? CambioEnPlanta;
    public static long Contador => Interlocked.Read(ref _contador);

    /// <summary>Avisa de un cambio en el taller: sube el contador y publica el evento.</summary>
    public static void HuboCambio()
    {
        Interlocked.Increment(ref _contador);
        try { CambioEnPlanta?.Invoke(); }
        catch (Exception e) { Bitacora.Escribir("Tablet de planta: aviso", e); }
    }

    /// <summary>
    /// Firma del taller: el contador de avisos más una firma calculada sobre las tablas
    /// de planta. Cambia cuando cambia algo en esas tablas.
    ///
    /// <para>Si la consulta falla, devuelve la última firma conocida.</para>
    /// <para>Segura para varios hilos: el cache compartido se protege con un cerrojo.</para>
    /// </summary>
    public static string Version()
    {
        lock (_cerrojoFirma)
        {
            // Within one second of the last query the cached signature is reused, so polling
            // tablets hit the database at most once a second. The counter is still read live, so a
            // HuboCambio call shows up at once.
            if ((DateTime.UtcNow - _ultimaFirma.cuando).TotalMilliseconds < 1000)
                return $"{Contador}|{_ultimaFirma.firma}";
            try
            {
                using var cn = Db.Open();
                // The SQL is built once and cached, so a production table created after the first
                // call is left out of the signature until the program restarts.
                if (_sqlFirma == null)
                    _sqlFirma = ArmarSqlFirma(cn); // se arma una sola vez

                string firma = Db.Scalar<string>(cn, _sqlFirma) ?? "";
                _ultimaFirma = (DateTime.UtcNow, firma);
            }
            catch (Exception e) { Bitacora.Escribir("Tablet de planta: versión", e); }
            // If the query throws, the previous signature is kept with its old timestamp, so the
            // next call after the window tries the database again.
            return $"{Contador}|{_ultimaFirma.firma}";
        }
    }

    // SQL de la firma, armado por ArmarSqlFirma la primera vez que se pide.
    private static string? _sqlFirma;

    /// <summary>
    /// Arma el SQL de la firma: por cada tabla de planta existente, la cuenta de filas,
    /// el rowid máximo y, si la tabla la tiene, la última fecha de actualización.
    /// Las columnas se averiguan con <c>PRAGMA table_info</c>.
    /// </summary>
    private static string ArmarSqlFirma(SqliteConnection cn)
    {
        var expresiones = new List<string>();
        foreach (string tabla in TablasPlanta)
        {
            var layout = Db.Query(cn, $"PRAGMA table_info({tabla})")
                .Select(r => Convert.ToString(r["name"]) ?? "")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (layout.Count == 0) continue; // la tabla no existe: se omite la parte

            string? act = layout.Contains("actualizado_en") ? "actualizado_en"
                        : layout.Contains("updated_at")      ? "updated_at" : null;
            // Each part looks like "count.maxrowid" or "count.maxrowid.lastdate". For example, 12
            // rows with max rowid 40 give "12.40". A delete changes the count and an insert raises
            // the rowid. An in-place edit shows only when the table has an update date column.
            expresiones.Add($"(SELECT COUNT(*) || '.' || IFNULL(MAX(rowid),0)" +
                            $"{(act != null ? " || '.' || IFNULL(MAX(" + act + "),'')" : "")} FROM {tabla})");
        }
        // With no production tables the query returns an empty string, so the signature is only
        // the counter.
        return expresiones.Count == 0 ? "SELECT ''" : "SELECT " + string.Join(" || '|' || ", expresiones);
    }

    public static bool Activa
    { get { try { return Prefs.GetTexto(PrefActiva) == "1"; } catch { return false; } } }
    public static bool Atendiendo => _servidor != null;
    // El puerto que se usa: el del servidor mientras sirve; si no, el guardado.
    public static int Puerto => _servidor?.Puerto
        ?? (int.TryParse(LeerPref(PrefPuerto), out int p) && p > 0 ? p : PuertoPorOmision);
    public static string? ErrorAlAbrir { get; private set; }
    private static string LeerPref(string k) { try { return Prefs.GetTexto(k); } catch { return ""; } }

    public static string Clave
    {
        get
        {
            string k = LeerPref(PrefClave);
            // A stored key shorter than 12 characters, or an unreadable one, is replaced by a
            // freshly generated key that is saved.
            if (k.Length >= 12) return k;
            k = NuevaClave();
            Prefs.SetTexto(PrefClave, k);
            return k;
        }
    }
    private static string NuevaClave()
        => new(RandomNumberGenerator.GetBytes(16).Select(x => "abcdefghjkmnpqrstuvwxyz23456789"[x % "abcdefghjkmnpqrstuvwxyz23456789".Length]).ToArray());

    public static void CambiarClave()
    {
        Prefs.SetTexto(PrefClave, NuevaClave());
        // El servidor consulta la clave en cada pedido: no hace falta reiniciar nada.
    }

    /// <summary>Si el operario dejó la tablet encendida, vuelve a atender al arrancar el programa.</summary>
    public static void ArrancarSiCorresponde()
    {
        if (Activa) Arrancar();
    }

    /// <summary>
    /// Arranca el servidor. Si no se indica puerto, se usa el guardado.
    /// Devuelve null si todo fue bien, o el mensaje de error.
    /// </summary>
    public static string? Arrancar(int? puerto = null)
    {
        lock (_cerrojo)
        {
            // Calling this again while serving does nothing and reports success.
            if (_servidor != null) return null;
            try
            {
                // The key is passed as a delegate, so a key changed later applies to the running
                // server without a restart.
                _servidor = new ServidorTablet(puerto ?? Puerto, () => Clave);
                ErrorAlAbrir = null;
                MantenerDespierto.Pedir("tablet de planta"); // no suspender mientras atiende
            }
            catch (SocketException e)
            {
                // El puerto no está libre --otro programa, u otra instancia en esta misma PC--.
                ErrorAlAbrir = e.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? $"El puerto {puerto ?? Puerto} ya lo usa otro programa: cambia el puerto o cierra ese programa."
                    : $"No se pudo abrir la tablet de planta en la red: {e.Message}";
            }
        }
        // Returns null after a successful start, or the error text from the last failed attempt.
        return ErrorAlAbrir;
    }

    public static void Detener()
    {
        lock (_cerrojo)
        {
            // Stopping also releases the keep-awake request, even if the server was never started.
            _servidor?.Dispose();
            _servidor = null;
            MantenerDespierto.Soltar("tablet de planta");
        }
    }

    /// <summary>Enciende/apaga. <paramref name="si"/>=false detiene el servidor.</summary>
    public static string? Encender(bool si)
    {
        // The on/off choice is saved before starting, so it stays on even if opening the port
        // fails, and the next launch tries again.
        Prefs.SetTexto(PrefActiva, si ? "1" : "0");
        if (!si) { Detener(); return null; }
        return Arrancar();
    }

    /// <summary>
    /// Direcciones IPv4 donde responde el servidor, primero las 192.168.x.x,
    /// luego las 10.x.x.x y después el resto.
    /// </summary>
    public static List<string> Direcciones()
    {
        var r = new List<string>();
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up
                                  && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                foreach (var u in n.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(u.Address)
                        && !u.Address.ToString().StartsWith("169.254."))
                        r.Add(u.Address.ToString());
        }
        catch { }
        // Private LAN ranges are listed first because these are usually the addresses tablets can
        // reach. Duplicates from several adapters are removed.
        return r.Distinct().OrderBy(a => a.StartsWith("192.168.") ? 0 : a.StartsWith("10.") ? 1 : 2).ToList();
    }

    /// <summary>
    /// The link carries the access key in the query string, so anyone who has it can open the page.
    /// </summary>
    public static string Enlace(string ip) => $"http://{ip}:{Puerto}/?k={Clave}";
}
