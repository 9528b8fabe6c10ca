/*
 * Drives the production-orders screen: filter state (date range, client, status), a detail modal
 * for editing, finishing or cancelling an order, a delivery dialog and an undo-delivery
 * confirmation. Filter changes and most successful actions call Buscar, which reloads the Ordenes
 * grid, and the _cargandoFiltros flag batches several filter changes into a single search. Work on
 * an order runs through ProduccionService calls that return null on success or an error text.
 * Messages go to the modal's status line while the modal is open and to the main status line
 * otherwise.
 */
using System.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Órdenes de producción: filtros, modal de detalle, entrega y deshacer entrega.</summary>
public partial class OrdenesProduccionViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Navigation callback; NuevaOrden passes it "Producción". When it is null, NuevaOrden does
    /// nothing.
    /// </summary>
    private readonly Action<string>? _irA;
    /// <summary>
    /// While true, the change handlers for dates, client and status skip Buscar, so a batch of
    /// filter assignments costs one search instead of one per property.
    /// </summary>
    private bool _cargandoFiltros;

    // No se refresca solo mientras hay un modal o una confirmación abierta.
    public bool PuedeRefrescarSolo => !ModalAbierto && !ConfirmAnular && !ConfirmTerminar
        && !ConfirmGenerar && !EntregaAbierta && !DeshacerAbierto;

    /// <summary>
    /// A refresh is just a new search with the current filters.
    /// </summary>
    public void Refrescar() => Buscar();

    // El barrido en vivo (1.55.7.013): si entra o cambia una orden, las pestañas refrescan solas.
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "produccion_ordenes", "inventarios" };

    // Por defecto "Hoy": aquí la fecha SÍ filtra.
    [ObservableProperty] private ComboItem? _clienteFiltroSel;
    /// <summary>
    /// Quick-filter key: "hoy", "semana" and "mes" have their own ranges in AplicarFiltroRapido,
    /// and any other value, "rango" included, falls to the default range.
    /// </summary>
    [ObservableProperty] private string _filtro = "hoy";
    [ObservableProperty] private DateTime? _desde = DateTime.Today;
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    /// <summary>
    /// The first entry is the no-filter choice and is the initial selection.
    /// </summary>
    public List<string> EstadosFiltro { get; } =
        new() { "(Todos)", "PENDIENTE", "POR ENTREGAR", "ENTREGADA", "FACTURADA", "EN STOCK", "ANULADA" };
    [ObservableProperty] private string _estadoFiltroSel = "(Todos)";
    [ObservableProperty] private string _rangoEtiqueta = "";
    public ObservableCollection<OrdenProdRow> Ordenes { get; } = new();
    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private string _totales = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private DateTime? _generarFecha = DateTime.Today;
    [ObservableProperty] private bool _confirmGenerar;

    /// <summary>
    /// The guard stays on while the combos and dates are set up, so the constructor runs exactly
    /// one Buscar at its end.
    /// </summary>
    public OrdenesProduccionViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        _cargandoFiltros = true;
        ClientesFiltro = InvComun.Tabla("SELECT id, razon_social AS nombre FROM clientes ORDER BY razon_social",
            "(Todos)");
        // Las órdenes del local no llevan cliente: se filtran aparte (revisión 1.51.45.633).
        ClientesFiltro.Insert(1, new ComboItem(-1, "Local (stock propio)"));
        // Inserting "Local" at index 1 keeps the entry at index 0 first, and that entry is
        // selected. The local entry uses id -1 because those orders have no client.
        ClienteFiltroSel = ClientesFiltro[0];
        // Sets Desde and Hasta directly because OnFiltroChanged does not fire: Filtro already
        // starts as "hoy".
        AplicarFiltroRapido("hoy");
        _cargandoFiltros = false;
        Buscar();
    }

    /// <summary>
    /// Changes to this flag are raised by hand in OnFiltroChanged and ConfirmarGenerar.
    /// </summary>
    public bool EsRango => Filtro == "rango";
    public List<ComboItem> ClientesFiltro { get; }

    /// <summary>
    /// Only assigns Desde and Hasta. The callers turn the guard on first, so these assignments
    /// don't each start a search.
    /// </summary>
    private void AplicarFiltroRapido(string value)
    {
        var hoy = DateTime.Today;
        switch (value)
        {
            case "hoy": Desde = Hasta = hoy; break;
            case "semana":
                // Steps back to Monday. (DayOfWeek + 6) % 7 gives the days since Monday: Wednesday
                // (3) gives 2, and Sunday (0) gives 6, so Sunday counts as the end of the week.
                var lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
                Desde = lunes; Hasta = lunes.AddDays(6); break;
            case "mes":
                Desde = new DateTime(hoy.Year, hoy.Month, 1);
                // Last day of the month: the first of next month minus one day, for example day 30
                // in a 30-day month.
                Hasta = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(1).AddDays(-1); break;
            // Covers "rango" and any unknown key: the range runs from the first of the month to
            // today, and the user can then edit it.
            default:
                Desde = new DateTime(hoy.Year, hoy.Month, 1);
                Hasta = hoy; break;
        }
    }

    /// <summary>
    /// EsRango is raised before the guard check, so the date pickers show or hide even during a
    /// batched change.
    /// </summary>
    partial void OnFiltroChanged(string value)
    {
        OnPropertyChanged(nameof(EsRango));
        // Inside a batch (the constructor or ConfirmarGenerar) the quick range is not applied, so
        // dates just set by the caller are not overwritten.
        if (_cargandoFiltros) return;
        _cargandoFiltros = true;
        AplicarFiltroRapido(value);
        _cargandoFiltros = false;
        Buscar();
    }

    /// <summary>
    /// These four handlers search at once for a single user change and stay quiet while the guard
    /// is on.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) { if (!_cargandoFiltros) Buscar(); }
    partial void OnHastaChanged(DateTime? value) { if (!_cargandoFiltros) Buscar(); }
    partial void OnClienteFiltroSelChanged(ComboItem? value) { if (!_cargandoFiltros) Buscar(); }
    partial void OnEstadoFiltroSelChanged(string value) { if (!_cargandoFiltros) Buscar(); }

    // --- Modal ---

    [ObservableProperty] private bool _modalAbierto;
    [ObservableProperty] private OrdenProdRow? _ordenSel;
    public ObservableCollection<LineaOrdenRow> ModalLineas { get; } = new();
    public ObservableCollection<MovOrdenRow> ModalMovimientos { get; } = new();
    [ObservableProperty] private string _modalTitulo = "";
    [ObservableProperty] private string _modalMovTitulo = "";
    [ObservableProperty] private string _estadoModal = "";
    [ObservableProperty] private bool _estadoModalEsError;
    [ObservableProperty] private bool _confirmTerminar;
    [ObservableProperty] private bool _confirmAnular;

    // Campos editables del modal: cuentan cuando se guarda.
    [ObservableProperty] private string _modalCodigo = "";
    [ObservableProperty] private string _modalHoraTxt = "";
    [ObservableProperty] private string _modalObservaciones = "";
    [ObservableProperty] private string _modalMotivo = "";
    /// <summary>
    /// GuardarCambios compares the trimmed observations to this value to tell a real edit from an
    /// unchanged one.
    /// </summary>
    private string _obsOriginal = "";

    // --- Entrega ---

    [ObservableProperty] private bool _entregaAbierta;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeRegistrarEntrega))]
    private bool _comprobanteImpreso;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeRegistrarEntrega))]
    private bool _comprobanteFirmado;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeRegistrarEntrega))]
    private string _recibidoPor = "";
    [ObservableProperty] private string _recibidoRut = "";
    [ObservableProperty] private string _entregaTitulo = "";
    [ObservableProperty] private string _estadoEntrega = "";
    /// <summary>
    /// The order the delivery dialog works on. It is kept apart from OrdenSel so a delivery started
    /// from a grid row doesn't need the modal.
    /// </summary>
    private OrdenProdRow? _ordenEntrega;

    [ObservableProperty] private bool _deshacerAbierto;
    [ObservableProperty] private string _motivoDeshacer = "";

    /// <summary>La orden seleccionada está PENDIENTE.</summary>
    public bool ModalEsPendiente => OrdenSel?.EsPendiente ?? false;
    public bool ModalEsAnulable => OrdenSel?.EsAnulable ?? false;

    /// <summary>
    /// Also clears both pending confirmations, so reopening the modal doesn't show a stale confirm.
    /// </summary>
    [RelayCommand]
    private void CerrarModal()
    {
        ModalAbierto = false;
        ConfirmTerminar = false;
        ConfirmAnular = false;
    }

    /// <summary>Si la orden seleccionada se puede editar. La cantidad cambia de significado
    /// según el estado.</summary>
    public bool ModalEditable => OrdenSel?.EsEditable ?? false;

    /// <summary>Una orden editable que ya no está PENDIENTE pide MOTIVO para guardar.</summary>
    public bool ModalPideMotivo => OrdenSel is { EsEditable: true } o && !o.EsPendiente;

    /// <summary>Qué significa «Cantidad» en el estado actual.</summary>
    public string ModalCantidadAyuda
    {
        get
        {
            var o = OrdenSel;
            if (o is null) return "";
            // Order of checks: invoiced (VentaId set) first. Then missing permission, unless the
            // status is "ANULADO". Anything else gets a plain period.
            if (!o.EsEditable)
                return "Esta orden ya no se puede editar" + (OrdenSel!.VentaId is not null
                    ? ": está facturada (anula primero la factura)."
                    : OrdenSel.Estado != "ANULADO"
                       && !Session.HasPerm("prod_ordenes_editar")
                        ? ": corregirla pide el permiso «Crear, editar y anular órdenes»."
                        : ".");
            // For editable orders the meaning follows the status: pending, then delivered, then
            // the remaining (finished) case.
            if (o.EsPendiente)
                return "«Cantidad» es lo que se va a producir: cámbiala y presiona "
                    + "«Guardar cambios» (o «Terminar orden» si ya se produjo).";
            if (o.Entregada)
                return "«Cantidad» es lo que recibió el cliente: se factura eso. El stock de "
                    + "lo producido no cambia. Pide motivo.";
            return "«Cantidad» es lo producido: al corregirla, el stock del producto y de "
                + "sus ingredientes se ajusta por la diferencia. Pide motivo.";
        }
    }

    /// <summary>Guarda en cualquier estado editable. PENDIENTE: lo que se va a producir.
    /// Entregada: se ajusta lo entregado. Terminada: se corrige lo producido.</summary>
    [RelayCommand]
    private void GuardarCambios()
    {
        var orden = OrdenSel;
        // Non-editable orders are ignored silently; the help text above already explains why.
        if (orden is null || !orden.EsEditable) return;

        // Cantidad en blanco o negativa se avisa.
        var mala = ModalLineas.FirstOrDefault(l => !l.TextoValido);
        if (mala is not null)
        {
            AvisoModal("Revisa la cantidad de " + mala.Nombre + ": debe ser un número mayor o igual a 0.", true);
            return;
        }

        var cant = ModalLineas.Select(l => (l.Id, l.Producida)).ToList();
        // Compares doubles with a 1e-12 tolerance, so 2.0 against 2.0000000000001 counts as
        // unchanged.
        var cambioCant = ModalLineas.Any(l => Math.Abs(l.Producida - l.Original) > 1e-12);
        var hora = ModalHoraTxt;
        var obs = ModalObservaciones;

        string? r;
        var warnings = new List<string>();
        // Three paths by status. Only the finished path can return warnings; the other two leave
        // the list empty.
        if (orden.EsPendiente)
        {
            r = ProduccionService.EditarPendiente(orden.Id, cant, hora, obs);
        }
        else if (orden.Entregada)
        {
            // Cambiar lo entregado ajusta la entrega; luego se guardan hora y observaciones.
            r = cambioCant ? ProduccionService.AjustarEntrega(orden.Id, cant, ModalMotivo) : null;
            // Runs only if the delivery adjustment succeeded or was skipped because no quantity
            // changed.
            if (r is null) r = ProduccionService.EditarDatos(orden.Id, hora, obs);
            // Whitespace-only edits to the observations count as no change. The message is set
            // after EditarDatos has already run.
            if (r is null && !cambioCant && hora == orden.Hora && obs.Trim() == _obsOriginal.Trim())
                r = "No cambiaste nada.";
        }
        else
        {
            // Terminado: se corrige lo producido y las advertencias devueltas se muestran aparte.
            (r, warnings) = ProduccionService.CorregirProduccion(orden.Id, cant, ModalMotivo,
                hora, obs);
        }

        // On error the modal stays open with its edits, so the user can correct them and try
        // again.
        if (r is not null) { AvisoModal(r, true); return; }

        // Editar no cierra el modal: se recarga la orden guardada y se avisa su nueva versión.
        var id = orden.Id;
        // The grid is reloaded before the order is looked up by id, so the modal shows the saved
        // version. If the order falls outside the current filters, Ver is skipped and the code in
        // the message is empty.
        Buscar();
        var guardada = Ordenes.FirstOrDefault(x => x.Id == id);
        if (guardada is not null) Ver(guardada);
        var aviso = "Cambios guardados. Nueva versión: " + guardada?.Codigo
            + ". Vuelve a imprimir la hoja o el comprobante para que el papel coincida.";
        // Service warnings are appended one per line below the success text.
        if (warnings.Count > 0) aviso += "\n" + string.Join("\n", warnings);
        AvisoModal(aviso, false);
    }

    /// <summary>Botones de cada fila de la grilla.</summary>
    public void TerminarFila(OrdenProdRow fila) { Ver(fila); ConfirmTerminar = true; }
    /// <summary>
    /// ConfirmarTerminar reads quantities from ModalLineas, so TerminarFila goes through Ver first.
    /// ConfirmarAnular uses only OrdenSel, so setting it is enough here.
    /// </summary>
    public void AnularFila(OrdenProdRow fila) { OrdenSel = fila; ConfirmAnular = true; }

    [RelayCommand]
    private void Terminar()
    {
        if (OrdenSel is null) return;
        // Validates before asking for confirmation, so the confirm step never starts with
        // unreadable quantities.
        if (ModalLineas.Any(l => !l.TextoValido))
        {
            AvisoModal("Las cantidades producidas deben ser números mayores o iguales a 0.", true);
            return;
        }
        ConfirmTerminar = true;   // confirmar antes de mover stock
    }
    [RelayCommand] private void CancelarTerminar() => ConfirmTerminar = false;

    [RelayCommand]
    private void ConfirmarTerminar()
    {
        ConfirmTerminar = false;
        if (OrdenSel is null) return;
        // Maps line id to produced quantity for the service.
        var lineas = ModalLineas.ToDictionary(l => l.Id, l => l.Producida);
        var (r, warnings) = ProduccionService.Terminar(OrdenSel.Id, lineas);
        if (r is not null) { AvisoModal(r, true); return; }
        // The number is read before the modal closes and the grid reloads, for the success
        // message.
        var numero = OrdenSel.Numero;
        ModalAbierto = false;
        Buscar();
        var aviso = $"Orden N° {numero} TERMINADA: entró lo producido y salieron los insumos.";
        if (warnings.Count > 0) aviso += "\n" + string.Join("\n", warnings);
        Aviso(aviso, false);
    }

    [RelayCommand] private void Anular() { if (OrdenSel is null) return; ConfirmAnular = true; }
    [RelayCommand] private void CancelarAnular() => ConfirmAnular = false;

    [RelayCommand]
    private void ConfirmarAnular()
    {
        ConfirmAnular = false;
        if (OrdenSel is null) return;
        var r = ProduccionService.Anular(OrdenSel.Id);
        var numero = OrdenSel.Numero;
        // The status before cancelling decides the message: only a "TERMINADO" order had stock to
        // restore.
        var estado = OrdenSel.Estado;
        // Cancelling can start from the grid with the modal closed, so the error goes to whichever
        // status line is visible.
        if (r is not null) { if (ModalAbierto) AvisoModal(r, true); else Aviso(r, true); return; }
        ModalAbierto = false;
        Buscar();
        Aviso(estado == "TERMINADO"
            ? $"Orden N° {numero} ANULADA: el stock volvió exactamente a como estaba."
            : $"Orden N° {numero} ANULADA.", false);
    }

    [RelayCommand] private void ImprimirModal()
    {
        if (OrdenSel is not null) ImprimirFila(OrdenSel);
    }

    [RelayCommand]
    private void ImprimirTicketModal()
    {
        if (OrdenSel is not null) ImprimirTicketFila(OrdenSel);
    }

    /// <summary>Hoja de producción de una orden, desde la grilla y desde el modal.</summary>
    public void ImprimirFila(OrdenProdRow fila)
    {
        try
        {
            AbrirArchivo(HojaProduccionPdf.GenerarOrden(fila.Id));
            var msg = $"Hoja de producción de la orden N° {fila.Numero} guardada en {Carpetas.DescargasNombre}.";
            // Same routing as the errors: the modal line while the modal is open, the main line
            // otherwise.
            if (ModalAbierto) AvisoModal(msg, false); else Aviso(msg, false);
        }
        catch (Exception ex)
        {
            if (ModalAbierto) AvisoModal("No se pudo generar la hoja: " + ex.Message, true);
            else Aviso("No se pudo generar la hoja: " + ex.Message, true);
        }
    }

    /// <summary>Voucher de una orden de producción desde la grilla y desde el modal.</summary>
    public void ImprimirTicketFila(OrdenProdRow fila)
    {
        // The voucher goes to the platform text display rather than a saved file, so there is no
        // success message.
        try { Plataforma.MostrarVoucherTexto(Voucher.GenerarOrdenProduccion(fila.Id)); }
        catch (Exception ex)
        {
            if (ModalAbierto) AvisoModal("No se pudo imprimir: " + ex.Message, true);
            else Aviso("No se pudo imprimir: " + ex.Message, true);
        }
    }

    // --- Entrega de la orden ---

    public bool ModalEsEntregable => OrdenSel?.EsEntregable ?? false;
    public bool ModalPuedeEntregar => OrdenSel?.PuedeEntregar ?? false;

    /// <summary>Solo una orden entregada y sin factura, con el permiso de entregas.</summary>
    public bool ModalPuedeDeshacerEntrega =>
        OrdenSel is { Entregada: true } o && o.VentaId is null && Session.HasPerm("prod_entregas");

    public string ModalEntregaTxt
    {
        get
        {
            var o = OrdenSel;
            // Empty for orders without a delivery, so the label shows nothing.
            if (o is null || !o.Entregada) return "";
            return "Entregada el " + o.EntregadaEn + " · recibió " + o.RecibidoPor;
        }
    }

    /// <summary>Registrar pide comprobante impreso y firmado y quién recibió.</summary>
    public bool PuedeRegistrarEntrega =>
        ComprobanteImpreso && ComprobanteFirmado && RecibidoPor.Trim().Length >= 3;

    /// <summary>
    /// Entry point from a grid row and from EntregarModal. Rows that can't be delivered get one
    /// reason, checked in this order: pending, no client (local stock), already delivered.
    /// </summary>
    public void EntregarFila(OrdenProdRow fila)
    {
        if (!fila.PuedeEntregar)
        {
            Aviso(fila.EsPendiente
                ? $"La orden N° {fila.Numero} está PENDIENTE: primero termínala."
                : !fila.EsDeCliente
                    ? "Las órdenes del local no se entregan: quedan en stock."
                    : $"La orden N° {fila.Numero} ya tiene su entrega registrada.", true);
            return;
        }
        // Every opening resets the checkboxes, recipient and status, so data from a previous
        // delivery never carries over.
        _ordenEntrega = fila;
        EntregaTitulo = $"Entregar orden N° {fila.Numero} · {fila.Cliente}"
            + (fila.Hora.Length > 0 ? " · " + fila.Hora : "");
        ComprobanteImpreso = false;
        ComprobanteFirmado = false;
        RecibidoPor = "";
        RecibidoRut = "";
        EstadoEntrega = "";
        EntregaAbierta = true;
    }

    [RelayCommand]
    private void EntregarModal()
    {
        // Closes the detail modal first so only one dialog is open; the delivery then works from
        // _ordenEntrega.
        if (OrdenSel is null) return;
        ModalAbierto = false;
        EntregarFila(OrdenSel);
    }

    [RelayCommand]
    private void ImprimirComprobanteEntrega()
    {
        if (_ordenEntrega is null) return;
        try
        {
            AbrirArchivo(ComprobanteEntregaPdf.Generar(new[] { _ordenEntrega.Id }, false, ""));
            // Set only after the PDF was generated and opened without an exception.
            ComprobanteImpreso = true;
            EstadoEntrega = "Comprobante listo en " + Carpetas.DescargasNombre
                + ". Imprímelo y que el cliente lo firme al recibir.";
        }
        catch (Exception ex)
        {
            EstadoEntrega = "No se pudo generar el comprobante: " + ex.Message;
        }
    }

    [RelayCommand]
    private void RegistrarEntrega()
    {
        if (_ordenEntrega is null) return;
        // Checked again here, apart from PuedeRegistrarEntrega, because the command runs the
        // service call without that gate.
        if (!ComprobanteImpreso)
        {
            EstadoEntrega = "Primero imprime el comprobante de entrega.";
            return;
        }
        // The signed flag is passed as it stands; a missing signature or recipient is left to the
        // service to reject.
        var r = ProduccionService.RegistrarEntrega(_ordenEntrega.Id, RecibidoPor, RecibidoRut, ComprobanteFirmado);
        if (r is not null) { EstadoEntrega = r; return; }
        var numero = _ordenEntrega.Numero;
        EntregaAbierta = false;
        Buscar();
        Aviso($"Entrega de la orden N° {numero} registrada. Guarda el comprobante firmado: se adjunta a la factura.", false);
    }

    [RelayCommand] private void CerrarEntrega() => EntregaAbierta = false;

    [RelayCommand]
    private void PedirDeshacerEntrega()
    {
        MotivoDeshacer = "";
        DeshacerAbierto = true;
    }

    [RelayCommand] private void CancelarDeshacer() => DeshacerAbierto = false;

    [RelayCommand]
    private void ConfirmarDeshacer()
    {
        if (OrdenSel is null) return;
        var r = ProduccionService.DeshacerEntrega(OrdenSel.Id, MotivoDeshacer);
        // On error the confirmation closes but the modal stays open and shows the reason.
        if (r is not null)
        {
            AvisoModal(r, true);
            DeshacerAbierto = false;
            return;
        }
        var numero = OrdenSel.Numero;
        // On success both dialogs close and the grid reloads.
        DeshacerAbierto = false;
        ModalAbierto = false;
        Buscar();
        Aviso($"Se deshizo la entrega de la orden N° {numero} (quedó en la auditoría con su motivo).", false);
    }

    /// <summary>Comprobante de entrega de una orden, desde la grilla y desde el modal.</summary>
    public void ComprobanteFila(OrdenProdRow fila)
    {
        try
        {
            AbrirArchivo(ComprobanteEntregaPdf.Generar(new[] { fila.Id }, false, ""));
            var msg = $"Comprobante de entrega N° {fila.Numero} guardado en {Carpetas.DescargasNombre}: imprímelo para que el cliente firme.";
            if (ModalAbierto) AvisoModal(msg, false); else Aviso(msg, false);
        }
        catch (Exception ex)
        {
            if (ModalAbierto) AvisoModal("No se pudo generar el comprobante: " + ex.Message, true);
            else Aviso("No se pudo generar el comprobante: " + ex.Message, true);
        }
    }

    [RelayCommand]
    private void ComprobanteModal()
    {
        if (OrdenSel is not null) ComprobanteFila(OrdenSel);
    }

    [RelayCommand]
    private void NuevaOrden() => _irA?.Invoke("Producción");

    /// <summary>Plan del día: todos los pedidos del día juntos.</summary>
    [RelayCommand]
    private void HojaDia()
    {
        // The plan uses the start of the filter range, or today if it is empty.
        var dia = Desde ?? DateTime.Today;
        try
        {
            // Only the first element of the returned tuple is used. An empty list stops with an
            // error message and no file is created.
            var lineas = ProduccionService.NecesidadDia(dia, Session.SucursalId).Item1;
            if (lineas.Count is 0) { Aviso($"No hay nada que producir el {dia:dd-MM-yyyy}.", true); return; }
            // Each product gives one sheet line, and each of its distribution entries becomes a
            // row that repeats the product's name, unit and id.
            var ruta = HojaProduccionPdf.Generar("Plan del día", dia,
                "todos los pedidos del día",
                lineas.Select(p => new HojaProduccionPdf.Linea(p.ProductoId, p.Nombre, p.Cantidad, p.Unidad)).ToList(),
                "",
                lineas.SelectMany(p => p.Reparto.Select(r =>
                    new HojaProduccionPdf.Reparto(r.Item1, p.Nombre, r.Item3,
                        p.Unidad, p.ProductoId, r.Item2, ""))).ToList(),
                "");
            AbrirArchivo(ruta);
            Aviso($"Hoja del {dia:dd-MM-yyyy} guardada en {Carpetas.DescargasNombre}.", false);
        }
        catch (Exception ex) { Aviso("No se pudo generar la hoja: " + ex.Message, true); }
    }

    /// <summary>Exporta la grilla de órdenes a Excel (revisión 1.51.22.510).</summary>
    [RelayCommand]
    private void Exportar()
    {
        // El total y la factura solo se exportan a quien puede ver los valores.
        bool ok; string texto;
        // Without value permissions the export has 8 columns. With them it has 10, adding net
        // total and invoice. Each widths array matches its header count.
        if (!VerValores)
            (ok, texto) = InvComun.Exportar("ordenes_produccion", "Órdenes",
                new[] { "N°", "Fecha", "Hora", "Cliente", "Productos", "Estado", "Terminada", "Usuario" },
                Ordenes.Select(o => (IReadOnlyList<object?>)new object?[]
                    { o.Numero, o.Fecha, o.Hora, o.Cliente, o.Resumen, o.Estado, o.TerminadaEn, o.Usuario }),
                new double[] { 8, 12, 8, 30, 44, 12, 18, 14 });
        else
            (ok, texto) = InvComun.Exportar("ordenes_produccion", "Órdenes",
                new[] { "N°", "Fecha", "Hora", "Cliente", "Productos", "Estado", "Total neto",
                        "Factura", "Terminada", "Usuario" },
                Ordenes.Select(o => (IReadOnlyList<object?>)new object?[]
                    { o.Numero, o.Fecha, o.Hora, o.Cliente, o.Resumen, o.Estado, o.TotalNeto,
                      o.Factura, o.TerminadaEn, o.Usuario }),
                new double[] { 8, 12, 8, 30, 44, 12, 14, 14, 18, 14 });
        // The export reports success or failure in its text, and the error flag is the inverse of
        // ok.
        Aviso(texto, !ok);
    }

    [RelayCommand] private void GenerarOrdenDia() => ConfirmGenerar = true;
    [RelayCommand] private void CancelarGenerar() => ConfirmGenerar = false;

    [RelayCommand]
    private void ConfirmarGenerar()
    {
        ConfirmGenerar = false;
        // The generation date falls back to today if none is chosen.
        var fecha = GenerarFecha ?? DateTime.Today;
        var (creadas, sinReceta, r) = ProduccionService.GenerarOrdenDia(fecha);
        if (r is not null) { Aviso(r, true); return; }
        var msg = $"Se crearon {creadas} orden(es) para el {fecha:dd-MM-yyyy}.";
        if (sinReceta.Count > 0) msg += "\n" + string.Join("\n", sinReceta);
        // Creating zero orders is shown as an error, even though the service returned no error
        // text.
        Aviso(msg, creadas is 0);
        if (creadas > 0)
        {
            // The guard makes OnFiltroChanged skip the quick range, so the range stays on the
            // generated date. Without it, "rango" would reset the dates to the current month.
            _cargandoFiltros = true;
            Filtro = "rango"; Desde = fecha; Hasta = fecha;
            // Raised again because the Filtro setter sends no change when the filter was already
            // "rango".
            OnPropertyChanged(nameof(EsRango));
            _cargandoFiltros = false;
        }
        Buscar();
    }

    [RelayCommand]
    private void Elegir(string? filtro)
    {
        // A null parameter leaves the filter as it is; setting a value runs OnFiltroChanged.
        if (filtro is not null) Filtro = filtro;
    }

    /// <summary>Con `prod_facturar`, `prod_precios` o `prod_informe` se ven los valores.</summary>
    public static bool VerValores =>
        Session.HasPerm("prod_facturar") || Session.HasPerm("prod_precios") || Session.HasPerm("prod_informe");

    /// <summary>Botón de la nueva orden.</summary>
    public bool PuedeCrearOrdenes => Session.HasPerm("prod_ordenes_editar");

    /// <summary>
    /// Internal and static so other code can open generated files through the same platform call.
    /// </summary>
    internal static void AbrirArchivo(string ruta) => Plataforma.AbrirEnSistema(ruta);

    /// <summary>
    /// Main status line: text plus an error flag for styling. It is replaced on every call, not
    /// appended.
    /// </summary>
    private void Aviso(string texto, bool error)
    {
        Estado = texto;
        EstadoEsError = error;
    }

    /// <summary>
    /// Status line inside the detail modal, kept apart so modal messages don't overwrite the
    /// grid's.
    /// </summary>
    private void AvisoModal(string texto, bool error)
    {
        EstadoModal = texto;
        EstadoModalEsError = error;
    }
}
