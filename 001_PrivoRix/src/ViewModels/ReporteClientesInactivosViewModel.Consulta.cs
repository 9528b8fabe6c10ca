/*
 * Builds a report of customers who bought within the last N years but whose latest non-voided sale
 * is older than M months, keeping only those with at least a minimum number of invoices. Cargar
 * runs the SQL, attaches each customer's distinct product names and stores the full result in
 * _todas. Pintar then filters that list in memory by search text and product terms, sorts it by
 * _orden/_ordenAsc and publishes Filas and the totals. Typing in either box and Ordenar only
 * repaint; Consultar and Refrescar query again. AbrirFacturas loads one customer's invoices with
 * their line items into the modal.
 */
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Equivalente de ReporteClientesInactivosPage.tsx — clientes que han
/// comprado antes pero están inactivos hace N meses, con filtro de min
/// compras (3+ = recurrentes). Lista navegable + modal con detalle de
/// facturas READ-ONLY (sin gestor/SII/cobranza).
/// </summary>
public partial class ReporteClientesInactivosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Flag = "rep_clientes_inactivos";

    // En vivo — post-venta: recién abierta no contradice lo que el usuario
    // veía cuando abrió la página.
    private readonly DateTime _abiertaEn;
    // MesesSel/AniosSel/MinComprasSel: los filtros se eligen con un click en
    // la lista, no se tipean — así no hay nada que limpiar.
    [ObservableProperty]
    private ComboItem _mesesSel;

    [ObservableProperty]
    private ComboItem _aniosSel;

    [ObservableProperty]
    private ComboItem _minComprasSel;

    [ObservableProperty]
    private bool _modalAbierto;

    /// <summary>
    /// Starts false with _orden "total", so the first paint is total descending, the same order the
    /// SQL returns.
    /// </summary>
    private bool _ordenAsc;

    public DialogoInv Dialogo { get; } = new();

    // Flag de vivo: la página lee ventas/clientes — ese es su fingerprint.
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "clientes" };

    public List<ComboItem> Meses { get; } = new()
    {
        new(1, "1 mes"),
        new(3, "3 meses"),
        new(6, "6 meses"),
        new(12, "12 meses"),
        new(24, "24 meses"),
    };
    public List<ComboItem> Anios { get; } = new()
    {
        new(1, "1 año"),
        new(2, "2 años"),
        new(3, "3 años"),
        new(5, "5 años"),
    };
    public List<ComboItem> MinCompras { get; } = new()
    {
        new(1, "≥ 1 (todos)"),
        new(2, "≥ 2"),
        new(3, "≥ 3 (recurrentes)"),
        new(5, "≥ 5"),
        new(10, "≥ 10 (VIP)"),
    };

    // Filtro del producto — reactivo, no se confirma (como el original: un
    // Input controlado que actualiza al teclear).
    [ObservableProperty]
    private string _filtroProductos = "";

    [ObservableProperty]
    private string _busqueda = "";

    [ObservableProperty]
    private string _totalOportunidad = "$0";

    [ObservableProperty]
    private IReadOnlyList<ClienteInactivoRow> _filas = Array.Empty<ClienteInactivoRow>();

    [ObservableProperty]
    private string _conteo = "";

    [ObservableProperty]
    private string _mensaje = "Cargando...";

    [ObservableProperty]
    private string _modalCliente = "—";

    [ObservableProperty]
    private IReadOnlyList<FacturaClienteRow> _facturas = Array.Empty<FacturaClienteRow>();

    [ObservableProperty]
    private string _facturasConteo = "";

    [ObservableProperty]
    private string _facturasTotal = "$0";

    [ObservableProperty]
    private string _modalMensaje = "";

    /// <summary>
    /// Full query result, untouched by search or sort; Pintar always starts from it, so clearing a
    /// filter needs no new query.
    /// </summary>
    private List<ClienteInactivoRow> _todas = new();
    private string _orden = "total";

    public ReporteClientesInactivosViewModel()
    {
        // Defaults are 3 months inactive, a 2-year lookback and at least 3 invoices.
        MesesSel = Meses[1];
        AniosSel = Anios[1];
        MinComprasSel = MinCompras[2];
        Cargar();
        // Stamped after the first load; Refrescar measures its 2-second grace from here.
        _abiertaEn = DateTime.Now;
    }

    /// <summary>
    /// Auto-refresh waits while a dialog or the invoice modal is open, so reloading cannot replace
    /// data the user is reading.
    /// </summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto && !ModalAbierto;

    public void Refrescar()
    {
        // The constructor has just loaded, so a refresh arriving within 2 seconds of opening is
        // skipped rather than running the same query twice.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2)
        {
            return;
        }
        Cargar();
    }

    /// <summary>Columna y sentido actuales — la página se redibuja sola.</summary>
    public string Orden => _orden;
    public bool OrdenAsc => _ordenAsc;

    [RelayCommand]
    private void Consultar() => Cargar();

    [RelayCommand]
    private void CerrarModal() => ModalAbierto = false;

    partial void OnFiltroProductosChanged(string value) => Pintar();

    partial void OnBusquedaChanged(string value) => Pintar();

    /// <summary>La BD devuelve los NULL como null / "null" / "&lt;null&gt;"
    /// (vimos los tres) — los dejamos vacíos antes de que lleguen a la grilla.</summary>
    internal static string Limpio(object? v)
    {
        // Convert.ToString turns null into an empty string, and Trim removes padding, so " NULL "
        // and null both end up as "".
        var s = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim();
        return s.ToLowerInvariant() is "null" or "<null>" ? "" : s;
    }

    /// <summary>yyyy-MM-dd → dd-MM-yyyy. Cortar simplemente "10 chars" antes
    /// mostraba 2026-05-12 en este reporte y 12-05-2026 en el de rentabilidad
    /// (que reordena) — la fecha no puede cambiar de formato entre pantallas.</summary>
    internal static string FechaDmy(string? s, string vacio)
    {
        var t = Limpio(s);
        // Values shorter than a full yyyy-MM-dd date are returned unchanged, or as the caller's
        // placeholder when empty.
        if (t.Length < 10)
        {
            return t.Length == 0 ? vacio : t;
        }
        // Only the first 10 characters are split, so a time suffix is dropped: "aaaa-mm-dd hh:mm"
        // becomes "dd-mm-aaaa".
        var p = t[..10].Split('-');
        // A value that does not split into three non-empty parts is returned as it is, not
        // reordered.
        if (p.Length != 3 || !p.All(x => x.Length > 0))
        {
            return t;
        }
        return $"{p[2]}-{p[1]}-{p[0]}";
    }

    private void Cargar()
    {
        // Ids outside the list values fall back to 3 months; the same applies to years below
        // (fallback 2) and to minimum purchases, which are clamped to 1–100.
        var meses = (int)(MesesSel?.Id ?? 3);
        if (meses is not (1 or 3 or 6 or 12 or 24))
        {
            meses = 3;
        }
        var anios = (int)(AniosSel?.Id ?? 2);
        if (anios is not (1 or 2 or 3 or 5))
        {
            anios = 2;
        }
        var minCompras = Math.Clamp((int)(MinComprasSel?.Id ?? 3), 1, 100);

        var hoy = DateTime.Today;
        // Both bounds are formatted as yyyy-MM-dd, so the SQL compares them as text. With 3 months
        // and 2 years, a customer last seen four months ago with 3 invoices in the last two years
        // qualifies, while one last seen two months ago does not.
        var desde = hoy.AddYears(-anios).ToString("yyyy-MM-dd");
        var umbral = hoy.AddMonths(-meses).ToString("yyyy-MM-dd");

        var lista = new List<ClienteInactivoRow>();
        try
        {
            using var conn = Db.Open();
            // The window applies to every counted sale, so facturas and total_historico cover only
            // the lookback years. HAVING then drops customers below the minimum or with a purchase
            // on or after the threshold. dias_sin_comprar is the julianday difference truncated to
            // an integer.
            foreach (var r in Db.Query(
                conn,
                """
                SELECT c.id,
                       c.rut,
                       c.razon_social AS cliente,
                       c.contacto,
                       c.telefono,
                       c.email,
                       c.comuna,
                       COUNT(DISTINCT v.id) AS facturas,
                       COALESCE(SUM(v.total), 0) AS total_historico,
                       MAX(date(v.fecha)) AS ultima_compra,
                       CAST(julianday($hoy) - julianday(MAX(date(v.fecha))) AS INTEGER) AS dias_sin_comprar
                  FROM clientes c
                  JOIN ventas v ON v.id_cliente = c.id
                 WHERE v.es_venta = 1
                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                   AND v.fecha >= $desde
                   AND COALESCE(c.borrado, 0) = 0
                 GROUP BY c.id
                HAVING facturas >= $min
                   AND ultima_compra < $umbral
                 ORDER BY total_historico DESC
                """,
                ("$hoy", hoy.ToString("yyyy-MM-dd")),
                ("$desde", desde),
                ("$min", minCompras),
                ("$umbral", umbral)))
            {
                lista.Add(new ClienteInactivoRow
                {
                    Id = Convert.ToInt64(r["id"]),
                    Rut = Limpio(r["rut"]),
                    Cliente = Limpio(r["cliente"]),
                    Contacto = Limpio(r["contacto"]),
                    Telefono = Limpio(r["telefono"]),
                    Email = Limpio(r["email"]),
                    Comuna = Limpio(r["comuna"]),
                    Facturas = Convert.ToInt32(r["facturas"]),
                    TotalHistorico = Convert.ToDouble(r["total_historico"] ?? 0),
                    UltimaCompra = Limpio(r["ultima_compra"]),
                    DiasSinComprar = Convert.ToInt32(r["dias_sin_comprar"] ?? 0),
                });
            }

            // Productos comprados por cada cliente en el rango, sin repetir.
            if (lista.Count > 0)
            {
                // Ids are longs formatted with the invariant culture and joined into the IN list;
                // the second query reuses the same date and voided-sale conditions.
                var ids = string.Join(",", lista.Select(f =>
                    f.Id.ToString(CultureInfo.InvariantCulture)));
                var prodsPorCliente = new Dictionary<long, List<string>>();
                foreach (var r in Db.Query(
                    conn,
                    $"""
                    SELECT DISTINCT v.id_cliente AS cid, p.nombre
                      FROM ventas v
                      JOIN ventas_detalles vd ON vd.venta_id = v.id
                      JOIN productos p ON p.id = vd.producto_id
                     WHERE v.es_venta = 1
                       AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                       AND v.fecha >= $desde
                       AND v.id_cliente IN ({ids})
                    """,
                    ("$desde", desde)))
                {
                    var cid = Convert.ToInt64(r["cid"]);
                    // Groups product names under their customer id; one list per customer, created
                    // on first sight.
                    if (!prodsPorCliente.TryGetValue(cid, out var l))
                    {
                        prodsPorCliente[cid] = l = new List<string>();
                    }
                    l.Add(Convert.ToString(r["nombre"]) ?? "");
                }
                var cmp = StringComparer.Create(
                    InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
                foreach (var fila in lista)
                {
                    if (prodsPorCliente.TryGetValue(fila.Id, out var prods))
                    {
                        // SQL DISTINCT is exact, so Distinct here also merges names that differ
                        // only in case or accents, then sorts them with the same comparer.
                        fila.Productos = string.Join(", ", prods.Distinct(cmp).OrderBy(x => x, cmp));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the previous _todas stays in place and nothing is repainted, so the grid
            // keeps showing the last successful result.
            Dialogo.Avisar($"Error SQL: {ex.Message}");
            return;
        }
        _todas = lista;
        Pintar();
    }

    /// <summary>Ordena por la columna clickeada; el mismo título invierte
    /// el sentido.</summary>
    public void Ordenar(string columna)
    {
        if (_orden == columna)
        {
            _ordenAsc = !_ordenAsc;
        }
        else
        {
            _orden = columna;
            // A new column starts ascending only for the name; numeric and date columns start
            // descending. Clicking "dias" twice gives most days first, then fewest.
            _ordenAsc = columna == "cliente";
        }
        Pintar();
    }

    private void Pintar()
    {
        // The search text is lowercased but not trimmed, so a trailing space is part of the match.
        var q = Busqueda.ToLowerInvariant();
        var f = FiltroProductos.ToLowerInvariant().Trim();

        IEnumerable<ClienteInactivoRow> visibles = _todas;
        if (q.Length > 0)
        {
            // A match on either the name or the RUT keeps the row.
            visibles = visibles.Where(c =>
                c.Cliente.ToLowerInvariant().Contains(q)
                || c.Rut.ToLowerInvariant().Contains(q));
        }
        if (f.Length > 0)
        {
            // Terms are comma-separated and combined with OR: "aceite, filtro" keeps customers
            // whose product list contains either word.
            var terminos = f.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            visibles = visibles.Where(c =>
            {
                var prods = c.Productos.ToLowerInvariant();
                return terminos.Any(t => prods.Contains(t));
            });
        }

        var cmp = StringComparer.Create(
            InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        // "ultima" sorts the yyyy-MM-dd text ordinally, which is chronological. Any other key,
        // including "total" and unknown names, falls to the numeric branch, where only "dias" and
        // "facturas" are recognised and everything else sorts by historical total.
        List<ClienteInactivoRow> filas = _orden switch
        {
            "cliente" => (_ordenAsc
                ? visibles.OrderBy(c => c.Cliente, cmp)
                : visibles.OrderByDescending(c => c.Cliente, cmp)).ToList(),
            "ultima" => (_ordenAsc
                ? visibles.OrderBy(c => c.UltimaCompra, StringComparer.Ordinal)
                : visibles.OrderByDescending(c => c.UltimaCompra, StringComparer.Ordinal)).ToList(),
            _ => (_ordenAsc
                ? visibles.OrderBy(c => _orden == "dias" ? c.DiasSinComprar
                    : _orden == "facturas" ? c.Facturas : c.TotalHistorico)
                : visibles.OrderByDescending(c => _orden == "dias" ? c.DiasSinComprar
                    : _orden == "facturas" ? c.Facturas : c.TotalHistorico)).ToList(),
        };
        Filas = filas;
        // The opportunity total sums only the rows currently visible, so it follows the search and
        // product filters.
        TotalOportunidad = "$" + InvComun.N0(filas.Sum(c => c.TotalHistorico));
        Conteo = $"({filas.Count} clientes)";
        Mensaje = filas.Count == 0 ? "Sin resultados — ajusta filtros" : "";
    }

    /// <summary>Click en la fila — muestra las facturas del cliente en el
    /// rango activo del filtro. Detalle para presupuestar una reposición o
    /// llamar y preguntar qué pasó.</summary>
    public void AbrirFacturas(ClienteInactivoRow fila)
    {
        // The modal fields are reset before the query so the previous customer's invoices never
        // show while this one loads.
        ModalCliente = fila.Cliente.Length == 0 ? "—" : fila.Cliente;
        Facturas = Array.Empty<FacturaClienteRow>();
        FacturasConteo = "";
        FacturasTotal = "$0";
        ModalMensaje = "Cargando...";
        ModalAbierto = true;

        // Uses the same years filter as the report, but falls back to 3 years here instead of the
        // 2 used in Cargar.
        var anios = (int)(AniosSel?.Id ?? 3);
        if (anios is not (1 or 2 or 3 or 5))
        {
            anios = 3;
        }
        var desde = DateTime.Today.AddYears(-anios).ToString("yyyy-MM-dd");

        try
        {
            using var conn = Db.Open();
            var cabeceras = Db.Query(
                conn,
                """
                SELECT v.id,
                       date(v.fecha) AS fecha,
                       v.doc_numero,
                       v.tipo_documento,
                       v.total,
                       v.estado_pago
                  FROM ventas v
                 WHERE v.id_cliente = $cid
                   AND v.es_venta = 1
                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                   AND v.fecha >= $desde
                 ORDER BY v.fecha DESC
                """,
                ("$cid", fila.Id),
                ("$desde", desde)).Select(r => new FacturaClienteRow
                {
                    Id = Convert.ToInt64(r["id"]),
                    Fecha = Limpio(r["fecha"]),
                    DocNumero = Limpio(r["doc_numero"]),
                    TipoDocumento = Limpio(r["tipo_documento"]),
                    Total = Convert.ToDouble(r["total"] ?? 0),
                    EstadoPago = Limpio(r["estado_pago"]),
                }).ToList();

            if (cabeceras.Count > 0)
            {
                // Indexes headers by id so each detail row can be attached to its invoice in one
                // pass.
                var porId = cabeceras.ToDictionary(x => x.Id);
                var ids = string.Join(",", cabeceras.Select(f =>
                    f.Id.ToString(CultureInfo.InvariantCulture)));
                // Lines are read in vd.id order, so each invoice keeps its items in the order they
                // were stored.
                foreach (var r in Db.Query(
                    conn,
                    $"""
                    SELECT vd.venta_id,
                           p.codigo,
                           p.nombre AS producto,
                           vd.cantidad,
                           vd.precio_unitario,
                           vd.subtotal
                      FROM ventas_detalles vd
                      JOIN productos p ON p.id = vd.producto_id
                     WHERE vd.venta_id IN ({ids})
                     ORDER BY vd.id ASC
                    """))
                {
                    // Detail rows whose venta_id is not among the loaded headers are skipped.
                    if (porId.TryGetValue(Convert.ToInt64(r["venta_id"]), out var f))
                    {
                        f.Items.Add(new FacturaClienteItem
                        {
                            Codigo = Limpio(r["codigo"]),
                            Producto = Limpio(r["producto"]),
                            Cantidad = Convert.ToDouble(r["cantidad"] ?? 0),
                            PrecioUnitario = Convert.ToDouble(r["precio_unitario"] ?? 0),
                            Subtotal = Convert.ToDouble(r["subtotal"] ?? 0),
                        });
                    }
                }
            }
            Facturas = cabeceras;
            // Uses the singular "factura" only for exactly one invoice.
            FacturasConteo = $"{cabeceras.Count} factura{(cabeceras.Count == 1 ? "" : "s")}";
            FacturasTotal = "$" + InvComun.N0(cabeceras.Sum(f => f.Total));
            ModalMensaje = cabeceras.Count == 0 ? "Sin facturas" : "";
        }
        catch (Exception ex)
        {
            // The modal stays open and shows the error text; Facturas keeps the empty list set
            // when the modal opened.
            ModalMensaje = ex.Message;
        }
    }
}
