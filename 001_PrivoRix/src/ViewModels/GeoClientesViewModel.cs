/*
 * View model for a client map. It holds the map layer, centre, zoom, pins and territories, and the
 * working state of several panels: card editor, new-business report, follow-up task, activity,
 * territory, route, saved filters and export. Loading starts in the constructor through
 * Cargar(true). Refrescar reloads with Cargar(false) and then calls CentrarEnPendiente.
 * PuedeRefrescarSolo lets callers skip an automatic reload while any panel, drawing or pin move is
 * active. Short notices go through MostrarAviso, which sets the text and background colour and
 * clears the text again after a delay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class GeoClientesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Callback handed in through the constructor; it is null whenever the constructor is called
    /// without an argument.
    /// </summary>
    private readonly Action<string>? _irA;

    /// <summary>
    /// The toolkit generates a public property from each [ObservableProperty] field, such as
    /// CapaElegida here, that raises change notification. The null! initializer leaves this field
    /// null until something assigns it, despite its non-nullable type.
    /// </summary>
    [ObservableProperty] private ComboItemTexto _capaElegida = null!;

    [ObservableProperty] private GeoCaja _vista;
    /// <summary>
    /// Also starts as null through null!, so reads before the first assignment see null.
    /// </summary>
    [ObservableProperty] private EncuadreMapa _encuadre = null!;
    [ObservableProperty] private bool _mapaCalor;

    [ObservableProperty] private bool _dibujando;

    [ObservableProperty] private bool _pantallaCompleta;

    [ObservableProperty] private PinMapa? _pinSeleccionado;
    /// <summary>
    /// A non-null value here is enough to make PuedeRefrescarSolo false.
    /// </summary>
    [ObservableProperty] private PinMapa? _pinMoviendo;
    [ObservableProperty] private IReadOnlyList<GeoPunto>? _ruta;
    [ObservableProperty] private bool _rutaRecta;
    [ObservableProperty] private bool _avisoEsError;

    public DialogoInv Dialogo { get; } = new();

    // --- El mapa (capa, zoom y encuadre) ---

    public List<ComboItemTexto> Capas { get; } =
    [
        new("OpenStreetMap", "OpenStreetMap"),
        new("Satelite", "Satélite"),
        new("Topografia", "Topografía"),
    ];

    /// <summary>
    /// Starting map state, in place until some code assigns these properties.
    /// </summary>
    [ObservableProperty] private CapaMapa _capa = CapaMapa.OpenStreetMap;
    [ObservableProperty] private double _centroLat = -40.574;
    [ObservableProperty] private double _centroLng = -73.132;
    [ObservableProperty] private int _zoom = 8;

    /// <summary>
    /// Empty arrays rather than null, so bindings always get a list to enumerate.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<PinMapa> _pines = Array.Empty<PinMapa>();
    [ObservableProperty] private IReadOnlyList<TerritorioMapa> _territoriosMapa = Array.Empty<TerritorioMapa>();
    [ObservableProperty] private string _conteoTexto = "0 clientes";
    [ObservableProperty] private string _aviso = "";
    /// <summary>
    /// Same green that MostrarAviso picks for a notice that is neither an error nor positive.
    /// </summary>
    [ObservableProperty] private string _avisoFondo = "#34c759";

    /// <summary>
    /// Plain lists raise no change events, so filling them alone does not update any binding.
    /// </summary>
    private readonly List<UbicacionGeo> _ubicaciones = new();
    private readonly List<PinMapa> _pinesClientes = new();
    private readonly List<PinMapa> _pinesLeads = new();
    private readonly List<PinMapa> _pinesRuta = new();

    [ObservableProperty] private bool _hojaCategoriasAbierta;

    // --- El editor de la tarjeta ---

    [ObservableProperty] private bool _editandoTarjeta;

    private (double lat, double lng) _posAntesDeMover;

    [ObservableProperty] private bool _buscandoDireccion;
    [ObservableProperty] private bool _buscandoPoi;

    // --- Reportar un negocio que no está en la base ---

    [ObservableProperty] private bool _leadAbierto;
    [ObservableProperty] private ComboItem? _leadCategoria;
    private GeoPunto _leadPunto;
    private bool _leadConTarea;

    // --- Tarea de seguimiento ligada a este cliente ---
    [ObservableProperty] private bool _tareaAbierta;
    [ObservableProperty] private string? _tareaTipo;
    [ObservableProperty] private ComboItemTexto? _tareaPrioridad;
    [ObservableProperty] private DateTime? _tareaFecha;
    [ObservableProperty] private string? _tareaAsignado;
    private long _tareaClienteId;

    // --- Actividad ---
    [ObservableProperty] private bool _actividadAbierta;
    [ObservableProperty] private ComboItemTexto? _actTipo;
    [ObservableProperty] private DateTime? _actFecha;
    [ObservableProperty] private bool _actSeguimiento;
    private long _actClienteId;

    // --- Territorios: definir una zona en el mapa y listar/eliminar las existentes ---
    [ObservableProperty] private bool _territorioAbierto;

    // --- Armar una ruta ---
    [ObservableProperty] private bool _rutaAbierta;
    [ObservableProperty] private bool _calculandoRuta;

    // --- Guardar / cargar combinaciones de filtros ---
    [ObservableProperty] private bool _filtrosAbierto;

    // --- Exportar ---
    [ObservableProperty] private bool _exportarAbierto;

    private List<(long Id, string Nombre, string? Color)> _categorias = new();

    private List<(long Id, string Texto)> _comunas = new();

    private List<(long Id, string Nombre)> _clientesRapidos = new();

    public List<ComboItem> CategoriasCombo { get; private set; } = new();
    public List<string> ComunasNombres { get; private set; } = new();
    public List<ComboItem> Zonas { get; private set; } = new();
    public List<ComboItem> Vendedores { get; private set; } = new();

    private PinMapa? _pinDireccion;

    /// <summary>
    /// Column list only, with no SELECT or FROM. The query that embeds it must supply the cli, cat
    /// and co aliases. COALESCE turns a null note into an empty string.
    /// </summary>
    private const string SelectUbicacion = @"
        cli.id AS cliente_id, cli.razon_social AS nombre, cli.contacto, cli.telefono, cli.email,
        cat.name AS categoria, cli.categoria_id, co.id AS comuna_id, co.comuna AS ciudad,
        COALESCE(cli.notas,'') AS nota";

    // --- Estado ---

    public const string ClaveSinEstado = "sin";

    private bool _sincronizandoFiltros;

    private int _totalEstados;

    [ObservableProperty] private ComboItem? _zonaElegida;
    private bool _cambiandoZona;

    [ObservableProperty] private string _edAlias = "";
    [ObservableProperty] private string _edContacto = "";
    [ObservableProperty] private string _edEmail = "";
    [ObservableProperty] private string _edTelefono = "";
    [ObservableProperty] private string _edNota = "";
    [ObservableProperty] private ComboItem? _edCategoria;

    [ObservableProperty] private string _direccionTexto = "";
    [ObservableProperty] private string _poiTexto = "";

    [ObservableProperty] private string _leadRazon = "";
    [ObservableProperty] private string _leadDireccion = "";
    [ObservableProperty] private string _leadTelefono = "";
    [ObservableProperty] private string _leadEmail = "";
    [ObservableProperty] private string _leadContacto = "";
    [ObservableProperty] private string _leadNotas = "";
    [ObservableProperty] private string _leadError = "";

    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "clientes", "clientes_ubicaciones", "categories", "comunas", "territorios_venta", "usuarios" };

    /// <summary>
    /// Ordinal comparison keeps the chosen keys unique, case-sensitive and iterated in ordinal
    /// order, whatever order they were added in.
    /// </summary>
    private readonly SortedSet<string> _estadosElegidos = new(StringComparer.Ordinal);

    [ObservableProperty] private string _filtroNombre = "";
    [ObservableProperty] private string _comunaTexto = "";
    private string _filtroComuna = "";

    public List<CategoriaGeo> ChipsEstado { get; private set; } = new();
    /// <summary>
    /// Keys are compared ordinally and case-sensitively, matching _estadosElegidos.
    /// </summary>
    private Dictionary<string, int> _conteosEstado = new(StringComparer.Ordinal);

    public List<CategoriaGeo> CategoriasHoja { get; private set; } = new();

    // --- Tarea de seguimiento ---

    public List<ComboItemTexto> Prioridades { get; } =
        PrivoRix.Services.CrmTareas.Prioridades.Select(p => new ComboItemTexto(p, char.ToUpperInvariant(p[0]) + p[1..])).ToList();
    [ObservableProperty] private string _tareaClienteNombre = "";
    [ObservableProperty] private List<string> _tareaTipos = new();

    [ObservableProperty] private string _tareaTitulo = "";
    [ObservableProperty] private string _tareaDescripcion = "";
    [ObservableProperty] private string _tareaHora = "10:00";
    [ObservableProperty] private List<string> _asignables = new();

    [ObservableProperty] private string _tareaError = "";

    // --- Actividad ---

    public List<ComboItemTexto> TiposActividad { get; } =
        PrivoRix.Services.CrmActividades.Tipos.Select(t => new ComboItemTexto(t.Valor, t.Etiqueta)).ToList();
    [ObservableProperty] private string _actClienteNombre = "";
    [ObservableProperty] private string _actDescripcion = "";
    [ObservableProperty] private string _actResultado = "";

    public const string Yo = "(Yo)";

    // --- Territorios: definición y listado ---

    public List<string> ColoresTerritorio { get; } =
        new() { "#0a84ff", "#34c759", "#ff9500", "#ff3b30", "#af52de", "#ffcc00", "#5ac8fa", "#8e8e93" };
    private List<(TerritorioMapa Mapa, long VendedorId, string Nombre, string NombreVendedor)> _territorios = new();
    [ObservableProperty] private long _terrId;
    [ObservableProperty] private ComboItem? _terrVendedor;
    [ObservableProperty] private string _terrNombre = "";
    [ObservableProperty] private string _terrColor = "#0a84ff";
    [ObservableProperty] private string _terrNotas = "";
    [ObservableProperty] private string _terrError = "";

    private string _terrPoligono = "";

    [ObservableProperty] private string _rutaBuscar = "";
    [ObservableProperty] private string _rutaContador = "0 seleccionados";

    /// <summary>
    /// Observable collection, so the view sees adds and removals. _rutaClientes below is a plain
    /// list with no notifications.
    /// </summary>
    public ObservableCollection<ClienteRutaGeo> RutaClientesVisibles { get; } = new();
    private readonly List<ClienteRutaGeo> _rutaClientes = new();

    // --- Guardar y cargar combinaciones ---

    public const string ClaveFiltros = "geo_filtros_guardados";

    [ObservableProperty] private string _filtroNuevoNombre = "";
    [ObservableProperty] private string _filtrosError = "";

    public List<FiltroGeo> FiltrosGuardados { get; private set; } = new();

    /// <summary>
    /// Field initializers have already run when the body starts. _irA is set before Cargar(true),
    /// so anything Cargar reaches can already see the callback.
    /// </summary>
    public GeoClientesViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        Cargar(true);
    }

    /// <summary>
    /// Evaluated on every read, so a permission change in Session shows up the next time the
    /// property is read.
    /// </summary>
    public bool PuedeEditar => PrivoRix.Services.Session.HasPerm("geo_editar");

    /// <summary>
    /// Trims and lowercases first; null, empty or whitespace gives "". A value without '#' is
    /// looked up in NombreAHex, and the hex is returned on a hit. Any other value comes back
    /// lowercased as it is, for example " #0A84FF " becomes "#0a84ff".
    /// </summary>
    public static string NormalizarColor(string? c)
    {
        var s = (c ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0) return "";
        if (!s.StartsWith('#') && NombreAHex.TryGetValue(s, out var hex)) return hex;
        return s;
    }

    /// <summary>
    /// Normalizes first, so colour names and hex in any case reach EmojiDeColor in one form.
    /// </summary>
    public static string Emoji(string? color) => ClientesViewModel.EmojiDeColor(NormalizarColor(color));

    /// <summary>
    /// error takes precedence over positivo when both are true.
    /// </summary>
    private void MostrarAviso(string texto, bool error = false, bool positivo = false)
    {
        Aviso = texto;
        AvisoEsError = error;
        AvisoFondo = error ? "#ff3b30" : positivo ? "#0a84ff" : "#34c759";
        // Captures the text shown now, so the timer clears the notice only if it was not replaced
        // in the meantime.
        var marca = texto;
        try
        {
            // Runs once after 3.2 seconds. Any exception while scheduling is swallowed by the
            // empty catch, and the notice then stays until the next change.
            DispatcherTimer.RunOnce(() =>
            {
                if (Aviso == marca) Aviso = "";
            }, TimeSpan.FromSeconds(3.2));
        }
        catch
        {
        }
    }

    /// <summary>
    /// True only when no editor, dialog, panel, drawing or pin move is active.
    /// </summary>
    public bool PuedeRefrescarSolo =>
        !EditandoTarjeta && PinMoviendo is null && !Dibujando && !Dialogo.Abierto
        && !TerritorioAbierto && !RutaAbierta && !FiltrosAbierto && !ExportarAbierto
        && !TareaAbierta && !ActividadAbierta && !LeadAbierto && !HojaCategoriasAbierta;

    /// <summary>
    /// Cargar runs before CentrarEnPendiente, so centring works on freshly loaded data.
    /// </summary>
    public void Refrescar()
    {
        Cargar(false);
        CentrarEnPendiente();
    }

    /// <summary>Solo para abrir el mapa directo en un cliente puntual: el siguiente
    /// <see cref="Refrescar"/> la consume.</summary>
    public static long? ClientePendiente { get; set; }
}
