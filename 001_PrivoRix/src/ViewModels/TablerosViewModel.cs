using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix;
using PrivoRix.Services;


namespace PrivoRix.ViewModels;

/// <summary>Vista de "Tableros": tableros de datos, el calendario de obras y los recordatorios.</summary>
public partial class TablerosViewModel : ViewModelBase
{
    public const int ModoTablero = 0, ModoCalendario = 1, ModoRecordatorios = 2;
    [ObservableProperty] private int _modo;                      // ModoTablero, ModoCalendario o ModoRecordatorios
    private RecordatoriosViewModel? _recordatorios;              // la unidad de Recordatorios, anidada
    /// <summary>La unidad de Recordatorios, creada al primer uso.</summary>
    public RecordatoriosViewModel Recordatorios => _recordatorios ??= new RecordatoriosViewModel
    {
        AbrirDetalle = id => AbrirEvento(new TarjetaTablero { RecordatorioId = id })
    };
    public bool EsTablero        => Modo == ModoTablero;
    public bool EsCalendario     => Modo == ModoCalendario;
    public bool EsRecordatorios  => Modo == ModoRecordatorios;
    /// <summary>
    /// The calendar is only offered for the board whose key is "obras"; with no board chosen this
    /// is false.
    /// </summary>
    public bool PuedeCalendario  => Elegido?.Clave == "obras";
    /// <summary>
    /// A parameter that is not a number leaves the mode as it is. Any integer is accepted, so a
    /// value outside 0–2 turns off all three Es* flags.
    /// </summary>
    [RelayCommand] private void VerModo(string m) { if (int.TryParse(m, out var i)) Modo = i; }

    // Escala del calendario: mes, semana, día o gantt.
    [ObservableProperty] private string _escala = "mes";
    public bool EsMes    => Escala == "mes";
    public bool EsSemana => Escala == "semana";
    public bool EsDia    => Escala == "dia";
    public bool EsGantt  => Escala == "gantt";
    [ObservableProperty] private DateTime _ancla = DateTime.Today;       // lo que muestra Mes, Semana o Día

    // Un día de la grilla del calendario (o del tablero en escala día).
    public ObservableCollection<DiaCalendario> Dias { get; } = new();
    [ObservableProperty] private string _tituloCalendario = "";
    [ObservableProperty] private bool _cincoDias;
    /// <summary>
    /// The grid's column count; it must match NombresDias so each header sits over its column.
    /// </summary>
    public int ColumnasCal => CincoDias ? 5 : 7;
    public System.Collections.Generic.IReadOnlyList<string> NombresDias
        => CincoDias ? _nombres.Take(5).ToList() : _nombres;
    public string TextoDias => CincoDias ? "5 días" : "7 días";
    [ObservableProperty] private string _sinFechaTxt = "Sin fecha";

    /// <summary>Alterna la semana entre 5 y 7 días.</summary>
    [RelayCommand]
    private void AlternarDias() => CincoDias = !CincoDias;

    private static bool FinDeSemana(DateTime d) => d.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;

    [RelayCommand]
    private void VerEscala(string e)
    {
        // Any other text is ignored, so Escala keeps one of the four values the Es* flags test.
        if (e is "mes" or "semana" or "dia" or "gantt") Escala = e;
    }

    [RelayCommand]
    private void CalAnterior()
    {
        // Mes moves by calendar month; semana and gantt move by 7 days; every other scale, día
        // included, moves by one day through Paso.
        Ancla = Escala switch
        {
            "mes" => Ancla.AddMonths(-1),
            "semana" or "gantt" => Ancla.AddDays(-7),
            _ => Paso(Ancla, -1),
        };
        // The anchor is set first because the grid is built from it. Without this call the title
        // and the days would still show the previous period.
        ArmarCalendario();
    }

    [RelayCommand]
    private void CalSiguiente()
    {
        Ancla = Escala switch
        {
            "mes" => Ancla.AddMonths(1),
            "semana" or "gantt" => Ancla.AddDays(7),
            _ => Paso(Ancla, 1),
        };
        ArmarCalendario();
    }

    /// <summary>Avanza un día en la dirección dada; con la semana de 5 días salta el fin de semana.</summary>
    private DateTime Paso(DateTime d, int dir)
    {
        // Always moves at least one day. With the 5-day week a Saturday step forward lands on
        // Monday, and a Monday step back lands on Friday.
        d = d.AddDays(dir);
        while (CincoDias && FinDeSemana(d)) d = d.AddDays(dir);
        return d;
    }

