using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels;

/// <summary>
/// Reporte de margen por producto — qué tanto rinde cada producto: para cada
/// uno, la venta neta del periodo, el costo de lo vendido y el margen (lo que
/// queda), en pesos y en %.
/// - Por producto: margen = suma por línea de (venta neta − costo), sobre las
///   ventas reales (es_venta=1, no anuladas, no borradas, como el ranking).
/// - Con o sin IVA: los montos y el costo se llevan a NETO (÷ 1+tasa) para que
///   el % de margen sea comparable aunque los productos mezclen exentos y no
///   exentos.
/// - Edición inline de costo y precio (¿mi precio tapa el costo?): al escribir
///   en una celda se recalcula una fila online y se persiste blando en
///   `productos` (costo/costo_promedio/precio_venta, el mismo camino que el
///   editor de Productos) — el reporte queda vivo sin recargar.
/// Cruza `ventas`, `ventas_detalles`, `productos` y `categorias`.
/// </summary>
public partial class ReporteMargenProductosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public DialogoInv Dialogo { get; } = new();
    public List<ComboItem> Periodos { get; } = new();
    public List<ComboItem> ModosIva { get; } = new()
    {
        new ComboItem(0, "Con IVA"),         // montos e importes con impuesto
        new ComboItem(1, "Neto (sin IVA)"),  // todo llevado a neto
    };

    [ObservableProperty] private ComboItem? _periodoSel;
    [ObservableProperty] private ComboItem? _ivaSel;
    [ObservableProperty] private string _filtro = "";
    [ObservableProperty] private bool _soloPerdida;
    [ObservableProperty] private string _totalMargenTexto = "$0";
    [ObservableProperty] private string _globalPctTexto = "0%";
    [ObservableProperty] private string _conPerdidaTexto = "0";
    [ObservableProperty] private string _conteoTexto = "";
    [ObservableProperty] private IReadOnlyList<MargenFila> _visibles = Array.Empty<MargenFila>();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayProductos))]
    private bool _sinProductos;

    private string _sortCol = "margen_total";
    private bool _sortAsc;
    /// <summary>Estado ASC/DESC de cada encabezado ordenable (flecha del cabezal).</summary>
    [ObservableProperty] private MargenEncabezados _encabezados = new("margen_total", false);

    /// <summary>Modal de ventas de un producto: el producto en foco (null = cerrado).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModalDetalleAbierto))]
    private MargenFila? _filaDetalle;
    public bool ModalDetalleAbierto => FilaDetalle is not null;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayErrorDetalle))]
    private string _errorDetalle = "";
    public bool HayErrorDetalle => ErrorDetalle.Length > 0;
    /// <summary>"501 · Alimentos · 179 unidades · 3 meses · Neto (sin IVA)" — línea bajo el título del detalle.</summary>
    public string ResumenDetalle => FilaDetalle is null
        ? ""
        : $"{FilaDetalle.CodigoTexto} · {(FilaDetalle.Categoria.Length > 0 ? FilaDetalle.Categoria : "Sin categoría")} · {FilaDetalle.UnidadesTexto} unidades · {Meses} {(Meses == 1 ? "mes" : "meses")} · {(SinIva ? "Neto (sin IVA)" : "Con IVA")}";

    private bool _listo;
    private List<MargenFila> _todos = new();
    private DateTime _abiertaEn = DateTime.MinValue;
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "ventas_detalles", "productos", "categorias" };

    public ReporteMargenProductosViewModel()
    {
        foreach (int m in new[] { 1, 3, 6, 12, 24 })
            Periodos.Add(new ComboItem(m, m == 1 ? "1 mes" : $"{m} meses"));
        PeriodoSel = Periodos[1];                  // 3 meses
        IvaSel = ModosIva[0];
        _listo = true;
        Consultar();
        _abiertaEn = DateTime.Now;
    }

    public bool HayProductos => !SinProductos;
    private int Meses => (int)(PeriodoSel?.Id ?? 3);
    private bool SinIva => (IvaSel?.Id ?? 0L) == 1;

    public bool EditandoCelda { get; set; }
    public bool PuedeRefrescarSolo
    {
        get
        {
            if (Dialogo.Abierto || EditandoCelda || ModalDetalleAbierto) return false;
            return !_todos.Any(f => f.Expandido);
        }
    }

    public void Refrescar()
    {
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return; // recién abierto
        if (!PuedeRefrescarSolo) return;
        Consultar();
    }

    /// <summary>Tasa de IVA de la empresa (19% si no está configurada o no se puede leer).</summary>
    private static double TasaIva()
    {
        try
        {
            using var conn = Db.Open();
            double t = Db.Scalar<double>(conn, "SELECT iva FROM config_empresa WHERE id = 1");
            return t > 0 ? t : 0.19;
        }
        catch
        {
            return 0.19;
        }
    }

    private static double D(object? o)
        => o is null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);

    /// <summary>
    /// Margen por producto (vendidos en el periodo) + totales. Función
    /// estática para probarla sin UI. Por línea: NetoVenta = Σ cant·precio·(1−dcto),
    /// Costo = Σ cant·costo (costo snapshot congelado del momento de la venta, con
    /// fallback a `productos.costo_promedio` y luego `productos.costo`), Margen = NetoVenta − Costo. Con `sinIva`, los
    /// productos con IVA se llevan a neto (÷ 1+tasa) y los exentos no cambian.
    /// </summary>
    public static ResultadoMargen Margen(int meses, bool soloPerdida, bool sinIva, DateTime? hoy = null)
    {
        var hasta = hoy ?? DateTime.Today;
        var desde = hasta.AddMonths(-meses);
        double tasa = TasaIva();
        using var conn = Db.Open();

        // Only products with at least one qualifying sale line appear: the inner JOINs drop
        // products never sold in the period, and HAVING drops those whose quantities sum to zero.
        var filas = Db.Query(conn, @"
            SELECT p.id, p.codigo, p.nombre,
                   COALESCE(p.costo, 0) AS costo,
                   COALESCE(p.iva_exento, 0) AS iva_exento,
                   COALESCE(p.precio_venta, 0) AS precio_venta,
                   cat.nombre AS categoria,
                   COALESCE(SUM(vd.cantidad), 0) AS unidades_vendidas,
                   COALESCE(SUM(vd.cantidad * vd.precio_unitario * (1 - COALESCE(vd.descuento, 0) / 100.0)), 0) AS venta_neta,
                   COALESCE(SUM(vd.cantidad * COALESCE(NULLIF(vd.costo_unitario, 0), NULLIF(p.costo_promedio, 0), p.costo, 0)), 0) AS costo_total,
                   COALESCE(SUM(vd.cantidad * (vd.precio_unitario * (1 - COALESCE(vd.descuento, 0) / 100.0) - COALESCE(NULLIF(vd.costo_unitario, 0), NULLIF(p.costo_promedio, 0), p.costo, 0))), 0) AS margen_total,
                   CASE WHEN SUM(vd.cantidad) > 0 THEN SUM(vd.cantidad * vd.precio_unitario * (1 - COALESCE(vd.descuento, 0) / 100.0)) / SUM(vd.cantidad) ELSE 0 END AS precio_prom
              FROM productos p
              LEFT JOIN categorias cat ON cat.id = p.categoria_id
              JOIN ventas_detalles vd ON vd.producto_id = p.id
              JOIN ventas v ON v.id = vd.venta_id
                   AND v.es_venta = 1
                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                   AND COALESCE(v.borrado, 0) = 0
                   AND v.fecha BETWEEN $desde AND $hasta
             WHERE p.activo = 1 AND COALESCE(p.borrado, 0) = 0
             GROUP BY p.id
            HAVING unidades_vendidas > 0
             ORDER BY margen_total DESC",
            ("$desde", desde.ToString("yyyy-MM-dd") + " 00:00:00"),
            ("$hasta", hasta.ToString("yyyy-MM-dd") + " 23:59:59"));

        var productos = new List<MargenFila>();
        double totalMargen = 0, totalVenta = 0, totalCosto = 0;
        int conPerdida = 0;
        foreach (var f in filas)
        {
            bool exento = D(f["iva_exento"]) != 0;
            // Example with tasa 0.19: a line worth 11900 with tax becomes 11900 / 1.19 = 10000
            // net. Exempt products keep div = 1 in both modes.
            double div = sinIva && !exento ? 1 + tasa : 1;   // ÷ (1+tasa) solo en modo neto y si el producto no es exento
            double ventaNeta = Math.Round(D(f["venta_neta"]) / div, 2);
            double costoTotal = Math.Round(D(f["costo_total"]) / div, 2);
            // The margin is divided directly from the SQL sum, not taken as venta − costo after
            // rounding, so it may differ by a cent from the two rounded columns.
            double margen = Math.Round(D(f["margen_total"]) / div, 2);   // = Σ qty·(neto − costo/div): el margen se lleva a neto igual que la venta y el costo
            var fila = new MargenFila
            {
                Id = Convert.ToInt64(f["id"]),
                Codigo = (Convert.ToString(f["codigo"]) ?? "").Trim(),
                Nombre = (Convert.ToString(f["nombre"]) ?? "").Trim(),
                Categoria = (Convert.ToString(f["categoria"]) ?? "").Trim(),
                Unidades = D(f["unidades_vendidas"]),
                PrecioProm = Math.Round(D(f["precio_prom"]) / div, 2),
                IvaExento = exento,
                Costo = Math.Round(D(f["costo"]) / div, 2),
                PrecioVenta = Math.Round(D(f["precio_venta"]) / div, 2),
                VentaNeta = ventaNeta,
                MargenTotal = margen,
                MargenPct = ventaNeta > 0 ? Math.Round(margen / ventaNeta * 100, 2) : 0,
            };
            // Edit and shown text start equal; GuardarCampo compares them to detect whether the
            // user actually typed something. Both are rounded to whole pesos.
            fila.CostoEdit = fila.CostoMostrado = Math.Round(fila.Costo).ToString(CultureInfo.InvariantCulture);
            fila.PrecioEdit = fila.PrecioMostrado = Math.Round(fila.PrecioVenta).ToString(CultureInfo.InvariantCulture);
            if (margen < 0) conPerdida++;
            totalMargen += margen;
            totalVenta += ventaNeta;
            totalCosto += costoTotal;
            productos.Add(fila);
        }

        // The filter is applied after the loop, so the totals and the loss count always cover
        // every sold product, not just the ones listed.
        if (soloPerdida)
            productos = productos.Where(f => f.MargenTotal < 0).ToList();

        // The global % is weighted by sales (total margin ÷ total sales), not an average of the
        // per-product percentages.
        double pctGlobal = totalVenta > 0 ? Math.Round(totalMargen / totalVenta * 100, 2) : 0;
        return new ResultadoMargen(productos, totalMargen, totalVenta, totalCosto, pctGlobal, conPerdida);
    }

    [RelayCommand]
    private void Consultar()
    {
        ResultadoMargen r;
        try
        {
            r = Margen(Meses, SoloPerdida, SinIva);
        }
        catch (Exception ex)
        {
            Dialogo.Avisar("Error: " + ex.Message, null, "");
            return;
        }
        // Closes the detail before replacing _todos, because the open row belongs to the old list
        // and would no longer be found in it.
        CerrarDetalle();
        _todos = r.Productos;
        TotalMargenTexto = ReporteIngresosMedioPagoViewModel.Clp(r.TotalMargen);
        GlobalPctTexto = r.MargenPctGlobal.ToString("0.##", RankingBloque.Cl) + "%";
        ConPerdidaTexto = r.ConPerdida.ToString();
        Render();
    }

    private void Render()
    {
        string q = (Filtro ?? "").Trim().ToLowerInvariant();
        IEnumerable<MargenFila> vista = _todos;
        if (q.Length > 0)
            vista = vista.Where(p => p.Codigo.ToLowerInvariant().Contains(q) || p.Nombre.ToLowerInvariant().Contains(q) || p.Categoria.ToLowerInvariant().Contains(q));

        var cmpNombre = StringComparer.Create(RankingBloque.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        var cmpCodigo = StringComparer.Create(RankingBloque.Cl, false);
        // Code and name sort as text under RankingBloque.Cl. Any other column sorts numerically
        // through Valor, and an unknown column falls back to total margin.
        var ordenado = _sortCol switch
        {
            "codigo" => _sortAsc ? vista.OrderBy(p => p.Codigo, cmpCodigo) : vista.OrderByDescending(p => p.Codigo, cmpCodigo),
            "nombre" => _sortAsc ? vista.OrderBy(p => p.Nombre, cmpNombre) : vista.OrderByDescending(p => p.Nombre, cmpNombre),
            _ => _sortAsc ? vista.OrderBy(Valor) : vista.OrderByDescending(Valor),
        };
        var lista = ordenado.ToList();

        Encabezados = new MargenEncabezados(_sortCol, _sortAsc);
        ConteoTexto = $"({lista.Count})";
        Visibles = lista;
        SinProductos = lista.Count == 0;
    }

    private double Valor(MargenFila p) => _sortCol switch
    {
        "unidades" => p.Unidades,
        "precio_prom" => p.PrecioProm,
        "costo" => p.Costo,
        "precio_venta" => p.PrecioVenta,
        "venta_neta" => p.VentaNeta,
        "margen_pct" => p.MargenPct,
        _ => p.MargenTotal,
    };

    [RelayCommand]
    private void Ordenar(string col)
    {
        if (_sortCol == col) _sortAsc = !_sortAsc;
        else { _sortCol = col; _sortAsc = col is "codigo" or "nombre"; }
        Render();
    }

    // ---------- modal: ventas del producto en foco ----------

    /// <summary>Click en la fila: abre el modal con sus ventas al instante (click de nuevo para cerrar).</summary>
    [RelayCommand]
    private void AlternarDetalle(MargenFila? fila)
    {
        if (fila is null) return;
        // A second click on the row already in focus closes the modal instead of reopening it.
        if (fila.Expandido && ReferenceEquals(FilaDetalle, fila)) { CerrarDetalle(); return; }
        // Una sola fila en foco: colapsa la anterior antes de enfocar la nueva.
        foreach (var f in _todos.Where(f => f.Expandido && !ReferenceEquals(f, fila))) f.Expandido = false;
        ErrorDetalle = "";
        fila.Expandido = true;          // marca la fila cliqueada (resaltado)…
        // Sales are loaded only once per row and kept in fila.Ventas. They are reloaded only when
        // Consultar rebuilds the rows or the user retries.
        if (fila.Ventas == null) CargarVentas(fila);
        FilaDetalle = fila;             // …y el modal muestra sus ventas
    }

    private void CargarVentas(MargenFila fila)
    {
        try
        {
            fila.Ventas = VentasProducto(fila.Id, Meses, SinIva);
        }
        catch (Exception ex)
        {
            // An empty list is set on failure so the modal can still open, showing ErrorDetalle in
            // place of the sales.
            fila.Ventas = Array.Empty<MargenVentaFila>();
            ErrorDetalle = "No se pudieron cargar las ventas del producto: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ReintentarDetalle()
    {
        if (FilaDetalle is null) return;
        ErrorDetalle = "";
        CargarVentas(FilaDetalle);
    }

    [RelayCommand]
    private void CerrarDetalle()
    {
        if (FilaDetalle is not null) FilaDetalle.Expandido = false;
        // Also clears any other expanded row, so PuedeRefrescarSolo can allow automatic refreshes
        // again.
        foreach (var f in _todos.Where(f => f.Expandido)) f.Expandido = false;
        ErrorDetalle = "";
        FilaDetalle = null;
    }

    /// <summary>
    /// Las ventas de UN producto en el periodo, línea por línea con costo y
    /// ganancia, para el modal de detalle.
    /// </summary>
    public static List<MargenVentaFila> VentasProducto(long productoId, int meses, bool sinIva, DateTime? hoy = null)
    {
        var hasta = hoy ?? DateTime.Today;
        var desde = hasta.AddMonths(-meses);
        double tasa = TasaIva();
        using var conn = Db.Open();
        var filas = Db.Query(conn, @"
            SELECT v.id AS venta_id, v.fecha, v.tipo_documento, v.doc_numero,
                   COALESCE(NULLIF(TRIM(v.razon_social), ''), COALESCE(c.razon_social, '')) AS cliente,
                   vd.cantidad, vd.precio_unitario,
                   COALESCE(vd.descuento, 0) AS descuento,
                   (vd.cantidad * vd.precio_unitario * (1 - COALESCE(vd.descuento, 0) / 100.0)) AS subtotal,
                   NULLIF(vd.costo_unitario, 0) AS costo_unitario,
                   COALESCE(p.iva_exento, 0) AS iva_exento,
                   v.estado_pago
              FROM ventas v
              JOIN ventas_detalles vd ON vd.venta_id = v.id
              LEFT JOIN clientes c ON c.id = v.id_cliente
              LEFT JOIN productos p ON p.id = vd.producto_id
             WHERE vd.producto_id = $pid
               AND v.es_venta = 1
               AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
               AND COALESCE(v.borrado, 0) = 0
               AND v.fecha BETWEEN $desde AND $hasta
             ORDER BY v.fecha DESC, v.id DESC",
            ("$pid", productoId),
            ("$desde", desde.ToString("yyyy-MM-dd") + " 00:00:00"),
            ("$hasta", hasta.ToString("yyyy-MM-dd") + " 23:59:59"));
        return filas.Select(f =>
        {
            bool exento = D(f["iva_exento"]) != 0;
            double div = sinIva && !exento ? 1 + tasa : 1;
            double qty = D(f["cantidad"]);
            double neto = D(f["subtotal"]) / div;            // la línea ya neta de descuento
            // Unlike Margen, there is no fallback to the product cost here: a line with no saved
            // cost counts as cost 0, and its whole subtotal shows as profit.
            double cost = qty * D(f["costo_unitario"]) / div;
            return new MargenVentaFila
            {
                VentaId = Convert.ToInt64(f["venta_id"]),
                Fecha = f["fecha"]?.ToString() ?? "",
                DocNumero = Convert.ToString(f["doc_numero"]) ?? "",
                Cliente = Convert.ToString(f["cliente"]) ?? "",
                Estado = Convert.ToString(f["estado_pago"]) ?? "",
                Cantidad = qty,
                PrecioLinea = Math.Round(D(f["precio_unitario"]) / div, 2),
                Subtotal = neto,
                Costo = cost,
                Margen = neto - cost,
            };
        }).ToList();
    }

    // ---------- edición inline: costo y precio de venta ----------

    /// <summary>
    /// Guarda una edición inline del costo o del precio: el texto de la celda se
    /// parsea y, solo si el valor cambió, se recalcula la fila online y se persiste
    /// blando en `productos` (el mismo camino que el editor de Productos) —
    /// el reporte queda vivo sin recargar la consulta. En modo neto el valor se
    /// vuelve a llevar a bruto (× 1+tasa) al persistir, de modo que el reporte
    /// sigue coherente en cualquier modo. Con error de BD: se avisa.
    /// </summary>
    public void GuardarCampo(MargenFila fila, string campo)
    {
        bool esCosto = campo == "costo";
        var texto = (esCosto ? fila.CostoEdit : fila.PrecioEdit) ?? "";
        // The displayed text is compared before parsing, so leaving a cell without typing causes
        // no UPDATE.
        if (texto == (esCosto ? fila.CostoMostrado : fila.PrecioMostrado)) return;   // sin cambios = no-op, sin UPDATE
        if (!double.TryParse(
            texto.Trim().Replace(".", "").Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var nuevo))
        {
            if (esCosto) fila.CostoEdit = fila.CostoMostrado; else fila.PrecioEdit = fila.PrecioMostrado;
            return;
        }
        double actual = esCosto ? fila.Costo : fila.PrecioVenta;
        // The displayed text is updated even when the value doesn't change, so the next compare on
        // line 385 matches what the user last typed.
        if (esCosto) fila.CostoMostrado = texto; else fila.PrecioMostrado = texto;
        if (Math.Abs(nuevo - actual) < 1e-7) return;                                 // igual al valor actual = no-op
        if (esCosto) fila.Costo = nuevo; else fila.PrecioVenta = nuevo;
        // The row and the totals are recalculated before saving, so the screen changes even if the
        // UPDATE fails afterwards. On error, only the error flag and the warning show it.
        fila.Recalcular();
        RecalcularGlobal();
        // In net mode the typed value is net, so it is converted back to gross before saving.
        // Example: 10000 × 1.19 = 11900. Exempt products are saved as typed.
        double aGuardar = SinIva && !fila.IvaExento ? Math.Round(nuevo * (1 + TasaIva()), 4) : nuevo; // "modo neto": ×(1+tasa) al guardar
        string? error = null;
        try
        {
            using var conn = Db.Open();
            if (esCosto)
                Db.Execute(conn, @"UPDATE productos SET costo = $c, costo_promedio = $c,
                                        updated_at = datetime('now','localtime') WHERE id = $id",
                    ("$c", aGuardar), ("$id", fila.Id));
            else
                Db.Execute(conn, @"UPDATE productos SET precio_venta = $p,
                                        updated_at = datetime('now','localtime') WHERE id = $id",
                    ("$p", aGuardar), ("$id", fila.Id));
        }
        catch (Exception ex) { error = ex.Message; }
        if (esCosto) { fila.CostoError = error != null; fila.CostoGuardado = error == null; }
        else { fila.PrecioError = error != null; fila.PrecioGuardado = error == null; }
        if (error != null) { Dialogo.Avisar(error.Length > 0 ? error : "Error al guardar", null, ""); return; }
        // The "saved" mark is cleared after 1.2 s. Error marks stay until the next save.
        DispatcherTimer.RunOnce(() => { if (esCosto) fila.CostoGuardado = false; else fila.PrecioGuardado = false; },
            TimeSpan.FromMilliseconds(1200));
    }

    private void RecalcularGlobal()
    {
        // Totals are summed over _todos, the loaded list, not over the filtered view. With "solo
        // pérdida" that list only holds loss-making products, so here the totals cover just those,
        // unlike after Consultar.
        double totalMargen = _todos.Sum(p => p.MargenTotal);
        double totalVenta = _todos.Sum(p => p.VentaNeta);
        TotalMargenTexto = ReporteIngresosMedioPagoViewModel.Clp(totalMargen);
        // This uses one decimal while Consultar uses "0.##", so the same % can look different
        // after an inline edit.
        GlobalPctTexto = (totalVenta > 0 ? (totalMargen / totalVenta * 100).ToString("0.0", RankingBloque.Cl) : "0") + "%";
        ConPerdidaTexto = _todos.Count(p => p.MargenTotal < 0).ToString();
    }

    /// <summary>
    /// _listo blocks these handlers while the constructor sets the initial values, so the
    /// constructor's explicit Consultar runs only once.
    /// </summary>
    partial void OnPeriodoSelChanged(ComboItem? value) { if (_listo) Consultar(); }
    partial void OnIvaSelChanged(ComboItem? value) { if (_listo) Consultar(); }
    partial void OnSoloPerdidaChanged(bool value) { if (_listo) Consultar(); }
    /// <summary>
    /// The text filter only re-renders the rows already loaded; it doesn't query the database
    /// again.
    /// </summary>
    partial void OnFiltroChanged(string value) { if (_listo) Render(); }
    partial void OnFilaDetalleChanged(MargenFila? value) => OnPropertyChanged(nameof(ResumenDetalle));

    /// <summary>Resultado de <see cref="Margen"/>: las filas + los totales que muestra la barra.</summary>
    public record ResultadoMargen(List<MargenFila> Productos, double TotalMargen, double TotalVenta, double TotalCosto,
                                  double MargenPctGlobal, int ConPerdida);
}
