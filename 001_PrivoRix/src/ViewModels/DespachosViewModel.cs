/*
 * Drives a dispatch screen. It loads sale lines through DespachoService using the filter fields,
 * lets the user tick lines into a per-user draft stored with DespachoBorrador, and holds the state
 * of the generate, done, history, detail, confirm and delivery-profile panels. The constructor
 * assigns defaults and the saved draft with _cargando raised, so filter changes start no query,
 * then loads once. Each load rebuilds Lineas, re-ticks the drafted lines that are still pending,
 * and calls RevisarBorrador to re-validate the draft and refresh the selection summary. Refrescar
 * repeats the profile and line loads, plus the history load once history has been loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using PrivoRix.Views;

namespace PrivoRix.ViewModels;

public partial class DespachosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Table names the screen exposes as the data it depends on; the code reads them only as a list
    /// of names.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "despachos", "ventas", "ventas_detalles", "ventas_documentos", "clientes", "despacho_perfiles" };

    /// <summary>
    /// False while any one of the six overlay panels is open, so an outside refresh does not
    /// rebuild the lists behind a panel the user is working in.
    /// </summary>
    public bool PuedeRefrescarSolo =>
        !GenerarAbierto && !FichaAbierta && !ListoAbierto && !ConfirmarAbierto && !PerfilesAbierto && !BorradorAbierto;

    public void Refrescar()
    {
        // Profiles are reloaded before the lines because CargarLineas puts PerfilActivoId into its
        // filter.
        CargarPerfilesReparto(-1);
        CargarLineas();
        // History is only queried again if it has been loaded before, so a history tab that was
        // never opened costs no query.
        if (_historialCargado)
            CargarHistorial();
    }

    /// <summary>
    /// While true, Recargar and RecargarAlTeclear return at once, so property assignments during
    /// construction start no load.
    /// </summary>
    private bool _cargando;
    /// <summary>
    /// Refrescar reloads the history only when this is true.
    /// </summary>
    private bool _historialCargado;

    public DespachosViewModel()
    {
        _cargando = true;
        // Defaults are the first item of each list: "pendiente" for delivery state and the empty
        // value ("Todas") for payment.
        EstadoEntregaSel = EstadosEntrega[0];
        PagoSel = CondicionesPago[0];
        EstadoHistorialSel = EstadosHistorial[0];
        CargarPerfilesReparto(-1);
        LeerFiltros();
        // The saved draft is restored before the first load so CargarLineas can re-tick the lines
        // the user had already chosen.
        _borrador.AddRange(DespachoBorrador.Leer(Session.UserId));
        _cargando = false;
        // This is the single initial load, run after _cargando is cleared.
        CargarLineas();
    }

    [ObservableProperty] private int _pestania;

    // Filtros
    [ObservableProperty] private string _filtroCliente = "";
    [ObservableProperty] private string _filtroProducto = "";
    /// <summary>
    /// CargarLineas falls back to these same defaults, 30 days back to today, when either date is
    /// cleared to null.
    /// </summary>
    [ObservableProperty] private DateTime? _desde = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private ComboItemTexto? _estadoEntregaSel;
    [ObservableProperty] private ComboItemTexto? _pagoSel;
    [ObservableProperty] private bool _incluirPublico;

    private void Recargar() { if (!_cargando) CargarLineas(); }

    /// <summary>Al teclear se espera un poco para no consultar por cada letra.</summary>
    private void RecargarAlTeclear()
    {
        // Typing during construction is ignored, like in Recargar.
        if (_cargando) return;
        // One timer is created lazily and reused for every keystroke.
        _teclado ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Stopping and restarting resets the 350 ms window on each keystroke: letters typed 100 ms
        // apart load once, 350 ms after the last one.
        _teclado.Stop();
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // this runs.
        _teclado.Tick -= AlTerminarDeTeclear;
        _teclado.Tick += AlTerminarDeTeclear;
        _teclado.Start();
    }

    private DispatcherTimer? _teclado;
    private void AlTerminarDeTeclear(object? sender, EventArgs e)
    {
        // Stopped first so a single pause produces one load, not one every 350 ms.
        _teclado?.Stop();
        CargarLineas();
    }

    /// <summary>
    /// Valor is what goes to the service filter; CargarLineas sends "pendiente" when nothing is
    /// selected.
    /// </summary>
    public List<ComboItemTexto> EstadosEntrega { get; } = new()
    {
        new("pendiente", "Pendientes de despacho"),
        new("en_despacho", "En despacho"),
        new("entregado", "Entregados"),
        new("todos", "Todos"),
    };

    /// <summary>
    /// "Todas" carries the empty value, the same one CargarLineas sends when no payment condition
    /// is selected.
    /// </summary>
    public List<ComboItemTexto> CondicionesPago { get; } = new()
    {
        new("", "Todas"), new("debe", "Debe (por cobrar)"), new("pagado", "Pagado"),
    };

    public ObservableCollection<LineaDespachoRow> Lineas { get; } = new();
    public ObservableCollection<DespachoAbiertoItem> Abiertos { get; } = new();

    /// <summary>
    /// Computed from Abiertos, so CargarLineas raises its change notice by hand after refilling the
    /// collection.
    /// </summary>
    public bool HayAbiertos => Abiertos.Count > 0;

    [ObservableProperty] private string _mensajeLineas = "";
    [ObservableProperty] private bool _mensajeLineasEsError;
    [ObservableProperty] private string _resumenLineas = "";
    [ObservableProperty] private string _resumenSeleccion = "";
    [ObservableProperty] private bool _haySeleccion;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _marcaGlobal;

    /// <summary>
    /// While true, AlMarcarFila still updates the draft in memory but skips saving and the summary,
    /// so a bulk rebuild does not write the draft once per row.
    /// </summary>
    private bool _marcandoTodas;

    [ObservableProperty] private bool _hayPendientes;
    [ObservableProperty] private bool _hayBorrador;
    [ObservableProperty] private bool _hayCiudadesBorrador;
    [ObservableProperty] private bool _hayCaidasBorrador;

    [RelayCommand]
    public void CargarLineas()
    {
        // Any pending keystroke timer is cancelled, so a load started another way is not followed
        // by a redundant one.
        _teclado?.Stop();
        try
        {
            var (lineas, abiertos) = DespachoService.Lineas(new DespachoService.Filtro(
                Desde ?? DateTime.Today.AddDays(-30), Hasta ?? DateTime.Today,
                FiltroCliente, FiltroProducto, EstadoEntregaSel?.Valor ?? "pendiente",
                IncluirPublico, PagoSel?.Valor ?? "", PerfilActivoId));

            // Raised around the rebuild; RevisarBorrador below updates the summary once at the
            // end.
            _marcandoTodas = true;
            Lineas.Clear();
            foreach (var l in lineas)
            {
                // Only pending lines are re-ticked from the draft; drafted entries that are not
                // listed stay in _borrador untouched.
                var fila = new LineaDespachoRow(l) { Marcada = l.Pendiente && _borrador.Contains(l.Clave) };
                // The lambda captures this row, so each row reports its own tick.
                fila.AlMarcar = () => AlMarcarFila(fila);
                Lineas.Add(fila);
            }
            _marcandoTodas = false;

            Abiertos.Clear();
            foreach (var a in abiertos)
                Abiertos.Add(new DespachoAbiertoItem(a, AgregarA));
            OnPropertyChanged(nameof(HayAbiertos));

            // Empty when rows exist; otherwise the text names the active profile when one is
            // selected.
            MensajeLineas = Lineas.Count == 0
                ? (PerfilActivoId > 0
                    ? $"No hay ventas para despachar del perfil «{PerfilRepartoSel?.Nombre}» con estos filtros."
                    : "No hay ventas para despachar con estos filtros.")
                : "";
            MensajeLineasEsError = false;
            RevisarBorrador();
            GuardarFiltros();
        }
        catch (Exception ex)
        {
            // Cleared here too because the exception may hit mid-loop; left raised, later ticks
            // would never be saved.
            _marcandoTodas = false;
            Lineas.Clear();
            MensajeLineas = "No se pudo cargar: " + ex.Message;
            MensajeLineasEsError = true;
            ActualizarSeleccion();
        }
    }

    // ───────────── Seleccion ─────────────

    /// <summary>
    /// Lo que el usuario ya eligió. Vive aparte de lo que se ve en la tabla para que no se pierda
    /// al filtrar, ordenar o cambiar de pestaña. Se guarda en la base para que sobreviva a que se
    /// cierre el programa a mitad de preparar un despacho grande.
    /// </summary>
    private readonly List<DespachoBorrador.Entrada> _borrador = new();
    /// <summary>
    /// Line data for each draft key; a key with no entry here is left out of Elegidas.
    /// </summary>
    private readonly Dictionary<DespachoBorrador.Entrada, DespachoService.Linea> _datosBorrador = new();
    private List<DespachoBorrador.Caida> _caidasBorrador = new();

    [ObservableProperty] private string _resumenBorrador = "";
    [ObservableProperty] private string _ciudadesBorrador = "";
    [ObservableProperty] private string _avisoCaidasBorrador = "";
    [ObservableProperty] private string _tituloBorrador = "Borrador del manifiesto";
    public ObservableCollection<BorradorRow> BorradorFilas { get; } = new();

    [ObservableProperty] private bool _borradorAbierto;

    /// <summary>
    /// Mira si lo guardado sigue valiendo. Un pedido que se anuló o ya se despachó no sale en la
    /// lista y antes se quedaba ahí, inflando el contador, hasta que se limpiaba el borrador entero.
    /// </summary>
    private void RevisarBorrador()
    {
        try
        {
            // Revisar splits the draft into lines that are still valid and dropped ones (Caidas);
            // only the valid ones get data.
            var revision = DespachoBorrador.Revisar(_borrador);
            _datosBorrador.Clear();
            foreach (var l in revision.Validas) _datosBorrador[l.Clave] = l;
            _caidasBorrador = revision.Caidas;
        }
        catch (Exception ex) { Bitacora.Escribir("DespachosViewModel.RevisarBorrador", ex); }
        ActualizarSeleccion();
        // The open draft panel is refilled so it matches the new check.
        if (BorradorAbierto) LlenarBorrador();        // si el panel está abierto hay que repintar
    }

    [ObservableProperty] private string _mensajeBorrador = "";

    /// <summary>Una línea se marcó o se desmarcó en la tabla.</summary>
    private void AlMarcarFila(LineaDespachoRow fila)
    {
        // Only rows that can be dispatched change the draft; other rows return early without
        // saving.
        if (fila.Marcada && fila.Puede)
        {
            // Contains keeps each key in the draft once, even if a row is ticked twice.
            if (!_borrador.Contains(fila.Clave)) _borrador.Add(fila.Clave);
            _datosBorrador[fila.Clave] = fila.Dato;
            // si antes se había echado, al volver a elegirla ya se incluye y no aparece en caídas
            _caidasBorrador.RemoveAll(c => c.Entrada == fila.Clave);
        }
        else if (fila.Puede)
        {
            _borrador.Remove(fila.Clave);
            _datosBorrador.Remove(fila.Clave);
        }
        else return;

        // During a bulk rebuild the change stays in memory; CargarLineas saves nothing per row.
        if (_marcandoTodas) return;
        GuardarBorrador();
        ActualizarSeleccion();
    }

    /// <summary>Lo guarda al toque, así no se pierde si se cierra el programa a mitad.</summary>
    private void GuardarBorrador()
    {
        // The whole draft list is written for the current user on each tick.
        DespachoBorrador.Guardar(Session.UserId, _borrador);
    }

    /// <summary>Marca o desmarca la línea, si se puede despachar.</summary>
    public void Alternar(LineaDespachoRow fila)
    {
        // Rows that cannot be dispatched ignore the toggle.
        if (fila.Puede) fila.Marcada = !fila.Marcada;
    }

    /// <summary>
    /// Keeps draft order and skips keys without data: draft [A, B, C] with data for A and C gives
    /// [A, C].
    /// </summary>
    public List<DespachoService.Linea> Elegidas => _borrador
        .Where(_datosBorrador.ContainsKey)
        .Select(e => _datosBorrador[e])
        .ToList();

    /// <summary>
    /// Counts every draft key, including ones without data, so it can be larger than
    /// Elegidas.Count.
    /// </summary>
    public int LineasEnBorrador => _borrador.Count;

    // ───────────── Generar ─────────────

    [ObservableProperty] private bool _generarAbierto;
    [ObservableProperty] private bool _generarEsRetiro;
    [ObservableProperty] private string _generarResumen = "";
    [ObservableProperty] private string _generarCiudades = "";
    [ObservableProperty] private DateTime? _generarFecha = DateTime.Today;
    [ObservableProperty] private string _generarResponsable = "";
    [ObservableProperty] private string _generarVehiculo = "";
    [ObservableProperty] private string _generarObs = "";
    [ObservableProperty] private string _estadoGenerar = "";
    [ObservableProperty] private string _generarAvisoCaidas = "";

    // ───────────── Listo ─────────────

    [ObservableProperty] private bool _listoAbierto;
    private long _listoId;
    [ObservableProperty] private string _listoTitulo = "";
    [ObservableProperty] private string _listoTexto = "";
    [ObservableProperty] private string _estadoListo = "";

    // ───────────── Historial ─────────────

    public List<ComboItemTexto> EstadosHistorial { get; } = new()
    {
        new("", "Todos"),
        new("PREPARADO", "Preparado"),
        new("EN RUTA", "En ruta"),
        new("ENTREGADO", "Entregado"),
        new("ANULADO", "Anulado"),
    };

    [ObservableProperty] private ComboItemTexto? _estadoHistorialSel;
    [ObservableProperty] private string _buscarHistorial = "";
    /// <summary>
    /// History defaults to 60 days back and 30 days ahead, a wider window than the 30-day window
    /// for lines.
    /// </summary>
    [ObservableProperty] private DateTime? _histDesde = DateTime.Today.AddDays(-60);
    [ObservableProperty] private DateTime? _histHasta = DateTime.Today.AddDays(30);
    private DispatcherTimer? _tecladoHist;
    public ObservableCollection<DespachoRow> Historial { get; } = new();
    [ObservableProperty] private string _mensajeHistorial = "";
    [ObservableProperty] private bool _mensajeHistorialEsError;

    // ───────────── Ficha ─────────────

    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private int _fichaPestania;
    [ObservableProperty] private bool _fichaEditable;
    [ObservableProperty] private string _fichaTitulo = "";
    [ObservableProperty] private string _fichaBloqueo = "";
    [ObservableProperty] private DateTime? _fichaFecha;
    [ObservableProperty] private ComboItemTexto? _fichaEstadoSel;
    [ObservableProperty] private string _fichaResponsable = "";
    [ObservableProperty] private string _fichaVehiculo = "";
    [ObservableProperty] private string _fichaObs = "";
    [ObservableProperty] private string _fichaContenidoTitulo = "Contenido";
    [ObservableProperty] private string _estadoFicha = "";
    [ObservableProperty] private bool _estadoFichaEsError;
    private DespachoService.Cabecera _ficha;

    public List<ComboItemTexto> EstadosFicha { get; } = new()
    {
        new("PREPARADO", "Preparado"),
        new("EN RUTA", "En ruta"),
        new("ENTREGADO", "Entregado"),
        new("ANULADO", "Anulado"),
    };

    public ObservableCollection<ContenidoDespachoRow> Contenido { get; } = new();
    [ObservableProperty] private bool _fichaEntregaEditable;
    [ObservableProperty] private bool _marcaGlobalEntrega;
    [ObservableProperty] private bool _hayMarcadasEntrega;
    [ObservableProperty] private bool _hayMarcables;
    private bool _marcandoEntrega;
    [ObservableProperty] private string _resumenEntrega = "";
    [ObservableProperty] private bool _hayAnuladasContenido;
    [ObservableProperty] private string _textoQuitarAnulados = "Quitar anulados";

    /// <summary>
    /// Shown when asking the user to confirm removing lines from a dispatch.
    /// </summary>
    private const string TextoQuitarConfirmar = "Las líneas quitadas vuelven a «Por despachar» y puedes agregarlas a otro despacho.";

    // ───────────── Confirmar ─────────────

    [ObservableProperty] private bool _confirmarAbierto;
    [ObservableProperty] private bool _confirmarEsAnular;
    [ObservableProperty] private string _confirmarTitulo = "";
    [ObservableProperty] private string _confirmarTexto = "";
    [ObservableProperty] private string _confirmarBoton = "Sí, guardar";
    private Action? _alConfirmar;

    // ───────────── Perfiles de reparto ─────────────

    public ObservableCollection<ComboItemTexto> PerfilesReparto { get; } = new();
    [ObservableProperty] private ComboItemTexto? _perfilRepartoSel;
    private string _filtrosGuardados = "";

    [ObservableProperty] private bool _perfilesAbierto;
    public ObservableCollection<ComboItemTexto> PerfilesEditor { get; } = new();
    [ObservableProperty] private ComboItemTexto? _perfilEditorSel;
    [ObservableProperty] private string _perfilNombre = "";
    public ObservableCollection<NodoCatalogoRow> NodosCatalogo { get; } = new();
    [ObservableProperty] private NodoCatalogoRow? _nodoSel;
    [ObservableProperty] private string _buscarProductoPerfil = "";
    public ObservableCollection<ProductoPerfilRow> ProductosNodo { get; } = new();
    public ObservableCollection<ProductoPerfilRow> ProductosPerfil { get; } = new();
    [ObservableProperty] private bool _todosEnNodo;
    [ObservableProperty] private string _textoTodosEnNodo = "Todos los mostrados";
    [ObservableProperty] private bool _hayProductosNodo;
    [ObservableProperty] private string _mensajeProductosNodo = "";
    [ObservableProperty] private bool _hayProductosPerfil;
    [ObservableProperty] private string _tituloProductosPerfil = "Productos del perfil (0)";
    [ObservableProperty] private string _tituloSegDelPerfil = "Del perfil (0)";
    [ObservableProperty] private string _estadoPerfiles = "";
    [ObservableProperty] private bool _estadoPerfilesEsError;
    [ObservableProperty] private string _tituloPerfiles = "Nuevo perfil de reparto";
    [ObservableProperty] private bool _perfilExistente;
    private long _perfilEditId;
    private bool _armandoEditor;
    /// <summary>
    /// A set of ids, so adding the same product twice keeps one entry.
    /// </summary>
    private readonly HashSet<long> _perfilSel = new();
    private readonly Dictionary<long, ProductoPerfilRow> _filasCatalogo = new();
}
