/*
 * Drives a view that lists inventory audits with totals and opens one audit's detail, from which
 * its counted balances can be applied to stock. Filter controls are copied into
 * `_filtrosAplicados` only when `Actualizar` runs, and every later reload (live refresh,
 * post-apply reload) reuses that snapshot instead of the current controls. `AbrirDetalle` fills
 * the detail fields through `PintarDetalle`, which stores the loaded audit in `_detalle`. Export
 * and apply both work from that stored audit. Applying needs two steps: `AplicarSaldos` opens a
 * confirmation, and `ConfirmarAplicar` runs the service call off the UI thread, then repaints the
 * detail and the list.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Comparativo de Auditorías de Inventarios (vista en Inventario). Lista las auditorías
/// con el KPI agregado de la consulta y muestra el detalle de una seleccionada.
/// </summary>
public partial class AuditoriaInventarioViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private readonly Action<string>? _irA;
    private readonly long _sucursalActual;
    /// <summary>
    /// Filters as last applied, in order: branch id, user id, from date, to date, state text,
    /// trimmed search text. It is null only until the first `Actualizar`, which the constructor
    /// always runs.
    /// </summary>
    private (long, long, DateTime?, DateTime?, string, string)? _filtrosAplicados;
    private AuditoriaDetalle? _detalle;

    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
    {
        "inventario_auditorias",
        "inventario_auditoria_detalles",
    };

    public AuditoriaInventarioViewModel(Action<string>? irA = null)
    {
        _irA = irA;

        // If the metadata load fails, the lists still get their leading "all" entry, so
        // `Sucursales[0]` and `Usuarios[0]` always exist for `PonerFiltrosPorDefecto`. The error
        // message is shown in the table area.
        try
        {
            var (suc, usu, suc0) = AuditoriaInventarioService.Meta();
            _sucursalActual = suc0;
            Sucursales = new List<ComboItem> { InvComun.Vacio("Todas") };
            Sucursales.AddRange(suc);
            Usuarios = new List<ComboItem> { InvComun.Vacio("Todos") };
            Usuarios.AddRange(usu);
        }
        catch (Exception ex)
        {
            Sucursales = new List<ComboItem> { InvComun.Vacio("Todas") };
            Usuarios = new List<ComboItem> { InvComun.Vacio("Todos") };
            MensajeTabla = ex.Message;
            MensajeEsError = true;
        }

        Estados = new List<ComboItem>
        {
            new(0, "Todas"),
            new(1, "Abiertas"),
            new(2, "Finalizadas"),
        };

        // Defaults must be set before the first load, because `Actualizar` reads the selected
        // filter values.
        PonerFiltrosPorDefecto();
        Actualizar();
    }

    /// <summary>Refresco solo del listado para la escucha en vivo. No recarga el detalle:
    /// si el usuario está leyendo una auditoría, los contadores cambian al reabrir.</summary>
    public bool PuedeRefrescarSolo => !DetalleAbierto && !ConfirmAplicarAbierto && !Aplicando;

    public void Refrescar()
    {
        // Reloads with the applied snapshot, so filter edits the user has not applied yet do not
        // leak into a background refresh.
        if (_filtrosAplicados.HasValue) Cargar(_filtrosAplicados.Value);
    }

    public List<ComboItem> Sucursales { get; }
    public List<ComboItem> Usuarios { get; }
    public List<ComboItem> Estados { get; }

    [ObservableProperty] private DateTime? _desde = DateTime.Today;
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private ComboItem? _sucursalSel;
    [ObservableProperty] private ComboItem? _usuarioSel;
    [ObservableProperty] private ComboItem? _estadoSel;
    [ObservableProperty] private string _buscar = "";

    private void PonerFiltrosPorDefecto()
    {
        Desde = DateTime.Today;
        Hasta = DateTime.Today;
        // Preselects the user's own branch when it is in the list. For example, if
        // `_sucursalActual` is 3 and an item with id 3 exists, that item is chosen. An id of 0 or
        // a missing branch falls back to the "Todas" entry at index 0.
        SucursalSel = Sucursales.FirstOrDefault(s => s.Id == _sucursalActual && s.Id != 0) ?? Sucursales[0];
        UsuarioSel = Usuarios[0];
        EstadoSel = Estados[0];
        Buscar = "";
    }

    [RelayCommand]
    private void Actualizar()
    {
        // Only ids 1 and 2 map to a state text. A selection of 0 ("Todas") or no selection yields
        // an empty string.
        var estado = EstadoSel?.Id switch
        {
            1 => "ABIERTA",
            2 => "FINALIZADA",
            _ => "",
        };
        // A missing branch or user selection is sent as 0, the same id as the "all" entries.
        _filtrosAplicados = (SucursalSel?.Id ?? 0, UsuarioSel?.Id ?? 0, Desde, Hasta, estado, Buscar.Trim());
        Cargar(_filtrosAplicados.Value);
    }

    [RelayCommand]
    private void Limpiar()
    {
        PonerFiltrosPorDefecto();
        // Also clears the list-level status text, which reloading alone would leave in place.
        Estado = "";
        Actualizar();
    }

    private void Cargar((long, long, DateTime?, DateTime?, string, string) f)
    {
        List<AuditoriaListado> filas;
        try
        {
            filas = AuditoriaInventarioService.Listar(f.Item1, f.Item2, f.Item3, f.Item4, f.Item5, f.Item6);
        }
        catch (Exception ex)
        {
            // On a failed load the rows are cleared and the KPIs recomputed, so the totals match
            // the empty table instead of showing the previous results.
            Filas.Clear();
            PintarKpis();
            MensajeTabla = ex.Message;
            MensajeEsError = true;
            return;
        }

        Filas.Clear();
        // Each service row is wrapped in a row object, and the KPIs below are computed from these
        // wrappers.
        foreach (var a in filas) Filas.Add(new AuditoriaFilaRow { Datos = a });

        PintarKpis();
        MensajeEsError = false;
        MensajeTabla = Filas.Count == 0 ? "No hay auditorías para el filtro actual." : "";
    }

    /// <summary>Suma sobre las filas listadas.</summary>
    private void PintarKpis()
    {
        // Reads the current `Filas`, so it must run after the rows are rebuilt. For example, two
        // rows with 2 and 5 items with differences give `KpiItemsDif` the formatted value of 7.
        KpiAuditorias = AuditoriaInventarioService.Entero(Filas.Count);
        KpiItemsDif = AuditoriaInventarioService.Entero(Filas.Sum(x => x.Datos.ItemsConDiferencia));
        KpiMerma = AuditoriaInventarioService.Cant(Filas.Sum(x => x.Datos.TotalMerma));
        KpiFaltante = AuditoriaInventarioService.Cant(Filas.Sum(x => x.Datos.TotalFaltante));
        KpiSobrante = AuditoriaInventarioService.Cant(Filas.Sum(x => x.Datos.TotalSobrante));
    }

    [RelayCommand]
    private void VolverInventario() => _irA?.Invoke("Inventario");

    [ObservableProperty] private bool _mensajeEsError;
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _detalleAbierto;
    [ObservableProperty] private bool _detalleMetaEsError;
    [ObservableProperty] private bool _mensajeDetalleEsError;
    [ObservableProperty] private bool _estadoDetalleEsError;
    [ObservableProperty] private bool _pdfHabilitado;
    /// <summary>
    /// These three flags are set together by `PonerBotonAplicar`. For a loaded audit exactly one of
    /// them is true.
    /// </summary>
    [ObservableProperty] private bool _botonAplicados;
    [ObservableProperty] private bool _botonFinalizaPrimero;
    [ObservableProperty] private bool _botonAplicar = true;
    [ObservableProperty] private bool _aplicarHabilitado;
    /// <summary>
    /// Changing this flag also notifies `AplicarTexto`, so the button label switches while
    /// applying.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AplicarTexto))] private bool _aplicando;
    [ObservableProperty] private bool _confirmAplicarAbierto;

    public string AplicarTexto => Aplicando ? "Aplicando..." : "Aplicar saldos";

    public ObservableCollection<AuditoriaFilaRow> Filas { get; } = new();

    [ObservableProperty] private string _kpiAuditorias = "0";
    [ObservableProperty] private string _kpiItemsDif = "0";
    [ObservableProperty] private string _kpiMerma = "0";
    [ObservableProperty] private string _kpiFaltante = "0";
    [ObservableProperty] private string _kpiSobrante = "0";
    [ObservableProperty] private string _mensajeTabla = "";
    [ObservableProperty] private string _estado = "";

    public ObservableCollection<AuditoriaDetalleRow> ItemsDetalle { get; } = new();

    [ObservableProperty] private string _detalleTitulo = "Detalle Auditoría";
    [ObservableProperty] private string _detalleMeta = "";
    [ObservableProperty] private string _resItems = "0";
    [ObservableProperty] private string _resConDif = "0";
    [ObservableProperty] private string _resMerma = "0";
    [ObservableProperty] private string _resFaltante = "0";
    [ObservableProperty] private string _resSobrante = "0";
    [ObservableProperty] private string _aplMeta = "Sin aplicar todavía.";
    [ObservableProperty] private string _aplEstado = "Pendiente";
    [ObservableProperty] private string _aplUsuario = "-";
    [ObservableProperty] private string _aplFecha = "-";
    [ObservableProperty] private string _aplMovimiento = "-";
    [ObservableProperty] private string _hallazgos = "-";
    [ObservableProperty] private string _observaciones = "-";
    [ObservableProperty] private string _mensajeDetalle = "Sin detalle cargado.";
    [ObservableProperty] private string _estadoDetalle = "";

    public void AbrirDetalle(AuditoriaFilaRow fila) => AbrirDetalle(fila.Id);

    public void AbrirDetalle(long auditoriaId)
    {
        // Ids of zero or below are ignored.
        if (auditoriaId <= 0) return;
        // Every detail field is reset before loading so values from a previously opened audit
        // never show under the new title. While loading, export is disabled and the apply button
        // is visible but disabled.
        _detalle = null;
        PdfHabilitado = false;
        PonerBotonAplicar(null);
        DetalleTitulo = "Detalle Auditoría " + AuditoriaInventarioService.Numero(auditoriaId);
        DetalleMeta = "Cargando detalle...";
        DetalleMetaEsError = false;
        ResItems = ResConDif = ResMerma = ResFaltante = ResSobrante = "0";
        AplMeta = "Sin aplicar todavía.";
        AplEstado = "Pendiente";
        AplUsuario = AplFecha = AplMovimiento = "-";
        Observaciones = Hallazgos = "-";
        ItemsDetalle.Clear();
        MensajeDetalle = "Cargando detalle...";
        MensajeDetalleEsError = false;
        EstadoDetalle = "";
        // The panel opens before the synchronous load, so the "loading" or error texts are the
        // ones shown if loading fails.
        DetalleAbierto = true;

        try
        {
            PintarDetalle(AuditoriaInventarioService.Detalle(auditoriaId));
        }
        catch (Exception ex)
        {
            // An exception with a blank message gets a generic text. The same text goes to both
            // the header and the items area.
            var msg = string.IsNullOrWhiteSpace(ex.Message) ? "No se pudo cargar el detalle." : ex.Message;
            DetalleMeta = msg;
            DetalleMetaEsError = true;
            MensajeDetalle = msg;
            MensajeDetalleEsError = true;
        }
    }

    private void PintarDetalle(AuditoriaDetalle d)
    {
        // The stored audit is what `ExportarPdf`, `AplicarSaldos` and `ConfirmarAplicar` later
        // work from.
        _detalle = d;
        var r = d.Resumen;

        PdfHabilitado = true;
        PonerBotonAplicar(d);

        DetalleTitulo = "Detalle Auditoría " + AuditoriaInventarioService.Numero(d.Id);
        DetalleMeta = $"{(d.Auditor.Length > 0 ? d.Auditor : "-")} · {(d.Sucursal.Length > 0 ? d.Sucursal : "-")} · "
            + AuditoriaInventarioService.FechaHora(d.FechaInicio);
        DetalleMetaEsError = false;

        ResItems = AuditoriaInventarioService.Entero(r.TotalItems);
        ResConDif = AuditoriaInventarioService.Entero(r.ItemsConDiferencia);
        ResMerma = AuditoriaInventarioService.Cant(r.TotalMerma);
        ResFaltante = AuditoriaInventarioService.Cant(r.TotalFaltante);
        ResSobrante = AuditoriaInventarioService.Cant(r.TotalSobrante);

        AplMeta = d.SaldosAplicados ? "La auditoría ya impactó el stock del sistema." : "Aún no se ha reflejado en el stock real.";
        AplEstado = d.SaldosAplicados ? "Aplicados" : "Pendiente";
        AplUsuario = d.UsuarioAplicacion.Length > 0 ? d.UsuarioAplicacion : "-";
        AplFecha = AuditoriaInventarioService.FechaHora(d.FechaAplicacion);
        // The pattern test covers both a null id and an id of zero or below, and both show "-".
        AplMovimiento = d.MovimientoAplicacionId is > 0
            ? AuditoriaInventarioService.Numero(d.MovimientoAplicacionId.Value)
            : "-";

        Hallazgos = d.HallazgosExtranos.Length > 0 ? d.HallazgosExtranos : "-";
        Observaciones = d.ObservacionesFinales.Length > 0 ? d.ObservacionesFinales : "-";

        ItemsDetalle.Clear();
        foreach (var it in d.Items) ItemsDetalle.Add(new AuditoriaDetalleRow { Item = it });

        MensajeDetalleEsError = false;
        MensajeDetalle = d.Items.Count == 0 ? "La auditoría no tiene productos registrados." : "";
    }

    /// <summary>Decide si se muestra el botón "Aplicar saldos" (si está FINALIZADA y aún no
    /// se aplica), el indicador de saldos ya aplicados, o el aviso de finalizar primero.</summary>
    private void PonerBotonAplicar(AuditoriaDetalle? d)
    {
        if (d is null)
        {
            BotonAplicados = false;
            BotonFinalizaPrimero = false;
            BotonAplicar = true;
            AplicarHabilitado = false;
            return;
        }

        // Worked cases: an audit already applied shows only the "applied" indicator. One not
        // applied whose state is not "FINALIZADA" shows the "finalize first" notice. Any other
        // audit shows the apply button, which is enabled unless an apply is in progress.
        BotonAplicados = d.SaldosAplicados;
        BotonFinalizaPrimero = !d.SaldosAplicados && d.Estado != "FINALIZADA";
        BotonAplicar = !BotonAplicados && !BotonFinalizaPrimero;
        AplicarHabilitado = BotonAplicar && !Aplicando;
    }

    [RelayCommand]
    private void CerrarDetalle()
    {
        // The panel cannot be closed while an apply is running. Closing also dismisses any open
        // confirmation.
        if (Aplicando) return;
        ConfirmAplicarAbierto = false;
        DetalleAbierto = false;
    }

    [RelayCommand]
    private void ExportarPdf()
    {
        if (_detalle is null) return;
        try
        {
            // The audit is fetched again instead of using `_detalle`, so the PDF reflects the
            // current stored data, including an apply done after the panel was opened.
            var reloaded = AuditoriaInventarioService.Detalle(_detalle.Id);
            var path = AuditoriaPdf.Generar(reloaded);
            Plataforma.AbrirEnSistema(path);
            // Only the file name is shown, together with the downloads folder label, not the full
            // path.
            EstadoDetalle = "PDF guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(path);
            EstadoDetalleEsError = false;
        }
        catch (Exception ex)
        {
            EstadoDetalle = "No se pudo generar el PDF: " + ex.Message;
            EstadoDetalleEsError = true;
        }
    }

    [RelayCommand]
    private void AplicarSaldos()
    {
        // Only opens the confirmation. The guard on `AplicarHabilitado` blocks repeat requests
        // while an apply runs or when the audit is not eligible.
        if (_detalle is null || !AplicarHabilitado) return;
        EstadoDetalle = "";
        ConfirmAplicarAbierto = true;
    }

    [RelayCommand]
    private void CancelarAplicar() => ConfirmAplicarAbierto = false;

    [RelayCommand]
    private async Task ConfirmarAplicar()
    {
        ConfirmAplicarAbierto = false;
        if (_detalle is null) return;
        // The id is taken before the await, so the call does not depend on `_detalle` while the
        // background work runs.
        var id = _detalle.Id;

        Aplicando = true;
        AplicarHabilitado = false;
        try
        {
            // The service call runs on a worker thread to keep the UI responsive. The property
            // updates after the await continue on the calling context.
            var despues = await Task.Run(() => AuditoriaInventarioService.AplicarSaldos(id));

            // `Aplicando` must be cleared before `PintarDetalle`, because `PonerBotonAplicar`
            // enables the button only when no apply is in progress.
            Aplicando = false;
            PintarDetalle(despues);
            // The list is reloaded with the applied filters so its rows and KPIs reflect the new
            // applied state.
            if (_filtrosAplicados.HasValue) Cargar(_filtrosAplicados.Value);
            EstadoDetalle = "Los saldos auditados fueron aplicados al sistema y ya quedaron registrados en movimientos de inventario.";
            EstadoDetalleEsError = false;
        }
        catch (Exception ex)
        {
            Aplicando = false;
            PonerBotonAplicar(new AuditoriaDetalle { Id = id, Estado = "FINALIZADA", SaldosAplicados = false });
            EstadoDetalle = string.IsNullOrWhiteSpace(ex.Message) ? "No se pudieron aplicar los saldos." : ex.Message;
            EstadoDetalleEsError = true;
        }
    }
}
