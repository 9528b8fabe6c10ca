/*
 * Builds a reorder predictor screen. It loads per-client purchase patterns from PredictorService
 * and lets the user narrow them by status, search text and a tri-state product tree, then paints a
 * grouped, sortable table plus KPI counters. Cargar is the only step that refetches data: it
 * rebuilds the product tree, marks every product again, and repaints tree, KPIs and table, while
 * most other filters only repaint from the list held in _datos. A second tab lists clients marked
 * as lost, and two overlays show a client's record with its contact attempts, or a sales document
 * read straight from the database. Saving a record status or logging an attempt reloads the
 * affected lists, so a client can move between the reorder view and the lost list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Predictor de pedidos: por familia y cliente estima cada cuánto compra y cuándo vuelve a pedir.
/// </summary>
public partial class PredictorPedidosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Chilean Spanish culture used for grouped numbers; with "N0" it groups thousands with dots,
    /// so 1234567 prints as "1.234.567".
    /// </summary>
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// No se refresca solo mientras hay un documento, una ficha o un detalle abierto:
    /// le borraría lo que se está viendo.
    /// </summary>
    public bool PuedeRefrescarSolo => !DocAbierto && !FichaAbierta && !DetalleAbierto;

    /// <summary>
    /// Table names exposed through the IEnVivo contract: sales, sale lines, clients and two
    /// predictor tables.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "ventas", "ventas_detalles", "clientes", "predictor_cliente_estado", "predictor_gestiones" };

    [ObservableProperty] private int _pestania;
    /// <summary>
    /// Full reload of both tabs: the predictor data through Cargar and the lost-client list through
    /// CargarPerdidos. The constructor calls it once, after every selection has a default.
    /// </summary>
    public void Refrescar() { Cargar(); CargarPerdidos(); }
    [ObservableProperty] private string _tituloPerdidos = "Clientes perdidos";

    // Filtro de ESTADO (mutuamente excluyente) + KPIs arriba.
    public static string Fmt(double n)
        => "$" + Math.Round(n, MidpointRounding.AwayFromZero).ToString("N0", Clp);
    /// <summary>
    /// Maps the internal status codes to display labels; any other code is returned unchanged, so
    /// an unexpected status still shows as readable text instead of blank.
    /// </summary>
    public static string Etiqueta(string estado)
        => estado switch { "ventana" => "A punto de pedir", "atrasado" => "Atrasado",
                           "riesgo" => "En riesgo", "al_dia" => "Al día",
                           "dormido" => "Dormido", _ => estado };
    /// <summary>"hoy", "ayer", "hace N días".</summary>
    public static string Rel(int d) => d switch { 1 => "ayer", 0 => "hoy", _ => $"hace {d} días" };
    /// <summary>
    /// Relative future wording for a day offset. 0 gives "hoy", 1 gives "en 1 día" and 4 gives "en
    /// 4 días". A negative offset reuses Rel on its absolute value, so -1 gives "venció ayer" and
    /// -3 gives "venció hace 3 días".
    /// </summary>
    public static string RelFut(int d) => d switch { < 0 => "venció " + Rel(-d), 0 => "hoy",
                                                     _ => $"en {d} día{(d == 1 ? "" : "s")}" };
    /// <summary>
    /// These five flags mark which KPI tile looks selected. At most one is true, the one matching
    /// Filtro, and all are false while dormant clients are shown, because that mode replaces the
    /// status filter. They are computed, so NotificarKpi must raise their change events whenever
    /// Filtro or VerDormidos changes.
    /// </summary>
    public bool KpiVentana => Filtro == "ventana" && !VerDormidos;
    public bool KpiAtrasado => Filtro == "atrasado" && !VerDormidos;
    public bool KpiRiesgo => Filtro == "riesgo" && !VerDormidos;
    public bool KpiAlDia => Filtro == "al_dia" && !VerDormidos;
    public bool KpiTodos => Filtro == "todos" && !VerDormidos;
    [ObservableProperty] private string _filtro = "ventana";            // "ventana" | "atrasado" | "riesgo" | "al_dia" | "todos"
    // KPIs: clientes + dinero por estado, sin el filtro de producto
    [ObservableProperty] private string _kVentanaN = "—";
    /// <summary>
    /// Each KPI has an N field for the client count and an M field for the caption under it. Counts
    /// start as a dash and captions start empty until PintarKpis first runs.
    /// </summary>
    [ObservableProperty] private string _kVentanaM = "";
    [ObservableProperty] private string _kAtrasadoN = "—";
    [ObservableProperty] private string _kAtrasadoM = "";
    [ObservableProperty] private string _kRiesgoN = "—";
    [ObservableProperty] private string _kRiesgoM = "";
    [ObservableProperty] private string _kAlDiaN = "—";
    [ObservableProperty] private string _kAlDiaM = "";
    [ObservableProperty] private string _kTodosN = "—";
    [ObservableProperty] private string _kTodosM = "";
    /// <summary>
    /// Label of the dormant toggle, rewritten with the dormant count by PintarKpis, for example
    /// "ver dormidos (7)".
    /// </summary>
    [ObservableProperty] private string _textoDormidos = "ver dormidos (0)";
    // Toggle: mostrar los clientes archivados (estado="dormido"). Ponerlo en true REEMPLAZA
    // el filtro por estado (que sí es exclusivo), no se suma.
    [ObservableProperty] private bool _verDormidos;


    // ComboItem.Id = clave INTERNA (año / tope / recompra / agrupar).
    public List<ComboItem> Anios { get; } = new()
    {
        new ComboItem(1, "Último año"), new ComboItem(2, "Últimos 2 años"),
        new ComboItem(3, "Últimos 3 años"), new ComboItem(5, "Últimos 5 años"),
    };
    /// <summary>
    /// Minimum purchases passed to PredictorService.Panorama; the constructor picks the first item,
    /// so 3 is the default even though 2 is the lower option.
    /// </summary>
    public List<ComboItem> MinimosCompras { get; } = new()
    {
        new ComboItem(3, "Mín. 3 compras"), new ComboItem(2, "Mín. 2 compras"),
        new ComboItem(5, "Mín. 5 compras"),
    };
    /// <summary>
    /// Id is the minimum Veces a product needs to count as a repeat purchase for a client (see
    /// PedirBase). The constructor picks the second item, so the default threshold is 3.
    /// </summary>
    public List<ComboItem> Recompras { get; } = new()
    {
        new ComboItem(2, "2+ veces (todo)"), new ComboItem(3, "3+ veces (recurrente)"),
        new ComboItem(5, "5+ veces (habitual)"),
    };
    /// <summary>
    /// Id is read by Pintar and Exportar: 2 lists clients flat, 0 groups them by line (SubId), and
    /// 1 adds a product level inside each line.
    /// </summary>
    public List<ComboItem> Agrupaciones { get; } = new()
    {
        new ComboItem(0, "Por familia"), new ComboItem(1, "Por familia y producto"),
        new ComboItem(2, "Sin agrupar (por prioridad)"),
    };
    /// <summary>
    /// Branch options from InvComun.Sucursales, which is given the label "Todas las sucursales".
    /// The selected Id goes to Panorama, and a null selection is sent as 0.
    /// </summary>
    public List<ComboItem> Sucursales { get; }
    /// <summary>
    /// The branch picker appears only when the list has three or more entries.
    /// </summary>
    public bool MuestraSucursales => Sucursales.Count > 2;
    /// <summary>
    /// The ComboItem selections are declared null! because the constructor assigns their backing
    /// fields before anything reads them.
    /// </summary>
    [ObservableProperty] private ComboItem _anioSel = null!;
    [ObservableProperty] private ComboItem _minSel = null!;
    [ObservableProperty] private ComboItem _sucursalSel = null!;
    [ObservableProperty] private string _buscar = "";

    [ObservableProperty] private ComboItem _recompraSel = null!;
    [ObservableProperty] private ComboItem _agruparSel = null!;

    /// <summary>
    /// Flat list of tree nodes in display order, rebuilt from scratch by PintarArbol. Depth is
    /// carried by PredNodo.Nivel (0 family, 1 line, 2 product) rather than by nesting.
    /// </summary>
    public ObservableCollection<PredNodo> NodosArbol { get; } = new();
    [ObservableProperty] private bool _arbolAbierto = false;
    [ObservableProperty] private string _selResumen = "todo";
    [ObservableProperty] private string _buscarArbol = "";
    /// <summary>
    /// Mixed table rows: one PredFilaVacia when nothing matches, or PredFilaGrupo headers and
    /// PredFilaCliente rows, plus at most one PredFilaDetalle inserted under an expanded client.
    /// </summary>
    public ObservableCollection<object> Filas { get; } = new();   // filas + filas de detalle
    [ObservableProperty] private bool _detalleAbierto = false;
    [ObservableProperty] private PredFilaDetalle? _detalleSel;
    public string ChevronArbol => ArbolAbierto ? "▾" : "▸";
    [ObservableProperty] private bool _arbolVacio;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    /// <summary>
    /// Client predictions from the last Cargar; every filter, count and export is computed from
    /// this list without calling the service again.
    /// </summary>
    private List<PredCliente> _datos = new();
    // Detalle (lazy, por cliente): cache de los dos hijos. Se limpia al recargar el panorama.
    private readonly Dictionary<long, (List<PredProductoDetalle> Toca, List<PredDocumento> Docs)> _detalleCache = new();
    /// <summary>
    /// Client row whose inline detail is currently inserted in Filas. It is reset whenever Filas is
    /// rebuilt, because the row objects are replaced.
    /// </summary>
    private PredFilaCliente? _expandido;

    private HashSet<long> _selProd = new();
    /// <summary>
    /// Product tree built by ConstruirArbol. Families (CatId) and their lines (SubId) are sorted by
    /// name. Each product carries how many clients repeat-buy it and the highest Veces among those
    /// clients.
    /// </summary>
    private List<(long CatId, string Cat, List<(long SubId, string Sub, List<(long Pid, string Nombre, int Clientes, int MaxVeces)> Productos)> Subs)> _arbol = new();
    /// <summary>
    /// Keys of expanded tree nodes: "c:{catId}" for families and "s:{catId}:{subId}" for lines.
    /// Cargar does not clear them, so open branches stay open after a reload.
    /// </summary>
    private readonly HashSet<string> _abiertos = new();
    /// <summary>
    /// Keys of collapsed table groups: "f:{subId}" for lines and "f:{subId}:{pid}" for product
    /// sub-groups. They are cleared whenever the data, the repeat threshold or the grouping
    /// changes.
    /// </summary>
    private readonly HashSet<string> _gruposCerrados = new();

    // ═══ Encabezados que ordenan ═══
    [ObservableProperty] private string _ordenCol = "";
    /// <summary>
    /// Sort direction for OrdenCol; an empty OrdenCol means the default order by descending Score.
    /// </summary>
    [ObservableProperty] private bool _ordenDesc;

    // ═══ Documentos ═══
    [ObservableProperty] private bool _docAbierto;
    [ObservableProperty] private string _docTitulo = "Documento";
    [ObservableProperty] private string _docTotal = "";
    [ObservableProperty] private string _docDetalle = "";
    /// <summary>
    /// Computed from DocDetalle; OnDocDetalleChanged raises its change event.
    /// </summary>
    public bool HayDocDetalle => DocDetalle.Length > 0;
    public ObservableCollection<PredKv> DocKv { get; } = new();
    public ObservableCollection<PredDocItem> DocItems { get; } = new();
    /// <summary>
    /// Sale id of the open document, kept for the download command. It stays 0 until a document
    /// opens, and while it is 0 DescargarDocumento does nothing.
    /// </summary>
    private long _docVentaId;
    /// <summary>
    /// Folio used when saving the PDF; AbrirDocumento falls back to doc_numero when the folio is
    /// empty.
    /// </summary>
    private string _docFolio = "";
    [ObservableProperty] private bool _docTienePdfSii;
    [ObservableProperty] private string _docTextoDescargar = "Descargar PDF";
    [ObservableProperty] private string _docAviso = "";
    [ObservableProperty] private bool _docAvisoEsError;
    public bool HayDocAviso => DocAviso.Length > 0;

    [RelayCommand]
    private void DescargarDocumento()
    {
        if (_docVentaId <= 0) return;
        // ImpresionFactura returns the saved path, or null plus an optional reason in the second
        // item; a null reason falls back to the generic message below.
        var (ruta, no) = Services.ImpresionFactura.DescargarPdf(_docVentaId, _docFolio);
        DocAvisoEsError = ruta == null;
        DocAviso = ruta != null
            ? "Guardado en " + Services.Carpetas.ParaMostrar(ruta)
            : no ?? "No se pudo descargar el documento.";
        // Only a successful save opens the file with the system's default application.
        if (ruta != null) Services.Plataforma.AbrirEnSistema(ruta);
    }

    [RelayCommand]
    private void CerrarDocumento() => DocAbierto = false;

    /// <summary>Abre el documento de venta de la ficha del cliente: encabezado, líneas y si tiene su
    /// PDF del SII guardado.</summary>
    public void AbrirDocumento(long ventaId)
    {
        // One connection serves the header query, the line query and the FacturaAdjunta check, and
        // it is disposed when the method returns.
        using var cn = Data.Db.Open();
        var filas = Data.Db.Query(cn, @"SELECT tipo_documento, doc_numero, folio, fecha, razon_social, rut_cliente,
                                                neto, iva, total, estado_pago, detalle
                                           FROM ventas WHERE id = $id", ("$id", ventaId));
        // An id with no matching sale leaves the overlay closed and its previous contents
        // untouched.
        if (filas.Count == 0) return;
        var v = filas[0];
        string Txt(string c) => Convert.ToString(v[c]) ?? "";
        // Null columns count as 0, and text values are parsed with the invariant culture, so a
        // stored decimal point is not read under the Chilean comma convention.
        double Num(string c) => v[c] is null ? 0 : Convert.ToDouble(v[c], CultureInfo.InvariantCulture);
        var cl = CultureInfo.GetCultureInfo("es-CL");
        _docVentaId = ventaId;
        // Folio takes priority over doc_numero; with both empty, the title is just the document
        // type.
        _docFolio = Txt("folio").Length > 0 ? Txt("folio") : Txt("doc_numero");
        string tipo = Txt("tipo_documento");
        // For type "FACTURA" and folio "123" the title is "FACTURA N° 123"; an empty type becomes
        // "Documento".
        DocTitulo = (tipo.Length > 0 ? tipo : "Documento") + (_docFolio.Length > 0 ? " N° " + _docFolio : "");
        // Math.Round without a mode rounds midpoints to even, so 2.5 shows as $2 in these document
        // amounts, while Fmt elsewhere rounds midpoints away from zero.
        DocTotal = "$" + Math.Round(Num("total")).ToString("N0", cl);
        // The free-text detail is trimmed, so a whitespace-only value leaves HayDocDetalle false.
        DocDetalle = Txt("detalle").Trim();
        DocKv.Clear();
        DocKv.Add(new PredKv { Clave = "Fecha", Valor = Txt("fecha") });
        DocKv.Add(new PredKv { Clave = "Cliente", Valor = Txt("razon_social") });
        // The RUT row is added only when present; the other rows always appear, even with empty
        // values.
        if (Txt("rut_cliente").Length > 0) DocKv.Add(new PredKv { Clave = "RUT", Valor = Txt("rut_cliente") });
        DocKv.Add(new PredKv { Clave = "Neto", Valor = "$" + Math.Round(Num("neto")).ToString("N0", cl) });
        DocKv.Add(new PredKv { Clave = "IVA", Valor = "$" + Math.Round(Num("iva")).ToString("N0", cl) });
        DocKv.Add(new PredKv { Clave = "Estado", Valor = Txt("estado_pago") });
        DocItems.Clear();
        // Lines come in insertion order (d.id). The name is the line's own description, or the
        // product name when that description is empty or null. The product join is a left join, so
        // lines without a product still show.
        foreach (var r in Data.Db.Query(cn, @"SELECT IFNULL(p.codigo, '') AS codigo,
                                                     COALESCE(NULLIF(d.descripcion, ''), p.nombre, '') AS nombre,
                                                     d.cantidad, d.precio_unitario, d.subtotal
                                                FROM ventas_detalles d
                                                LEFT JOIN productos p ON p.id = d.producto_id
                                               WHERE d.venta_id = $v ORDER BY d.id", ("$v", ventaId)))
        {
            // Quantities keep up to three decimals with Chilean separators, so 1234.5 becomes
            // "1.234,5"; prices and subtotals are rounded to whole pesos.
            DocItems.Add(new PredDocItem
            {
                Codigo = Convert.ToString(r["codigo"]) ?? "",
                Nombre = Convert.ToString(r["nombre"]) ?? "",
                Cant = Convert.ToDouble(r["cantidad"] ?? 0, CultureInfo.InvariantCulture).ToString("#,##0.###", cl),
                Precio = "$" + Math.Round(Convert.ToDouble(r["precio_unitario"] ?? 0, CultureInfo.InvariantCulture)).ToString("N0", cl),
                Subtotal = "$" + Math.Round(Convert.ToDouble(r["subtotal"] ?? 0, CultureInfo.InvariantCulture)).ToString("N0", cl),
            });
        }
        // Whether an SII PDF is stored for this sale, checked on the same connection.
        DocTienePdfSii = Services.FacturaAdjunta.Tiene(cn, ventaId);
        // Boleta documents get their own button caption; the match on the type text ignores case.
        DocTextoDescargar = tipo.Contains("BOLETA", StringComparison.OrdinalIgnoreCase) ? "Descargar boleta" : "Descargar PDF";
        // Clears any message left by a previous download before the overlay opens.
        DocAviso = "";
        DocAvisoEsError = false;
        DocAbierto = true;
    }

    // ═══ Ficha del CLIENTE ═══
    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private string _fichaTitulo = "Cliente";
    [ObservableProperty] private string _fichaTelefono = "", _fichaEmail = "";
    /// <summary>
    /// FichaHayWsp and FichaHayTel both derive from the phone, so both are re-announced when it
    /// changes.
    /// </summary>
    partial void OnFichaTelefonoChanged(string value)
        { OnPropertyChanged(nameof(FichaHayWsp)); OnPropertyChanged(nameof(FichaHayTel)); }
    partial void OnFichaEmailChanged(string value) => OnPropertyChanged(nameof(FichaHayEmail));
    /// <summary>
    /// Selected item from EstadosFicha: Id 0 is active and Id 1 is lost. GuardarEstadoFicha turns
    /// it into "activo" or "perdido".
    /// </summary>
    [ObservableProperty] private ComboItem _fichaEstadoSel = null!;        // EstadosFicha
    [ObservableProperty] private string _fichaMotivo = "";
    [ObservableProperty] private ComboItem _canalSel = null!;
    [ObservableProperty] private ComboItem _resultadoSel = null!;
    [ObservableProperty] private string _gestionNota = "";
    [ObservableProperty] private string _tituloIntentos = "Intentos previos (0)";
    [ObservableProperty] private string _fichaError = "";
    public ObservableCollection<PredKv> FichaKv { get; } = new();
    public ObservableCollection<PredLinea> FichaGestiones { get; } = new();
    public bool FichaSinGestiones => FichaGestiones.Count == 0;

    public List<ComboItem> EstadosFicha { get; } = new()
        { new ComboItem(0, "Activo (aparece en la consulta)"), new ComboItem(1, "Perdido (va a recaptación)") };
    /// <summary>
    /// Item Id is the position in PredictorService.Canales, and RegistrarGestion indexes Canales
    /// back with that Id. The same scheme holds for ResultadosFicha with Resultados.
    /// </summary>
    public List<ComboItem> CanalesFicha { get; } = Services.PredictorService.Canales
        .Select((c, i) => new ComboItem(i, Services.PredictorService.NombreCanal[c])).ToList();
    public List<ComboItem> ResultadosFicha { get; } = Services.PredictorService.Resultados
        .Select((c, i) => new ComboItem(i, Services.PredictorService.NombreResultado[c])).ToList();

    /// <summary>
    /// True only when TelWsp can turn the phone into a WhatsApp number; the call and email flags
    /// only need non-blank text.
    /// </summary>
    public bool FichaHayWsp => Services.PredictorService.TelWsp(FichaTelefono) != null;
    public bool FichaHayTel => FichaTelefono.Trim().Length > 0;
    public bool FichaHayEmail => FichaEmail.Trim().Length > 0;

    /// <summary>
    /// Client whose record overlay is open; set by AbrirFicha and used by the save and log
    /// commands.
    /// </summary>
    private long _fichaClienteId;

    // ═══ Perdidos ═══
    public ObservableCollection<PredPerdidoFila> PerdidosFilas { get; } = new();
    [ObservableProperty] private string _buscarPerdidos = "";
    [ObservableProperty] private string _perdidosVacio = "";
    public bool HayPerdidosVacio => PerdidosVacio.Length > 0;

    /// <summary>
    /// Lost clients from the last CargarPerdidos. The search box filters this list in memory, and
    /// the export always uses the whole list regardless of the search.
    /// </summary>
    private List<PredPerdido> _perdidos = new();

    public PredictorPedidosViewModel()
    {
        // The branch list is built first because the default branch selection below indexes into
        // it.
        Sucursales = InvComun.Sucursales("Todas las sucursales");
        // Defaults go into backing fields rather than properties. That way the change handlers
        // that call Cargar don't fire while other selections are still null, and Refrescar loads
        // once with all of them set.
        _anioSel = Anios[1];
        _minSel = MinimosCompras[0];
        _sucursalSel = Sucursales[0];
        _recompraSel = Recompras[1];
        _agruparSel = Agrupaciones[0];
        _fichaEstadoSel = EstadosFicha[0];
        _canalSel = CanalesFicha[0];
        _resultadoSel = ResultadosFicha[0];
        // Loads both tabs with the defaults: last 2 years, at least 3 purchases, first branch
        // entry, repeat threshold 3, grouped by line.
        Refrescar();
    }

    /// <summary>
    /// Status line under the table; the error flag selects the error styling.
    /// </summary>
    private void Aviso(string t, bool error)
    {
        Estado = t;
        EstadoEsError = error;
    }

    private void NotificarKpi()
    {
        OnPropertyChanged(nameof(KpiVentana));
        OnPropertyChanged(nameof(KpiAtrasado));
        OnPropertyChanged(nameof(KpiRiesgo));
        OnPropertyChanged(nameof(KpiAlDia));
        OnPropertyChanged(nameof(KpiTodos));
    }

    /// <summary>
    /// Refetches predictions for the selected period, minimum purchases and branch, then rebuilds
    /// everything derived from them.
    /// </summary>
    private void Cargar()
    {
        // The detail cache and the expanded row belong to the previous data and period, so they
        // are dropped before reloading.
        _detalleCache.Clear();
        _expandido = null;
        try
        {
            // A service failure leaves an empty list and shows the exception message instead of
            // throwing, so the rest of the repaint still runs.
            _datos = PredictorService.Panorama((int)AnioSel.Id, (int)MinSel.Id, SucursalSel?.Id ?? 0);
            Aviso("", false);
        }
        catch (Exception ex)
        {
            _datos = new();
            Aviso("No se pudo calcular: " + ex.Message, true);
        }
        // Group collapse state is reset because the set of lines may have changed; tree expansion
        // in _abiertos is kept.
        _gruposCerrados.Clear();
        // Order matters here. ConstruirArbol replaces the tree and marks every product, then
        // PintarArbol and Pintar read that selection, while PintarKpis reads only _datos.
        ConstruirArbol();
        PintarArbol();
        PintarKpis();
        Pintar();
    }

    // ═══ Comandos ═══

    [RelayCommand]
    private void Recalcular() => Cargar();

    /// <summary>
    /// Counts and expected amounts per status over all loaded clients, ignoring search text,
    /// product marks and the repeat threshold.
    /// </summary>
    private void PintarKpis()
    {
        List<PredCliente> G(string estado) => _datos.Where(c => c.Estado == estado).ToList();
        double Suma(List<PredCliente> l) => l.Sum(c => c.MontoEsp);
        var ventana = G("ventana");
        var atrasado = G("atrasado");
        var riesgo = G("riesgo");
        var alDia = G("al_dia");
        var dormido = G("dormido");
        KVentanaN = ventana.Count.ToString();
        // Fmt rounds midpoints away from zero and groups with dots, so an expected 1234567.5
        // becomes "$1.234.568 esperados".
        KVentanaM = ventana.Count > 0 ? Fmt(Suma(ventana)) + " esperados" : "";
        KAtrasadoN = atrasado.Count.ToString();
        KAtrasadoM = atrasado.Count > 0 ? Fmt(Suma(atrasado)) + " por rescatar" : "";
        KRiesgoN = riesgo.Count.ToString();
        // The riesgo and al_dia tiles show fixed captions instead of money.
        KRiesgoM = riesgo.Count > 0 ? "llamar antes de perderlos" : "";
        KAlDiaN = alDia.Count.ToString();
        KAlDiaM = "sin acción necesaria";
        KTodosN = (_datos.Count - dormido.Count).ToString();
        KTodosM = dormido.Count > 0 ? $"+ {dormido.Count} dormidos" : "";
        TextoDormidos = $"ver dormidos ({dormido.Count})";
    }

    /// <summary>
    /// Selecting a KPI tile also leaves dormant mode. The explicit repaint is needed because
    /// setting Filtro only notifies the KPI flags, and setting VerDormidos repaints only when its
    /// value actually changes.
    /// </summary>
    [RelayCommand]
    private void ElegirKpi(string filtro)
    {
        Filtro = filtro;
        VerDormidos = false;
        NotificarKpi();
        PintarArbol();
        Pintar();
    }

    /// <summary>
    /// Repeat threshold: a product counts for a client only when the client bought it at least this
    /// many times.
    /// </summary>
    private int MinRecompra() => (int)RecompraSel.Id;

    /// <summary>
    /// Products the client would reorder that meet the repeat threshold, before any tree selection
    /// is applied.
    /// </summary>
    private List<PredProducto> PedirBase(PredCliente c)
    {
        int m = MinRecompra();
        return c.Pedir.Where(p => p.Veces >= m).ToList();
    }

    /// <summary>Familias y líneas en orden alfabético; productos por cantidad de clientes.</summary>
    private void ConstruirArbol()
    {
        // Paso 1: construir el árbol COMPLETO sin filtros
        var todos = new Dictionary<long, (string, Dictionary<long, (string, Dictionary<long, (string, int, int)>)>)>();
        // Each client adds 1 to the client count of each qualifying product and may raise its max
        // Veces. A product bought 4 times by one client and 6 times by another ends with 2 clients
        // and max 6.
        foreach (var c in _datos)
            foreach (var p in PedirBase(c))
            {
                if (!todos.TryGetValue(p.CatId, out var cArb)) todos[p.CatId] = cArb = (p.Cat, new());
                if (!cArb.Item2.TryGetValue(p.SubId, out var sArb)) cArb.Item2[p.SubId] = sArb = (p.Sub, new());
                // A product not yet seen leaves pr at its default, so the first client starts from
                // count 0 and max 0.
                sArb.Item2.TryGetValue(p.Pid, out var pr);
                sArb.Item2[p.Pid] = (p.Nombre, pr.Item2 + 1, Math.Max(pr.Item3, p.Veces));
            }

        // Spanish, case-sensitive comparer for the alphabetical order of families and lines;
        // products are instead sorted by client count, highest first.
        var es = StringComparer.Create(CultureInfo.GetCultureInfo("es"), false);
        // The rebuild ends by marking every product, so any earlier partial selection is lost on
        // each Cargar or repeat threshold change.
        _arbol = todos.OrderBy(k => k.Value.Item1, es)
            .Select(kc => (kc.Key, kc.Value.Item1,
                kc.Value.Item2.OrderBy(k => k.Value.Item1, es)
                .Select(ks => (ks.Key, ks.Value.Item1,
                    ks.Value.Item2.Select(kp => (kp.Key, kp.Value.Item1, kp.Value.Item2, kp.Value.Item3)).OrderByDescending(x => x.Item3).ToList()))
                .ToList())).ToList();

        // Paso 2: MARCAR TODO
        _selProd = _arbol.SelectMany(c => c.Subs).SelectMany(s => s.Productos).Select(p => p.Pid).ToHashSet();
    }

    /// <summary>
    /// Number of product leaves in the tree, counting a product once per line it appears under.
    /// </summary>
    private int TotalProds() => _arbol.Sum(c => c.Subs.Sum(s => s.Productos.Count));

    /// <summary>
    /// The selection counts as "all" when its size equals the leaf count; with an empty tree both
    /// are 0, so that also counts as all.
    /// </summary>
    private bool TodoMarcado() => _selProd.Count == TotalProds();

    private List<PredCliente> ClientesEnVista()
    {
        string q = Buscar.Trim();
        var col = _datos.Where(c => VerDormidos ? c.Estado == "dormido" : Filtro == "todos" ? c.Estado != "dormido" : c.Estado == Filtro);
        // Name and RUT are joined with a space and searched as one string, ignoring case under the
        // current culture, so text spanning the end of the name and the start of the RUT also
        // matches.
        if (q.Length > 0) col = col.Where(c => (c.Cliente + " " + c.Rut).Contains(q, StringComparison.CurrentCultureIgnoreCase));
        return col.ToList();
    }

    /// <summary>Cuántos clientes en vista (después del buscador) traen cada producto.</summary>
    private Dictionary<long, int> ContarEnVista()
    {
        // Per-product counts of in-view clients that repeat-buy it. Product marks are ignored, so
        // unmarked tree nodes still show how many clients they would bring.
        int m = MinRecompra();
        var kpiProd = new Dictionary<long, int>();
        foreach (var c in ClientesEnVista())
            foreach (var p in c.Pedir.Where(p => p.Veces >= m))
                kpiProd[p.Pid] = kpiProd.GetValueOrDefault(p.Pid) + 1;
        return kpiProd;
    }

    /// <summary>
    /// Clients per status that have at least one marked qualifying product, counted over all loaded
    /// data and ignoring status filter and search. Pintar uses it to offer shortcuts when the
    /// current view is empty.
    /// </summary>
    private Dictionary<string, int> DondeEstan()
    {
        int m = MinRecompra();
        var kpiEstado = new Dictionary<string, int>();
        // Computed once, so the per-client test does not recount the tree for every client.
        bool todoEst = TodoMarcado();
        foreach (var c in _datos)
            if (c.Pedir.Any(p => p.Veces >= m && (todoEst || _selProd.Contains(p.Pid))))
                kpiEstado[c.Estado] = kpiEstado.GetValueOrDefault(c.Estado) + 1;
        return kpiEstado;
    }
    /// <summary>Estado de una agrupación: todos sus productos marcados → lleno; ninguno →
    /// vacío; alguno sí y alguno no → mixto (null).</summary>
    private bool? EstadoCk(IReadOnlyCollection<long> pids)
    {
        int n = pids.Count(p => _selProd.Contains(p));
        // An empty group returns false, because n is 0 and the first test requires n > 0.
        if (n == pids.Count && n > 0) return true;
        if (n == 0) return false;
        return null;
    }

    /// <summary>
    /// Pinta el árbol de familias, líneas y productos con su casilla tri-estado y cuántos
    /// clientes en vista traen cada uno. Con texto en el buscador del árbol quedan solo los
    /// productos que calzan (y sus ramas, abiertas).
    /// </summary>
    private void PintarArbol()
    {
        NodosArbol.Clear();
        // With search text, every visible branch is forced open and only matching products are
        // listed.
        string q = BuscarArbol.Trim();
        bool buscando = q.Length > 0;
        // Counts come from the in-view clients, so the numbers follow the status filter and the
        // search box.
        var enVista = ContarEnVista();
        string Cuenta(int n) => n > 0 ? n.ToString() : "";
        foreach (var (catId, cat, subs) in _arbol)
        {
            // Lines with no matching product are dropped, and a family left with no such lines is
            // skipped entirely.
            var subsVisibles = subs
                .Select(s => (s.SubId, s.Sub, Productos: buscando
                    ? s.Productos.Where(p => p.Nombre.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList()
                    : s.Productos))
                .Where(s => s.Productos.Count > 0).ToList();
            if (subsVisibles.Count == 0) continue;
            // The family count and checkbox use all of its products, not just those matching the
            // search. Products with 3 and 2 in-view clients give "5" even if only one matches, and
            // a client counted under two products adds twice.
            var pidsCat = subs.SelectMany(s => s.Productos).Select(p => p.Pid).ToList();
            int nCat = pidsCat.Sum(p => enVista.GetValueOrDefault(p));
            string claveCat = "c:" + catId;
            bool catAbierta = buscando || _abiertos.Contains(claveCat);
            NodosArbol.Add(new PredNodo
            {
                Clave = claveCat, Nombre = cat, Nivel = 0, Pids = pidsCat,
                Cuenta = Cuenta(nCat), CuentaTooltip = $"{nCat} pedidos posibles en la vista",
                Marcado = EstadoCk(pidsCat), Abierto = catAbierta, Atenuado = nCat == 0,
            });
            // Children are emitted only under open nodes; the list is flat, so a collapsed node
            // simply has nothing after it.
            if (!catAbierta) continue;
            foreach (var (subId, sub, productos) in subsVisibles)
            {
                // The line's ids come from the unfiltered line list, so its checkbox and count
                // cover products hidden by the search, and marking the line marks those too.
                var pidsSub = subs.First(s => s.SubId == subId).Productos.Select(p => p.Pid).ToList();
                int nSub = pidsSub.Sum(p => enVista.GetValueOrDefault(p));
                string claveSub = "s:" + catId + ":" + subId;
                bool subAbierta = buscando || _abiertos.Contains(claveSub);
                NodosArbol.Add(new PredNodo
                {
                    Clave = claveSub, Nombre = sub, Nivel = 1, Pids = pidsSub,
                    Cuenta = Cuenta(nSub), CuentaTooltip = $"{nSub} pedidos posibles en la vista",
                    Marcado = EstadoCk(pidsSub), Abierto = subAbierta, Atenuado = nSub == 0,
                });
                if (!subAbierta) continue;
                // Products keep tree order, most clients first.
                foreach (var (pid, nombre, clientes, maxVeces) in productos)
                {
                    int n = enVista.GetValueOrDefault(pid);
                    // The tooltip compares in-view clients with the tree-wide client count, for
                    // example "2 de 9 clientes en la vista". Nodes with no in-view client are
                    // dimmed.
                    NodosArbol.Add(new PredNodo
                    {
                        Clave = "p:" + pid, Nombre = nombre, Nivel = 2, Pids = new List<long> { pid },
                        Cuenta = Cuenta(n), CuentaTooltip = $"{n} de {clientes} clientes en la vista",
                        Recompra = maxVeces > 0 ? "hasta ×" + maxVeces : "",
                        Marcado = _selProd.Contains(pid), Atenuado = n == 0,
                    });
                }
            }
        }
        // True when there is no data or nothing matches the tree search.
        ArbolVacio = NodosArbol.Count == 0;
        int total = TotalProds();
        SelResumen = TodoMarcado() ? "todo" : _selProd.Count == 0 ? "nada" : $"{_selProd.Count} de {total}";
    }

    /// <summary>
    /// Pinta la tabla: los clientes en vista con lo que deberían pedir, agrupados por familia,
    /// por familia y producto o sin agrupar (según «Agrupar»). Sin clientes deja una fila vacía
    /// con atajos a los estados donde sí los hay.
    /// </summary>
    private void Pintar()
    {
        // Rebuilding Filas discards any inline detail row, so the expanded marker goes too.
        _expandido = null;
        Filas.Clear();
        var lista = ListaVisible();
        // Empty view: one placeholder row with shortcuts to the statuses that do have matching
        // clients, in the order atrasado, ventana, riesgo, al_dia, dormido.
        if (lista.Count == 0)
        {
            var atajos = new List<PredAtajo>();
            foreach (var (estado, n) in DondeEstan().OrderBy(k => RangoEstado(k.Key)))
            {
                // The current status is left out because it is the one just found empty; in
                // dormant mode no status is excluded.
                if (!VerDormidos && estado == Filtro) continue;
                atajos.Add(new PredAtajo { Destino = estado, Texto = $"{Etiqueta(estado)} ({n})" });
            }
            // With a partial product selection, a shortcut that marks everything is added; IrA
            // recognises the "__todos_prod" destination.
            if (!TodoMarcado())
                atajos.Add(new PredAtajo { Destino = "__todos_prod", Texto = "Todos los productos" });
            Filas.Add(new PredFilaVacia
            {
                Mensaje = _datos.Count == 0 ? "No hay clientes con compras suficientes en el período."
                    : "Ningún cliente calza con este filtro.",
                Extra = atajos.Count > 0 ? "Hay clientes en:" : "",
                Atajos = atajos,
            });
            return;
        }

        // Flat mode lists every client once, with all of their shown products, in the current
        // sort.
        if (AgruparSel.Id == 2)
        {
            foreach (var c in Ordenados(lista, c => c)) Filas.Add(Fila(c, PedirDe(c)));
            return;
        }

        // Por familia (línea) y, si se pide, también por producto dentro de ella.
        var familias = new Dictionary<long, (string Sub, List<(PredCliente C, List<PredProducto> P)> Clientes)>();
        // A client joins each line that holds any of its shown products, so one client can appear
        // under several lines, each time with only that line's products.
        foreach (var c in lista)
            foreach (var g in PedirDe(c).GroupBy(p => p.SubId))
            {
                if (!familias.TryGetValue(g.Key, out var f)) familias[g.Key] = f = (g.First().Sub, new());
                f.Clientes.Add((c, g.ToList()));
            }
        var es = StringComparer.Create(CultureInfo.GetCultureInfo("es"), false);
        // Lines are sorted by name with the Spanish comparer.
        foreach (var (subId, (sub, clientes)) in familias.OrderBy(k => k.Value.Sub, es))
        {
            string clave = "f:" + subId;
            bool cerrado = _gruposCerrados.Contains(clave);
            // The group meta sums each client's whole expected amount. Two clients expecting
            // 100000 and 50000 show "2 clientes · $150.000" under every line they appear in.
            Filas.Add(new PredFilaGrupo
            {
                Clave = clave, Nombre = sub, Cerrado = cerrado,
                Meta = $"{clientes.Count} cliente{(clientes.Count == 1 ? "" : "s")} · {Fmt(clientes.Sum(x => x.C.MontoEsp))}",
            });
            // A collapsed line shows only its header.
            if (cerrado) continue;
            // Grouping 0 puts clients directly under the line, in the current sort.
            if (AgruparSel.Id == 0)
            {
                foreach (var (c, prods) in Ordenados(clientes, x => x.C)) Filas.Add(Fila(c, prods));
                continue;
            }
            // Grouping 1 lists the line's products by how many clients want them, then by name.
            // Each product header is followed by those clients, each row carrying only that
            // product.
            foreach (var prod in clientes.SelectMany(x => x.P).GroupBy(p => p.Pid)
                         .OrderByDescending(g => g.Count()).ThenBy(g => g.First().Nombre, es))
            {
                // Product group keys extend their line's key, so collapsing is tracked per line
                // and product pair.
                string claveProd = clave + ":" + prod.Key;
                bool prodCerrado = _gruposCerrados.Contains(claveProd);
                var conProd = clientes.Where(x => x.P.Any(p => p.Pid == prod.Key)).ToList();
                Filas.Add(new PredFilaGrupo
                {
                    Clave = claveProd, Nombre = prod.First().Nombre, Nivel2 = true, Cerrado = prodCerrado,
                    Meta = $"{conProd.Count} cliente{(conProd.Count == 1 ? "" : "s")}",
                });
                if (prodCerrado) continue;
                foreach (var (c, prods) in Ordenados(conProd, x => x.C))
                    Filas.Add(Fila(c, prods.Where(p => p.Pid == prod.Key).ToList()));
            }
        }
    }

    /// <summary>
    /// Shows or hides the product tree panel; the chevron text updates through
    /// OnArbolAbiertoChanged.
    /// </summary>
    [RelayCommand]
    private void AlternarArbol() => ArbolAbierto = !ArbolAbierto;

    /// <summary>
    /// Only nodes with children toggle. Remove returning false means the node was closed, so it is
    /// added as open.
    /// </summary>
    public void AlternarNodo(PredNodo nodo)
    {
        if (!nodo.TieneHijos) return;
        if (!_abiertos.Remove(nodo.Clave)) _abiertos.Add(nodo.Clave);
        PintarArbol();
    }

    /// <summary>Marcar/desmarcar una agrupación: todos sus productos a la vez (o quitar).</summary>
    public void MarcarNodo(PredNodo nodo, bool marcar)
    {
        // Marks or unmarks every product id under the node, including products hidden by the tree
        // search. Both tree and table are repainted because the table contents depend on the
        // marks.
        foreach (var pid in nodo.Pids)
            if (marcar) _selProd.Add(pid); else _selProd.Remove(pid);
        PintarArbol();
        Pintar();
    }

    [RelayCommand]
    private void MarcarTodo()
    {
        // Same full selection that ConstruirArbol makes.
        _selProd = _arbol.SelectMany(c => c.Subs).SelectMany(s => s.Productos).Select(p => p.Pid).ToHashSet();
        PintarArbol();
        Pintar();
    }

    [RelayCommand]
    private void Desmarcar()
    {
        // With nothing marked and a non-empty tree, ListaVisible keeps no clients, and the table
        // shows the empty row with a shortcut back to all products.
        _selProd.Clear();
        PintarArbol();
        Pintar();
    }

    /// <summary>Lo que debería pedir un cliente: todos sus productos si está todo marcado,
    /// si no solo los marcados.</summary>
    private List<PredProducto> PedirDe(PredCliente c)
    {
        var pedirs = PedirBase(c);
        // A partial selection narrows the client's qualifying products to the marked ones; a full
        // selection skips the per-product lookup.
        if (!TodoMarcado()) return pedirs.Where(p => _selProd.Contains(p.Pid)).ToList();
        return pedirs;
    }

    /// <summary>Un cliente como fila del espejo.</summary>
    private PredFilaCliente Fila(PredCliente c, List<PredProducto> lista) => new()
    {
        C = c,
        Pedir = lista.Take(3).Select(p => new PredItemPedir { Nombre = p.Nombre, Veces = "×" + p.Veces }).ToList(),
        Mas = lista.Count > 3 ? $"+{lista.Count - 3} más" : "",
        PedirProductos = lista,
        PedirTooltip = string.Join(" · ", lista.Select(p => $"{p.Nombre} ({p.Veces} compras)")),
    };

    /// <summary>Un cliente como fila del Excel.</summary>
    private static List<object?> Fila(PredCliente c, string familia, List<PredProducto> prods) => new()
    {
        familia, c.Cliente, c.Rut, c.Comuna, c.Telefono, Etiqueta(c.Estado), c.Ultima.ToString("dd-MM-yyyy"),
        c.Dias, c.Ciclo, c.Proxima.ToString("dd-MM-yyyy"), c.MontoEsp, c.Confianza, c.Visitas,
        string.Join(" | ", prods.Select(p => $"{p.Nombre} (x{p.Veces})")),
    };

    /// <summary>Los clientes que entran a la tabla: con al menos un producto marcado.</summary>
    private List<PredCliente> ListaVisible()
    {
        // A partial selection drops clients with no marked products; with everything marked, no
        // client is dropped here.
        var col = ClientesEnVista();
        if (!TodoMarcado())
            col = col.Where(c => PedirDe(c).Count > 0).ToList();
        return col;
    }
    // ═══ Tabla con encabezados que ordenan ═══

    /// <summary>Se guarda el estado del orden (columna + sentido): al cambiarlo se
    /// refrescan los encabezados y se repinta la tabla.</summary>
    private void AlCambiarOrden()
    {
        // Every header text depends on OrdenCol and OrdenDesc, so all nine are re-announced before
        // the table is repainted.
        foreach (var p in new[] { nameof(ThCliente), nameof(ThEstado), nameof(ThUltima), nameof(ThCiclo),
                                  nameof(ThProxima), nameof(ThMonto), nameof(ThConfianza), nameof(ThTend), nameof(ThContactar) })
            OnPropertyChanged(p);
        Pintar();
    }

    /// <summary>
    /// Adds an arrow to the sorted column; OrdenCol "monto" with OrdenDesc gives "MONTO ESP. ↓".
    /// </summary>
    private string Th(string col, string titulo)
        => OrdenCol != col ? titulo : titulo + (OrdenDesc ? " ↓" : " ↑");
    public string ThCliente => Th("cliente", "CLIENTE");
    public string ThEstado => Th("estado", "ESTADO");
    public string ThUltima => Th("ultima", "ÚLT. COMPRA");
    public string ThCiclo => Th("ciclo", "CICLO");
    public string ThProxima => Th("proxima", "PRÓX. PEDIDO");
    public string ThMonto => Th("monto", "MONTO ESP.");
    public string ThConfianza => Th("confianza", "CONFIANZA");
    public string ThTend => Th("tend", "TEND.");
    public string ThContactar => Th("contactar", "CONTACTAR");

    [RelayCommand]
    private void OrdenarPor(string col)
    {
        // Clicking the current column flips the direction, and a new column starts ascending. Ties
        // in any column break by descending Score, and with no column, Ordenados sorts by Score
        // alone.
        if (string.IsNullOrEmpty(col)) return;
        // For a new column, the direction is reset through the backing field plus a manual
        // notification. That way AlCambiarOrden runs once, from the OrdenCol change, instead of
        // twice.
        if (OrdenCol == col) OrdenDesc = !OrdenDesc;
        else { _ordenDesc = false; OnPropertyChanged(nameof(OrdenDesc)); OrdenCol = col; }
    }
    /// <summary>Atrasados primero (los que hay que llamar YA), después lo importante.</summary>
    private static int RangoEstado(string estado) => estado switch
    {
        "atrasado" => 0, "ventana" => 1, "riesgo" => 2, "al_dia" => 3, "dormido" => 4, _ => 5,
    };
    /// <summary>Ordena una lista de CLIENTES por la columna actual (desempate: prioridad).</summary>
    private IEnumerable<T> Ordenados<T>(IEnumerable<T> items, Func<T, PredCliente> c, bool yaVieneOrdenado = false) =>
        (OrdenCol switch
        {
            "cliente"   => OrdenDesc ? items.OrderByDescending(x => c(x).Cliente, StringComparer.Create(CultureInfo.GetCultureInfo("es-CL"), true)) : items.OrderBy(x => c(x).Cliente, StringComparer.Create(CultureInfo.GetCultureInfo("es-CL"), true)),
            "estado"    => OrdenDesc ? items.OrderByDescending(x => RangoEstado(c(x).Estado)) : items.OrderBy(x => RangoEstado(c(x).Estado)),
            "ultima"    => OrdenDesc ? items.OrderByDescending(x => c(x).Ultima) : items.OrderBy(x => c(x).Ultima),
            "ciclo"     => OrdenDesc ? items.OrderByDescending(x => c(x).Ciclo) : items.OrderBy(x => c(x).Ciclo),
            "proxima"   => OrdenDesc ? items.OrderByDescending(x => c(x).Proxima) : items.OrderBy(x => c(x).Proxima),
            "monto"     => OrdenDesc ? items.OrderByDescending(x => c(x).MontoEsp) : items.OrderBy(x => c(x).MontoEsp),
            "confianza" => OrdenDesc ? items.OrderByDescending(x => c(x).Confianza == "alta" ? 3 : c(x).Confianza == "media" ? 2 : 1)
                                     : items.OrderBy(x => c(x).Confianza == "alta" ? 3 : c(x).Confianza == "media" ? 2 : 1),
            "tend"      => OrdenDesc ? items.OrderByDescending(x => c(x).Tendencia == "sube" ? 3 : c(x).Tendencia == "estable" ? 2 : 1)
                                     : items.OrderBy(x => c(x).Tendencia == "sube" ? 3 : c(x).Tendencia == "estable" ? 2 : 1),
            "contactar" => OrdenDesc ? items.OrderByDescending(x => c(x).Telefono.Trim().Length > 0 ? 1 : 0)
                                     : items.OrderBy(x => c(x).Telefono.Trim().Length > 0 ? 1 : 0),
            _ => null
        })?.ThenByDescending(x => c(x).Score)
          ?? (yaVieneOrdenado ? items : items.OrderByDescending(x => c(x).Score));

    // ═══ Ficha plegable por cliente ═══

    public void AlternarGrupo(PredFilaGrupo g)
    {
        // Toggles a table group's collapsed key and repaints. The collapse survives filter changes
        // until the data, the repeat threshold or the grouping changes.
        if (!_gruposCerrados.Remove(g.Clave)) _gruposCerrados.Add(g.Clave);
        Pintar();
    }

    /// <summary>Un atajo de la cinta de arriba lleva a su filtro.</summary>
    public void IrA(PredAtajo a)
    {
        // Shortcut targets: "__todos_prod" marks every product, "dormido" switches to dormant
        // mode, and any other value becomes the status filter and leaves dormant mode.
        if (a.Destino == "__todos_prod")
            // "Todos marcado" — equivalente al botón Todos, pero para la tabla.
            _selProd = _arbol.SelectMany(c => c.Subs).SelectMany(s => s.Productos)
                       .Select(p => p.Pid).ToHashSet();
        else if (a.Destino == "dormido")
        {
            // Returns at once because OnVerDormidosChanged already notifies and repaints when the
            // flag changes.
            VerDormidos = true;   // el modo archivado tiene su propio filtro
            return;
        }
        else { Filtro = a.Destino; VerDormidos = false; }
        NotificarKpi();
        PintarArbol();
        Pintar();
    }

    public void AlternarDetalle(PredFilaCliente fila)
    {
        // Only one inline detail is open at a time. Existing detail rows are removed first, and
        // clicking the already expanded row just closes it.
        bool eraEste = ReferenceEquals(_expandido, fila);
        foreach (var d in Filas.OfType<PredFilaDetalle>().ToList())
            Filas.Remove(d);
        _expandido = null;
        if (eraEste) return;
        // The row may no longer be in Filas after a repaint; in that case nothing is inserted.
        int i = Filas.IndexOf(fila);
        if (i < 0) return;
        var det = ConstruirDetalle(fila);
        // A null detail means the service call failed, and Aviso already shows why.
        if (det == null) return;
        Filas.Insert(i + 1, det);
        _expandido = fila;
    }

    public void AbrirDetalle(PredFilaCliente fila)
    {
        // Same detail data, shown in the separate panel instead of inline.
        var det = ConstruirDetalle(fila);
        if (det == null) return;
        DetalleSel = det;
        DetalleAbierto = true;
    }

    [RelayCommand]
    private void CerrarDetalle()
    {
        DetalleAbierto = false;
        DetalleSel = null;
    }

    private PredFilaDetalle? ConstruirDetalle(PredFilaCliente fila)
    {
        long cid = fila.C.ClienteId;
        // Detail is fetched once per client. The cache is cleared by Cargar, which also runs when
        // the period changes, so cached entries follow the current AnioSel.
        if (!_detalleCache.TryGetValue(cid, out var det))
        {
            try { det = PredictorService.DetalleCliente(cid, (int)AnioSel.Id); _detalleCache[cid] = det; }
            catch (Exception ex) { Aviso(ex.Message, true); return null; }
        }
        // Only products flagged LeToca are listed. The title counts all of them, but at most 10
        // rows are built, so 13 due products show "(13)" over 10 rows. Each cycle is rounded away
        // from zero to whole days, so 14.5 shows "15 d".
        var toca = det.Toca.Where(p => p.LeToca).ToList();
        return new PredFilaDetalle
        {
            Padre = fila,
            TituloToca = $"LE TOCARÍA ESTAR PIDIENDO ({toca.Count})",
            Toca = toca.Take(10).Select(p => new PredProductoDetalleFila
            {
                Nombre = p.Nombre,
                Cada = $"{Math.Round(p.Ciclo, MidpointRounding.AwayFromZero):0} d",
                Ultima = $"{p.Ultima:dd-MM-yyyy} ({Rel(p.Dias)})",
                CantTipica = p.CantProm.ToString("0.#", Clp)
            }).ToList(),
            Documentos = det.Docs.Select(d => new PredDocumentoFila
            {
                Id = d.Id,
                Fecha = d.Fecha.ToString("dd-MM-yyyy"),
                Texto = (d.Tipo.Length > 0 ? d.Tipo : "Documento") + " " + (d.Numero.Length > 0 ? "N° " + d.Numero : "#" + d.Id),
                Total = Fmt(d.Total)
            }).ToList(),
        };
    }

    public void WhatsApp(string tel)
    {
        // TelWsp returns null for numbers it cannot use, and then nothing opens.
        string? d = PredictorService.TelWsp(tel);
        if (d != null) Services.Plataforma.AbrirEnSistema("https://wa.me/" + d);
    }
    public void Llamar(string tel)
    {
        // Keeps only digits and '+', so "(2) 345-67" dials "234567"; an empty result opens
        // nothing.
        var d = new string((tel ?? "").Where(ch => char.IsDigit(ch) || ch == '+').ToArray());
        if (d.Length > 0) Services.Plataforma.AbrirEnSistema("tel:" + d);
    }
    public void Correo(string email)
    {
        // Blank addresses are ignored; other addresses are trimmed into a mailto link.
        if (!string.IsNullOrWhiteSpace(email))
            Services.Plataforma.AbrirEnSistema("mailto:" + email.Trim());
    }

    [RelayCommand]
    private void FichaWhatsApp() => WhatsApp(FichaTelefono);
    [RelayCommand]
    private void FichaLlamar() => Llamar(FichaTelefono);
    [RelayCommand]
    private void FichaCorreo() => Correo(FichaEmail);

    /// <summary>Exportar a Excel la lista visible con lo que debería pedir cada cliente,
    /// agrupada por línea salvo «Sin agrupar».</summary>
    [RelayCommand]
    private void Exportar()
    {
        // Exports the same clients the table shows, with their shown products, but not in the
        // table's column order.
        var lista = ListaVisible();
        var filas = new List<IReadOnlyList<object?>>();
        // Grouped modes write one row per client and line, with all of that client's products in
        // the line. Lines are not sorted by name here, while clients inside a line go by
        // descending Score.
        if (AgruparSel.Id != 2)
        {
            var grupos = new Dictionary<long, (string, Dictionary<long, (PredCliente, List<PredProducto>)>)>();
            foreach (var c in lista)
                foreach (var p in PedirDe(c))
                {
                    if (!grupos.TryGetValue(p.SubId, out var g)) grupos[p.SubId] = g = (p.Sub, new());
                    if (!g.Item2.TryGetValue(c.ClienteId, out var ent)) g.Item2[c.ClienteId] = ent = (c, new());
                    ent.Item2.Add(p);
                }
            foreach (var g in grupos.Values)
                foreach (var ent in g.Item2.Values.OrderByDescending(x => x.Item1.Score))
                    filas.Add(Fila(ent.Item1, g.Item1, ent.Item2));
        }
        else
            foreach (var c in lista) filas.Add(Fila(c, "", PedirDe(c)));
        // The fourteen headers match the fourteen values built by the Excel Fila overload.
        var (ok, msg) = InvComun.Exportar("predictor2", "Predictor",
            new[] { "Familia", "Cliente", "RUT", "Comuna", "Teléfono", "Estado", "Última compra", "Días",
                    "Ciclo (d)", "Próximo pedido", "Monto esperado", "Confianza", "Compras", "Debería pedir" }, filas);
        // The result message goes to the status line, styled as an error when the export failed.
        Aviso(msg, !ok);
    }

    [RelayCommand]
    private void ExportarPerdidos()
    {
        // One row per lost client from the full list, ignoring the search box. A missing
        // last-purchase date or day count exports as empty text.
        var filas = _perdidos.Select(c => (IReadOnlyList<object?>)new List<object?>
        {
            c.RazonSocial, c.Rut, c.Comuna, c.Contacto, c.Telefono, c.Email,
            c.Ultima?.ToString("dd-MM-yyyy") ?? "",
            c.Dias?.ToString() ?? "", c.Visitas, c.Total, c.Motivo,
            string.Join(" | ", c.Productos.Select(p => $"{p.Item1} ({p.Item2}x)")),
            string.Join(" | ", c.Gestiones.Select(g => g.Fecha + " " + (PredictorService.NombreResultado.GetValueOrDefault(g.Resultado, g.Resultado)))),
        }).ToList();
        // The thirteen headers match the thirteen values per row.
        var (ok, msg) = InvComun.Exportar("clientes_perdidos", "Clientes perdidos",
            new[] { "Cliente", "RUT", "Comuna", "Contacto", "Teléfono", "Email", "Última compra",
                    "Días", "Compras", "Total histórico", "Motivo", "Qué compraba", "Intentos" }, filas);
        Aviso(msg, !ok);
    }

    private void CargarPerdidos()
    {
        try { _perdidos = PredictorService.Perdidos(); }
        catch (Exception ex) { _perdidos = new(); PerdidosVacio = ex.Message; }
        // The tab title shows the count only when there are lost clients.
        TituloPerdidos = _perdidos.Count > 0 ? $"Clientes perdidos ({_perdidos.Count})" : "Clientes perdidos";
        PintarPerdidos();
    }

    private void PintarPerdidos()
    {
        string q = BuscarPerdidos.Trim();
        // Search matches name and RUT joined with a space, ignoring case.
        var lista = q.Length == 0 ? _perdidos
            : _perdidos.Where(c => (c.RazonSocial + " " + c.Rut).Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        PerdidosFilas.Clear();
        if (lista.Count == 0)
        {
            // The empty state tells a search with no hits apart from having no lost clients at
            // all.
            PerdidosVacio = _perdidos.Count > 0 ? "Ningún cliente calza con la búsqueda."
                : "Aún no marcas clientes como perdidos. Usa el botón de ficha junto al nombre en «Por pedir».";
            return;
        }
        PerdidosVacio = "";
        foreach (var c in lista)
        {
            // With a last purchase, the text is the date plus relative days, where null days count
            // as 0 and read "hoy".
            string ult = c.Ultima.HasValue ? $"{c.Ultima:dd-MM-yyyy} ({Rel(c.Dias ?? 0)})" : "sin compras";
            var productos = c.Productos
                .Select(p => new PredLinea { Izq = p.Item1, Der = $"{p.Item2}× · {Fmt(p.Item3)}" })
                .ToList();
            // Meta joins RUT, optional comuna, contact and reason with " · ", skipping empty
            // parts.
            string meta = c.Rut + (c.Comuna.Length > 0 ? " · " + c.Comuna : "")
                + (c.Contacto.Length > 0 ? " · " + c.Contacto : "")
                + $" · última compra {ult} · {c.Visitas} compras · {Fmt(c.Total)} histórico"
                + (c.Motivo.Length > 0 ? " · " + c.Motivo : "");
            // Only the first five attempts are shown; an attempt without a note shows its channel
            // name instead.
            PerdidosFilas.Add(new PredPerdidoFila
            {
                P = c,
                Meta = meta,
                Productos = productos,
                Gestiones = c.Gestiones.Take(5).Select(g => new PredLinea
                {
                    Izq = g.Fecha,
                    ResClave = g.Resultado,
                    Res = PredictorService.NombreResultado.GetValueOrDefault(g.Resultado, g.Resultado),
                    Der = g.Nota.Length > 0 ? g.Nota : PredictorService.NombreCanal.GetValueOrDefault(g.Canal, ""),
                }).ToList(),
            });
        }
    }

    public void AbrirFicha(long cid)
    {
        // Remembers the client for the save and log commands and clears any earlier error.
        _fichaClienteId = cid;
        FichaError = "";
        // S returns empty text when the client row is missing or a column is not a string. The
        // title then falls back to "Cliente" and empty fields show "—".
        var (cli, estado, motivo, gestiones) = PredictorService.Ficha(cid);
        string S(string col) => cli?.GetValueOrDefault(col) as string ?? "";
        FichaTitulo = S("razon_social").Length > 0 ? S("razon_social") : "Cliente";
        FichaTelefono = S("telefono");
        FichaEmail = S("email");
        FichaKv.Clear();
        FichaKv.Add(new() { Clave = "RUT", Valor = S("rut") is { Length: > 0 } r ? r : "—" });
        FichaKv.Add(new() { Clave = "Contacto", Valor = S("contacto") is { Length: > 0 } t ? t : "—" });
        FichaKv.Add(new() { Clave = "Teléfono", Valor = S("telefono") is { Length: > 0 } tf ? tf : "—" });
        FichaKv.Add(new() { Clave = "Email", Valor = S("email") is { Length: > 0 } e ? e : "—" });
        FichaKv.Add(new() { Clave = "Dirección", Valor = (S("direccion") is { Length: > 0 } d ? d : "—") + (S("comuna").Length > 0 ? " · " + S("comuna") : "") });
        // Any stored status other than "perdido" selects Activo.
        FichaEstadoSel = estado == "perdido" ? EstadosFicha[1] : EstadosFicha[0];
        FichaMotivo = motivo;
        // Channel, result and note are reset so a new attempt starts from the defaults.
        CanalSel = CanalesFicha[0];
        ResultadoSel = ResultadosFicha[0];
        GestionNota = "";
        FichaGestiones.Clear();
        foreach (var g in gestiones)
            FichaGestiones.Add(new PredLinea
            {
                Izq = g.Fecha + "   " + PredictorService.NombreCanal.GetValueOrDefault(g.Canal, g.Canal),
                ResClave = g.Resultado,
                Res = PredictorService.NombreResultado.GetValueOrDefault(g.Resultado, g.Resultado),
                Der = g.Nota + (g.Usuario.Length > 0 ? " · " + g.Usuario : ""),
            });
        TituloIntentos = $"INTENTOS PREVIOS ({gestiones.Count})";
        // FichaSinGestiones is computed from the collection, so its change is raised by hand after
        // the refill.
        OnPropertyChanged(nameof(FichaSinGestiones));
        FichaAbierta = true;
    }

    [RelayCommand]
    private void CerrarFicha() => FichaAbierta = false;

    /// <summary>Guardar el estado de la ficha: un cliente Perdido NO entra a la lista
    /// de llamar (va a recaptación).</summary>
    [RelayCommand]
    private void GuardarEstadoFicha()
    {
        // Id 1 means lost. The service returns an error text, or null on success.
        string? err = PredictorService.GuardarEstado(_fichaClienteId,
            FichaEstadoSel?.Id == 1 ? "perdido" : "activo", FichaMotivo);
        // On error the overlay stays open and shows the message.
        if (err != null) { FichaError = err; return; }
        FichaAbierta = false;
        // Both lists reload so the client leaves the reorder view and appears among the lost ones,
        // or the reverse.
        Cargar();       // fuera o adentro de la lista de llamar
        CargarPerdidos();
    }

    /// <summary>Registrar la gestión de llamada/visita (qué se habló, qué dijo).</summary>
    [RelayCommand]
    private void RegistrarGestion()
    {
        // Combo Ids are positions in Canales and Resultados, so they index straight back into
        // those arrays; a null selection uses the first entry.
        var (err, cambio) = PredictorService.GuardarGestion(_fichaClienteId,
            PredictorService.Canales[(int)(CanalSel?.Id ?? 0)],
            PredictorService.Resultados[(int)(ResultadoSel?.Id ?? 0)],
            GestionNota);
        if (err != null) { FichaError = err; return; }
        // Reopening the record reloads its attempts, resets the input fields and keeps the overlay
        // open.
        AbrirFicha(_fichaClienteId);   // recargar las gestiones visibles en el mismo panel
        CargarPerdidos();              // un "intento" a un cliente ya perdido lo actualiza sin reordenar
        if (cambio) Cargar();          // le salió compra volviendo: puede salir de la lista ya
    }

    /// <summary>
    /// A filter change only notifies the KPI flags; repainting is left to the callers.
    /// </summary>
    partial void OnFiltroChanged(string value) => NotificarKpi();
    /// <summary>
    /// The search box repaints tree counts and table but does not refetch.
    /// </summary>
    partial void OnBuscarChanged(string value) { PintarArbol(); Pintar(); }
    /// <summary>
    /// Period, minimum purchases and branch are arguments to Panorama, so changing any of them
    /// refetches through Cargar.
    /// </summary>
    partial void OnAnioSelChanged(ComboItem value) => Cargar();
    partial void OnMinSelChanged(ComboItem value) => Cargar();
    partial void OnSucursalSelChanged(ComboItem value) => Cargar();
    /// <summary>
    /// Dormant mode changes which clients are in view, so tree counts and table are repainted.
    /// </summary>
    partial void OnVerDormidosChanged(bool value) { NotificarKpi(); PintarArbol(); Pintar(); }
    /// <summary>
    /// The repeat threshold changes which products qualify, so the tree is rebuilt, which marks
    /// every product again, before repainting. KPIs are not recomputed because they ignore the
    /// threshold.
    /// </summary>
    partial void OnRecompraSelChanged(ComboItem value)
    {
        _gruposCerrados.Clear();
        ConstruirArbol();
        PintarArbol();
        Pintar();
    }
    /// <summary>
    /// A grouping change resets collapse state, because group keys differ between modes.
    /// </summary>
    partial void OnAgruparSelChanged(ComboItem value) { _gruposCerrados.Clear(); Pintar(); }
    partial void OnArbolAbiertoChanged(bool value) => OnPropertyChanged(nameof(ChevronArbol));
    partial void OnBuscarArbolChanged(string value) => PintarArbol();
    partial void OnBuscarPerdidosChanged(string value) => PintarPerdidos();
    partial void OnPerdidosVacioChanged(string value) => OnPropertyChanged(nameof(HayPerdidosVacio));
    partial void OnDocDetalleChanged(string value) => OnPropertyChanged(nameof(HayDocDetalle));
    /// <summary>
    /// Sort changes repaint through AlCambiarOrden.
    /// </summary>
    partial void OnOrdenColChanged(string value) => AlCambiarOrden();
    partial void OnOrdenDescChanged(bool value) => AlCambiarOrden();
    partial void OnDocAvisoChanged(string value) => OnPropertyChanged(nameof(HayDocAviso));
}
