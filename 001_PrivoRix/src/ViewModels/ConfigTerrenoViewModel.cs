/*
 * Backs a field-work settings screen for works (obras) with their geofence and progress, workers
 * with photo and consent template, progress protocols with their items, and crews. Each operation
 * opens its own database connection through Db.Open and reads or writes through TerrenoService.
 * Each section follows one cycle: a Nuevo/Editar method fills the bound fields and raises a dialog
 * flag, and Guardar validates the text, saves, closes the dialog, rebuilds every list through
 * Cargar and reports through Aviso. The geofence text and the map coordinates update each other
 * through the shared _sincMapa guard. Deletions wait in a single pending confirmation action, and
 * CerrarLoDeArriba closes open dialogs one at a time in a fixed priority.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// TrabajadorRow y ObraTerrenoRow: las filas con los nombres que usa el XAML están en TerrenoViewModels.cs.

/// <summary>
/// Configuración → Terreno: obras (con su geocerca y su avance), trabajadores, protocolos y cuadrillas.
/// </summary>
public partial class ConfigTerrenoViewModel : ViewModelBase
{
    /// <summary>
    /// Tab indexes compared against Pestania; GuardarCuad switches to PestaniaCuadrillas, which is
    /// declared further down.
    /// </summary>
    public const int PestaniaObras = 0;
    public const int PestaniaTrabajadores = 1;
    public const int PestaniaProtocolos = 2;

    /// <summary>¿Puede editar? (permiso «terr_editar», aparte del de usar terreno).</summary>
    public bool PuedeEditar => Session.HasPerm("terr_editar");

    /// <summary>¿Ve el valor hora y los montos? (permiso «terr_costos», aparte de editar).</summary>
    public bool VerCostos => Session.HasPerm("terr_costos");
    /// <summary>
    /// Index of the selected tab; GuardarCuad changes it after a save.
    /// </summary>
    [ObservableProperty] private int _pestania;
    /// <summary>
    /// Status line text written only through Aviso, which sets EstadoEsError together with it.
    /// </summary>
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>
    /// These collections are cleared and refilled as a whole by Cargar; Items is refilled by
    /// CargarItems whenever the selected protocol changes.
    /// </summary>
    public ObservableCollection<ObraTerrenoRow> Obras { get; } = new();
    public ObservableCollection<TrabajadorRow> Trabajadores { get; } = new();
    public ObservableCollection<ProtocoloRow> Protocolos { get; } = new();
    public ObservableCollection<ItemProtocoloRow> Items { get; } = new();

    /// <summary>
    /// Loading starts in the constructor, so creating the view model already queries the database;
    /// load errors land in Estado instead of propagating.
    /// </summary>
    public ConfigTerrenoViewModel() => Cargar();

    /// <summary>
    /// ¿Falta crear el rol «Trabajador en terreno»? Solo se ofrece al administrador.
    /// </summary>
    public bool FaltaRolTrabajador =>
        Session.RoleId == 1 && !TerrenoService.ExisteRolTrabajador();

    /// <summary>
    /// Creates the role and shows either the error returned by the service or the success text.
    /// </summary>
    [RelayCommand]
    private void CrearRolTrabajador()
    {
        var err = TerrenoService.CrearRolTrabajador();
        // FaltaRolTrabajador is computed on each read, so the view only re-evaluates it after this
        // explicit notification.
        OnPropertyChanged(nameof(FaltaRolTrabajador));
        Aviso(err ?? "Rol «Trabajador en terreno» creado: solo ve «Mi jornada». Asígnalo a cada "
                     + "trabajador en Configuración → Usuarios.",
              err != null);
    }

    /// <summary>
    /// Sets the status text and its error flag together so a later success message clears an
    /// earlier error state.
    /// </summary>
    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    /// <summary>
    /// Rebuilds everything from one connection: crews, then works, then workers, then protocols.
    /// Any exception aborts the remaining steps and is shown as a status error.
    /// </summary>
    [RelayCommand]
    private void Cargar()
    {
        try
        {
            using var cn = Db.Open();
            CargarCuadrillas(cn);
            Obras.Clear();
            // The template is read only while it is still empty, so a reload after saving a work
            // or worker does not overwrite template text being edited; the assignment also builds
            // the preview through OnPlantillaChanged.
            if (Plantilla.Length == 0)
                Plantilla = TerrenoService.PlantillaConsentimiento(cn);
            // One AvanceObra call per work, so load cost grows with the number of works; only the
            // pct part of its result is kept.
            foreach (var o in TerrenoService.Obras(cn, false))
                Obras.Add(new ObraTerrenoRow { O = o, VerCostos = VerCostos,
                                               Avance = TerrenoService.AvanceObra(cn, o.Id).pct });
            Trabajadores.Clear();
            // The photo is fetched per worker only when ConFoto says one exists; otherwise Foto
            // stays null.
            foreach (var t in TerrenoService.Trabajadores(cn, false))
                Trabajadores.Add(new TrabajadorRow
                {
                    T = t,
                    VerCostos = VerCostos,
                    Foto = t.ConFoto ? TerrenoComun.Imagen(TerrenoService.FotoTrabajador(t.Id)) : null,
                });

            // The selected protocol id is taken before the list is cleared, so the selection
            // survives the reload; 0 when nothing was selected.
            var elegido = Protocolo?.P.Id ?? 0;
            Protocolos.Clear();
            foreach (var p in TerrenoService.Protocolos(cn))
                Protocolos.Add(new ProtocoloRow { P = p });
            // Falls back to the first protocol when the previous one is gone, or to null when the
            // list is empty.
            Protocolo = Protocolos.FirstOrDefault(p => p.P.Id == elegido) ?? Protocolos.FirstOrDefault();
            // Called explicitly because when Protocolo ends up null both before and after, its
            // change handler does not fire and Items would keep stale rows.
            CargarItems();
        }
        catch (Exception ex) { Aviso("Error al cargar: " + ex.Message, true); }
    }

    // ----------------------------------------------- obras y su geocerca

    [ObservableProperty] private bool _obraAbierta;
    /// <summary>
    /// Fields of the work dialog; each is overwritten by AbrirObra, so no value carries over
    /// between opens.
    /// </summary>
    [ObservableProperty] private string _obraTitulo = "";
    [ObservableProperty] private string _oCodigo = "";
    [ObservableProperty] private string _oNombre = "";
    [ObservableProperty] private ComboItem? _oCliente;
    [ObservableProperty] private string _oDireccion = "";
    [ObservableProperty] private string _oContacto = "";
    [ObservableProperty] private string _oContactoFono = "";
    [ObservableProperty] private string _oUbicacion = "";
    [ObservableProperty] private string _oUbicacionLeida = "";
    /// <summary>
    /// Radius as typed text; mirrored to ORadioM by OnORadioChanged and written back from it by
    /// OnORadioMChanged.
    /// </summary>
    [ObservableProperty] private string _oRadio = "150";
    [ObservableProperty] private string _oTorres = "";
    [ObservableProperty] private string _oPisos = "";
    [ObservableProperty] private ComboItem? _oProtocolo;
    [ObservableProperty] private string _oMonto = "";
    [ObservableProperty] private string _oError = "";
    /// <summary>
    /// Null while creating a new work; passed to GuardarObra to choose insert or update.
    /// </summary>
    private long? _obraId;
    /// <summary>
    /// Display choices; only the exact string "Terminada" counts as finished when saving.
    /// </summary>
    public List<string> EstadosObra { get; } = new() { "En ejecución", "Terminada" };
    [ObservableProperty] private string _oEstado = "En ejecución";
    public List<ComboItem> Clientes { get; private set; } = new();
    public List<ComboItem> ProtocolosCombo { get; private set; } = new();

    // --- El mapa

    [ObservableProperty] private EncuadreMapa? _oEncuadre;
    /// <summary>
    /// NaN in either coordinate means the work has no geofence, as OHayGeocerca checks.
    /// </summary>
    [ObservableProperty] private double _oLat = double.NaN;
    [ObservableProperty] private double _oLng = double.NaN;
    /// <summary>
    /// Radius in metres used by the map and for framing; AbrirObra starts it at 150 when the work
    /// has none.
    /// </summary>
    [ObservableProperty] private double _oRadioM = 150;
    [ObservableProperty] private CapaMapa _oCapa = CapaMapa.OpenStreetMap;
    /// <summary>
    /// Toggling this switches OCapa between satellite and street layers through OnOSateliteChanged.
    /// </summary>
    [ObservableProperty] private bool _oSatelite;
    [ObservableProperty] private string _oBuscar = "";
    [ObservableProperty] private string _oBuscarEstado = "";
    [ObservableProperty] private bool _oBuscando;

    /// <summary>¿Ya hay geocerca?</summary>
    public bool OHayGeocerca => !double.IsNaN(OLat) && !double.IsNaN(OLng);

    /// <summary>
    /// Computed from OLat and OLng, so every path that changes them must raise its change
    /// notification by hand.
    /// </summary>
    public string OAyudaMapa => OHayGeocerca
        ? "Arrastra el centro para moverla y el punto del borde para cambiar el radio."
        : "Haz clic en el mapa donde está la obra para poner la geocerca.";

    // Guarda de ida y vuelta: lo que el mapa cambia llena el texto, y lo que se escribe en el
    // texto mueve el mapa, y sin esto esos dos cambios pelearían entre sí.
    private bool _sincMapa;

    /// <summary>
    /// Any change of latitude or longitude, from the map or from code, rewrites the coordinate text
    /// unless the text itself started the change.
    /// </summary>
    partial void OnOLatChanged(double value)     => DelMapaAlTexto();
    partial void OnOLngChanged(double value)     => DelMapaAlTexto();

    /// <summary>Del texto de las coordenadas al mapa, y el aviso de lo que se leyó.</summary>
    partial void OnOUbicacionChanged(string value)
    {
        // The map part runs only for text written by the user; text written by DelMapaAlTexto
        // arrives with the guard set and skips it.
        if (!_sincMapa)
        {
            // Set while moving the map so that the OLat/OLng change handlers do not rewrite and
            // reformat what the user is typing.
            _sincMapa = true;
            (double lat, double lng)? punto = value.Trim().Length != 0
                ? TerrenoService.LeerUbicacion(value)
                : null;
            // Text that cannot be read clears the geofence rather than leaving the previous point
            // in place.
            OLat = punto?.lat ?? double.NaN;
            OLng = punto?.lng ?? double.NaN;
            _sincMapa = false;
            // Raised here as well because when the parsed point equals the current one the setters
            // raise nothing.
            OnPropertyChanged(nameof(OHayGeocerca));
            OnPropertyChanged(nameof(OAyudaMapa));
            // Only reframes while the dialog is visible; during AbrirObra the flag is still false
            // and AbrirObra frames the map itself.
            if (punto is { } p && ObraAbierta)
                Encuadrar(p.lat, p.lng, ORadioM);
        }

        // This part runs for every change, including map-driven ones, so the message under the
        // field always matches the current text.
        if (value.Trim().Length == 0)
        {
            OUbicacionLeida = "Sin ubicación: en esta obra no se podrá marcar la llegada desde el teléfono.";
            return;
        }
        (double lat, double lng)? leida = TerrenoService.LeerUbicacion(value);
        // Example: the text "-41.1258, -73.0604" is read and echoed with six decimals in the
        // InvComun.Cl format.
        OUbicacionLeida = leida is { } l
            ? "Ubicación leída: " + l.lat.ToString("0.000000", InvComun.Cl) + " ; "
              + l.lng.ToString("0.000000", InvComun.Cl)
            : "No se reconoce una ubicación. Pega las coordenadas (-41,1258 -73,0604) o el enlace del mapa.";
    }

    /// <summary>Del radio escrito al radio del mapa (entre 20 y 5000 metros).</summary>
    partial void OnORadioChanged(string value)
    {
        // Values that cannot be read or fall outside 20–5000 leave the map radius as it was,
        // though the text keeps what was typed; for example "10" keeps the old circle, and
        // GuardarObra later only checks that it is a number.
        if (_sincMapa || !InvComun.LeerNumero(value, out var r) || r < 20 || r > 5000) return;
        _sincMapa = true;
        ORadioM = r;
        _sincMapa = false;
    }

    /// <summary>Del radio del mapa al radio escrito.</summary>
    partial void OnORadioMChanged(double value)
    {
        // Skips when the radius change came from the text, so typing "15" on the way to "150" is
        // not reformatted under the cursor.
        if (_sincMapa) return;
        _sincMapa = true;
        // Dragging the border point on the map ends here and rewrites the text through
        // InvComun.N0.
        ORadio = InvComun.N0(value);
        _sincMapa = false;
    }

    /// <summary>
    /// Only the layer changes; the geofence and framing stay as they are.
    /// </summary>
    partial void OnOSateliteChanged(bool value) =>
        OCapa = value ? CapaMapa.Satelite : CapaMapa.OpenStreetMap;

    /// <summary>Del mapa al texto de las coordenadas.</summary>
    private void DelMapaAlTexto()
    {
        // Raised before the guard check so the help text refreshes for changes coming from either
        // side.
        OnPropertyChanged(nameof(OHayGeocerca));
        OnPropertyChanged(nameof(OAyudaMapa));
        if (_sincMapa) return;
        _sincMapa = true;
        // Written in invariant culture with a comma and space between values; for example -41.1258
        // and -73.0604 become "-41.125800, -73.060400". When the geofence is cleared the text
        // becomes empty and its message says the work has no location.
        var c = System.Globalization.CultureInfo.InvariantCulture;
        OUbicacion = OHayGeocerca
            ? OLat.ToString("0.000000", c) + ", " + OLng.ToString("0.000000", c)
            : "";
        _sincMapa = false;
    }

    /// <summary>Encuadra el mapa en la obra (lo que abarca la geocerca más los alrededores).</summary>
    private void Encuadrar(double lat, double lng, double radio, int zoom = 17)
    {
        // El radio en metros a grados: latitud igual en todas partes; la longitud, en cambio,
        // se acorta con la latitud.
        double latGr = Math.Max(radio, 60) / 111_320.0;
        // Example: radius 150 gives latGr = 150/111320 ≈ 0.00135; at latitude -41.13 the cosine is
        // about 0.753, so lngGr ≈ 0.00179. Radii under 60 are framed as 60, and the cosine floor
        // of 0.05 keeps lngGr at most 20 times latGr near the poles and avoids dividing by zero.
        double lngGr = latGr / Math.Max(Math.Cos(lat * Math.PI / 180), 0.05);
        // The box spans the framing distance on each side of the centre; a new EncuadreMapa
        // instance is assigned each time so the property raises even for the same place.
        OEncuadre = new EncuadreMapa(
            new GeoCaja(lat - latGr, lng - lngGr, lat + latGr, lng + lngGr), zoom, 0.45);
    }

    /// <summary>Quitar la geocerca: la obra queda sin poder marcar llegada.</summary>
    [RelayCommand]
    private void QuitarGeocerca()
    {
        // Setting NaN runs DelMapaAlTexto, which empties OUbicacion and leaves the no-location
        // message.
        OLat = double.NaN;
        OLng = double.NaN;
    }

    [RelayCommand]
    private void CentrarGeocerca()
    {
        // Does nothing when there is no geofence to frame.
        if (OHayGeocerca) Encuadrar(OLat, OLng, ORadioM);
    }

    /// <summary>Buscar el lugar por su dirección.</summary>
    [RelayCommand]
    private async Task BuscarEnMapa()
    {
        // The search box wins over the work's address; fewer than three characters after trimming
        // is rejected without a request.
        var consulta = OBuscar.Trim().Length > 0 ? OBuscar.Trim() : ODireccion.Trim();
        if (consulta.Length < 3)
        {
            OBuscarEstado = "Escribe una dirección o un lugar.";
            return;
        }
        // OBuscando stays true for the whole await and is reset in finally, including on errors
        // and early returns.
        OBuscando = true;
        OBuscarEstado = "Buscando…";
        try
        {
            // Returns the found point, a display name and an error text; a missing point means
            // nothing was found or the service failed.
            var (punto, nombre, err) = await GeoServicios.BuscarDireccion(consulta);
            if (punto is not { } p)
            {
                OBuscarEstado = err ?? "No se encontró esa dirección.";
                return;
            }
            // Si no hay geocerca todavía, la búsqueda la pone: para eso se busca.
            if (!OHayGeocerca) { OLat = p.Lat; OLng = p.Lng; }
            // Always reframes on the result, but an existing geofence is kept where it was; only
            // the view moves.
            Encuadrar(p.Lat, p.Lng, ORadioM);
            // The name returned by the service replaces the "Buscando…" status.
            OBuscarEstado = nombre;
        }
        catch (Exception ex) { OBuscarEstado = "No se pudo buscar: " + ex.Message; }
        finally { OBuscando = false; }
    }

    [RelayCommand]
    private void NuevaObra()
    {
        // Without permission only the status line explains why; no dialog opens.
        if (!PuedeEditar) { Aviso("Crear obras pide el permiso «Registrar y corregir (oficina)».", true); return; }
        AbrirObra(null);
    }

    /// <summary>
    /// Called from the rows in the view; it silently does nothing without edit permission.
    /// </summary>
    public void EditarObra(ObraTerrenoRow o) { if (PuedeEditar) AbrirObra(o.O); }

    private void AbrirObra(TerrenoService.ObraT? o)
    {
        // Client choices are re-read on each open, with the no-client entry first so it can serve
        // as the fallback.
        Clientes = InvComun.Tabla("SELECT id, razon_social AS nombre FROM clientes ORDER BY razon_social", "(Sin cliente)");
        OnPropertyChanged(nameof(Clientes));
        // Id 0 stands for no progress protocol and is the fallback when the work's protocol is not
        // in the list.
        var protocolos = new List<ComboItem> { new(0, "(Sin estado de avance)") };
        using (var cn = Db.Open())
        {
            // No se ofrecen los desactivados, salvo el que la obra ya usa: si no,
            // al editar la obra el combo mostraría el primero de la lista y guardar cambiaría
            // en silencio el protocolo de la obra.
            protocolos.AddRange(TerrenoService.Protocolos(cn)
                .Where(p => p.Activo || p.Id == o?.ProtocoloId)
                .Select(p => new ComboItem(p.Id, p.Nombre)));
            // New works get a code from ObrasService for today's date; existing works keep theirs.
            OCodigo = o?.Codigo ?? ObrasService.NuevoCodigo(cn, DateTime.Today);
            // El cliente viene de la tabla de obras.
            var cli = o == null ? 0 : Db.Scalar<long>(
                cn, "SELECT IFNULL(cliente_id,0) FROM obras WHERE id = $i", ("$i", o.Id));
            // Falls back to the first entry, the no-client one, when the stored client is not in
            // the list.
            OCliente = Clientes.FirstOrDefault(c => c.Id == cli) ?? Clientes[0];
        }
        // ProtocolosCombo is a plain list, so the view needs the explicit notification after it is
        // replaced.
        ProtocolosCombo = protocolos;
        OnPropertyChanged(nameof(ProtocolosCombo));

        // Remembered for GuardarObra; null means the next save creates a work.
        _obraId = o?.Id;
        ObraTitulo = o == null ? "Nueva obra" : "Obra " + o.Codigo;
        ONombre = o?.Nombre ?? "";
        ODireccion = o?.Direccion ?? "";
        OContacto = o?.Contacto ?? "";
        OContactoFono = o?.ContactoFono ?? "";
        // Un valor distinto antes, para que el aviso de la ubicación se rehaga aunque el texto no cambie.
        OUbicacion = "x";
        // The intermediate "x" cannot be read, so it briefly clears OLat/OLng; this assignment
        // then sets the real point, or leaves the geofence empty for works without one.
        OUbicacion = (o != null && o.TieneGeocerca)
            ? o.Latitud!.Value.ToString("0.000000", CultureInfo.InvariantCulture) + ", " +
              o.Longitud!.Value.ToString("0.000000", CultureInfo.InvariantCulture)
            : "";
        // Setting the text also updates ORadioM through OnORadioChanged when it is within 20–5000.
        ORadio = InvComun.N0(o?.RadioM ?? 150);
        OTorres = o?.Torres ?? "";
        // Zero or negative pisos show as an empty field, which GuardarObra turns back into 0.
        OPisos = o is { Pisos: > 0 } ? o.Pisos.ToString() : "";
        // The protocol is matched by id; when nothing matches, the no-protocol entry at index 0 is
        // chosen.
        OProtocolo = protocolos.FirstOrDefault(p => p.Id == o?.ProtocoloId) ?? protocolos[0];
        // A zero contract amount shows as empty and is saved back as 0.
        OMonto = o is { MontoContrato: > 0 } ? InvComun.N0(o.MontoContrato) : "";
        OError = "";
        // Only the stored value "TERMINADA" shows as finished; any other value shows as in
        // progress and is saved that way.
        OEstado = o?.Estado == "TERMINADA" ? "Terminada" : "En ejecución";

        // El mapa arranca encuadrado en la obra, o en la última que tenga geocerca, o en Chiloé.
        OBuscar = "";
        OBuscarEstado = "";
        // Resetting to false also sets the layer back to streets through OnOSateliteChanged.
        OSatelite = false;
        // Null or non-positive radii start at 150; the change handler writes the same value back
        // into ORadio.
        ORadioM = o?.RadioM > 0 ? o.RadioM : 150;
        if (o != null && o.TieneGeocerca)
            Encuadrar(o.Latitud!.Value, o.Longitud!.Value, ORadioM);
        else
        {
            using var cn = Db.Open();
            // Uses the last work with a geofence in the order TerrenoService.Obras returns them.
            var otra = TerrenoService.Obras(cn, false).LastOrDefault(x => x.TieneGeocerca);
            // Around that work the box is ±0.05 degrees of latitude and ±0.07 of longitude at zoom
            // 13; without any such work the fixed regional box at zoom 10 is used.
            OEncuadre = otra != null
                ? new EncuadreMapa(
                    new GeoCaja(otra.Latitud!.Value - 0.05, otra.Longitud!.Value - 0.07,
                                otra.Latitud!.Value + 0.05, otra.Longitud!.Value + 0.07),
                    13, 0.10)
                : new EncuadreMapa(
                    new GeoCaja(-41.60, -73.40, -40.40, -72.60),
                    10, 0.10);
        }
        // Opened last, so the location handlers that ran during setup did not reframe the map.
        ObraAbierta = true;
    }

    [RelayCommand]
    private void CerrarObra() => ObraAbierta = false;

    [RelayCommand]
    private void GuardarObra()
    {
        (double lat, double lng)? ubic = null;
        // An empty location is allowed and saves a work without a geofence; text that cannot be
        // read stops the save.
        if (OUbicacion.Trim().Length > 0)
        {
            ubic = TerrenoService.LeerUbicacion(OUbicacion);
            if (ubic == null)
            {
                OError = "No se reconoce la ubicación: pega las coordenadas o el enlace del mapa.";
                return;
            }
        }
        // The radius is only checked to be a number here; its range is left to
        // TerrenoService.GuardarObra.
        if (!InvComun.LeerNumero(ORadio, out var radio))
        { OError = "El radio de la geocerca es un número (en metros)."; return; }

        int pisos = 0;
        // Zones must parse as an integer in the current culture; an empty field means 0.
        if (OPisos.Trim().Length > 0 && !int.TryParse(OPisos.Trim(), out pisos))
        { OError = "Las zonas son un número."; return; }
        double monto = 0;
        if (OMonto.Trim().Length > 0 && !InvComun.LeerNumero(OMonto, out monto))
        { OError = "El monto del contrato es un número."; return; }

        // Returns the id of the saved work, new or existing, which the state update below needs.
        var (id, err) = TerrenoService.GuardarObra(
            _obraId, OCodigo, ONombre, OCliente?.Id, ODireccion, ubic?.lat, ubic?.lng, radio,
            OTorres, pisos, OProtocolo?.Id, monto, OContacto, OContactoFono);
        if (err != null) { OError = err; return; }

        // The state is written in a second call, so if it fails the work is already saved while
        // the dialog stays open with the error.
        err = TerrenoService.FijarEstadoObra(id, OEstado == "Terminada");
        if (err != null) { OError = err; return; }

        // Closing before the reload keeps the dialog from showing refilled fields; Cargar
        // recomputes each work's progress.
        ObraAbierta = false;
        Cargar();
        Aviso("Obra guardada.", false);
    }

    // ----------------------------------------------------- trabajadores

    public List<ComboItem> Usuarios { get; private set; } = new();
    /// <summary>
    /// Cargo suggestions, re-read each time the worker dialog opens.
    /// </summary>
    public List<string> Cargos { get; private set; } = new();

    /// <summary>
    /// Fields of the worker dialog; AbrirTrabajador overwrites all of them.
    /// </summary>
    [ObservableProperty] private bool _trabAbierto;
    [ObservableProperty] private string _trabTitulo = "";
    [ObservableProperty] private string _tNombre = "";
    [ObservableProperty] private string _tRut = "";
    [ObservableProperty] private string _tCargo = "";
    /// <summary>
    /// Hourly value as text; without VerCostos whatever is here is replaced by the stored value on
    /// save.
    /// </summary>
    [ObservableProperty] private string _tValorHh = "";
    [ObservableProperty] private ComboItem? _tUsuario;
    [ObservableProperty] private bool _tActivo = true;
    [ObservableProperty] private string _tError = "";
    /// <summary>
    /// Null while creating a worker; also selects the stored hourly value when costs are hidden.
    /// </summary>
    private long? _trabId;
    /// <summary>
    /// Photo bytes pending save; with _tFotoCambio true and null bytes, GuardarTrab removes the
    /// stored photo.
    /// </summary>
    private byte[]? _tFotoBytes;
    /// <summary>
    /// Only when this is true does GuardarTrab write the photo, so opening and saving unchanged
    /// does not re-upload it.
    /// </summary>
    private bool _tFotoCambio;
    /// <summary>
    /// Bitmap shown in the dialog; THayFoto is notified with it for the view's bindings.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(THayFoto))] private Bitmap? _tFoto;
    public bool THayFoto => TFoto != null;
    /// <summary>
    /// Whether the worker marks through the geofence; saved separately through FijarUsaGeo.
    /// </summary>
    [ObservableProperty] private bool _tUsaGeo;
    /// <summary>Acuerdo del trabajador y plantilla vigente (solo se usa si marca geocerca).</summary>
    [ObservableProperty] private string _tAcuerdo = "";
    /// <summary>
    /// Consent template with the placeholders listed in PlantillaVariables; every change rebuilds
    /// PlantillaVista.
    /// </summary>
    [ObservableProperty] private string _plantilla = "";
    [ObservableProperty] private string _plantillaVista = "";
    [ObservableProperty] private string _plantillaEstado = "";
    /// <summary>
    /// The same placeholders that OnPlantillaChanged replaces; other braces in the text are left as
    /// written.
    /// </summary>
    public string PlantillaVariables =>
        "{empresa}  {rut_empresa}  {ciudad}  {fecha}  {trabajador}  {rut}  {cargo}";

    /// <summary>
    /// Re-reads the stored template; the assignment also rebuilds the preview.
    /// </summary>
    private void CargarPlantilla()
    {
        using var cn = Db.Open();
        Plantilla = TerrenoService.PlantillaConsentimiento(cn);
    }

    [RelayCommand]
    private void GuardarPlantilla()
    {
        // On success the status explains that workers who already accepted keep the text they
        // signed.
        var err = TerrenoService.GuardarPlantillaConsentimiento(Plantilla);
        PlantillaEstado = err ?? "Acuerdo guardado. Quien ya lo aceptó conserva el texto que "
                                 + "firmó; los nuevos firman este.";
    }

    [RelayCommand]
    private void RestaurarPlantilla()
    {
        // Only replaces the text being edited; nothing is stored until GuardarPlantilla runs.
        Plantilla = "ACUERDO DE USO DEL TELÉFONO PARA CONTROL INTERNO\n\n"
            + "En {ciudad}, a {fecha}, {empresa}, RUT {rut_empresa} (la «Empresa»), y "
            + "{trabajador}, RUT {rut}, {cargo} (el «Trabajador»), acuerdan lo siguiente:\n\n"
            + "1. Finalidad. El Trabajador usará la aplicación Gescom en un teléfono para "
            + "registrar su llegada, su salida y su colación en las obras, marcar las tareas "
            + "terminadas con sus observaciones y fotografías, y rendir gastos. La finalidad es "
            + "exclusivamente el control interno y la organización del trabajo de la Empresa.\n\n"
            + "2. Ubicación. La aplicación toma la ubicación del teléfono únicamente en el "
            + "instante en que el propio Trabajador hace una marcación. No existe seguimiento "
            + "continuo ni se registra su ubicación fuera de esos momentos, ni fuera de su "
            + "jornada.\n\n"
            + "3. Datos que se tratan. Nombre, RUT, cargo, fotografía de la marcación, fecha, "
            + "hora y ubicación de cada marcación, y lo que el Trabajador registre sobre su "
            + "trabajo. Solo acceden a ellos las personas autorizadas de la Empresa.\n\n"
            + "4. Derechos. De acuerdo con la Ley N° 19.628 sobre protección de la vida privada "
            + "y la Ley N° 21.719 de protección de datos personales, el Trabajador puede pedir "
            + "acceso, rectificación, supresión, oposición y portabilidad de sus datos, y puede "
            + "revocar este consentimiento en cualquier momento, sin que ello le signifique "
            + "perjuicio alguno. Revocado el consentimiento, sus marcaciones se anotarán por "
            + "otro medio.\n\n"
            + "5. Alcance. Este registro es una herramienta de control interno. No constituye ni "
            + "reemplaza el sistema de registro y control de asistencia regulado por la "
            + "Dirección del Trabajo, ni modifica el contrato de trabajo, la jornada pactada o "
            + "las remuneraciones.\n\n"
            + "6. Conservación. Los datos se conservan mientras dure la relación laboral y por "
            + "el plazo que la ley exija; después se eliminan o se vuelven anónimos.\n\n"
            + "El Trabajador declara haber leído este acuerdo y lo acepta libremente.";
        PlantillaEstado = "Se cargó el texto original de Gescom: guárdalo para dejarlo vigente.";
    }

    /// <summary>Muestra el acuerdo con los datos de un trabajador ya puestos.</summary>
    partial void OnPlantillaChanged(string value)
    {
        // Runs on every change of the text, so each edit opens a connection and re-reads the
        // company data; any failure shows the template without substitution.
        try
        {
            using var cn = Db.Open();
            // Takes the first worker the service returns, or a sample worker when there are none,
            // only to fill the preview.
            var t = TerrenoService.Trabajadores(cn, true).FirstOrDefault()
                    ?? new TerrenoService.Trabajador(0, "12.345.678-9", "Nombre del trabajador",
                           "Cargo", 0, null, "", true, false, false, null);
            // Company fields come from the config_empresa row with id 1, and missing values become
            // empty; {fecha} is today as dd-MM-yyyy.
            PlantillaVista = value
                .Replace("{empresa}", Db.Scalar<string>(cn,
                    "SELECT nombre FROM config_empresa WHERE id = 1") ?? "")
                .Replace("{rut_empresa}", Db.Scalar<string>(cn,
                    "SELECT rut FROM config_empresa WHERE id = 1") ?? "")
                .Replace("{ciudad}", Db.Scalar<string>(cn,
                    "SELECT ciudad_sii FROM config_empresa WHERE id = 1") ?? "")
                .Replace("{trabajador}", t.Nombre).Replace("{rut}", t.Rut)
                .Replace("{cargo}", t.Cargo).Replace("{fecha}", DateTime.Today.ToString("dd-MM-yyyy"));
        }
        catch { PlantillaVista = value; }
    }

    [RelayCommand]
    private void NuevoTrabajador()
    {
        // Without permission only the status line explains why; no dialog opens.
        if (!PuedeEditar) { Aviso("Crear trabajadores pide el permiso «Registrar y corregir (oficina)».", true); return; }
        AbrirTrabajador(null);
    }

    /// <summary>
    /// Called from the rows in the view; it silently does nothing without edit permission.
    /// </summary>
    public void EditarTrabajador(TrabajadorRow t) { if (PuedeEditar) AbrirTrabajador(t.T); }

    private void AbrirTrabajador(TerrenoService.Trabajador? t)
    {
        // The first entry is the no-user option and serves as the fallback for TUsuario.
        Usuarios = InvComun.Usuarios("(Sin usuario: no usa el teléfono)");
        OnPropertyChanged(nameof(Usuarios));
        _trabId = t?.Id;
        TrabTitulo = t == null ? "Nuevo trabajador" : t.Nombre;
        TNombre = t?.Nombre ?? "";
        TRut = t?.Rut ?? "";
        TCargo = t?.Cargo ?? "";
        // A zero hourly value shows as empty and is saved back as 0.
        TValorHh = t is { ValorHh: > 0 } ? InvComun.N0(t.ValorHh) : "";
        TUsuario = Usuarios.FirstOrDefault(u => u.Id == t?.UsuarioId) ?? Usuarios[0];
        TActivo = t?.Activo ?? true;
        TError = "";

        TUsaGeo = t?.UsaGeo ?? false;
        // Shows the acceptance date and time when there is one; without it, a warning only for
        // workers that use the geofence, and nothing for new workers.
        TAcuerdo = t == null ? ""
            : t.ConsentEn is { } f ? $"Aceptó el acuerdo de uso el {f:dd-MM-yyyy} a las {f:HH:mm}."
            : t.UsaGeo ? "Todavía no acepta el acuerdo de uso: no puede marcar hasta que lo "
                         + "acepte en su teléfono (o lo firme en papel)."
            : "";
        Cargos = TerrenoService.Cargos();
        OnPropertyChanged(nameof(Cargos));
        // La foto actual, si la tiene.
        _tFotoBytes = t is { ConFoto: true } ? TerrenoService.FotoTrabajador(t.Id) : null;
        // Resets the change flag so a photo change from a previous open does not leak into this
        // one.
        _tFotoCambio = false;
        TFoto = TerrenoComun.Imagen(_tFotoBytes);
        TrabAbierto = true;
    }

    /// <summary>
    /// Called with a file path chosen in the view; PrepararRetrato returns null for anything that
    /// is not an image, and the current photo is kept in that case.
    /// </summary>
    public void FijarFotoTrab(string ruta)
    {
        var foto = TerrenoComun.PrepararRetrato(ruta);
        if (foto == null) { TError = "Ese archivo no es una imagen."; return; }
        _tFotoBytes = foto;
        _tFotoCambio = true;
        TFoto = TerrenoComun.Imagen(foto);
    }

    [RelayCommand]
    private void QuitarFotoTrab()
    {
        // Marks the removal as a change so GuardarTrab clears the stored photo.
        _tFotoBytes = null;
        _tFotoCambio = true;
        TFoto = null;
    }

    [RelayCommand]
    private void CerrarTrab() => TrabAbierto = false;

    [RelayCommand]
    private void GuardarTrab()
    {
        // An empty field saves as 0; text that cannot be read stops the save.
        double vh = 0;
        if (TValorHh.Trim().Length > 0 && !InvComun.LeerNumero(TValorHh, out vh))
        { TError = "El valor de la hora es un número."; return; }
        // Sin el permiso «Ver costos» se conserva el valor hora ya guardado.
        if (!VerCostos && _trabId is { } tid)
            using (var cn = Db.Open())
                vh = Db.Scalar<double>(cn,
                    "SELECT valor_hh FROM terr_trabajadores WHERE id = $i", ("$i", tid));
        // Returns the worker id, needed for the photo and geofence writes that follow; a null
        // cargo is sent as empty text.
        var (id, err) = TerrenoService.GuardarTrabajador(
            _trabId, TRut, TNombre, TCargo ?? "", vh, TUsuario?.Id, TActivo);
        if (err != null) { TError = err; return; }
        // The photo is written after the worker is saved, so a photo error leaves the worker saved
        // with the dialog still open.
        if (_tFotoCambio && (err = TerrenoService.FijarFotoTrabajador(id, _tFotoBytes)) != null)
        { TError = err; return; }
        // Its result is not checked; the dialog closes regardless.
        TerrenoService.FijarUsaGeo(id, TUsaGeo);
        TrabAbierto = false;
        Cargar();
        Aviso("Trabajador guardado.", false);
    }

    // ------------------------------------------------------- protocolos

    [ObservableProperty] private ProtocoloRow? _protocolo;
    /// <summary>
    /// Fields of the protocol dialog; NuevoProtocolo and EditarProtocolo fill them.
    /// </summary>
    [ObservableProperty] private bool _protAbierto;
    [ObservableProperty] private string _protTitulo = "";
    [ObservableProperty] private string _pNombre = "";
    [ObservableProperty] private bool _pActivo = true;
    [ObservableProperty] private string _pError = "";
    /// <summary>
    /// Null while creating a protocol.
    /// </summary>
    private long? _protId;

    /// <summary>
    /// Every change of selection, from the list or from Cargar, reloads the items of the new
    /// protocol.
    /// </summary>
    partial void OnProtocoloChanged(ProtocoloRow? value) => CargarItems();

    /// <summary>Título del panel de ítems: cambia con el protocolo elegido en la lista.</summary>
    public string ItemsTitulo => Protocolo != null ? "Ítems de «" + Protocolo.Nombre + "»" : "Ítems";

    /// <summary>
    /// Clears first and refreshes the title, so with no protocol the panel shows an empty list
    /// under the plain title.
    /// </summary>
    private void CargarItems()
    {
        Items.Clear();
        OnPropertyChanged(nameof(ItemsTitulo));
        if (Protocolo == null) return;
        try
        {
            using var cn = Db.Open();
            foreach (var i in TerrenoService.Items(cn, Protocolo.P.Id))
                Items.Add(new ItemProtocoloRow { I = i });
        }
        catch (Exception ex) { Aviso("Error al cargar los ítems: " + ex.Message, true); }
    }

    [RelayCommand]
    private void NuevoProtocolo()
    {
        // Without permission only the status line explains why.
        if (!PuedeEditar) { Aviso("Los estados de avance piden el permiso «Registrar y corregir (oficina)».", true); return; }
        _protId = null;
        ProtTitulo = "Nuevo estado de avance";
        PNombre = "";
        PActivo = true;
        PError = "";
        ProtAbierto = true;
    }

    [RelayCommand]
    private void EditarProtocolo()
    {
        // Edits the protocol selected in the list; without permission or a selection it silently
        // does nothing.
        if (!PuedeEditar || Protocolo == null) return;
        _protId = Protocolo.P.Id;
        ProtTitulo = "Estado de avance";
        PNombre = Protocolo.P.Nombre;
        PActivo = Protocolo.P.Activo;
        PError = "";
        ProtAbierto = true;
    }

    [RelayCommand]
    private void CerrarProt() => ProtAbierto = false;

    [RelayCommand]
    private void GuardarProt()
    {
        // Returns the saved id, used to select the new or edited protocol after the reload.
        var (id, err) = TerrenoService.GuardarProtocolo(_protId, PNombre, PActivo);
        if (err != null) { PError = err; return; }
        ProtAbierto = false;
        // Cargar restores the previous selection by id; the next line then moves it to the saved
        // protocol, or keeps the current one if the id is not found.
        Cargar();
        Protocolo = Protocolos.FirstOrDefault(p => p.P.Id == id) ?? Protocolo;
        Aviso("Estado de avance guardado.", false);
    }

    // ----------------------------------------------- ítems del protocolo

    [ObservableProperty] private bool _itemAbierto;
    /// <summary>
    /// Fields of the item dialog, always tied to the selected Protocolo.
    /// </summary>
    [ObservableProperty] private string _itemTitulo = "";
    [ObservableProperty] private string _iGrupo = "";
    [ObservableProperty] private string _iNombre = "";
    [ObservableProperty] private bool _iPorPiso = true;
    [ObservableProperty] private string _iError = "";
    /// <summary>
    /// Null while creating an item.
    /// </summary>
    private long? _itemId;

    [RelayCommand]
    private void NuevoItem()
    {
        // A missing protocol is reported before the permission check, so with neither the message
        // asks for a protocol first.
        if (!PuedeEditar || Protocolo == null)
        { Aviso(Protocolo == null ? "Primero crea el estado de avance." : "Los estados de avance piden el permiso «Registrar y corregir (oficina)».", true); return; }
        _itemId = null;
        ItemTitulo = "Nuevo ítem";
        // El grupo y el «por piso» del último ítem, para que vaya seguido.
        IGrupo = Items.LastOrDefault()?.Grupo ?? "";
        INombre = "";
        // Copies the last item's setting so consecutive items in a group need no change; true when
        // the list is empty.
        IPorPiso = Items.LastOrDefault()?.I.PorPiso ?? true;
        IError = "";
        ItemAbierto = true;
    }

    /// <summary>
    /// Called from the item rows in the view; it silently does nothing without edit permission.
    /// </summary>
    public void EditarItem(ItemProtocoloRow i)
    {
        if (!PuedeEditar) return;
        _itemId = i.I.Id;
        ItemTitulo = "Ítem del estado de avance";
        IGrupo = i.I.Grupo;
        INombre = i.I.Nombre;
        IPorPiso = i.I.PorPiso;
        IError = "";
        ItemAbierto = true;
    }

    [RelayCommand]
    private void CerrarItem() => ItemAbierto = false;

    [RelayCommand]
    private void GuardarItem()
    {
        // Without a selected protocol there is nothing to attach the item to.
        if (Protocolo == null) return;
        var (_, err) = TerrenoService.GuardarItem(_itemId, Protocolo.P.Id, IGrupo, INombre, IPorPiso);
        if (err != null) { IError = err; return; }
        ItemAbierto = false;
        // Rebuilds all lists, including each work's progress, and reselects the protocol by id so
        // its items reload with the saved one.
        Cargar();
    }

    /// <summary>
    /// The direction is passed as given to MoverItem; only the item list is reloaded and any error
    /// from the move is not shown.
    /// </summary>
    public void MoverItem(ItemProtocoloRow i, int direccion)
    {
        if (!PuedeEditar) return;
        TerrenoService.MoverItem(i.I.Id, direccion);
        CargarItems();
    }

    public void PedirEliminarItem(ItemProtocoloRow i)
    {
        if (!PuedeEditar) return;
        // Nothing is deleted yet; the closure is stored and runs only from AceptarConfirmar,
        // capturing the row passed in.
        Confirmar("¿Eliminar el ítem «" + i.Nombre + "» del estado de avance?", "Eliminar", () =>
        {
            var e = TerrenoService.EliminarItem(i.I.Id);
            Cargar();
            Aviso(e ?? "Ítem eliminado.", e != null);
        });
    }

    // ----------------------------------------------------- confirmación

    [ObservableProperty] private bool _confirmarAbierto;
    [ObservableProperty] private string _confirmarTexto = "";
    [ObservableProperty] private string _confirmarBoton = "Aceptar";
    /// <summary>
    /// The pending action; holds at most one, and a new Confirmar replaces it.
    /// </summary>
    private Action? _alConfirmar;

    /// <summary>
    /// Opens the confirmation over whatever dialog is open; the text and button label are shown as
    /// given.
    /// </summary>
    private void Confirmar(string texto, string boton, Action accion)
    {
        ConfirmarTexto = texto;
        ConfirmarBoton = boton;
        _alConfirmar = accion;
        ConfirmarAbierto = true;
    }

    [RelayCommand]
    private void CancelarConfirmar() { ConfirmarAbierto = false; _alConfirmar = null; }

    [RelayCommand]
    private void AceptarConfirmar()
    {
        ConfirmarAbierto = false;
        // Cleared before invoking so the action runs at most once and a Confirmar called inside it
        // is not wiped afterwards.
        var a = _alConfirmar;
        _alConfirmar = null;
        a?.Invoke();
    }

    // ----------------------------------------------------- cuadrillas

    public const int PestaniaCuadrillas = 4;

    /// <summary>
    /// Crew rows, rebuilt by CargarCuadrillas inside Cargar.
    /// </summary>
    public ObservableCollection<CuadrillaRow> Cuadrillas { get; } = new();
    [ObservableProperty] private bool _cuadAbierta;
    [ObservableProperty] private string _cuadTitulo = "";
    /// <summary>
    /// Crew name; for a new crew AbrirCuadrilla proposes "Equipo N".
    /// </summary>
    [ObservableProperty] private string _qNombre = "";
    [ObservableProperty] private string _qLinea = "";
    /// <summary>
    /// Built once from TerrenoService.RolesCuadrilla; each Valor is a role code whose first
    /// character is its type, as SiguienteRol uses it.
    /// </summary>
    public List<ComboItemTexto> RolesCuadrilla { get; } = TerrenoService.RolesCuadrilla
        .Select(r => new ComboItemTexto(r.Codigo, r.Nombre)).ToList();
    /// <summary>
    /// Worker choices with "(Nadie)" first, re-read on each open of the crew dialog.
    /// </summary>
    public List<ComboItem> PersonasCuadrilla { get; private set; } = new();
    /// <summary>
    /// Existing line names offered as suggestions for QLinea.
    /// </summary>
    public List<string> LineasCuadrilla { get; private set; } = new();
    /// <summary>
    /// Member rows being edited; only rows with a chosen person are saved.
    /// </summary>
    public ObservableCollection<MiembroFila> QMiembros { get; } = new();
    [ObservableProperty] private bool _qActiva = true;
    [ObservableProperty] private string _qError = "";
    private long? _cuadId;

    /// <summary>
    /// Receives Cargar's open connection so the crews load in the same pass.
    /// </summary>
    private void CargarCuadrillas(Microsoft.Data.Sqlite.SqliteConnection cn)
    {
        Cuadrillas.Clear();
        foreach (var c in TerrenoService.Cuadrillas(cn, false))
            Cuadrillas.Add(new CuadrillaRow { C = c });
    }

    [RelayCommand]
    private void NuevaCuadrilla()
    {
        // Without permission only the status line explains why; no dialog opens.
        if (!PuedeEditar) { Aviso("Crear cuadrillas pide el permiso «Registrar y corregir (oficina)».", true); return; }
        AbrirCuadrilla(null);
    }

    /// <summary>
    /// Called from the crew rows in the view; it silently does nothing without edit permission.
    /// </summary>
    public void EditarCuadrilla(CuadrillaRow c) { if (PuedeEditar) AbrirCuadrilla(c.C); }

    private void AbrirCuadrilla(TerrenoService.Cuadrilla? c)
    {
        PersonasCuadrilla = TerrenoComun.ComboTrabajadores(true, "(Nadie)");
        OnPropertyChanged(nameof(PersonasCuadrilla));
        // Non-empty lines from all crews, de-duplicated ignoring case and sorted.
        using (var cn = Db.Open())
            LineasCuadrilla = TerrenoService.Cuadrillas(cn, false)
                .Select(x => x.Linea).Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        OnPropertyChanged(nameof(LineasCuadrilla));

        _cuadId = c?.Id;
        CuadTitulo = c == null ? "Nueva cuadrilla" : "Cuadrilla " + c.Nombre;
        // New crews take the next number after the loaded ones; with 3 crews the proposed name is
        // "Equipo 4".
        QNombre = c?.Nombre ?? $"Equipo {Cuadrillas.Count + 1}";
        QLinea = c?.Linea ?? "";
        QActiva = c?.Activa ?? true;
        QError = "";

        QMiembros.Clear();
        // Role codes already given out in this dialog, used to keep each role on a single member.
        var usados = new HashSet<string>();
        foreach (var m in c?.Miembros ?? Array.Empty<TerrenoService.MiembroCuadrilla>())
        {
            // Rol repetido en la base: pasa al siguiente libre de su tipo.
            var rol = TerrenoService.NormalizarRol(m.Rol);
            // Example: two stored members both with A1; the second becomes the next free A code,
            // or keeps A1 if none of its type is left.
            if (!usados.Add(rol)) rol = SiguienteRol(rol[0], usados) ?? rol;
            usados.Add(rol);
            // A worker missing from PersonasCuadrilla, or a code missing from RolesCuadrilla,
            // leaves that field null in the row.
            QMiembros.Add(new MiembroFila
            {
                Persona = PersonasCuadrilla.FirstOrDefault(p => p.Id == m.TrabajadorId),
                Rol = RolesCuadrilla.FirstOrDefault(r => r.Valor == rol),
            });
        }
        // Only when the crew has no members, which is always the case for a new crew.
        if (QMiembros.Count == 0)
        {
            // Una cuadrilla nueva parte con el primer rol y el A1.
            QMiembros.Add(new MiembroFila { Rol = RolesCuadrilla[0] });
            QMiembros.Add(new MiembroFila { Rol = RolesCuadrilla.First(r => r.Valor == "A1") });
        }
        CuadAbierta = true;
    }

    /// <summary>El siguiente rol libre de ese tipo (A2 si A1 ya está, por ejemplo).</summary>
    private string? SiguienteRol(char tipo, ICollection<string> usados)
        => TerrenoService.RolesCuadrilla.Select(r => r.Codigo)
            .FirstOrDefault(k => k[0] == tipo && !usados.Contains(k));

    /// <summary>
    /// Example: with M1 and A1 used the new row gets A2, then the next free M, and "A1" if both
    /// types are exhausted; with no M role yet it gets M1.
    /// </summary>
    [RelayCommand]
    private void AgregarMiembro()
    {
        // Si ya hay un M, el siguiente A libre (o el siguiente M); si no, M1.
        var usados = QMiembros.Select(m => m.Rol?.Valor).Where(k => k != null).Cast<string>().ToList();
        var rol = usados.Any(k => k.StartsWith('M')) ? SiguienteRol('A', usados) ?? SiguienteRol('M', usados) ?? "A1"
                                                     : "M1";
        // Looks up the row for the chosen code in RolesCuadrilla.
        QMiembros.Add(new MiembroFila { Rol = RolesCuadrilla.First(r => r.Valor == rol) });
    }

    /// <summary>
    /// Removes the row only from the dialog; nothing is stored until GuardarCuad.
    /// </summary>
    public void QuitarMiembro(MiembroFila f) => QMiembros.Remove(f);

    [RelayCommand]
    private void CerrarCuad() => CuadAbierta = false;

    [RelayCommand]
    private void GuardarCuad()
    {
        // At least one row needs a person with a positive id; rows without one are dropped, and a
        // row without a role is saved as "A1".
        if (!QMiembros.Any(m => m.Persona is { Id: > 0 }))
        { QError = "Elige a las personas de la cuadrilla."; return; }
        var miembros = QMiembros.Where(m => m.Persona is { Id: > 0 })
            .Select(m => (trabajadorId: m.Persona!.Id, rol: m.Rol?.Valor ?? "A1")).ToList();
        // Sends the crew with its members; errors stay in the dialog.
        var (_, err) = TerrenoService.GuardarCuadrilla(_cuadId, QNombre, QLinea, miembros, QActiva);
        if (err != null) { QError = err; return; }
        CuadAbierta = false;
        Cargar();
        // Switches to the crews tab after the reload so the saved crew is visible.
        Pestania = PestaniaCuadrillas;
        Aviso("Cuadrilla guardada. El avance que marque cualquiera de sus integrantes queda "
            + "a nombre de todo el equipo.", false);
    }

    /// <summary>Cerrar un diálogo abierto; falso si no había ninguno.</summary>
    public bool CerrarLoDeArriba()
    {
        // La confirmación va por encima de los demás diálogos.
        if (ConfirmarAbierto) CancelarConfirmar();
        else if (CuadAbierta) CuadAbierta = false;
        else if (ItemAbierto) ItemAbierto = false;
        else if (ProtAbierto) ProtAbierto = false;
        else if (TrabAbierto) TrabAbierto = false;
        else if (ObraAbierta) ObraAbierta = false;
        else return false;
        // True tells the caller a dialog was closed; each call closes only one, so repeated calls
        // close them from the top down.
        return true;
    }
}
