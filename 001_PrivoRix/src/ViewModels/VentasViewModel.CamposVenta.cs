/*
 * Declares the state of the sales view model and runs no logic. Fields marked ObservableProperty
 * become public bindable properties through the CommunityToolkit source generator. Their setters
 * raise PropertyChanged only when the new value differs from the old one. Where
 * NotifyPropertyChangedFor is added, the same change also raises notifications for the listed
 * computed properties, so bindings to those properties re-read them. The remaining private fields
 * hold cancellation sources, timers, callbacks, lookups and counters that keep their values across
 * calls for the life of the instance.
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
    /// Each ObservableProperty field follows the generator's naming rule: the underscore is dropped
    /// and the first letter capitalized, so this field backs a generated property named
    /// EstadoBoletaSiiEsError. Code should set that property rather than the field, because writing
    /// the field directly raises no change notification.
    /// </summary>
    [ObservableProperty]
    private bool _estadoBoletaSiiEsError;

    private long _avisoBoletaVenta;
    private string? _avisoBoletaMotivo;

    [ObservableProperty]
    private bool _puedeVerBoletaSii;

    private long _borradorId;

    [ObservableProperty]
    private bool _borradoresAbierto;

    [ObservableProperty]
    private bool _borradoresEstadoEsError;

    [ObservableProperty]
    private bool _ncAvisoEsAdvertencia;

    [ObservableProperty]
    private bool _ncConsultando;

    private bool _ncActualizar;
    private Action<FichaCliente>? _alUsarFicha;
    /// <summary>
    /// Nullable, so it holds null until a source is assigned; any code that cancels through it has
    /// to handle the null case.
    /// </summary>
    private CancellationTokenSource? _ncCts;

    [ObservableProperty]
    private SiiBridge.DireccionSii? _ncDireccionSiiSel;

    [ObservableProperty]
    private string? _ncGiroSiiSel;

    private CancellationTokenSource? _buscarRutCts;
    private BuscadorCliente? _vrDocBuscador;
    private FichaCliente? _vrDocCliente;
    /// <summary>
    /// Readonly and non-nullable, so it can only be assigned in an initializer or a constructor and
    /// cannot be replaced afterwards.
    /// </summary>
    private readonly Action<string> _irA;
    private long _categoriaFiltro;
    private AbonosVenta? _abonos;

    [ObservableProperty]
    private ResultadoBusqueda? _resultadoSel;

    [ObservableProperty]
    private ItemCarro? _carroSel;

    [ObservableProperty]
    private MedioItem? _medioSel;

    [ObservableProperty]
    private ClienteItem? _clienteSel;

    [ObservableProperty]
    private bool _vistaMiniaturas;

    [ObservableProperty]
    private bool _estadoEsError;

    [ObservableProperty]
    private long _idCliente;

    private bool _validarStock;
    private bool _guardando;

    [ObservableProperty]
    private ComboItem? _centroCosto;

    private DispatcherTimer? _debounceCatalogo;

    /// <summary>
    /// With PaginaMiniaturas at 50, the position and total in the fields below are plain ints.
    /// </summary>
    private const int PaginaMiniaturas = 50;
    private int _mnOffset;
    private int _mnTotal;
    private bool _mnFin;

    [ObservableProperty]
    private bool _sinMiniaturas;

    [ObservableProperty]
    private bool _hayMasMiniaturas;

    private const int AnchoFoto = 260;
    private const int FotosMax = 600;

    [ObservableProperty]
    private bool _vrAvisoVaciadoAbierto;

    [ObservableProperty]
    private bool _vrCobrarAbierto;

    private MedioItem? _vrMedio;

    [ObservableProperty]
    private bool _vrEfectivoAbierto;

    [ObservableProperty]
    private bool _vrVueltoOk;

    [ObservableProperty]
    private bool _vrVueltoFalta;

    [ObservableProperty]
    private bool _vrAbonoAbierto;

    [ObservableProperty]
    private bool _vrAbSaldoOk;

    [ObservableProperty]
    private bool _vrAbSaldoPasa;

    [ObservableProperty]
    private ClienteItem? _vrAbCliente;

    [ObservableProperty]
    private bool _vrDocAbierto;

    [ObservableProperty]
    private bool _vrResultadoAbierto;

    [ObservableProperty]
    private bool _vrResultadoError;

    [ObservableProperty]
    private bool _vrResultadoImprimiendo;

    [ObservableProperty]
    private bool _modalEfectivoAbierto;

    [ObservableProperty]
    private bool _modalAbonosAbierto;

    [ObservableProperty]
    private bool _modalClienteAbierto;

    [ObservableProperty]
    private bool _modalNuevoClienteAbierto;

    [ObservableProperty]
    private bool _confirmAbierto;

    /// <summary>
    /// The three confirmation callbacks are nullable and independent, so any combination of them
    /// may be set or left null.
    /// </summary>
    private Action? _confirmSi;
    private Action? _confirmNo;
    private Action? _confirmExtra;

    /// <summary>
    /// Lists products without a WHERE or ORDER BY clause, so filtering and ordering have to be
    /// added after it. The $s parameter selects the branch whose stock is read. The LEFT JOIN keeps
    /// products that have no matching unit, and IFNULL turns that missing name into an empty
    /// string. The scalar subquery reports stock 0 when a product has no inventory row for the
    /// branch. Each piece starts with a newline, so the joined text keeps one clause per line.
    /// </summary>
    private const string SelectProducto =
        "\n            SELECT p.id, p.codigo, p.nombre, p.plu_balanza, p.precio_venta, p.precio_oferta," +
        "\n                   p.manejainventario, p.es_pack, IFNULL(u.nombre, '') AS unidad," +
        "\n                   IFNULL((SELECT stock FROM inventarios i WHERE i.producto_id = p.id AND i.sucursal_id = $s), 0) AS stock" +
        "\n              FROM productos p" +
        "\n              LEFT JOIN unidades u ON u.id = p.unidad_id";

    /// <summary>
    /// FichaFsKey names the stored value, FichaFsMin and FichaFsMax bound it, and FichaFsDef (21)
    /// lies inside that 16–34 range.
    /// </summary>
    private const string FichaFsKey = "vv_ficha_fs";
    private const double FichaFsMin = 16d;
    private const double FichaFsMax = 34d;
    private const double FichaFsDef = 21d;

    [ObservableProperty]
    private bool _fichaAbierta;

    [ObservableProperty]
    private bool _fichaSinDescripcion;

    [ObservableProperty]
    private double _fichaTamano;

    [ObservableProperty]
    private bool _modalCajaAbierto;

    private const int MaxLineasSii = 10;

    /// <summary>
    /// Changing VrModoFactura also raises notifications for VrMostrarEsperaFactura and
    /// VrMostrarFolioFactura.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VrMostrarEsperaFactura), nameof(VrMostrarFolioFactura))]
    private bool _vrModoFactura;

    private FichaCliente? _vrFactCliente;
    private MedioItem? _vrFactMedio;
    private bool _vrFactCobroAutorizado;
    private long _vrUltimaVentaFactura;
    private double _vrUltimoTotalFactura;

    [ObservableProperty]
    private bool _vrFactClienteAbierto;

    private Action? _trasElegirClienteFactura;
    private BuscadorCliente? _vrFactBuscador;

    [ObservableProperty]
    private bool _vrFactMedioAbierto;

    private Action<MedioItem>? _trasElegirMedio;

    [ObservableProperty]
    private bool _vrResultadoPuedeCambiarMedio;

    private DispatcherTimer? _sondeoEmisionSii;
    private double _ultimoMontoEmision;
    private bool _sondeandoEmisionSii;
    private bool _preparandoFacturaSii;

    /// <summary>
    /// FacturaSiiPendiente and the field below notify the same five dependent properties, so a
    /// change to either flag refreshes all five.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EdicionSiiBloqueada), nameof(MostrarEstadoFacturaSii), nameof(PuedePrepararFacturaSii), nameof(PuedeComprobarFacturaSii), nameof(MediosSiiHabilitados))]
    private bool _facturaSiiPendiente;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EdicionSiiBloqueada), nameof(MostrarEstadoFacturaSii), nameof(PuedePrepararFacturaSii), nameof(PuedeComprobarFacturaSii), nameof(MediosSiiHabilitados))]
    private bool _facturaSiiEmitida;

    [ObservableProperty]
    private FacturaSiiAsistenteViewModel? _asistenteFactura;

    [ObservableProperty]
    private bool _estadoFacturaSiiEsError;

    /// <summary>
    /// ModoSii notifies six properties, two of which (EdicionSiiBloqueada and
    /// PuedePrepararFacturaSii) are also notified by the two factura flags above.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeAgregarProducto), nameof(PuedeImportarSii), nameof(PlaceholderBuscador), nameof(PlaceholderSuper), nameof(EdicionSiiBloqueada), nameof(PuedePrepararFacturaSii))]
    private bool _modoSii;

    private byte[]? _siiPdf;
    private bool _siiImportando;
    private SmartMatchSii? _smartMatch;
    private Action? _alCerrarNuevoCliente;

    [ObservableProperty]
    private ListaPrecioItem? _listaPrecioSel;

    private Dictionary<long, double>? _preciosLista;
    private bool _cargandoListas;

    [ObservableProperty]
    private bool _lineaAbierta;

    /// <summary>
    /// Selecting a different line raises notifications for the three editable flags, so their bound
    /// controls re-read them for the new selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineaCantidadEditable), nameof(LineaPrecioEditable), nameof(LineaDsctoEditable))]
    private ItemCarro? _lineaSel;

    /// <summary>
    /// As a public const, the value 9 is compiled into any assembly that references it, so changing
    /// it means rebuilding those assemblies.
    /// </summary>
    public const int MaxPestanas = 9;
    private VentaAbierta? _pestanaActiva;
    private bool _restaurandoVenta;

    /// <summary>
    /// PuntosSinNada is notified both from here and from PuntosOferta, so a change to either field
    /// refreshes it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuntosConSocio), nameof(PuntosSinSocio), nameof(PuntosSinNada))]
    private SocioPuntos? _puntosSocio;

    [ObservableProperty]
    private bool _puntosEnCaja;

    private long _puntosSaldo;
    private double _abonoPuntosTotal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuntosSinNada), nameof(PuntosOfertaTitulo), nameof(PuntosOfertaGuion))]
    private bool _puntosOferta;

    private long _ofertaClienteId;

    [ObservableProperty]
    private bool _puntosModalAbierto;

    /// <summary>
    /// PuedeInscribir is refreshed only when PmAcepta changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeInscribir))]
    private bool _pmAcepta;

    [ObservableProperty]
    private bool _pmAnalisis;

    /// <summary>
    /// PmRutEditable is notified by both PmInscribiendo and PmSoloInscribir, and PmSoloInscribir
    /// also notifies PmTitulo.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PmRutEditable))]
    private bool _pmInscribiendo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PmRutEditable), nameof(PmTitulo))]
    private bool _pmSoloInscribir;

    [ObservableProperty]
    private bool _pmPideNombre;

    private long _pmClienteId;

    /// <summary>
    /// Toggling MasDatosVisibles raises a notification for MasDatosTexto.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MasDatosTexto))]
    private bool _masDatosVisibles;

    [ObservableProperty]
    private bool _vistaSuper;
}
