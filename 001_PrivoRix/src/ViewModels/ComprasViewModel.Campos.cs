/*
 * Holds the state of the purchases screen: the draft purchase and its header fields, the history
 * filters with their money totals, the document-scan fields, the purchase-invoice listing, and the
 * Mercado Libre and SII lists. The constructor links every change in Lineas to the displayed
 * totals and then calls Refrescar. Refrescar first runs any pending entry task once, then reloads
 * suppliers, history and invoices from SQLite. Lines are added by exact product code, by the only
 * search result, by the selected result, or as free text. Adding the same product again raises its
 * quantity instead of adding a second line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ComprasViewModel : ViewModelBase, IRefrescable
{
    // ============ la compra ============
    public ObservableCollection<LineaCompraVM> Lineas { get; } = new();
    public ObservableCollection<ResultadoBusqueda> Resultados { get; } = new();
    public ObservableCollection<CompraRow> Historial { get; } = new();
    public ObservableCollection<LineaCompraDetalle> DetalleCompra { get; } = new();
    /// <summary>
    /// Replaced as a whole list rather than changed in place, so Refrescar raises the change
    /// notification for it by hand.
    /// </summary>
    public List<ProveedorItem> Proveedores { get; private set; } = new();
    /// <summary>
    /// This and the next two collections are seeded once from the CompraService lists when the view
    /// model is built.
    /// </summary>
    public ObservableCollection<string> TiposDoc { get; } = new(CompraService.TiposDoc);
    public ObservableCollection<string> Pagos { get; } = new(CompraService.Pagos);
    public ObservableCollection<string> MediosPago { get; } = new(CompraService.MediosPago);

    [ObservableProperty] private DateTime? _fecha = DateTime.Today;
    [ObservableProperty] private string _rutProveedor = "";
    [ObservableProperty] private string _razonProveedor = "";
    [ObservableProperty] private string _tipoDocSel = "Factura";
    [ObservableProperty] private string _folio = "";
    [ObservableProperty] private string _pagoSel = "PAGADO";
    [ObservableProperty] private string _medioSel = "TRANSFERENCIA";
    [ObservableProperty] private string _nota = "";
    [ObservableProperty] private string _extras = "0";
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private string _libreDescripcion = "";
    [ObservableProperty] private string _estado = "";
    /// <summary>
    /// The history range starts on the first day of the current month and ends today.
    /// </summary>
    [ObservableProperty] private DateTime? _histDesde = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _histHasta = DateTime.Today;
    [ObservableProperty] private string _histEstado = "TODOS";
    [ObservableProperty] private string _histMedio = "TODOS";
    [ObservableProperty] private string _histProveedor = "";
    [ObservableProperty] private string _histResumen = "";
    [ObservableProperty] private string _histStatTotal = "$0";
    [ObservableProperty] private string _histStatPagado = "$0";
    [ObservableProperty] private string _histStatDebe = "$0";
    [ObservableProperty] private string _detFolio = "";
    [ObservableProperty] private string _detPago = "PAGADO";
    [ObservableProperty] private string _detMedio = "EFECTIVO";
    [ObservableProperty] private string _detNota = "";
    [ObservableProperty] private string _detEstado = "";
    [ObservableProperty] private string _addBuscar = "";
    [ObservableProperty] private string _addCantidad = "1";
    [ObservableProperty] private string _addNeto = "";

    public ObservableCollection<string> HistEstados { get; } = new(new[] { "TODOS", "PAGADO", "DEBE", "ANULADO" });
    /// <summary>
    /// Compared against UPPER(TRIM(medio_pago)), so stored values with other casing or padding
    /// still match.
    /// </summary>
    public ObservableCollection<string> HistMedios { get; } = new(new[] { "TODOS", "EFECTIVO", "TRANSFERENCIA", "TARJETA", "CHEQUE" });

    // ============ escaneo de documentos ============
    [ObservableProperty] private string _escEstado = "";
    [ObservableProperty] private string _escArchivo = "";
    [ObservableProperty] private string _escPeso = "";
    [ObservableProperty] private string _escModelo = "";
    [ObservableProperty] private string _escConfianza = "";
    [ObservableProperty] private string _escCola = "";
    public string[] EscTipos { get; } = { "Factura", "Factura exenta", "Boleta", "Nota de crédito", "Nota de débito", "Guía de despacho", "Otro" };
    public string[] EscPagos { get; } = { "PAGADO", "DEBE" };
    [ObservableProperty] private string _escTipo = "Factura";
    [ObservableProperty] private string _escFolio = "";
    [ObservableProperty] private DateTime? _escFecha = DateTime.Today;
    [ObservableProperty] private string _escRut = "";
    [ObservableProperty] private string _escRazon = "";
    [ObservableProperty] private string _escGiro = "";
    [ObservableProperty] private string _escNeto = "";
    [ObservableProperty] private string _escExento = "";
    [ObservableProperty] private string _escIva = "";
    [ObservableProperty] private string _escTotal = "";
    [ObservableProperty] private string _escPago = "PAGADO";
    [ObservableProperty] private string _escTipoGasto = "";
    [ObservableProperty] private string _escNotas = "";
    public ObservableCollection<EscLineaVM> EscLineas { get; } = new();
    public ObservableCollection<string> EscAvisos { get; } = new();

    [ObservableProperty] private string _escGuardadaTexto = "";
    private readonly Queue<string> _escPendientes = new();
    private string _escRuta = "";

    public ObservableCollection<DetalleFacturaItem> FdLineas { get; } = new();
    [ObservableProperty] private string _fdRefTexto = "";
    [ObservableProperty] private string _fdNeto = "";
    [ObservableProperty] private string _fdIva = "";
    [ObservableProperty] private string _fdExtras = "";
    [ObservableProperty] private string _fdTotal = "";
    [ObservableProperty] private string _fdRazon = "";
    [ObservableProperty] private string _fdEstado = "";
    [ObservableProperty] private string _fdVisadoTexto = "";
    [ObservableProperty] private string _fdTipoGasto = "";
    [ObservableProperty] private string _fdDocTexto = "";

    [ObservableProperty] private string _mlApareoCodigo = "";
    [ObservableProperty] private string _mlApareoEstado = "";


    // ============ Importar factura desde PDF ============
    public ObservableCollection<string> ImportErrores { get; } = new();
    public ObservableCollection<string> ImportAdvertencias { get; } = new();
    public ObservableCollection<string> ImportInfo { get; } = new();

    // ============ Facturas de compra (listado y abonos) ============
    public ObservableCollection<FacturaCompraItem> Facturas { get; } = new();
    public List<string> FacTiposDoc { get; } = new[] { "Todos" }.Concat(FacturaCompraService.TiposFiltro).ToList();
    public List<string> FacEstadosPago { get; } = new() { "(Sin Filtro)", "DEBE", "PAGADO", "ANULADO", "FALTA DETALLE" };
    /// <summary>
    /// The first entry of this list and of FacMedios is a placeholder label, not a real payment
    /// state or medium.
    /// </summary>
    public List<string> FacAcciones { get; } = new() { "-- PAGO --", "DEBE", "PAGADO", "ABONO", "ANULADO" };
    public List<string> FacMedios { get; } = new[] { "-- MEDIO --" }.Concat(FacturaCompraService.Medios).ToList();
    public ObservableCollection<AbonoFacturaItem> AbonoFilas { get; } = new();

    [ObservableProperty] private DateTime? _facDesde = DateTime.Today;
    [ObservableProperty] private DateTime? _facHasta = DateTime.Today;
    [ObservableProperty] private string _facTipoDoc = "Todos";
    [ObservableProperty] private string _facPago = "(Sin Filtro)";
    [ObservableProperty] private string _facBuscar = "";
    [ObservableProperty] private string _facVacio = "No se han aplicado filtros => No hay datos";
    [ObservableProperty] private string _abonoError = "";
    [ObservableProperty] private string _facAccion = "-- PAGO --";
    [ObservableProperty] private string _facMedio = "-- MEDIO --";
    [ObservableProperty] private string _totNeto = "";
    [ObservableProperty] private string _totIva = "";
    [ObservableProperty] private string _totExtras = "";
    [ObservableProperty] private string _totTotal = "";
    [ObservableProperty] private string _totCreditos = "";
    [ObservableProperty] private string _totAdeudado = "";
    [ObservableProperty] private string _facEstado = "";

    // ============ Facturas recibidas por Mercado Libre ============
    [ObservableProperty] private DateTime? _mlDesde = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime? _mlHasta = DateTime.Today;
    [ObservableProperty] private string _mlEstado = "";
    [ObservableProperty] private string _mlVacio = "Elige un rango de fechas y pulsa «Buscar».";
    public ObservableCollection<OrdenMlItem> MlOrdenes { get; } = new();
    private readonly List<OrdenMlItem> _mlTodas = new();
    public List<ComboItemTexto> MlFiltros { get; } = new()
    {
        new("traer", "Por traer a Gescom"), new("todos", "Todas"),
        new("estan", "Ya están en Gescom"), new("vendedor", "Sin factura legible"),
    };

    // ============ Documentos SII (registro de compras) ============
    public List<ComboItemTexto> SiiFiltros { get; } = new()
    {
        new("todos", "Todos"), new("faltan", "Faltan en Gescom"),
        new("estan", "Ya están en Gescom"),
    };
    public ObservableCollection<DocSiiItem> SiiVisibles { get; } = new();
    private readonly List<DocSiiItem> _siiDocs = new();
    private readonly HashSet<string> _siiRcvMeses = new();
    private string _siiEmpresa = "";
    [ObservableProperty] private string _siiEstado = "";
    [ObservableProperty] private string _siiTotales = "";
    [ObservableProperty] private string _siiBotonImportar = "Importar seleccionados";

    /// <summary>
    /// irA is optional and only stored. The handler runs for every add, remove or reset of Lineas.
    /// </summary>
    public ComprasViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        Lineas.CollectionChanged += (s, e) =>
        {
            // NewItems is null for removals and resets, so only additions get a property
            // subscription.
            if (e.NewItems != null)
            {
                foreach (LineaCompraVM linea in e.NewItems)
                {
                    // Lets edits inside a line, such as quantity or price, refresh the totals and
                    // not only adding or removing lines.
                    linea.PropertyChanged += (_, _) => RecalcularTotales();
                }
            }
            // Runs after every collection change, including removals and Clear, so the totals
            // never show a stale sum.
            RecalcularTotales();
        };
        Refrescar();
    }

    /// <summary>
    /// A one-shot handoff of file paths set before the screen is refreshed; AtenderEncargo reads it
    /// and then sets it back to null.
    /// </summary>
    public static IReadOnlyList<string>? ArchivosAlEntrar { get; set; }

    /// <summary>
    /// Copies the task and its files into locals and clears both before posting. A later Refrescar
    /// therefore finds nothing to do, and each task runs at most once. The work is queued on the UI
    /// thread instead of running inline.
    /// </summary>
    private void AtenderEncargo()
    {
        if (EncargoAlEntrar.Length == 0) { return; }
        string encargo = EncargoAlEntrar;
        IReadOnlyList<string>? archivos = ArchivosAlEntrar;
        EncargoAlEntrar = "";
        ArchivosAlEntrar = null;
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // Each recognised task returns right after it finishes, so at most one branch
                // runs. An "escanear" task with no files does nothing.
                if (encargo == "sii") { await AbrirSii(); return; }
                if (encargo == "ml") { await AbrirMercadoLibreCommand.ExecuteAsync(null); return; }
                if (encargo == "escanear" && archivos != null && archivos.Count > 0)
                {
                    await EscanearArchivos(archivos);
                    return;
                }
                // For example "ver:42" gives Substring(4) = "42" and opens invoice 42. A
                // non-numeric suffix is silently ignored.
                if (encargo.StartsWith("ver:", StringComparison.Ordinal)
                    && long.TryParse(encargo.Substring(4), out long id))
                {
                    VerFactura(id);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here because an exception inside a posted async lambda would
                // otherwise escape to the dispatcher.
                Bitacora.Escribir("Compras.Encargo", ex);
            }
        });
    }

    public void Refrescar()
    {
        AtenderEncargo();
        // The connection here is used only for the supplier list. CargarHistorial opens its own
        // connection.
        using (SqliteConnection cn = Db.Open())
        {
            // The casts require rut and razon_social to be non-null text.
            Proveedores = Db.Query(cn, "SELECT rut, razon_social FROM proveedores ORDER BY razon_social")
                .Select(r => new ProveedorItem { Rut = (string)r["rut"], RazonSocial = (string)r["razon_social"] })
                .ToList();
            OnPropertyChanged(nameof(Proveedores));
            CargarHistorial();
            CargarFacturas();
        }
    }

    private void CargarHistorial()
    {
        // The flag is true only while the history reloads, and the finally block clears it even if
        // the query throws.
        _cargandoFiltros = true;
        try
        {
            using SqliteConnection cn = Db.Open();
            Historial.Clear();
            // A null date falls back to today. The yyyy-MM-dd form matches what date(fecha)
            // returns, and BETWEEN includes both ends.
            string desde = (HistDesde ?? DateTime.Today).ToString("yyyy-MM-dd");
            string hasta = (HistHasta ?? DateTime.Today).ToString("yyyy-MM-dd");
            double total = 0, pagado = 0, debe = 0;
            foreach (Dictionary<string, object> r in Db.Query(cn, @"
                SELECT id, fecha, razon_social_prov, rut_proveedor, tipo_doc, folio, total, pago,
                       medio_pago, adeudado, monto_neto, iva, nota
                  FROM compras_factura
                 WHERE date(fecha) BETWEEN $d AND $h
                   AND ($e = 'TODOS' OR pago = $e)
                   AND ($m = 'TODOS' OR UPPER(TRIM(medio_pago)) = $m)
                   AND ($p = '' OR razon_social_prov LIKE '%' || $p || '%'
                              OR rut_proveedor LIKE '%' || $p || '%')
                 ORDER BY fecha DESC, id DESC LIMIT 300",
                ("$d", desde), ("$h", hasta), ("$e", HistEstado), ("$m", HistMedio),
                ("$p", HistProveedor.Trim())))
            {
                Historial.Add(FilaHistorial(r));
                // Example: a DEBE row with total 100000 and adeudado 40000 adds 100000 to total,
                // 40000 to debe and 60000 to pagado. A PAGADO row adds its full total to pagado.
                // An ANULADO row adds to nothing. Any other state counts only in total.
                string pago = (string)r["pago"];
                double monto = Convert.ToDouble(r["total"]);
                if (pago != "ANULADO") { total += monto; }
                if (pago == "PAGADO") { pagado += monto; }
                if (pago == "DEBE")
                {
                    double adeudado = Convert.ToDouble(r["adeudado"]);
                    debe += adeudado;
                    pagado += monto - adeudado;
                }
            }
            // The count is of loaded rows, so it stops at 300 when more purchases match.
            HistResumen = $"{Historial.Count} compra(s)";
            HistStatTotal = Plata(total);
            HistStatPagado = Plata(pagado);
            HistStatDebe = Plata(debe);
        }
        finally
        {
            _cargandoFiltros = false;
        }
    }

    /// <summary>
    /// Turns one query row into display strings. Money is formatted through Plata. A fecha that
    /// does not parse is shown as stored.
    /// </summary>
    internal static CompraRow FilaHistorial(Dictionary<string, object> r)
    {
        return new CompraRow
        {
            Id = (long)r["id"],
            Rut = (string)r["rut_proveedor"],
            Nota = (string)r["nota"],
            Neto = Plata(Convert.ToDouble(r["monto_neto"])),
            Iva = Plata(Convert.ToDouble(r["iva"])),
            Adeudado = Plata(Convert.ToDouble(r["adeudado"])),
            Fecha = DateTime.TryParse((string)r["fecha"], out DateTime f) ? f.ToString("dd-MM-yyyy") : (string)r["fecha"],
            Proveedor = (string)r["razon_social_prov"],
            TipoDoc = (string)r["tipo_doc"],
            Folio = (string)r["folio"],
            Total = Plata(Convert.ToDouble(r["total"])),
            Pago = (string)r["pago"],
            Medio = (string)r["medio_pago"],
        };
    }

    /// <summary>
    /// Keeps the current detail message and its error flag and puts them back afterwards, so
    /// reloading and reselecting do not wipe them.
    /// </summary>
    private void Reseleccionar(long id)
    {
        string estado = DetEstado;
        bool esError = DetEstadoEsError;
        CargarHistorial();
        // Clearing first makes the next assignment count as a change even when it would compare
        // equal to the old selection.
        CompraSel = null;
        // Falls back to a direct lookup when the purchase is outside the filtered, 300-row
        // history.
        CompraSel = Historial.FirstOrDefault(c => c.Id == id) ?? CompraRowPorId(id);
        CargarFacturas();
        DetEstado = estado;
        DetEstadoEsError = esError;
    }

    /// <summary>
    /// Rounds to a whole amount and adds group separators using the Clp format, e.g. 1234.6 becomes
    /// "$" plus "1235" grouped. Math.Round uses banker's rounding by default, so 2.5 gives 2.
    /// </summary>
    private static string Plata(double m) => "$" + Math.Round(m).ToString("N0", Clp);

    /// <summary>
    /// The rate from config_empresa is used as a multiplier, e.g. 0.19 × a subtotal of 10000 =
    /// 1900. It runs one query per product line on a single connection.
    /// </summary>
    private double CalcularIva()
    {
        using SqliteConnection cn = Db.Open();
        double tasa = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
        double iva = 0;
        foreach (LineaCompraVM l in Lineas)
        {
            // Free lines have no ProductoId, so they are always taxed.
            bool exento = l.ProductoId.HasValue
                && Db.Scalar<long>(cn, "SELECT iva_exento FROM productos WHERE id = $p", ("$p", l.ProductoId)) == 1;
            if (!exento) { iva += l.Subtotal * tasa; }
        }
        return Math.Round(iva, 2);
    }

    /// <summary>
    /// Only raises notifications. The three text properties work out their values when they are
    /// read.
    /// </summary>
    private void RecalcularTotales()
    {
        OnPropertyChanged(nameof(NetoTexto));
        OnPropertyChanged(nameof(IvaTexto));
        OnPropertyChanged(nameof(TotalTexto));
    }

    /// <summary>
    /// The order of checks matters. An exact code match on an active product comes first, then the
    /// only search result, then the selected result. If none applies, an error message is shown,
    /// with wording that depends on whether the device is a phone.
    /// </summary>
    public void AgregarPorTexto()
    {
        string texto = Buscar.Trim();
        if (texto.Length == 0) { return; }
        using SqliteConnection cn = Db.Open();
        List<Dictionary<string, object>> filas = Db.Query(cn, @"SELECT id, codigo, nombre, costo FROM productos
                                  WHERE codigo = $c AND activo = 1", ("$c", texto));
        if (filas.Count > 0)
        {
            Dictionary<string, object> p = filas[0];
            AgregarProducto((long)p["id"], (string)p["codigo"], (string)p["nombre"], Convert.ToDouble(p["costo"]));
            Buscar = "";
            return;
        }
        // AgregarResultado clears Buscar itself, so each success path leaves the search box empty.
        if (Resultados.Count == 1) { AgregarResultado(Resultados[0]); return; }
        if (ResultadoSel != null) { AgregarResultado(ResultadoSel); return; }
        EstadoEsError = true;
        Estado = Resultados.Count == 0
            ? "Sin coincidencias para \"" + texto + "\"."
            : Plataforma.EsTelefono ? "Toca un producto de la lista." : "Elige un producto de la lista (doble clic).";
    }

    public void AgregarResultado(ResultadoBusqueda r)
    {
        AgregarProducto(r.Id, r.Codigo, r.Nombre, r.Precio);
        Buscar = "";
    }

    /// <summary>
    /// ProductoId is compared as long?, so free lines (null) never merge with a product. A repeated
    /// product keeps its existing unit price and gets one more unit. A new line takes costo as its
    /// net unit price.
    /// </summary>
    private void AgregarProducto(long id, string codigo, string nombre, double costo)
    {
        LineaCompraVM? existente = Lineas.FirstOrDefault(l => l.ProductoId == id);
        if (existente != null)
        {
            existente.Cantidad += 1;
        }
        else
        {
            Lineas.Add(new LineaCompraVM { ProductoId = id, Codigo = codigo, Descripcion = nombre, NetoUnitario = costo });
        }
        Estado = "";
    }

    [RelayCommand]
    private async Task NuevoProveedor()
    {
        // A cancelled or failed creation returns here before anything changes.
        if (await Plataforma.CrearProveedor() is not ProveedorItem creado) { return; }
        Refrescar();
        // && binds tighter than ||. A product matches on RUT only when the new RUT is non-empty;
        // otherwise, or as well, it matches on the exact company name.
        ProveedorSel = Proveedores.FirstOrDefault(p =>
            creado.Rut.Length > 0 && p.Rut == creado.Rut || p.RazonSocial == creado.RazonSocial);
        RutProveedor = creado.Rut;
        RazonProveedor = creado.RazonSocial;
        EstadoEsError = false;
        Estado = "Proveedor \"" + creado.RazonSocial + "\" creado y seleccionado.";
    }

    [RelayCommand]
    private void AgregarLibre()
    {
        // A description of only spaces counts as empty and is rejected.
        if (LibreDescripcion.Trim().Length == 0)
        {
            EstadoEsError = true;
            Estado = "Escribe la descripción de la línea libre.";
            return;
        }
        // Without a ProductoId this line is always taxed in CalcularIva and is never merged with
        // another line.
        Lineas.Add(new LineaCompraVM { ProductoId = null, Descripcion = LibreDescripcion.Trim() });
        LibreDescripcion = "";
        Estado = "";
    }

    [RelayCommand]
    private void Quitar(LineaCompraVM? l)
    {
        // A null argument is ignored. The collection handler recalculates the totals after the
        // removal.
        if (l != null) { Lineas.Remove(l); }
    }
}
