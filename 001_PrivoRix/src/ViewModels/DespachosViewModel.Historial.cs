/*
 * Drives three parts of the dispatch screen: a "listo" counter with its status hint, a dated
 * history list filtered by text and state, and the bindable state of the detail sheet,
 * confirmation sheet and profile picker. The counter reads the local repository when present,
 * otherwise the transport semaphore, then a 1.5 second probe of today's semaphore rows, and
 * finally a connection attempt. History loading fills _todosHistorial from the repository or the
 * transport, then AplicarFiltroHistorial rebuilds Historial from it in memory. Fetch failures in
 * both paths end up in the status properties instead of propagating.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoRix.ViewModels;

public partial class DespachosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Formatted count shown to the user; "—" is the placeholder before the first load and after
    /// any failure.
    /// </summary>
    [ObservableProperty] private string _listoTexto = "—";
    [ObservableProperty] private string _estadoListo = "";

    // ---------- IEnVivo ----------
    public void InvalidarListo()
    {
        // Posted to the UI thread so callers on any thread can reset the bound hint.
        Dispatcher.UIThread.Post(() => EstadoListo = LimpiarListo);
    }
    public async Task RefrescarSiCorrespondeAsync()
    {
        // While the view is visible no load happens; only the hint is set to ElementoVacio.
        if (VistaVisible) { EstadoListo = ElementoVacio; return; }
        // Throttle of 5 seconds since the last load started: with a load at second 0, a call at
        // second 4 returns, one at second 6 loads again.
        if (DateTime.UtcNow - _ultimoListoUtc < TimeSpan.FromSeconds(5)) return;
        await CargarListoAsync();
    }

    private async Task CargarListoAsync()
    {
        // Stamped before any await, so a load still running also counts for the throttle above.
        _ultimoListoUtc = DateTime.UtcNow;
        try
        {
            // hay means a semaphore source exists: the repository, or a non-null semaphore from
            // the transport.
            bool hay = Repositorio != null;
            if (Repositorio == null)
            {
                var st = await TransporteDespachos.GetSemaforoAsync();
                hay = st != null;
            }
            if (!hay)
            {
                long conDatos = 0;
                try
                {
                    // The probe token cancels after 1.5 seconds; the cancellation or any other
                    // error falls into the empty catch and leaves hay false.
                    using var probe = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
                    var enTunel = await TransporteDespachos.GetAsync<UiDespachosListoDto[]>(
                        $"/semaforo?desde={DateTime.Today:yyyy-MM-dd}", probe.Token);
                    if (enTunel is { Length: > 0 })
                    {
                        hay = true;
                        // Counts rows whose ConStock plus SinStock exceeds zero, with nulls taken
                        // as 0; rows (2, null), (null, null) and (0, 3) give 2.
                        conDatos = enTunel.LongCount(x => (x.ConStock ?? 0) + (x.SinStock ?? 0) > 0);
                    }
                }
                catch { }
                // Neither a source nor probe rows were found, so the connection is ensured and the
                // semaphore asked for again.
                if (!hay)
                {
                    // Waits up to 10 seconds; if the connection is not ok the counter falls back
                    // to the placeholder.
                    var r = await ConexionGescom.EnsureAsync(TimeSpan.FromSeconds(10));
                    if (!r.Ok)
                    {
                        ListoTexto = "—";
                        EstadoListo = BorrarDatosListo;
                        return;
                    }
                    var st = await TransporteDespachos.GetSemaforoAsync();
                    if (st == null) { ListoTexto = ElementoVacio; EstadoListo = BorrarDatosListo; return; }
                    ListoTexto = st.ConStock.ToString("N0");
                    EstadoListo = conDatos == 0
                        ? ConfigSalidaDespachos.Offline.HintListo + " · sin datos del tunel"
                        : ConfigSalidaDespachos.Online.HintListo;
                    return;
                }
                // The probe returned rows, so its count is shown and the hint says there is no
                // local data.
                ListoTexto = conDatos.ToString("N0");
                EstadoListo = conDatos == 0
                    ? "0 listos hoy (según tunel) · sin data local"
                    : "Sin data local · " + conDatos.ToString("N0") + " hoy";
                return;
            }
            // Repository path reads the semaphore directly; a null result falls back to the
            // transport semaphore.
            var sem = DespachosRepositorio.LeerSemaforo();
            if (sem == null)
            {
                var st = await TransporteDespachos.GetSemaforoAsync();
                if (st == null)
                {
                    ListoTexto = ElementoVacio;
                    EstadoListo = ConfigSalidaDespachos.Online.HintListo;
                    return;
                }
                ListoTexto = st.ConStock.ToString("N0");
                EstadoListo = ConfigSalidaDespachos.Online.HintListo;
                return;
            }
            ListoTexto = sem.ConStock.ToString("N0");
            EstadoListo = ConfigSalidaDespachos.Online.HintListo;
        }
        catch
        {
            // Any exception from the transport, connection or repository resets the counter to the
            // placeholder.
            ListoTexto = "—";
            EstadoListo = BorrarDatosListo;
        }
    }

    // ---------- HISTORIAL ----------
    [ObservableProperty]
    private string _buscarHistorial = "";
    [ObservableProperty] private DateTime? _histDesde;
    [ObservableProperty] private DateTime? _histHasta;
    [ObservableProperty] private ComboItemTexto _estadoHistorialSel = null!;
    [ObservableProperty] private string _mensajeHistorial = "";
    [ObservableProperty] private bool _mensajeHistorialEsError;

    /// <summary>
    /// Search text only re-filters rows already loaded; no request is made.
    /// </summary>
    partial void OnBuscarHistorialChanged(string value) => AplicarFiltroHistorial();
    /// <summary>
    /// Date and state changes reload from the source without awaiting; CargarHistorialAsync traps
    /// its own fetch errors.
    /// </summary>
    partial void OnHistDesdeChanged(DateTime? value) => _ = CargarHistorialAsync();
    partial void OnHistHastaChanged(DateTime? value) => _ = CargarHistorialAsync();
    partial void OnEstadoHistorialSelChanged(ComboItemTexto value) => _ = CargarHistorialAsync();

    private async Task CargarHistorialAsync()
    {
        DiagLog.H("A", "DespachosViewModel.CargarHistorialAsync:start", "begin", new
        {
            buscar = BuscarHistorial,
            estado = EstadoHistorialSel?.Valor ?? "Todos",
            hayRepo = Repositorio != null
        });
        try
        {
            // End defaults to today; an end at midnight is stretched to 23:59:59.999 of that day
            // so the whole day is included.
            DateTime fin = HistHasta ?? DateTime.Today;
            if (fin.TimeOfDay == TimeSpan.Zero) fin = fin.AddDays(1).AddMilliseconds(-1);
            // Start defaults to seven days before the end, truncated to the date; an end of day D
            // at midnight gives a start of D−6 at 00:00.
            var desde = (HistDesde ?? fin.AddDays(-7)).Date;

            DespachoListaDto[] arr;
            if (Repositorio != null)
            {
                // The repository gets the raw combo value, or "" when nothing is selected.
                string estado = EstadoHistorialSel?.Valor ?? "";
                var lista = await DespachosRepositorio.ListarHistorialAsync(null, BuscarHistorial ?? "", estado, desde, fin);
                arr = lista.ToArray();
            }
            else
            {
                var st = EstadoHistorialSel?.Valor;
                string esTxt = st == null || st == "Todos" ? null
                            : st == "Listos" ? ConfigSalidaDespachos.ListoParaRetiro
                            : st == "Retirados" ? ConfigSalidaDespachos.Retirado
                            : st == "Anulados" ? ConfigSalidaDespachos.Anulado : null;
                // Both dates are sent as yyyy-MM-dd, so the time of the end is dropped; every
                // value is URL-escaped, and a null response becomes an empty array.
                arr = await TransporteDespachos.GetAsync<DespachoListaDto[]>(
                          $"/historial?desde={Uri.EscapeDataString(desde.ToString("yyyy-MM-dd"))}&hasta={Uri.EscapeDataString(fin.ToString("yyyy-MM-dd"))}"
                          + (string.IsNullOrWhiteSpace(BuscarHistorial) ? "" : "&buscar=" + Uri.EscapeDataString(BuscarHistorial!))
                          + (string.IsNullOrWhiteSpace(esTxt) ? "" : "&estado=" + Uri.EscapeDataString(esTxt!)))
                      ?? Array.Empty<DespachoListaDto>();
            }

            // The full set is replaced first, then the local search and state filter decide what
            // Historial shows.
            _todosHistorial.Clear();
            foreach (var d in arr) _todosHistorial.Add(d);
            AplicarFiltroHistorial();
            MensajeHistorial = arr.Length == 0
                ? ConfigSalidaDespachos.Vacio + " en el rango " + desde.ToString("dd-MM-yyyy") + " al " + fin.ToString("dd-MM-yyyy") + "."
                : arr.Length.ToString("N0") + " despachos.";
            MensajeHistorialEsError = false;
            DiagLog.H("A", "DespachosViewModel.CargarHistorialAsync:end", "ok", new { count = arr.Length, visible = Historial.Count, visibleElementos = DespachosVisibles.Count });
        }
        catch (Exception ex)
        {
            // On error the list is emptied so old rows are not shown next to the error message.
            _todosHistorial.Clear();
            AplicarFiltroHistorial();
            MensajeHistorial = "No se pudo cargar — " + ex.Message;
            MensajeHistorialEsError = true;
            DiagLog.H("A", "DespachosViewModel.CargarHistorialAsync:error", ex.GetType().Name, new { msg = ex.Message });
        }
    }

    /// <summary>
    /// Command for a manual reload with the current dates and filters.
    /// </summary>
    [RelayCommand] private Task RecargarHistorialAsync() => CargarHistorialAsync();
    private void AplicarFiltroHistorial()
    {
        // Search is trimmed and lower-cased; an empty search keeps every row, otherwise a
        // case-insensitive substring match on Id, Nombre, Destino, Vehiculo or Resp keeps it.
        var busca = (BuscarHistorial ?? "").Trim().ToLowerInvariant();
        var estado = EstadoHistorialSel?.Valor ?? "Todos";
        Historial.Clear();
        foreach (var d in _todosHistorial)
        {
            bool okBusca = string.IsNullOrEmpty(busca)
                || (!string.IsNullOrEmpty(d.Id)       && d.Id.Contains(busca, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(d.Nombre)   && d.Nombre.Contains(busca, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(d.Destino)  && d.Destino.Contains(busca, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(d.Vehiculo) && d.Vehiculo.Contains(busca, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(d.Resp)     && d.Resp.Contains(busca, StringComparison.OrdinalIgnoreCase));
            bool okEstado = estado == "Todos" || Estado(d) == estado;
            if (okBusca && okEstado) Historial.Add(d);
        }
        DiagLog.H("A", "DespachosViewModel.AplicarFiltroHistorial", "filtrado", new
        {
            todos = _todosHistorial.Count,
            visibles = Historial.Count,
            busca,
            estado
        });
    }

    // ========================================================================
    //  FICHA DESPACHO
    // ========================================================================
    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private int _fichaPestania;
    [ObservableProperty] private string _fichaTitulo = "Despacho";
    [ObservableProperty] private string _fichaBloqueo = "";
    [ObservableProperty] private bool _fichaEditable = true;

    /// <summary>
    /// InfoEditable and CargaEditable only mirror FichaEditable, so their change is raised here to
    /// refresh their bindings.
    /// </summary>
    partial void OnFichaEditableChanged(bool value)
    {
        OnPropertyChanged(nameof(InfoEditable));
        OnPropertyChanged(nameof(CargaEditable));
    }

    public bool InfoEditable => FichaEditable;
    public bool CargaEditable => FichaEditable;

    [ObservableProperty] private DateTime? _fichaFecha;
    [ObservableProperty] private ComboItemTexto _fichaEstadoSel = null!;
    [ObservableProperty] private string _fichaResponsable = "";
    [ObservableProperty] private string _fichaVehiculo = "";
    [ObservableProperty] private string _fichaObs = "";
    [ObservableProperty] private string _fichaContenidoTitulo = "Contenido";
    [ObservableProperty] private string _estadoFicha = "";
    [ObservableProperty] private bool _estadoFichaEsError;

    [ObservableProperty] private bool _fichaEntregaEditable;
    [ObservableProperty] private bool _marcaGlobalEntrega;
    /// <summary>
    /// Setting or clearing the global mark is carried out by AplicarMarcaGlobalEntrega.
    /// </summary>
    partial void OnMarcaGlobalEntregaChanged(bool value) => AplicarMarcaGlobalEntrega(value);
    [ObservableProperty] private bool _hayMarcadasEntrega;
    [ObservableProperty] private bool _hayMarcables;
    /// <summary>
    /// Computed on each read from FichaEntregaEditable and the matching Hay flag.
    /// </summary>
    public bool RegistrarEntregasEnabled => FichaEntregaEditable && HayMarcadasEntrega;
    public bool DevolucionEnabled => FichaEntregaEditable && HayMarcables;
    [ObservableProperty] private string _resumenEntrega = "";
    [ObservableProperty] private bool _hayAnuladasContenido;

    // Confirmación (sheet inferior)
    [ObservableProperty] private string _textoQuitarAnulados = "";
    /// <summary>
    /// State of the bottom confirmation sheet: whether it is open, its title, body text and button
    /// label.
    /// </summary>
    [ObservableProperty] private bool _confirmarAbierto;
    [ObservableProperty] private string _confirmarTitulo = "";
    [ObservableProperty] private string _confirmarTexto = "";
    [ObservableProperty] private bool _confirmarEsAnular;
    [ObservableProperty] private string _confirmarBoton = "Confirmar";

    // ---------- PERFILES ----------
    [ObservableProperty] private ComboItemTexto _perfilRepartoSel = null!;
    /// <summary>
    /// Whether the profile panel is open; PerfilRepartoSel holds the chosen profile.
    /// </summary>
    [ObservableProperty] private bool _perfilesAbierto;
}
