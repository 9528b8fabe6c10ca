/*
 * Holds the bindable state and a few commands for the works screen. That state covers the list and
 * its filters, the general-data form, progress entries, payment statements and their invoice,
 * expenses, the site-notes book, the geofence, materials, the economic summary and the budget
 * items. The constructor keeps an optional navigation callback, loads the client combo and then
 * calls Cargar. Most fields are CommunityToolkit [ObservableProperty] backing fields, which
 * generate public properties that raise change notifications. Tab visibility is read from Session
 * on every property read. NuevaObra resets and opens the data form, and VerEjecutado passes the
 * selected work to another screen through a static before navigating.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Obras: partidas, avances, estados de pago, gastos y notas de cada proyecto.
/// </summary>
public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Se actualiza sola cuando cambian estas tablas.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        ["obras", "obra_partidas", "obra_avances", "obra_estados_pago"];

    /// <summary>
    /// irA may be null, in which case VerEjecutado still records the requested work but does not
    /// navigate. Clientes is filled before Cargar runs, and NuevaObra later takes its first entry
    /// as the default client.
    /// </summary>
    public ObrasViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        Clientes = InvComun.Tabla(
            "SELECT id, razon_social AS nombre FROM clientes ORDER BY razon_social", "(Sin cliente)");
        Cargar();
    }

    public List<ComboItem> Clientes { get; private set; }

    /// <summary>
    /// Sets the status text and whether it is shown as an error; NuevaObra uses it with true to
    /// report a missing permission.
    /// </summary>
    private void Aviso(string t, bool e)
    {
        Estado = t;
        EstadoEsError = e;
    }

    /// <summary>Avance físico según los protocolos de Terreno; nulo si Terreno no está
    /// activo o la obra no tiene protocolos.</summary>
    public static (double, int, int)? AvanceFisico(SqliteConnection cn, long obraId)
    {
        // Returns null unless the field module is active and the work has at least one protocol.
        // Both checks run on the caller's open connection, which the caller still owns and
        // disposes.
        if (!Session.TerrenoActivo() || TerrenoService.ProtocolosDeObra(cn, obraId).Count == 0)
            return null;
        // Only AvanceObra's result feeds the returned tuple, which reorders its items. For
        // example, a result of (10, 4, x, 40.0) yields (40.0, 4, 10).
        var a = TerrenoService.AvanceObra(cn, obraId);
        // A first item of zero or less also yields null, so no tuple is returned with a
        // non-positive count.
        if (a.Item1 <= 0) return null;
        return (a.Item4, a.Item2, a.Item1);
    }

    /// <summary>
    /// Each read calls Session.PantallaOculta for the "Obras" screen and the named tab. Being a
    /// computed property, it reports whatever the session says at the moment the view reads it.
    /// </summary>
    public bool VerTabAvance => !Session.PantallaOculta("Obras", "Avance", null);

    [RelayCommand]
    private void VerEjecutado()
    {
        // With no work selected the command does nothing. Otherwise the id goes into the static
        // ObraPedida before navigation, so the target screen can read it when it opens.
        if (Obra == null) return;
        EjecutadoObraViewModel.ObraPedida = Obra.Id;
        _irA?.Invoke("Ejecutado de la obra");
    }

    public bool VerTabEstadosPago => !Session.PantallaOculta("Obras", "Estados de pago", null);

    public bool VerTabGantt => !Session.PantallaOculta("Obras", "Carta Gantt", null);

    /// <summary>
    /// Summary grid width follows the payment-statements tab: 4 columns when it is visible, 3 when
    /// that tab is hidden.
    /// </summary>
    public int ColumnasResumen => VerTabEstadosPago ? 4 : 3;

    [RelayCommand]
    private void NuevaObra()
    {
        // The permission check comes before any field is touched, so a refused user keeps whatever
        // the form held and only sees the error status.
        if (!PuedeEditar)
        {
            Aviso("Crear obras pide el permiso «Presupuesto, avance y gastos».", true);
            return;
        }
        // Clearing _datosId goes together with the "Nueva obra" title, so the form is not tied to
        // a previously loaded work.
        _datosId = null;
        DatosTitulo = "Nueva obra";
        // The connection is opened only to get the next code for today's date and is disposed
        // right after.
        using (var cn = Db.Open())
        {
            DCodigo = ObrasService.NuevoCodigo(cn, DateTime.Today);
        }
        DNombre = "";
        DCliente = Clientes[0];
        DDireccion = "";
        DInicio = DateTime.Today;
        // The default end date is 89 days after today, which gives a 90-day span when both the
        // start and end days are counted.
        DTermino = DateTime.Today.AddDays(89);
        // Percentages are reset as text for the input boxes (15, 10, 5 and 0) to the same values
        // as the field initializers. Without this reset, values left from a previous edit would
        // carry into the new work.
        DGgTxt = "15";
        DUtilTxt = "10";
        DRetencionTxt = "5";
        DAnticipoTxt = "0";
        DObservaciones = "";
        DatosError = "";
        GAbrir(null);
        DatosAbierto = true;
    }

    // Confirmación de una acción.
    [ObservableProperty] private string _confirmarTitulo = "", _confirmarTexto = "";
    /// <summary>
    /// A plain field, so changing it raises no notification to the view.
    /// </summary>
    private string _okConfirmar = "";

    // Edición de un avance, un gasto o una nota ya registrados.
    [ObservableProperty] private string _edAvTitulo = "", _edAvCantidadTxt = "", _edAvObs = "", _edAvError = "";
    [ObservableProperty] private double _edAvMax = 1, _edAvPaso = 1;
    /// <summary>
    /// ColorAvance is static, which lets it be called in a field initializer; the brush starts at
    /// the colour for zero progress.
    /// </summary>
    [ObservableProperty] private IBrush _edAvColor = ColorAvance(0);
    [ObservableProperty] private string _edAvQueda = "";
    private string _edAvUnidad = "";
    [ObservableProperty] private string _edGaTipo = "", _edGaDescripcion = "", _edGaProveedor = "", _edGaDocumento = "";
    [ObservableProperty] private string _edGaMontoTxt = "";
    [ObservableProperty] private string _edGaError = "";
    [ObservableProperty] private string _edNoTexto = "";
    /// <summary>
    /// Defaults index element 0, so TiposNota and ImportanciaItem.Niveles must not be empty when
    /// this class is created.
    /// </summary>
    [ObservableProperty] private string _edNoTipo = ObrasService.TiposNota[0];
    [ObservableProperty] private ImportanciaItem _edNoImportancia = ImportanciaItem.Niveles[0];
    [ObservableProperty] private string _edNoError = "";
    public ObservableCollection<FotoAdjunta> EdNoFotos { get; } = [];

    /// <summary>
    /// "(Todas)" is placed ahead of the second item of each ObrasService.Estados tuple. The initial
    /// EstadoFiltro value at field 127 equals that first entry, so the combo starts on it.
    /// </summary>
    public List<string> EstadosFiltro { get; } = ["(Todas)",
        ..ObrasService.Estados.Select(e => e.Item2)];

    /// <summary>Partidas de la obra.</summary>
    public ObservableCollection<PartidaRow> Partidas { get; } = [];

    public ObservableCollection<ObraRow> Filas { get; } = [];

    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private string _totales = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private string _estadoFiltro = "(Todas)";
    [ObservableProperty] private string _buscar = "";

    // Datos generales de la obra.
    [ObservableProperty] private string _datosTitulo = "";
    [ObservableProperty] private string _dCodigo = "", _dNombre = "";
    [ObservableProperty] private string _dDireccion = "";
    [ObservableProperty] private string _dGgTxt = "15", _dUtilTxt = "10", _dRetencionTxt = "5", _dAnticipoTxt = "0";
    [ObservableProperty] private string _dObservaciones = "";
    [ObservableProperty] private string _datosError = "";

    // Ficha de obra.
    [ObservableProperty] private string _fichaEstado = "";
    /// <summary>
    /// Holds the same state names as the filter list, but without the "(Todas)" entry, for
    /// assigning a real state to a work.
    /// </summary>
    public List<string> EstadosObra { get; } = ObrasService.Estados.Select(e => e.Item2).ToList();
    [ObservableProperty] private string _estadoObra = "";

    // Avances — donde se informa lo hecho.
    public ObservableCollection<AvanceRow> Avances { get; } = [];
    [ObservableProperty] private DateTime? _avFecha = DateTime.Today;
    [ObservableProperty] private string _avCantidadTxt = "", _avObservaciones = "", _avAyuda = "";
    [ObservableProperty] private double _avMax = 1, _avPaso = 1;
    [ObservableProperty] private IBrush _avColor = ColorAvance(0);
    [ObservableProperty] private string _avQueda = "";

    [ObservableProperty] private string _avPorcentaje = "0 %";
    [ObservableProperty] private string _avBoton = "Registrar avance";
    [ObservableProperty] private string _avUnidad = "", _avTope = "";

    // Estados de pago — el reconocimiento de lo realizado que AUTORIZA LA FACTURACIÓN.
    public ObservableCollection<EstadoPagoRow> EstadosPago { get; } = [];
    [ObservableProperty] private DateTime? _epFecha = DateTime.Today;
    [ObservableProperty] private string _epObservaciones = "";
    [ObservableProperty] private string _epResumen = "";
    [ObservableProperty] private string _epError = "";
    public ObservableCollection<LineaEpRow> EpLineas { get; } = [];

    // Acción sobre un estado de pago.
    [ObservableProperty] private string _epAccionTitulo = "", _epAccionTexto = "";
    [ObservableProperty] private DateTime? _epAccionFecha = DateTime.Today;
    [ObservableProperty] private string _epAccionError = "";

    // Generar la FACTURA de venta desde el estado de pago.
    [ObservableProperty] private string _factTitulo = "", _factDetalle = "";
    [ObservableProperty] private string _factFolio = "";
    [ObservableProperty] private string _factError = "";

    /// <summary>Estado SII de la factura ya enganchada al estado de pago.</summary>
    [ObservableProperty] private string _epSiiEstado = "";
    private string _epSiiEmision = "";

    // Gastos del proyecto — materiales, mano de obra, subcontratos.
    public ObservableCollection<GastoRow> Gastos { get; } = [];
    [ObservableProperty] private string _gTipo = "Mano de obra";
    [ObservableProperty] private string _gDescripcion = "", _gProveedor = "", _gDocumento = "";
    [ObservableProperty] private string _gMontoTxt = "";
    [ObservableProperty] private DateTime? _gFecha = DateTime.Today;
    [ObservableProperty] private string _gTotal = "";

    // Buscar un material para enviar a la obra.
    [ObservableProperty] private string _buscarMaterialEnvio = "";
    public ObservableCollection<SugerenciaMov> SugerenciasEnvio { get; } = [];
    [ObservableProperty] private string _envioCantidadTxt = "";
    public ObservableCollection<NotaRow> Notas { get; } = [];
    /// <summary>
    /// Full list of notes kept beside the displayed Notas collection, so the book filters further
    /// down have a source separate from what is shown.
    /// </summary>
    List<ObrasService.Nota> _notasTodas = new();
    [ObservableProperty] private DateTime? _nFecha = DateTime.Today;
    [ObservableProperty] private string _nTexto = "";
    [ObservableProperty] private string _nTipo = ObrasService.TiposNota[0];
    [ObservableProperty] private ImportanciaItem _nImportancia = ImportanciaItem.Niveles[0];
    public ObservableCollection<FotoAdjunta> NFotos { get; } = [];

    // Libro de obra: filtro + miniaturas de las fotos.
    public IReadOnlyList<string> LbTipos { get; } =
        ["Todos", .. ObrasService.TiposNota];
    [ObservableProperty] private string _lbBuscar = "";
    [ObservableProperty] private string _lbTipo = "Todos";
    /// <summary>
    /// The book filter defaults to ImportanciaItem.ConTodas[0], while the entry and edit forms use
    /// ImportanciaItem.Niveles[0].
    /// </summary>
    [ObservableProperty] private ImportanciaItem _lbImportancia =
        ImportanciaItem.ConTodas[0];
    [ObservableProperty] private string _lbResumen = "";
    // Conteo por importancia.
    [ObservableProperty] private string _lbBajas = "0", _lbMedias = "0", _lbAltas = "0";
    [ObservableProperty] private string _lbVacioTxt = "";
    // Miniaturas ya decodificadas, por id y ancho.
    private readonly Dictionary<(long Id, int Ancho), Avalonia.Media.Imaging.Bitmap> _minis = new();

    // Ficha del estado de pago.
    [ObservableProperty] private string _epFichaError = "";
    /// <summary>
    /// The flag starts true; setting it false lets the same message field show non-error text.
    /// </summary>
    [ObservableProperty] private bool _epFichaErrorEsError = true;
    public ObservableCollection<LineaEpRow> EpFichaLineas { get; } = [];

    public ObservableCollection<AdjuntoEpRow> EpAdjuntos { get; } = [];
    public ObservableCollection<EventoEpRow> EpHistorial { get; } = [];

    [ObservableProperty] private string _epCambioEstado = "";
    [ObservableProperty] private string _epCambioMotivo = "";
    [ObservableProperty] private DateTime? _epCambioFecha = DateTime.Today;
    // La forma en que el cliente pagó.
    [ObservableProperty] private string _epCambioForma = "";
    [ObservableProperty] private string _epCambioError = "";
    public ObservableCollection<string> EpCambioOpciones { get; } = [];
    public List<string> EpFormasPago { get; private set; } = [];

    // ── Geocerca de la obra: coordenadas + radio ──
    public bool ConGeocerca { get; } = Session.TerrenoActivo();
    /// <summary>
    /// NaN stands for "no coordinates yet". Because NaN never equals itself, checks on these values
    /// need double.IsNaN rather than a comparison.
    /// </summary>
    [ObservableProperty] private double _gLat = double.NaN;
    [ObservableProperty] private double _gLng = double.NaN;
    /// <summary>
    /// The radius is kept both as a number and as text, and both start at 150 so they agree.
    /// </summary>
    [ObservableProperty] private double _gRadioM = 150;
    [ObservableProperty] private string _gRadio = "150";
    [ObservableProperty] private CapaMapa _gCapa = CapaMapa.OpenStreetMap;
    [ObservableProperty] private string _gBuscar = "";
    [ObservableProperty] private string _gBuscarEstado = "";
    public ObservableCollection<ProtocoloMarca> GProtocolos { get; } = [];
    [ObservableProperty] private string _gTorres = "", _gPisos = "";
    [ObservableProperty] private string _gContacto = "", _gContactoFono = "", _gContactoEmail = "";

    // Documentos de la obra.
    public AdjuntosVM DocumentosObra { get; } = new();

    // ── Buscar un cliente para ligarlo a la obra ──
    [ObservableProperty] private string _cBuscar = "";
    [ObservableProperty] private string _cAviso = "";
    public ObservableCollection<ClienteItem> CResultados { get; } = [];

    // Materiales de la obra.
    public ObservableCollection<MaterialObraRow> MaterialesObra { get; } = [];
    [ObservableProperty] private string _matResumen = "";

    // Historial de movimientos de un material.
    [ObservableProperty] private string _matHistTitulo = "";
    [ObservableProperty] private string _matHistResumen = "";
    public ObservableCollection<MovimientoMaterialRow> MatMovimientos { get; } = [];

    // Devolución de material desde la obra.
    [ObservableProperty] private string _devTitulo = "";
    [ObservableProperty] private string _devCantidadTxt = "";
    /// <summary>
    /// The return destination defaults to the first entry of ObrasService.DestinosDevolucion, which
    /// must therefore not be empty.
    /// </summary>
    [ObservableProperty] private string _devDestino = ObrasService.DestinosDevolucion[0];
    [ObservableProperty] private string _devQuien = "";
    [ObservableProperty] private DateTime? _devFecha = DateTime.Today;
    [ObservableProperty] private string _devHora = "";
    [ObservableProperty] private string _devMotivo = "";
    [ObservableProperty] private string _devError = "";
    [ObservableProperty] private string _devAyuda = "";
    /// <summary>Los motivos más usuales.</summary>
    public IReadOnlyList<string> MotivosDevolucion { get; } =
        ["Material dañado o defectuoso", "Sobró en la obra", "Material equivocado",
         "No cumple la especificación"];

    // ── Resumen económico de la obra: contrato, avance, cobrado, gastado y margen. ──
    [ObservableProperty] private string _rContrato = "";
    [ObservableProperty] private string _rContratoDetalle = "";
    [ObservableProperty] private string _rAvance = "";
    [ObservableProperty] private string _rAvanzado = "";
    [ObservableProperty] private string _rCobrado = "";
    [ObservableProperty] private string _rCobradoDetalle = "";
    [ObservableProperty] private string _rGastado = "";
    [ObservableProperty] private string _rMargen = "";
    [ObservableProperty] private IBrush _rMargenFg = Paleta.Verde;
    [ObservableProperty] private string _rPlazo = "";
    [ObservableProperty] private string _rAlerta = "";
    public ObservableCollection<TipoResumenRow> PorTipo { get; } = [];

    // ── Partidas + presupuesto de la obra. ──
    [ObservableProperty] private string _kPartidas = "0";
    [ObservableProperty] private string _kPartidasSub = "";
    /// <summary>
    /// Budget figures start as "$0" text until a work's items are loaded.
    /// </summary>
    [ObservableProperty] private string _kCosto = "$0";
    [ObservableProperty] private string _kGg = "";
    [ObservableProperty] private string _kUtil = "";
    [ObservableProperty] private string _kContrato = "$0";
    [ObservableProperty] private string _kContratoSub = "";
    public List<ComboItem> PartidasCombo { get; private set; } = [];
    /// <summary>Las mismas pero con una opción vacía al tope.</summary>
    public List<ComboItem> PartidasComboOpcional { get; private set; } = [];

    [ObservableProperty] private string _presupuestoTotal = "";
    [ObservableProperty] private string _rutaCriticaTexto = "";
    public ObservableCollection<PredecesoraOpcion> PredecesorasOpciones { get; } = [];
    // Partida
    [ObservableProperty] private string _partidaTitulo = "";
    [ObservableProperty] private string _pItem = "", _pDescripcion = "";
    [ObservableProperty] private string _pUnidad = "m2";
    [ObservableProperty] private string _pCantidadTxt = "1";
    /// <summary>
    /// The manual price starts empty, while the quantity starts at "1" and the unit at "m2", a
    /// value in the Unidades list.
    /// </summary>
    [ObservableProperty] private string _pPrecioManualTxt = "";
    [ObservableProperty] private string _partidaError = "";
    [ObservableProperty] private string _pCalculo = "";
    public ObservableCollection<ApuEditRow> Apu { get; } = [];
    /// <summary>
    /// Tipos names come from the second item of each ObrasService.Tipos tuple, in the same order.
    /// </summary>
    public List<string> TiposNombres { get; } = ObrasService.Tipos.Select(t => t.Item2).ToList();
    /// <summary>
    /// The units form a fixed list, and the item form's default unit "m2" is one of them.
    /// </summary>
    public List<string> Unidades { get; } = new() { "gl", "m", "m2", "m3", "kg", "un", "ml", "día", "mes", "HH" };
    [ObservableProperty] private string _buscarMaterialApu = "";
    public ObservableCollection<SugerenciaMov> SugerenciasApu { get; } = [];
}
