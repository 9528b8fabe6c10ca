/*
 * Backs a sales lookup screen. The constructor loads the active payment methods and branches, and
 * Refrescar then fills the grid and handles a one-shot request, left in static properties by
 * another screen, to open a given sale. Quick-period commands work out a date range and reload
 * once, and VerMas moves further pages of rows from _todas into Ventas. CargarCabeceraConsulta
 * fills the header for one row and keeps the loaded document fields, total, debt and payment
 * state. GuardarConsulta and EjecutarGuardarConsulta compare the screen against those kept values
 * to decide whether to update fields, mark the sale paid, or return it to DEBE with a reason and
 * an audit entry. Recargar then reloads the grid and selects the sale again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

using static PrivoRix.Services.NotasSii;

namespace PrivoRix.ViewModels;

// ═══════════ CONSULTA DE VENTAS ═══════════
// Rejilla filtrable + cabecera de la venta + modificar campos del documento +
// marcar pagada (medio) o devolver a DEBE con motivo.
public partial class ConsultaVentasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "ventas", "ventas_detalles", "ventas_abonos", "clientes" };

    [ObservableProperty] private ObservableCollection<VentaRow> _ventas = new();
    /// <summary>
    /// Every row that matched the current filters; Ventas shows only the first _mostradas of these,
    /// and VerMas appends more of them in pages.
    /// </summary>
    private List<VentaRow> _todas = new();
    public ObservableCollection<DetalleRow> Detalles { get; } = new();
    public ObservableCollection<AbonoRow> Abonos { get; } = new();
    public ObservableCollection<string> TiposFiltro { get; } =
        new() { "TODOS", "BOLETA", "FACTURA" };
    public ObservableCollection<string> EstadosFiltro { get; } =
        new() { "TODOS", "PAGADO", "DEBE", "ANULADO" };
    // Medios de pago activos, ordenados por id (id=1 EFECTIVO, 2 TRANSFERENCIA,
    // 3 TARJETAS, 4 CHEQUE).
    public ObservableCollection<ComboItem> MediosPago { get; } = new();
    // Combos de la barra de filtros (Web): tipo y estado, con "(Todos)" primero.
    public List<string> TiposFiltroWeb { get; } = new() { "(Todos)", "BOLETA", "FACTURA ELECTRÓNICA" };
    public List<string> EstadosFiltroWeb { get; } = new() { "(Todos)", "PAGADO", "DEBE", "ANULADO" };

    [ObservableProperty] private DateTime? _desde = DateTime.Today;
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private string _filtroTexto = "";
    [ObservableProperty] private string _tipoFiltro = "TODOS";
    [ObservableProperty] private string _estadoFiltro = "TODOS";
    [ObservableProperty] private string _filtroDoc = "";
    [ObservableProperty] private string _filtroCliente = "";
    [ObservableProperty] private string _tipoFiltroWeb = "(Todos)";
    [ObservableProperty] private string _estadoFiltroWeb = "(Todos)";
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _statVentas = "$0";
    [ObservableProperty] private string _statPagado = "$0";
    [ObservableProperty] private string _statPorCobrar = "$0";
    [ObservableProperty] private string _totalFiltradoTxt = "0";
    [ObservableProperty] private string _totalDebeTxt = "0";
    [ObservableProperty] private string _abonoMontoTxt = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private string _avisoLista = "";
    [ObservableProperty] private string _editRazonSocial = "";
    [ObservableProperty] private string _editRutCliente = "";
    public List<ClienteItem> ClientesLista { get; private set; } = new();

    // Cabecera de la venta seleccionada.
    [ObservableProperty] private string _tituloConsulta = "Consulta de Venta";
    [ObservableProperty] private string _extrasConsulta = "";
    [ObservableProperty] private string _factRut = "";
    [ObservableProperty] private string _factRazon = "";
    [ObservableProperty] private string _factDireccion = "";
    [ObservableProperty] private string _numDoc = "";
    [ObservableProperty] private string _ncAtencion = "";
    [ObservableProperty] private string _ncDetalle = "";
    [ObservableProperty] private string _totalVentaTxt = "0";
    [ObservableProperty] private string _medioElegido = "";
    [ObservableProperty] private string _nombreFactura = "";
    /// <summary>
    /// Payment state as read from the database, forced to ANULADO when the grid row is annulled;
    /// GuardarConsulta branches on this loaded value rather than on the button the user chose.
    /// </summary>
    private string _estadoPagoCargado = "";

    // Cambio masivo de estado / forma de pago.
    public List<string> MassEstados { get; } = new() { "(Estado de Pago)", "PAGADO", "DEBE", "ANULADO" };
    /// <summary>
    /// The first entry of each mass-change list is a placeholder caption, which is also the initial
    /// value of MassEstado and MassForma.
    /// </summary>
    public List<string> MassFormas { get; } =
        new() { "(Forma de Pago)", "EFECTIVO", "TARJETAS (DEB. CRED.)", "CHEQUE", "TRANSFERENCIA", "ANULADO" };
    [ObservableProperty] private string _massEstado = "(Estado de Pago)";
    [ObservableProperty] private string _massForma = "(Forma de Pago)";

    // Diálogo de motivo.
    public ObservableCollection<string> Motivos { get; } = new();
    [ObservableProperty] private string _motivoTitulo = "";
    [ObservableProperty] private string _motivoBanner = "";
    [ObservableProperty] private string _motivoBanner2 = "";
    [ObservableProperty] private string _motivoPregunta = "";
    [ObservableProperty] private string _motivoBotonTexto = "Anular";
    [ObservableProperty] private string _motivoOtroTxt = "";
    [ObservableProperty] private string _motivoError = "";

    // Abonos por medio.
    [ObservableProperty] private string _abonoEfectivoTxt = "";
    [ObservableProperty] private string _abonoTarjetasTxt = "";
    [ObservableProperty] private string _abonoChequeTxt = "";
    [ObservableProperty] private string _abonoTransferTxt = "";
    [ObservableProperty] private string _abonosResumen = "";
    [ObservableProperty] private string _abonosError = "";

    // Cambio de cliente de la venta.
    [ObservableProperty] private string _cvBuscar = "";
    public ObservableCollection<ClienteItem> CvResultados { get; } = new();
    [ObservableProperty] private string _cvDocNumero = "";
    [ObservableProperty] private string _cvError = "";
    [ObservableProperty] private string _cvAvance = "";

    // Tarjetas de totales.
    [ObservableProperty] private string _cardTotal = "$0";
    [ObservableProperty] private string _cardPagado = "$0";
    [ObservableProperty] private string _cardPorCobrar = "$0";
    [ObservableProperty] private string _cardDocumentos = "0";
    [ObservableProperty] private string _cardDocumentosDetalle = "";
    [ObservableProperty] private string _avisoBusqueda = "";

    public ConsultaVentasViewModel(Action<string> irA)
    {
        _irA = irA;
        // AltoDetalles depends on the detail lines, so every add, remove or clear of Detalles
        // raises a change notification for it.
        Detalles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(AltoDetalles));

        // Only active payment methods are loaded, in id order, so the default below is the active
        // method with the lowest id, or null if none is active.
        using (var c = Db.Open())
            foreach (var m in Db.Query(c, "SELECT id, tipo FROM medios_de_pago WHERE activado = 1 ORDER BY id"))
                MediosPago.Add(new ComboItem((long)m["id"], (string)m["tipo"]));
        MedioPagoSel = MediosPago.FirstOrDefault();

        // Index 0 of the branch list is used as the "all branches" default here, and Limpiar
        // resets to that same index.
        SucursalesFiltro = InvComun.Sucursales("(Todas)");
        _sucursalFiltro = SucursalesFiltro[0];
        // The period commands are attached before the first load, so the quick-period buttons work
        // as soon as the grid is filled.
        PrepararPeriodos();
        // La rejilla se puebla sola al entrar.
        Refrescar();
    }

    /// <summary>
    /// Cargar must run first, because AtenderEncargo looks for the requested sale among the rows
    /// that the load produced.
    /// </summary>
    public void Refrescar() { Cargar(); AtenderEncargo(); }

    // ═════════════════════════════════════════════════════════════════════════
    // ENCARGO "EDITAR UN DOCUMENTO YA HECHO"
    // Desde otra hoja se abre ésta ya posada sobre ese documento.
    // ═════════════════════════════════════════════════════════════════════════

    /// <summary>Identidad de la venta a posar al entrar (hoja Consulta de Venta). 0 = ninguna.</summary>
    public static long VentaAlEntrar { get; set; }

    /// <summary>Nota a abrir sobre la venta que entra: 61 la nota de crédito, 56 la nota de débito.</summary>
    public static int NotaAlEntrar { get; set; }

    private void AtenderEncargo()
    {
        // The request is read and both statics are cleared before any check, so it is used exactly
        // once; a missing or deleted sale is dropped rather than retried on the next Refrescar.
        long id = VentaAlEntrar;
        int nota = NotaAlEntrar;
        VentaAlEntrar = 0;
        NotaAlEntrar = 0;
        if (id <= 0) return;
        var venta = DocumentoVenta.Leer(id);
        if (venta is null) return;

        // La rejilla se filtra CON la fecha de la venta, para que el documento
        // aparezca en la lista aunque quede fuera del rango vigente.
        FiltroCliente = "";
        // The client and free-text filters are cleared so that they cannot hide the requested
        // document.
        FiltroTexto = "";
        using (var c = Db.Open())
        {
            string fecha = Db.Scalar<string>(c, "SELECT fecha FROM ventas WHERE id = $i", ("$i", id));
            if (DateTime.TryParse(fecha, out DateTime d))
            {
                // The flag is held only while both dates are assigned and is reset in finally even
                // if a setter throws; the grid is then loaded by the code below.
                _suspenderCarga = true;
                try { Desde = d.Date; Hasta = d.Date; }
                finally { _suspenderCarga = false; }
            }
        }
        // With a folio, the document filter is set to it and no explicit Cargar follows here; with
        // an empty folio, the filter keeps its value and the grid is reloaded directly.
        FiltroDoc = venta.Folio.Length > 0 ? venta.Folio : FiltroDoc;
        if (venta.Folio.Length == 0) Cargar();

        // The lookup runs over Ventas, the visible rows, not over _todas; if the sale is not on
        // the shown page, nothing is selected and no note is opened.
        VentaRow? fila = Ventas.FirstOrDefault(x => x.Id == id);
        if (fila is null) return;
        Seleccionada = fila;

        // La nota se prepara SOLO si su comando puede ejecutarse.
        if (nota == 61
            && PrepararNotaCreditoSiiCommand.CanExecute(null))
            PrepararNotaCreditoSiiCommand.Execute(null);
        else if (nota == 56
            && PrepararNotaDebitoSiiCommand.CanExecute(null))
            PrepararNotaDebitoSiiCommand.Execute(null);
    }

    public bool BuscaEnTodasLasFechas => false;

    // ═════════════════════════════════════════════════════════════════════════
    // PERIODOS RÁPIDOS: "Hoy / Ayer / 7 días / Este mes / Mes anterior / Este año / Todo".
    // Un clic resuelve el rango y recarga; el tecleo manual de fechas sigue intacto.
    // ═════════════════════════════════════════════════════════════════════════

    public ObservableCollection<PeriodoRapido> Periodos { get; } = new(
        new[] { "Hoy", "Ayer", "7 días", "Este mes", "Mes anterior", "Este año", "Todo" }
            .Select(x => new PeriodoRapido { Nombre = x }));

    private void PrepararPeriodos()
    {
        foreach (var p in Periodos)
        {
            string nombre = p.Nombre;
            // Each command captures its own period name, which ElegirPeriodo then resolves through
            // RangoDe.
            p.Elegir = new RelayCommand(() => ElegirPeriodo(nombre));
        }
    }

    /// <summary>
    /// Ranges are inclusive of both ends. "7 días" goes from today minus 6 days to today, seven
    /// days in all. "Mes anterior" runs from the first day of the previous month to the day before
    /// the first of this month, which is the last day of the previous month. "Hoy" and any unknown
    /// name fall through to today alone.
    /// </summary>
    public static (DateTime Desde, DateTime Hasta) RangoDe(string periodo, DateTime hoy)
    {
        var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);
        return periodo switch
        {
            "Ayer" => (hoy.AddDays(-1), hoy.AddDays(-1)),
            "7 días" => (hoy.AddDays(-6), hoy),
            "Este mes" => (inicioMes, hoy),
            "Mes anterior" => (inicioMes.AddMonths(-1), inicioMes.AddDays(-1)),
            "Este año" => (new DateTime(hoy.Year, 1, 1), hoy),
            "Todo" => (new DateTime(2000, 1, 1), hoy),
            _ => (hoy, hoy),
        };
    }

    [RelayCommand]
    private void ElegirPeriodo(string periodo)
    {
        // A null or empty period name is ignored, leaving the dates and the grid unchanged.
        if (string.IsNullOrEmpty(periodo)) return;
        var (desde, hasta) = RangoDe(periodo, DateTime.Today);
        // Both dates are set under the flag, and then one explicit Cargar reloads with the new
        // range.
        _suspenderCarga = true;
        try { Desde = desde; Hasta = hasta; }
        finally { _suspenderCarga = false; }
        Cargar();
    }

    private void ActualizarPeriodoActivo()
    {
        foreach (var p in Periodos)
        {
            var (desde, hasta) = RangoDe(p.Nombre, DateTime.Today);
            // More than one period can be active at the same time. On the first day of a month,
            // "Hoy" and "Este mes" both resolve to today through today, so both are marked active.
            p.Activo = !BuscaEnTodasLasFechas
                && Desde.HasValue && Desde.Value.Date == desde
                && Hasta.HasValue && Hasta.Value.Date == hasta;
        }
    }

    // ── Paginado "Ver más" ──
    public bool HayMas => _mostradas < _todas.Count;

    /// <summary>
    /// With 120 matching rows, 50 shown and a page size of 50, this reads "Ver 50 más (de 70
    /// restantes)"; the Math.Min shortens the last page.
    /// </summary>
    public string TextoMas =>
        $"Ver {Math.Min(PorParteMovil, _todas.Count - _mostradas)} más (de {_todas.Count - _mostradas} restantes)";

    [RelayCommand]
    private void VerMas()
    {
        if (!HayMas) return;
        // The end index is clamped to the list size, so the final page takes only the rows that
        // are left.
        int hasta = Math.Min(_todas.Count, _mostradas + PorParteMovil);
        foreach (var v in _todas.Skip(_mostradas).Take(hasta - _mostradas))
            Ventas.Add(v);
        _mostradas = hasta;
        // HayMas and TextoMas are computed values, so they are notified by hand after _mostradas
        // changes.
        OnPropertyChanged(nameof(HayMas));
        OnPropertyChanged(nameof(TextoMas));
    }

    [RelayCommand]
    private void Limpiar()
    {
        // All filters are reset under the flag, and then a single Cargar runs with the cleared
        // state instead of one reload per property.
        _suspenderCarga = true;
        try
        {
            FiltroDoc = "";
            FiltroCliente = "";
            FiltroTexto = "";
            Desde = DateTime.Today;
            Hasta = DateTime.Today;
            SucursalFiltro = SucursalesFiltro[0];
            TipoFiltroWeb = "(Todos)";
            EstadoFiltroWeb = "(Todos)";
        }
        finally { _suspenderCarga = false; }
        AvisoLista = "";
        Cargar();
    }

    // ── Cabecera de la venta seleccionada ──
    private void CargarCabeceraConsulta(SqliteConnection cn, VentaRow fila)
    {
        // For a FACTURA with a linked client, the RUT and business name come from the current
        // client record; otherwise they come from the values stored on the sale. A missing or
        // empty client address is shown as "-".
        var filas = Db.Query(cn, @"
            SELECT v.*, u.usuario,
                   CASE WHEN v.tipo_documento LIKE 'FACTURA%' AND c.id IS NOT NULL THEN c.rut ELSE v.rut_cliente END AS rut,
                   CASE WHEN v.tipo_documento LIKE 'FACTURA%' AND c.id IS NOT NULL THEN c.razon_social ELSE v.razon_social END AS razon,
                   COALESCE(NULLIF(c.direccion, ''), '-') AS direccion_cli
              FROM ventas v
              LEFT JOIN usuarios u ON u.id = v.usuario_id
              LEFT JOIN clientes c ON c.id = v.id_cliente
             WHERE v.id = $id", ("$id", fila.Id));
        // If the sale no longer exists, the method returns and the header keeps the values from
        // the previous sale.
        if (filas.Count == 0) return;
        var r = filas[0];

        // Annulment is taken from the grid row's Estado rather than from estado_pago, and it
        // blocks every editing and payment action below.
        bool anulado = fila.Estado == "ANULADO";
        DocumentoAnulado = anulado;
        TituloConsulta = "Consulta de Venta — " + fila.Tipo + " N° " + fila.Folio;
        // The stored date is parsed with the invariant culture and reformatted as day-month-year;
        // if it cannot be parsed, the raw text is shown as is.
        string fecha = DateTime.TryParse((string)r["fecha"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime f)
            ? f.ToString("dd-MM-yyyy HH:mm:ss")
            : (string)r["fecha"];
        string usuario = (r["usuario"] as string ?? "").Trim();
        ExtrasConsulta = "(" + fecha + (usuario.Length > 0 ? " · " + usuario : "") + ")";
        FactRut = r["rut"] as string ?? "";
        FactRazon = r["razon"] as string ?? "";
        FactDireccion = (string)r["direccion_cli"];

        // These original values are the baseline that EjecutarGuardarConsulta compares against, so
        // unchanged fields are not written again.
        _camposOriginales = ((string)r["doc_numero"], (string)r["atencion"], (string)r["detalle"]);
        NumDoc = _camposOriginales.Item1;
        NcAtencion = _camposOriginales.Item2;
        NcDetalle = _camposOriginales.Item3;

        _totalCargado = Convert.ToDouble(r["total"]);
        _adeudadoCargado = Convert.ToDouble(r["adeudado"]);
        _estadoPagoCargado = anulado ? "ANULADO" : (string)r["estado_pago"];
        _medioIdCargado = r["medio_pago_id"] as long?;
        TotalVentaTxt = InvComun.N0(_totalCargado);

        // Permission to change the payment state also grants permission to edit the fields, but
        // the reverse does not hold.
        bool permEstado = Session.HasPerm("consv_estado_pago");
        bool permEditar = permEstado || Session.HasPerm("consv_editar");
        bool debe = _estadoPagoCargado == "DEBE";
        // The amount already paid is derived as total minus debt; a total of 10000 with 4000 still
        // owed gives 6000 paid.
        double abonado = _totalCargado - _adeudadoCargado;

        MpPagoHabilitado = !anulado && permEstado && debe;
        // Partial payments are offered only while the sale is in DEBE with a positive balance
        // still owed.
        MpAbonosHabilitado = !anulado && PuedeAbonar && debe && _adeudadoCargado > 0;
        MpDebeHabilitado = !anulado && permEstado;
        CamposEditables = !anulado && permEditar;
        PuedeGuardarConsulta = !anulado && permEditar;
        // Converting to a factura is offered only for a BOLETA that is not annulled, and only to
        // users who may change the payment state.
        VerAFactura = !anulado && permEstado && fila.Tipo.ToUpperInvariant() == "BOLETA";
        VerFacturaPdf = FacturaAdjunta.Tiene(cn, fila.Id);
        NombreFactura = FacturaAdjunta.Nombre(cn, fila.Id);
        // These properties are computed from the state set above, so they are notified by hand
        // after it changes.
        OnPropertyChanged(nameof(PuedeTraerFacturaSii));
        OnPropertyChanged(nameof(PuedeEmitirBoletaSii));
        OnPropertyChanged(nameof(PuedeImprimirBoletaSii));
        OnPropertyChanged(nameof(PuedeImprimirFacturaCarta));
        OnPropertyChanged(nameof(TextoDescargarDte));
        OnPropertyChanged(nameof(PuedeAnularBoletaConNota));
        OnPropertyChanged(nameof(TextoVerDte));
        OnPropertyChanged(nameof(TextoImprimirSii));
        OnPropertyChanged(nameof(AyudaImprimirSii));
        PuedeAdjuntarFactura = !anulado && (permEditar || Session.HasPerm("cobranza_pagar"));

        // For DEBE, anything paid above half a cent marks the sale as ABONOS; a paid amount of
        // 0.001 still shows DEBE. For PAGADO, the medium is resolved from the stored id and name.
        // Any other state shows no button selected.
        MedioElegido = debe
            ? (abonado > 0.005 ? "ABONOS" : "DEBE")
            : _estadoPagoCargado == "PAGADO" ? MedioBoton(_medioIdCargado, fila.Medio) : "";
        // The edit fields were just reset to their originals, so listeners are told that
        // CamposModificados may have changed.
        OnPropertyChanged(nameof(CamposModificados));
    }

    private static string MedioBoton(long? medioId, string nombre)
    {
        // The name is checked before the id. Id 5 or the name ABONOS gives ABONOS, and a name such
        // as "TARJETAS (DEB. CRED.)" gives TARJETAS by prefix. Only when no prefix matches does
        // the fixed id table decide, and anything else gives "".
        string n = (nombre ?? "").ToUpperInvariant();
        if (medioId == 5 || n == "ABONOS") return "ABONOS";
        if (n.StartsWith("EFECTIVO")) return "EFECTIVO";
        if (n.StartsWith("TARJET")) return "TARJETAS";
        if (n.StartsWith("CHEQUE")) return "CHEQUE";
        if (n.StartsWith("TRANSFER")) return "TRANSFERENCIA";
        return medioId switch
        {
            1 => "EFECTIVO",
            2 => "TRANSFERENCIA",
            3 => "TARJETAS",
            4 => "CHEQUE",
            _ => "",
        };
    }

    private static ComboItem? MedioPorForma(string forma)
    {
        string f = (forma ?? "").ToUpperInvariant();
        // Card and transfer forms are cut down to a prefix so that any label variant matches;
        // other forms are used whole. ANULADO or ABONOS map to id 0 and return null.
        string prefijo = f.StartsWith("TARJET") ? "TARJET" : f.StartsWith("TRANSFER") ? "TRANSFER" : f;
        long id = prefijo switch
        {
            "EFECTIVO" => 1,
            "TRANSFER" => 2,
            "TARJET" => 3,
            "CHEQUE" => 4,
            _ => 0,
        };
        if (id == 0) return null;

        using var c = Db.Open();
        // This lookup does not check activado. It takes the lowest-id method whose upper-cased
        // name starts with the prefix, and falls back to the row with the fixed id. If neither
        // exists, it returns null.
        var filas = Db.Query(c,
            "SELECT id, tipo FROM medios_de_pago WHERE UPPER(tipo) LIKE $p || '%' ORDER BY id LIMIT 1",
            ("$p", prefijo));
        if (filas.Count > 0)
            return new ComboItem((long)filas[0]["id"], (string)filas[0]["tipo"]);
        string? tipo = Db.Scalar<string>(c, "SELECT tipo FROM medios_de_pago WHERE id = $id", ("$id", id));
        return tipo == null ? null : new ComboItem(id, tipo);
    }

    [RelayCommand]
    private void ElegirMedio(string medio)
    {
        // A null argument is ignored. Choosing ABONOS also opens the partial-payment dialog
        // straight away.
        if (medio == null) return;
        MedioElegido = medio;
        if (medio == "ABONOS") AbrirAbonos();
    }

    [RelayCommand]
    private void GuardarConsulta()
    {
        if (Seleccionada is null) return;
        long id = Seleccionada.Id;
        // The status is marked as an error up front, so every early-exit message below shows as an
        // error; Recargar clears the flag only on success.
        EstadoEsError = true;
        if (_estadoPagoCargado == "ANULADO")
        {
            Estado = "La venta está ANULADA y no puede modificarse.";
            return;
        }
        // A FACTURA cannot be saved without a document number; blank or whitespace-only input
        // counts as empty.
        if (Seleccionada.Tipo.ToUpperInvariant().StartsWith("FACTURA") && NumDoc.Trim().Length == 0)
        {
            Estado = "El N° de Documento es obligatorio para FACTURA ELECTRÓNICA";
            return;
        }

        // Payment is recorded only when the sale was loaded in DEBE and one of the four concrete
        // media is chosen; choosing ABONOS or DEBE here does not mark the sale paid.
        bool pagar = _estadoPagoCargado == "DEBE"
            && MedioElegido is "EFECTIVO" or "TARJETAS" or "CHEQUE" or "TRANSFERENCIA";

        // Moving a PAGADO sale back to DEBE needs a reason. The save is deferred to the dialog's
        // callback, and nothing is written if the dialog never calls it.
        if (_estadoPagoCargado == "PAGADO" && MedioElegido == "DEBE")
        {
            AbrirMotivoPagadoADebe(1, motivo => EjecutarGuardarConsulta(id, false, true, motivo));
            return;
        }
        EjecutarGuardarConsulta(id, pagar, false, "");
    }

    private void EjecutarGuardarConsulta(long id, bool pagar, bool aDebe, string motivo)
    {
        EstadoEsError = true;
        string? error;
        // The document fields are written only if they differ from the loaded values. The baseline
        // is then updated, so if a later payment step fails, a retry does not write them again.
        if (NumDoc != _camposOriginales.Item1 || NcAtencion != _camposOriginales.Item2 || NcDetalle != _camposOriginales.Item3)
        {
            error = ConsultaVentaService.ActualizarCampos(id, NumDoc, NcAtencion, NcDetalle);
            if (error != null) { Estado = "Error: " + error; return; }
            _camposOriginales = (NumDoc, NcAtencion, NcDetalle);
        }

        // The steps run in order: fields first, then payment. If marking the sale paid fails, the
        // field changes stay saved and the error is shown.
        if (pagar)
        {
            var medio = MedioPorForma(MedioElegido);
            if (medio is null) { Estado = "Medio de pago no válido"; return; }
            error = VentaService.MarcarPagada(id, medio.Id, medio.Nombre);
            if (error != null) { Estado = "Error: " + error; return; }
        }
        else if (aDebe)
        {
            error = VentaService.MarcarDebe(id);
            if (error != null) { Estado = "Error: " + error; return; }
            // The change back to DEBE is audited only after MarcarDebe succeeds, using the total
            // that was loaded with the header.
            AuditarPagadoADebe(id, _totalCargado, motivo, "consulta_ventas", "");
        }
        Recargar(id, "Venta actualizada correctamente", false);
    }

    private void Recargar(long id, string mensaje, bool esError = false)
    {
        Cargar();
        // The sale is looked up in _todas, the full filtered set. If the new filters exclude it,
        // the selection becomes null and the message moves to the list notice.
        var fila = _todas.FirstOrDefault(x => x.Id == id);
        // Seleccionada is reassigned only when the instance differs.
        if (!ReferenceEquals(fila, Seleccionada)) Seleccionada = fila;
        EstadoEsError = esError;
        Estado = mensaje;
        AvisoListaEsError = esError;
        AvisoLista = fila is null ? mensaje : "";
    }

    [RelayCommand]
    private void IrACliente(VentaRow fila)
    {
        // Rows without a linked client, or a null row, do nothing.
        if (fila is null || fila.ClienteId <= 0) return;
        // The client id is left in a static for the client list to pick up, and then navigation
        // switches to it by screen title.
        ClientesViewModel.FichaPendiente = fila.ClienteId;
        _irA?.Invoke("Lista de clientes");
    }

    [ObservableProperty] private string _avanceFactura = "";

    // ═══════════ NOTAS TRIBUTARIAS SII (crédito y débito) ═══════════
    public ObservableCollection<Nota> NotasTributarias { get; } = new();
    [ObservableProperty] private string _notaSiiEmisionId = "";
    [ObservableProperty] private string _estadoNotaSii = "";

    // Servicio técnico asociado a la venta.
    [ObservableProperty] private string _servicioCliente = "";
    [ObservableProperty] private string _servicioCodigo = "";
    [ObservableProperty] private string _servicioNombre = "";
    [ObservableProperty] private string _servicioDetalle = "";
    [ObservableProperty] private string _servicioTotal = "";
    [ObservableProperty] private string _servicioFolio = "";
}
