/*
 * Shows what customers still owe on their sales, by customer and by document, and handles
 * collection work on one document at a time. Refrescar and the month, year and search handlers
 * rebuild Clientes, Documentos and Bloques from SQLite queries that share the CondicionPorCobrar
 * filter. Choosing a document in DocumentoSel runs OnDocumentoSelChanged, which clears the inputs
 * and loads that sale's lines, payments, follow-ups and credit notes. The detail commands record
 * payments, follow-ups, payment method changes and invoice files, then reload and select the same
 * sale again by VentaId. A credit note is opened in the SII through SiiPuente, and a five-second
 * timer then polls the emission until it is linked, registered or abandoned.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

// CxC: cobranza del saldo pendiente de las ventas, por cliente y por documento.
public partial class CobranzaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// False while the detail modal is open, so a refresh the user did not ask for is only allowed
    /// with the modal closed.
    /// </summary>
    public bool PuedeRefrescarSolo => !ModalAbierto;

    /// <summary>
    /// The es-CL culture supplies the thousands separators for amounts and the Spanish month names
    /// used for the Mes column.
    /// </summary>
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// Rounds to whole pesos and groups thousands in the Chilean style, so 1234567.6 becomes
    /// "$1.234.568". Every amount on this screen is formatted here.
    /// </summary>
    static string Plata(double m) => "$" + Math.Round(m).ToString("N0", Clp);
    /// <summary>
    /// The follow-up states offered in the combo. The Estados collection is built from this array.
    /// </summary>
    public static readonly string[] EstadosGestion =
    {
        "Contacto pendiente", "Contacto realizado", "Compromiso de pago",
        "Cobranza escalada", "Negativa de pagar", "Varios"
    };

    // Los ventas que sí son deuda: el mismo criterio que muestra el deudor.
    public const string CondicionPorCobrar = @"
               v.es_venta = 1
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND UPPER(TRIM(v.estado_pago)) = 'DEBE'
               AND v.adeudado > 0
               AND NOT (TRIM(IFNULL(v.rut_cliente, '')) <> ''
                        AND REPLACE(REPLACE(UPPER(v.rut_cliente), '.', ''), ' ', '') =
                            IFNULL((SELECT REPLACE(REPLACE(UPPER(rut), '.', ''), ' ', '') FROM config_empresa WHERE id = 1), ''))";

    // El cliente es siempre el de la cuenta, no la razón social que se tipeó en
    // una venta anterior.
    private const string NombreCliente = "COALESCE(c.razon_social, NULLIF(TRIM(v.razon_social), ''), '-')";
    /// <summary>
    /// The RUT shown for a row: the account's RUT, else the RUT typed on the sale, else an empty
    /// string.
    /// </summary>
    private const string RutCliente = "COALESCE(c.rut, NULLIF(TRIM(v.rut_cliente), ''), '')";

    /// <summary>
    /// Payment method picked in the detail combo. OnDocumentoSelChanged sets it from the document's
    /// current method, and CambiarMedio and EditarPago read it.
    /// </summary>
    [ObservableProperty] private ComboItem? _medioDocumento;
    /// <summary>
    /// True when the open sale has an invoice file stored. It switches the labels of the three
    /// invoice buttons.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TextoAdjuntarFactura), nameof(TextoDescargarFactura), nameof(TextoVerFacturaMovil))]
    private bool _tieneFacturaSii;
    [ObservableProperty] private ClienteCobrarRow? _clienteSel;
    [ObservableProperty] private DocumentoCobrarRow? _documentoSel;
    [ObservableProperty] private string? _gestionEstado;
    [ObservableProperty] private bool _estadoEsError;
    /// <summary>
    /// Detail modal visibility. It is closed when the selection becomes null and after a document
    /// is marked paid.
    /// </summary>
    [ObservableProperty] private bool _modalAbierto;
    /// <summary>
    /// True while TraerFacturaSii is running. It blocks a second fetch and makes
    /// PuedeTraerFacturaSii false.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeTraerFacturaSii))] private bool _trayendoFactura;
    /// <summary>
    /// Exists only while an SII fetch runs. CancelarTraerFactura cancels it, and the fetch's
    /// finally block disposes it and sets it back to null.
    /// </summary>
    private System.Threading.CancellationTokenSource? _esperaFactura;
    /// <summary>
    /// Whether the credit-note options panel is shown. CargarNotasDoc closes it every time the
    /// document changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeNotaCredito))] private bool _notaPanelAbierto;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeNotaCredito), nameof(HayEstadoNota))]
    private bool _notaPendiente;
    [ObservableProperty] private bool _estadoNotaEsError;
    /// <summary>
    /// True only while AbrirNotaCredito is waiting on the SII bridge, so the command can't run
    /// twice at once.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeNotaCredito))] private bool _abriendoNota;
    /// <summary>
    /// These fields are copied when the note is opened. Polling links the note to that sale even if
    /// the user has since selected another document.
    /// </summary>
    private long _notaVentaId;
    /// <summary>
    /// Created on the first credit note and reused afterwards. TerminarNota stops it.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer? _sondeoNota;
    /// <summary>
    /// Guards against re-entry: the tick handler awaits the bridge, so a new tick can arrive before
    /// the previous one has finished.
    /// </summary>
    private bool _sondeandoNota;

    public System.Collections.ObjectModel.ObservableCollection<PrivoRix.Services.NotasSii.Nota> NotasDoc { get; } = new();
    /// <summary>
    /// True means "anula" (the note cancels the whole invoice). False means "corrige" (the note
    /// lowers the debt by its amount).
    /// </summary>
    [ObservableProperty] private bool _notaAnulaCompleta = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayEstadoNota))] private string _estadoNota = "";
    private string _notaFolio = "";
    /// <summary>
    /// Starts as "anula". AbrirNotaCredito overwrites it before polling uses it in
    /// NotasSii.Registrar.
    /// </summary>
    private string _notaModo = "anula";
    private string _notaEmisionId = "";

    public CobranzaViewModel()
    {
        // The view model fills its combos and lists as soon as it is built, with synchronous
        // database reads on the calling thread.
        Refrescar();
    }

    public string TextoAdjuntarFactura => TieneFacturaSii ? "Reemplazar factura" : "Adjuntar factura";
    public string TextoDescargarFactura => TieneFacturaSii ? "Ver o enviar factura" : "Enviar cobro";
    public string TextoVerFacturaMovil => TieneFacturaSii ? "Ver factura SII" : "Sin factura guardada";

    /// <summary>
    /// Task-returning wrapper around the synchronous download, for callers that expect an
    /// awaitable.
    /// </summary>
    public Task VerFacturaSii()
    {
        DescargarFacturaSii();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void DescargarFacturaSii()
    {
        if (DocumentoSel is null) return;
        if (!TieneFacturaSii)
        {
            // Without a stored invoice the command only shows this message and does not try a
            // download.
            Aviso("Este documento no tiene la factura guardada (tampoco venía en Gescom web). Súbela con «Adjuntar factura».", true);
            return;
        }
        // The file is named after the document type and DocMostrar. Trim drops the leading space
        // when the type is empty.
        var (path, err) = FacturaAdjunta.Descargar(DocumentoSel.VentaId,
            $"{DocumentoSel.TipoDoc} {DocumentoSel.DocMostrar}".Trim(), false);
        // Fails if either the path is missing or an error came back. A generic message is used
        // when there is no error text.
        if (path is null || err is not null) { Aviso(err ?? "Esta venta no tiene factura guardada.", true); return; }
        // Opens the saved file with the operating system's default handler, then reports the
        // downloads folder.
        PrivoRix.Services.Plataforma.AbrirEnSistema(path);
        Aviso($"Factura guardada en {PrivoRix.Services.Carpetas.DescargasNombre}.", false);
    }

    /// <summary>
    /// Adjunta (o reemplaza) la factura de la venta con un archivo elegido por
    /// el usuario.
    /// </summary>
    [RelayCommand]
    private async Task AdjuntarFactura()
    {
        if (DocumentoSel is null) { Aviso("Elige un documento de la tabla.", true); return; }
        if (!PuedeGestionar) { Aviso("No tienes permiso para editar el documento.", true); return; }
        // The sale id is captured before the file dialog is awaited, so the file is saved to the
        // document that was open when the command started.
        long venta = DocumentoSel.VentaId;
        // ElegirArchivo is a platform delegate used with the null-forgiving operator. A null or
        // empty path means the dialog was cancelled, and nothing changes.
        var path = await PrivoRix.Services.Plataforma.ElegirArchivo!("Factura de la venta (PDF, JPG o PNG)", "pdf,jpg,jpeg,png");
        if (string.IsNullOrEmpty(path)) return;
        // Read before saving, so the message can say "replaced" instead of "attached".
        bool reemplazaba = TieneFacturaSii;
        var err = FacturaAdjunta.Guardar(venta, path);
        if (err is not null) { Aviso(err, true); return; }
        // Re-reads the flag and the file name from the database after saving, instead of assuming
        // the save set them.
        using (var db = Db.Open()) { TieneFacturaSii = FacturaAdjunta.Tiene(db, venta); NombreFactura = FacturaAdjunta.Nombre(db, venta); }
        // PuedeTraerFacturaSii is computed and is not notified by TieneFacturaSii, so its change
        // is raised by hand.
        OnPropertyChanged(nameof(PuedeTraerFacturaSii));
        // Reloads the list so the document's TieneFactura column picks up the new file.
        CargarDocumentos();
        Aviso((reemplazaba ? "Factura reemplazada: " : "Factura adjunta: ") + Path.GetFileName(path), false);
    }

    /// <summary>
    /// Cambia la forma de pago del documento. El medio se toma del combo.
    /// </summary>
    [RelayCommand]
    private void CambiarMedio()
    {
        // Returns without a message when there is no document or no payment method chosen.
        if (DocumentoSel is null || MedioDocumento is null) return;
        if (!PuedeGestionar) { Aviso("No tienes permiso para editar el documento.", true); return; }
        long venta = DocumentoSel.VentaId;
        var err = VentaService.CambiarMedioPago(venta, MedioDocumento.Id, MedioDocumento.Nombre);
        if (err is not null) { Aviso(err, true); return; }
        Aviso($"Forma de pago cambiada a {MedioDocumento.Nombre}.", false);
        // Rows are new objects after a reload, so the same sale is selected again by its id.
        Refrescar();
        DocumentoSel = Documentos.FirstOrDefault(d => d.VentaId == venta);
    }

    /// <summary>
    /// Estado de pago del documento: marcarlo pagado con el medio del combo (si
    /// ya tiene abonos, se abona el saldo para dejarlo registrado), o si no,
    /// cambiar la forma de pago.
    /// </summary>
    [RelayCommand]
    private void EditarPago()
    {
        if (DocumentoSel is null) { Aviso("Elige un documento de la tabla.", true); return; }
        if (!PuedeGestionar) { Aviso("No tienes permiso para editar el documento.", true); return; }
        if (MedioDocumento is null) { Aviso("Selecciona una forma de pago válida.", true); return; }
        long venta = DocumentoSel.VentaId;
        var numero = DocumentoSel.Documento;
        // "Pagado" settles the document. Any other state only changes the payment method.
        if (EstadoPagoSel == "Pagado")
        {
            string? err;
            // If the sale already has payments, the remaining balance is recorded as one more
            // payment so the payments add up to the total. For example, a 100000 sale with 30000
            // paid gets a 70000 payment. With no payments, the sale is marked paid directly.
            using (var db = Db.Open())
                err = Db.Scalar<long>(db, "SELECT COUNT(*) FROM ventas_abonos WHERE venta_id = $v", ("$v", venta)) > 0
                    ? VentaService.Abonar(venta, DocumentoSel.AdeudadoNum, MedioDocumento.Id, MedioDocumento.Nombre)
                    : VentaService.MarcarPagada(venta, MedioDocumento.Id, MedioDocumento.Nombre);
            if (err is not null) { Aviso(err, true); return; }
            // The modal is closed before the reload, because the settled document is the one it
            // was showing.
            ModalAbierto = false;
            Refrescar();
            Aviso($"{numero} marcada como PAGADA.", false);
            return;
        }
        // Falls back to a plain method change, which checks the permission again and refreshes.
        CambiarMedio();
    }

    /// <summary>
    /// Header of the detail modal, for example "Factura 123 · 05-03-2024", or empty when nothing is
    /// selected.
    /// </summary>
    public string TituloDocumento => DocumentoSel is null ? ""
        : $"{DocumentoSel.Documento} · {DocumentoSel.Fecha}";

    [RelayCommand]
    private void AbrirDetalle()
    {
        if (DocumentoSel is null) { Aviso("Elige un documento de la tabla.", true); return; }
        // Clears any earlier message so the modal opens without stale status text.
        Aviso("", false);
        ModalAbierto = true;
    }

    [RelayCommand]
    private void CerrarDetalle() => ModalAbierto = false;

    /// <summary>
    /// The tables this screen reads from: sales, their payments, customers and follow-up entries.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "ventas_abonos", "clientes", "cobranza_gestion" };

    public ObservableCollection<ClienteCobrarRow> Clientes { get; } = new();
    public ObservableCollection<DocumentoCobrarRow> Documentos { get; } = new();
    public ObservableCollection<BloqueCliente> Bloques { get; } = new();
    /// <summary>
    /// Combo items for the follow-up state, copied from EstadosGestion.
    /// </summary>
    public ObservableCollection<string> Estados { get; } = new(EstadosGestion);
    /// <summary>
    /// Lines of the open sale, filled by CargarDetalleDocumento.
    /// </summary>
    public ObservableCollection<DetalleDocRow> DetalleDoc { get; } = new();
    public ObservableCollection<GestionRow> Historial { get; } = new();
    /// <summary>
    /// Payments of the open sale. They reuse GestionRow, with the method in Estado and the amount
    /// in Nota.
    /// </summary>
    public ObservableCollection<GestionRow> Abonos { get; } = new();
    public ObservableCollection<ComboItem> MediosPago { get; } = new();

    /// <summary>
    /// Free-text amounts for the four payment methods. Abonar parses them and clears them after it
    /// records.
    /// </summary>
    [ObservableProperty] private string _abonoEfectivo = "";
    [ObservableProperty] private string _abonoTransferencia = "";
    [ObservableProperty] private string _abonoTarjeta = "";
    [ObservableProperty] private string _abonoCheque = "";

    /// <summary>
    /// Per-method payment totals for the open document, recomputed whenever the detail loads.
    /// </summary>
    [ObservableProperty] private string _acumEfectivo = "$0";
    [ObservableProperty] private string _acumTransferencia = "$0";
    [ObservableProperty] private string _acumTarjeta = "$0";
    [ObservableProperty] private string _acumCheque = "$0";
    [ObservableProperty] private string _totalAbonos = "$0";
    [ObservableProperty] private string _nombreFactura = "";
    /// <summary>
    /// The two payment states offered in the detail. EditarPago only acts on "Pagado".
    /// </summary>
    public ObservableCollection<string> EstadosPago { get; } = new(new[] { "Pagado", "Debe" });
    [ObservableProperty] private string _estadoPagoSel = "Debe";

    public ObservableCollection<string> Meses { get; } = new(new[]
    {
        "Todos los meses", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
        "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"
    });
    public ObservableCollection<string> Anios { get; } = new();

    [ObservableProperty]
    private string _mesSel = "Todos los meses";
    [ObservableProperty]
    private string _anioSel = DateTime.Today.Year.ToString();  // parte filtrando el año en curso

    /// <summary>
    /// Zero means no month filter. An unknown text gives IndexOf -1, which is clamped to 0. "Marzo"
    /// gives 3.
    /// </summary>
    private int MesNumero => Math.Max(0, Meses.IndexOf(MesSel));
    private int AnioNumero => int.TryParse(AnioSel, out var n) ? n : 0;

    public void Refrescar()
    {
        // Keeps the selected customer's id, because CargarClientes replaces every row object.
        var clienteAntes = ClienteSel?.ClienteId;
        // Payment methods must be loaded before documents. CargarDocumentos sets DocumentoSel,
        // whose change handler looks up MedioDocumento in MediosPago.
        CargarMedios();
        CargarAnios();
        CargarClientes();
        CargarDocumentos();
        ClienteSel = Clientes.FirstOrDefault(c => c.ClienteId == clienteAntes);
    }

    private void CargarMedios()
    {
        // Only the first call queries the database. Later refreshes keep the list as it was
        // loaded.
        if (MediosPago.Count > 0) return;
        using var db = Db.Open();
        foreach (var r in Db.Query(db, "SELECT id, tipo FROM medios_de_pago WHERE activado = 1 ORDER BY id"))
            MediosPago.Add(new ComboItem((long)r["id"], (string)r["tipo"]));
    }

    private void CargarAnios()
    {
        // Loaded only once. The "all years" entry is added first so it stays at the top of the
        // combo.
        if (Anios.Count > 0) return;
        Anios.Add("Todos los años");
        using var db = Db.Open();
        // Distinct year strings of sales, newest first. A date SQLite can't read yields a null
        // year, which is added as an empty entry.
        foreach (var r in Db.Query(db, @"
            SELECT DISTINCT strftime('%Y', fecha) AS a FROM ventas
             WHERE es_venta = 1 ORDER BY a DESC"))
            Anios.Add(r["a"] as string ?? "");
    }

    // Detalle del documento abierto: líneas, abonos por medio y gestiones.
    private void CargarDetalleDocumento()
    {
        // The three lists are cleared first, so with no document selected the detail is left
        // empty.
        DetalleDoc.Clear();
        Historial.Clear();
        Abonos.Clear();
        if (DocumentoSel is null) return;
        using var db = Db.Open();
        long venta = DocumentoSel.VentaId;
        // A line's description falls back, in order, to the product name, then its code, then
        // "Producto" plus its id. The subtotal is unit price times quantity, computed in SQL.
        foreach (var r in Db.Query(db, @"
            SELECT COALESCE(NULLIF(TRIM(vd.descripcion),''),
                            NULLIF(TRIM(p.nombre),''),
                            p.codigo,
                            'Producto ' || vd.producto_id) AS descripcion,
                   vd.cantidad, vd.precio_unitario,
                   (vd.precio_unitario * vd.cantidad) AS subtotal
              FROM ventas_detalles vd
              LEFT JOIN productos p ON p.id = vd.producto_id
             WHERE vd.venta_id = $id", ("$id", venta)))
            DetalleDoc.Add(new DetalleDocRow
            {
                Descripcion = r["descripcion"] as string ?? "",
                Cantidad = Convert.ToDouble(r["cantidad"] ?? 0).ToString("0.##", Clp),
                Precio = Plata(Convert.ToDouble(r["precio_unitario"] ?? 0)),
                Subtotal = Plata(Convert.ToDouble(r["subtotal"] ?? 0)),
            });
        // Per-method accumulators for this sale's payments, plus a grand total over every payment.
        double efectivo = 0, transferencia = 0, tarjeta = 0, cheque = 0, total = 0;
        foreach (var r in Db.Query(db, @"
            SELECT a.fecha, a.monto, IFNULL(m.tipo,'—') AS medio
              FROM ventas_abonos a
              LEFT JOIN medios_de_pago m ON m.id = a.medio_pago_id
             WHERE a.venta_id = $id
             ORDER BY a.fecha DESC", ("$id", venta)))
        {
            double monto = Convert.ToDouble(r["monto"] ?? 0);
            total += monto;
            // Only these four exact method names are split out. A payment with any other method,
            // or none ("—"), counts in the total only: 10000 EFECTIVO plus 5000 with no method
            // shows $10.000 in cash and $15.000 in total.
            switch (r["medio"] as string)
            {
                case "EFECTIVO": efectivo += monto; break;
                case "TRANSFERENCIA": transferencia += monto; break;
                case "TARJETA": tarjeta += monto; break;
                case "CHEQUE": cheque += monto; break;
            }
            // Payments are listed newest first, following the query's order by date.
            Abonos.Add(new GestionRow
            {
                Fecha = Fecha(r["fecha"] as string),
                Estado = r["medio"] as string ?? "",
                Nota = Plata(monto),
            });
        }
        AcumEfectivo = Plata(efectivo);
        AcumTransferencia = Plata(transferencia);
        AcumTarjeta = Plata(tarjeta);
        AcumCheque = Plata(cheque);
        TotalAbonos = Plata(total);
        // The invoice flag is read on the same connection while the detail loads, so the invoice
        // buttons match the selected sale.
        TieneFacturaSii = FacturaAdjunta.Tiene(db, venta);
        NombreFactura = FacturaAdjunta.Nombre(db, venta);
        // Raised by hand because TieneFacturaSii does not notify this computed property.
        OnPropertyChanged(nameof(PuedeTraerFacturaSii));
        // Follow-ups are listed newest first by id. A missing user gives an empty name.
        foreach (var r in Db.Query(db, @"
            SELECT g.created_at, g.estado, g.nota,
                   IFNULL(u.usuario,'') AS usuario
              FROM cobranza_gestion g
              LEFT JOIN usuarios u ON u.id = g.usuario_id
             WHERE g.venta_id = $id
             ORDER BY g.id DESC", ("$id", venta)))
            Historial.Add(new GestionRow
            {
                Fecha = Fecha(r["created_at"] as string),
                Estado = r["estado"] as string ?? "",
                Nota = r["nota"] as string ?? "",
                Usuario = r["usuario"] as string ?? "",
            });
    }

    /// <summary>
    /// Checked on each read against the session, not cached.
    /// </summary>
    public bool PuedeGestionar => Session.HasPerm("cobranza_pagar");

    public bool HayClienteSel => ClienteSel is not null;
    public bool HayDocumentoSel => DocumentoSel is not null;
    [ObservableProperty]
    private string _buscar = "";

    [ObservableProperty] private string _gestionNota = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty]
    private string _totalAdeudado = "$0";
    [ObservableProperty] private string _tramo030 = "$0";
    [ObservableProperty] private string _tramo3160 = "$0";
    [ObservableProperty] private string _tramo6190 = "$0";
    [ObservableProperty] private string _tramo90 = "$0";
    [ObservableProperty] private string _detalleTotal = "";
    [ObservableProperty] private string _pctTramo030 = "";
    [ObservableProperty] private string _pctTramo3160 = "";
    [ObservableProperty] private string _pctTramo6190 = "";
    [ObservableProperty] private string _pctTramo90 = "";

    /// <summary>
    /// Tramo de antigüedad según los días del documento más viejo, con su color.
    /// </summary>
    private static (string Tramo, IBrush Brush) TramoDe(int dias) => dias switch
    {
        <= 30 => ("0-30", Brushes.MediumSeaGreen),
        <= 60 => ("31-60", Brushes.Goldenrod),
        <= 90 => ("61-90", Brushes.DarkOrange),
        _ => ("90+", Brushes.IndianRed),
    };

    // Lo que tiene saldo pendiente, agrupado por cliente.
    private void CargarClientes()
    {
        // The list is rebuilt from scratch, so ClienteSel must be restored afterwards, which
        // Refrescar does by id.
        Clientes.Clear();
        using var db = Db.Open();
        var hoy = DateTime.Today;
        // Acumuladores por tramo.
        double total = 0;
        // Local function that reads total when it is called. It is only called after the loop, so
        // it uses the final sum: 25000 out of 100000 gives "25 % de lo adeudado". A zero total
        // gives "sin deuda".
        string Pct(double m) => total > 0 ? $"{Math.Round(m / total * 100):0} % de lo adeudado" : "sin deuda";
        double t030 = 0, t3160 = 0, t6190 = 0, tmas = 0;
        // One row per account and name, sorted by debt. The oldest sale date of the group decides
        // its age bracket. The month and year filters apply here, and parameter 0 turns either one
        // off.
        var filas = Db.Query(db, $@"
            SELECT v.id_cliente, {RutCliente} AS rut, {NombreCliente} AS razon_social,
                   COUNT(v.id)              AS docs,
                   SUM(v.total)             AS facturado,
                   SUM(v.adeudado)          AS adeudado,
                   MIN(v.fecha)             AS mas_vieja
              FROM ventas v
              LEFT JOIN clientes c ON c.id = v.id_cliente
             WHERE {CondicionPorCobrar}
               AND ($mes = 0 OR CAST(strftime('%m', v.fecha) AS INTEGER) = $mes)
               AND ($anio = 0 OR CAST(strftime('%Y', v.fecha) AS INTEGER) = $anio)
             GROUP BY v.id_cliente, {NombreCliente}
             ORDER BY adeudado DESC",
            ("$mes", MesNumero), ("$anio", AnioNumero));
        foreach (var r in filas)
        {
            // The search is applied in memory after the query, as a case-insensitive substring
            // match on the name or the RUT.
            var buscar = Buscar.Trim();
            var rs = r["razon_social"] as string ?? "";
            var rt = r["rut"] as string ?? "";
            if (buscar.Length > 0 &&
                rs.IndexOf(buscar, StringComparison.OrdinalIgnoreCase) < 0 &&
                rt.IndexOf(buscar, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Only rows that pass the search reach the totals, so the brackets and percentages
            // describe the filtered list.
            double deuda = Convert.ToDouble(r["adeudado"] ?? 0);
            // Age in days of the customer's oldest debt. Future dates clamp to 0, and a date that
            // can't be parsed also gives 0, which falls in the "0-30" bracket.
            int dias = r["mas_vieja"] is string sv && DateTime.TryParse(sv, out var fv)
                ? Math.Max(0, (hoy - fv.Date).Days) : 0;
            var (tramo, brush) = TramoDe(dias);
            total += deuda;
            // Adds the debt to the bracket TramoDe picked. The default branch collects "90+".
            switch (tramo) { case "0-30": t030 += deuda; break; case "31-60": t3160 += deuda; break; case "61-90": t6190 += deuda; break; default: tmas += deuda; break; }
            Clientes.Add(new ClienteCobrarRow
            {
                ClienteId = Convert.ToInt64(r["id_cliente"]),
                Cliente = rs,
                Rut = rt,
                Documentos = Convert.ToInt32(r["docs"] ?? 0).ToString(),
                Facturado = Plata(Convert.ToDouble(r["facturado"] ?? 0)),
                Adeudado = Plata(deuda),
                DiasMax = dias.ToString(),
                Tramo = tramo,
                PincelTramo = brush,
            });
        }
        // The header totals are written after the loop, from the accumulated sums.
        TotalAdeudado = Plata(total);
        Tramo030 = Plata(t030);
        Tramo3160 = Plata(t3160);
        Tramo6190 = Plata(t6190);
        Tramo90 = Plata(tmas);
        var n = Clientes.Count;
        // Singular or plural label for the customer count.
        DetalleTotal = n == 1 ? "1 cliente con deuda" : $"{n} clientes con deuda";
        PctTramo030 = Pct(t030);
        PctTramo3160 = Pct(t3160);
        PctTramo6190 = Pct(t6190);
        PctTramo90 = Pct(tmas);
    }

    // Documentos por cobrar, con los filtros de año/mes y la búsqueda, y
    // agrupados por cliente en bloques.
    private void CargarDocumentos()
    {
        // Remembers the selected sale so the selection survives the reload.
        var antes = DocumentoSel?.VentaId;
        Documentos.Clear();
        using var db = Db.Open();
        var hoy = DateTime.Today;
        var buscar = Buscar.Trim();
        // The company RUT is read and formatted once and copied into every row.
        var miRut = CotizacionPdf.FormatearRut(Db.Scalar<string>(db,
            "SELECT IFNULL(rut, '') FROM config_empresa WHERE id = 1") ?? "");
        // Deuda total por cuenta, para la columna de saldo de cada documento.
        var deudaPorCliente = new Dictionary<long, double>();
        // Debt per account, without the month, year or search filters. Each document's
        // TotalCliente therefore shows the account's whole debt. Sales without an account (id 0 or
        // lower) are left out.
        foreach (var t in Db.Query(db, $@"
            SELECT v.id_cliente, SUM(v.adeudado) AS t FROM ventas v
             WHERE {CondicionPorCobrar} AND v.id_cliente > 0
             GROUP BY v.id_cliente"))
            deudaPorCliente[Convert.ToInt64(t["id_cliente"])] = Convert.ToDouble(t["t"] ?? 0);
        // The latest follow-up state and note come from the highest gestion id. con_factura is
        // true when a stored, non-deleted document with content exists, or when the image column
        // holds a data:image URI. Rows are ordered by customer name, then date.
        var filas = Db.Query(db, $@"
            SELECT v.id, v.id_cliente, {NombreCliente} AS razon_social, {RutCliente} AS rut,
                   v.fecha, v.fecha_vencimiento, v.tipo_documento, v.doc_numero,
                   v.neto, v.iva, v.total, v.abonos, v.adeudado,
                   IFNULL(mp.tipo,'—') AS medio,
                   IFNULL(c.direccion,'') AS cli_direccion, IFNULL(c.comuna,'') AS cli_comuna,
                   IFNULL(c.telefono,'') AS cli_telefono, IFNULL(c.contacto,'') AS cli_contacto, IFNULL(c.email,'') AS cli_email,
                   IFNULL((SELECT g.estado FROM cobranza_gestion g
                            WHERE g.venta_id = v.id ORDER BY g.id DESC LIMIT 1),'') AS gestion,
                   IFNULL((SELECT g.nota FROM cobranza_gestion g
                            WHERE g.venta_id = v.id ORDER BY g.id DESC LIMIT 1),'') AS nota,
                   (EXISTS (SELECT 1 FROM ventas_documentos d
                             WHERE d.venta_id = v.id AND d.borrado = 0 AND d.contenido IS NOT NULL)
                    OR v.docu_imagen_base64 LIKE 'data:image/%') AS con_factura
              FROM ventas v
              LEFT JOIN clientes c ON c.id = v.id_cliente
              LEFT JOIN medios_de_pago mp ON mp.id = v.medio_pago_id
             WHERE {CondicionPorCobrar}
               AND ($mes = 0 OR CAST(strftime('%m', v.fecha) AS INTEGER) = $mes)
               AND ($anio = 0 OR CAST(strftime('%Y', v.fecha) AS INTEGER) = $anio)
             ORDER BY {NombreCliente}, v.fecha",
            ("$mes", MesNumero), ("$anio", AnioNumero));
        foreach (var r in filas)
        {
            var rs = r["razon_social"] as string ?? "";
            var rt = r["rut"] as string ?? "";
            if (buscar.Length > 0 &&
                rs.IndexOf(buscar, StringComparison.OrdinalIgnoreCase) < 0 &&
                rt.IndexOf(buscar, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // The raw sale date drives the age, the month name and the displayed date.
            var fecha = r["fecha"] as string ?? "";
            int dias = DateTime.TryParse(fecha, out var fv)
                ? Math.Max(0, (hoy - fv.Date).Days) : 0;
            var cid = Convert.ToInt64(r["id_cliente"]);
            // Spanish month name in title case, so "marzo" becomes "Marzo". Empty when the date
            // doesn't parse.
            var mesDoc = DateTime.TryParse(fecha, out var fd)
                ? Clp.TextInfo.ToTitleCase(fd.ToString("MMMM", Clp)) : "";
            Documentos.Add(new DocumentoCobrarRow
            {
                Mes = mesDoc,
                VentaId = Convert.ToInt64(r["id"]),
                Cliente = rs,
                RutCliente = rt,
                Documento = $"{r["tipo_documento"]} {r["doc_numero"]}".Trim(),
                TipoDoc = r["tipo_documento"] as string ?? "",
                Folio = r["doc_numero"] as string ?? "",
                Fecha = Fecha(fecha),
                Vencimiento = Fecha(r["fecha_vencimiento"] as string),
                Neto = Plata(Convert.ToDouble(r["neto"] ?? 0)),
                Iva = Plata(Convert.ToDouble(r["iva"] ?? 0)),
                Total = Plata(Convert.ToDouble(r["total"] ?? 0)),
                Abonado = Plata(Convert.ToDouble(r["abonos"] ?? 0)),
                AdeudadoDoc = Plata(Convert.ToDouble(r["adeudado"] ?? 0)),
                AdeudadoNum = Convert.ToDouble(r["adeudado"] ?? 0),
                TotalCliente = Plata(deudaPorCliente.TryGetValue(cid, out var dc) ? dc : 0),
                Dias = dias.ToString(),
                MedioPago = r["medio"] as string ?? "",
                EstadoGestion = r["gestion"] as string ?? "",
                Nota = r["nota"] as string ?? "",
                TieneFactura = Convert.ToInt64(r["con_factura"] ?? 0L) == 1,
                Direccion = DatosCliente.Valor(r, "Dirección"),
                TelefonosCli = DatosCliente.Valor(r, "Teléfonos"),
                Contacto = DatosCliente.Valor(r, "Persona a cargo"),
                Email = DatosCliente.Valor(r, "Correo"),
                RutEmpresa = miRut,
            });
        }
        // Blocks are grouped by the displayed customer name, in the order the query sorted them,
        // and each block's subtotal is the sum of its balances.
        Bloques.Clear();
        foreach (var g in Documentos.GroupBy(d => d.Cliente))
        {
            double deudaCli = g.Sum(d => d.AdeudadoNum);
            Bloques.Add(new BloqueCliente
            {
                Cliente = g.Key,
                Docs = g.ToList(),
                SubTotal = Plata(deudaCli),
            });
        }
        // If the sale is no longer listed, DocumentoSel becomes null and the change handler closes
        // the modal.
        DocumentoSel = Documentos.FirstOrDefault(d => d.VentaId == antes);
    }

    /// <summary>
    /// Uses the first ten characters, so a timestamp that includes a time still parses as its date.
    /// Output is dd-MM-yyyy, or "—" for empty or unreadable input.
    /// </summary>
    private static string Fecha(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "—";
        return DateTime.TryParse(iso.Length >= 10 ? iso[..10] : iso, out var d)
            ? d.ToString("dd-MM-yyyy") : "—";
    }

    /// <summary>La gestión queda anotada en cobranza_gestion.</summary>
    [RelayCommand]
    private void GuardarGestion()
    {
        if (DocumentoSel is null) { Aviso("Elige un documento de la lista.", true); return; }
        if (!PuedeGestionar) { Aviso("No tienes permiso para gestionar la cobranza.", true); return; }
        // A state is required, while the note may be empty.
        if (string.IsNullOrWhiteSpace(GestionEstado)) { Aviso("Elige un estado.", true); return; }
        long venta;
        using (var db = Db.Open())
        {
            venta = DocumentoSel.VentaId;
            // The user id is stored as NULL when the session has no positive id, and the note is
            // stored trimmed.
            Db.Execute(db, @"INSERT INTO cobranza_gestion (venta_id, usuario_id, estado, nota)
                         VALUES ($v, $u, $e, $n)",
                ("$v", venta), ("$u", Session.UserId > 0 ? Session.UserId : null),
                ("$e", GestionEstado), ("$n", GestionNota.Trim()));
        }
        Aviso($"Gestión anotada: {GestionEstado}.", false);
        // Only the note is cleared. The chosen state stays selected for the next entry.
        GestionNota = "";
        // Reloads so the document's Gestion and Nota columns show the new latest entry, then
        // selects it again by id.
        CargarDocumentos();
        DocumentoSel = Documentos.FirstOrDefault(d => d.VentaId == venta);
    }

    /// <summary>
    /// Abonar un documento: registra el monto de uno o varios medios de pago
    /// en ventas_abonos, uno por medio.
    /// </summary>
    [RelayCommand]
    private void Abonar()
    {
        if (DocumentoSel is null) { Aviso("Elige un documento de la lista.", true); return; }
        if (!PuedeGestionar) { Aviso("No tienes permiso para registrar pagos.", true); return; }
        var venta = DocumentoSel.VentaId;
        // These names must match MediosPago.Nombre exactly. A method that isn't in the active list
        // is skipped silently.
        var mediosUI = new[]
        {
            ("EFECTIVO", AbonoEfectivo), ("TRANSFERENCIA", AbonoTransferencia),
            ("TARJETA", AbonoTarjeta), ("CHEQUE", AbonoCheque),
        };
        // All amounts are parsed first, so nothing is saved if any of them can't be read. Methods
        // are then recorded in order; if a later method fails to save, the earlier ones stay saved.
        int registrados = 0; double monto_total = 0;
        var montos = new List<(string medio, double monto)>();
        foreach (var (medio, texto) in mediosUI)
        {
            if (string.IsNullOrWhiteSpace(texto)) continue;
            // Removes thousands dots and "$", then reads a comma as the decimal point: "$12.345,5"
            // becomes 12345.5. Zero, negative or unreadable amounts stop the whole command.
            if (!double.TryParse(texto.Replace(".", "").Replace("$", "").Trim().Replace(',', '.'),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out var monto) || monto <= 0)
            { Aviso($"El monto de {medio} no se entiende. Escribe solo el número.", true); return; }
            montos.Add((medio, monto));
        }
        foreach (var (medio, monto) in montos)
        {
            var medioPago = MediosPago.FirstOrDefault(m => m.Nombre == medio);
            // A typed method with no active match records nothing and does not count.
            if (medioPago is null) continue;
            var err = VentaService.Abonar(venta, monto, medioPago.Id, medioPago.Nombre);
            if (err is not null) { Aviso($"{medio}: {err}", true); return; }
            registrados++; monto_total += monto;
        }
        // Reached when every field was empty, or when none of the typed methods matched an active
        // method.
        if (registrados == 0) { Aviso("Escribe el monto del abono en al menos un medio.", true); return; }
        // Limpiar los 4 montos y recargar; el aviso dice si el documento quedó
        // pagado.
        AbonoEfectivo = AbonoTransferencia = AbonoTarjeta = AbonoCheque = "";
        // A full refresh, so the customer totals and brackets include the payment.
        Refrescar();
        DocumentoSel = Documentos.FirstOrDefault(d => d.VentaId == venta);
        // A null selection after the reload means the sale no longer meets CondicionPorCobrar,
        // which is reported as fully paid.
        Aviso(DocumentoSel is null
            ? $"Abono de {Plata(monto_total)} registrado: el documento quedó pagado y salió de la cobranza."
            : $"Abono de {Plata(monto_total)} registrado.", false);
    }

    /// <summary>
    /// Builds the collection subject and body from the row's already formatted values. conAdjunto
    /// changes the wording when a file goes along.
    /// </summary>
    private (string asunto, string cuerpo) MensajeCobro(DocumentoCobrarRow d, bool conAdjunto)
        => EnvioDocumento.MensajeCobranza(d.Cliente, EnvioDocumento.NombreDocumento(d.TipoDoc, d.Folio, d.VentaId),
            d.Fecha, d.Total, d.AdeudadoDoc, d.Vencimiento, conAdjunto);

    /// <summary>
    /// Only documents marked as having an invoice are downloaded. A failed download gives null, so
    /// the message goes out without an attachment.
    /// </summary>
    private string? FacturaParaAdjuntar(DocumentoCobrarRow d)
        => d.TieneFactura
            ? FacturaAdjunta.Descargar(d.VentaId, $"{d.TipoDoc} {d.DocMostrar}".Trim(), false).Item1
            : null;

    /// <summary>Saluda por WhatsApp con los datos del documento, y adjunta
    /// la factura si está guardada.</summary>
    public Task CobrarPorWhatsApp(DocumentoCobrarRow d, string telefono)
    {
        // Resolved first, so the message text knows whether a file is attached.
        var adjunto = FacturaParaAdjuntar(d);
        Aviso(EnvioDocumento.WhatsApp(telefono, MensajeCobro(d, adjunto is not null).cuerpo, adjunto), false);
        return Task.CompletedTask;
    }

    public Task CobrarPorCorreo(DocumentoCobrarRow d, EnvioDocumento.ServicioCorreo servicio)
    {
        var adjunto = FacturaParaAdjuntar(d);
        var (asunto, cuerpo) = MensajeCobro(d, adjunto is not null);
        // The result text from EnvioDocumento is shown as the status message, never as an error.
        Aviso(EnvioDocumento.Correo(servicio, d.Email, asunto, cuerpo, adjunto), false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets the error flag before the text, so the new message shows with the right style.
    /// </summary>
    private void Aviso(string texto, bool esError)
    {
        EstadoEsError = esError;
        Estado = texto;
    }

    /// <summary>Se puede traer la factura del SII: hay documento sin factura
    /// guardada, no se está trayendo ya y el usuario puede consultar el SII.</summary>
    public bool PuedeTraerFacturaSii => DocumentoSel is not null && !TieneFacturaSii && !TrayendoFactura
        && Session.HasPerm("sii_consultar")
        && FacturaDelSii.SePuedeTraer(DocumentoSel.TipoDoc, DocumentoSel.Folio);

    /// <summary>
    /// Progress text written by the SII fetch through AvanceDirecto, and cleared when the fetch
    /// ends.
    /// </summary>
    [ObservableProperty] private string _avanceFactura = "";

    [RelayCommand]
    private async Task TraerFacturaSii()
    {
        // The document and its sale id are captured, because the selection can change while the
        // SII is answering.
        var doc = DocumentoSel;
        if (doc is null || TrayendoFactura) return;
        var venta = doc.VentaId;
        // Set before the awaited call, so the early check blocks a second fetch right away.
        TrayendoFactura = true;
        AvanceFactura = "Pidiendo la factura al SII…";
        _esperaFactura = new System.Threading.CancellationTokenSource();
        try
        {
            // Returns an error text or null. The token lets CancelarTraerFactura stop the wait.
            var err = await FacturaDelSii.TraerAsync(venta, _esperaFactura.Token,
                new AvanceDirecto(t => AvanceFactura = t));
            // El detalle pudo cambiar de venta mientras el SII respondía.
            if (DocumentoSel?.VentaId == venta)
                using (var db = Db.Open()) { TieneFacturaSii = FacturaAdjunta.Tiene(db, venta); NombreFactura = FacturaAdjunta.Nombre(db, venta); }
            // On error, the invoice flag has already been refreshed above, and the list is not
            // reloaded.
            if (err is not null)
            {
                Aviso(err, true);
                return;
            }
            // Recargar la lista con el documento ya guardado.
            CargarDocumentos();
            Aviso("Factura traída del SII y guardada en el documento.", false);
        }
        finally
        {
            // Runs on success, error or cancellation, so the button state and progress text always
            // reset.
            AvanceFactura = "";
            _esperaFactura?.Dispose();
            _esperaFactura = null;
            TrayendoFactura = false;
        }
    }

    /// <summary>
    /// Does nothing when no fetch is running, because the source is null then.
    /// </summary>
    [RelayCommand]
    private void CancelarTraerFactura() => _esperaFactura?.Cancel();

    public bool HayNotasDoc => NotasDoc.Count > 0;
    /// <summary>
    /// The inverse of NotaAnulaCompleta, for the second option of the pair of choices.
    /// </summary>
    public bool NotaCorrigeParte { get => !NotaAnulaCompleta; set => NotaAnulaCompleta = !value; }
    /// <summary>
    /// Shows the note status only when there is text.
    /// </summary>
    public bool HayEstadoNota => EstadoNota.Length > 0;

    /// <summary>Se puede emitir la nota de crédito del documento abierto: hay
    /// permiso, un folio que el SII pueda referenciar y no se está emitiendo ni
    /// abriendo otra.</summary>
    public bool PuedeNotaCredito => DocumentoSel is not null && PuedeGestionar && !NotaPendiente && !AbriendoNota
        && FacturaDelSii.SePuedeTraer(DocumentoSel.TipoDoc, DocumentoSel.Folio);

    /// <summary>
    /// Lists the credit and debit notes already linked to the open sale.
    /// </summary>
    private void CargarNotasDoc()
    {
        NotasDoc.Clear();
        if (DocumentoSel is not null)
            try { foreach (var n in Services.NotasSii.DeVenta(DocumentoSel.VentaId)) NotasDoc.Add(n); }
            catch (Exception ex) { Bitacora.Escribir("Cobranza.CargarNotasDoc", ex); }
        // Both computed properties depend on state set here, so they are raised by hand.
        OnPropertyChanged(nameof(HayNotasDoc));
        OnPropertyChanged(nameof(PuedeNotaCredito));
        NotaPanelAbierto = false;   // el panel nunca abre asomado sobre otro documento
    }

    [RelayCommand]
    private void AlternarNotaPanel()
    {
        // The panel can still be closed when a note can't be emitted. It can only be opened when
        // one can.
        if (!PuedeNotaCredito && !NotaPanelAbierto) return;
        NotaAnulaCompleta = true;   // partir siempre en "anula la factura"
        NotaPanelAbierto = !NotaPanelAbierto;
    }

    /// <summary>
    /// Abre la factura en el SII para emitir ahí la nota de crédito y queda
    /// esperando la emisión para vincularla: la nota deja la factura sin deuda
    /// o rebaja lo que el cliente debe.
    /// </summary>
    [RelayCommand]
    private async Task AbrirNotaCredito()
    {
        var doc = DocumentoSel;
        // PuedeNotaCredito is checked again, because the command can be invoked without the panel.
        if (doc is null || !PuedeNotaCredito) return;
        string empresa;
        // The company RUT is read unformatted here and sent to the SII bridge as stored.
        using (var db = Db.Open())
            empresa = Db.Scalar<string>(db, "SELECT rut FROM config_empresa WHERE id = 1") ?? "";
        if (string.IsNullOrWhiteSpace(empresa))
        { MostrarNota("Falta el RUT de la empresa en Parámetros → Empresa.", true); return; }

        // Taken from the panel choice at the moment of opening. Polling later uses the saved copy.
        string modo = NotaAnulaCompleta ? "anula" : "corrige";
        AbriendoNota = true;
        MostrarNota("Comprobando la sesión del SII y abriendo la factura…", false);
        try
        {
            var puente = SiiPuente.Actual;
            // Makes sure the SII session is valid before the invoice is opened.
            await puente.AsegurarSesionAsync();
            string uuid;
            // The sale's uuid is only looked up when the bridge runs on another machine. A local
            // bridge gets an empty string.
            using (var db = Db.Open())
                uuid = puente.ADistancia
                    ? Db.Scalar<string>(db, "SELECT uuid FROM ventas WHERE id = $v",
                            ("$v", doc.VentaId)) ?? "" : "";
            // 61 is the SII electronic document type for a credit note. It is passed with the
            // invoice folio, the uuid, the mode and a progress callback that writes into
            // EstadoNota.
            var prep = await puente.AbrirNotaDesdeDocumentoAsync(empresa, doc.Folio,
                61, default, uuid,
                modo, new AvanceDirecto(t => MostrarNota(t, false)));
            // Saved for SondearNota, which links and registers the note later.
            _notaVentaId = doc.VentaId;
            _notaFolio = doc.Folio;
            _notaModo = modo;
            _notaEmisionId = prep.EmisionId;
            NotaPanelAbierto = false;
            // Writes an audit entry with the folio and the mode.
            ConsultaVentaService.Auditar("cobranza", "nota_credito_abrir", "venta",
                doc.VentaId, $"Nota de crédito abierta en el SII desde Cobranza para la factura " +
                $"N° {doc.Folio} ({(modo == "anula" ? "anula" : "corrige")})",
                "info", new { folio = doc.Folio, modo });
            // For a remote bridge, looks up the name of the machine where the SII window opened,
            // so the message can name it.
            var equipo = puente.ADistancia ? SiiRemoto.EquipoDeEmision(prep.EmisionId) : "";
            MostrarNota((equipo.Length > 0 ? $"Factura N° {doc.Folio} abierta en el SII en «{equipo}». " :
                $"Factura N° {doc.Folio} abierta en el SII. ") +
                "Allí elige «Generar nota de crédito», revisa el motivo y los montos, " +
                $"y emítela: Gescom la vincula sola" +
                (modo == "anula"
                    ? " y deja la factura anulada (sin deuda)." : " y rebaja lo que el cliente debe en el monto de la nota."), false);
            // Polling only starts when the bridge returned an emission id. Otherwise only the
            // instructions are shown.
            if (!string.IsNullOrWhiteSpace(_notaEmisionId))
            {
                NotaPendiente = true;
                (_sondeoNota ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) }).Tick -= SondearNota;
                _sondeoNota.Tick += SondearNota;
                _sondeoNota.Start();
            }
        }
        catch (Exception ex)
        {
            // A bridge error whose message contains "404" gets a message asking to restart the
            // bridge on this machine.
            MostrarNota(ex.Message.Contains("404", StringComparison.Ordinal)
                ? "El puente SII de este equipo requiere reinicio para habilitar las notas de crédito."
                : "No se pudo abrir la factura en el SII: " + ex.Message, true);
        }
        finally { AbriendoNota = false; }
    }

    /// <summary>
    /// async void because it is a timer event handler. Exceptions are caught and logged so they
    /// don't escape the dispatcher.
    /// </summary>
    private async void SondearNota(object? sender, EventArgs e)
    {
        // Skips a tick while the previous one is still waiting, or after the note was cancelled or
        // finished.
        if (_sondeandoNota || !NotaPendiente) return;
        _sondeandoNota = true;
        try
        {
            var em = await SiiPuente.Actual.ConsultarEmisionAsync(_notaEmisionId);
            // "registrada" means the bridge already linked the note, so this only stops, refreshes
            // and shows the bridge's message.
            if (em.Estado == "registrada") { TerminarNota(); Refrescar(); MostrarNota(string.IsNullOrWhiteSpace(em.Mensaje) ? "Nota de crédito vinculada." : em.Mensaje, false); return; }
            // "emitida" with a folio is registered here. The total comes from the document's
            // representation when it is above zero, otherwise from the emission amount.
            if (em.Estado == "emitida" && !string.IsNullOrWhiteSpace(em.Folio))
            {
                TerminarNota();
                var rep = em.Representacion;
                var total = rep is { Total: > 0 } ? rep.Total : em.Monto;
                // Uses the saved sale id and mode, not the current selection.
                var r = Services.NotasSii.Registrar(_notaVentaId, 61, em.Folio, rep?.FechaIso ?? "", rep?.Neto ?? 0, rep?.Iva ?? 0, total, _notaModo, em.Pdf,
                    true, null);
                Refrescar();
                if (r.Error is not null) { MostrarNota(r.Error, true); return; }
                MostrarNota($"Nota de crédito N° {em.Folio} emitida y vinculada a la factura N° {_notaFolio}. {r.Mensaje}", false);
                return;
            }
            // Closed, expired or cancelled windows end the wait with advice to link the note by
            // hand. Any other state keeps polling.
            if (em.Estado is "cerrada" or "vencida" or "cancelada")
            {
                TerminarNota();
                MostrarNota(em.Estado == "cerrada" ? "La ventana del SII se cerró sin emitir la nota. Si la emitiste, vincúlala en Impuestos → Notas de crédito y débito."
                    : "Se dejó de esperar la nota. Si la emitiste, vincúlala en Impuestos → Notas de crédito y débito.", true);
            }
        }
        catch (Exception ex) { Bitacora.Escribir("Cobranza.SondearNota", ex); }
        finally { _sondeandoNota = false; }
    }

    [RelayCommand]
    private async Task CancelarNota()
    {
        if (!NotaPendiente) return;
        // The id is copied before TerminarNota, and errors from the bridge while cancelling are
        // ignored.
        var e = _notaEmisionId; TerminarNota();
        try { await SiiPuente.Actual.CancelarEmisionAsync(e); }
        catch { }
        MostrarNota("Se dejó de seguir la nota; la ventana y cualquier documento del SII no se alteran.", false);
    }

    [RelayCommand]
    private void VerNotaDoc(PrivoRix.Services.NotasSii.Nota? nota)
    {
        if (nota is null) return;
        // AbrirPdf returns null on success, "SIN_PDF" when no file is stored, or an error text.
        var res = PrivoRix.Services.NotasSii.AbrirPdf(nota);
        if (res is null) MostrarNota($"{nota.Tipo} N° {nota.Folio} abierta (PDF guardado en {PrivoRix.Services.Carpetas.DescargasNombre}).", false);
        else MostrarNota(res == "SIN_PDF" ? "Esta nota no tiene su PDF guardado: ábrela en Impuestos → Notas de crédito y débito." : res, true);
    }

    /// <summary>
    /// Stops polling without disposing the timer, which AbrirNotaCredito reuses.
    /// </summary>
    private void TerminarNota() { _sondeoNota?.Stop(); NotaPendiente = false; }
    private void MostrarNota(string texto, bool error) { EstadoNotaEsError = error; EstadoNota = texto; }

    /// <summary>
    /// Filter changes reload both lists but not the method and year combos.
    /// </summary>
    partial void OnMesSelChanged(string value)
    {
        CargarClientes();
        CargarDocumentos();
    }

    partial void OnAnioSelChanged(string value)
    {
        CargarClientes();
        CargarDocumentos();
    }

    partial void OnClienteSelChanged(ClienteCobrarRow? value) => OnPropertyChanged(nameof(HayClienteSel));

    /// <summary>
    /// Every change of selection clears the inputs, resets the payment state to "Debe" and reloads
    /// the detail and notes. A null selection also closes the modal.
    /// </summary>
    partial void OnDocumentoSelChanged(DocumentoCobrarRow? value)
    {
        if (value is null) ModalAbierto = false;
        OnPropertyChanged(nameof(HayDocumentoSel));
        OnPropertyChanged(nameof(TituloDocumento));
        GestionEstado = null;
        GestionNota = "";
        AbonoEfectivo = AbonoTransferencia = AbonoTarjeta = AbonoCheque = "";
        // Matched by name. It is null when the document's method is not among the active ones.
        MedioDocumento = MediosPago.FirstOrDefault(m => m.Nombre == value?.MedioPago);
        EstadoPagoSel = "Debe";
        CargarDetalleDocumento();
        CargarNotasDoc();
    }

    /// <summary>
    /// Each change of the search text runs both queries again and then filters them in memory.
    /// </summary>
    partial void OnBuscarChanged(string value)
    {
        CargarClientes();
        CargarDocumentos();
    }

    /// <summary>
    /// Keeps the inverse property's binding in step.
    /// </summary>
    partial void OnNotaAnulaCompletaChanged(bool value) => OnPropertyChanged(nameof(NotaCorrigeParte));
}
