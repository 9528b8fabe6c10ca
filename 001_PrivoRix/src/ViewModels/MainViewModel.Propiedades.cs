/*
 * Holds the bindable state of the main view model, grouped by area: navigation, cloud status,
 * theme, sidebar, setup, news, updates and the back/forward arrows. Each field marked
 * ObservableProperty becomes a generated public property (the underscore is dropped and the first
 * letter is capitalized) that raises PropertyChanged only when the new value differs. Changing
 * ModoTema also raises notifications for IconoTema and AyudaTema. PuestaEnMarcha starts as null
 * behind the null-forgiving operator, so it must be assigned before anything reads it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private NavItem? _selectedItem;

    /// <summary>
    /// Typed as the base class, so it can hold any page view model, or null.
    /// </summary>
    [ObservableProperty]
    private ViewModelBase? _currentPage;

    // ── Estado / Sincronización ────────────────────────────────────────
    [ObservableProperty]
    private string _estadoNube = "…";

    [ObservableProperty]
    private bool _nubeConProblema;

    [ObservableProperty]
    private double _avanceNube;

    [ObservableProperty]
    private bool _nubeEnCurso;

    /// <summary>
    /// Field initializers such as "" and "…" set the backing field directly, so they raise no
    /// change notification.
    /// </summary>
    [ObservableProperty]
    private string _detalleNube = "";

    // ── Tema ──────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IconoTema))]
    [NotifyPropertyChangedFor(nameof(AyudaTema))]
    private PrivoRix.Services.Tema.Modo _modoTema;

    // ── Sidebar ───────────────────────────────────────
    [ObservableProperty]
    private bool _menuOculto;

    // ── Puesta en marcha ──────────────────────────────────────────
    [ObservableProperty]
    private PuestaEnMarchaViewModel _puestaEnMarcha = null!;

    [ObservableProperty]
    private bool _hayPuestaEnMarcha;

    // ── Novedades (Bienvenida) ────────────────────────────────────────
    [ObservableProperty]
    private bool _hayNovedades;

    [ObservableProperty]
    private string _tituloNovedades = "";

    [ObservableProperty]
    private string _lineasNovedades = "";

    [ObservableProperty]
    private bool _hayActualizacion;

    [ObservableProperty]
    private string _textoActualizacion = "";

    [ObservableProperty]
    private string _notasActualizacion = "";

    [ObservableProperty]
    private bool _descargando;

    [ObservableProperty]
    private string _textoDescargar = "";

    [ObservableProperty]
    private string _errorActualizacion = "";

    [ObservableProperty]
    private bool _actualizacionAuto;

    [ObservableProperty]
    private string _autoTitulo = "";

    [ObservableProperty]
    private string _autoTexto = "";

    /// <summary>
    /// AutoProgreso and AutoPorcentaje are independent properties with no notification link, so
    /// whoever sets one must also update the other.
    /// </summary>
    [ObservableProperty]
    private double _autoProgreso;

    [ObservableProperty]
    private string _autoPorcentaje = "";

    [ObservableProperty]
    private string _autoError = "";

    [ObservableProperty]
    private bool _paginaIndustria;

    // La flecha "volver" está activa ahora?
    [ObservableProperty]
    private bool _puedeVolver;

    // Texto que dice la flecha "volver" en este momento
    [ObservableProperty]
    private string _textoVolver = "";

    // La flecha "adelante" está activa ahora?
    [ObservableProperty]
    private bool _puedeAvanzar;

    // Texto que dice la flecha "adelante" en este momento
    [ObservableProperty]
    private string _textoAvanzar = "";

    /// <summary>
    /// These flags are not tied to PuedeVolver or PuedeAvanzar, so each one is set separately.
    /// </summary>
    [ObservableProperty]
    private bool _hayVariasAtras;

    [ObservableProperty]
    private bool _hayVariasAdelante;

    [ObservableProperty]
    private string _avisoModulos = "";

    [ObservableProperty]
    private int _solicitudesWebPendientes;
}
