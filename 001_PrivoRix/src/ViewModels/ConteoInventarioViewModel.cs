/*
 * Drives a physical inventory count screen with three views, start, counting and finished, chosen
 * by the Vista string. On construction it loads the branches and looks for an open audit in the
 * selected branch. If it finds one it shows the counting view, and otherwise it shows the start
 * view. While counting, typing in the search box starts a product search after a 220 ms delay,
 * sharing one cancellable token source across searches. Choosing a product fills the panel with
 * any earlier count for it. Saving replaces the in-memory audit with the one the service returns
 * and repaints the summary chips and the counted list. Live refreshes reload the open audit only
 * while the user is idle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ConteoInventarioViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Navigation callback that VerInforme calls with a screen name; when it is null, that command
    /// does nothing.
    /// </summary>
    private readonly Action<string>? _irA;
    /// <summary>
    /// True while Inicializar fills the branch list, so that setting SucursalSel there does not
    /// start a second audit load through OnSucursalSelChanged, and Refrescar stays idle meanwhile.
    /// </summary>
    private bool _cargandoMeta;
    /// <summary>
    /// Current audit, or null when none is open; each service call that returns an audit replaces
    /// it whole.
    /// </summary>
    private AuditoriaDetalle? _auditoria;
    /// <summary>
    /// Token source of the pending delayed search; every keystroke, immediate search or clear
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _debounce;

    /// <summary>
    /// Inicializar runs synchronously here, so constructing the view model already calls the
    /// service.
    /// </summary>
    public ConteoInventarioViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        Inicializar();
    }

    // ── En vivo ──
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "inventario_auditorias", "inventario_auditoria_detalles", "inventarios" };

    // ── Panel "Conteo Físico" ──
    public event Action? EnfocarCantidad;   // al elegir un producto → campo Cantidad
    public event Action? EnfocarBuscador;   // al guardar o empezar → vuelve el foco al lector

    /// <summary>
    /// Idle means no product is open in the panel, the finish modal is closed and the search box is
    /// blank, so a reload cannot discard the user's input.
    /// </summary>
    public bool PuedeRefrescarSolo => Seleccionado == null && !ModalFinalizarAbierto && Busqueda.Trim().Length == 0;

    public void Refrescar()
    {
        // The finished view is skipped too, so a refresh does not replace it with whatever
        // CargarAbierta would show.
        if (!PuedeRefrescarSolo || VistaFinalizada || _cargandoMeta) return;
        // A silent load does not overwrite the status text with the searching message.
        CargarAbierta(silencioso: true);
    }

    // ── Vista ──
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(VistaInicio), nameof(VistaConteo), nameof(VistaFinalizada))]
    private string _vista = "inicio";
    public bool VistaInicio => Vista == "inicio";
    public bool VistaConteo => Vista == "conteo";
    public bool VistaFinalizada => Vista == "finalizada";
    public bool PuedeContar => Session.HasPerm("inv_cambiar_stock");

    [ObservableProperty] private string _estado = "";

    // ── Iniciar ──
    public ObservableCollection<ComboItem> Sucursales { get; } = new();
    [ObservableProperty] private ComboItem? _sucursalSel;
    [ObservableProperty] private string _estadoAuditoria = "Cargando…";

    private void Inicializar()
    {
        Vista = "inicio";
        EstadoAuditoria = "Cargando…";
        try
        {
            _cargandoMeta = true;
            // The second tuple element is discarded; the third is the current branch id used to
            // preselect a branch.
            var (lista, _, actual) = AuditoriaInventarioService.Meta();
            Sucursales.Clear();
            foreach (var s in lista) Sucursales.Add(s);
            // Falls back to the first branch when the current id is not listed; with an empty list
            // this leaves null, and SucursalId becomes 0.
            SucursalSel = Sucursales.FirstOrDefault(s => s.Id == actual) ?? Sucursales.FirstOrDefault();
        }
        catch (Exception ex) { EstadoAuditoria = "Error: " + ex.Message; return; }
        finally { _cargandoMeta = false; }
        // Reached only when loading the branches succeeded, because the catch returns early; the
        // finally still resets the flag first.
        CargarAbierta(silencioso: false);
    }

    private long SucursalId => SucursalSel?.Id ?? 0;

    private void CargarAbierta(bool silencioso)
    {
        if (!silencioso) EstadoAuditoria = "Buscando auditoría abierta…";
        try
        {
            var abierta = AuditoriaInventarioService.AuditoriaAbierta(SucursalId);
            if (abierta != null)
            {
                // True when arriving from the start or finished view; during a live refresh the
                // view is already counting, so the search results are kept.
                var volviendoAlConteo = !VistaConteo;
                _auditoria = abierta;
                // Los resultados de búsqueda solo se limpian al volver a la vista de conteo;
                // el refresco en vivo los conserva.
                MostrarConteo(limpiarResultados: volviendoAlConteo);
            }
            else { _auditoria = null; MostrarInicio(); }
        }
        catch (Exception ex) { EstadoAuditoria = "Error: " + ex.Message; }
    }

    private void MostrarInicio()
    {
        // Clearing Seleccionado also hides the product panel through HaySeleccion.
        Vista = "inicio"; Seleccionado = null;
        EstadoAuditoria = "No hay auditoría abierta en esta sucursal. Inicia una nueva.";
    }

    private void MostrarConteo(bool limpiarResultados = true)
    {
        Vista = "conteo";
        PintarResumen(); PintarItems();
        if (limpiarResultados) LimpiarResultados();
    }

    [RelayCommand]
    private void Iniciar()
    {
        // Clears any earlier notice; on failure the view stays unchanged and the service message
        // is shown as an error.
        Aviso("", false);
        try
        {
            _auditoria = AuditoriaInventarioService.Iniciar(SucursalId);
            MostrarConteo(); EnfocarBuscador?.Invoke();
        }
        catch (Exception ex) { Aviso(ex.Message, true); }
    }

    // ── Panel ──
    private const string TextoBuscar = "Escanea un código de barras o escribe el código / nombre para buscar un producto.";

    [ObservableProperty] private string _chipContados = "0";
    [ObservableProperty] private string _chipConDif = "0";
    [ObservableProperty] private string _chipFaltante = "0";
    [ObservableProperty] private string _chipSobrante = "0";
    public ObservableCollection<ResultadoConteoRow> Resultados { get; } = new();
    [ObservableProperty] private string _busqueda = "";
    [ObservableProperty] private string _mensajeResultados = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HaySeleccion))] private ProductoConteo? _seleccionado;
    public bool HaySeleccion => Seleccionado != null;
    [ObservableProperty] private string _selNombre = "";
    [ObservableProperty] private string _selCodigoUnidad = "";
    [ObservableProperty] private string _selStock = "0";
    [ObservableProperty] private string _contado = "";
    [ObservableProperty] private string _merma = "0";
    [ObservableProperty] private string _nota = "";
    [ObservableProperty] private string _errorPanel = "";

    public ObservableCollection<ContadoRow> Contados { get; } = new();
    [ObservableProperty] private string _contCount = "0 productos";
    [ObservableProperty] private bool _sinContados = true;

    [ObservableProperty] private bool _modalFinalizarAbierto;
    [ObservableProperty] private string _hallazgos = "";
    [ObservableProperty] private string _observaciones = "";
    [ObservableProperty] private string _errorFinalizar = "";

    private void PintarResumen()
    {
        // Uses a fresh AuditoriaResumen when there is no audit or it has no summary.
        var r = _auditoria?.Resumen ?? new AuditoriaResumen();
        ChipContados = r.TotalItems.ToString();
        ChipConDif = r.ItemsConDiferencia.ToString();
        ChipFaltante = AuditoriaInventarioService.Cant(r.TotalFaltante);
        ChipSobrante = AuditoriaInventarioService.Cant(r.TotalSobrante);
    }

    private async Task BuscarConRetraso(string termino, CancellationToken ct)
    {
        // A cancelled delay returns quietly, so only the last term typed within 220 ms reaches
        // Buscar.
        try { await Task.Delay(220, ct); } catch (TaskCanceledException) { return; }
        // Covers a cancel that arrives after the delay has already completed.
        if (ct.IsCancellationRequested) return;
        Buscar(termino);
    }

    /// <summary>
    /// Returns the list so BuscarAhora can look for an exact code match; on an error it returns an
    /// empty list and shows the message where the results go.
    /// </summary>
    private List<ProductoConteo> Buscar(string termino)
    {
        try
        {
            var res = AuditoriaInventarioService.BuscarProductos(SucursalId, termino);
            Resultados.Clear();
            foreach (var p in res) Resultados.Add(new ResultadoConteoRow { Producto = p });
            MensajeResultados = res.Count == 0 ? "Sin resultados." : "";
            return res;
        }
        catch (Exception ex) { Resultados.Clear(); MensajeResultados = ex.Message; return new List<ProductoConteo>(); }
    }

    private void LimpiarResultados()
    {
        // Cancels any pending delayed search so that it cannot refill the list after it has been
        // cleared.
        _debounce?.Cancel();
        Resultados.Clear();
        MensajeResultados = TextoBuscar;
    }

    /// <summary>
    /// Searches immediately, without the delay. For example, scanning "abc123" selects the product
    /// whose code is "ABC123". If the term only matches names, the results are listed but nothing
    /// is selected.
    /// </summary>
    public void BuscarAhora()
    {
        _debounce?.Cancel();
        var termino = Busqueda.Trim();
        if (termino.Length == 0) { LimpiarResultados(); return; }
        var match = Buscar(termino).FirstOrDefault(p => string.Equals(p.Codigo, termino, StringComparison.OrdinalIgnoreCase));
        if (match != null) Seleccionar(match);
    }

    [RelayCommand]
    private void Escanear()
    {
        // Resets the panel and the search box for the next scan.
        Seleccionado = null;
        Busqueda = ""; LimpiarResultados();
        EnfocarBuscador?.Invoke();
    }

    public void ElegirResultado(ResultadoConteoRow fila) => Seleccionar(fila.Producto);

    public void ElegirContado(ContadoRow fila)
    {
        // Rebuilds a ProductoConteo from the saved item so that Seleccionar can find the earlier
        // count by ProductoId.
        var it = fila.Item;
        Seleccionar(new ProductoConteo
        {
            Id = it.ProductoId, Codigo = it.ProductoCodigo, Nombre = it.ProductoNombre,
            UnidadNombre = it.UnidadNombre, StockSistema = it.StockSistema
        });
    }

    private void Seleccionar(ProductoConteo p)
    {
        SelNombre = p.Nombre;
        // An empty unit name shows as "unidad", e.g. code "P01" gives "P01 · unidad".
        SelCodigoUnidad = p.Codigo + " · " + (p.UnidadNombre.Length > 0 ? p.UnidadNombre : "unidad");
        SelStock = AuditoriaInventarioService.Cant(p.StockSistema);
        // Recupera lo ya contado de este producto en la auditoría en memoria.
        var previo = _auditoria?.Items.FirstOrDefault(it => it.ProductoId == p.Id);
        // Restores an earlier count if there is one; otherwise the count starts blank and the
        // shrinkage starts at "0".
        Contado = previo != null ? Num(previo.StockContado) : "";
        Merma = previo != null ? Num(previo.Merma) : "0";
        Nota = previo?.Nota ?? "";
        // Seleccionado is set last, after the panel fields are filled.
        ErrorPanel = ""; Seleccionado = p;
        EnfocarCantidad?.Invoke();
    }

    /// <summary>
    /// At most two decimals and no trailing zeros in InvComun.Cl formatting, e.g. 3.0 gives "3".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", InvComun.Cl);  // sin ceros de relleno

    [RelayCommand]
    private void CancelarSeleccion()
    {
        Seleccionado = null; ErrorPanel = "";
    }

    [RelayCommand]
    private void GuardarConteo()
    {
        if (Seleccionado == null || _auditoria == null) return;
        ErrorPanel = "";

        // The counted quantity is required; an unreadable shrinkage value is taken as 0.
        if (!InvComun.LeerCantidad(Contado, out var cont)) { ErrorPanel = "Ingresa la cantidad contada."; return; }
        if (!InvComun.LeerCantidad(Merma, out var mer)) mer = 0;

        // A non-null result is the message for an out-of-range count, and it stops the save.
        var tope = InvComun.TopeCantidad(cont); if (tope != null) { ErrorPanel = tope; return; }

        try
        {
            // On failure the local audit and the panel fields stay as they were, so the user can
            // retry.
            _auditoria = AuditoriaInventarioService.GuardarItem(_auditoria.Id, Seleccionado.Id, cont, mer, Nota);
        }
        catch (Exception ex) { ErrorPanel = ex.Message; return; }

        // The name is read before the selection is cleared, for use in the notice.
        var nombre = Seleccionado.Nombre;
        Seleccionado = null;  // limpiar para el siguiente escaneo
        PintarResumen(); PintarItems();
        Busqueda = ""; LimpiarResultados();
        Aviso("Producto auditado guardado: " + nombre + ".", false);
        EnfocarBuscador?.Invoke();
    }

    // ── Listado + modales ──
    private void PintarItems()
    {
        var lista = _auditoria?.Items ?? new List<AuditoriaItem>();
        // Singular only for exactly one, e.g. 1 gives "1 producto" and 3 gives "3 productos".
        ContCount = lista.Count + (lista.Count == 1 ? " producto" : " productos");
        Contados.Clear();
        foreach (var it in lista) Contados.Add(new ContadoRow { Item = it });
        SinContados = lista.Count == 0;
    }

    [RelayCommand]
    private void Finalizar()
    {
        // Finishing needs at least one counted item; otherwise only a notice is shown and the
        // modal stays closed.
        if (_auditoria == null || _auditoria.Items.Count == 0)
        { Aviso("Cuenta al menos un producto antes de finalizar.", true); return; }
        ErrorFinalizar = ""; ModalFinalizarAbierto = true;
    }

    [RelayCommand] private void VolverFinalizar() => ModalFinalizarAbierto = false;

    [RelayCommand]
    private void ConfirmarFinalizar()
    {
        if (_auditoria == null) return;
        ErrorFinalizar = "";
        // On error the modal stays open and shows the message.
        try { _auditoria = AuditoriaInventarioService.Finalizar(_auditoria.Id, Hallazgos, Observaciones); }
        catch (Exception ex) { ErrorFinalizar = ex.Message; return; }

        ModalFinalizarAbierto = false;
        Seleccionado = null; Hallazgos = ""; Observaciones = "";
        Aviso("", false);
        // The view switch comes after the state is reset, so the finished view opens with nothing
        // selected.
        Vista = "finalizada";
    }

    [RelayCommand] private void VerInforme() => _irA?.Invoke("Auditoría de Inventario");

    [RelayCommand]
    private void NuevaAuditoria()
    {
        // Clears the local state and then reruns Inicializar, which reloads the branches and looks
        // for an open audit again.
        _auditoria = null; Seleccionado = null; Busqueda = "";
        Contados.Clear();
        Aviso("", false);
        Inicializar();
    }

    /// <summary>
    /// Sets the status text and its error flag together so the two never disagree.
    /// </summary>
    private void Aviso(string texto, bool error) { Estado = texto; EstadoEsError = error; }

    [ObservableProperty] private bool _estadoEsError;

    // ── Eventos de filtros ──
    partial void OnSucursalSelChanged(ComboItem? value) { if (_cargandoMeta) return; CargarAbierta(false); }

    /// <summary>
    /// Each change cancels the earlier pending search and starts a new delayed one that is not
    /// awaited.
    /// </summary>
    partial void OnBusquedaChanged(string value)
    {
        _debounce?.Cancel();
        var termino = (value ?? "").Trim();
        if (termino.Length == 0) { LimpiarResultados(); return; }
        // The local copy lets the new task keep its own token even after a later keystroke
        // replaces _debounce.
        var cts = _debounce = new CancellationTokenSource();
        _ = BuscarConRetraso(termino, cts.Token);
    }
}
