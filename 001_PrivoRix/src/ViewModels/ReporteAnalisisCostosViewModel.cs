/*
 * Builds a cost-analysis report from purchase invoices. It aggregates invoice detail rows per
 * supplier, product and month. It turns them into month KPIs, a supplier/product matrix with
 * twelve monthly columns, and bar charts with a summary panel. The constructor loads the VAT rate,
 * saved preferences and the supplier list, then renders both views. After that, property-change
 * hooks re-render and persist choices only once `_listo` is set. Evolution rows in `_evol` are
 * filtered by the favorite-supplier list and shared by the matrix, the chart and the product
 * search, whose suggestions point at rows by index into `_evol`. Amounts stay net internally, and
 * `ConIva` adds VAT only when a value is formatted for display.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ReporteAnalisisCostosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// The two invoice tables supply every amount, and config_empresa supplies the VAT rate read by
    /// LeerTasaIva.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "compras_factura", "compras_factura_detalle", "config_empresa" };

    /// <summary>
    /// Both arrays are indexed by month minus one; MesesAbr also serves as the chart's twelve
    /// category labels, matching the twelve values of each series.
    /// </summary>
    public static readonly string[] MesesNombres = { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };
    public static readonly string[] MesesAbr = { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

    /// <summary>
    /// DibujarSerie always uses the first color; DibujarVarias cycles through them by index modulo
    /// the length, so an eighth series reuses the first color.
    /// </summary>
    private static readonly string[] ColoresChart = { "#36A2EB", "#FF6384", "#FF9F40", "#FFCD56", "#4BC0C0", "#9966FF", "#C9CBCF" };

    /// <summary>
    /// Favorites and open groups are stored as JSON string lists; mode is "total" or "unit", VAT is
    /// "1" or "0", the selection is a row Clave and the supplier filter is raw text.
    /// </summary>
    private const string PrefFavoritos = "costos_watchlist";
    private const string PrefModo = "costos_modo";
    private const string PrefIva = "costos_iva";
    private const string PrefGrupos = "costos_grupos_abiertos";
    private const string PrefSeleccion = "costos_producto_sel";
    private const string PrefFiltroProv = "costos_filtro_proveedores";

    /// <summary>
    /// Set only in the constructor and only with permission; until then the change hooks skip
    /// rendering and saving, so loading saved state does not write preferences back or render
    /// twice.
    /// </summary>
    private readonly bool _listo;
    /// <summary>
    /// Stamped at the end of the constructor; Refrescar ignores calls arriving less than two
    /// seconds later.
    /// </summary>
    private DateTime _abiertaEn;

    [ObservableProperty] private int _pestania;

    public bool TienePermiso => Session.HasPerm("fac_consultar");
    public bool SinPermiso => !TienePermiso;

    // ---------- Repintado en vivo ----------

    /// <summary>Se repinta en vivo mientras NO hay panel flotando (filtros de proveedor o
    /// sugerencias de producto abiertos).</summary>
    public bool PuedeRefrescarSolo => !FiltrosAbierto && !SugerenciasAbiertas;

    /// <summary>
    /// Re-reads the VAT rate and supplier list and redraws everything except saved preferences; if
    /// the supplier query fails, the previous list is kept.
    /// </summary>
    public void Refrescar()
    {
        // Example: constructed at 10:00:00.0 and refreshed at 10:00:01.5 gives 1.5 < 2, so nothing
        // happens.
        if (!TienePermiso || (DateTime.Now - _abiertaEn).TotalSeconds < 2) return;   // recién ensamblado
        TasaIva = LeerTasaIva();
        try { _proveedoresTodos = ProveedoresTodos(); } catch { /* sigue lo que había */ }
        PintarProveedores();
        RenderMes();
        RenderEvol();
    }

    // ---------- IVA ----------

    /// <summary>Incluir IVA: los valores se muestran +IVA (la BD guarda neto).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IvaSinIncluir))]
    private bool _ivaIncluido;
    public bool IvaSinIncluir => !IvaIncluido;
    /// <summary>
    /// The rate is rounded to one decimal percent: 0.19 × 1000 = 190, rounded and divided by 10
    /// gives 19, shown as "IVA 19%".
    /// </summary>
    public string IvaBadge => "IVA " + (Math.Round(TasaIva * 1000.0) / 10.0).ToString("0.#", InvComun.Cl) + "%";

    /// <summary>Tasa de IVA de la empresa (config_empresa.iva), default 19%.</summary>
    public double TasaIva { get; private set; } = 0.19;

    /// <summary>
    /// Example with rate 0.19: 1000 becomes 1190 when included and stays 1000 otherwise. It is
    /// applied at every formatting point, so toggling needs a re-render, not a re-query.
    /// </summary>
    private double ConIva(double v) => IvaIncluido ? v * (1 + TasaIva) : v;

    // ---------- Estado ----------

    [ObservableProperty] private string _error = "";
    /// <summary>
    /// Supplier names in insertion order; an empty list means `_evol`, and so the matrix, stays
    /// empty.
    /// </summary>
    private List<string> _favoritos = new();
    /// <summary>
    /// Holds group slugs produced by Slug, which mark which supplier rows are expanded in the
    /// matrix.
    /// </summary>
    private HashSet<string> _gruposAbiertos = new(StringComparer.Ordinal);
    /// <summary>
    /// Clave of the chosen product row; null means RenderEvol falls back to drawing the first row
    /// without remembering it.
    /// </summary>
    private string? _claveSeleccionada;

    // KPI
    public List<ComboItem> Meses { get; } = new();
    public List<ComboItem> Anios { get; } = new();

    [ObservableProperty] private ComboItem? _mesSel;
    [ObservableProperty] private ComboItem? _anioSel;
    [ObservableProperty] private string _kpiCostoMes = "—";
    [ObservableProperty] private string _kpiVariacion = "—";
    [ObservableProperty] private bool _kpiVariacionAlza;
    [ObservableProperty] private bool _kpiVariacionBaja;
    [ObservableProperty] private string _kpiAlzaNombre = "—";
    [ObservableProperty] private string _kpiAlzaPct = "";
    [ObservableProperty] private string _kpiBajaNombre = "—";
    [ObservableProperty] private string _kpiBajaPct = "";
    public ObservableCollection<CostoTopItem> TopAlzas { get; } = new();
    public ObservableCollection<CostoTopItem> TopBajas { get; } = new();

    // Pestaña 1
    [ObservableProperty] private ComboItem? _anioEvolSel;
    [ObservableProperty] private bool _modoSubtotal;      // false = unit. promedio, true = subtotal
    [ObservableProperty] private IReadOnlyList<CostoMatrizFila> _filasMatriz = Array.Empty<CostoMatrizFila>();
    [ObservableProperty] private CostoMatrizFila? _filaMatrizSel;
    /// <summary>
    /// Rows of the chosen year limited to favorite suppliers; suggestion and selection indices
    /// point into this list, so rebuilding it requires ReiniciarBuscador.
    /// </summary>
    private List<CostoEvolFila> _evol = new();
    /// <summary>
    /// True while ConstruirMatriz assigns rows and selection, so OnFilaMatrizSelChanged does not
    /// persist or redraw the restored selection.
    /// </summary>
    private bool _pintandoMatriz;
    [ObservableProperty] private Grafico? _grafico;
    [ObservableProperty] private string _mensajeMatriz = "";
    [ObservableProperty] private string _leyendaSerie = "";
    [ObservableProperty] private bool _resumenVisible;
    [ObservableProperty] private string _resumenProveedor = "";
    [ObservableProperty] private string _resumenValor = "";
    [ObservableProperty] private string _resumenVariacion = "";
    [ObservableProperty] private bool _resumenAlza;
    [ObservableProperty] private bool _resumenBaja;
    [ObservableProperty] private string _resumenVolatilidad = "";

    // Pestaña 2
    [ObservableProperty] private string _busquedaProducto = "";
    [ObservableProperty] private bool _sugerenciasAbiertas;
    public ObservableCollection<CostoSugerencia> Sugerencias { get; } = new();
    /// <summary>
    /// Indices into `_evol` of the ticked suggestions; they survive new search text but not a
    /// rebuild of `_evol`.
    /// </summary>
    private readonly HashSet<int> _seleccionados = new();
    /// <summary>
    /// -1 means no highlighted suggestion; MoverCursor moves it and Buscar resets it.
    /// </summary>
    private int _cursor = -1;
    /// <summary>
    /// Lets QuitarSeleccion clear the search box without OnBusquedaProductoChanged launching a new
    /// search.
    /// </summary>
    private bool _silenciarBusqueda;

    // ---------- Filtros de proveedores (panel lateral) ----------

    [ObservableProperty] private bool _filtrosAbierto;
    [ObservableProperty] private string _busquedaProveedor = "";
    [ObservableProperty] private IReadOnlyList<CostoProveedorItem> _proveedoresFiltro = Array.Empty<CostoProveedorItem>();
    /// <summary>
    /// Every supplier with a non-deleted invoice, independent of the selected year; the side panel
    /// filters this list.
    /// </summary>
    private List<string> _proveedoresTodos = new();

    // ---------- Constructor: carga TODO ----------

    public ReporteAnalisisCostosViewModel()
    {
        var hoy = DateTime.Today;
        for (int i = 1; i <= 12; i++) Meses.Add(new ComboItem(i, MesesNombres[i - 1]));
        // Years run from four years back to one ahead: in 2025 that is 2021 to 2026, so the
        // current year is always present for First below.
        for (int a = hoy.Year - 4; a <= hoy.Year + 1; a++) Anios.Add(new ComboItem(a, a.ToString()));
        // Fields are assigned directly, so the generated change hooks do not run here.
        _mesSel = Meses[hoy.Month - 1];
        _anioSel = Anios.First(x => x.Id == hoy.Year);
        _anioEvolSel = _anioSel;

        // Without permission nothing is queried and `_listo` stays false, so later selection
        // changes never render.
        if (TienePermiso)
        {
            TasaIva = LeerTasaIva();
            // Runs before `_listo` is set, so the property setters inside it trigger no saving or
            // rendering.
            CargarEstadoGuardado();
            // Set before the first render so that any change made afterwards re-renders.
            _listo = true;
            // A failed supplier query leaves the filter panel empty but still renders the report.
            try { _proveedoresTodos = ProveedoresTodos(); } catch { /* sin proveedores: filtros vacíos */ }
            RenderMes();
            RenderEvol();
        }
        _abiertaEn = DateTime.Now;
    }

    /// <summary>
    /// Restores preferences; an empty saved selection becomes null, and only the exact strings
    /// "total" and "1" switch on subtotal mode and VAT.
    /// </summary>
    private void CargarEstadoGuardado()
    {
        _favoritos = LeerLista(PrefFavoritos);
        _gruposAbiertos = new HashSet<string>(LeerLista(PrefGrupos), StringComparer.Ordinal);
        var sel = Prefs.GetTexto(PrefSeleccion);
        _claveSeleccionada = sel.Length > 0 ? sel : null;
        ModoSubtotal = Prefs.GetTexto(PrefModo) == "total";
        IvaIncluido = Prefs.GetTexto(PrefIva) == "1";
        BusquedaProveedor = Prefs.GetTexto(PrefFiltroProv);
        // The button text depends on `_favoritos`, which raises no notifications itself.
        OnPropertyChanged(nameof(TextoBotonFiltros));
    }

    private static List<string> LeerLista(string clave)
    {
        // A missing key reads as "[]"; malformed JSON or a JSON null both yield an empty list.
        try { return JsonSerializer.Deserialize<List<string>>(Prefs.GetTexto(clave, "[]")) ?? new List<string>(); }
        catch { return new List<string>(); }
    }
    private static void GuardarLista(string clave, IEnumerable<string> valores)
    {
        // Snapshots the values into a list so a HashSet serializes as a plain JSON array; write
        // failures are ignored.
        try { Prefs.SetTexto(clave, JsonSerializer.Serialize(valores.ToList())); } catch { /* best-effort */ }
    }

    // ---------- Cambios de propiedades ----------

    partial void OnIvaIncluidoChanged(bool value)
    {
        // Both views are re-rendered because every displayed amount passes through ConIva.
        if (!_listo) return;
        Prefs.SetTexto(PrefIva, value ? "1" : "0");
        RenderMes();
        RenderEvol();
    }

    partial void OnMesSelChanged(ComboItem? value)
    {
        if (_listo) RenderMes();
    }

    partial void OnAnioSelChanged(ComboItem? value)
    {
        if (_listo) RenderMes();
    }

    partial void OnAnioEvolSelChanged(ComboItem? value)
    {
        if (_listo) RenderEvol();
    }

    partial void OnModoSubtotalChanged(bool value)
    {
        if (!_listo) return;
        Prefs.SetTexto(PrefModo, value ? "total" : "unit");
        RenderEvol();
    }

    partial void OnFilaMatrizSelChanged(CostoMatrizFila? value)
    {
        // Group rows and cleared selections are ignored; expanding and collapsing goes through
        // AlternarGrupo instead.
        if (_pintandoMatriz || value is null) return;
        if (value.EsGrupo || value.Fila is null) return;
        _claveSeleccionada = value.Fila.Clave;
        Prefs.SetTexto(PrefSeleccion, _claveSeleccionada);
        DibujarSerie(value.Fila);
    }

    partial void OnBusquedaProductoChanged(string value)
    {
        // This hook is not gated by `_listo`; only `_silenciarBusqueda` suppresses it.
        if (!_silenciarBusqueda) Buscar(value);
    }

    partial void OnBusquedaProveedorChanged(string value)
    {
        if (!_listo) return;
        Prefs.SetTexto(PrefFiltroProv, value ?? "");
        PintarProveedores();
    }

    // ---------- KPI ----------

    [RelayCommand] private void ActualizarMes() => RenderMes();

    /// <summary>
    /// Fills the KPI cards for the chosen month against the month before; on a query failure it
    /// sets Error and leaves the previous KPI values in place.
    /// </summary>
    private void RenderMes()
    {
        Error = "";
        CostosMesDatos d;
        // A null combo selection falls back to today's month or year.
        try { d = DatosMes((int)(MesSel?.Id ?? DateTime.Today.Month), (int)(AnioSel?.Id ?? DateTime.Today.Year)); }
        catch (Exception e) { Error = "No fue posible cargar el mes seleccionado. " + e.Message; return; }

        KpiCostoMes = "$ " + Dinero(ConIva(d.TotalMes));
        // Zero change counts as a rise, so a flat month shows "▲" with 0.0%.
        if (d.VarGlobal is { } v) { KpiVariacion = (v >= 0 ? "▲ " : "▼ ") + Pct(v); KpiVariacionAlza = v >= 0; KpiVariacionBaja = v < 0; }
        else { KpiVariacion = "—"; KpiVariacionAlza = KpiVariacionBaja = false; }

        // Suppliers with null VarPct (no purchases the previous month) or exactly zero change
        // appear in neither list; rises sort largest first, drops most negative first.
        var alza = d.Proveedores.Where(p => p.VarPct is > 0).OrderByDescending(p => p.VarPct).ToList();
        var baja = d.Proveedores.Where(p => p.VarPct is < 0).OrderBy(p => p.VarPct).ToList();
        KpiAlzaNombre = alza.Count > 0 ? alza[0].Proveedor : "—";
        // The non-null assertion holds because the filter kept only positive VarPct values.
        KpiAlzaPct    = alza.Count > 0 ? "(" + Pct(alza[0].VarPct!.Value) + ")" : "";
        KpiBajaNombre = baja.Count > 0 ? baja[0].Proveedor : "—";
        KpiBajaPct    = baja.Count > 0 ? "(" + Pct(baja[0].VarPct!.Value) + ")" : "";
        TopAlzas.Clear();
        // Only the top ten rises and top ten drops are listed.
        foreach (var p in alza.Take(10)) TopAlzas.Add(Top(p));
        TopBajas.Clear();
        foreach (var p in baja.Take(10)) TopBajas.Add(Top(p));
    }

    /// <summary>
    /// Only called with entries from the rise or drop lists, whose VarPct is never null.
    /// </summary>
    private CostoTopItem Top(CostoProveedorMes p) => new()
    {
        Proveedor = p.Proveedor, PctTexto = "(" + Pct(p.VarPct!.Value) + ")", TotalTexto = "$ " + Dinero(ConIva(p.TotalMes)),
    };

    // ---------- Pestaña 1: evolución ----------

    [RelayCommand] private void ActualizarEvol() => RenderEvol();

    /// <summary>
    /// Reloads the chosen year, filters by favorites, rebuilds the matrix and chart, and resets the
    /// search, because suggestion indices refer to the old `_evol`.
    /// </summary>
    private void RenderEvol()
    {
        Error = "";
        List<CostoEvolFila> filas;
        try { filas = DatosEvolucion((int)(AnioEvolSel?.Id ?? DateTime.Today.Year)); }
        catch (Exception e) { Error = "No fue posible cargar la evolución anual. " + e.Message; return; }

        // Vacío = ningún proveedor -> la matriz queda limpia con su mensaje.
        _evol = _favoritos.Count > 0 ? filas.Where(r => _favoritos.Contains(r.Proveedor)).ToList() : new();
        // Runs before the chart step, so the matrix selection is restored from
        // `_claveSeleccionada` first.
        ConstruirMatriz();

        // Repinta el gráfico del producto seleccionado con los datos recién calculados.
        if (_claveSeleccionada is not null)
        {
            // When the saved product is missing from the filtered rows, the chart and summary are
            // cleared but the key is kept, so it reappears if that supplier or year returns.
            var fila = _evol.FirstOrDefault(r => r.Clave == _claveSeleccionada);
            if (fila is not null) DibujarSerie(fila);
            else { Grafico = null; LeyendaSerie = ""; ResumenVisible = false; }
        }
        if (_evol.Count == 0) { Grafico = null; LeyendaSerie = ""; }
        ReiniciarBuscador();
        // Draws the first row without storing its Clave, so the fallback repeats on the next
        // render.
        if (_claveSeleccionada is null && _evol.Count > 0) DibujarSerie(_evol[0]);
    }

    /// <summary>
    /// Runs of characters outside a-z and 0-9 become "_": "Ferretería Sur" becomes
    /// "grp_ferreter_a_sur".
    /// </summary>
    private static string Slug(string proveedor) => "grp_" + Regex.Replace(proveedor, @"[^a-z0-9]+", "_", RegexOptions.IgnoreCase).ToLowerInvariant();

    /// <summary>Proveedores → productos con 12 columnas mensuales. En la fila de grupo, modo subtotal
    /// suma los subtotales; modo unitario muestra el costo unitario ponderado por cantidad de los
    /// productos con compra ese mes.</summary>
    private void ConstruirMatriz()
    {
        // Culture-aware ordering that ignores case and accents, so accented and plain names sort
        // together.
        var cmp = StringComparer.Create(InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        var filas = new List<CostoMatrizFila>();
        CostoMatrizFila? vivaSel = null;
        foreach (var gProv in _evol.GroupBy(r => r.Proveedor).OrderBy(g => g.Key, cmp))
        {
            var meses = new double?[12];
            if (ModoSubtotal)
            {
                // Subtotal mode sums product subtotals per month; a month with no purchases sums
                // to 0, which Dinero renders as an empty cell.
                for (int m = 0; m < 12; m++) meses[m] = gProv.Sum(r => r.MensualTotal[m]);
            }
            else
            {
                for (int m = 0; m < 12; m++)
                {
                    double totProd = 0, suma = 0;   // total comprado / cantidad total de los productos con compra ese mes
                    foreach (var r in gProv)
                    {
                        // Dividing a subtotal by its unit cost recovers the quantity, so the group
                        // value is total spend over total quantity. Example: 1000 at 10 each (100
                        // units) and 2000 at 40 each (50 units) give 3000 / 150 = 20.
                        if (r.Mensual[m] is { } u && u > 0 && r.MensualTotal[m] > 0) { totProd += r.MensualTotal[m]; suma += r.MensualTotal[m] / u; }
                    }
                    // Null when no product of the supplier has both a positive unit cost and
                    // subtotal that month.
                    meses[m] = suma > 0 ? totProd / suma : null;
                }
            }
            string slug = Slug(gProv.Key);
            bool abierto = _gruposAbiertos.Contains(slug);
            // Group row: it has no source row and keeps its full name for display beside a
            // truncated one.
            filas.Add(Fila(true, abierto, slug, gProv.Key, TruncMid(gProv.Key, 24, 14), null, meses));
            if (abierto)
            {
                // Product rows are emitted only under expanded groups, sorted by product name.
                foreach (var r in gProv.OrderBy(x => x.Producto, cmp))
                {
                    var vals = ModoSubtotal ? r.MensualTotal.Select(v => (double?)v).ToArray() : r.Mensual;
                    var fila = Fila(false, false, slug, r.Producto, TruncMid(r.Producto, 36, 14), r, vals);
                    // Re-links the saved selection to the freshly built row object so the grid can
                    // highlight it.
                    if (r.Clave == _claveSeleccionada) vivaSel = fila;
                    filas.Add(fila);
                }
            }
        }
        _pintandoMatriz = true;
        // The finally block clears the guard even if a binding handler throws.
        try { FilasMatriz = filas; FilaMatrizSel = vivaSel; }
        finally { _pintandoMatriz = false; }
        MensajeMatriz = filas.Count == 0 ? "No hay productos de proveedores favoritos para este año." : "";
    }

    private CostoMatrizFila Fila(bool grupo, bool abierto, string slug, string nombre, string corto, CostoEvolFila? fila, IReadOnlyList<double?> v)
    {
        // Null cells and values that round to zero both render as empty strings; v must hold at
        // least twelve entries.
        string C(int i) => v[i] is { } x ? Dinero(ConIva(x)) : "";
        return new CostoMatrizFila
        {
            EsGrupo = grupo, Abierto = abierto, Slug = slug, Nombre = nombre, NombreCorto = corto, Fila = fila,
            M1 = C(0), M2 = C(1), M3 = C(2), M4 = C(3), M5 = C(4), M6 = C(5),
            M7 = C(6), M8 = C(7), M9 = C(8), M10 = C(9), M11 = C(10), M12 = C(11),
        };
    }

    /// <summary>Click en una FILA DE GRUPO: colapsa/expande. Invocado desde el code-behind del clic.</summary>
    public void AlternarGrupo(CostoMatrizFila fila)
    {
        // Remove returns false when the slug is absent, which turns the pair of calls into a
        // toggle; the rebuild uses `_evol` without querying the database.
        if (!fila.EsGrupo) return;
        if (!_gruposAbiertos.Remove(fila.Slug)) _gruposAbiertos.Add(fila.Slug);
        GuardarLista(PrefGrupos, _gruposAbiertos);
        ConstruirMatriz();
    }

    /// <summary>
    /// Subtotal mode lifts every month to a value, with 0 for months without purchases; unit mode
    /// keeps null for those months.
    /// </summary>
    private IEnumerable<double?> Serie(CostoEvolFila r) => ModoSubtotal ? r.MensualTotal.Select(v => (double?)v) : r.Mensual;
    private string EtiquetaSerie(CostoEvolFila r) => r.Producto + (ModoSubtotal ? " – Subtotal" : " – Costo unit.");

    private void DibujarSerie(CostoEvolFila row)
    {
        var v = Serie(row).ToList();
        // Null months are plotted as zero-height bars.
        Grafico = Grafico.Simple(TipoGrafico.Barras, EtiquetaSerie(row), MesesAbr,
            v.Select(x => ConIva(x ?? 0.0)), ColoresChart[0], true, row.Proveedor);
        LeyendaSerie = EtiquetaSerie(row);

        // Compares the first and last months with a nonzero value: 100 then 130 gives 130 / 100 −
        // 1 = 0.30, shown as 30.0%; a single month gives 0.
        double? primero = v.FirstOrDefault(x => x is not null and not 0.0), ultimo = v.LastOrDefault(x => x is not null and not 0.0);
        double variacion = primero.HasValue && ultimo.HasValue ? ultimo.Value / primero.Value - 1 : 0;
        // In subtotal mode the zero months count toward the deviation; in unit mode null months
        // are skipped. ConIva scales by a constant, so applying it afterwards equals the deviation
        // of VAT-inclusive values.
        double volatilidad = Desviacion(v);
        // Subtotal mode shows the year's total spend; unit mode shows the plain, unweighted mean
        // of the months that have a nonzero unit cost.
        double valorResumen = ModoSubtotal ? row.MensualTotal.Sum() : Promedio(row.Mensual.Where(x => x is not null and not 0.0));

        ResumenProveedor = row.Proveedor;
        ResumenValor = Dinero(ConIva(valorResumen));
        ResumenVariacion = Pct(variacion);
        ResumenAlza = variacion >= 0;
        ResumenBaja = variacion < 0;
        ResumenVolatilidad = Dinero(ConIva(volatilidad));
        ResumenVisible = true;
    }

    /// <summary>
    /// Draws one grouped series per row; the summary panel is left as it was.
    /// </summary>
    private void DibujarVarias(List<CostoEvolFila> rows)
    {
        var g = new Grafico { Tipo = TipoGrafico.BarrasAgrupadas, EsMoneda = true, Etiquetas = MesesAbr.ToList() };
        for (int i = 0; i < rows.Count; i++)
        {
            g.Series.Add(new SerieGrafico
            {
                Nombre = EtiquetaSerie(rows[i]),
                Color = ColoresChart[i % ColoresChart.Length],
                Valores = Serie(rows[i]).Select(v => ConIva(v ?? 0.0)).ToList(),
            });
        }
        Grafico = g;
        LeyendaSerie = "";   // la leyenda coloreada del propio gráfico identifica cada serie
    }

    // Promedio y desvío muestral simple sobre meses con información.

    private static double Promedio(IEnumerable<double?> valores)
    {
        var datos = valores.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        // With no values the mean is 0 rather than an exception from Average.
        return datos.Count > 0 ? datos.Average() : 0;
    }

    private static double Desviacion(IEnumerable<double?> valores)
    {
        var datos = valores.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        // Uses the n−1 denominator: 10, 20 and 30 have mean 20 and squared deviations 100 + 0 +
        // 100 = 200, so 200 / 2 = 100 and the root is 10.
        if (datos.Count < 2) return 0;
        double media = datos.Average();
        return Math.Sqrt(datos.Sum(x => (x - media) * (x - media)) / (datos.Count - 1));
    }

    // ---------- Pestaña 2: buscador ----------

    public string TextoUsarSeleccionados => $"Usar seleccionados ({_seleccionados.Count})";

    /// <summary>Cierra el buscador y limpia la selección.</summary>
    private void ReiniciarBuscador()
    {
        // The search text itself is left untouched; only suggestions, ticks and the cursor reset.
        _seleccionados.Clear();
        _cursor = -1;
        Sugerencias.Clear();
        SugerenciasAbiertas = false;
        OnPropertyChanged(nameof(TextoUsarSeleccionados));
    }

    private void Buscar(string texto)
    {
        // Case-insensitive substring match on product or supplier; only the first 20 hits in
        // `_evol` order are kept, as indices.
        string q = (texto ?? "").Trim().ToLowerInvariant();
        _cursor = -1;
        if (q.Length == 0) { Sugerencias.Clear(); SugerenciasAbiertas = false; return; }
        var idx = _evol.Select((r, i) => (r, i))
            .Where(x => x.r.Producto.ToLowerInvariant().Contains(q) || x.r.Proveedor.ToLowerInvariant().Contains(q))
            .Take(20).Select(x => x.i).ToList();
        PintarSugerencias(idx);
    }

    private void PintarSugerencias(List<int> indices)
    {
        Sugerencias.Clear();
        for (int i = 0; i < indices.Count; i++)
        {
            var r = _evol[indices[i]];
            // Marcado comes from `_seleccionados`, so ticks persist across searches; Activo is
            // false here because Buscar has just reset the cursor.
            var s = new CostoSugerencia { Indice = indices[i], Producto = r.Producto, Proveedor = r.Proveedor, Marcado = _seleccionados.Contains(indices[i]), Activo = i == _cursor };
            s.AlMarcar = AlMarcarSugerencia;
            Sugerencias.Add(s);
        }
        SugerenciasAbiertas = Sugerencias.Count > 0;
    }

    private void AlMarcarSugerencia(CostoSugerencia s)
    {
        // Keeps `_seleccionados` in step with the checkbox and refreshes the button counter.
        if (s.Marcado) _seleccionados.Add(s.Indice); else _seleccionados.Remove(s.Indice);
        OnPropertyChanged(nameof(TextoUsarSeleccionados));
    }

    /// <summary>Flechas ↑↓ del buscador (desde el code-behind del TextBox).</summary>
    public void MoverCursor(int delta)
    {
        if (Sugerencias.Count == 0) return;
        // Wraps around with delta ±1: with three suggestions, cursor −1 plus 1 gives 0, and cursor
        // 0 minus 1 gives (0 − 1 + 3) % 3 = 2.
        _cursor = (_cursor + delta + Sugerencias.Count) % Sugerencias.Count;
        for (int i = 0; i < Sugerencias.Count; i++) Sugerencias[i].Activo = i == _cursor;
    }

    /// <summary>Fila de los chips activa (buscador) o null si no hay cursor válido.</summary>
    public CostoSugerencia? SugerenciaActiva => _cursor >= 0 && _cursor < Sugerencias.Count ? Sugerencias[_cursor] : null;

    /// <summary>Espacio sobre un chip activo: togglea su tilde. False si no había chip activo.</summary>
    public bool AlternarActiva()
    {
        // Returns false when there is no valid cursor, leaving the key press to other handling.
        var s = SugerenciaActiva;
        if (s is null) return false;
        s.Marcado = !s.Marcado;
        return true;
    }

    [RelayCommand]
    private void UsarSeleccionados()
    {
        // Ordering by index follows `_evol` order; indices at or beyond its current length are
        // skipped.
        var rows = _seleccionados.OrderBy(i => i).Where(i => i < _evol.Count).Select(i => _evol[i]).ToList();
        SugerenciasAbiertas = false;
        if (rows.Count == 0) return;
        // A single pick also fills the summary panel; several picks draw a grouped chart only.
        if (rows.Count == 1) DibujarSerie(rows[0]); else DibujarVarias(rows);
    }

    [RelayCommand]
    private void QuitarSeleccion()
    {
        // Clears the chart and summary but keeps `_claveSeleccionada`, so the next RenderEvol
        // draws that product again.
        _seleccionados.Clear();
        OnPropertyChanged(nameof(TextoUsarSeleccionados));
        SugerenciasAbiertas = false;
        _silenciarBusqueda = true;
        try { BusquedaProducto = ""; }
        finally { _silenciarBusqueda = false; }
        Sugerencias.Clear();
        Grafico = null;
        LeyendaSerie = "";
        ResumenVisible = false;
    }

    /// <summary>Click fuera del TextBox: oculta el dropdown y deja la selección intacta.</summary>
    public void CerrarSugerencias() => SugerenciasAbiertas = false;

    // ---------- Filtros de proveedores (panel lateral) ----------

    public string TextoBotonFiltros => "Filtros de proveedores" + (_favoritos.Count > 0 ? $" ({_favoritos.Count})" : "");

    [RelayCommand]
    private void AbrirFiltros()
    {
        // Reassigning triggers OnBusquedaProveedorChanged, which saves and repaints when `_listo`
        // is set; the explicit repaint covers an unchanged value.
        var guardado = Prefs.GetTexto(PrefFiltroProv);
        if (guardado != BusquedaProveedor) BusquedaProveedor = guardado;   // recordado entre aperturas
        PintarProveedores();
        FiltrosAbierto = true;
    }

    [RelayCommand]
    private void CerrarFiltros() => FiltrosAbierto = false;

    private void PintarProveedores()
    {
        string q = (BusquedaProveedor ?? "").Trim().ToLowerInvariant();
        var cmp = StringComparer.Create(InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        // Favorites are listed first, then everything is ordered accent- and case-insensitively;
        // the text filter is a lowercase substring match.
        ProveedoresFiltro = _proveedoresTodos
            .Where(p => q.Length == 0 || p.ToLowerInvariant().Contains(q))
            .OrderBy(p => _favoritos.Contains(p) ? 0 : 1).ThenBy(p => p, cmp)
            .Select(p => new CostoProveedorItem { Proveedor = p, NombreCorto = TruncMid(p, 24, 14), Favorito = _favoritos.Contains(p) })
            .ToList();
    }

    /// <summary>Estrella: alterna proveedor en/fuera de la watchlist y repinta de inmediato.</summary>
    public void AlternarFavorito(string proveedor)
    {
        // Remove returns false when the supplier is absent, so it is added instead; RenderEvol
        // then refilters `_evol` and resets the search.
        if (!_favoritos.Remove(proveedor)) _favoritos.Add(proveedor);
        GuardarLista(PrefFavoritos, _favoritos);
        OnPropertyChanged(nameof(TextoBotonFiltros));
        PintarProveedores();
        RenderEvol();
    }

    // ---------- Formato ----------

    /// <summary>Dinero sin centavos, con separador de miles; cero queda vacío.</summary>
    public static string Dinero(double v)
    {
        // 1234.5 becomes 1235 and −2.5 becomes −2; anything from −0.5 up to just under 0.5 becomes
        // 0 and is shown as an empty string.
        double r = Math.Floor(v + 0.5);   // redondeo al entero más cercano, mitades hacia arriba
        return r == 0 ? "" : r.ToString("N0", InvComun.Cl);
    }

    /// <summary>
    /// Takes a fraction: 0.123 becomes 12.3 with one decimal, followed by "%".
    /// </summary>
    private static string Pct(double fraccion) => (fraccion * 100.0).ToString("0.0", InvComun.Cl) + "%";

    /// <summary>Nombre largo: "inicio ....... fin".</summary>
    public static string TruncMid(string s, int inicio = 24, int fin = 14)
    {
        s ??= "";
        const string sep = " ....... ";
        // The separator is nine characters, so with the defaults strings up to 24 + 14 + 9 = 47
        // characters are returned unchanged.
        if (s.Length <= inicio + fin + sep.Length) return s;
        // Longer strings keep their first 24 and last 14 characters, each trimmed of spaces at the
        // cut.
        return s[..inicio].Trim() + sep + s[^fin..].Trim();
    }

    // ---------- Datos ----------

    internal static double LeerTasaIva()
    {
        try
        {
            using var cn = Db.Open();
            // Reads the row with the highest id; the value is treated as a fraction and clamped to
            // the range 0 to 1.
            var r = Db.Query(cn, "SELECT iva FROM config_empresa ORDER BY id DESC LIMIT 1");
            if (r.Count > 0 && r[0]["iva"] is { } v and not DBNull)
                return Math.Max(0.0, Math.Min(1.0, Convert.ToDouble(v, CultureInfo.InvariantCulture)));
        }
        catch { /* fallback 19% */ }
        // Reached on a query failure, no row, or a null rate.
        return 0.19;
    }

    /// <summary>
    /// Null, DBNull and empty strings map to the same labels the SQL COALESCE produces, so both
    /// paths agree on the placeholder.
    /// </summary>
    private static string Proveedor(object? o) { string s = o is DBNull or null ? "" : o.ToString() ?? ""; return s.Length > 0 ? s : "SIN PROVEEDOR"; }
    private static string Producto(object? o) { string s = o is DBNull or null ? "" : o.ToString() ?? ""; return s.Length > 0 ? s : "SIN PRODUCTO"; }
    /// <summary>
    /// DBNull and null read as 0; the conversion uses the invariant culture.
    /// </summary>
    private static double D(object? o) => o is DBNull or null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);

    /// <summary>Todos los proveedores con alguna factura no borrada.</summary>
    public static List<string> ProveedoresTodos()
    {
        // Exceptions propagate to the caller; the constructor and Refrescar catch them.
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT DISTINCT COALESCE(razon_social_prov, 'SIN PROVEEDOR') AS proveedor\n              FROM compras_factura\n             WHERE COALESCE(borrado, 0) = 0\n             ORDER BY proveedor")
            .Select(r => Convert.ToString(r["proveedor"]) ?? "").ToList();
    }

    /// <summary>Total comprado (neto) por proveedor en el mes y en el mes anterior, con la
    /// variación de cada uno y la del total; sin compras el mes anterior, la variación es null.</summary>
    public static CostosMesDatos DatosMes(int mes, int anio)
    {
        // AddMonths handles year rollover: January 2025 compares against December 2024.
        var inicio = new DateTime(anio, mes, 1);
        var previo = inicio.AddMonths(-1);
        using var cn = Db.Open();
        var rows = Db.Query(cn, @"
            SELECT COALESCE(f.razon_social_prov, 'SIN PROVEEDOR') AS proveedor,
                   strftime('%Y-%m', f.fecha) AS periodo,
                   SUM(d.subtotal) AS total
              FROM compras_factura_detalle d
              JOIN compras_factura f ON f.id = d.compra_id
             WHERE COALESCE(f.borrado, 0) = 0
               AND strftime('%Y-%m', f.fecha) IN ($mes, $prev)
             GROUP BY proveedor, periodo",
            ("$mes", inicio.ToString("yyyy-MM")), ("$prev", previo.ToString("yyyy-MM")));
        var actual = new Dictionary<string, double>(StringComparer.Ordinal);
        var anterior = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var r in rows)
        {
            // The query returns only the two requested periods, so any row that is not the current
            // month belongs to the previous one.
            var destino = Convert.ToString(r["periodo"]) == inicio.ToString("yyyy-MM") ? actual : anterior;
            var prov = Proveedor(r["proveedor"]);
            // Accumulates instead of assigning, because Proveedor() can fold an empty name into an
            // existing "SIN PROVEEDOR" group.
            destino[prov] = destino.GetValueOrDefault(prov) + D(r["total"]);
        }
        // The union keeps suppliers bought only last month: 200 before and 0 now gives VarPct −1,
        // which lands in the drop list.
        var proveedores = actual.Keys.Union(anterior.Keys).Select(p =>
        {
            double hoy = actual.GetValueOrDefault(p), antes = anterior.GetValueOrDefault(p);
            return new CostoProveedorMes
            {
                Proveedor = p, TotalMes = hoy, VarAbs = hoy - antes,
                VarPct = antes > 0 ? (hoy - antes) / antes : null,
            };
        }).ToList();
        // VarGlobal example: 1000 this month against 800 before gives (1000 − 800) / 800 = 0.25.
        double total = actual.Values.Sum(), totalAntes = anterior.Values.Sum();
        return new CostosMesDatos
        {
            Proveedores = proveedores,
            TotalMes = total,
            VarGlobal = totalAntes > 0 ? (total - totalAntes) / totalAntes : null,
        };
    }

    /// <summary>Evolución anual de costos por proveedor → producto → 12 meses: unitario (subtotal/
    /// cantidad) y subtotal de cada mes. Un solo barrido agregado.</summary>
    public static List<CostoEvolFila> DatosEvolucion(int anio)
    {
        // SQL returns one aggregated row per supplier, product description and month, with unit
        // cost computed as total over quantity, or NULL when the quantity is not positive.
        using var cn = Db.Open();
        var rows = Db.Query(cn, @"
            SELECT COALESCE(f.razon_social_prov, 'SIN PROVEEDOR') AS proveedor,
                   d.descripcion AS nombre_producto,
                   CAST(strftime('%m', f.fecha) AS INTEGER) AS mes,
                   SUM(d.cantidad) AS qty,
                   SUM(d.subtotal) AS total,
                   CASE WHEN SUM(d.cantidad) > 0 THEN SUM(d.subtotal) / SUM(d.cantidad) ELSE NULL END AS unit
              FROM compras_factura_detalle d
              JOIN compras_factura f ON f.id = d.compra_id
             WHERE COALESCE(f.borrado, 0) = 0
               AND CAST(strftime('%Y', f.fecha) AS INTEGER) = $anio
             GROUP BY proveedor, nombre_producto, mes
             ORDER BY proveedor, nombre_producto, mes", ("$anio", anio));
        var byKey = new Dictionary<string, CostoEvolFila>(StringComparer.Ordinal);
        var ordenadas = new List<CostoEvolFila>();
        foreach (var r in rows)
        {
            string prov = Proveedor(r["proveedor"]), prod = Producto(r["nombre_producto"]);
            // Supplier and product names are joined with "__" to key one evolution row per pair.
            string key = prov + "__" + prod;
            // Rows are created on first sight, so `ordenadas` keeps the query's
            // supplier-then-product order.
            if (!byKey.TryGetValue(key, out var row))
            {
                row = new CostoEvolFila { Proveedor = prov, Producto = prod };
                byKey[key] = row;
                ordenadas.Add(row);
            }
            int mes = Convert.ToInt32(r["mes"]);
            // Month numbers outside 1 to 12 are ignored instead of indexing past the arrays.
            if (mes is >= 1 and <= 12)
            {
                // A NULL unit leaves the month null in Mensual, while MensualTotal still records
                // the subtotal.
                row.Mensual[mes - 1] = r["unit"] is DBNull or null ? null : D(r["unit"]);
                row.MensualTotal[mes - 1] = D(r["total"]);
            }
        }
        return ordenadas;
    }
}
