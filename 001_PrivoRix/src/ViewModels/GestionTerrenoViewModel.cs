using System;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Pestaña Gestión de Terreno: las tareas del terreno, las rendiciones, las guías de despacho,
/// las requisiciones y las órdenes de la maestranza.
/// <para>
/// Las ediciones se gobiernan por el permiso terr_editar; los costos, por terr_costos.</para></summary>
public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // ===== Planos =====
    private void CargarAnalisis(Microsoft.Data.Sqlite.SqliteConnection cn)
    {
        // Las órdenes de taller vigentes (las anuladas no pintan).
        _analisisTodos = Maestranza.Where(o => o.M.Estado != "ANULADA")
            .Select(o => new AnalisisPlanoRow { Orden = o, Planos = Adjuntos.De(cn, "maestranza", o.M.Id) })
            .OrderByDescending(r => r.Fecha).ThenByDescending(r => r.Numero).ToList();
        // The indicator counters are computed by the filter, so they always describe the rows on
        // screen, not every loaded order.
        FiltrarAnalisis();
    }

    private void FiltrarAnalisis()
    {
        // Matching uses Chilean Spanish culture rules with IgnoreCase, so upper and lower case
        // letters of a word match alike.
        var ci = System.Globalization.CultureInfo.GetCultureInfo("es-CL").CompareInfo;
        // A null search box is treated as empty, and repeated spaces yield no empty words to match
        // against.
        var palabras = (AnBuscar ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every search word must appear somewhere in the number, description, pieces or site, in any order;
        // an empty or all-blank search yields no words, so All passes and every order stays.
        var filas = _analisisTodos.Where(r => palabras.All(p =>
            ci.IndexOf($"{r.Orden.NumeroTxt} {r.Orden.Descripcion} {r.Orden.Piezas} {r.Orden.Obra}", p, System.Globalization.CompareOptions.IgnoreCase) >= 0)).ToList();
        // The bound collection is cleared and refilled in place rather than replaced, so the view
        // keeps the same collection instance.
        AnalisisPlanos.Clear();
        foreach (var f in filas) AnalisisPlanos.Add(f);

        KAnOrdenes = filas.Count.ToString();
        int con = filas.Count(r => r.ConAnalisis);
        KAnCon = con.ToString();
        // Integer division truncates, so 2 of 3 orders with analysis shows "66 %"; the Count > 0
        // guard keeps an empty list from dividing by zero and leaves the subtitle blank.
        KAnConSub = filas.Count > 0 ? $"{con * 100 / filas.Count} % de las órdenes" : "";
        KAnSin = (filas.Count - con).ToString();
        KAnPlanos = filas.Sum(r => r.CantPlanos).ToString();
        int sin = filas.Count(r => r.SinPlanos);
        // Singular "orden" for one order without drawings, plural "órdenes" otherwise.
        KAnPlanosSub = sin == 0 ? "todas tienen planos" : $"{sin} orden{(sin == 1 ? "" : "es")} sin planos";
        // The empty-list message tells apart no orders loaded at all from orders hidden by the
        // search or filters.
        AnVacio = filas.Count > 0 ? ""
            : _analisisTodos.Count == 0 ? "No hay órdenes de fabricación en el período ni la obra elegidos."
            : "Ninguna orden calza con la búsqueda o los filtros.";
    }

    public void AbrirPlano(Adjuntos.Adjunto a)
    {
        // Opening returns a message only when something went wrong; null means the drawing was
        // opened.
        var msg = Adjuntos.Abrir(a.Id);
        if (msg != null) Aviso(msg, true);
    }

    // ===== Pestañas =====
    public const int PestaniaCentros = 0, PestaniaTareas = 1, PestaniaRanking = 2, PestaniaRendiciones = 3, PestaniaGuias = 4, PestaniaRequisiciones = 5;
    [ObservableProperty] private bool _anSoloSinAnalisis = false;
    private bool _cargando;

    [ObservableProperty] private int _pestania;

    /// <summary>
    /// Automatic refresh runs only while no dialog or panel is open, so a reload never overwrites
    /// what the user is entering.
    /// </summary>
    public bool PuedeRefrescarSolo => !Visor.Abierto && !TareaAbierta && !TerminarAbierto && !RendAbierta && !RechazoAbierto && !GuiaAbierta && !RecepAbierta && !ReqAbierta && !RevAbierta && !RechazoReqAbierto && !CorreoAbierto && !MzAbierta && !MzHorasAbierto && !MzMaterialAbierto && !RvAbierta && !FichaMzAbierta && !ConfirmarAbierto;
    public void Refrescar() => Cargar();
    /// <summary>
    /// The permission is read from the session on every access, not cached in the view model.
    /// </summary>
    public bool PuedeEditar => Session.HasPerm("terr_editar");

    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private ComboItem? _obraFiltro;
    [ObservableProperty] private ComboItem? _trabajadorFiltro;
    [ObservableProperty] private bool _mostrarTodas;

    // ===== Nueva tarea =====
    [ObservableProperty] private bool _tareaAbierta;
    [ObservableProperty] private ComboItem? _tObra;
    [ObservableProperty] private ComboItem? _tTrabajador;
    [ObservableProperty] private DateTime? _tFecha;
    private long? _tareaId;

    // ===== Terminar tarea =====
    [ObservableProperty] private bool _terminarAbierto;
    [ObservableProperty] private ComboItem? _fQuien;
    [ObservableProperty] private bool _fPideQuien;
    private long _terminarId;

    // ===== Nueva rendición =====
    [ObservableProperty] private bool _rendAbierta;
    [ObservableProperty] private ComboItem? _rTrabajador;
    [ObservableProperty] private ComboItem? _rObra;
    [ObservableProperty] private DateTime? _rFecha;
    [ObservableProperty] private bool _rLeyendo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RHayFoto))] private Bitmap? _rFotoImg;
    private byte[]? _rFoto;
    private bool _rFotoNueva;
    private double _rConfianza;
    public bool VerCostos => Session.HasPerm("terr_costos");
    private long? _rendId;

    // ===== Rechazar una rendición =====
    [ObservableProperty] private bool _rechazoAbierto;
    private long _rechazoId;

    // ===== Nueva guía de despacho =====
    [ObservableProperty] private bool _guiaAbierta;
    [ObservableProperty] private DateTime? _gFecha;
    [ObservableProperty] private ComboItem? _gObra;
    [ObservableProperty] private ComboItem? _gTransportista;
    [ObservableProperty] private ComboItem? _gVehiculo;
    [ObservableProperty] private DateTime? _gFechaEntrega;
    /// <summary>
    /// Holds the pickup that a new dispatch note comes from, so the note can be linked back to it;
    /// null when the note starts empty.
    /// </summary>
    private (long ItemId, DateTime Cuando, long Hasta)? _retirosDeLaGuia;
    private long? _maestranzaDeLaGuia;

    // ===== Recepción de una guía de despacho =====
    [ObservableProperty] private bool _recepAbierta;
    [ObservableProperty] private string _rcCondicion = Soporte.RecepOtras;
    private long _recepId;

    // ===== Confirmación de un despacho =====
    [ObservableProperty] private bool _confirmarAbierto;
    /// <summary>
    /// Action run only after the user confirms the dispatch.
    /// </summary>
    private System.Action? _alConfirmar;

    // ===== Horas hombre =====
    public const int PestaniaHorasHombre = 6;
    [ObservableProperty] private bool _mzAbierta;
    [ObservableProperty] private ComboItem? _mzObra;
    [ObservableProperty] private DateTime? _mzFecha;
    [ObservableProperty] private DateTime? _mzRequerida;

    // ===== Asignar horas a la orden de maestranza =====
    [ObservableProperty] private bool _mzHorasAbierto;
    [ObservableProperty] private DateTime? _mhFecha;
    private long _mzId;

    // ===== Materiales que deja en obra la maestranza =====
    [ObservableProperty] private bool _mzMaterialAbierto;
    [ObservableProperty] private ComboItem? _mmTrabajador;

    /// <summary>
    /// Label of the entry that stands for every piece at once in the piece chooser.
    /// </summary>
    private const string TodasLasPiezas = "(Todas las piezas)";
    [ObservableProperty] private Grafico? _graficoCurvas;
    [ObservableProperty] private Grafico? _graficoComparativo;
    private bool _armandoPiezas;

    // ===== Editar la aprobación de Gerencia =====
    [ObservableProperty] private bool _correoAbierto;

    // ===== Requisición a bodega de una obra =====
    [ObservableProperty] private bool _reqAbierta;
    [ObservableProperty] private DateTime? _qFecha;
    [ObservableProperty] private DateTime? _qRequerida;
    [ObservableProperty] private ComboItem? _qObra;
    [ObservableProperty] private ComboItem? _qSolicitante;

    // ===== Revisar una requisición =====
    [ObservableProperty] private bool _revAbierta;
    private long _revId;
    private bool _revGerencia;

    // ===== Rechazar una requisición =====
    [ObservableProperty] private bool _rechazoReqAbierto;
    private long _rechazoReqId;

    // ===== Revisar un veredicto =====
    [ObservableProperty] private bool _rvAbierta;
    private long _rvOrden;
    private FotosFormulario? _rvFotos;
    private bool _rvArmado;

    // ===== Ficha de una orden de la maestranza =====
    [ObservableProperty] private bool _fichaMzAbierta;
    [ObservableProperty] private bool _fichaMzEditable;
    [ObservableProperty] private bool _fHaySiguiente;
    private long _fichaMzId;
}
