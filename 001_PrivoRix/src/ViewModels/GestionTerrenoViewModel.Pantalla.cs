/*
 * Holds the bindable state of a field-management screen covering cost centres, staff tasks, an
 * efficiency ranking, expense reports, dispatch guides, material requests, workshop orders and
 * hours, plus the form fields of each of its dialogs. The string Modo picks one section. The Ve
 * helper and the Ve*, Btn*, TituloPagina and SubtituloPagina properties all derive from Modo, so
 * one class serves both a combined view and each single-section page. Most fields are
 * CommunityToolkit [ObservableProperty] backing fields, from which the toolkit generates public
 * notifying properties named without the underscore. The constructor sets a default period and
 * filters and loads once, and the period commands reset the range and load again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Gestión de terreno: costos por obra, tareas del personal y eficiencia.</summary>
public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Qué parte de la gestión se muestra: costos, tareas, ranking, gastos,
    /// guías, peticiones u horas. Vacío muestra todo.</summary>
    public string Modo { get; init; } = "";

    /// <summary>
    /// Status text for the user. Aviso writes it together with EstadoEsError, so the text and its
    /// red flag change as a pair.
    /// </summary>
    [ObservableProperty] private string _estado = "";

    /// <summary>
    /// These collections are created once and exposed without setters, so the view binds to one
    /// instance for the object's lifetime and contents change in place.
    /// </summary>
    public ObservableCollection<CentroCostoRow> Centros { get; } = new();
    public ObservableCollection<TareaRow> Tareas { get; } = new();
    public ObservableCollection<EficienciaRow> Ranking { get; } = new();
    public ObservableCollection<AnalisisPlanoRow> AnalisisPlanos { get; } = new();
    /// <summary>
    /// A private plain list, not bound to the view, kept beside the bound AnalisisPlanos
    /// collection.
    /// </summary>
    private System.Collections.Generic.List<AnalisisPlanoRow> _analisisTodos = new();
    public System.Collections.Generic.IReadOnlyList<string> ComplejidadesFiltro { get; } =
        new[] { "Todas", "Alta", "Media", "Baja", "Sin definir" };
    /// <summary>
    /// Starts on "Todas", the first ComplejidadesFiltro entry, so the initial selection is one of
    /// the offered items. The filter also offers "Sin definir" besides the three grades.
    /// </summary>
    [ObservableProperty] private string _anComplejidad = "Todas";
    [ObservableProperty] private string _anBuscar = "";
    /// <summary>
    /// The analysis counters start as the string "0", and their *Sub companions start empty.
    /// </summary>
    [ObservableProperty] private string _kAnOrdenes = "0";
    [ObservableProperty] private string _kAnCon = "0";
    [ObservableProperty] private string _kAnConSub = "";
    [ObservableProperty] private string _kAnSin = "0";
    [ObservableProperty] private string _kAnPlanos = "0";
    [ObservableProperty] private string _kAnPlanosSub = "";
    [ObservableProperty] private string _anVacio = "";
    /// <summary>El visor rápido de fotos (overlay dentro de la ventana).</summary>
    public VisorFotosViewModel Visor { get; } = new();

    /// <summary>Todo lo que esta pantalla le consulta a su base. Se escribe a propósito y no se
    /// deriva, para que un cambio que agregue una tabla obligue a mirar aquí.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        { "terr_tareas", "terr_rendiciones", "terr_guias", "terr_requisiciones",
          "terr_maestranza", "terr_maestranza_horas", "terr_maestranza_produccion",
          "terr_maestranza_revisiones", "terr_veh_km", "ventas", "obra_gastos",
          "terr_marcaciones", "obras" };
    public ObservableCollection<RendicionRow> Rendiciones { get; } = new();
    public ObservableCollection<GuiaRow> Guias { get; } = new();

    // KPIs
    [ObservableProperty] private string _kIngresos = "—";
    /// <summary>
    /// Money, margin and best-worker figures start as an em dash and counts as "0", so before any
    /// load the view shows a dash for amounts and zero for counts.
    /// </summary>
    [ObservableProperty] private string _kCostos = "—";
    [ObservableProperty] private string _kUtilidad = "—";
    [ObservableProperty] private string _kMargen = "—";
    [ObservableProperty] private string _kCentros = "0";
    [ObservableProperty] private string _kTareasAbiertas = "0";
    [ObservableProperty] private string _kTareasAtrasadas = "0";
    [ObservableProperty] private string _kTareasTerminadas = "0";
    [ObservableProperty] private string _kCumplimiento = "—";
    [ObservableProperty] private string _kPorRevisar = "0";
    [ObservableProperty] private string _kMontoPorRevisar = "—";
    [ObservableProperty] private string _kAprobado = "—";
    [ObservableProperty] private string _kMejor = "—";

    // --- Tarea nueva ---
    public List<ComboItem> ObrasVigentes { get; private set; } = new();
    /// <summary>
    /// Unlike the ObservableCollections, these combo lists are plain Lists behind private setters.
    /// The auto-properties raise no notification of their own, so a replaced list reaches the view
    /// only if a change notification is raised for it.
    /// </summary>
    public List<ComboItem> TrabajadoresActivos { get; private set; } = new();
    [ObservableProperty] private string _tCargo = "";
    public List<string> CargosCombo { get; private set; } = new();
    /// <summary>
    /// One attribute on a multi-name field declaration generates a property for each name: TTitulo,
    /// TDetalle, THoras and TError.
    /// </summary>
    [ObservableProperty] private string _tTitulo = "", _tDetalle = "", _tHoras = "", _tError = "";
    [ObservableProperty] private string _tareaTitulo = "";

    // --- Terminar tarea ---
    [ObservableProperty] private string _terminarTitulo = "";
    [ObservableProperty] private string _fHoras = "";
    [ObservableProperty] private string _fNota = "", _fError = "";

    // --- Rendición nueva ---
    public IReadOnlyList<string> TiposRendicion { get; } = TerrenoService.TiposRendicion;
    /// <summary>
    /// These lists are taken from TerrenoService static members at construction rather than built
    /// here.
    /// </summary>
    public IReadOnlyList<string> DocumentosRendicion { get; } = TerrenoService.DocumentosRendicion;
    /// <summary>
    /// Initial selections of the expense type and document combos.
    /// </summary>
    [ObservableProperty] private string _rTipo = "Otro";
    [ObservableProperty] private string _rDocumento = "Boleta";
    [ObservableProperty] private string _rProveedor = "", _rRut = "", _rFolio = "";
    [ObservableProperty] private string _rNeto = "", _rIva = "", _rTotal = "";
    [ObservableProperty] private string _rNota = "", _rError = "";
    [ObservableProperty] private string _rendTitulo = "";
    /// <summary>El texto del recuadro de lectura.</summary>
    [ObservableProperty] private string _rLectura = "";
    [ObservableProperty] private bool _rEditable = true;
    /// <summary>
    /// A plain private field, not observable, defaulting to "MANUAL"; changing it notifies nothing.
    /// </summary>
    private string _rOrigen = "MANUAL";
    [ObservableProperty] private string _rechazoMotivo = "";
    [ObservableProperty] private string _rechazoError = "";

    // --- Guía de despacho ---
    public IReadOnlyList<string> MotivosGuia { get; } = TerrenoService.MotivosGuia;
    public List<ComboItem> VehiculosCombo { get; private set; } = new();
    public List<string> ProductosGuia { get; private set; } = new();
    /// <summary>
    /// A private map from product text to a long value, kept apart from the public ProductosGuia
    /// string list.
    /// </summary>
    private Dictionary<string, long> _productosGuia = new();
    /// <summary>
    /// Lines of the guide being drafted. Adds and removals reach the view through the collection's
    /// own notifications.
    /// </summary>
    public ObservableCollection<LineaGuiaNueva> GLineas { get; } = new();
    /// <summary>
    /// Defaults to the first MotivosGuia entry. Indexing [0] in a field initializer throws if that
    /// list is empty, which makes construction fail.
    /// </summary>
    [ObservableProperty] private string _gMotivo = TerrenoService.MotivosGuia[0];
    [ObservableProperty] private string _gDestinatario = "", _gRut = "", _gDireccion = "", _gObservacion = "";
    [ObservableProperty] private string _gError = "";
    [ObservableProperty] private string _gOrdenCompra = "";
    [ObservableProperty] private string _gContacto = "", _gContactoFono = "";
    [ObservableProperty] private string _gRecibe = "", _gCiudad = "";

    // --- Recepción de la guía ---
    [ObservableProperty] private string _recepTitulo = "", _recepError = "";
    [ObservableProperty] private string _rcRecibidoPor = "", _rcRut = "", _rcObservacion = "";
    public IReadOnlyList<string> CondicionesGuia { get; } = TerrenoService.CondicionesGuia;
    /// <summary>
    /// The guide's attached documents are held in their own AdjuntosVM instance, created with this
    /// view model.
    /// </summary>
    public AdjuntosVM DocumentosGuia { get; } = new();

    // --- Confirmación ---
    [ObservableProperty] private string _confirmarTexto = "";
    [ObservableProperty] private string _confirmarBoton = "Aceptar";

    // --- Maestranza ---
    public ObservableCollection<OrdenMaestranzaRow> Maestranza { get; } = new();
    public ObservableCollection<HorasHombreRow> HorasHombre { get; } = new();
    /// <summary>
    /// Workshop order counts start at "0", while hour and cost totals start as an em dash.
    /// </summary>
    [ObservableProperty] private string _kMzAbiertas = "0", _kMzListas = "0";
    [ObservableProperty] private string _kMzHoras = "—", _kMzCosto = "—";
    [ObservableProperty] private string _kHhTotal = "—", _kHhCosto = "—";
    [ObservableProperty] private string _kHhInstalacion = "—", _kHhMaestranza = "—";
    public ObservableCollection<PiezaNueva> MzPiezas { get; } = new();
    public List<ComboItem> ObrasMaestranza { get; private set; } = new();
    [ObservableProperty] private string _mzDescripcion = "";
    [ObservableProperty] private string _mzObservacion = "";
    [ObservableProperty] private string _mzError = "";
    /// <summary>
    /// The product search view model is created once and exposed get-only, like Visor.
    /// </summary>
    public BuscadorProductosViewModel Buscador { get; } = new();

    // --- Horas de una orden de maestranza ---
    [ObservableProperty] private string _mzHorasTitulo = "";
    [ObservableProperty] private string _mhNota = "";
    [ObservableProperty] private string _mhError = "";
    [ObservableProperty] private string _mhHorasTodos = "";
    public ObservableCollection<string> MhAnotadas { get; } = new();

    public List<string> MhPiezas { get; private set; } = new();
    [ObservableProperty] private string _mhPieza = "";
    public ObservableCollection<PersonaHorasRow> MhPersonas { get; } = new();
    /// <summary>
    /// MhElegidos uses the same row type as MhPersonas but is a separate collection instance.
    /// </summary>
    public ObservableCollection<PersonaHorasRow> MhElegidos { get; } = new();
    /// <summary>
    /// Each EtapasTaller entry is projected to ComboItemTexto(Clave, Nombre). Prepend then puts
    /// ("", "(Sin indicar)") first, so the combo always opens with an empty key meaning no stage.
    /// The list is built once per instance.
    /// </summary>
    public List<ComboItemTexto> MhEtapas { get; } = TerrenoService.EtapasTaller
        .Select(e => new ComboItemTexto(e.Clave, e.Nombre)).Prepend(new ComboItemTexto("", "(Sin indicar)")).ToList();
    private string _etapaOrden = "";

    // --- Materiales de una orden ---
    [ObservableProperty] private string _mzMaterialTitulo = "";
    [ObservableProperty] private string _mmProducto = "";
    [ObservableProperty] private string _mmCantidad = "";
    [ObservableProperty] private string _mmError = "";

    // --- Horas de producción: el avance por pieza y KPIs ---
    public ObservableCollection<ProduccionRow> ProduccionFilas { get; } = new();
    /// <summary>
    /// PiezasFiltro starts with only the all-pieces label, and PiezaFiltro holds that same string.
    /// The selection therefore matches an item even before any pieces are loaded.
    /// </summary>
    public List<string> PiezasFiltro { get; private set; } = new() { "(Todas las piezas)" };
    [ObservableProperty] private string _piezaFiltro = "(Todas las piezas)";
    [ObservableProperty] private string _kPrTotal = "—", _kPrOperarios = "0", _kPrPorHora = "—";
    [ObservableProperty] private string _kPrMejor = "—", _kPrMejorSub = "";

    // --- Petición de materiales (solicitud de taller) ---
    public ObservableCollection<RequisicionRow> Requisiciones { get; } = new();
    [ObservableProperty] private string _kReqPendientes = "0", _kReqConFalta = "0";
    [ObservableProperty] private string _kReqAtrasadas = "0", _kReqEntregadas = "0";
    [ObservableProperty] private string _correoGerenciaTxt = "";
    /// <summary>
    /// CorreoGerenciaTxt and CorreoGerencia are two separate observable strings, both starting
    /// empty.
    /// </summary>
    [ObservableProperty] private string _correoGerencia = "";
    [ObservableProperty] private string _correoError = "";
    public ObservableCollection<LineaReqNueva> QLineas { get; } = new();
    public List<string> ProveedoresReq { get; private set; } = new();
    public List<ComboItem> SolicitantesCombo { get; private set; } = new();
    [ObservableProperty] private string _qObservacion = "";
    [ObservableProperty] private string _qError = "";

    // --- Revisión del gerente ---
    [ObservableProperty] private string _revTitulo = "", _revSub = "", _revObservacion = "", _revError = "";
    [ObservableProperty] private string _revBoton = "Aprobar lo marcado";
    /// <summary>
    /// The items shown in the manager's review; RevBoton supplies its default button label.
    /// </summary>
    public ObservableCollection<ItemRevision> RevItems { get; } = new();

    [ObservableProperty] private string _rechazoReqMotivo = "", _rechazoReqError = "";

    /// <summary>Tablero del taller: resumen por etapa.</summary>
    public ObservableCollection<EtapaResumenRow> EtapasResumen { get; } = new();
    public ObservableCollection<RevisionTallerRow> RevisionesTaller { get; } = new();
    [ObservableProperty] private string _kMzRevision = "0", _kMzAtrasadas = "0", _kMzPorArmar = "0";
    [ObservableProperty] private string _kRvTotal = "0", _kRvObservadas = "0";
    [ObservableProperty] private string _kRvAprobadas = "0", _kRvFotos = "0";
    [ObservableProperty] private string _rvTitulo = "", _rvSub = "";
    /// <summary>"Aprobada" o "Con observaciones": qué decisión se toma al revisar.</summary>
    public IReadOnlyList<string> RvResultados { get; } = new[] { "Aprobada", "Con observaciones" };
    public List<string> RvRevisores { get; private set; } = new();
    /// <summary>
    /// Starts on "Aprobada", the first RvResultados entry.
    /// </summary>
    [ObservableProperty] private string _rvResultado = "Aprobada";
    [ObservableProperty] private string _rvRevisor = "";
    [ObservableProperty] private string _rvObservacion = "";
    [ObservableProperty] private string _rvError = "";

    // --- Ficha técnica de la orden ---
    [ObservableProperty] private string _fichaMzTitulo = "", _fichaMzSub = "";
    [ObservableProperty] private string _fichaMzPiezas = "";
    /// <summary>Grado de complejidad de la orden. Vacío mientras no se clasifica.</summary>
    public IReadOnlyList<string> Complejidades { get; } =
        new[] { "" }.Concat(TerrenoService.ComplejidadesTaller).ToList();
    [ObservableProperty] private string _fComplejidad = "";
    [ObservableProperty] private string _fAnalisis = "";
    [ObservableProperty] private string _fzNota = "";
    [ObservableProperty] private string _fzMotivo = "";
    [ObservableProperty] private string _fichaMzError = "";
    [ObservableProperty] private string _fichaMzAviso = "";

    /// <summary>
    /// Attachments of the open work-order sheet, bound as their own collection next to FPasos and
    /// FRecorrido.
    /// </summary>
    public ObservableCollection<AdjuntoTallerRow> FAdjuntos { get; } = new();
    /// <summary>Pasos de la ficha y si están completos.</summary>
    public ObservableCollection<PasoFicha> FPasos { get; } = new();
    [ObservableProperty] private string _fSiguiente = "";
    public ObservableCollection<string> FRecorrido { get; } = new();

    /// <summary>
    /// _cargando stays true while the period and both filters are set, and is cleared before the
    /// single explicit Cargar call at the end. The default period runs from January 1 of the
    /// current year to today. Because Modo is init-only, an object initializer assigns it only
    /// after this constructor, including that Cargar call, has run.
    /// </summary>
    public GestionTerrenoViewModel()
    {
        _cargando = true;
        var hoy = DateTime.Today;
        Desde = new DateTime(hoy.Year, 1, 1);
        Hasta = hoy;
        Obras = TerrenoComun.ComboObras(false, "(Todas las obras)");
        // Obras[0] requires ComboObras to return at least one entry. Trabajadores[0] below has the
        // same requirement.
        ObraFiltro = Obras[0];
        Trabajadores = TerrenoComun.ComboTrabajadores(false, "(Todos los trabajadores)");
        TrabajadorFiltro = Trabajadores[0];
        _cargando = false;
        Cargar();
    }

    /// <summary>Sin modo se ve todo; con modo, sólo su parte.</summary>
    private bool Ve(string m) => Modo.Length == 0 || Modo == m;

    /// <summary>
    /// Each flag is recomputed on every read. With Modo "guias", only VeGuias is true. With Modo
    /// empty, all seven are true. A differently cased or unknown value such as "Guias" makes all
    /// seven false, since the comparison is exact.
    /// </summary>
    public bool VeCentros => Ve("costos");
    public bool VeTareas => Ve("tareas");
    public bool VeRanking => Ve("ranking");
    public bool VeGastos => Ve("gastos");
    public bool VeGuias => Ve("guias");
    public bool VePeticiones => Ve("peticiones");
    public bool VeHoras => Ve("horas");

    /// <summary>
    /// A button needs both edit permission and its section on screen, so in a single-section mode
    /// at most that section's button shows.
    /// </summary>
    public bool BtnTarea => PuedeEditar && VeTareas;
    public bool BtnGasto => PuedeEditar && VeGastos;
    public bool BtnPeticion => PuedeEditar && VePeticiones;
    public bool BtnGuia => PuedeEditar && VeGuias;

    /// <summary>
    /// Unmatched Modo values, including empty, fall to the general title, while SubtituloPagina
    /// returns an empty string for them.
    /// </summary>
    public string TituloPagina => Modo switch
    {
        "costos" => "Centros de costo",
        "tareas" => "Tareas del personal",
        "ranking" => "Ranking de eficiencia",
        "gastos" => "Rendición de gastos",
        "guias" => "Guías de despacho",
        "peticiones" => "Petición de materiales",
        "horas" => "Horas hombre por centro de costo",
        _ => "Gestión de terreno"
    };

    public string SubtituloPagina => Modo switch
    {
        "costos" => "Despensa y cada obra con sus ingresos, sus costos y su utilidad neta: qué obra deja utilidad y cuál pérdida.",
        "tareas" => "Tareas puntuales asignadas a una persona o a un cargo, con el tiempo estimado y el real.",
        "ranking" => "Cómo rinde cada trabajador en el tiempo, promediando obras.",
        "gastos" => "Los gastos que rinde el personal con su boleta o factura: se revisan y entran al costo de su obra.",
        "guias" => "El documento que acompaña lo que sale de la bodega hacia una obra.",
        "peticiones" => "Lo que hay que comprar: Despensa pide, el gerente de operaciones filtra y el gerente general aprueba, ítem por ítem.",
        "horas" => "Las horas de cada persona repartidas por obra, separando instalación y maestranza.",
        _ => ""
    };

    /// <summary>
    /// enRojo defaults to false, so a plain call also clears a previous red flag.
    /// </summary>
    private void Aviso(string texto, bool enRojo = false)
    {
        Estado = texto;
        EstadoEsError = enRojo;
    }

    public List<ComboItem> Obras { get; private set; }
    public List<ComboItem> Trabajadores { get; private set; }

    /// <summary>
    /// Hasta is always reset to today. Both bounds are set while _cargando is true, and Cargar then
    /// runs once.
    /// </summary>
    private void Periodo(DateTime desde)
    {
        _cargando = true;
        Desde = desde;
        Hasta = DateTime.Today;
        _cargando = false;
        Cargar();
    }

    /// <summary>
    /// RelayCommand generates PeriodoMesCommand for binding. Desde becomes day 1 of the current
    /// month, so the range is this month up to today.
    /// </summary>
    [RelayCommand]
    private void PeriodoMes() => Periodo(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));

    /// <summary>
    /// Year to date: from January 1 of the current year, the same start the constructor uses.
    /// </summary>
    [RelayCommand]
    private void PeriodoAnio() => Periodo(new DateTime(DateTime.Today.Year, 1, 1));

    /// <summary>
    /// A fixed start on January 1, 2000 gives the widest range of the three period commands.
    /// </summary>
    [RelayCommand]
    private void PeriodoTodo() => Periodo(new DateTime(2000, 1, 1));
}
