/*
 * Declares the state of a partial sales view model for Avalonia and holds no logic. Fields marked
 * [ObservableProperty] become public properties that raise PropertyChanged when set, which lets
 * the view bind to them. Those with [NotifyPropertyChangedFor] also announce the named computed
 * properties, so a flag change refreshes bindings that depend on it. The remaining fields are
 * private state, constants and a product query string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class VentasViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// The CommunityToolkit generator turns each underscored field marked this way into a public
    /// property without the underscore, such as EstadoBoletaSiiEsError, which raises change
    /// notification only when the value actually changes.
    /// </summary>
    [ObservableProperty] private bool _estadoBoletaSiiEsError;
    private long _avisoBoletaVenta;
    private string _avisoBoletaMotivo;
    [ObservableProperty] private bool _puedeVerBoletaSii;

    private long _borradorId;
    [ObservableProperty] private bool _borradoresAbierto;
    [ObservableProperty] private bool _borradoresEstadoEsError;

    [ObservableProperty] private bool _ncAvisoEsAdvertencia;
    [ObservableProperty] private bool _ncConsultando;
    private bool _ncActualizar;
    private Action<FichaCliente> _alUsarFicha;
    /// <summary>
    /// A CancellationTokenSource signals cancellation through its tokens and should be disposed
    /// once it is no longer needed.
    /// </summary>
    private CancellationTokenSource _ncCts;
    [ObservableProperty] private SiiBridge.DireccionSii _ncDireccionSiiSel;
    [ObservableProperty] private string _ncGiroSiiSel;
    private CancellationTokenSource _buscarRutCts;
    private BuscadorCliente _vrDocBuscador;
    private FichaCliente _vrDocCliente;

    private readonly Action<string> _irA;
    private long _categoriaFiltro;
    private AbonosVenta _abonos;

    [ObservableProperty] private ResultadoBusqueda _resultadoSel;
    [ObservableProperty] private ItemCarro _carroSel;
    [ObservableProperty] private MedioItem _medioSel;
    [ObservableProperty] private ClienteItem _clienteSel;
    [ObservableProperty] private bool _vistaMiniaturas;
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private long _idCliente;
    private bool _validarStock;
    private bool _guardando;
    [ObservableProperty] private ComboItem _centroCosto;

    /// <summary>
    /// DispatcherTimer raises Tick on the Avalonia UI thread, so its handler can touch bound
    /// properties directly.
    /// </summary>
    private DispatcherTimer _debounceCatalogo;

    /// <summary>
    /// Compile-time constants like this one are fixed at build time and cannot be altered at run
    /// time.
    /// </summary>
    private const int PaginaMiniaturas = 50;
    private int _mnOffset;
    private int _mnTotal;
    private bool _mnFin;
    [ObservableProperty] private bool _sinMiniaturas;
    [ObservableProperty] private bool _hayMasMiniaturas;
    private const int AnchoFoto = 260;
    private const int FotosMax = 600;

    [ObservableProperty] private bool _vrAvisoVaciadoAbierto;
    [ObservableProperty] private bool _vrCobrarAbierto;
    private MedioItem _vrMedio;
    [ObservableProperty] private bool _vrEfectivoAbierto;
    [ObservableProperty] private bool _vrVueltoOk;
    [ObservableProperty] private bool _vrVueltoFalta;
    [ObservableProperty] private bool _vrAbonoAbierto;
    [ObservableProperty] private bool _vrAbSaldoOk;
    [ObservableProperty] private bool _vrAbSaldoPasa;
    [ObservableProperty] private ClienteItem _vrAbCliente;
    [ObservableProperty] private bool _vrDocAbierto;
    [ObservableProperty] private bool _vrResultadoAbierto;
    [ObservableProperty] private bool _vrResultadoError;
    [ObservableProperty] private bool _vrResultadoImprimiendo;

    [ObservableProperty] private bool _modalEfectivoAbierto;
    [ObservableProperty] private bool _modalAbonosAbierto;
    [ObservableProperty] private bool _modalClienteAbierto;
    [ObservableProperty] private bool _modalNuevoClienteAbierto;

    [ObservableProperty] private bool _confirmAbierto;
    private Action _confirmSi;
    private Action _confirmNo;
    private Action _confirmExtra;

    /// <summary>
    /// The literal ends after the LEFT JOIN with no WHERE clause, so code that uses it must append
    /// its own filter and must bind $s. Stock comes from a correlated subquery matched on both
    /// product id and $s, and IFNULL turns a missing inventory row into 0. For example, a product
    /// with no row for branch $s reads stock 0 rather than NULL. A product without a unit gets ''
    /// from the LEFT JOIN.
    /// </summary>
    private const string SelectProducto =
        "\n            SELECT p.id, p.codigo, p.nombre, p.plu_balanza, p.precio_venta, p.precio_oferta," +
        "\n                   p.manejainventario, p.es_pack, IFNULL(u.nombre, '') AS unidad," +
        "\n                   IFNULL((SELECT stock FROM inventarios i WHERE i.producto_id = p.id AND i.sucursal_id = $s), 0) AS stock" +
        "\n              FROM productos p" +
        "\n              LEFT JOIN unidades u ON u.id = p.unidad_id";

    /// <summary>
    /// These four constants go together: the key string, a lower bound of 16, an upper bound of 34
    /// and a default of 21, which lies inside that range.
    /// </summary>
    private const string FichaFsKey = "vv_ficha_fs";
    private const double FichaFsMin = 16;
    private const double FichaFsMax = 34;
    private const double FichaFsDef = 21;
    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private bool _fichaSinDescripcion;
    [ObservableProperty] private double _fichaTamano;

    [ObservableProperty] private bool _modalCajaAbierto;

    private const int MaxLineasSii = 10;

    /// <summary>
    /// Setting VrModoFactura also raises PropertyChanged for VrMostrarEsperaFactura and
    /// VrMostrarFolioFactura, so views bound to those derived properties re-read them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VrMostrarEsperaFactura), nameof(VrMostrarFolioFactura))]
    private bool _vrModoFactura;
    private FichaCliente _vrFactCliente;
    private MedioItem _vrFactMedio;
    private bool _vrFactCobroAutorizado;
    private long _vrUltimaVentaFactura;
    private double _vrUltimoTotalFactura;
    [ObservableProperty] private bool _vrFactClienteAbierto;
    private Action _trasElegirClienteFactura;
    private BuscadorCliente _vrFactBuscador;
    [ObservableProperty] private bool _vrFactMedioAbierto;
    private Action<MedioItem> _trasElegirMedio;
    [ObservableProperty] private bool _vrResultadoPuedeCambiarMedio;

    private DispatcherTimer _sondeoEmisionSii;
    private double _ultimoMontoEmision;
    private bool _sondeandoEmisionSii;
    private bool _preparandoFacturaSii;

    /// <summary>
    /// This flag and _facturaSiiEmitida below notify the same five derived properties, so a change
    /// to either one refreshes all of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EdicionSiiBloqueada), nameof(MostrarEstadoFacturaSii), nameof(PuedePrepararFacturaSii), nameof(PuedeComprobarFacturaSii), nameof(MediosSiiHabilitados))]
    private bool _facturaSiiPendiente;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EdicionSiiBloqueada), nameof(MostrarEstadoFacturaSii), nameof(PuedePrepararFacturaSii), nameof(PuedeComprobarFacturaSii), nameof(MediosSiiHabilitados))]
    private bool _facturaSiiEmitida;
    [ObservableProperty] private FacturaSiiAsistenteViewModel _asistenteFactura;
    [ObservableProperty] private bool _estadoFacturaSiiEsError;
    /// <summary>
    /// A change to ModoSii re-announces six derived properties, among them both placeholders and
    /// the edit-lock flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeAgregarProducto), nameof(PuedeImportarSii), nameof(PlaceholderBuscador), nameof(PlaceholderSuper), nameof(EdicionSiiBloqueada), nameof(PuedePrepararFacturaSii))]
    private bool _modoSii;
    private byte[] _siiPdf;
    private bool _siiImportando;
    private SmartMatchSii _smartMatch;

    private Action _alCerrarNuevoCliente;

    [ObservableProperty] private ListaPrecioItem _listaPrecioSel;
    private Dictionary<long, double> _preciosLista;
    private bool _cargandoListas;

    [ObservableProperty] private bool _lineaAbierta;
    /// <summary>
    /// Selecting a different line makes the three editability properties re-evaluate against the
    /// new item.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineaCantidadEditable), nameof(LineaPrecioEditable), nameof(LineaDsctoEditable))]
    private ItemCarro _lineaSel;

    /// <summary>
    /// Because the constant is public, other assemblies copy its value when they are compiled, so
    /// changing it only takes effect there after they are rebuilt.
    /// </summary>
    public const int MaxPestanas = 9;
    private VentaAbierta _pestanaActiva;
    private bool _restaurandoVenta;

    /// <summary>
    /// Assigning a new SocioPuntos refreshes all three points-state properties at once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuntosConSocio), nameof(PuntosSinSocio), nameof(PuntosSinNada))]
    private SocioPuntos _puntosSocio;
    [ObservableProperty] private bool _puntosEnCaja;
    private long _puntosSaldo;
    private double _abonoPuntosTotal;
    /// <summary>
    /// PuntosOferta shares PuntosSinNada with _puntosSocio, so a change to either field
    /// re-evaluates it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuntosSinNada), nameof(PuntosOfertaTitulo), nameof(PuntosOfertaGuion))]
    private bool _puntosOferta;
    private long _ofertaClienteId;
    [ObservableProperty] private bool _puntosModalAbierto;
    /// <summary>
    /// Changing PmAcepta re-announces PuedeInscribir.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeInscribir))]
    private bool _pmAcepta;
    [ObservableProperty] private bool _pmAnalisis;
    /// <summary>
    /// PmRutEditable is announced by both PmInscribiendo and PmSoloInscribir, so a change to either
    /// flag refreshes it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PmRutEditable))]
    private bool _pmInscribiendo;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PmRutEditable), nameof(PmTitulo))]
    private bool _pmSoloInscribir;
    [ObservableProperty] private bool _pmPideNombre;
    private long _pmClienteId;

    /// <summary>
    /// Toggling MasDatosVisibles refreshes MasDatosTexto.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MasDatosTexto))]
    private bool _masDatosVisibles;
    [ObservableProperty] private bool _vistaSuper;
}
