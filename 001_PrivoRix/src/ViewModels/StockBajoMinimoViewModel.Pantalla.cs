/*
 * Builds a low-stock report and an editor for each product's minimum, critical and maximum stock
 * levels. The report query reads active, stock-managed products with their summed inventory and
 * their sales quantity since a chosen number of months back. Each row gets its monthly
 * consumption, days remaining, suggested quantity and cost, and is kept in an in-memory list that
 * the filter and sort repaint into Filas without touching the database. The level editor loads
 * every active product into NivelesRow objects. Their AlCambiar callback feeds a pending-changes
 * count, and GuardarNiveles writes only modified rows in one transaction. Automatic refreshes are
 * held back while a dialog is open, while level edits are unsaved, and during the first two
 * seconds after opening.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Pestaña "Stock bajo mínimo": informe de productos bajo los niveles configurados
/// (equivalente a frmReporteAgranel). Dos pestañas internas.
///
/// "Informe": productos bajo mínimo/crítico, con consumo mensual del canal
/// presencial (ventas_detalles ⋈ ventas WHERE es_venta=1 y estado ≠ 'ANULADO'),
/// días restantes, cantidad sugerida a reponer y costo. Totales y filtro en vivo.
///
/// "Configurar niveles": edita los niveles mín./crít./máx. de cada producto
/// activo, con buscador, orden, aplicar a los filtrados y guardar.
/// </summary>
public partial class StockBajoMinimoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Receives a screen name ("Facturas", "Inventario" or "Productos"); when null, the navigation
    /// actions do nothing.
    /// </summary>
    private readonly Action<string>? _irA;
    /// <summary>
    /// Receives the product code; when set, MovimientoInventario uses it in preference to _irA.
    /// </summary>
    private readonly Action<string>? _enfocarInventario;

    /// <summary>
    /// Momento en que se abrió esta pestaña: el refresco de revalidación no
    /// recarga nada recién abierto.
    /// </summary>
    private DateTime _abiertaEn;

    /// <summary>
    /// Shows error notices and confirmations; while it is open, PuedeRefrescarSolo returns false.
    /// </summary>
    public DialogoInv Dialogo { get; } = new();

    /// <summary>Tablas cuyo cambio redefine este informe.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        ["productos", "inventarios", "ventas", "categorias"];

    // ───────────────────────────────────────────── Informe
    public List<ComboItem> Meses { get; } =
    [
        new(3, "3 meses"), new(6, "6 meses"), new(12, "12 meses"), new(24, "24 meses"),
    ];
    /// <summary>
    /// Tab 0 is the report; switching to it loads the report if it is not loaded yet.
    /// </summary>
    [ObservableProperty] private int _pestania;
    /// <summary>
    /// The selected Id sets the look-back window for consumption; the constructor picks the 6-month
    /// item.
    /// </summary>
    [ObservableProperty] private ComboItem? _mesesSel;
    [ObservableProperty] private string _filtroInforme = "";
    [ObservableProperty] private IReadOnlyList<StockBajoRow> _filas = Array.Empty<StockBajoRow>();
    [ObservableProperty] private string _totalReponer = "$0";
    [ObservableProperty] private string _sinStockTexto = "0 sin stock";
    [ObservableProperty] private string _criticosTexto = "0 críticos";
    [ObservableProperty] private string _bajosTexto = "0 bajos";
    [ObservableProperty] private string _conteoInforme = "";
    [ObservableProperty] private string _mensajeInforme = "Cargando…";
    [ObservableProperty] private StockBajoRow? _filaEnfocada;
    /// <summary>
    /// Cleared after saving levels, so the report reloads when the user returns to tab 0 or
    /// EnfocarProducto runs.
    /// </summary>
    private bool _informeCargado;
    /// <summary>
    /// Full unfiltered query result; Filas is always derived from it by PintarInforme.
    /// </summary>
    private List<StockBajoRow> _todas = new();
    /// <summary>
    /// By default the report sorts by days remaining, ascending.
    /// </summary>
    private string _ordenInforme = "dias";
    private bool _ordenInformeAsc = true;

    // ───────────────────────────────────────────── Configurar niveles
    [ObservableProperty] private string _filtroConfig = "";
    [ObservableProperty] private IReadOnlyList<NivelesRow> _filasConfig = Array.Empty<NivelesRow>();
    [ObservableProperty] private string _conteoConfig = "";
    [ObservableProperty] private string _bulkMin = "";
    [ObservableProperty] private string _bulkCrit = "";
    [ObservableProperty] private string _bulkMax = "";
    [ObservableProperty] private string _estadoConfig = "Sin cambios pendientes.";
    [ObservableProperty] private bool _guardando;
    [ObservableProperty] private string _mensajeConfig = "Cargando...";
    /// <summary>
    /// While true, per-row change callbacks are ignored, so bulk writes recount pending changes
    /// only once.
    /// </summary>
    private bool _silenciarCambios;
    private List<NivelesRow> _todasConfig = new();
    private string _ordenConfig = "nombre";
    private bool _ordenConfigAsc = true;

    /// <summary>
    /// Order matters: MesesSel must be set before CargarInforme reads it, and _abiertaEn is stamped
    /// after both loads so that an early Refrescar is skipped.
    /// </summary>
    public StockBajoMinimoViewModel(Action<string>? irA = null,
                                    Action<string>? enfocarInventario = null)
    {
        _irA = irA;
        _enfocarInventario = enfocarInventario;
        MesesSel = Meses[1];
        CargarInforme();
        CargarConfig();
        _abiertaEn = DateTime.Now;
    }

    /// <summary>
    /// Formats with group separators and at most two decimals in the InvComun.Cl culture, e.g.
    /// 1234.567 shows as 1234.57 with that culture's separators.
    /// </summary>
    internal static string Num(double v) => v.ToString("#,##0.##", InvComun.Cl);

    /// <summary>
    /// El refresco de revalidación se salta si hay un diálogo abierto o
    /// cambios de niveles sin guardar: rehacer la tabla los machacaría.
    /// </summary>
    public bool PuedeRefrescarSolo
    {
        get
        {
            if (Dialogo.Abierto) return false;
            if (HayCambiosNiveles) return false;   // editor "sucio" real: respetar el usuario
            return true;
        }
    }

    /// <summary>
    /// Refresco de revalidación: recarga el informe y, si no hay cambios de
    /// niveles pendientes, también la configuración.
    /// </summary>
    public void Refrescar()
    {
        // Skips refreshes within two seconds of opening, because the constructor has just loaded
        // both tabs.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        CargarInforme();
        if (!HayCambiosNiveles)
            CargarConfig();
    }

    public string OrdenInforme => _ordenInforme;
    public bool OrdenInformeAsc => _ordenInformeAsc;

    [RelayCommand] private void Consultar() => CargarInforme();

    partial void OnPestaniaChanged(int value)
    {
        // Lazy load: a report load that failed earlier is retried when the user returns to this
        // tab.
        if (value == 0 && !_informeCargado) CargarInforme();
    }

    /// <summary>
    /// Filtering works only on the in-memory lists; no query runs.
    /// </summary>
    partial void OnFiltroInformeChanged(string value) => PintarInforme();

    partial void OnFiltroConfigChanged(string value) => PintarConfig();

    // ───────────────────────────────────────────── Informe: carga
    private void CargarInforme()
    {
        // The Id is cast to int, and any value other than 3, 6, 12 or 24 falls back to 6.
        int meses = (int)(MesesSel?.Id ?? 6);
        if (meses != 3 && meses != 6 && meses != 12 && meses != 24) meses = 6;
        // The lower bound for sales is passed as a 'yyyy-MM-dd 00:00:00' text parameter, counted
        // back from today.
        string desde = DateTime.Today.AddMonths(-meses).ToString("yyyy-MM-dd") + " 00:00:00";

        // Permissions are read once per load and copied onto every row, so a row's buttons reflect
        // the permissions at load time.
        bool puedeCompra = Session.HasPerm("compras_acceso");
        bool puedeMov = Session.HasPerm("inv_consultar") && Session.HasPerm("inv_cambiar_stock");
        bool puedeTipo = Session.HasPerm("cfg_productos");

        var lista = new List<StockBajoRow>();
        try
        {
            // The inner query sums stock per active, stock-managed product. The outer query adds
            // consumption and keeps a row when stock is at or below a level that is greater than
            // zero, so a product whose minimum and critical are both 0 never appears.
            using var db = Db.Open();
            // El consumo es el de ventas presenciales, excluyendo notas de venta
            // anuladas. El stock se suma de inventarios.
            foreach (var r in Db.Query(db, @"
                SELECT x.*,
                       IFNULL((SELECT SUM(vd.cantidad)
                                 FROM ventas_detalles vd
                                 JOIN ventas v ON v.id = vd.venta_id
                                WHERE vd.producto_id = x.id
                                  AND v.es_venta = 1
                                  AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                                  AND v.fecha >= $desde), 0) AS consumo
                  FROM (SELECT p.id, p.codigo, p.nombre, IFNULL(c.nombre, '') AS categoria,
                               p.stock_minimo, p.stock_critico, p.stock_maximo, p.costo,
                               IFNULL((SELECT SUM(i.stock) FROM inventarios i
                                        WHERE i.producto_id = p.id), 0) AS stock
                          FROM productos p
                          LEFT JOIN categorias c ON c.id = p.categoria_id
                         WHERE p.activo = 1 AND p.manejainventario = 1) x
                 WHERE (x.stock_minimo > 0 AND x.stock <= x.stock_minimo)
                    OR (x.stock_critico > 0 AND x.stock <= x.stock_critico)
                 ORDER BY x.stock / MAX(x.stock_minimo, x.stock_critico)",
                       ("$desde", desde)))
            {
                // Worked example for the next lines: 90 units sold over 6 months gives a
                // consumption of 15 per month and 0.5 per day, so a stock of 7 leaves 14 days.
                double stock = Convert.ToDouble(r["stock"]);
                double minimo = Convert.ToDouble(r["stock_minimo"]);
                double critico = Convert.ToDouble(r["stock_critico"]);
                double maximo = Convert.ToDouble(r["stock_maximo"]);
                double costo = Convert.ToDouble(r["costo"]);
                double consumo = Redondear(Convert.ToDouble(r["consumo"]) / meses, 2);
                double consumoDia = Redondear(consumo / 30.0, 3);
                // With no consumption in the window, days remaining is null rather than a division
                // by zero.
                long? dias = consumoDia > 0 ? (long)Redondear(stock / consumoDia, 0) : null;
                // Zero or negative stock is classed as "SIN STOCK" before critical is checked,
                // even when a critical level exists.
                string estado = stock <= 0 ? "SIN STOCK"
                              : (critico > 0 && stock <= critico) ? "CRÍTICO" : "BAJO";
                // Reponer hasta el máximo (o el mayor entre mínimo×2, crítico y 1 si no
                // hay máximo), cubriendo cuando menos 2 meses de consumo.
                double objetivo = maximo > 0 ? maximo : Math.Max(Math.Max(minimo * 2, critico), 1);
                // Example: maximum 0, minimum 10, critical 4 gives a target of max(20, 4, 1) = 20.
                // With stock 7 and consumption 15, the suggestion is max(20-7, 30-7, 0) = 23,
                // rounded up to a whole unit.
                double sugerido = Math.Ceiling(Math.Max(Math.Max(objetivo - stock, consumo * 2 - stock), 0));

                lista.Add(new StockBajoRow
                {
                    Id = Convert.ToInt64(r["id"]),
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Nombre = Convert.ToString(r["nombre"]) ?? "",
                    Categoria = Convert.ToString(r["categoria"]) ?? "",
                    Estado = estado,
                    Stock = stock, Minimo = minimo, Critico = critico,
                    ConsumoMensual = consumo, DiasRestantes = dias,
                    Sugerido = sugerido, CostoReposicion = sugerido * costo,
                    PuedeCompra = puedeCompra, PuedeMov = puedeMov, PuedeTipo = puedeTipo
                });
            }
        }
        catch (Exception ex)
        {
            // On failure, the previous rows and counters stay as they were and _informeCargado is
            // not set.
            Dialogo.Avisar("Error: " + ex.Message, null, "");
            return;
        }

        _todas = lista;
        _informeCargado = true;
        // The totals and counts cover the whole result, not just the rows the filter shows.
        TotalReponer = "$" + InvComun.N0(lista.Sum(f => f.CostoReposicion));
        SinStockTexto = $"{lista.Count(f => f.Estado == "SIN STOCK")} sin stock";
        CriticosTexto = $"{lista.Count(f => f.Estado == "CRÍTICO")} críticos";
        BajosTexto = $"{lista.Count(f => f.Estado == "BAJO")} bajos";
        PintarInforme();
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.5 rounded to 0 decimals gives 3, not the 2 that
    /// banker's rounding would give.
    /// </summary>
    private static double Redondear(double v, int decimales)
        => Math.Round(v, decimales, MidpointRounding.AwayFromZero);

    public void OrdenarInforme(string columna)
    {
        // Clicking the same column toggles direction. A new text column, estado or dias starts
        // ascending; numeric columns start descending so the largest values come first.
        if (_ordenInforme == columna) _ordenInformeAsc = !_ordenInformeAsc;
        else { _ordenInforme = columna; _ordenInformeAsc = columna is "codigo" or "nombre" or "categoria" or "estado" or "dias"; }
        PintarInforme();
    }

    private void PintarInforme()
    {
        // Case-insensitive substring match over code, name and category; a blank filter keeps
        // every row.
        string q = FiltroInforme.Trim().ToLowerInvariant();
        IEnumerable<StockBajoRow> v = _todas;
        if (q.Length > 0)
            v = v.Where(p => p.Codigo.ToLowerInvariant().Contains(q)
                          || p.Nombre.ToLowerInvariant().Contains(q)
                          || p.Categoria.ToLowerInvariant().Contains(q));

        // Text columns compare in the InvComun.Cl culture, ignoring case and diacritics.
        var comp = StringComparer.Create(InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        // Each key is boxed as object so that one OrderBy call serves every column; unknown column
        // names sort by replacement cost.
        Func<StockBajoRow, object> key = _ordenInforme switch
        {
            "codigo" => p => p.Codigo,
            "nombre" => p => p.Nombre,
            "categoria" => p => p.Categoria,
            "estado" => p => p.EstadoOrden,
            "stock" => p => p.Stock,
            "minimo" => p => p.Minimo,
            "critico" => p => p.Critico,
            "consumo" => p => p.ConsumoMensual,
            "dias" => p => p.DiasOrden,
            "sugerido" => p => p.Sugerido,
            _ => p => p.CostoReposicion
        };
        // Only string keys need the culture comparer; the other keys are numbers compared through
        // their default IComparable.
        var cmp = _ordenInforme is "codigo" or "nombre" or "categoria"
            ? Comparer<object>.Create((a, b) => comp.Compare((string)a, (string)b))
            : Comparer<object>.Default;
        // OrderBy is stable, so ties keep the SQL order (stock relative to the larger level).
        var r = (_ordenInformeAsc ? v.OrderBy(key, cmp) : v.OrderByDescending(key, cmp)).ToList();

        Filas = r;
        ConteoInforme = $"({r.Count})";
        MensajeInforme = r.Count == 0 ? "Sin productos bajo los niveles configurados 🎉" : "";
    }

    /// <summary>Va a la pestaña del informe y enfoca el producto indicado.</summary>
    public void EnfocarProducto(long productoId)
    {
        // Setting the tab only triggers the lazy load when the tab actually changes, so the
        // explicit check below covers the case where tab 0 is already showing.
        Pestania = 0;
        if (!_informeCargado) CargarInforme();
        // Clearing the filter repaints the full list so that the target row can be found. The
        // focused row stays null if the product is not below its levels.
        FiltroInforme = "";
        FilaEnfocada = Filas.FirstOrDefault(f => f.Id == productoId);
    }

    public void IngresarCompra(StockBajoRow fila)
    {
        // Each action checks the permission flag captured on the row when the report loaded.
        if (!fila.PuedeCompra) return;
        _irA?.Invoke("Facturas");
    }

    public void MovimientoInventario(StockBajoRow fila)
    {
        if (!fila.PuedeMov) return;
        // The inventory screen is opened focused on this product's code when that callback exists;
        // otherwise the code falls back to plain navigation.
        if (_enfocarInventario != null) _enfocarInventario(fila.Codigo);
        else _irA?.Invoke("Inventario");
    }

    public void EditarProducto(StockBajoRow fila)
    {
        if (!fila.PuedeTipo) return;
        _irA?.Invoke("Productos");
    }

    /// <summary>
    /// Marca un producto como NO inventariable. El producto sale del informe de
    /// stock bajo mínimo y de las alertas (no se surte por stock).
    /// </summary>
    public void NoInventariable(StockBajoRow fila)
    {
        // Unlike the row actions, this one checks the permission live at call time.
        if (!Session.HasPerm("cfg_productos"))
        {
            Dialogo.Avisar("No se pudo cambiar: Sin permiso para cambiar el tipo de producto.", null, "");
            return;
        }
        // The update runs only if the user accepts the confirmation callback.
        Dialogo.Confirmar("¿Marcar como No inventariable?",
            "El producto dejará de controlar stock y saldrá de este informe y de las alertas.\n\n" +
            "Si más adelante quieres volver a marcarlo como «Inventariable», deberás hacerlo desde «Productos».\n\n" +
            "¿Estás seguro de continuar?",
            () => AplicarNoInventariable(fila.Id), "Sí, continuar", "No", true);
    }

    private void AplicarNoInventariable(long productoId)
    {
        // Ids are database keys, so a zero or negative id cannot match a product and is rejected
        // before opening a connection.
        if (productoId <= 0) { Dialogo.Avisar("No se pudo cambiar: producto_id inválido", null, ""); return; }
        try
        {
            using var db = Db.Open();
            // Setting manejainventario to 0 removes the product from the report query's WHERE
            // clause.
            Db.Execute(db, @"UPDATE productos SET manejainventario = 0, updated_at = datetime('now','localtime')
                              WHERE id = $id", ("$id", productoId));
        }
        catch (Exception ex)
        {
            // On failure the report is not reloaded and keeps showing the product.
            Dialogo.Avisar("No se pudo cambiar: " + ex.Message, null, "");
            return;
        }
        // Revalida el informe: el producto ya no aparece.
        CargarInforme();
    }

    // ══════════════════════════════════════════════ Configurar niveles
    public string OrdenConfig => _ordenConfig;
    public bool OrdenConfigAsc => _ordenConfigAsc;
    /// <summary>
    /// Computed on every read; because it is not an observable field, changes are announced by hand
    /// with OnPropertyChanged.
    /// </summary>
    public bool HayCambiosNiveles => _todasConfig.Any(f => f.Modificado);

    /// <summary>0 → "" (sin nivel); si no, el valor con hasta dos decimales.</summary>
    private static string NivelTexto(double v)
        => Math.Abs(v) < 1e-6 ? "" : v.ToString("0.##", InvComun.Cl);

    private void CargarConfig()
    {
        var lista = new List<NivelesRow>();
        try
        {
            using var db = Db.Open();
            // Unlike the report, this list includes active products whether or not they manage
            // stock.
            foreach (var r in Db.Query(db, @"
                SELECT p.id, p.codigo, p.nombre, IFNULL(c.nombre, '') AS categoria,
                       p.stock_minimo, p.stock_critico, p.stock_maximo,
                       IFNULL((SELECT SUM(i.stock) FROM inventarios i WHERE i.producto_id = p.id), 0) AS stock
                  FROM productos p
                  LEFT JOIN categorias c ON c.id = p.categoria_id
                 WHERE p.activo = 1
                 ORDER BY p.nombre"))
            {
                var fila = new NivelesRow
                {
                    Id = Convert.ToInt64(r["id"]),
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Nombre = Convert.ToString(r["nombre"]) ?? "",
                    Categoria = Convert.ToString(r["categoria"]) ?? "",
                    Stock = Convert.ToDouble(r["stock"]),
                    MinimoTexto = NivelTexto(Convert.ToDouble(r["stock_minimo"])),
                    CriticoTexto = NivelTexto(Convert.ToDouble(r["stock_critico"])),
                    MaximoTexto = NivelTexto(Convert.ToDouble(r["stock_maximo"]))
                };
                // The baseline is taken before the callback is attached, so filling in the initial
                // values never counts as a change.
                fila.MarcarGuardada();
                fila.AlCambiar = AlCambiarNivel;
                lista.Add(fila);
            }
        }
        catch (Exception ex)
        {
            // A load error goes into the tab's message, and the previous rows stay in place.
            MensajeConfig = "Error: " + ex.Message;
            return;
        }
        _todasConfig = lista;
        PintarConfig();
        ActualizarEstadoConfig();
    }

    private void AlCambiarNivel()
    {
        // Bulk apply and the post-save re-normalisation set this flag so they can recount once at
        // the end.
        if (_silenciarCambios) return;
        ActualizarEstadoConfig();
    }

    /// <summary>Cuenta los productos con cambios y avisa de HayCambiosNiveles.</summary>
    private void ActualizarEstadoConfig()
    {
        int modificadas = _todasConfig.Count(f => f.Modificado);
        EstadoConfig = modificadas > 0 ? $"{modificadas} producto(s) con cambios sin guardar." : "Sin cambios pendientes.";
        // HayCambiosNiveles is computed, so the binding must be told to re-read it.
        OnPropertyChanged(nameof(HayCambiosNiveles));
    }

    public void OrdenarConfig(string columna)
    {
        if (_ordenConfig == columna) _ordenConfigAsc = !_ordenConfigAsc;
        else { _ordenConfig = columna; _ordenConfigAsc = columna is "codigo" or "nombre" or "categoria"; }
        PintarConfig();
    }

    private IEnumerable<NivelesRow> ConfigFiltradas()
    {
        string q = FiltroConfig.Trim().ToLowerInvariant();
        // With a blank filter, the live list itself is returned, not a copy.
        if (q.Length == 0) return _todasConfig;
        return _todasConfig.Where(p => p.Codigo.ToLowerInvariant().Contains(q)
                                    || p.Nombre.ToLowerInvariant().Contains(q)
                                    || p.Categoria.ToLowerInvariant().Contains(q));
    }

    private void PintarConfig()
    {
        var comp = StringComparer.Create(InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        var v = ConfigFiltradas();
        List<NivelesRow> r;
        // Two branches because text keys need the culture comparer while numeric keys sort as
        // double.
        if (_ordenConfig is "codigo" or "nombre" or "categoria")
        {
            Func<NivelesRow, string> key = _ordenConfig == "codigo" ? p => p.Codigo
                : _ordenConfig == "categoria" ? p => p.Categoria : p => p.Nombre;
            r = (_ordenConfigAsc ? v.OrderBy(key, comp) : v.OrderByDescending(key, comp)).ToList();
        }
        else
        {
            // Levels are held as text while editing, so NivelesRow.Orden turns them into sortable
            // numbers; any other column name sorts by stock.
            Func<NivelesRow, double> key = _ordenConfig == "minimo" ? p => NivelesRow.Orden(p.MinimoTexto)
                : _ordenConfig == "critico" ? p => NivelesRow.Orden(p.CriticoTexto)
                : _ordenConfig == "maximo" ? p => NivelesRow.Orden(p.MaximoTexto)
                : p => p.Stock;
            r = (_ordenConfigAsc ? v.OrderBy(key) : v.OrderByDescending(key)).ToList();
        }

        FilasConfig = r;
        ConteoConfig = $"({r.Count})";
        MensajeConfig = r.Count == 0 ? "Sin productos." : "";
    }

    /// <summary>
    /// Lleva los campos no vacíos a todos los productos filtrados.
    /// No valida mín≤crít≤máx.
    /// </summary>
    [RelayCommand]
    private void AplicarBulk()
    {
        // A blank bulk field leaves that level untouched on every row; with all three blank,
        // nothing is applied.
        string bMin = BulkMin.Trim(), bCrit = BulkCrit.Trim(), bMax = BulkMax.Trim();
        if (bMin.Length == 0 && bCrit.Length == 0 && bMax.Length == 0)
        {
            EstadoConfig = "Escribe al menos un valor para aplicar.";
            return;
        }
        // Snapshot of the rows visible under the current filter; hidden rows are not changed.
        var selec = ConfigFiltradas().ToList();
        // The finally block restores the flag even if a setter throws.
        _silenciarCambios = true;
        try
        {
            foreach (var fila in selec)
            {
                if (bMin.Length > 0) fila.MinimoTexto = bMin;
                if (bCrit.Length > 0) fila.CriticoTexto = bCrit;
                if (bMax.Length > 0) fila.MaximoTexto = bMax;
            }
        }
        finally { _silenciarCambios = false; }
        // The per-row callbacks were silenced, so listeners are notified once here.
        OnPropertyChanged(nameof(HayCambiosNiveles));
        EstadoConfig = $"Aplicado a {selec.Count} producto(s). Revisa y pulsa Guardar.";
    }

    /// <summary>Aplica los niveles a los productos modificados (transacción).</summary>
    [RelayCommand]
    private void GuardarNiveles()
    {
        var sucias = _todasConfig.Where(f => f.Modificado).ToList();
        if (sucias.Count == 0) { EstadoConfig = "No hay cambios para guardar."; return; }

        var validadas = new List<(NivelesRow Fila, double Min, double Crit, double Max)>();
        foreach (var fila in sucias)
        {
            // Validation runs before any database work, so a single unreadable level cancels the
            // whole save and nothing is written.
            if (!Nivel(fila.MinimoTexto, out double mi) || !Nivel(fila.CriticoTexto, out double cr)
                || !Nivel(fila.MaximoTexto, out double mx))
            {
                EstadoConfig = "Error al guardar: hay un nivel que no es un número en «" + fila.Nombre + "».";
                return;
            }
            validadas.Add((fila, mi, cr, mx));
        }

        // Guardando lets the view show that a save is running until the finally block clears it.
        Guardando = true;
        EstadoConfig = "Guardando…";
        try
        {
            using var db = Db.Open();
            // All updates share one transaction, so an error part-way leaves none of them
            // committed.
            using var tx = db.BeginTransaction();
            foreach (var v in validadas)
            {
                Db.Execute(db, @"UPDATE productos SET stock_minimo = $mi, stock_critico = $cr, stock_maximo = $mx,
                                        updated_at = datetime('now','localtime')
                                  WHERE id = $id",
                    ("$mi", v.Min), ("$cr", v.Crit), ("$mx", v.Max), ("$id", v.Fila.Id));
            }
            tx.Commit();
        }
        catch (Exception ex)
        {
            // The rows keep their Modificado flag, so the user can correct the problem and save
            // again.
            EstadoConfig = "Error al guardar: " + ex.Message;
            return;
        }
        finally
        {
            Guardando = false;
        }

        // Re-normaliza lo guardado y lo deja como "sin cambios"; el informe
        // se recarga al volver a su pestaña.
        _silenciarCambios = true;
        try
        {
            // The fields are rewritten in their saved form, e.g. 4.567 becomes 4.57 and a negative
            // value becomes blank, and the new baseline is recorded without firing callbacks.
            foreach (var v in validadas)
            {
                v.Fila.MinimoTexto = NivelTexto(v.Min);
                v.Fila.CriticoTexto = NivelTexto(v.Crit);
                v.Fila.MaximoTexto = NivelTexto(v.Max);
                v.Fila.MarcarGuardada();
            }
        }
        finally { _silenciarCambios = false; }
        OnPropertyChanged(nameof(HayCambiosNiveles));
        EstadoConfig = $"Guardado: {validadas.Count} producto(s). El informe ya usa los nuevos niveles.";
        // The report is not reloaded now; it refreshes lazily on the next visit to tab 0.
        _informeCargado = false;
    }

    /// <summary>
    /// A blank field yields 0 and true. Unparseable text yields false. Otherwise the value is
    /// rounded to two decimals and raised to at least 0, e.g. -3 becomes 0 and 4.567 becomes 4.57.
    /// </summary>
    private static bool Nivel(string texto, out double valor)
    {
        valor = 0;
        if (texto.Trim().Length == 0) return true;   // un nivel en blanco vale 0
        if (!InvComun.LeerNumero(texto, out double v)) return false;
        valor = Math.Max(0, Math.Round(v, 2));
        return true;
    }
}
