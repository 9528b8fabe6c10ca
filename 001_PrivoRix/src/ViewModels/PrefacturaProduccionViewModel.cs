/*
 * Gathers one client's finished production orders that have no sale yet, within a date range, and
 * lets the user mark the delivered ones and bill them as one invoice sale. The folio can be typed
 * by hand (Facturar then ConfirmarFacturar), or the invoice can be prepared in the SII bridge and
 * polled until it is issued. Buscar is the hub: changing the client or dates, a refresh, and each
 * write that succeeds rebuild Filas from the database and recompute totals and the select-all box.
 * Marks live only on the rows, so a rebuild resets them to "delivered means marked", except after
 * an adjustment, where _desmarcadas carries the user's unmarks across. The SII flow stores the
 * client, order ids, total and line count when it prepares the invoice, and the poll timer later
 * checks those against the emission before registering the sale itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>Prefactura de producción: las órdenes TERMINADAS de un cliente en un período,
/// listas para facturar.</summary>
public partial class PrefacturaProduccionViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Automatic refresh is refused while the confirm, adjustment or deliveries dialog is open, or
    /// while an SII invoice is being followed, because Refrescar runs Buscar, which clears and
    /// rebuilds Filas and their marks under those flows.
    /// </summary>
    public bool PuedeRefrescarSolo => !ConfirmAbierto && !AjusteAbierto && !FacturaSiiPendiente && !EntregasAbierto;
    public void Refrescar() => Buscar();

    /// <summary>
    /// The two tables this screen's data is read from: orders, and the sales that invoicing
    /// creates.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "produccion_ordenes", "ventas" };

    /// <summary>
    /// Optional navigation callback; VerVentas passes it the screen name "Consulta Venta", and a
    /// null callback makes that command do nothing.
    /// </summary>
    private readonly Action<string>? _irA;

    public List<ComboItem> Clientes { get; }

    /// <summary>
    /// Each change runs Buscar through OnClienteSelChanged, so picking a client immediately reloads
    /// the grid.
    /// </summary>
    [ObservableProperty] private ComboItem? _clienteSel;
    [ObservableProperty] private string _numFactura = "";
    /// <summary>
    /// The default range runs from the first day of the current month to today; a null bound is
    /// read as today in Buscar.
    /// </summary>
    [ObservableProperty] private DateTime? _desde = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;

    public ObservableCollection<PrefacturaRow> Filas { get; } = new();

    /// <summary>
    /// Select-all box under the grid; RevisarMarcaGlobal keeps it in sync, and a user change is
    /// forwarded to MarcarTodas.
    /// </summary>
    [ObservableProperty] private bool _marcaGlobal = true;
    [ObservableProperty] private string _totalTxt = "0";
    [ObservableProperty] private string _totalConIvaTxt = "0";
    [ObservableProperty] private string _mensaje = "Elige el cliente y el período.";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _confirmAbierto;
    [ObservableProperty] private string _textoConfirm = "";

    /// <summary>Órdenes entregadas que el cajero desmarcó a propósito (solo durante un ajuste).</summary>
    private HashSet<long>? _desmarcadas;

    // ---- ajuste de entrega ----
    public ObservableCollection<AjusteEntregaRow> AjusteLineas { get; } = new();
    /// <summary>
    /// Order being edited in the adjustment dialog, set only after its lines loaded; GuardarAjuste
    /// saves against it.
    /// </summary>
    private long _ajusteOrdenId;
    [ObservableProperty] private bool _ajusteAbierto;
    [ObservableProperty] private string _ajusteTitulo = "";
    [ObservableProperty] private string _ajusteMotivo = "";
    [ObservableProperty] private string _ajusteError = "";
    [ObservableProperty] private bool _ajusteEsMerma;
    /// <summary>
    /// Whether the order already had a return recorded as merma when the dialog opened, so that
    /// saving with the merma box unchecked still rewrites that merma to zero.
    /// </summary>
    private bool _teniaDevolucion;

    // ---- registro de entregas ----
    public ObservableCollection<EntregaPendienteRow> EntregasPendientes { get; } = new();
    [ObservableProperty] private bool _entregasAbierto;
    [ObservableProperty] private string _entregasTitulo = "";
    [ObservableProperty] private string _entregasError = "";
    [ObservableProperty] private string _nombreParaTodas = "";

    // ---- SII ----
    [ObservableProperty] private bool _facturaSiiPendiente;
    [ObservableProperty] private string _estadoSii = "";
    [ObservableProperty] private bool _estadoSiiEsError;
    /// <summary>
    /// Emission id returned by the bridge; an empty string means no emission is being followed, and
    /// ComprobarFacturaSii then does nothing.
    /// </summary>
    private string _emisionSiiId = "";
    /// <summary>
    /// Order ids frozen when the SII invoice was prepared; the automatic registration bills these,
    /// not whatever is marked at the moment the folio arrives.
    /// </summary>
    private List<long> _siiOrdenes = new();

    /// <summary>
    /// Computed on each read; RecalcularTotal raises its change notification, since nothing else
    /// does.
    /// </summary>
    public int Marcadas => Filas.Count(f => f.Marcada);

    public PrefacturaProduccionViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // Active clients sorted by business name; the first entry is chosen below, and that
        // assignment already triggers Buscar through OnClienteSelChanged.
        Clientes = InvComun.Tabla("SELECT id, razon_social AS nombre FROM clientes WHERE estado = 'Activo' ORDER BY razon_social", "(Seleccione)");
        ClienteSel = Clientes[0];
    }

    private bool _marcandoTodas;

    /// <summary>Marca o desmarca todas las filas (lo usa el encabezado y el cambio de Marca).</summary>
    public void MarcarTodas(bool marcar)
    {
        // Only delivered orders can end up marked, whatever is requested: an undelivered row is
        // always set to false.
        foreach (var f in Filas) f.Marcada = marcar && f.Entregada;
        RevisarMarcaGlobal();
        RecalcularTotal();
    }

    /// <summary>La marca de abajo queda marcada solo si todas las órdenes entregadas
    /// están marcadas; «marcar todas» solo actúa sobre las que ya se entregaron.</summary>
    public void RevisarMarcaGlobal()
    {
        // Flag that tells OnMarcaGlobalChanged the box is being updated from the rows and not by
        // the user. Without it, 3 delivered rows with 2 marked would set the box to false, and
        // that change would unmark all three.
        _marcandoTodas = true;
        try
        {
            int enRegla = Filas.Count(f => f.Entregada);
            // Example: 3 delivered rows, all 3 marked, gives true; no delivered rows gives false
            // even when nothing is marked.
            MarcaGlobal = enRegla > 0 && Filas.Count(f => f.Marcada) == enRegla;
        }
        finally { _marcandoTodas = false; }
    }

    /// <summary>
    /// Filters apply immediately; there is no separate search step for client or dates.
    /// </summary>
    partial void OnClienteSelChanged(ComboItem? value) => Buscar();
    partial void OnDesdeChanged(DateTime? value) => Buscar();
    partial void OnHastaChanged(DateTime? value) => Buscar();
    partial void OnMarcaGlobalChanged(bool value)
    {
        // Ignore changes made by RevisarMarcaGlobal itself; only a change by the user marks or
        // unmarks every row.
        if (_marcandoTodas) return;
        MarcarTodas(value);
    }
    /// <summary>
    /// MostrarEstadoSii is computed from these two values, so each one's change has to raise its
    /// notification.
    /// </summary>
    partial void OnFacturaSiiPendienteChanged(bool value) => OnPropertyChanged(nameof(MostrarEstadoSii));
    partial void OnEstadoSiiChanged(string value) => OnPropertyChanged(nameof(MostrarEstadoSii));

    [RelayCommand]
    private void Buscar()
    {
        // Rows and the status line are cleared first, so a failed query or an empty client leaves
        // an empty grid and zero totals.
        Filas.Clear();
        Estado = "";
        // A selection whose Id is not positive (or no selection) counts as no client chosen.
        if (ClienteSel is not { Id: > 0 })
        {
            Mensaje = "Elige el cliente.";
            RecalcularTotal();
            return;
        }
        // Dates are passed as yyyy-MM-dd text and compared with the first 10 characters of
        // o.fecha, so the comparison is textual and both bounds are inclusive whole days.
        string desde = (Desde ?? DateTime.Today).ToString("yyyy-MM-dd");
        string hasta = (Hasta ?? DateTime.Today).ToString("yyyy-MM-dd");
        try
        {
            using var cn = Db.Open();
            // The query counts the detail lines whose delivered quantity was set (ajustadas), and
            // joins each product with its delivered quantity, or its produced quantity when none
            // was set, formatted by %g without trailing zeros. In ORDER BY, the "hora is empty"
            // test sorts 0 before 1, so within a day, orders with a delivery hour come first, by
            // hour, then those without one, by number.
            var ds = Db.Query(cn, @"
                SELECT o.id, o.numero, o.fecha, IFNULL(o.hora_entrega,'') AS hora, o.entregada_en, IFNULL(o.recibido_por,'') AS recibido_por,
                       (SELECT COUNT(*) FROM produccion_ordenes_detalle d
                         WHERE d.orden_id = o.id AND d.cantidad_entregada IS NOT NULL) AS ajustadas,
                       (SELECT GROUP_CONCAT(p.nombre || ' ' || printf('%g', IFNULL(d.cantidad_entregada, d.cantidad_producida)), ' · ')
                          FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id
                         WHERE d.orden_id = o.id) AS resumen
                  FROM produccion_ordenes o
                 WHERE IFNULL(o.borrado,0) = 0 AND o.cliente_id = $c AND o.estado = 'TERMINADO' AND o.venta_id IS NULL
                   AND substr(o.fecha,1,10) >= $d AND substr(o.fecha,1,10) <= $h
                 ORDER BY substr(o.fecha,1,10), IFNULL(o.hora_entrega,'') = '', o.hora_entrega, o.numero",
                ("$c", ClienteSel.Id), ("$d", desde), ("$h", hasta));
            foreach (var r in ds)
            {
                // If fecha does not parse, the result is left at default(DateTime) instead of
                // failing the whole load.
                DateTime.TryParse(Convert.ToString(r["fecha"]), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var fecha);
                long id = Convert.ToInt64(r["id"]);
                // Totals are computed per order on the same open connection: one extra lookup per
                // row.
                var (neto, conIva) = ProduccionService.TotalesOrden(cn, id);
                // A stored delivery timestamp is what makes an order delivered and therefore
                // markable and billable.
                bool entregada = r["entregada_en"] != null;
                var fila = new PrefacturaRow
                {
                    Id = id,
                    Numero = Convert.ToInt64(r["numero"]),
                    FechaOrden = fecha,
                    Hora = Convert.ToString(r["hora"]) ?? "",
                    Resumen = Convert.ToString(r["resumen"]) ?? "",
                    TotalNeto = neto,
                    Total = conIva,
                    Entregada = entregada,
                    // Una orden nueva queda marcada, pero no se le vuelve a poner la
                    // marca a la que el cajero quitó a propósito.
                    Marcada = entregada && !(_desmarcadas?.Contains(id) ?? false),
                    Ajustada = Convert.ToInt64(r["ajustadas"]) > 0,
                    EntregaTxt = (entregada ? "Recibió " + Convert.ToString(r["recibido_por"]) : "Falta registrar la entrega")
                        + (Convert.ToInt64(r["ajustadas"]) > 0 ? " · cantidad ajustada" : ""),
                };
                // Any property change on a row (its mark included) recomputes the footer totals.
                fila.PropertyChanged += (_, _) => RecalcularTotal();
                // The row calls this when its mark changes, so the select-all box follows
                // individual clicks.
                fila.AlMarcar = RevisarMarcaGlobal;
                Filas.Add(fila);
            }
            Mensaje = Filas.Count == 0 ? "No hay órdenes terminadas por facturar en el período." : "";
            // Undelivered orders stay in the list but cannot be marked; the status line says how
            // many need their delivery registered.
            int sinOk = Filas.Count(f => !f.Entregada);
            if (sinOk > 0)
            {
                Estado = sinOk == 1
                    ? "1 orden sin entrega registrada: no se puede facturar hasta registrar quién la recibió y que firmó."
                    : $"{sinOk} órdenes sin entrega registrada: no se pueden facturar hasta registrar quién las recibió y que firmaron.";
                EstadoEsError = true;
            }
        }
        catch (Exception ex) { Mensaje = "Error al consultar: " + ex.Message; }
        // This also runs after an error, so the box and totals match whatever rows were added
        // before the failure.
        RevisarMarcaGlobal();
        RecalcularTotal();
        AvisarEntregas();
    }

    private void RecalcularTotal()
    {
        // Only marked rows count: TotalNeto feeds the net text and Total the text with tax.
        TotalTxt = InvComun.N0(Filas.Where(f => f.Marcada).Sum(f => f.TotalNeto));
        TotalConIvaTxt = InvComun.N0(Filas.Where(f => f.Marcada).Sum(f => f.Total));
        OnPropertyChanged(nameof(Marcadas));
    }

    [RelayCommand]
    private void ImprimirOrdenes()
    {
        var marcadas = Filas.Where(f => f.Marcada).ToList();
        if (marcadas.Count == 0) { Aviso("Marca al menos una orden para imprimir.", true); return; }
        try
        {
            // Un voucher por orden, todos en el mismo texto a imprimir.
            var pdfs = marcadas.Select(f => Voucher.GenerarOrdenProduccion(f.Id));
            Plataforma.MostrarVoucherTexto(string.Join("\n\n", pdfs));
        }
        catch (Exception ex) { Aviso("No se pudo imprimir: " + ex.Message, true); }
    }

    /// <summary>Comprobante de entrega (NO tributario) de cada orden marcada, con su resumen.</summary>
    [RelayCommand]
    private void Comprobantes()
    {
        var marcadas = Filas.Where(f => f.Marcada).ToList();
        if (marcadas.Count == 0) { Aviso("Marca al menos una orden.", true); return; }
        try
        {
            // The selected order ids and the typed invoice number, which may be empty, are passed
            // to the generator with a summary page included.
            var matriz = ComprobanteEntregaPdf.Generar(marcadas.Select(f => f.Id).ToList(),
                conResumen: true, numFactura: NumFactura);
            // Queda en Descargas.
            OrdenesProduccionViewModel.AbrirArchivo(matriz);
            Aviso($"Resumen y {marcadas.Count} comprobante(s) de entrega guardados en " +
                  $"{Carpetas.DescargasNombre}.", false);
        }
        catch (Exception ex) { Aviso("No se pudo generar: " + ex.Message, true); }
    }

    [RelayCommand]
    private void Facturar()
    {
        // Only validates and builds the confirmation text; nothing is written until
        // ConfirmarFacturar runs.
        if (ClienteSel is not { Id: > 0 }) { Aviso("Elige el cliente.", true); return; }
        if (NumFactura.Trim().Length == 0) { Aviso("Ingresa el N° de factura (Fact.).", true); return; }
        var marcadas = Filas.Where(f => f.Marcada).ToList();
        if (marcadas.Count == 0) { Aviso("Marca al menos una orden para facturar.", true); return; }
        // The totals shown are the footer texts, which RecalcularTotal already computed from the
        // marked rows only.
        TextoConfirm = $"Se emitirá la FACTURA N° {NumFactura.Trim()} a {ClienteSel.Nombre} por {marcadas.Count} orden(es) " +
                       $"(órdenes {string.Join(", ", marcadas.Select(m => "N° " + m.Numero))}) · neto ${TotalTxt} · total ${TotalConIvaTxt}. " +
                       "La venta queda como DEBE y descuenta el stock de lo producido. ¿Continuar?";
        ConfirmAbierto = true;
    }

    [RelayCommand] private void CancelarFacturar() => ConfirmAbierto = false;

    [RelayCommand]
    private void ConfirmarFacturar()
    {
        ConfirmAbierto = false;
        // The marked rows are read again at confirmation time; automatic refresh is held off while
        // the dialog is open, so they match what was shown.
        if (ClienteSel is not { Id: > 0 }) return;
        var ids = Filas.Where(f => f.Marcada).Select(f => f.Id).ToList();
        // On error no state changes, and the typed folio stays so the user can correct and retry.
        var (ventaId, err) = ProduccionService.Facturar(ClienteSel.Id, NumFactura, ids);
        if (err != null) { Aviso("No se pudo facturar: " + err, true); return; }

        // Si el SII ya entregó el PDF de ese folio, se adjunta a la venta.
        string folio = NumFactura.Trim();
        string adjunto = AdjuntarPdfPendiente(ventaId, folio);

        NumFactura = "";
        // The billed orders now have a sale and drop out of the query.
        Buscar();
        Aviso($"FACTURA N° {folio} emitida (venta N° {ventaId}) por {ids.Count} orden(es). " +
              "Queda como DEBE en Consulta Venta y Cobranza." + adjunto, false);
    }

    [RelayCommand] private void VerVentas() => _irA?.Invoke("Consulta Venta");

    /// <summary>Ajustar una fila de la grilla: abre el editor con las cantidades entregadas
    /// de la orden (por defecto, las producidas) para corregirlas.</summary>
    [RelayCommand]
    private void AjustarFila(PrefacturaRow? fila)
    {
        if (fila == null) return;
        try
        {
            using var cn = Db.Open();
            AjusteLineas.Clear();
            // One row per order detail line; the delivered text starts from the quantity the
            // service returns for each line.
            foreach (var l in ProduccionService.LineasOrden(cn, fila.Id))
                AjusteLineas.Add(new AjusteEntregaRow
                {
                    DetalleId = l.Id, ProductoId = l.ProductoId, Producto = l.Nombre, Unidad = l.Unidad,
                    Producida = l.CantidadProducida,
                    EntregadaTxt = l.CantidadEntregada.ToString("0.###", InvComun.Cl),
                });
        }
        catch (Exception ex) { Aviso("No se pudo abrir la orden: " + ex.Message, true); return; }
        // Set only after the lines loaded, so a failed load keeps the previous order id.
        _ajusteOrdenId = fila.Id;
        AjusteTitulo = $"Ajustar entrega · Orden N° {fila.Numero} · {fila.Fecha}" +
                       (fila.Hora.Length > 0 ? " " + fila.Hora : "");
        AjusteMotivo = "";
        AjusteError = "";
        _teniaDevolucion = MermasService.TieneDevolucion(fila.Id);
        // The merma box starts checked when the order already had a return, so reopening keeps the
        // earlier choice.
        AjusteEsMerma = _teniaDevolucion;
        AjusteAbierto = true;
    }

    [RelayCommand] private void CancelarAjuste() => AjusteAbierto = false;

    [RelayCommand]
    private void GuardarAjuste()
    {
        var lineas = new List<(long, double)>();
        // Every line is checked before anything is saved; the first blank, unreadable or negative
        // quantity stops the save with the product named.
        foreach (var l in AjusteLineas)
        {
            if (!InvComun.LeerNumero(l.EntregadaTxt, out double entregada) || entregada < 0)
            { AjusteError = "Revisa la cantidad entregada de " + l.Producto + ": debe ser un número mayor o igual a 0."; return; }
            lineas.Add((l.DetalleId, entregada));
        }
        var err = ProduccionService.AjustarEntrega(_ajusteOrdenId, lineas, AjusteMotivo);
        if (err != null) { AjusteError = err; return; }
        // Lo devuelto queda como merma contra la orden, o no queda como merma.
        var aviso = "";
        // The merma is only written when the box is checked, or when a previous return must be
        // cleared.
        if (AjusteEsMerma || _teniaDevolucion)
        {
            // Lines are grouped by product, because one product can appear on several lines. Each
            // product's return is the sum of produced minus delivered, never below zero. Example:
            // produced 10, delivered 7 gives 3; delivered 12 gives 0. With the box unchecked,
            // every product gets 0, which removes the earlier return.
            var devueltas = AjusteLineas
                .GroupBy(l => l.ProductoId)
                .ToDictionary(g => g.Key, g => AjusteEsMerma
                    ? g.Sum(l => Math.Max(0, l.Producida - (InvComun.LeerNumero(l.EntregadaTxt, out var v) ? v : l.Producida)))
                    : 0);
            var merr = MermasService.FijarDevolucion(_ajusteOrdenId, devueltas, AjusteMotivo);
            // The delivery adjustment is already saved at this point; a merma failure only adds a
            // note to the message.
            aviso = merr == null
                ? (AjusteEsMerma && devueltas.Values.Any(v => v > 0)
                    ? " Lo devuelto quedó como merma (Producción → Mermas)."
                    : (_teniaDevolucion ? " Se quitó la merma de devolución que tenía." : ""))
                : " La merma no se registró: " + merr;
        }
        AjusteAbierto = false;
        // The order number is captured for the message before Buscar rebuilds the rows.
        var ord = Filas.FirstOrDefault(f => f.Id == _ajusteOrdenId)?.Numero;
        // Lo desmarcado a propósito se conserva: un ajuste no debe hacerle volver a marcar.
        _desmarcadas = Filas.Where(f => f.Entregada && !f.Marcada).Select(f => f.Id).ToHashSet();
        // _desmarcadas is always reset in finally, so only this rebuild honours the unmarks; every
        // other search marks all delivered orders again.
        try { Buscar(); } finally { _desmarcadas = null; }
        Aviso($"Orden N° {ord}: se ajustó lo entregado. El total, el resumen, los comprobantes y la factura usan las cantidades nuevas.{aviso}", false);
    }

    /// <summary>
    /// Status line for the main flows; the SII flow has its own line through AvisoSii.
    /// </summary>
    private void Aviso(string texto, bool error) { Estado = texto; EstadoEsError = error; }

    // ---------------------------------------------------------------- entregas ---
    // La factura exige entrega registrada: queda el nombre de quien retiró y que
    // firmó su comprobante.

    public int SinEntrega => Filas.Count(f => !f.Entregada);
    /// <summary>
    /// The register-deliveries action is offered only when undelivered orders exist and the session
    /// has the delivery permission.
    /// </summary>
    public bool HaySinEntrega => SinEntrega > 0 && Session.HasPerm("prod_entregas");
    public string TextoRegistrarEntregas =>
        SinEntrega == 1 ? "Registrar la entrega" : $"Registrar las {SinEntrega} entregas";

    /// <summary>
    /// These three properties are computed from Filas and raise no notifications of their own;
    /// Buscar calls this after each reload.
    /// </summary>
    private void AvisarEntregas()
    {
        OnPropertyChanged(nameof(SinEntrega));
        OnPropertyChanged(nameof(HaySinEntrega));
        OnPropertyChanged(nameof(TextoRegistrarEntregas));
    }

    // ---- el SII ----------------------------------------------------------------
    // La factura de la prefactura la emite el SII: Gescom manda los ítems ya
    // cerrados y el folio no se sabe hasta que el SII emite — recién ahí las
    // órdenes quedan facturadas.

    public bool MostrarEstadoSii => FacturaSiiPendiente || EstadoSii.Length > 0;

    /// <summary>
    /// Client frozen when the SII invoice was prepared; registration uses it even if the selection
    /// changes afterwards.
    /// </summary>
    private long _siiClienteId;
    /// <summary>
    /// Total with tax of the marked orders at preparation time; the issued amount is compared
    /// against it.
    /// </summary>
    private double _siiTotal;
    /// <summary>
    /// Number of invoice lines sent; it widens the rounding tolerance when totals are compared.
    /// </summary>
    private int _siiLineas;
    /// <summary>
    /// PDF from an emission that could not be registered automatically; the next manual Facturar
    /// attaches it when the folio matches.
    /// </summary>
    private (string Folio, byte[] Pdf)? _siiPdfPendiente;
    /// <summary>Sondeo: comprueba si el SII ya emitió la factura.</summary>
    private DispatcherTimer? _sondeoSii;
    /// <summary>
    /// Re-entrancy guard so a slow check is not started again by the next timer tick.
    /// </summary>
    private bool _sondeandoSii;

    [RelayCommand]
    private async Task PrepararFacturaSii()
    {
        // Only one SII emission is followed at a time; a new one needs the current one issued or
        // cancelled.
        if (FacturaSiiPendiente)
        { AvisoSii("Ya hay una factura abierta en el SII: emítela o deja de seguirla.", true); return; }
        if (ClienteSel is not { Id: > 0 } cli) { AvisoSii("Elige el cliente.", true); return; }
        var marcadas = Filas.Where(f => f.Marcada).ToList();
        if (marcadas.Count == 0) { AvisoSii("Marca al menos una orden entregada.", true); return; }

        AvisoSii("Comprobando la sesión y preparando la factura en el SII…", false);
        try
        {
            long cliId = cli.Id;
            var ids = marcadas.Select(f => f.Id).ToList();
            Dictionary<string, object?>? cfg;
            string empresa, ciudad, rutCliente;
            List<(LineaVenta L, string Unidad, bool Neto)> lineas;
            double iva;
            using (var cn = Db.Open())
            {
                cfg = Db.Query(cn, "SELECT rut, ciudad_sii, iva FROM config_empresa WHERE id = 1").FirstOrDefault();
                empresa = Convert.ToString(cfg?["rut"]) ?? "";
                ciudad = Convert.ToString(cfg?["ciudad_sii"]) ?? "";
                // The tax rate comes from the company settings; a missing or non-positive value
                // falls back to 0.19.
                iva = Convert.ToDouble(cfg?["iva"] ?? 0.19);
                if (iva <= 0) iva = 0.19;
                rutCliente = Db.Scalar<string>(cn, "SELECT rut FROM clientes WHERE id = $c", ("$c", cliId)) ?? "";
                lineas = ProduccionService.LineasFactura(cn, cliId, ids);
            }
            if (string.IsNullOrWhiteSpace(empresa))
            { AvisoSii("Falta el RUT de la empresa en Parámetros → Empresa.", true); return; }
            if (string.IsNullOrWhiteSpace(ciudad))
            { AvisoSii("Indica la Ciudad para emisión SII en Parámetros → Empresa.", true); return; }
            if (string.IsNullOrWhiteSpace(rutCliente))
            { AvisoSii(cli.Nombre + " no tiene RUT: agrégalo en su ficha para poder facturarle.", true); return; }
            if (lineas.Count == 0)
            { AvisoSii("Las órdenes marcadas no tienen cantidades entregadas.", true); return; }

            // Preparation only runs on the machine that hosts the bridge; a remote bridge is
            // refused before any call is made.
            var puente = SiiPuente.Actual;
            if (puente.ADistancia)
            { AvisoSii("La factura se prepara en el computador que tiene el puente SII.", true); return; }

            // Both checks are awaited before either result is read; a missing bridge or session is
            // raised as an exception and shown by the catch below.
            var inicio = await puente.AsegurarInicioAsync();
            var sesion = await puente.ComprobarSesionRealAsync();
            if (!inicio.Disponible)
                throw new InvalidOperationException("El puente SII no está disponible. Revísalo en Impuestos → Configuración SII.");
            if (!sesion.SesionActiva)
                throw new InvalidOperationException("No hay una sesión SII activa. Iníciala en Impuestos → Configuración SII.");

            var solicitud = new SiiBridge.SolicitudFactura(
                Empresa: empresa.Trim(), CiudadEmisor: ciudad.Trim().ToUpperInvariant(),
                ReceptorRut: rutCliente.Trim(), FechaEmision: DateTime.Today, FormaPago: "credito",
                Items: lineas.Select(l => new SiiBridge.LineaFactura(
                    l.L.Codigo, l.L.Nombre, Descripcion: "", l.L.Cantidad, VentasViewModel.UnidadSii(l.Unidad),
                    // El precio se manda NETO: el SII le agrega el IVA al emitir.
                    Math.Round(l.Neto ? l.L.PrecioUnitario : l.L.PrecioUnitario / (1 + iva), 2), 0)).ToList());

            var preparada = await puente.LlenarFacturaAsync(solicitud);
            // This is the state the poll reads; it is only set once the bridge has accepted the
            // filled invoice.
            _emisionSiiId = preparada.EmisionId;
            _siiClienteId = cliId;
            _siiOrdenes = ids;
            _siiTotal = marcadas.Sum(f => f.Total);
            _siiLineas = lineas.Count;
            FacturaSiiPendiente = true;
            // From here the timer checks the emission on its own; the user only has to press Emit
            // in the SII window.
            IniciarSondeoSii();
            AvisoSii($"Factura abierta en el SII para {cli.Nombre} por {marcadas.Count} orden(es) " +
                     $"(total ${InvComun.N0(_siiTotal)}). " +
                     "Revísala y presiona Emitir allá: Gescom registra el folio, factura las órdenes y guarda el PDF solo." +
                     (preparada.SucursalNoEncontrada ? " Ojo: revisa la «Dirección» de origen antes de emitir." : ""), false);
        }
        catch (Exception ex) { AvisoSii("No se pudo preparar la factura: " + ex.Message, true); }
    }

    [RelayCommand]
    private async Task ComprobarFacturaSii()
    {
        // A tick that arrives after the follow-up ended does nothing.
        if (!FacturaSiiPendiente || _emisionSiiId.Length == 0) return;
        try
        {
            var emision = await SiiPuente.Actual.ConsultarEmisionAsync(_emisionSiiId);
            switch (emision.Estado)
            {
                // Still waiting in the SII window: return quietly so the status line is not
                // overwritten each tick.
                case "esperando":
                    return;
                case "emitida":
                    if (!string.IsNullOrWhiteSpace(emision.Folio))
                    {
                        // Polling stops before registering, so a later tick cannot bill the same
                        // orders a second time.
                        TerminarSeguimientoSii();
                        string folio = emision.Folio!.Trim();
                        // La factura se registra sola. Si lo que se emitió no es lo de
                        // la prefactura, se avisa y NO se registra.
                        double cruce = Math.Round(emision.Monto - _siiTotal);
                        if (emision.Monto > 0 && Math.Abs(cruce) > 2 + _siiLineas)
                        {
                            NumFactura = folio;   // por si el cajero la registra a mano
                            if (emision.Pdf != null) _siiPdfPendiente = (folio, emision.Pdf);
                            AvisoSii($"Factura N° {folio} emitida, pero su total (${InvComun.N0(emision.Monto)}) " +
                                     $"difiere del de Gescom en ${InvComun.N0(Math.Abs(cruce))}. " +
                                     "Revisa y, si está bien, presiona «Facturar»: el folio ya quedó escrito.", true);
                            return;
                        }
                        // Registration uses the client and orders frozen at preparation, not the
                        // current selection or marks.
                        var (ventaId, err) = ProduccionService.Facturar(_siiClienteId, folio, _siiOrdenes);
                        if (err != null)
                        {
                            // On failure the folio and PDF are kept, so pressing Facturar after
                            // correcting the problem registers the sale and attaches the PDF.
                            NumFactura = folio;
                            if (emision.Pdf != null) _siiPdfPendiente = (folio, emision.Pdf);
                            AvisoSii($"Factura N° {folio} emitida en el SII, pero no se pudo registrar: {err} " +
                                     "Corrige y presiona «Facturar».", true);
                            return;
                        }
                        string adjunto;
                        if (emision.Pdf != null)
                        {
                            var perr = FacturaAdjunta.Guardar(ventaId, "Factura_" + folio + ".pdf", emision.Pdf, auditar: true);
                            adjunto = perr == null
                                ? " PDF oficial adjunto." + ImpresionFactura.TextoDescarga(ventaId, folio)
                                : " El PDF no se adjuntó (" + perr + ").";
                        }
                        else adjunto = " El SII aún no entregó el PDF: adjúntalo después desde Consulta Venta.";
                        // The billed orders drop out of the grid.
                        Buscar();
                        AvisoSii($"FACTURA N° {folio} emitida y registrada (venta N° {ventaId}) por {_siiOrdenes.Count} orden(es). " +
                                 "Queda como DEBE en Consulta Venta y Cobranza." + adjunto, false);
                        return;
                    }
                    // An issued emission without a folio falls through to the message check, and
                    // polling continues.
                    break; // si falta el folio se sigue esperando
                case "cerrada":
                    TerminarSeguimientoSii();
                    AvisoSii("La ventana del SII se cerró sin emitir la factura. Puedes volver a prepararla.", true);
                    return;
                case "vencida":
                    TerminarSeguimientoSii();
                    AvisoSii("Se agotó la espera. Si la emitiste, escribe su folio en «Fact. (N°)» y presiona «Facturar».", true);
                    return;
            }
            // Reached for an issued emission still missing its folio, or for any state not handled
            // above.
            if (!string.IsNullOrWhiteSpace(emision.Mensaje))
                AvisoSii("El SII informó: " + emision.Mensaje, true);
        }
        catch (Exception ex) { AvisoSii("No se pudo comprobar la factura: " + ex.Message, true); }
    }

    [RelayCommand]
    private async Task CancelarFacturaSii()
    {
        // Nothing is followed, so there is nothing to cancel.
        if (!FacturaSiiPendiente) return;
        // Solo se deja de seguir la emisión.
        try { await SiiPuente.Actual.CancelarEmisionAsync(_emisionSiiId); } catch { /* se limpia igual */ }
        TerminarSeguimientoSii();
        AvisoSii("Se dejó de seguir la factura. La ventana del SII no se modifica.", false);
    }

    /// <summary>Si el SII entregó su PDF junto con el N° de factura, se le adjunta a
    /// la venta que acaba de registrar.</summary>
    private string AdjuntarPdfPendiente(long ventaId, string folio)
    {
        // The PDF is used only for the folio it came with, compared after trimming; a different
        // folio leaves it pending.
        if (_siiPdfPendiente is not { } pendiente || pendiente.Folio != folio.Trim()) return "";
        // Cleared before the save, so a failed save is reported once and not retried.
        _siiPdfPendiente = null;
        var err = FacturaAdjunta.Guardar(ventaId, "Factura_" + pendiente.Folio + ".pdf", pendiente.Pdf, auditar: true);
        return err == null ? " PDF oficial adjunto." + ImpresionFactura.TextoDescarga(ventaId, pendiente.Folio)
                           : " El PDF no se adjuntó (" + err + ").";
    }

    /// <summary>
    /// Only the follow-up ends; the stored client, orders and total stay until the next preparation
    /// overwrites them.
    /// </summary>
    private void TerminarSeguimientoSii()
    {
        _sondeoSii?.Stop();
        FacturaSiiPendiente = false;
        _emisionSiiId = "";
    }

    private void IniciarSondeoSii()
    {
        // The timer is created once and reused: every 4 seconds when the bridge is remote,
        // otherwise every 2 seconds.
        _sondeoSii ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(SiiPuente.EsADistancia ? 4 : 2) };
        // Removing the handler before adding it keeps a single subscription when a new invoice
        // restarts the same timer.
        _sondeoSii.Tick -= SondearSii;
        _sondeoSii.Tick += SondearSii;
        _sondeoSii.Start();
    }

    /// <summary>
    /// Async void because it is an event handler; ComprobarFacturaSii catches its own errors, so
    /// none escape here.
    /// </summary>
    private async void SondearSii(object? sender, EventArgs e)
    {
        // Skip the tick while a previous check is still awaiting the bridge, or when nothing is
        // being followed.
        if (_sondeandoSii || !FacturaSiiPendiente) return;
        _sondeandoSii = true;
        try { await ComprobarFacturaSii(); }
        finally { _sondeandoSii = false; }
    }

    [RelayCommand] private void AbrirEntregas(PrefacturaRow? fila)
    {
        // A row button opens just that order; without a row, all undelivered orders in the grid
        // are opened.
        var pendientes = fila != null ? new List<PrefacturaRow> { fila } : Filas.Where(f => !f.Entregada).ToList();
        // Filtered again so that a row that is already delivered yields the "nothing to deliver"
        // notice.
        pendientes = pendientes.Where(f => !f.Entregada).ToList();
        if (pendientes.Count == 0) { Aviso("No hay órdenes por entregar en esta lista.", false); return; }
        EntregasPendientes.Clear();
        foreach (var f in pendientes)
            EntregasPendientes.Add(new EntregaPendienteRow
            {
                Id = f.Id, Numero = f.Numero, Fecha = f.Fecha, Hora = f.Hora, Resumen = f.Resumen,
            });
        EntregasTitulo = pendientes.Count == 1
            ? $"Registrar la entrega · Orden N° {pendientes[0].Numero}"
            : $"Registrar {pendientes.Count} entregas · {ClienteSel?.Nombre}";
        NombreParaTodas = "";
        EntregasError = "";
        EntregasAbierto = true;
    }

    [RelayCommand] private void CerrarEntregas() => EntregasAbierto = false;

    [RelayCommand] private void UsarNombreEnTodas()
    {
        // The name must have at least 3 characters after trimming; it only fills included entries
        // whose name is still blank.
        string nom = (NombreParaTodas ?? "").Trim();
        if (nom.Length < 3) { EntregasError = "Escribe el nombre de quien recibió para usarlo en todas."; return; }
        foreach (var e in EntregasPendientes.Where(e => e.Incluir && e.RecibidoPor.Trim().Length == 0))
            e.RecibidoPor = nom;
        EntregasError = "";
    }

    [RelayCommand] private void MarcarTodasFirmadas()
    {
        foreach (var e in EntregasPendientes.Where(e => e.Incluir)) e.Firmado = true;
        EntregasError = "";
    }

    [RelayCommand] private void ImprimirComprobantesEntrega()
    {
        var ids = EntregasPendientes.Where(e => e.Incluir).Select(e => e.Id).ToList();
        if (ids.Count == 0) { EntregasError = "Marca al menos una orden."; return; }
        try { OrdenesProduccionViewModel.AbrirArchivo(
                ComprobanteEntregaPdf.Generar(ids, conResumen: false, numFactura: NumFactura));
              EntregasError = ""; }
        catch (Exception ex) { EntregasError = "No se pudo generar el comprobante: " + ex.Message; }
    }

    [RelayCommand] private void RegistrarEntregas()
    {
        var sel = EntregasPendientes.Where(e => e.Incluir).ToList();
        if (sel.Count == 0) { EntregasError = "Marca al menos una orden."; return; }
        // Every included entry is validated before any is saved, so one incomplete entry blocks
        // the whole batch.
        foreach (var e in sel)
        {
            if (e.RecibidoPor.Trim().Length < 3) { EntregasError = $"Orden N° {e.Numero}: escribe el nombre de quien recibió."; return; }
            if (!e.Firmado) { EntregasError = $"Orden N° {e.Numero}: confirma que el cliente firmó el comprobante."; return; }
        }
        var fallos = new List<string>();
        int ok = 0;
        // Each delivery is saved on its own; a failure is collected and the rest still proceed.
        foreach (var e in sel)
        {
            var err = ProduccionService.RegistrarEntrega(e.Id, e.RecibidoPor, e.Rut, e.Firmado);
            if (err != null) fallos.Add($"N° {e.Numero}: {err}"); else ok++;
        }
        // If none succeeded, the dialog stays open with the errors; a partial success closes it,
        // reloads, and lists the failures as an error notice.
        if (fallos.Count > 0 && ok == 0) { EntregasError = string.Join(" ", fallos); return; }
        EntregasAbierto = false;
        Buscar();
        Aviso((ok == 1 ? "Entrega registrada" : $"{ok} entregas registradas") +
              ": ya se pueden facturar (quedaron marcadas)." +
              (fallos.Count > 0 ? " No se pudo: " + string.Join(" ", fallos) : ""), fallos.Count > 0);
    }

    /// <summary>
    /// The error flag is set first, so it is already current when the text change raises
    /// MostrarEstadoSii.
    /// </summary>
    private void AvisoSii(string texto, bool error) { EstadoSiiEsError = error; EstadoSii = texto; }
}
