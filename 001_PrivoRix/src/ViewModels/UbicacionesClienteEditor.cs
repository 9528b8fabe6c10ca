/*
 * Backs a customer's location editor: it holds the editable list of points of sale, mirrors them
 * as map pins, and saves them to the clientes_ubicaciones table. Map clicks, pin drags, typed
 * coordinates and address searches all end in AgregarEn or Mover, which set Modificado and
 * republish Pines. The _sincronizando flag is raised around programmatic writes so that they
 * neither count as edits nor re-enter OnCoordenadasChanged. The caller supplies DatosDireccion,
 * calls Cargar before editing, and calls GuardarEn to persist; entries removed in between are kept
 * in _quitadas until that save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class UbicacionesClienteEditor : ObservableObject
{
    /// <summary>
    /// Replaceable delegate that turns a query into a point, the matched text and a failure value;
    /// both search methods call it and read all three results.
    /// </summary>
    public static Func<string, Task<(GeoPunto? Punto, string HalladoEn, string Fallo)>> Geocodificador { get; set; } = GeoServicios.BuscarDireccion;
    public static readonly GeoPunto CentroPorOmision = new(-40.574, -73.132);
    /// <summary>
    /// Debounce wait in milliseconds before an as-you-type search is sent.
    /// </summary>
    public static int EsperaAlEscribirMs { get; set; } = 700;
    /// <summary>
    /// Minimum gap between geocoder calls, enforced through the static _ultimaConsulta, so it is
    /// shared by every editor instance.
    /// </summary>
    public static int IntervaloMinimoMs { get; set; } = 1100;
    public static bool BuscarAlEscribirActivo { get; set; } = true;
    private static DateTime _ultimaConsulta = DateTime.MinValue;

    [ObservableProperty] private UbicacionEditable _elegida;
    [ObservableProperty] private PinMapa _pinElegido;
    [ObservableProperty] private bool _avisoEsError;
    [ObservableProperty] private bool _buscando;
    [ObservableProperty] private bool _modificado;
    [ObservableProperty] private EncuadreMapa _encuadre;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TarjetaAbierta))] private UbicacionEditable _tarjeta;

    private bool _sincronizando;
    private CancellationTokenSource _ctsEscribir;
    private string _ultimaBuscada = "";

    /// <summary>
    /// Frames a zero-size box at the point, but never below the current Zoom: with Zoom 17,
    /// CentrarEn(p, 16) still uses 17.
    /// </summary>
    private void CentrarEn(GeoPunto p, int zoom = 16)
    { Encuadre = new EncuadreMapa(new GeoCaja(p.Lat, p.Lng, p.Lat, p.Lng), Math.Max(zoom, Zoom), 0.2); }

    public UbicacionesClienteEditor()
    {
        // HayUbicaciones, SinUbicaciones, Cantidad, TituloPestania and TextoAyudaMapa are computed
        // from Lista.Count, so any add, remove or move must re-raise them.
        Lista.CollectionChanged += (_, _) =>
        { OnPropertyChanged(nameof(HayUbicaciones)); OnPropertyChanged(nameof(SinUbicaciones));
          OnPropertyChanged(nameof(Cantidad)); OnPropertyChanged(nameof(TituloPestania)); OnPropertyChanged(nameof(TextoAyudaMapa)); };
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TextoAyudaMapa), nameof(TituloAgregarPin))] private bool _agregandoPin;

    public string TituloAgregarPin => AgregandoPin ? "Dejar de agregar pin" : "Agregar pin";

    public bool TarjetaAbierta => Tarjeta != null;

    /// <summary>Texto de guía que se muestra sobre el mapa.</summary>
    public string TextoAyudaMapa => AgregandoPin
        ? (EnTelefono ? "Toca el mapa donde va el nuevo pin" : "Haz clic en el mapa donde va el nuevo pin")
        : (Lista.Count == 0 ? (EnTelefono ? "Toca el mapa: pone el pin" : "Clic en el mapa: pone el pin")
                            : (EnTelefono ? "Toca un pin para ver su tarjeta · Arrástralo para moverlo"
                                          : "Pincha un pin para ver su tarjeta · Arrástralo para moverlo"));

    private static bool EnTelefono => Plataforma.EsTelefono;
    private static string TocaElMapa => EnTelefono ? "Toca el mapa" : "Haz clic en el mapa";

    /// <summary>Ubicaciones (puntos de venta) del cliente: la colección editable de la ficha.</summary>
    public ObservableCollection<UbicacionEditable> Lista { get; } = [];

    public ObservableCollection<PinMapa> Pines { get; } = [];
    [ObservableProperty] private string _coordenadas = "";
    [ObservableProperty] private string _errorCoordenadas = "";
    [ObservableProperty] private string _aviso = "";
    [ObservableProperty] private double _centroLat = CentroPorOmision.Lat;
    [ObservableProperty] private double _centroLng = CentroPorOmision.Lng;
    [ObservableProperty] private int _zoom = 12;
    [ObservableProperty] private string _color = "#1e90ff";

    public bool HayUbicaciones => Lista.Count > 0;
    public bool SinUbicaciones => Lista.Count == 0;
    public int Cantidad => Lista.Count;

    public string TituloPestania => Lista.Count > 0 ? $"Ubicación ({Lista.Count})" : "Ubicación";

    public string TextoBuscarCon
    {
        get
        {
            // Only the address and alias are shown; the comuna id is not part of this text.
            var (dir, alias, _) = DatosDireccion();
            var partes = new[] { dir.Trim(), alias.Trim() }.Where(s => s.Length > 0).ToList();
            return partes.Count > 0 ? "Busca: " + string.Join(", ", partes)
                                    : "Escribe la dirección o elige la comuna para buscarla.";
        }
    }

    /// <summary>La ficha entrega la dirección, el alias y la comuna que hay que buscar.</summary>
    public Func<(string Dir, string Alias, long ComunaId)> DatosDireccion { get; set; } = () => ("", "", 0);

    /// <summary>
    /// Must be called by the form whenever its address fields change, because TextoBuscarCon reads
    /// them through a delegate and cannot notify on its own.
    /// </summary>
    public void RefrescarTextoBuscar() => OnPropertyChanged(nameof(TextoBuscarCon));

    public void AlCambiarDireccion()
    {
        // With as-you-type search off, only literal coordinates in the address field are applied,
        // and nothing is sent to the geocoder.
        if (BuscarAlEscribirActivo) { _ = BuscarAlEscribir(); return; }
        var (dir, _, _) = DatosDireccion();
        CoordenadasDeDireccion(dir);
    }

    /// <summary>Busca la dirección mientras se escribe: espera a que se deje de escribir y respeta
    /// un intervalo mínimo entre consultas al buscador público.</summary>
    public async Task BuscarAlEscribir()
    {
        // Cancelling the previous token aborts that call's pending delays, and makes it discard a
        // late geocoder answer at the IsCancellationRequested check.
        _ctsEscribir?.Cancel();
        var cts = _ctsEscribir = new CancellationTokenSource();
        // Needed because the superseded call's finally no longer owns _ctsEscribir and will not
        // clear the flag itself.
        Buscando = false;                                                             // la búsqueda anterior ya no cuenta

        var (dir, alias, _) = DatosDireccion();
        dir = (dir ?? "").Trim();
        alias = (alias ?? "").Trim();
        // Clearing _ultimaBuscada lets the same text address be searched again after coordinates
        // were typed in between.
        if (CoordenadasDeDireccion(dir)) { _ultimaBuscada = ""; return; }             // ya eran coordenadas: hecho, sin red
        // Fewer than four characters is too little to query, and the previous pin is left as it
        // is.
        if (dir.Length < 4) return;

        // For example, address "Los Carrera 450" with an empty alias gives "Los Carrera 450,
        // Chile".
        var q = string.Join(", ", new[] { dir, alias, "Chile" }.Where(s => s.Length > 0));
        if (q == _ultimaBuscada) return;                                              // ya localizada: no se repite

        try
        {
            await Task.Delay(EsperaAlEscribirMs, cts.Token);                          // ¿sigue escribiendo? esto se CANCELA
            // Example: the last query was 300 ms before this call, so after the 700 ms debounce
            // 1000 ms have passed and falta is 100 ms more.
            var falta = TimeSpan.FromMilliseconds(IntervaloMinimoMs) - (DateTime.UtcNow - _ultimaConsulta);
            if (falta > TimeSpan.Zero) await Task.Delay(falta, cts.Token);
        }
        catch (TaskCanceledException) { return; }                                     // otra letra llegó: esta consulta sobra

        // Recorded before the request, so an identical query is not retried even if this one
        // fails.
        _ultimaBuscada = q;
        _ultimaConsulta = DateTime.UtcNow;

        Buscando = true;
        try
        {
            var (punto, halladoEn, fallo) = await Geocodificador(q);
            if (cts.IsCancellationRequested) return;   // otra letra llegó mientras el mapa respondía: el resultado ya viejo no se pinta
            // With no points yet, a found address creates the principal location; otherwise it
            // moves the first entry, whatever entry is currently selected.
            if (punto is { } p)
            {
                if (Lista.Count == 0) AgregarEn(p);
                else Mover(Lista[0], p);
                CentrarEn(p, 17);
                AvisoEsError = false;
                // The matched text is cut to 80 characters plus an ellipsis so the notice stays
                // short.
                Aviso = $"Ubicada en el mapa: {(halladoEn.Length > 80 ? halladoEn[..80] + "…" : halladoEn)}. Arrastra el pin si hace falta.";
            }
            else if (fallo is null)
            {
                AvisoEsError = false;
                Aviso = $"No se encontró «{dir}» en el mapa: marca el punto {(EnTelefono ? "tocándolo." : "con un clic.")}";
            }
        }
        catch { }
        finally
        {
            // Only the call that still owns the current token clears Buscando, so a newer search
            // keeps its spinner.
            if (ReferenceEquals(_ctsEscribir, cts)) Buscando = false;
        }
    }

    /// <summary>
    /// Clearing _ultimaBuscada lets the next keystroke query the same text again.
    /// </summary>
    public void CancelarBusquedaAlEscribir()
    { _ctsEscribir?.Cancel(); _ultimaBuscada = ""; }

    [RelayCommand]
    public async Task BuscarDireccion()
    {
        // Explicit search: unlike BuscarAlEscribir it neither waits for the debounce nor updates
        // _ultimaConsulta, and it reports every outcome in Aviso.
        var (dir, alias, _) = DatosDireccion();
        dir = (dir ?? "").Trim(); alias = (alias ?? "").Trim();
        AvisoEsError = false;
        AgregandoPin = false;

        // Unlike the automatic path, this acts on the selected entry through FijarPunto rather
        // than always on the first one.
        if (LeerCoordenadas(dir) is { } directo)   // ya eran coordenadas: pues nada más que ir
        { FijarPunto(directo); CentrarEn(directo, 17); Aviso = "La dirección ya eran coordenadas: pin ubicado."; return; }

        if (dir.Length == 0 && alias.Length == 0) { Aviso = "Escribe la dirección o elige la comuna para buscarla."; AvisoEsError = true; return; }
        var consulta = string.Join(", ", new[] { dir, alias, "Chile" }.Where(s => s.Length > 0));

        Buscando = true;
        Aviso = $"Buscando «{consulta}»…";
        try
        {
            var (punto, halladoEn, fallo) = await Geocodificador(consulta);

            if (punto is { } p)
            {
                FijarPunto(p);
                // An alias-only query (for example just the comuna) gets the wider zoom 14,
                // because the result is an area and not a street address.
                CentrarEn(p, dir.Length > 0 ? 17 : 14);
                Aviso = $"Encontrada: {(halladoEn.Length > 90 ? halladoEn[..90] + "…" : halladoEn)}. Revisa el pin y arrástralo si hace falta.";
            }
            else if (fallo is not null)
            { Aviso = $"No se pudo buscar (¿sin conexión?). {TocaElMapa} o escribe las coordenadas."; AvisoEsError = true; }
            else
            { Aviso = $"No se encontró esa dirección. {TocaElMapa} para marcarla."; AvisoEsError = true; }
        }
        finally { Buscando = false; }
    }

    /// <summary>Reemplaza las ubicaciones activas del cliente por las de la colección y da de baja las quitadas.
    /// Si no hubo cambios solo actualiza el color. Devuelve la coordenada de la principal, o null si no se tocó nada.</summary>
    public string GuardarEn(SqliteConnection cn, long clienteId, string colorEstado)
    {
        // An empty normalized color becomes DBNull so that COALESCE in the update keeps each row's
        // stored color.
        var color = PrivoRix.ViewModels.GeoClientesViewModel.NormalizarColor(colorEstado);
        object colorSql = color.Length > 0 ? color : DBNull.Value;

        // Without edits only the color is synced, touching active rows whose color differs; null
        // tells the caller the coordinates did not change.
        if (!Modificado)
        {
            if (color.Length > 0)
                Db.Execute(cn, "UPDATE clientes_ubicaciones SET color = $col, updated_at = datetime('now','localtime') " +
                                "WHERE cliente_id = $c AND estado = 1 AND IFNULL(color,'') <> $col",
                                ("$col", color), ("$c", clienteId));
            return null;
        }
        // Existing ids are reused by position in ascending order rather than matched to their
        // entries. Example: the list holds ids 7 and 3 plus a new point, so entry 0 is written to
        // row 3, entry 1 to row 7 and entry 2 is inserted.
        var ids = Lista.Where(u => u.Id.HasValue).Select(u => u.Id!.Value).OrderBy(x => x).ToList();
        for (int i = 0; i < Lista.Count; i++)
        {
            var u = Lista[i];
            // Blank aliases get a name by position: index 0 is "Principal", index 2 is "Sucursal
            // 3".
            var alias = u.Alias.Trim().Length > 0 ? u.Alias.Trim() : (i == 0 ? "Principal" : $"Sucursal {i + 1}");
            if (i < ids.Count)   // se reutiliza una fila existente
            {
                Db.Execute(cn, "UPDATE clientes_ubicaciones SET lat=$lat, lng=$lng, alias=$a, color=COALESCE($col,color), estado=1, " +
                                "updated_at=datetime('now','localtime') WHERE id=$id",
                    ("$lat", u.Lat), ("$lng", u.Lng), ("$a", alias), ("$col", colorSql), ("$id", ids[i]));
                // The entry takes the id of the row it was written to, which can differ from the
                // id it had before.
                u.Id = ids[i];
            }
            else               // ubicación nueva
            {
                Db.Execute(cn, "INSERT INTO clientes_ubicaciones (cliente_id, lat, lng, alias, color, estado) " +
                                "VALUES ($c, $lat, $lng, $a, $col, 1)",
                                ("$c", clienteId), ("$lat", u.Lat), ("$lng", u.Lng), ("$a", alias), ("$col", color.Length > 0 ? color : "#1e90ff"));
                // Stores the new row id so a later save updates this row instead of inserting
                // again.
                u.Id = Db.LastInsertId(cn);
            }
        }
        // Removed rows are soft-deleted with estado 0 and limited to this customer; Distinct
        // avoids repeated updates.
        foreach (var id in _quitadas.Distinct())
            Db.Execute(cn, "UPDATE clientes_ubicaciones SET estado = 0, updated_at = datetime('now','localtime') WHERE id = $id AND cliente_id = $c",
                ("$id", id), ("$c", clienteId));
        _quitadas.Clear();
        Modificado = false;
        // The principal's coordinates as text, in the same format that Formatear produces.
        return PrincipalTexto;
    }

    /// <summary>
    /// Invariant culture with up to seven decimals and at least one: -40.574 gives "-40.574" and 12
    /// gives "12.0".
    /// </summary>
    public static string Formatear(double lat, double lng) =>
        lat.ToString("0.0######", CultureInfo.InvariantCulture) + "," + lng.ToString("0.0######", CultureInfo.InvariantCulture);

    /// <summary>Enlace al mapa para este punto, centrado en él y con el pin.</summary>
    public static string EnlaceMapa(double lat, double lng, string etiqueta = null)
    {
        // When there is no label, the coordinate text itself is escaped and used as the query.
        var ll = Formatear(lat, lng);
        var texto = (etiqueta ?? "").Trim();
        return "https://maps.apple.com/?ll=" + ll + "&q=" + Uri.EscapeDataString(texto.Length > 0 ? texto : ll);
    }

    public string PrincipalTexto => Lista.Count > 0 ? Formatear(Lista[0].Lat, Lista[0].Lng) : "";

    public static GeoPunto? LeerCoordenadas(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        // Brackets, spaces and semicolons are normalised first, so "(-40.57; -73.13)" reaches the
        // parser as "-40.57,-73.13".
        return GeoMat.LeerCoordenadas(texto.Trim().Trim('(', ')', '[', ']').Replace(" ", "").Replace(";", ","));
    }

    /// <summary>
    /// Database ids of entries removed since the last load or save, waiting to be soft-deleted by
    /// GuardarEn.
    /// </summary>
    private readonly List<long> _quitadas = [];

    public void Limpiar(string color = null)
    {
        // Raised so that clearing Coordenadas does not run OnCoordenadasChanged.
        _sincronizando = true;
        Lista.Clear();
        _quitadas.Clear();
        Pines.Clear();
        Elegida = null;
        PinElegido = null;
        Tarjeta = null;
        AgregandoPin = false;
        Coordenadas = "";
        _sincronizando = false;
        ErrorCoordenadas = "";
        Aviso = "";
        Buscando = false;
        FijarColor(color);
        // Reset after FijarColor and the clears, so a freshly cleared editor reports no pending
        // edits.
        Modificado = false;
        CentrarEnZona(0);
    }

    public void Cargar(long clienteId, string ubicacionMapas, string color, long comunaId = 0)
    {
        // Loads the customer's active, non-deleted rows in id order, so the lowest id becomes the
        // principal.
        Limpiar(color);
        using (var cn = Db.Open())
            foreach (var r in Db.Query(cn, "SELECT id, lat, lng, alias FROM clientes_ubicaciones " +
                                              "WHERE cliente_id = $c AND estado = 1 AND borrado = 0 ORDER BY id", ("$c", clienteId)))
            {
                var u = Nueva(Convert.ToDouble(r["lat"], CultureInfo.InvariantCulture), Convert.ToDouble(r["lng"], CultureInfo.InvariantCulture), r["alias"] as string ?? "");
                u.Id = Convert.ToInt64(r["id"], CultureInfo.InvariantCulture);
                Lista.Add(u);
            }
        // If no rows exist, a coordinate stored in ubicacionMapas is used as an unsaved principal
        // without an id; GuardarEn would insert it.
        if (Lista.Count == 0 && GeoMat.LeerCoordenadas(ubicacionMapas) is { } ex)
            Lista.Add(Nueva(ex.Lat, ex.Lng, "Principal"));

        // Renumber before selecting so EsPrincipal and Pines are already correct when Elegir runs.
        Renumerar();
        Elegir(Lista.FirstOrDefault());
        // Loading is not an edit, so the fallback principal is only saved once the user changes
        // something.
        Modificado = false;
        if (Lista.Count > 0) EncuadrarTodas();        // hay sucursales (o la coordenada de siempre): verlas todas
        else CentrarEnZona(comunaId);                 // cliente nuevo todavía: la zona del cliente
    }

    private UbicacionEditable Nueva(double lat, double lng, string alias)
    {
        // The callback marks the editor modified whenever the entry reports a change, except while
        // _sincronizando is raised.
        var u = new UbicacionEditable(() => { if (!_sincronizando) Modificado = true; }) { Lat = lat, Lng = lng };
        // Setting the initial alias must not count as a user edit.
        _sincronizando = true;
        u.Alias = alias;
        _sincronizando = false;
        u.Pin = new PinMapa { Tipo = TipoPin.Cliente, Lat = lat, Lng = lng, Color = Color, Titulo = alias, Datos = u };
        return u;
    }

    public void FijarColor(string color)
    {
        var normalizado = GeoClientesViewModel.NormalizarColor(color);
        Color = normalizado.Length > 0 ? normalizado : "#1e90ff";
        // Pins are recolored and then republished so the map picks up the new color.
        foreach (var u in Lista) u.Pin.Color = Color;
        PublicarPines();
    }

    /// <summary>Centra el mapa en la zona de la comuna (mediana de sus ubicaciones); si está dispersa,
    /// en la de todos los clientes; si tampoco, en el centro por omisión.</summary>
    public void CentrarEnZona(long comunaId)
    {
        (GeoPunto Centro, double Diagonal)? zona = null;
        // Becomes true only when the comuna's points fit within a diagonal of 1.5, which selects
        // zoom 14 instead of 12.
        bool cercana = false;
        try
        {
            using var cn = Db.Open();
            if (comunaId > 0)
                zona = Zona(cn, "SELECT cu.lat, cu.lng FROM clientes_ubicaciones cu JOIN clientes c ON c.id = cu.cliente_id " +
                                "WHERE cu.estado = 1 AND cu.borrado = 0 AND c.comuna_id = $x", comunaId);
            cercana = zona is { } z && z.Diagonal <= 1.5;
            if (!cercana)
            {
                // The always-true $x = $x condition lets the same Zona helper, which always binds
                // $x, scan every active location.
                var todas = Zona(cn, "SELECT lat, lng FROM clientes_ubicaciones WHERE estado = 1 AND borrado = 0 AND $x = $x", 0);
                // Locations spread more widely than a diagonal of 3 are ignored, and the default
                // center is used instead.
                zona = todas is { } t && t.Diagonal <= 3 ? todas : null;
            }
        }
        catch { zona = null; cercana = false; }
        var c = zona is { } hallada ? hallada.Centro : CentroPorOmision;
        Encuadre = new EncuadreMapa(new GeoCaja(c.Lat, c.Lng, c.Lat, c.Lng), cercana ? 14 : 12, 0.2);
    }

    private static (GeoPunto Centro, double Diagonal)? Zona(SqliteConnection cn, string sql, long x)
    {
        var puntos = Db.Query(cn, sql, ("$x", x))
            .Select(r => new GeoPunto(Convert.ToDouble(r["lat"], CultureInfo.InvariantCulture), Convert.ToDouble(r["lng"], CultureInfo.InvariantCulture)))
            .Where(p => p.Lat != 0 || p.Lng != 0)
            .ToList();
        if (puntos.Count == 0) return null;
        // The element at index Count / 2 of each sorted axis gives a per-axis median, the upper
        // one for even counts: latitudes -41, -40.6, -40.5, -40.4 give -40.5.
        double lat = puntos.Select(p => p.Lat).OrderBy(v => v).ElementAt(puntos.Count / 2);
        double lng = puntos.Select(p => p.Lng).OrderBy(v => v).ElementAt(puntos.Count / 2);
        // Points more than one degree from the median are left out of the extent so that outliers
        // do not inflate the diagonal; if none are near, all points are used.
        var cerca = puntos.Where(p => Math.Abs(p.Lat - lat) < 1 && Math.Abs(p.Lng - lng) < 1).ToList();
        return (new GeoPunto(lat, lng), GeoCaja.De(cerca.Count > 0 ? cerca : puntos).Value.Diagonal);
    }

    private void EncuadrarTodas()
    {
        // Does nothing when Lista yields no box.
        if (GeoCaja.De(Lista.Select(u => new GeoPunto(u.Lat, u.Lng))) is not { } c) return;
        // Un margen del 30% a cada lado y zoom máximo 16.
        Encuadre = new EncuadreMapa(c, 16, 0.3);
    }

    private void Renumerar()
    {
        // Position 0 is the principal by definition, so every reorder or removal has to renumber.
        for (int i = 0; i < Lista.Count; i++) Lista[i].EsPrincipal = i == 0;
        PublicarPines();
    }

    private void PublicarPines()
    {
        // Pines is rebuilt from Lista, so its order and contents always follow the list.
        Pines.Clear();
        foreach (var u in Lista) Pines.Add(u.Pin);
    }

    public void Elegir(UbicacionEditable u)
    {
        // Keeps each entry's own Elegida flag consistent with the single selection.
        foreach (var x in Lista) x.Elegida = ReferenceEquals(x, u);
        Elegida = u;
        PinElegido = u?.Pin;
        _sincronizando = true;          // poner el texto que ya tenían NO debe contar como un cambio
        Coordenadas = u?.CoordTexto ?? "";
        _sincronizando = false;
        ErrorCoordenadas = "";
    }

    private void Mover(UbicacionEditable u, GeoPunto p)
    {
        // The entry and its pin are kept in step by hand.
        u.Lat = p.Lat; u.Lng = p.Lng;
        u.Pin.Lat = p.Lat; u.Pin.Lng = p.Lng;
        Modificado = true;
        // The coordinate text box tracks only the selected entry, and it is rewritten under
        // _sincronizando to avoid a feedback loop.
        if (ReferenceEquals(u, Elegida))
        {
            _sincronizando = true;
            Coordenadas = u.CoordTexto;
            _sincronizando = false;
            ErrorCoordenadas = "";
        }
        PublicarPines();
    }

    /// <summary>Fija la ubicación elegida en un punto concreto (búsqueda de dirección o tap en el mapa).
    /// Si el cliente no tiene ninguna, crea la primera.</summary>
    public void FijarPunto(GeoPunto p)
    {
        // Without a selection a new point is created, so the first one becomes the principal.
        if (Elegida is null) AgregarEn(p);
        else Mover(Elegida, p);
        Aviso = "";
    }

    public void ClicEnMapa(GeoPunto p, PinMapa pinTocado)
    {
        // A tap on one of this editor's pins toggles that pin's card, and nothing moves.
        if (pinTocado?.Datos is UbicacionEditable tocada && Lista.Contains(tocada))
        {
            if (ReferenceEquals(Tarjeta, tocada)) CerrarTarjeta();
            else AbrirTarjeta(tocada);
            return;
        }

        // In add mode the tap creates a point, leaves add mode and opens the new point's card.
        if (AgregandoPin)
        {
            AgregarEn(p);
            AgregandoPin = false;
            Tarjeta = Elegida;
            Aviso = "";
            return;
        }
        // Tarjeta abierta y toque fuera de pin: solo cierra
        if (Lista.Count > 0 && Tarjeta is not null)
        { CerrarTarjeta(); return; }
        // Otherwise the tap moves the selected entry, or creates the first one.
        FijarPunto(p);
    }

    public void AbrirTarjeta(UbicacionEditable u)
    {
        // A null entry or one not in this list just closes the card.
        if (u is null || !Lista.Contains(u)) { Tarjeta = null; return; }
        if (!ReferenceEquals(u, Elegida)) Elegir(u);
        Tarjeta = u;
    }

    [RelayCommand] public void CerrarTarjeta() => Tarjeta = null;

    [RelayCommand]
    public void QuitarDeTarjeta()
    {
        // Quitar also closes the card when it belongs to this entry; Tarjeta is cleared anyway for
        // the case where nothing was removed.
        if (Tarjeta is { } tq) Quitar(tq);
        Tarjeta = null;
    }

    [RelayCommand] public void PrincipalDeTarjeta() { if (Tarjeta is { } tp) HacerPrincipal(tp); }

    /// <summary>Si la dirección son coordenadas, pone ahí la primera ubicación y centra el mapa.
    /// Devuelve si la dirección eran coordenadas.</summary>
    public bool CoordenadasDeDireccion(string direccion)
    {
        // Returns false for anything that is not a coordinate pair, so callers fall back to an
        // address search.
        if (LeerCoordenadas(direccion) is not { } leida) return false;
        if (Lista.Count == 0) AgregarEn(leida);
        else if (Math.Abs(Lista[0].Lat - leida.Lat) > 1e-9 || Math.Abs(Lista[0].Lng - leida.Lng) > 1e-9) Mover(Lista[0], leida);
        else return true;
        CentrarEn(leida, 16);
        return true;
    }

    public void PinSoltado(PinMapa pin, GeoPunto destino)
    {
        // Ignores drops of pins that do not belong to this editor's list.
        if (pin.Datos is not UbicacionEditable u || !Lista.Contains(u)) return;
        if (!ReferenceEquals(u, Elegida)) Elegir(u);
        if (Tarjeta is not null && !ReferenceEquals(Tarjeta, u)) Tarjeta = null;   // arrastró otro: se cierra la tarjeta abierta
        Mover(u, destino);
    }

    /// <summary>
    /// With elegirTexto false the selection changes without Elegir rewriting Coordenadas, which is
    /// the text the user is typing.
    /// </summary>
    private void AgregarEn(GeoPunto p, bool elegirTexto = true)
    {
        // Default names go by count: adding to a list of two gives "Sucursal 3".
        var alias = Lista.Count == 0 ? "Principal" : $"Sucursal {Lista.Count + 1}";
        var u = Nueva(p.Lat, p.Lng, alias);
        Lista.Add(u); Renumerar();
        if (elegirTexto) Elegir(u);
        else { foreach (var x in Lista) x.Elegida = ReferenceEquals(x, u); Elegida = u; PinElegido = u.Pin; }
        Modificado = true; // un punto nuevo es un cambio aunque no lo hayan movido
    }

    [RelayCommand]public void Agregar()
    {
        // Toggles add mode; the next map tap is handled by ClicEnMapa.
        AgregandoPin = !AgregandoPin;
        Tarjeta = null;
        AvisoEsError = false;
        Aviso = AgregandoPin ? TocaElMapa + " donde va el nuevo pin." : "";
    }

    public void Quitar(UbicacionEditable u)
    {
        int i = Lista.IndexOf(u);
        if (i < 0) return;
        // Only saved entries need a soft delete; unsaved ones simply disappear.
        if (u.Id is { } id) _quitadas.Add(id);
        if (ReferenceEquals(Tarjeta, u)) Tarjeta = null;
        Lista.RemoveAt(i); Renumerar();
        // The selection moves to the entry that took the removed index, or to the new last one:
        // removing index 2 of 3 selects index 1.
        Elegir(Lista.Count == 0 ? null : Lista[Math.Min(i, Lista.Count - 1)]);
        Modificado = true;
    }

    public void HacerPrincipal(UbicacionEditable u)
    {
        int i = Lista.IndexOf(u);
        // A result of -1 (not in the list) or 0 (already principal) leaves everything unchanged.
        if (i <= 0) return;
        Lista.Move(i, 0); Renumerar(); Elegir(u); Modificado = true;
    }

    /// <summary>
    /// Runs on every change to Coordenadas; _sincronizando filters out programmatic writes so only
    /// user typing moves a pin.
    /// </summary>
    partial void OnCoordenadasChanged(string value)
    {
        if (_sincronizando) return;
        // An empty box clears the error and leaves the point where it is.
        if (string.IsNullOrWhiteSpace(value)) { ErrorCoordenadas = ""; return; }
        if (LeerCoordenadas(value) is not { } p)
        { ErrorCoordenadas = "Formato: -40.5741,-73.1320 (latitud, longitud con punto decimal)."; return; }
        ErrorCoordenadas = "";
        // Typing coordinates with nothing selected creates the first point without overwriting the
        // text being typed.
        if (Elegida is null) AgregarEn(p, false);
        else Mover(Elegida, p);
        CentrarEn(p, 16);
    }
}
