using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Controls;

/// <summary>Caché de teselas del mapa. Memoria (LRU de 350) + disco + descarga en segundo plano.</summary>
public static class CacheTeselas
{
    /// <summary>
    /// The memory tier holds at most 350 bitmaps, and no more than 4 downloads run at once, because
    /// they share the semaphore below.
    /// </summary>
    private const int MaxMemoria = 350,
                      MaxSimultaneas = 4;
    /// <summary>
    /// A disk copy newer than 30 days is used without touching the network. After a failure, the
    /// same tile is not asked for again for 30 seconds.
    /// </summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromDays(30),
                                     EsperaTrasFallo = TimeSpan.FromSeconds(30);

    private static readonly HttpClient Http = CrearHttp();
    private static readonly SemaphoreSlim Cupo = new(MaxSimultaneas);
    private static readonly object Llave = new();
    /// <summary>
    /// Memoria and Orden form the LRU together and must change together under Llave. The head of
    /// Orden is the most recently used tile and the tail is evicted first.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Clave, Bitmap Tesela)>> Memoria = new();
    private static readonly LinkedList<(string Clave, Bitmap Tesela)> Orden = new();
    /// <summary>
    /// These are keys with a fetch already started, so repeated Obtener calls for the same tile
    /// start only one Traer.
    /// </summary>
    private static readonly HashSet<string> EnCamino = new();
    private static readonly Dictionary<string, DateTime> Fallidas = new();
    private static int _fallosSeguidos;

    /// <summary>Carpeta donde se guardan las teselas. Cuando se fija, el caché apunta allí en vez de a la
    /// carpeta de datos de la app. <c>null</c> = carpeta de datos de la app.</summary>
    public static string? CarpetaForzada { get; set; }

    /// <summary>Hubo al menos una tesela más en caché. Quien esté mostrando el mapa debe re-dibujarse.</summary>
    public static event Action? TeselaLista;

    /// <summary>Tres o más descargas seguidas fallaron.</summary>
    public static bool SinConexion => Volatile.Read(ref _fallosSeguidos) >= 3;

    /// <summary>
    /// Without a forced folder, tiles go in a "teselas" folder beside the database file.
    /// </summary>
    public static string Carpeta => CarpetaForzada ?? Path.Combine(Path.GetDirectoryName(Data.Db.DbPath)!, "teselas");