    [RelayCommand]
    private void CalHoy()
    {
        Ancla = DateTime.Today;
        ArmarCalendario();
    }

    /// <summary>
    /// Opens the clicked day at day scale. The anchor is set before the scale so the rebuild reads
    /// the new date.
    /// </summary>
    public void IrAlDia(DiaCalendario d)
    {
        Ancla = d.Fecha;
        Escala = "dia";
        ArmarCalendario();
    }

    // Tarjetas del día, en la escala día.
    [ObservableProperty] private List<TarjetaTablero> _delDia = new();

    // ---- KPIs: lo terminado, lo no cumplido y las reprogramaciones del mes (vista Tableros) ----
    [ObservableProperty] private bool _barraAbierta;
    /// <summary>Ancho del cajón de categorías: 250 px cuando está abierto, 0 cerrado.</summary>
    public double AnchoBarra => BarraAbierta ? 250 : 0;
    [RelayCommand] private void AlternarBarra() => BarraAbierta = !BarraAbierta;

    public ObservableCollection<FiltroCalendario> FiltrosEstado { get; } = new();
    public ObservableCollection<FiltroCalendario> FiltrosPrioridad { get; } = new();
    public ObservableCollection<FiltroCalendario> FiltrosTipo { get; } = new();

    /// <summary>
    /// Counters start as "0" and compliance as "–", so the panel shows something before any month
    /// has loaded.
    /// </summary>
    [ObservableProperty] private string _kTerminadas = "0", _kNoCumplidas = "0", _kReprogramadas = "0", _kReprogramadasSub = "", _kCumplimiento = "–", _kCumplimientoSub = "";
    [ObservableProperty] private bool _cumpleMeta;
    /// <summary>
    /// A goal of 0 means no goal was set, so compliance is not compared against anything.
    /// </summary>
    [ObservableProperty] private int _meta;                      // meta mensual; 0 = sin meta
    [ObservableProperty] private string _metaTxt = "";

    [ObservableProperty] private string? _filtroKpi;
    private List<PrivoRix.Services.RecordatoriosService.Recordatorio> _delPeriodo = new();

    [ObservableProperty] private bool _kpiAbierto;
    [ObservableProperty] private string _kpiTitulo = "";
    [ObservableProperty] private string _kpiClave = "";

