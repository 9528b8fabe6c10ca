/*
 * Runs the worker's field-day screen: it finds the worker (the session's own, or one picked by
 * office staff with the "terr_editar" permission) and then uses the single string Paso to choose
 * which panel is visible. Refrescar rebuilds the home panel from the database: status card,
 * buttons, today's events, crew program and workshop state. It also sets _leToca and _obraActual,
 * which the marking, progress, material, mileage and expense panels read later. Each panel follows
 * the same pattern: an "IrA…" command clears and reloads its lists, "Elegir…" methods flag one
 * OpcionJornada through Marcar and store its Id, and a "Guardar…" command checks the text fields,
 * calls TerrenoService, then returns to "inicio" and refreshes. Ocupado blocks a second tap while
 * a location, photo or mark is pending, and Decir writes the one message line all panels share.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using static PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

/// <summary>
///  La pantalla del celular en la obra: entrada, salida y avance del estado de la obra.
///  Lo que el trabajador marca aqui lo ve la oficina en "Terreno → Asistencia" y en el avance de la obra.
///  La ubicacion solo se pide al marcar.
/// </summary>
public partial class MiJornadaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Titulo = "Mi jornada";

    /// <summary>
    ///  Lo que miran estas pantallas.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        ["terr_marcaciones", "terr_programa", "terr_avances", "terr_cuadrillas", "terr_trabajadores",
         "terr_requisiciones", "terr_retiros", "terr_veh_km", "obras"];

    /// <summary>Lista de trabajadores para que la oficina elija uno (celular compartido).</summary>
    public ObservableCollection<OpcionJornada> OpcionesTrabajador { get; } = new();

    /// <summary>Cuando se refrescan solas, solo el inicio de la jornada (las tarjetas, el estado).
    /// Jamas mientras se elige algo, se rellena un texto o hay una pantalla abierta.</summary>
    public bool PuedeRefrescarSolo => Paso == "inicio" && !Ocupado;
    /// <summary>
    /// Explicit interface member that sends an outside refresh request through the same private
    /// Refrescar used after every save. PuedeRefrescarSolo is the matching flag that reports when
    /// this fits: only on the home panel and only while nothing is busy.
    /// </summary>
    void IRefrescable.Refrescar() => Refrescar();

    /// <summary>El trabajador de la jornada: el de la sesion, o el que la oficina eligio.</summary>
    Trabajador? _trabajador;

    /// <summary>Si la sesion no es de un trabajador y tiene permiso de terreno, se elige el trabajador.
    /// En los celulares el trabajador es el de la sesion.</summary>
    public bool PuedeElegirTrabajador { get; }

    /// <summary>
    /// The worker is resolved in a fixed order. A worker tied to the session wins. Only when there
    /// is none and the session holds "terr_editar" does the screen become a chooser filled with
    /// active workers. With neither, no worker is set and SinTrabajador ends up true.
    /// </summary>
    public MiJornadaViewModel()
    {
        var deLaSesion = TerrenoService.TrabajadorDeLaSesion();
        if (deLaSesion != null) _trabajador = deLaSesion;
        else if (Session.HasPerm("terr_editar"))
        {
            // PuedeElegirTrabajador is get-only, so this is the only place it can become true. It
            // keeps that value for the life of the view model, which is what CambiarTrabajador
            // relies on.
            PuedeElegirTrabajador = true;
            // Each option's photo is built here, once, and only for workers with ConFoto. Workers
            // without a photo get Foto = null, and the view can fall back to initials.
            foreach (var t in TerrenoService.Trabajadores(true))
                OpcionesTrabajador.Add(new OpcionJornada
                {
                    Id = t.Id, Texto = t.Nombre, Detalle = t.Cargo, EsPersona = true,
                    Foto = t.ConFoto ? TerrenoComun.Imagen(TerrenoService.FotoTrabajador(t.Id)) : null
                });
        }
        // Runs even without a worker so the binding gets HayTrabajador, SinTrabajador and
        // EligiendoTrabajador. The method then returns early, before any database work.
        Refrescar();
    }

    /// <summary>Celda del trabajador: su foto, sus iniciales si no tiene foto, y su
    /// nombre al lado.</summary>
    public bool HayTrabajador => _trabajador != null;
    /// <summary>
    /// The three flags never overlap: with a worker only HayTrabajador is true. Without one,
    /// SinTrabajador or EligiendoTrabajador is true depending on whether the session may choose.
    /// </summary>
    public bool SinTrabajador => _trabajador == null && !PuedeElegirTrabajador;
    public bool EligiendoTrabajador => _trabajador == null && PuedeElegirTrabajador;

    public string Nombre => _trabajador?.Nombre ?? "";
    public string Cargo => _trabajador?.Cargo ?? "";
    public string Iniciales => TerrenoComun.Iniciales(Nombre);
    /// <summary>
    /// Holds the Id whose image is cached in _fotoTrabajador. It starts at 0, so the first read for
    /// any worker with a nonzero Id loads the photo.
    /// </summary>
    private long _fotoDe;
    private Bitmap? _fotoTrabajador;
    public Bitmap? FotoTrabajador
    {
        get
        {
            if (_trabajador == null) return null;
            // The image is reused while the worker Id stays the same. That holds even after
            // RefrescarExtra replaces _trabajador with a freshly read object for the same Id.
            // Switching to another worker reloads it.
            if (_fotoDe != _trabajador.Id)
            {
                _fotoDe = _trabajador.Id;
                _fotoTrabajador = _trabajador.ConFoto ? TerrenoComun.Imagen(TerrenoService.FotoTrabajador(_trabajador.Id)) : null;
            }
            return _fotoTrabajador;
        }
    }
    /// <summary>
    /// Reading this calls the FotoTrabajador getter, so it can itself trigger the photo load for a
    /// newly chosen worker.
    /// </summary>
    public bool TieneFotoTrabajador => FotoTrabajador != null;

    /// <summary>Saludo: “Hola, X”.</summary>
    public string Saludo => _trabajador == null ? "" : $"Hola, {_trabajador.Nombre.Split(' ')[0]}";

    /// <summary>
    /// The worker is read again from the active list by the option's Id instead of being built from
    /// the option. If that Id is no longer listed, _trabajador becomes null and Refrescar shows the
    /// chooser again.
    /// </summary>
    public void ElegirTrabajador(OpcionJornada o)
    {
        _trabajador = TerrenoService.Trabajadores(true).FirstOrDefault(t => t.Id == o.Id);
        Paso = "inicio";
        Refrescar();
    }

    /// <summary>La oficina vuelve a elegir el trabajador.</summary>
    [RelayCommand]
    private void CambiarTrabajador()
    {
        // Only sessions that were allowed to choose can clear the worker. Paso is left as it is,
        // but EnInicio turns false because it also needs a worker.
        if (!PuedeElegirTrabajador) return;
        _trabajador = null;
        Refrescar();
    }

    /// <summary>
    ///  En que pantalla va la jornada: "inicio" · las tarjetas, "marcar" · llegada o salida,
    ///  "avance" · el estado de la obra, "material", "km", "inconveniente" y las demas.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EnInicio), nameof(EnMarcar), nameof(EnAvance), nameof(EnMaterial), nameof(EnKm), nameof(EnInconveniente))]
    string _paso = "inicio";
    /// <summary>
    /// Only the home flag also needs a worker. The others compare the step name alone, so Paso must
    /// be reset to "inicio" when the worker changes, as ElegirTrabajador does.
    /// </summary>
    public bool EnInicio => Paso == "inicio" && HayTrabajador;
    public bool EnMarcar => Paso == "marcar";
    public bool EnAvance => Paso == "avance";
    public bool EnMaterial => Paso == "material";
    public bool EnKm => Paso == "km";
    public bool EnInconveniente => Paso == "inconveniente";

    /// <summary>
    /// The generated setter already notifies the six flags named in the attribute. The other panel
    /// flags are raised here, so a new Paso value needs its flag added in one of these two places
    /// or its panel never shows.
    /// </summary>
    partial void OnPasoChanged(string value)
    {
        OnPropertyChanged(nameof(EnAcuerdo));
        OnPropertyChanged(nameof(EnTareas));
        OnPropertyChanged(nameof(EnGasto));
        OnPropertyChanged(nameof(EnMaestranza));
        OnPropertyChanged(nameof(EnProcedimientos));
        OnPropertyChanged(nameof(EnProcedimiento));
    }

    /// <summary>El aviso de la pantalla (la ultima cosa que paso).</summary>
    [ObservableProperty] string _aviso = "";
    /// <summary>
    /// Decir always sets both the text and this flag, so Decir("") clears the message and the error
    /// state together. EnviarPedido reads this flag to learn whether AgregarAlPedido failed.
    /// </summary>
    [ObservableProperty] bool _avisoEsError;
    /// <summary>Nada mas una marca a la vez.</summary>
    [ObservableProperty] bool _ocupado;

    /// <summary>
    /// Later calls overwrite earlier ones, so when a save and a refresh both report something, the
    /// last Decir is the one shown.
    /// </summary>
    void Decir(string t, bool error = false) { Aviso = t; AvisoEsError = error; }

    /// <summary>
    /// Returning home always reloads, so any change saved from a panel shows up on the cards.
    /// </summary>
    [RelayCommand]
    private void Volver() { Paso = "inicio"; Refrescar(); }

    // ============================================================================================
    // INICIO · celda del trabajador y estado actual
    // ============================================================================================

    /// <summary>Lo que dice la tarjeta grande de arriba.</summary>
    [ObservableProperty] string _estadoJornada = "";
    [ObservableProperty] string _estadoDetalle = "";
    /// <summary>Texto del boton grande: "Marcar llegada" o "Marcar salida".</summary>
    [ObservableProperty] string _botonMarcar = "Marcar llegada";
    [ObservableProperty] bool _estaEnObra;
    string _obraActualNombre = "";
    /// <summary>
    /// Id of the site the worker is in, or 0 when not in one. Other panels use it to preselect
    /// their site and mileage uses it to tag the record.
    /// </summary>
    long _obraActual;
    /// <summary>Lo que toca marcar ahora: "ENTRADA" o "SALIDA" (segun el ultimo movimiento).</summary>
    string _leToca = "ENTRADA";

    /// <summary>
    /// The notifications go first so the panels update even when there is no worker. After that,
    /// one connection serves the next-movement lookup, the arrival time query and RefrescarExtra.
    /// Any exception ends in an error message, and fields not yet updated keep their old values.
    /// </summary>
    private void Refrescar()
    {
        // Lo que el binding mira: si no se avisa, los paneles quedan apagados aunque el codigo ya
        // eligio un trabajador.
        OnPropertyChanged(nameof(HayTrabajador));
        OnPropertyChanged(nameof(SinTrabajador));
        OnPropertyChanged(nameof(EligiendoTrabajador));
        OnPropertyChanged(nameof(Nombre));
        OnPropertyChanged(nameof(Saludo));
        OnPropertyChanged(nameof(EnInicio));
        OnPropertyChanged(nameof(Cargo));
        OnPropertyChanged(nameof(Iniciales));
        OnPropertyChanged(nameof(FotoTrabajador));
        OnPropertyChanged(nameof(TieneFotoTrabajador));
        if (_trabajador == null) return;
        try
        {
            using var cn = Db.Open();
            // QueLeToca gives the movement due next and the last movement. The worker counts as on
            // site only when the next one is a SALIDA and a last movement exists.
            var (tipo, ult) = TerrenoService.QueLeToca(cn, _trabajador.Id);
            // Kept so IrAMarcar can title its screen and pick candidate sites, and so MarcarAhora
            // can say which action was just marked.
            _leToca = tipo;
            EstaEnObra = tipo == "SALIDA" && ult != null;
            if (EstaEnObra)
            {
                _obraActual = ult!.ObraId;
                _obraActualNombre = ult.Obra;
                EstadoJornada = "Estás en obra";

                // Hora de llegada: la ultima entrada marcada
                DateTime inicio = ult.Momento;
                // The arrival shown starts as the last movement's time and is replaced by the
                // newest non-deleted ENTRADA stored for the worker. If the query fails or the
                // stored text does not parse, the fallback stays, so the status card still
                // appears.
                try
                {
                    if (DateTime.TryParse(Db.Scalar<string>(cn,
                            "SELECT momento FROM terr_marcaciones WHERE trabajador_id = $t AND tipo = 'ENTRADA' AND IFNULL(borrado,0) = 0 ORDER BY momento DESC LIMIT 1",
                            ("$t", _trabajador.Id)), out var parsed)) inicio = parsed;
                }
                catch { }

                // The date is added only when the arrival was not today. An arrival at 22:10
                // yesterday reads "Llegaste a las 22:10 del dd-MM-yyyy", while one from this
                // morning shows only the hour.
                EstadoDetalle = $"{ult.Obra}\nLlegaste a las {inicio:HH:mm}" + (inicio.Date != DateTime.Today ? $" del {inicio:dd-MM-yyyy}" : "");
                BotonMarcar = "Marcar salida";
            }
            else
            {
                _obraActual = 0;
                _obraActualNombre = "";
                EstadoJornada = "No has marcado tu llegada";
                // A worker with no movements at all gets an empty detail line.
                EstadoDetalle = ult == null ? "" : $"Última salida: {ult.Momento:dd-MM-yyyy HH:mm}";
                BotonMarcar = "Marcar llegada";
            }
            // Runs only after EstaEnObra is set, because the colación button and the four events
            // of the day depend on it.
            RefrescarExtra(cn);
        }
        catch (Exception ex)
        {
            Decir("Error: " + ex.Message, true);
        }
    }

    /// <summary>Lo demas del inicio: maestranza, eventos de hoy, acuerdo, colacion, tareas y gastos rechazados.</summary>
    private void RefrescarExtra(SqliteConnection cn)
    {
        // Both helpers run before the null check because each one handles a missing worker itself:
        // the workshop button goes back to its default and the event and program lists are
        // emptied.
        RefrescarMaestranza(cn);
        RefrescarEventos(cn);
        if (_trabajador == null) return;
        // The worker is read again by Id so UsaGeo and ConsentEn reflect the latest data, for
        // example right after the consent is signed. If the Id is not found, the previous object
        // is kept.
        _trabajador = TerrenoService.Trabajadores(cn, false).FirstOrDefault(t => t.Id == _trabajador.Id) ?? _trabajador;
        // Consent is required only for workers set to use location who have not yet signed.
        // IrAMarcar reads this flag to send them to the agreement first.
        FaltaAcuerdo = _trabajador.UsaGeo && _trabajador.ConsentEn == null;
        bool enColacion = TerrenoService.EnColacion(cn, _trabajador.Id);
        // The colación button is offered whenever the worker is on site. The service decides
        // whether a tap starts or ends the break.
        PuedeColacion = EstaEnObra;
        BotonColacion = enColacion ? "Volver de colación" : "Salir a colación";
        // Overrides the "Estás en obra" title set by Refrescar, so this step must stay after it.
        if (enColacion) EstadoJornada = "Estás en colación";
        var tareas = TerrenoService.TareasAbiertasDe(cn, _trabajador.Id);
        TareasBoton = tareas.Count != 0 ? $"Mis tareas ({tareas.Count})" : "Mis tareas";
        // Counts expense reports rejected in the last 30 days. For example, 1 gives "Rendir un
        // gasto (1 rechazado)", 3 gives "(3 rechazados)" and 0 leaves the plain label.
        int rechazados = TerrenoService.Rendiciones(cn, DateTime.Today.AddDays(-30), null, "RECHAZADA", _trabajador.Id, -1).Count;
        GastosBoton = rechazados <= 0
            ? "Rendir un gasto"
            : $"Rendir un gasto ({rechazados} rechazado{(rechazados == 1 ? "" : "s")})";
    }

    /// <summary>
    /// Builds the site options from TerrenoService.Obras(true). Detalle takes the caller's function
    /// result, or the site code when no function is given or it returns null.
    /// </summary>
    private List<OpcionJornada> OpcionesObras(Func<ObraT, string>? detalle = null) =>
        TerrenoService.Obras(true).Select(o => new OpcionJornada { Id = o.Id, Texto = o.Nombre, Detalle = detalle?.Invoke(o) ?? o.Codigo }).ToList();

    /// <summary>Hay que saber que obra se eligio: se marca la de la lista (se guarda la
    /// OPCION, no el nombre · dos obras con el mismo nombre serian ambiguas).</summary>
    private static void Marcar(IEnumerable<OpcionJornada> lista, OpcionJornada? elegida)
    {
        // Compares by reference, so only the exact instance held by the list gets flagged. Passing
        // null, or an equal option from another list, clears every flag.
        foreach (var o in lista) o.Elegida = ReferenceEquals(o, elegida);
    }

    // ============================================================================================
    // MARCAR · llegada o salida
    // ============================================================================================

    public ObservableCollection<OpcionJornada> ObrasMarcar { get; } = new();
    [ObservableProperty] string _marcarTitulo = "";
    [ObservableProperty] string _marcarTexto = "";
    (double Lat, double Lon, double Precision)? _ubicacion;
    OpcionJornada? _obraMarcar;

    /// <summary>
    /// This is a computed property that the toolkit does not track, so each method that changes
    /// _obraMarcar or Ocupado raises it by hand.
    /// </summary>
    public bool PuedeMarcarAhora => _obraMarcar != null && !Ocupado;

    [RelayCommand]
    private async Task IrAMarcar()
    {
        // The agreement screen is forced only where a location provider exists. On a computer,
        // where ObtenerUbicacion is null, there is no location to consent to.
        if (_trabajador == null) return;
        // La primera vez (en el celular) el trabajador da el consentimiento (L 21.719) antes de la
        // primera geolocalizacion · se le lleva a la pantalla del acuerdo.
        if (FaltaAcuerdo && Plataforma.ObtenerUbicacion != null) { IrAAcuerdo(); return; }
        // Earlier choices are cleared before the location request, so a failed lookup never leaves
        // a site from a previous visit selectable.
        Decir("");
        ObrasMarcar.Clear();
        _obraMarcar = null;
        _ubicacion = null;
        MarcarTitulo = _leToca == "SALIDA" ? "Marcar salida" : "Marcar llegada";
        Paso = "marcar";

        // La ubicacion se obtiene aqui, UNA vez, y se queda fija hasta que se marque o vuelva atras.
        // NO se vuelve a preguntar a cada rato: si la posicion cambiara sola, lo que esta tocando se
        // marcaria en otra obra. El trabajador puede refrescarla si se movio de sitio.
        if (Plataforma.ObtenerUbicacion == null)
        {
            // Without a location provider nothing can be selected, so PuedeMarcarAhora stays false
            // and only the explanation is shown.
            MarcarTexto = "La llegada y la salida se marcan desde el teléfono, estando en la obra. "
                        + "Desde aquí la oficina puede anotarla a mano en Terreno → Asistencia.";
            OnPropertyChanged(nameof(PuedeMarcarAhora));
            return;
        }
        // Ocupado stays true while waiting on the GPS, which also keeps PuedeRefrescarSolo false.
        // Any exception from the provider counts the same as no position.
        Ocupado = true;
        MarcarTexto = "Buscando tu ubicación…";
        try { _ubicacion = await Plataforma.ObtenerUbicacion(); }
        catch { _ubicacion = null; }
        Ocupado = false;
        if (_ubicacion == null)
        {
            MarcarTexto = "No se pudo obtener tu ubicación. Activa la ubicación del teléfono, "
                        + "permite que Gescom la use e inténtalo de nuevo.";
            OnPropertyChanged(nameof(PuedeMarcarAhora));
            return;
        }
        var (lat, lon, prec) = _ubicacion.Value;
        // Para la llegada, cualquier obra con su ubicacion definida; para la salida, solo la obra
        // en que esta.
        var candidatas = TerrenoService.Obras(true).Where(o => _leToca == "ENTRADA" || o.Id == _obraActual)
                            .Where(o => o.TieneGeocerca)
                            .Select(o => (obra: o, dist: TerrenoService.DistanciaM(lat, lon, o.Latitud!.Value, o.Longitud!.Value)))
                            .OrderBy(x => x.dist).ToList();
        foreach (var (o, dist) in candidatas)
        {
            // A site counts as reached when the distance is within its radius plus the reported
            // accuracy, capped between 0 and 50 m. For example, radius 100 and accuracy 80 gives
            // 100 + 50 = 150 m, and a negative accuracy adds nothing.
            bool en = dist <= o.RadioM + Math.Min(Math.Max(prec, 0), 50);
            ObrasMarcar.Add(new OpcionJornada { Id = o.Id, Texto = o.Nombre, Detalle = en ? "Estás en esta obra" : "A " + InvComun.N0(dist) + " m" });
        }

        // Uses the same tolerance as the labels above and keeps the distance order, so enCerca[0]
        // is the nearest site that counts as reached.
        var enCerca = candidatas.Where(x => x.dist <= x.obra.RadioM + Math.Min(Math.Max(prec, 0), 50)).ToList();
        if (enCerca.Count >= 1)
        {
            // Solo se puede marcar si se esta DENTRO de una. Si hay varias (son adyacentes), queda
            // la mas cercana.
            _obraMarcar = ObrasMarcar.First(x => x.Id == enCerca[0].obra.Id);
            Marcar(ObrasMarcar, _obraMarcar);
            MarcarTexto = "Estás en " + enCerca[0].obra.Nombre + ". Toca el botón: se abrirá la cámara para tu foto.";
        }
        else if (candidatas.Count > 0)
        {
            // No site is in range, but sites with a geofence exist. The nearest one is named only
            // to guide the worker, and nothing is selected, so marking stays disabled.
            MarcarTexto = $"No estás en ninguna obra. La más cercana es {candidatas[0].obra.Nombre}, a {InvComun.N0(candidatas[0].dist)} m. Para marcar tienes que estar en la obra.";
        }
        else
        {
            MarcarTexto = "Ninguna obra tiene su ubicación definida todavía. Pide a la oficina que la configure.";
        }
        OnPropertyChanged(nameof(PuedeMarcarAhora));
    }

    /// <summary>Toca el boton: se abre la camara y, con la foto y la ubicacion, se marca.</summary>
    [RelayCommand]
    private async Task MarcarAhora()
    {
        // Checks again what the button's state implies. It also returns on a second tap made
        // before the first one set Ocupado.
        if (_trabajador == null || _obraMarcar == null || _ubicacion == null || Ocupado) return;
        Ocupado = true;
        OnPropertyChanged(nameof(PuedeMarcarAhora));
        try
        {
            // Foto de la camara (en el celular); en el computador, un archivo que se elija
            string? origen;
            // A camera is used where there is one. Otherwise a file is picked from the formats
            // shown.
            if (Plataforma.TomarFoto != null) origen = await Plataforma.TomarFoto();
            else origen = await Plataforma.ElegirArchivo("Tu foto", "jpg,jpeg,png,heic");
            // These early returns are inside the try, so the finally block still clears Ocupado
            // and re-enables the button.
            if (origen == null)
            {
                MarcarTexto = "Sin la foto no se puede marcar. Toca el botón de nuevo.";
                return;
            }
            byte[]? foto = TerrenoComun.PrepararFoto(origen);
            if (foto == null)
            {
                MarcarTexto = "No se pudo leer la foto. Inténtalo de nuevo.";
                return;
            }
            var (lat, lon, prec) = _ubicacion.Value;
            // Uses the position captured when the screen opened, not a new reading, which keeps
            // the site chosen on screen and the recorded point consistent.
            var (_, error) = TerrenoService.Marcar(_trabajador.Id, _obraMarcar.Id, lat, lon, prec, foto);
            if (error != null) { MarcarTexto = error; return; }
            // Copied before Refrescar because Refrescar overwrites _leToca with the next movement
            // due. After an ENTRADA it would already read "SALIDA".
            string accion = _leToca;
            Paso = "inicio";
            Refrescar();
            // Written after Refrescar so this confirmation is the message left on screen.
            Decir(accion == "ENTRADA" ? $"Llegada marcada a las {DateTime.Now:HH:mm}." : $"Salida marcada a las {DateTime.Now:HH:mm}. Buen descanso.");
        }
        catch (Exception ex)
        {
            MarcarTexto = "No se pudo marcar: " + ex.Message;
        }
        finally
        {
            Ocupado = false;
            OnPropertyChanged(nameof(PuedeMarcarAhora));
        }
    }

    // ============================================================================================
    // Avance de la obra
    // ============================================================================================

    /// <summary>Aviso de la cuadrilla a cuyo nombre se marca.</summary>
    [ObservableProperty] string _cuadrillaTexto = "";

    /// <summary>Lo que esta marcando ahora: la obra, la torre y el piso.</summary>
    public ObservableCollection<OpcionJornada> ObrasAvance { get; } = new();
    public ObservableCollection<OpcionJornada> Torres { get; } = new();
    public ObservableCollection<OpcionJornada> Pisos { get; } = new();
    public ObservableCollection<PendienteJornada> Pendientes { get; } = new();
    /// <summary>
    /// Computed from the collections and not tracked, so NotificarAvance must be called after
    /// Torres or Pisos change. A single tower or a single zone hides its selector.
    /// </summary>
    public bool VariasTorres => Torres.Count > 1;
    public bool HayPisos => Pisos.Count > 1;
    [ObservableProperty] string _avanceTexto = "";
    private long _obraAvance;
    private string _torre = "";
    private int _piso;
    /// <summary>Los casilleros del estado de avance de la obra.</summary>
    private List<Casillero> _casilleros = new();

    [RelayCommand]
    private void IrAAvance()
    {
        if (_trabajador == null) return;
        Decir("");
        // La cuadrilla del trabajador: basta con que uno lo llene
        using (var cn = Db.Open())
        {
            // The crew notice only changes the text. The record itself is saved by RegistrarAvance
            // under the worker's Id.
            var mi = TerrenoService.CuadrillaDe(cn, _trabajador.Id);
            CuadrillaTexto = mi == null ? "" : "Marcas por tu cuadrilla (" + mi.Rotulo + "). Basta con que lo llene uno: queda a nombre de todos.";
        }
        ObrasAvance.Clear();
        foreach (var o in OpcionesObras()) ObrasAvance.Add(o);
        Paso = "avance";
        // Preselection order: the site the worker is currently in, else the only site when there
        // is exactly one, else none.
        var elegida = ObrasAvance.FirstOrDefault(o => o.Id == _obraActual) ?? (ObrasAvance.Count == 1 ? ObrasAvance[0] : null);
        if (elegida != null) ElegirObraAvance(elegida);
        else
        {
            Torres.Clear();
            Pisos.Clear();
            Pendientes.Clear();
            // With no site chosen, the tower, zone and pending lists are emptied so nothing from
            // an earlier site stays on screen.
            AvanceTexto = ObrasAvance.Count == 0 ? "No hay obras en ejecución." : "Elige la obra.";
            NotificarAvance();
        }
    }

    private void NotificarAvance()
    {
        OnPropertyChanged(nameof(VariasTorres));
        OnPropertyChanged(nameof(HayPisos));
    }

    /// <summary>
    /// Loads all checkboxes for the site once. Towers appear in the order they first show up, an
    /// empty tower name is labelled "Obra", and each option's Id is its position in the list.
    /// </summary>
    public void ElegirObraAvance(OpcionJornada o)
    {
        Marcar(ObrasAvance, o);
        _obraAvance = o.Id;
        _casilleros = TerrenoService.Casilleros(_obraAvance);
        Torres.Clear();
        Pisos.Clear();
        foreach (var torre in _casilleros.Select(c => c.Torre).Distinct())
            Torres.Add(new OpcionJornada { Id = Torres.Count, Texto = torre.Length > 0 ? "Torre " + torre : "Obra", Clave = torre });
        // Choosing the first tower goes on to choose a zone and fill Pendientes, so one tap on a
        // site fills the whole panel.
        if (Torres.Count > 0) ElegirTorre(Torres[0]);
        else
        {
            Pendientes.Clear();
            AvanceTexto = "Esta obra no tiene estado de avance.";
            NotificarAvance();
        }
    }

    /// <summary>
    /// Zones are sorted ascending and each shows how many items are still open. For example, zone 2
    /// with 3 unfinished items reads "Zona 2 · 3 por hacer", and zone 0 is labelled "General".
    /// </summary>
    public void ElegirTorre(OpcionJornada t)
    {
        Marcar(Torres, t);
        _torre = t.Clave;
        Pisos.Clear();
        foreach (var p in _casilleros.Where(c => c.Torre == _torre).Select(c => c.Piso).Distinct().OrderBy(p => p))
        {
            var pend = _casilleros.Count(c => c.Torre == _torre && c.Piso == p && !c.Hecho);
            Pisos.Add(new OpcionJornada { Id = p, Texto = p == 0 ? "General" : "Zona " + p, Detalle = pend == 0 ? "listo" : pend + " por hacer" });
        }
        NotificarAvance();
        // Jumps to the first zone that still has work. When every zone is done, it falls back to
        // the first zone.
        var con = Pisos.FirstOrDefault(p => _casilleros.Any(c => c.Torre == _torre && c.Piso == p.Id && !c.Hecho)) ?? Pisos.FirstOrDefault();
        if (con != null) ElegirPiso(con);
    }

    /// <summary>
    /// The option Id carries the zone number, which is why it is cast back to int. Only unfinished
    /// items in that tower and zone are listed.
    /// </summary>
    public void ElegirPiso(OpcionJornada p)
    {
        Marcar(Pisos, p);
        _piso = (int)p.Id;
        Pendientes.Clear();
        foreach (var c in _casilleros.Where(c => c.Torre == _torre && c.Piso == _piso && !c.Hecho))
            Pendientes.Add(new PendienteJornada { C = c });
        AvanceTexto = Pendientes.Count == 0 ? "Aquí está todo terminado." : "Toca lo que terminaste:";
    }

    [ObservableProperty] bool _itemAbierto;
    PendienteJornada? _item;
    [ObservableProperty] string _itemTitulo = "";
    [ObservableProperty] string _itemObservacion = "";
    [ObservableProperty] string _fotoTexto = "Agregar foto";
    /// <summary>
    /// Shared photo slot for both a progress item and an issue report. Each one clears it when
    /// opened so a photo never carries over between them.
    /// </summary>
    byte[]? _foto;

    /// <summary>
    /// Photo and note are reset on every opening, so a photo taken for a previous item is not saved
    /// with this one.
    /// </summary>
    public void AbrirItem(PendienteJornada p)
    {
        _item = p;
        _foto = null;
        FotoTexto = "Agregar foto";
        ItemTitulo = p.Item + (p.C.Lugar.Length > 0 ? "\n" + p.C.Lugar : "");
        ItemObservacion = "";
        ItemAbierto = true;
    }

    [RelayCommand]
    private void CerrarItem() { ItemAbierto = false; }

    [RelayCommand]
    private async Task TomarFoto()
    {
        try
        {
            string? origen;
            if (Plataforma.TomarFoto != null) origen = await Plataforma.TomarFoto();
            else origen = await Plataforma.ElegirArchivo("Foto", "jpg,jpeg,png,heic");
            // Cancelling the camera or file dialog leaves any earlier photo in place.
            if (origen == null) return;                       // cancelo
            byte[]? foto = TerrenoComun.PrepararFoto(origen);
            if (foto == null)
            {
                Decir("No se pudo leer la foto.", true);
                return;
            }
            // The photo is only held here. It is sent later by GuardarItem or
            // GuardarInconveniente, whichever panel is open.
            _foto = foto;
            FotoTexto = "Foto lista · cambiar";
        }
        catch (Exception ex)
        {
            Decir("No se pudo tomar la foto: " + ex.Message, true);
        }
    }

    [RelayCommand]
    private void GuardarItem()
    {
        if (_item == null || _trabajador == null) return;
        var c = _item.C;
        var (_, error) = TerrenoService.RegistrarAvance(_obraAvance, c.ItemId, c.Torre, c.Piso, _trabajador.Id, ItemObservacion, _foto);
        // On a service error the dialog closes as well, and the error is shown on the panel behind
        // it.
        if (error != null) { Decir(error, true); ItemAbierto = false; return; }
        ItemAbierto = false;
        // Se vuelve a leer el estado: solo queda lo que falta
        _casilleros = TerrenoService.Casilleros(_obraAvance);
        // Both are captured before ElegirTorre because it picks its own zone and changes _piso.
        // The remembered zone is then restored by Id when it still exists.
        var torreRecordada = Torres.FirstOrDefault(t => t.Elegida);
        int pisoRecordado = _piso;
        if (torreRecordada != null) ElegirTorre(torreRecordada);
        var pisoRec = Pisos.FirstOrDefault(p => p.Id == pisoRecordado);
        if (pisoRec != null) ElegirPiso(pisoRec);
        Decir("«" + c.Item + "» quedó terminado.");
    }

    // ============================================================================================
    // INCONVENIENTE
    // ============================================================================================

    public ObservableCollection<OpcionJornada> ObrasInconv { get; } = new();
    [ObservableProperty] string _inTorre = "";
    [ObservableProperty] string _inPiso = "";
    [ObservableProperty] string _inDescripcion = "";
    private long _obraInconv;

    [RelayCommand]
    private void IrAInconveniente()
    {
        if (_trabajador == null) return;
        Decir("");
        ObrasInconv.Clear();
        foreach (var o in OpcionesObras()) ObrasInconv.Add(o);
        // El inconveniente se informa en la obra que esta ejecutando (igual que el avance),
        // con la torre y piso que se estaban marcando si los hay.
        long obra = Paso == "avance" ? _obraAvance : _obraActual;
        InTorre = Paso == "avance" ? _torre : "";
        // Zone 0 ("General") leaves the zone box empty rather than showing "0".
        InPiso = Paso == "avance" && _piso > 0 ? _piso.ToString() : "";
        InDescripcion = "";
        _foto = null;
        FotoTexto = "Agregar foto";
        var elegida = ObrasInconv.FirstOrDefault(o => o.Id == obra) ?? (ObrasInconv.Count == 1 ? ObrasInconv[0] : null);
        // Cleared first so the save step reports "Elige la obra." when no option matches.
        _obraInconv = 0;
        if (elegida != null) ElegirObraInconv(elegida);
        Paso = "inconveniente";
    }

    public void ElegirObraInconv(OpcionJornada o)
    {
        Marcar(ObrasInconv, o);
        _obraInconv = o.Id;
    }

    [RelayCommand]
    private void GuardarInconveniente()
    {
        if (_trabajador == null) return;
        if (_obraInconv <= 0) { Decir("Elige la obra.", true); return; }
        int zona = 0;
        // A blank zone is saved as 0. Otherwise the text must be a whole number: "3" gives 3, and
        // "3a" is rejected before anything is saved.
        if (InPiso.Trim().Length > 0 && !int.TryParse(InPiso.Trim(), out zona))
        {
            Decir("La zona es un número.", true);
            return;
        }
        var (_, error) = TerrenoService.RegistrarInconveniente(_obraInconv, null, InTorre, zona, InDescripcion, _foto, _trabajador.Id);
        if (error != null) { Decir(error, true); return; }
        Paso = "inicio";
        Refrescar();
        Decir("Inconveniente informado a la oficina.");
    }

    // ============================================================================================
    // MATERIAL: retirar material para la obra o pedirlo a Despensa.
    // ============================================================================================

    public ObservableCollection<OpcionJornada> ObrasMaterial { get; } = new();
    public ObservableCollection<MaterialJornada> Materiales { get; } = new();
    [ObservableProperty] string _buscarMaterial = "";
    [ObservableProperty] MaterialJornada? _material;
    [ObservableProperty] string _cantidadMaterial = "";
    public bool HayMaterial => Material != null;

    partial void OnMaterialChanged(MaterialJornada? value) => OnPropertyChanged(nameof(HayMaterial));

    private long _obraMaterial;

    [RelayCommand]
    private void IrAMaterial()
    {
        // Clearing BuscarMaterial raises OnBuscarMaterialChanged, which empties Materiales and
        // stops because the text is shorter than 2 characters.
        if (_trabajador == null) return;
        Decir("");
        ObrasMaterial.Clear();
        foreach (var o in OpcionesObras()) ObrasMaterial.Add(o);
        Material = null;
        CantidadMaterial = "";
        BuscarMaterial = "";
        Materiales.Clear();
        _obraMaterial = 0;
        // Loads this worker's open Despensa orders. The retiro list is then emptied so a
        // half-built list from a previous visit is dropped.
        CargarPedidos();
        VaciarRetiro();
        var elegida = ObrasMaterial.FirstOrDefault(o => o.Id == _obraActual) ?? (ObrasMaterial.Count == 1 ? ObrasMaterial[0] : null);
        if (elegida != null) ElegirObraMaterial(elegida);
        Paso = "material";
    }

    public void ElegirObraMaterial(OpcionJornada o) { Marcar(ObrasMaterial, o); _obraMaterial = o.Id; }

    /// <summary>Mientras se escribe, se buscan los articulos activos del inventario.</summary>
    partial void OnBuscarMaterialChanged(string value)
    {
        // Results are rebuilt on every change of the search text. Fewer than 2 non-blank
        // characters leave the list empty.
        Materiales.Clear();
        var q = (value ?? "").Trim();
        if (q.Length < 2) return;
        try
        {
            using var cn = Db.Open();
            // Searches active products by name substring, exact code or code prefix. It shows
            // stock from the session's branch, or 0 when there is no inventory row. Exact code
            // matches come first, then names in order, with at most 12 rows.
            foreach (var r in Db.Query(cn,
                @"SELECT p.id, p.codigo, p.nombre, IFNULL(i.stock,0) AS stock, IFNULL(u.abreviatura,'') AS unidad
                    FROM productos p LEFT JOIN inventarios i ON i.producto_id = p.id AND i.sucursal_id = $s
                    LEFT JOIN unidades u ON u.id = p.unidad_id
                   WHERE p.activo = 1 AND (p.nombre LIKE '%' || $t || '%' OR p.codigo = $t OR p.codigo LIKE $t || '%')
                   ORDER BY p.codigo = $t DESC, p.nombre LIMIT 12",
                ("$s", Session.SucursalId), ("$t", q)))
            {
                Materiales.Add(new MaterialJornada
                {
                    Id = Convert.ToInt64(r["id"]), Nombre = Convert.ToString(r["nombre"]) ?? "",
                    Detalle = $"{r["codigo"]} · hay {TerrenoComun.Cant(Convert.ToDouble(r["stock"]))} {r["unidad"]}".Trim()
                });
            }
            // Detalle begins with the product code followed by a space, so this check means the
            // one result's code equals the search text, ignoring case. Typing a full code
            // therefore selects the product at once.
            if (Materiales.Count == 1 && Materiales[0].Detalle.StartsWith(q + " ", StringComparison.OrdinalIgnoreCase))
                ElegirMaterial(Materiales[0]);
        }
        catch { }
    }

    /// <summary>
    /// The results list is emptied once a product is chosen, leaving only the selected product
    /// visible.
    /// </summary>
    public void ElegirMaterial(MaterialJornada m) { Material = m; Materiales.Clear(); }

    [RelayCommand]
    private void CambiarMaterial() { Material = null; BuscarMaterial = ""; }

    /// <summary>
    ///  Retiro de material para la obra: solo con permiso de terreno. Sin permiso, el boton se ve
    ///  pero avisa que lo entrega Despensa.
    /// </summary>
    public ObservableCollection<OpcionJornada> RetiroLista { get; } = new();
    [ObservableProperty] string _retiroBoton = "Retirar";
    public bool HayRetiro => _retiro.Count > 0;
    private void PintarRetiro()
    {
        // The button counts the products: one or none reads "Retirar", and three reads "Retirar
        // los 3 materiales".
        RetiroBoton = _retiro.Count <= 1 ? "Retirar" : $"Retirar los {_retiro.Count} materiales";
        OnPropertyChanged(nameof(HayRetiro));
    }
    private void VaciarRetiro() { _retiro.Clear(); RetiroLista.Clear(); PintarRetiro(); }

    /// <summary>Anade el material y la cantidad de la caja a la lista. obligatorio: salta error si esta vacio.</summary>
    private bool SumarAlRetiro(bool obligatorio)
    {
        // With nothing selected, the result depends on the caller: true when the box is optional
        // (nothing to add), false with a message when required. A chosen product always needs a
        // quantity greater than 0.
        if (Material == null)
        {
            if (obligatorio) Decir("Elige el material.", true);
            return !obligatorio;
        }
        if (!InvComun.LeerCantidad(CantidadMaterial, out double cant) || cant <= 0)
        {
            Decir("Escribe la cantidad.", true);
            return false;
        }
        // _retiro feeds the service and RetiroLista is what the screen shows. They are appended
        // together and cleared together by VaciarRetiro.
        _retiro.Add((Material.Id, cant));
        RetiroLista.Add(new OpcionJornada { Id = Material.Id, Texto = TerrenoComun.Cant(cant) + " · " + Material.Nombre, Detalle = "Para retirar" });
        Material = null;
        CantidadMaterial = "";
        BuscarMaterial = "";
        PintarRetiro();
        return true;
    }

    [RelayCommand]
    private void AgregarAlRetiro()
    {
        if (SumarAlRetiro(obligatorio: true))
            Decir("Agregado. Suma otro material o toca «Retirar».");
    }

    [RelayCommand]
    private void QuitarRetiro() { VaciarRetiro(); Decir("Lista vaciada."); }

    /// <summary>
    /// Read from the session permission on every access and never notified. It also decides the
    /// labels and whether GuardarMaterial may record a withdrawal.
    /// </summary>
    public bool PuedeRetirar => Session.HasPerm("terr_editar");

    public string BotonMaterial => PuedeRetirar ? "Entregar material" : "Pedir material";
    public string MaterialTitulo => PuedeRetirar ? "Entregar material (Despensa)" : "Pedir material a Despensa";
    public string AgregarPedidoTxt => PuedeRetirar ? "No lo tengo: dejarlo como pedido" : "Agregar al pedido";

    /// <summary>El boton acepta uno o varios materiales: lo de la caja y lo de la lista se entregan juntos.</summary>
    [RelayCommand]
    private void GuardarMaterial()
    {
        if (_trabajador == null) return;
        if (!PuedeRetirar)
        {
            Decir("El material lo entrega Despensa: envía tu pedido.", true);
            return;
        }
        if (_obraMaterial <= 0) { Decir("Elige la obra.", true); return; }
        // The product and quantity still in the box are added first. They are required only when
        // the list is empty, so a full list can be sent with the box left blank.
        if (!SumarAlRetiro(obligatorio: _retiro.Count == 0)) return;
        // The whole list is sent in one call and emptied only when the service reports no error.
        // After a failure the list stays and can be sent again.
        var (n, error) = TerrenoService.RetirarVarios(_obraMaterial, _trabajador.Id, _retiro);
        if (error != null) { Decir(error, true); return; }
        VaciarRetiro();
        Decir(n == 1 ? "Retiro anotado." : $"Retiro anotado: {n} materiales.");
    }

    /// <summary>Lo que se va a retirar: (materialId, cantidad).</summary>
    private readonly List<(long Id, double Cantidad)> _retiro = new();

    // ============================================================================================
    // KILOMETRAJE
    // ============================================================================================

    /// <summary>Vehiculos para anotar el kilometraje de la jornada.</summary>
    public ObservableCollection<OpcionJornada> VehiculosKm { get; } = new();
    [ObservableProperty] string _kmActual = "";
    [ObservableProperty] string _kmSalida = "";
    [ObservableProperty] bool _kmPideSalida;
    [ObservableProperty] string _kmLitros = "";
    [ObservableProperty] string _kmMonto = "";
    [ObservableProperty] string _kmUltimo = "";
    [ObservableProperty] string _kmRecorrido = "";
    long _vehiculoKm;
    private List<Vehiculo> _vehiculosKm = new();

    [RelayCommand]
    private void IrAKm()
    {
        if (_trabajador == null) return;
        Decir("");
        VehiculosKm.Clear();
        using (var cn = Db.Open())
            // Vehiculos sin la maquinaria, primero los que el trabajador tiene a cargo
            _vehiculosKm = TerrenoService.Vehiculos(cn, true).Where(v => !v.EsMaquinaria)
                            .OrderByDescending(v => v.ConductorId == _trabajador.Id).ToList();
        foreach (var v in _vehiculosKm)
            VehiculosKm.Add(new OpcionJornada { Id = v.Id, Texto = v.Patente, Detalle = (v.Nombre.Length > 0 ? v.Nombre + " · " : "") + (v.KmActual > 0 ? InvComun.N0(v.KmActual) + " km" : "sin kilometraje anotado") });
        KmActual = "";
        KmSalida = "";
        KmLitros = "";
        KmMonto = "";
        KmUltimo = "";
        KmRecorrido = "";
        _vehiculoKm = 0;
        KmPideSalida = false;
        // The first vehicle is preselected, which sets the known departure mileage and whether the
        // departure box must be shown.
        if (VehiculosKm.Count > 0) ElegirVehiculo(VehiculosKm[0]);
        Paso = "km";
    }

    /// <summary>
    /// The departure mileage is the vehicle's KmActual from the list loaded on entry. When it is 0
    /// or less, the worker must also type a departure reading, once.
    /// </summary>
    public void ElegirVehiculo(OpcionJornada v)
    {
        Marcar(VehiculosKm, v);
        _vehiculoKm = v.Id;
        _kmSalidaConocida = _vehiculosKm.FirstOrDefault(x => x.Id == v.Id)?.KmActual ?? 0;
        KmPideSalida = _kmSalidaConocida <= 0;
        KmUltimo = KmPideSalida
                 ? "Este vehículo todavía no tiene kilometraje: anota también el de salida (solo esta vez)."
                 : "Kilometraje de salida: " + InvComun.N0(_kmSalidaConocida) + " km (la llegada de la jornada anterior).";
        PintarRecorrido();
    }

    /// <summary>El recorrido de hoy = llegada (esta caja) - salida.</summary>
    partial void OnKmActualChanged(string value) => PintarRecorrido();
    partial void OnKmSalidaChanged(string value) => PintarRecorrido();
    /// <summary>
    /// Distance is arrival minus departure, using the typed departure only when one is asked for.
    /// For example, departure 12000 and arrival 12085 shows 85 km. An unreadable arrival, no
    /// departure, or an arrival below the departure shows nothing.
    /// </summary>
    private void PintarRecorrido()
    {
        double salida = KmPideSalida ? (InvComun.LeerNumero(KmSalida, out var s) ? s : 0) : _kmSalidaConocida,
               llegada;
        KmRecorrido = InvComun.LeerNumero(KmActual, out llegada) && salida > 0 && llegada >= salida
                    ? "Recorrido de la jornada: " + InvComun.N0(llegada - salida) + " km" : "";
    }

    /// <summary>
    /// Departure mileage of the chosen vehicle as loaded by IrAKm. GuardarKm checks the arrival
    /// against it when no departure is asked for.
    /// </summary>
    private double _kmSalidaConocida;

    [RelayCommand]
    private void GuardarKm()
    {
        // Blank returns 0 and unreadable text returns -1, so "missing" and "not a number" can be
        // told apart. An arrival fails on either case because it must be above 0.
        double Num(string t) => string.IsNullOrWhiteSpace(t) ? 0 : (InvComun.LeerNumero(t, out var n) ? n : -1);
        if (_trabajador == null) return;
        if (_vehiculoKm <= 0) { Decir("Elige el vehículo en que saliste.", true); return; }
        double actual = Num(KmActual), litros = Num(KmLitros), monto = Num(KmMonto);
        if (actual <= 0) { Decir("Escribe el kilometraje de llegada.", true); return; }
        if (litros < 0 || monto < 0) { Decir("Los litros y el monto son números.", true); return; }
        if (KmPideSalida)
        {
            double salida = Num(KmSalida);
            if (salida <= 0) { Decir("Escribe el kilometraje de salida.", true); return; }
            if (actual < salida) { Decir("La llegada no puede ser menor que la salida.", true); return; }
            // Runs only the first time a vehicle has no mileage, recording the typed departure
            // before the arrival is saved.
            string? fijar = TerrenoService.FijarKmDeSalida(_vehiculoKm, salida);
            if (fijar != null) { Decir(fijar, true); return; }
        }
        else if (actual < _kmSalidaConocida) { Decir($"La llegada no puede ser menor que la salida ({InvComun.N0(_kmSalidaConocida)} km).", true); return; }
        // The record is dated today and tied to the current site only when the worker is on one.
        // Otherwise no site is sent.
        string? error = TerrenoService.RegistrarKm(_vehiculoKm, DateTime.Today, actual, litros, monto,
                            _obraActual > 0 ? _obraActual : null, _trabajador.Id).Item2;
        if (error != null) { Decir(error, true); return; }
        Paso = "inicio";
        Refrescar();
        Decir("Kilometraje de llegada anotado: mañana será el de salida.");
    }

    // ============================================================================================
    // ACUERDO (L 21.719): el trabajador acepta el uso de su ubicacion antes de la primera marca
    // con GPS. Sin el acuerdo, no se marcan llegada ni salida.
    // ============================================================================================

    [ObservableProperty] bool _faltaAcuerdo;
    [ObservableProperty] string _acuerdoTexto = "";
    [ObservableProperty] string _acuerdoFirma = "";
    public bool EnAcuerdo => Paso == "acuerdo";

    [RelayCommand]
    private void IrAAcuerdo()
    {
        if (_trabajador == null) return;
        using var cn = Db.Open();
        // The agreement text is built by the service for this worker. The signature box is cleared
        // on every visit.
        AcuerdoTexto = TerrenoService.TextoConsentimiento(cn, _trabajador);
        AcuerdoFirma = "";
        Decir("");
        Paso = "acuerdo";
    }

    [RelayCommand]
    private void AceptarAcuerdo()
    {
        if (_trabajador == null) return;
        // The typed signature goes to the service, which returns an error text when it refuses. On
        // success, Refrescar reads the worker again and FaltaAcuerdo turns false.
        string? error = TerrenoService.FirmarConsentimiento(_trabajador.Id, AcuerdoFirma);
        if (error != null) { Decir(error, true); return; }
        Paso = "inicio";
        Refrescar();
        Decir("Acuerdo aceptado. Ya puedes marcar tu llegada.");
    }

    // ============================================================================================
    // COLACION · sin foto: salir y volver de colacion.
    // ============================================================================================

    [ObservableProperty] bool _puedeColacion;
    [ObservableProperty] string _botonColacion = "Salir a colación";

    [RelayCommand]
    private async Task Colacion()
    {
        // The break is marked without a photo, and the location is optional. When there is no
        // provider or it fails, the service gets null coordinates instead of the mark being
        // stopped.
        if (_trabajador == null || Ocupado) return;
        Ocupado = true;
        try
        {
            (double Lat, double Lon, double Precision)? pos = null;
            if (Plataforma.ObtenerUbicacion != null)
                try { pos = await Plataforma.ObtenerUbicacion(); }
                catch { pos = null; }
            // The service decides from the stored marks whether this starts or ends the break and
            // returns which one it was. The message depends on that, not on the button label.
            var (tipo, error) = TerrenoService.MarcarColacion(_trabajador.Id, pos?.Lat, pos?.Lon, pos?.Precision);
            // Reloaded before the message so the button text, events and title switch to the new
            // break state.
            Refrescar();
            Decir(error ?? (tipo == "COLACION_INICIO"
                ? $"Colación desde las {DateTime.Now:HH:mm}. Buen provecho."
                : $"De vuelta a las {DateTime.Now:HH:mm}."), error != null);
        }
        finally { Ocupado = false; }
    }

    // ============================================================================================
    // TAREAS PUNTUALES ("Mis tareas")
    //   Lista, empezar y terminar (con sus horas).
    // ============================================================================================

    [ObservableProperty] string _tareasBoton = "Mis tareas";
    [ObservableProperty] string _gastosBoton = "Rendir un gasto";
    public bool EnTareas => Paso == "tareas";

    /// <summary>Tareas abiertas del trabajador (la que esta en curso va marcada).</summary>
    public ObservableCollection<OpcionJornada> MisTareas { get; } = new();
    [ObservableProperty] string _tareasTexto = "";
    private List<Tarea> _tareas = new();

    [RelayCommand]
    private void IrATareas()
    {
        if (_trabajador == null) return;
        Decir("");
        CargarTareas();
        Paso = "tareas";
    }

    /// <summary>
    /// Callers check for a worker first, which the ! relies on. The list is a snapshot that
    /// AbrirTarea searches by Id.
    /// </summary>
    private void CargarTareas()
    {
        using var cn = Db.Open();
        _tareas = TerrenoService.TareasAbiertasDe(cn, _trabajador!.Id);
        MisTareas.Clear();
        // A task in progress is shown flagged, and the detail joins only the parts that are not
        // empty. One example is "EN CURSO · <site> · para el dd-MM-yyyy · de tu cargo", where "de
        // tu cargo" appears when the task has no worker Id.
        foreach (var t in _tareas)
            MisTareas.Add(new OpcionJornada { Id = t.Id, Texto = t.Titulo, Elegida = t.Estado == "EN_CURSO",
                Detalle = string.Join(" · ", new[] { t.Estado == "EN_CURSO" ? "EN CURSO" : t.Atrasada(DateTime.Today) ? "ATRASADA" : "", t.Obra, "para el " + t.Fecha.ToString("dd-MM-yyyy"), t.HorasEstimadas > 0 ? TerrenoComun.Horas(t.HorasEstimadas) + " estimadas" : "", t.TrabajadorId == 0 ? "de tu cargo" : "" }.Where(x => x.Length > 0)) });
        TareasTexto = _tareas.Count == 0
            ? "No tienes tareas asignadas. Lo del estado de avance de la obra se marca en «Avance de la obra»."
            : "Toca una tarea para empezarla o terminarla:";
    }

    /// <summary>El detalle de la tarea abierta: empezar o terminar.</summary>
    [ObservableProperty] bool _tareaAbierta;
    [ObservableProperty] string _tareaTitulo = "";
    [ObservableProperty] string _tareaDetalle = "";
    /// <summary>Las horas de la tarea: las corridas si esta en curso, o las estimadas.</summary>
    [ObservableProperty] string _tareaHoras = "";
    [ObservableProperty] string _tareaNota = "";
    [ObservableProperty] bool _tareaEnCurso;
    public bool TareaPendiente => !TareaEnCurso;
    Tarea? _tarea;

    partial void OnTareaEnCursoChanged(bool value) => OnPropertyChanged(nameof(TareaPendiente));

    /// <summary>
    /// Only tasks from the last loaded snapshot can be opened.
    /// </summary>
    public void AbrirTarea(OpcionJornada o)
    {
        _tarea = _tareas.FirstOrDefault(t => t.Id == o.Id);
        if (_tarea == null) return;
        TareaTitulo = _tarea.Titulo;
        TareaDetalle = _tarea.Detalle;
        TareaEnCurso = _tarea.Estado == "EN_CURSO";
        // The hours box is prefilled with hours elapsed when the task is running, else with the
        // estimate, else left blank. TerminarTarea reports whatever this box holds, so the prefill
        // acts as the default.
        TareaHoras = TareaEnCurso
            ? TerrenoComun.Cant(TerrenoService.HorasCorridas(_tarea))
            : _tarea.HorasEstimadas > 0 ? TerrenoComun.Cant(_tarea.HorasEstimadas) : "";
        TareaNota = "";
        TareaAbierta = true;
    }

    [RelayCommand]
    private void CerrarTarea() { TareaAbierta = false; }

    [RelayCommand]
    private void EmpezarTarea()
    {
        if (_tarea == null || _trabajador == null) return;
        // Whatever the result, the dialog closes and both the task list and home are reloaded. The
        // message uses _tarea, which still points to the task just acted on.
        string? error = TerrenoService.EmpezarTarea(_tarea.Id, null, _trabajador.Id);
        TareaAbierta = false;
        CargarTareas();
        Refrescar();
        Decir(error ?? "Empezaste «" + _tarea.Titulo + "».", error != null);
    }

    [RelayCommand]
    private void TerminarTarea()
    {
        if (_tarea == null || _trabajador == null) return;
        // Hours must be a number above 0; blank or 0 stops the save before the service is called.
        if (!InvComun.LeerNumero(TareaHoras, out double horas) || horas <= 0) { Decir("Indica cuántas horas te tomó.", true); return; }
        string? error = TerrenoService.TerminarTarea(_tarea.Id, horas, TareaNota, null, _trabajador.Id);
        TareaAbierta = false;
        CargarTareas();
        Refrescar();
        Decir(error ?? "«" + _tarea.Titulo + "» quedó terminada.", error != null);
    }

    // ============================================================================================
    // GASTO · rendir la boleta desde terreno
    // ============================================================================================

    public ObservableCollection<OpcionJornada> ObrasGasto { get; } = new();
    public ObservableCollection<OpcionJornada> TiposGasto { get; } = new();
    public ObservableCollection<OpcionJornada> MisGastos { get; } = new();
    [ObservableProperty] string _gastoTexto = "";
    [ObservableProperty] string _gastoTotal = "";
    [ObservableProperty] string _gastoProveedor = "";
    [ObservableProperty] string _gastoNota = "";
    [ObservableProperty] string _gastoFotoTexto = "Fotografiar la boleta o factura";
    long _obraGasto;
    byte[]? _gastoFoto;
    string _tipoGasto = "Otro";
    public bool EnGasto => Paso == "gasto";

    [RelayCommand]
    private void IrAGasto()
    {
        if (_trabajador == null) return;
        Decir("");
        ObrasGasto.Clear();
        foreach (var o in OpcionesObras()) ObrasGasto.Add(o);
        TiposGasto.Clear();
        // Expense types come from the service's key and label pairs. Each option's Id is its
        // position and Clave holds the key saved with the report.
        foreach (var (k, v) in TerrenoService.TiposGasto) TiposGasto.Add(new OpcionJornada { Id = TiposGasto.Count, Texto = v, Clave = k });
        // "Otro" is the default type, with the first type as the fallback when no "Otro" key
        // exists.
        var otro = TiposGasto.FirstOrDefault(t => t.Clave == "Otro") ?? TiposGasto[0];
        ElegirTipoGasto(otro);
        // Each visit starts without a receipt photo and without a reading from an earlier visit.
        _gastoFoto = null;
        _gastoLeido = null;
        GastoFotoTexto = "Fotografiar la boleta o factura";
        GastoTexto = "Toma la foto: la leemos sola y tú revisas antes de guardar. Lo que llegue aquí, lo contesta la oficina (Administración → Rendiciones de gasto o Gastos en campo).";
        // The current site is preselected only when its Id is above 0. Otherwise the only site is
        // used when there is exactly one.
        var elegida = ObrasGasto.FirstOrDefault(o => o.Id == _obraActual && o.Id > 0) ?? (ObrasGasto.Count == 1 ? ObrasGasto[0] : null);
        if (elegida != null) ElegirObraGasto(elegida);
        // El seguimiento de lo rendido: cuanto, hasta cuando y si lo rechazaron
        using (var cn = Db.Open())
        {
            // Lists all of this worker's reports and shows the 14 the service returns first, each
            // with amount, type, date, site, supplier and status.
            var misG = TerrenoService.Rendiciones(cn, null, null, "", _trabajador.Id, -1);
            MisGastos.Clear();
            // When a report's type key is missing from TiposGasto, FirstOrDefault returns a
            // default tuple whose Etiqueta is null, so the label becomes "Otro".
            foreach (var g in misG.Take(14))
                MisGastos.Add(new OpcionJornada { Id = g.Id, Texto = TerrenoComun.Pesos(g.Total) + " · " + (TerrenoService.TiposGasto.FirstOrDefault(t => t.Clave == g.Tipo).Etiqueta ?? "Otro"),
                    Detalle = string.Join(" · ", new[] { g.Fecha.ToString("dd-MM-yyyy"), g.Obra, g.Proveedor, g.EstadoNombre }.Where(x => x.Length > 0)) });
            if (misG.Count == 0) GastoTexto += "\nTodavía no has rendido gastos.";
        }
        Paso = "gasto";
    }

    public void ElegirObraGasto(OpcionJornada o) { Marcar(ObrasGasto, o); _obraGasto = o.Id; }
    public void ElegirTipoGasto(OpcionJornada o) { Marcar(TiposGasto, o); _tipoGasto = o.Clave; }

    /// <summary>Foto → la IA la lee → se preparan los campos.</summary>
    [RelayCommand]
    private async Task FotoGasto()
    {
        // Refuses while another long action runs, since Ocupado is also set here during the
        // reading.
        if (Ocupado) return;
        try
        {
            string? origen = Plataforma.TomarFoto != null ? await Plataforma.TomarFoto()
                              : await Plataforma.ElegirArchivo("Boleta o factura", "jpg,jpeg,png,heic");
            if (origen == null) return;
            var prep = TerrenoComun.PrepararFoto(origen);
            if (prep == null) { Decir("No se pudo leer la foto.", true); return; }
            byte[] bytes = prep;
            // The photo is kept before the reading starts, so it is still attached when the
            // reading fails and the fields are filled by hand.
            _gastoFoto = bytes;
            GastoFotoTexto = "Foto lista · cambiar";
            Ocupado = true;
            GastoTexto = "Leyendo el documento…";
            // The reading runs off the UI thread through Task.Run, and Ocupado is true only for
            // that wait.
            var (gasto, error) = await Task.Run(() => TerrenoService.LeerGastoConIa(bytes));
            Ocupado = false;
            if (gasto == null)
            {
                GastoTexto = "No se pudo leer solo (" + (error ?? "sin respuesta") + "). Elige el tipo de gasto y escribe el total.";
                return;
            }
            _gastoLeido = gasto;
            // Only fields the reading supplied are applied: the type when its key exists, and the
            // total only when above 0.
            var t = TiposGasto.FirstOrDefault(x => x.Clave == gasto.Tipo);
            if (t != null) ElegirTipoGasto(t);
            if (gasto.Total > 0) GastoTotal = InvComun.N0(gasto.Total);
            GastoProveedor = gasto.Proveedor;
            GastoTexto = $"Leído: {gasto.Documento} {gasto.Folio} de {gasto.Proveedor}. Revisa el tipo y el total, y guarda.";
        }
        catch (Exception ex)
        {
            Ocupado = false;
            Decir("No se pudo tomar la foto: " + ex.Message, true);
        }
    }

    private GastoLeido? _gastoLeido;

    [RelayCommand]
    private void GuardarGasto()
    {
        if (_trabajador == null) return;
        // The total comes from the box the worker may have edited, not from the reading.
        if (!InvComun.LeerNumero(GastoTotal, out double total) || total <= 0)
        {
            Decir("Escribe el total del gasto.", true);
            return;
        }
        // El neto y el IVA solo se guardan si corresponden al total que quedo
        var g = _gastoLeido;
        // Net and VAT are kept only when the read total is within 1 of the total entered. For
        // example, read 11900 and typed 11900 keeps them, while typed 12000 saves 0 for both.
        bool desgloseOk = g != null && Math.Abs(g.Total - total) < 1;
        // When there was no reading, date, tax id and folio fall back to today and blanks. The
        // document type falls back to "Boleta" when a photo exists and "Sin documento" otherwise.
        // The origin is "IA" or "MANUAL".
        var (_, error) = TerrenoService.GuardarRendicion(null, _trabajador.Id,
            _obraGasto > 0 ? _obraGasto : null, g?.Fecha ?? DateTime.Today, _tipoGasto,
            GastoProveedor, g?.Rut ?? "", g?.Documento ?? (_gastoFoto != null ? "Boleta" : "Sin documento"),
            g?.Folio ?? "", desgloseOk ? g!.Neto : 0, desgloseOk ? g!.Iva : 0,
            total, _gastoFoto, g != null ? "IA" : "MANUAL", g?.Confianza ?? 0, GastoNota);
        if (error != null) { Decir(error, true); return; }
        Paso = "inicio";
        Refrescar();
        Decir("Gasto enviado a la oficina para su revisión.");
    }

    // ============================================================================================
    // PEDIDO A DESPENSA · el stock no se toca.
    // ============================================================================================

    public ObservableCollection<OpcionJornada> Pedido { get; } = new();
    public ObservableCollection<OpcionJornada> MisPedidos { get; } = new();
    private readonly List<(long Id, double Cantidad)> _pedido = new();
    [ObservableProperty] string _pedidoBoton = "Enviar el pedido a Despensa";
    public bool HayPedido => _pedido.Count > 0;

    [RelayCommand]
    private void AgregarAlPedido()
    {
        // An order for Despensa does not touch stock. It only collects product Ids and quantities
        // until EnviarPedido sends them.
        if (Material == null) { Decir("Elige el material.", true); return; }
        if (!InvComun.LeerCantidad(CantidadMaterial, out double cantidad) || cantidad <= 0)
        {
            Decir("Escribe la cantidad.", true);
            return;
        }
        // _pedido is sent to the service and Pedido is what the screen shows. They are added and
        // cleared together.
        _pedido.Add((Material.Id, cantidad));
        Pedido.Add(new OpcionJornada { Id = Material.Id, Texto = TerrenoComun.Cant(cantidad) + " · " + Material.Nombre, Detalle = "En el pedido" });
        // The button counts the items once there is more than one, for example "(2 materiales)".
        PedidoBoton = _pedido.Count <= 1 ? "Enviar el pedido a Despensa" : $"Enviar el pedido a Despensa ({_pedido.Count} materiales)";
        OnPropertyChanged(nameof(HayPedido));
        Material = null;
        CantidadMaterial = "";
        BuscarMaterial = "";
        Decir("Agregado al pedido. Suma otro material o envíalo.");
    }

    [RelayCommand]
    private void EnviarPedido()
    {
        if (_trabajador == null) return;
        if (_obraMaterial <= 0) { Decir("Elige la obra.", true); return; }
        // A product still in the box with a quantity typed is added before sending.
        // AgregarAlPedido reports failure only through Decir, so AvisoEsError is checked: its
        // success message sets the flag back to false.
        if (Material != null && CantidadMaterial.Trim().Length > 0)
        {
            AgregarAlPedido();                                // si quedo el material a medio escribir, se incluye
            if (AvisoEsError) return;
        }
        if (_pedido.Count == 0) { Decir("Agrega al menos un material al pedido.", true); return; }
        // Each item goes to the service as a nullable product Id with blank text fields and its
        // quantity. The service returns the number shown in the confirmation.
        var (_, numero, error) = TerrenoService.CrearRequisicion(DateTime.Today, null, _obraMaterial,
            _trabajador.Id, "", _pedido.Select(l => ((long?)l.Id, "", l.Cantidad, "")).ToList());
        if (error != null) { Decir(error, true); return; }
        // Reloads the open orders so the new one appears. The request list is emptied once sent.
        _pedido.Clear();
        Pedido.Clear();
        PedidoBoton = "Enviar el pedido a Despensa";
        OnPropertyChanged(nameof(HayPedido));
        CargarPedidos();
        Decir($"Pedido N° {numero} enviado a Despensa. Te lo entregan de la bodega o lo mandan a compra.");
    }

    /// <summary>
    /// Only orders still open for the worker are shown, meaning those in the Pedida, Revisada or
    /// Comprar states, with at most 12.
    /// </summary>
    private void CargarPedidos()
    {
        using var cn = Db.Open();
        MisPedidos.Clear();
        foreach (var x in TerrenoService.RequisicionesDe(cn, _trabajador!.Id)
                              .Where(x => x.Estado is TerrenoService.EstReq.Pedida or TerrenoService.EstReq.Revisada
                                                     or TerrenoService.EstReq.Comprar).Take(12))
            MisPedidos.Add(new OpcionJornada { Id = x.Id, Texto = x.EstadoNombre + " · " + x.NumeroVisible, Detalle = x.Fecha.ToString("dd-MM-yyyy") + (x.Item.Length > 0 ? " · " + x.Item : "") });
    }

    // ============================================================================================
    // MAESTRANZA · las horas en una orden del taller
    // El operario elige la orden: el reloj arranca en esa orden. Cuando termina con ella, o cambia
    // de trabajo, lo detiene.
    // ============================================================================================

    public ObservableCollection<OpcionJornada> OrdenesTaller { get; } = new();
    [ObservableProperty] string _maestranzaBoton = "Maestranza (taller)";
    [ObservableProperty] string _maestranzaTexto = "";
    [ObservableProperty] string _maestranzaNota = "";
    [ObservableProperty] string _maestranzaCantidad = "";
    /// <summary>Lo que se esta trabajando en la orden.</summary>
    public ObservableCollection<OpcionJornada> PiezasTaller { get; } = new();
    private string _piezaTaller = "";
    [ObservableProperty] bool _maestranzaEnCurso;
    long _ordenTallerEnCurso;
    public bool EnMaestranza => Paso == "maestranza";

    [RelayCommand]
    private void IrAMaestranza()
    {
        if (_trabajador == null) return;
        Decir("");
        CargarMaestranza();
        Paso = "maestranza";
    }

    /// <summary>
    /// The first record returned for this worker is taken as the session in progress. Its start
    /// time goes on the home button, and MaestranzaEnCurso blocks starting another order.
    /// </summary>
    private void RefrescarMaestranza(SqliteConnection cn)
    {
        var h = _trabajador == null ? null
                   : TerrenoService.HorasMaestranza(cn, 0, _trabajador.Id, true).FirstOrDefault();
        MaestranzaEnCurso = h != null;
        MaestranzaBoton = h != null
            ? $"Maestranza · trabajando desde las {h.Inicio:HH:mm}"
            : "Maestranza (taller)";
    }

    private void CargarMaestranza()
    {
        using var cn = Db.Open();
        // Each open order is listed, and the one this worker is timing is flagged. Its Id is kept
        // in _ordenTallerEnCurso, or 0 when none, and photos and attachments are tied to it.
        var enCurso = _trabajador == null ? null
                        : TerrenoService.HorasMaestranza(cn, 0, _trabajador.Id, true).FirstOrDefault();
        OrdenesTaller.Clear();
        _ordenTallerEnCurso = enCurso?.OrdenId ?? 0;
        foreach (var m in TerrenoService.OrdenesMaestranza(cn, soloAbiertas: true))
        {
            bool este = enCurso?.OrdenId == m.Id;
            string piezas = string.Join(", ", m.Piezas.Select(p => TerrenoComun.Cant(p.Cantidad) + " " + p.Descripcion));
            OrdenesTaller.Add(new OpcionJornada
            {
                Id = m.Id, Texto = m.Patente + " · " + m.Equipo, Clave = (m.Urgente ? "URGENTE · " : "") + m.Estado,
                Elegida = este, Detalle = string.Join(" · ", new[]
                {
                    m.Falla, piezas,
                    este ? "↳ trabajando desde las " + enCurso!.Inicio.ToString("HH:mm")
                         : m.Estado == "EN_CURSO" ? "trabajando otro" : "",
                }.Where(x => x.Length > 0))
            });
        }
        // The button state and the attachments list are refreshed with the same connection after
        // the order list.
        RefrescarMaestranza(cn);
        CargarDocumentosTaller(cn);
    }

    public void ElegirOrdenTaller(OpcionJornada o)
    {
        if (_trabajador == null) return;
        // Only one order at a time: the running one must be finished before another can be
        // started.
        if (MaestranzaEnCurso)
        {
            Decir("Termina primero la orden en la que estás trabajando.", true);
            return;
        }
        string? error = TerrenoService.EmpezarMaestranza(o.Id, _trabajador.Id);
        // Reloaded whatever the result, so the flagged order and the button follow what the
        // service stored.
        CargarMaestranza();
        Decir(error ?? "Empezaste. Cuando termines o cambies de trabajo, toca «Terminar».", error != null);
    }

    [RelayCommand]
    private void TerminarMaestranza()
    {
        if (_trabajador == null) return;
        // La cantidad trabajada (opcional) se anota en el avance de la orden en el mismo paso.
        double cant = 0;
        // The piece count is optional. Blank means no production record, and anything typed must
        // be a number above 0.
        if (MaestranzaCantidad.Trim().Length > 0)
        {
            if (!InvComun.LeerCantidad(MaestranzaCantidad, out cant) || cant <= 0)
            {
                Decir("La cantidad de piezas es un número mayor que 0.", true);
                return;
            }
        }
        // Both values are copied before the session ends because CargarMaestranza below resets
        // _ordenTallerEnCurso to 0 once nothing is running.
        long ordenQueSigue = _ordenTallerEnCurso;             // se ancla ANTES de terminar
        string piezaQueSigue = _piezaTaller;
        var (horas, error) = TerrenoService.TerminarMaestranza(_trabajador.Id, null, MaestranzaNota);
        // Production is recorded only when ending the session succeeded, pieces were given and
        // there was an order. For example, 2.5 hours and 4 pieces gives a message with both.
        if (error == null && cant > 0 && ordenQueSigue > 0)
            error = TerrenoService.AnotarProduccion(ordenQueSigue, _trabajador.Id,
                                                    DateTime.Today, piezaQueSigue, cant, "").Item2;
        CargarMaestranza();
        Decir(error ?? "Listo: " + TerrenoComun.Horas(horas) + (cant > 0 ? " y " + TerrenoComun.Cant(cant) + " piezas" : "")
            + " anotadas en la orden.", error != null);
    }

    public void ElegirPiezaTaller(OpcionJornada o)
    {
        // The piece chosen here is sent with the production record when the order is finished.
        Marcar(PiezasTaller, o);
        _piezaTaller = o.Clave;
    }

    // ============================================================================================
    // EVENTOS DE LA JORNADA + PROGRAMA DE HOY
    //   Entrada · Salida a colacion · Regreso de colacion · Salida.
    // ============================================================================================

    /// <summary>Los cuatro eventos de hoy y la hora exacta a la que se marcaron.</summary>
    public ObservableCollection<EventoJornada> EventosHoy { get; } = new();
    public ObservableCollection<OpcionJornada> ProgramaHoy { get; } = new();
    [ObservableProperty] string _programaTexto = "";
    [ObservableProperty] string _programaTitulo = "Actividades de hoy";
    public bool HayPrograma => ProgramaHoy.Count > 0;
    /// <summary>
    /// Tied to the same "terr_editar" permission as material withdrawals.
    /// </summary>
    public bool EsMeson => PuedeRetirar;

    /// <summary>
    /// Rebuilds the four event tiles and the crew program from today's stored marks. It runs after
    /// EstaEnObra is set, because each tile's state is computed from it.
    /// </summary>
    private void RefrescarEventos(SqliteConnection cn)
    {
        EventosHoy.Clear();
        ProgramaHoy.Clear();
        if (_trabajador == null) { OnPropertyChanged(nameof(HayPrograma)); return; }

        // Lo de hoy, con su hora exacta, viene de las marcaciones que ya existen
        var hoy = TerrenoService.Marcaciones(cn, DateTime.Today, DateTime.Today, 0, _trabajador.Id, 5000)
                  .OrderBy(m => m.Momento).ToList();
        // Returns the time of the latest mark of that type today, or empty when there is none,
        // because the list is sorted by time.
        string Hora(string tipo)
        {
            var m = hoy.LastOrDefault(x => x.Tipo == tipo);
            return m == null ? "" : m.Momento.ToString("HH:mm");
        }
        bool colEnCurso = TerrenoService.EnColacion(cn, _trabajador.Id);
        bool colacionHecha = hoy.Any(m => m.Tipo == "COLACION_FIN");
        // A SALIDA counts as the end of the day only when the worker is no longer on site. A
        // SALIDA followed by a new ENTRADA is not shown as the day's exit.
        bool salioDelTrabajo = !EstaEnObra && hoy.Any(m => m.Tipo == "SALIDA");

        // Entrada · por la pantalla de marcar
        EventosHoy.Add(new EventoJornada { Clave = "ENTRADA", Titulo = "Entrada",
            Hora = Hora("ENTRADA"), Hecho = Hora("ENTRADA").Length > 0 && EstaEnObra, Activo = !EstaEnObra });

        // Salida a colacion · sin foto
        EventosHoy.Add(new EventoJornada { Clave = "COLACION_INICIO", Titulo = "Salida a colación",
            Hora = Hora("COLACION_INICIO"), Hecho = Hora("COLACION_INICIO").Length > 0, Activo = EstaEnObra && !colEnCurso && !colacionHecha });

        // Regreso de colacion · tambien sin foto
        EventosHoy.Add(new EventoJornada { Clave = "COLACION_FIN", Titulo = "Regreso de colación",
            Hora = Hora("COLACION_FIN"), Hecho = colacionHecha, Activo = EstaEnObra && colEnCurso });

        // Salida al termino del trabajo · mientras no este en colacion
        EventosHoy.Add(new EventoJornada { Clave = "SALIDA", Titulo = "Salida",
            Hora = salioDelTrabajo ? Hora("SALIDA") : "", Hecho = salioDelTrabajo, Activo = EstaEnObra && !colEnCurso });

        // Programa de hoy de la cuadrilla
        var cua = TerrenoService.CuadrillaDe(cn, _trabajador.Id);
        // The program is shown one row per activity, and rows done by anyone in the crew show that
        // person's first name and the time.
        var programa = TerrenoService.ProgramaDe(cn, _trabajador.Id, DateTime.Today);
        foreach (var p in programa)
        {
            ProgramaHoy.Add(new OpcionJornada
            {
                Id = p.Id, Texto = p.Actividad, Elegida = p.Hecha, Clave = p.Hecha ? "HECHA" : "",
                Detalle = string.Join(" · ", new[] { p.Obra, p.Lugar, p.Hecha ? $"✓ Hecha por {p.HechoPor.Split(' ')[0]} a las {p.HechoEn:HH:mm}" : "Toca cuando esté hecha" }.Where(x => x.Length > 0)),
            });
        }
        // Without a crew, the title stays generic and the text explains that the office must
        // assign one.
        ProgramaTitulo = cua != null ? $"Actividades de hoy · {cua.Nombre}" : "Actividades de hoy";
        ProgramaTexto = cua == null
            ? "No estás en una cuadrilla: la oficina te asigna a una y aquí verás lo programado."
            : programa.Count == 0
                ? $"Tu cuadrilla ({cua.Integrantes}) no tiene actividades programadas para hoy."
                : $"Cuadrilla: {cua.Integrantes}. Basta con que la marque uno.";
        OnPropertyChanged(nameof(HayPrograma));
    }

    /// <summary>Marcar uno de los cuatro eventos. Entrada y Salida al trabajo van por la pantalla de
    /// marcar (foto + ubicacion); la colacion se marca directo.</summary>
    public void TocarEvento(EventoJornada e)
    {
        // Inactive tiles do nothing. Entrada and Salida both open the marking screen, which
        // decides by _leToca what to mark, while both break tiles call Colacion, which toggles.
        if (!e.Activo) return;
        if (e.Clave == "ENTRADA" || e.Clave == "SALIDA")
            IrAMarcarCommand.Execute(null);
        else
            ColacionCommand.Execute(null);
    }

    /// <summary>Marca una actividad de la lista · queda a nombre de la cuadrilla, en el avance de la obra.</summary>
    public void MarcarActividad(OpcionJornada o)
    {
        if (_trabajador == null) return;
        // A "HECHA" Clave marks rows already done, so a second tap only shows a note and never
        // calls the service.
        if (o.Clave == "HECHA") { Decir("Esa actividad ya está marcada."); return; }
        var (quedaEnAvance, error) = TerrenoService.MarcarPrograma(o.Id, _trabajador.Id);
        // Reloaded before the message so the row turns into its done state. The service says
        // whether the activity also went into site progress.
        Refrescar();
        Decir(error ?? (quedaEnAvance
            ? "Actividad hecha: quedó en el avance de la obra, a nombre de la cuadrilla."
            : "Actividad marcada como hecha."), error != null);
    }

    // ============================================================================================
    // PROCEDIMIENTOS (de solo lectura)
    // ============================================================================================

    public bool EnProcedimientos => Paso == "procedimientos";
    public bool EnProcedimiento => Paso == "procedimiento";

    public ObservableCollection<OpcionJornada> ProcedimientosLista { get; } = new();
    public ObservableCollection<PasoJornada> ProcPasos { get; } = new();
    [ObservableProperty] string _procTitulo = "";
    [ObservableProperty] string _procReferencia = "";
    [ObservableProperty] string _procAutor = "";
    [ObservableProperty] string _procedimientosTexto = "";
    public bool ProcTieneReferencia => ProcReferencia.Length > 0;
    public bool ProcTieneAutor => ProcAutor.Length > 0;

    partial void OnProcReferenciaChanged(string value) => OnPropertyChanged(nameof(ProcTieneReferencia));
    partial void OnProcAutorChanged(string value) => OnPropertyChanged(nameof(ProcTieneAutor));

    [RelayCommand]
    private void IrAProcedimientos()
    {
        // A loading error is only logged. The list then stays empty and the "no procedures yet"
        // text is shown.
        Decir("");
        ProcedimientosLista.Clear();
        try
        {
            using var cn = Db.Open();
            foreach (var p in TerrenoService.Procedimientos(cn, true))
                ProcedimientosLista.Add(new OpcionJornada
                {
                    Id = p.Id, Texto = p.Titulo,
                    Detalle = string.Join(" · ", new[] { p.Referencia, p.Pasos == 1 ? "1 paso" : $"{p.Pasos} pasos" }.Where(x => x.Length > 0)),
                });
        }
        catch (Exception ex) { Bitacora.Escribir("MiJornada.Procedimientos", ex); }
        ProcedimientosTexto = ProcedimientosLista.Count == 0
            ? "Todavía no hay procedimientos cargados. La oficina los agrega en Terreno → Estados de avance y procedimientos."
            : "Toca un procedimiento para leerlo paso a paso.";
        Paso = "procedimientos";
    }

    public void AbrirProcedimiento(OpcionJornada o)
    {
        // The steps are cleared first. A missing procedure or an error returns before Paso
        // changes, so the list panel stays visible.
        ProcPasos.Clear();
        try
        {
            using var cn = Db.Open();
            var p = TerrenoService.Procedimientos(cn, false).FirstOrDefault(x => x.Id == o.Id);
            if (p == null) return;
            ProcTitulo = p.Titulo;
            ProcReferencia = p.Referencia;
            ProcAutor = p.Autor.Length > 0 ? "Elaborado por " + p.Autor : "";
            foreach (var x in TerrenoService.PasosDe(cn, p.Id))
                ProcPasos.Add(new PasoJornada { Numero = x.Numero, Titulo = x.Titulo, Texto = x.Texto });
            // Loads the attachments stored under "procedimiento" for this Id and then raises the
            // flag that shows or hides that section.
            Documentos(cn, ProcDocumentos, "procedimiento", p.Id);
            OnPropertyChanged(nameof(ProcTieneDocumentos));
        }
        catch (Exception ex) { Bitacora.Escribir("MiJornada.Procedimiento", ex); return; }
        Paso = "procedimiento";
    }

    /// <summary>
    /// Goes back to the list without reloading it, since the procedures panel is read-only.
    /// </summary>
    [RelayCommand]
    private void VolverAProcedimientos() => Paso = "procedimientos";

    // ============================================================================================
    // ADJUNTOS de los procedimientos y de las ordenes de maestranza: verlos y sumar fotos del trabajo.
    // ============================================================================================

    public ObservableCollection<OpcionJornada> ProcDocumentos { get; } = new();
    public ObservableCollection<OpcionJornada> TallerDocumentos { get; } = new();
    public bool ProcTieneDocumentos => ProcDocumentos.Count > 0;
    public bool TallerTieneDocumentos => TallerDocumentos.Count > 0;

    /// <summary>
    /// Fills the given list with the attachments stored for one owner kind and Id. The detail joins
    /// extension and description when present.
    /// </summary>
    private static void Documentos(SqliteConnection cn, ObservableCollection<OpcionJornada> lista,
                                   string de, long id)
    {
        lista.Clear();
        foreach (var a in PrivoRix.Services.Adjuntos.De(cn, de, id))
            lista.Add(new OpcionJornada
            {
                Id = a.Id, Texto = a.Nombre,
                Detalle = string.Join(" · ", new[] { a.Extension, a.Detalle }.Where(x => x.Length > 0)),
            });
    }

    private void CargarDocumentosTaller(SqliteConnection cn)
    {
        // With no order in progress the Id is 0, and the list holds whatever the attachment
        // service returns for it.
        Documentos(cn, TallerDocumentos, "maestranza", _ordenTallerEnCurso);
        OnPropertyChanged(nameof(TallerTieneDocumentos));
    }

    /// <summary>Abrir un adjunto con el programa del equipo que lo reconozca.</summary>
    public void AbrirDocumento(OpcionJornada o)
    {
        // Opening is left to the attachment service. Only its error text is shown.
        string? error = PrivoRix.Services.Adjuntos.Abrir(o.Id);
        if (error != null) Decir(error, true);
    }

    /// <summary>Foto del trabajo para la orden de maestranza en curso (la camara en el celular,
    ///  un archivo en el computador).</summary>
    [RelayCommand]
    private async Task FotoTaller()
    {
        // Work photos need an order in progress, since they are attached to it.
        if (_trabajador == null || _ordenTallerEnCurso <= 0) return;
        try
        {
            string? origen = Plataforma.TomarFoto != null ? await Plataforma.TomarFoto()
                              : await Plataforma.ElegirArchivo("Foto del trabajo", "jpg,jpeg,png,heic");
            if (origen == null) return;
            byte[]? foto = TerrenoComun.PrepararFoto(origen);
            if (foto == null) { Decir("No se pudo leer la foto.", true); return; }
            AdjuntarFotoTaller(foto);
        }
        catch (Exception ex)
        {
            Decir("No se pudo tomar la foto: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Public so a photo obtained elsewhere can be attached. It is checked again because nothing
    /// guarantees an order is still running.
    /// </summary>
    public void AdjuntarFotoTaller(byte[] foto)
    {
        if (_trabajador == null || _ordenTallerEnCurso <= 0) return;
        // The file name uses the worker's first name and a timestamp with dots instead of colons,
        // for example "Foto de <name> dd-MM-yyyy HH.mm.ss.jpg", because colons are not allowed in
        // Windows file names.
        string? error = PrivoRix.Services.Adjuntos.Agregar("maestranza", _ordenTallerEnCurso,
            $"Foto de {_trabajador.Nombre.Split(' ')[0]} {DateTime.Now:dd-MM-yyyy HH.mm.ss}.jpg", foto);
        // The attachments are reloaded whatever the result, so a saved photo appears in the list
        // right away.
        using (var cn = Db.Open()) CargarDocumentosTaller(cn);
        Decir(error ?? "Foto guardada en la orden: la oficina la verá en unos segundos.", error != null);
    }
}