    private static HttpClient CrearHttp()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("PrivoRix/" + Services.Licencia.VersionApp() + " (+https://tienda.example)");
        return h;
    }

    /// <summary>La capa que de verdad se pide: el callejero de calles se sirve con OpenStreetMap.</summary>
    public static CapaMapa Efectiva(CapaMapa capa) => capa switch
    {
        CapaMapa.Calles => CapaMapa.OpenStreetMap,
        _ => capa,
    };

    /// <summary>
    /// The switch runs on the effective layer, so the layer that reaches it is never Calles.
    /// </summary>
    public static int ZoomMaximo(CapaMapa capa) => Efectiva(capa) switch
    {
        CapaMapa.Calles => 20,
        CapaMapa.Topografia => 17,
        _ => 19,
    };

    /// <summary>Atribución obligatoria de cada capa.</summary>
    public static string Atribucion(CapaMapa capa) => Efectiva(capa) switch
    {
        CapaMapa.CartoVoyager => "© OpenStreetMap © CARTO",
        CapaMapa.Topografia => "© OpenStreetMap, SRTM | © OpenTopoMap",
        CapaMapa.Satelite => "© Esri, Maxar, Earthstar Geographics",
        _ => "© OpenStreetMap",
    };

    public static string Url(CapaMapa capa, int z, int x, int y)
    {
        // The subdomain is spread by (x + y) so that neighbouring tiles go to different hosts. For
        // example, x=5, y=6 gives 11 % 4 = 3, which is 'd', and 11 % 3 = 2, which is 'c'.
        char sub = "abcd"[(x + y) % 4];
        char sub3 = "abc"[(x + y) % 3];
        return Efectiva(capa) switch
        {
            CapaMapa.CartoVoyager => $"https://{sub}.basemaps.cartocdn.com/rastertiles/voyager/{z}/{x}/{y}.png",
            CapaMapa.Topografia => $"https://{sub3}.tile.opentopomap.org/{z}/{x}/{y}.png",
            // ArcGIS pone fila/columna al revés de OSM.
            CapaMapa.Satelite => $"https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}",
            _ => $"https://tile.openstreetmap.org/{z}/{x}/{y}.png",
        };
    }

    /// <summary>
    /// The path is split by layer, zoom and column, for example
    /// Carpeta/OpenStreetMap/12/2044/1360.png. Calles and OpenStreetMap share the same files.
    /// </summary>
    public static string RutaDisco(CapaMapa capa, int z, int x, int y)
        => Path.Combine(Carpeta, Efectiva(capa).ToString(), z.ToString(), x.ToString(), y + ".png");

    /// <summary>
    /// The key uses the effective layer, so Calles and OpenStreetMap hit the same memory entry.
    /// </summary>
    private static string Clave(CapaMapa capa, int z, int x, int y) => $"{Efectiva(capa)}/{z}/{x}/{y}";

    /// <summary>La tesela si está en memoria; si no, <c>null</c> y se busca sola. No bloquea.</summary>
    public static Bitmap? Obtener(CapaMapa capa, int z, int x, int y)
    {
        var clave = Clave(capa, z, x, y);
        lock (Llave)
        {
            if (Memoria.TryGetValue(clave, out var nodo))
            {
                // A hit moves the node to the front so that it is evicted last.
                Orden.Remove(nodo);
                Orden.AddFirst(nodo);
                return nodo.Value.Tesela;
            }
            // This returns null while the tile is already on its way or in its 30-second back-off
            // after a failure. The caller repaints when TeselaLista fires.
            if (EnCamino.Contains(clave)) return null;
            if (Fallidas.TryGetValue(clave, out var cuando) && DateTime.UtcNow - cuando < EsperaTrasFallo)
                return null;
            // The key is marked while still under the lock, so two threads cannot both start the
            // same fetch. Traer must always remove it again.
            EnCamino.Add(clave);
        }
        _ = Task.Run(() => Traer(capa, z, x, y, clave));
        return null;
    }

    /// <summary>Trae una tesela de disco o de internet y la deja en memoria. Avisa cuando hay algo nuevo
    /// para que quien pinta vuelva a pintar.</summary>
    public static async Task<bool> Traer(CapaMapa capa, int z, int x, int y, string? clave = null)
    {
        clave ??= Clave(capa, z, x, y);
        var ruta = RutaDisco(capa, z, x, y);
        try
        {
            byte[]? bytes = null;
            var enDisco = File.Exists(ruta);
            // A stale disk file is not read here, but enDisco remembers it as a fallback if the
            // download fails.
            if (enDisco && DateTime.UtcNow - File.GetLastWriteTimeUtc(ruta) < Vigencia)
                bytes = await File.ReadAllBytesAsync(ruta).ConfigureAwait(false);

            if (bytes is null)
            {
                // This waits for a slot, so that no more than 4 requests are open at once. Every
                // path releases it in finally.
                await Cupo.WaitAsync().ConfigureAwait(false);
                try
                {
                    using var resp = await Http.GetAsync(Url(capa, z, x, y)).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode)
                    {
                        bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        // Any success resets the counter that drives SinConexion.
                        Interlocked.Exchange(ref _fallosSeguidos, 0);
                        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                        // The file is written to a temporary name and then moved into place, so a
                        // reader never sees a half-written .png.
                        var tmp = ruta + ".tmp";
                        await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
                        File.Move(tmp, ruta, overwrite: true);
                    }
                }
                // con la vieja en disco, vale mejor eso viejo que ninguna; sin ella, sí falló
                catch (Exception) when (enDisco)
                {
                    Interlocked.Increment(ref _fallosSeguidos);
                } // sin red: se queda con lo que hay
                catch (Exception)
                {
                    Interlocked.Increment(ref _fallosSeguidos);
                } // sin red ni vieja: se queda sin esta tesela
                finally { Cupo.Release(); }

                // When the network failed, the stale disk copy is used rather than showing
                // nothing.
                if (bytes is null && enDisco)
                    bytes = await File.ReadAllBytesAsync(ruta).ConfigureAwait(false);
            }
            // No bytes means the tile is marked as failed and EnCamino is cleared. Avisar still
            // fires so the view can stop waiting.
            if (bytes is null || bytes.Length == 0)
            {
                lock (Llave) { EnCamino.Remove(clave); Fallidas[clave] = DateTime.UtcNow; }
                Avisar();
                return false;
            }

            using var ms = new MemoryStream(bytes);
            // An undecodable file throws here, which goes to the outer catch. That catch deletes
            // the disk file and marks the tile as failed.
            var bmp = new Bitmap(ms);
            lock (Llave)
            {
                EnCamino.Remove(clave);
                Fallidas.Remove(clave);
                var nodo = Orden.AddFirst((clave, bmp));
                Memoria[clave] = nodo;
                // This evicts from the tail until the count is back to 350. Evicted bitmaps are
                // only dropped from the cache, not disposed, because a view may still be drawing
                // one.
                while (Orden.Count > MaxMemoria)
                {
                    var quitar = Orden.Last!;
                    Orden.RemoveLast();
                    Memoria.Remove(quitar.Value.Clave);
                }
            }
            Avisar();
            return true;
        }
        catch
        {
            // archivo de disco dañado: se borra para que la próxima vez se baje de nuevo
            try { if (File.Exists(ruta)) File.Delete(ruta); } catch { }
            lock (Llave) { EnCamino.Remove(clave); Fallidas[clave] = DateTime.UtcNow; }
            Avisar();
            return false;
        }
    }

    private static void Avisar()
    {
        // The handler runs on the UI thread. A Post that fails, for example when there is no
        // dispatcher, is ignored.
        try { Dispatcher.UIThread.Post(() => TeselaLista?.Invoke()); } catch { }
    }

    /// <summary>Lo que haya en memoria para una tesela, sin bajar nada.</summary>
    public static Bitmap? SoloMemoria(CapaMapa capa, int z, int x, int y)
    {
        lock (Llave) return Memoria.TryGetValue(Clave(capa, z, x, y), out var nodo) ? nodo.Value.Tesela : null;
    }

    /// <summary>Si la tesela ya está en memoria (sin tocar disco ni red).</summary>
    public static bool EnMemoria(CapaMapa capa, int z, int x, int y)
    {
        lock (Llave) return Memoria.ContainsKey(Clave(capa, z, x, y));
    }

    /// <summary>Suelta lo que hay en memoria, para que la próxima demanda lo busque en disco:
    /// útil tras actualizar un archivo de la carpeta de teselas sin reiniciar.</summary>
    public static void VaciarMemoria()
    {
        // Fallidas is cleared too, so tiles that failed are tried again at once. EnCamino is left
        // alone so fetches in flight still finish.
        lock (Llave) { Memoria.Clear(); Orden.Clear(); Fallidas.Clear(); }
    }
}