    // ---- Alta y edición de eventos ----
    [ObservableProperty] private bool _evAbierto;
    [ObservableProperty] private string _evTituloModal = "", _evTitulo = "", _evNotas = "";
    [ObservableProperty] private DateTime? _evFecha;
    // Esta clase define qué objeto guarda el evento (TAREA / PROGRAMA / TAREA_PERSONAL).
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EvEsTarea), nameof(EvEsCuadrilla), nameof(EvEsPersonal), nameof(EvEsPrivada), nameof(EvVerPlanilla), nameof(EvVerHasta), nameof(EvAyudaClase), nameof(EvVerPartida), nameof(EvVerCumplimiento), nameof(EvVerPersonal), nameof(EvVerCargarCuadrilla), nameof(EvVerLugares), nameof(EvVerTorreZona), nameof(EvVerInconveniente), nameof(EvCambioDia))] private string _evClase = "TAREA";
    /// <summary>Evento que es parte de un plan.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EvVerPlanilla), nameof(EvVerHasta), nameof(EvVerClases), nameof(EvPuedeQuitar), nameof(EvTituloFijo), nameof(EvVerCumplimiento), nameof(EvAyudaClase), nameof(EvVerPartida), nameof(EvVerAsignar), nameof(EvVerLugares), nameof(EvVerTorreZona))] private bool _evEsPlan;
    [ObservableProperty] private string _evPlanResumen = "", _evPlanDestino = "";
    [ObservableProperty] private bool _evPlanFechaFija;          // evento con fecha exacta
    [ObservableProperty] private ComboItem? _evCuadrilla, _evTrabajador, _evLista;
    [ObservableProperty] private ComboItem? _evObra;             // filtro del desplegable
    [ObservableProperty] private ComboItem? _calObra;            // filtro del calendario
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GanttHhTxt))] private double _ganttHh;
    [ObservableProperty] private Grafico? _graficoSemanas, _graficoCausas;
    [ObservableProperty] private string _evFase = "", _evZona = "", _evResponsable = "", _evManoObra = "";
    [ObservableProperty] private int _evPrioridad;
    [ObservableProperty] private double _evAvance;
    [ObservableProperty] private string? _evError;
    [ObservableProperty] private DateTime? _evHasta;
    [ObservableProperty] private bool _evEditando;
    /// <summary>
    /// Holds the id of the reminder or task being edited; null means the modal is creating a new
    /// record.
    /// </summary>
    long? _evId;     // el recordatorio o la tarea en curso (null = alta nueva)
    /// <summary>Avance como texto.</summary>
    [ObservableProperty] private string _evAvanceNum = "";
    /// <summary>
    /// Guards the two-way sync between EvAvance and EvAvanceNum so that updating one field does not
    /// feed back into the other.
    /// </summary>
    bool _sincronizandoAvance;
    /// <summary>Incumplimiento atribuido a la empresa.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EvVerInconveniente))] private bool _evNcEmpresa;
    [ObservableProperty] private string _evCausaEmpresa = "";
    /// <summary>Incumplimiento por causa ajena (del mandante); ambas pueden marcarse a la vez.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EvVerInconveniente))] private bool _evNcMandante;
    [ObservableProperty] private string _evCausaMandante = "";

    // ---- Registrar lo hecho (avance, NC, horas/mano de obra, lugar, hecha) para cualquier recordatorio ----
    [ObservableProperty] private string _evReprogramadaTxt = "";     // días que lleva reprogramada (Modal A)
    [ObservableProperty] private string _evCausaEmpresaRapida = "";   // causas usadas recientemente (Modal A)
    [ObservableProperty] private string _evCausaMandanteRapida = "";
    [ObservableProperty] private ComboItem? _evInconveniente;   // incidente abierto al que se vincula la NC (Modal A)
    /// <summary>Textos de los incidentes, por id.</summary>
    Dictionary<long, string> _evInconvTextos = new();
    [ObservableProperty] private string _evBuscarPersona = "";        // filtro del buscador de personas de la cuadrilla (Modal A)

    [ObservableProperty] private ComboItem? _evCuadrillaCarga;        // cuadrilla a la que se carga un trabajador (Modal A)
    [ObservableProperty] private string _evHorasExtraTxt = "";        // horas extra del trabajador cargado (Modal A)
    /// <summary>Jornada y recargo en el modal.</summary>
    [ObservableProperty] private string _jornadaTxt = "", _recargoTxt = "";
    [ObservableProperty] private bool _sabadoOrdinario;
    [ObservableProperty] private TerrenoService.LugarPartida _evLugar = new("", 0);  // partida en curso (Modal A)
    // Avance de la obra al cierre de cada jornada planillada (modal "Ver registro de HH")
    [ObservableProperty] private bool _evVerAvanceObra;
    [ObservableProperty] private string _evAvanceObraTxt = "";
    [ObservableProperty] private double _evAvanceObraPct;

    [ObservableProperty] private bool _evHecha;
    [ObservableProperty] private ComboItem? _evItem;                   // torre con campos
    [ObservableProperty] private string _evTorre = "";                 // torre del lugar (Modal A)
    [ObservableProperty] private string _evZonaNum = "";               // N° de zona del lugar (Modal A)
    /// <summary>
    /// Set while the modal is being filled, so the picker's change handlers do not react to values
    /// that are being loaded rather than chosen.
    /// </summary>
    bool _evCargando;                                                   // carga en curso: no disparar los eventos del picker
    [ObservableProperty] private bool _soloPlan;
    /// <summary>El elegidor de tableros y el aviso no aparecen en Recordatorios, que tiene su propia barra.</summary>
    public bool VerElegirTablero => !EsRecordatorios && !SoloPlan;
    /// <summary>
    /// Aviso empty means no banner; the banner is also hidden in Recordatorios, which has its own
    /// bar.
    /// </summary>
    public bool VerAviso => !EsRecordatorios && Aviso.Length > 0;

    // ---- Detalle: fragmento embebido al elegir un día del calendario ----
    [ObservableProperty] private bool _detalleAbierto;

    // ---- Movida de una obra: confirmar el motivo antes de mover los eventos ya creados ----
    [ObservableProperty] private bool _movidaAbierta;
    /// <summary>
    /// The day the task started from; EvCambioDia compares the chosen date against it, which is why
    /// a change here re-notifies that flag.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EvCambioDia))] private DateTime? _evFechaInicial;   // día de partida de la tarea en edición (o del día del click)
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EvMotivoReprograma), nameof(EvMotivoCorrige))] private string _evMotivoDia = "";
    [ObservableProperty] private string _movidaTexto = "";
    /// <summary>
    /// The move is kept here while the reason is confirmed, and runs only after the user accepts
    /// it.
    /// </summary>
    System.Action? _movidaPendiente;
    bool _confirmandoMovida;
    bool _movidaEsCorreccion;
    [ObservableProperty] private DetalleWidget? _detalleActual;   // widget embebido del detalle
    /// <summary>Color por categoría.</summary>
    Dictionary<string, string> _colores = new();

    // ---- Agrupación del tablero a escala Día ----
    [ObservableProperty] private ComboItemTexto? _agrupacion;


    public const string Titulo = "Tableros";
    public const string Permiso = "terr_tableros";
    readonly System.Action<string> _navegar;

    [ObservableProperty]
    private DefTablero? _elegido;

    [ObservableProperty]
    private OpcionFiltro? _obra;

    [ObservableProperty]
    private DateTime? _desde;

    [ObservableProperty]
    private DateTime? _hasta;

    // Cartel de la vista; vacío = sin cartel.
    [ObservableProperty] private string _aviso = "";
    [ObservableProperty] private bool _avisoEsError;
    bool _cargando;


    /// <summary>
    /// Static so another view can set it before this one is built. It names the board to open as
    /// soon as this view is mounted.
    /// </summary>
    public static string? TableroPedido;   // tablero al que ir apenas se monte esta vista (o null)
    /// <summary>
    /// Null means "Sin obra".
    /// </summary>
    public static string? ObraPedida;      // nombre de la obra elegida en Iniciar/Continuar (o null = "Sin obra")
    // ---- Consulta pendiente que abren los avisos del Escritorio y la agenda ----
    [ObservableProperty] private bool _solAbierta;
    [ObservableProperty] private string _solTitulo = "", _solTexto = "", _solError = "";
    long _incPendiente;

    // ---- Entrada de uso: pago ----------------
    [ObservableProperty] private bool _pagoAbierto;
    [ObservableProperty] private string _pagoTitulo = "", _pagoTotal = "", _pagoForma = "", _pagoComprobante = "", _pagoError = "";
    [ObservableProperty] private System.DateTime? _pagoFecha;
    long _epPendiente;
    System.Collections.Generic.List<string> _formas = new();

    private void FiltrosDesdeColumnas()
    {
        // Remembers which state filters were switched off, keyed by column, so rebuilding the list
        // from the current columns keeps the user's choices; a key seen twice in FiltrosEstado
        // would make ToDictionary throw.
        var estado = FiltrosEstado.ToDictionary(f => f.Clave, f => f.Activo);
        FiltrosEstado.Clear();
        // A column with no earlier entry starts active; only a stored false turns it off. Cuenta
        // is the column's card count at the time of this rebuild.
        foreach (var c in Columnas) FiltrosEstado.Add(new()
        {
            Vm = this, Clave = c.Clave, Nombre = c.Nombre, Color = c.Color, Cuenta = c.Tarjetas.Count,
            Activo = !estado.TryGetValue(c.Clave, out var pv) || pv
        });
        // Prioridad y Tipo son niveles fijos: tres botones cada fila, no se reinventan al refrescar.
        if (FiltrosPrioridad.Count == 0)
            foreach (var (v, lab) in new[] { (3, "Alta"), (2, "Media"), (1, "Baja") })
                FiltrosPrioridad.Add(new() { Vm = this, Clave = v.ToString(), Nombre = lab, Color = RecordatoriosViewModel.ColorPrioridad(v) });
        // Counts are recomputed on every refresh even though the buttons are built once. The
        // card's numeric Prioridad is compared as text with the button key, so "3", "2" and "1"
        // match Alta, Media and Baja.
        foreach (var f in FiltrosPrioridad)
            f.Cuenta = Columnas.SelectMany(c => c.Tarjetas).Count(t => t.Prioridad.ToString() == f.Clave);
        // Built once like the priority row; these keys are the same class names EvClase uses
        // (TAREA, PROGRAMA, TAREA_PERSONAL). Their Cuenta is never set here.
        if (FiltrosTipo.Count == 0)
        {
            FiltrosTipo.Add(new() { Vm = this, Clave = "TAREA", Nombre = "Tareas", Color = ColorWidget.Buscar("azul") });
            FiltrosTipo.Add(new() { Vm = this, Clave = "PROGRAMA", Nombre = "Programa de cuadrillas", Color = ColorWidget.Buscar("turquesa") });
            FiltrosTipo.Add(new() { Vm = this, Clave = "TAREA_PERSONAL", Nombre = "Tareas del personal", Color = ColorWidget.Buscar("ambar") });
        }
    }
}
