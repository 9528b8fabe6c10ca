/*
 * Lists active products that were never sold or whose last valid sale is at least a chosen number
 * of days old, with their idle capital (stock times cost). Cargar runs the query, works out day
 * counts in C#, stores the rows sorted by capital, sets the totals and calls Pintar. Pintar
 * filters that stored list by the search text, sorts it by the column picked through Ordenar, and
 * publishes Filas, Conteo and Mensaje. Search and sort changes only repaint; a new day window or
 * stock filter takes effect on the next Cargar.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels
{
    /// <summary>Fila del reporte.</summary>
    public class ProductoSinRotacionRow
    {
        public long    Id             { get; init; }
        public string  Codigo         { get; init; } = "";
        public string  Nombre         { get; init; } = "";
        public double  Stock          { get; init; }
        public double  Costo          { get; init; }
        public double  PrecioVenta    { get; init; }
        public string  Categoria      { get; init; } = "";
        public string  Subcategoria   { get; init; } = "";
        public string  UltimaVenta    { get; init; } = "";
        /// <summary>null = nunca se ha vendido.</summary>
        public int?    DiasSinVender  { get; init; }
        /// <summary>
        /// Example: stock 10 at cost 1500 gives 15000.
        /// </summary>
        public double  CapitalDormido => Stock * Costo;

        // ── Display ─────────────────────────────────────────────
        public bool   Nunca         => UltimaVenta.Length == 0;
        public string CodigoTexto   => Codigo.Length > 0 ? Codigo : "-";
        public string NombreTexto   => Nombre.Length > 0 ? Nombre : "-";
        public bool   TieneCategoria    => Categoria.Length > 0;
        public bool   TieneSubcategoria => Subcategoria.Length > 0;

        public string StockTexto   => Stock.ToString("#,##0.##", InvComun.Cl);
        public string PrecioTexto  => "$" + InvComun.N0(PrecioVenta);
        public string CostoTexto   => "$" + InvComun.N0(Costo);
        public string CapitalTexto => "$" + InvComun.N0(CapitalDormido);
        /// <summary>
        /// Nunca tests the empty date string, not DiasSinVender, so a row whose date failed to
        /// parse counts as sold with a null day count.
        /// </summary>
        public string UltimaTexto  => Nunca ? "—" : ReporteClientesInactivosViewModel.FechaDmy(UltimaVenta, "—");

        // Margen: chip de color por umbral (>20% verde, 5–20% ámbar, ≤5% rojo)
        public bool   TieneMargen   => PrecioVenta > 0 && Costo > 0;
        /// <summary>
        /// Margin is taken over sale price: price 1000 and cost 850 give 15, an amber chip. It is 0
        /// when either value is not positive, and then no chip flag is true.
        /// </summary>
        private double MargenPct    => TieneMargen
                                      ? (PrecioVenta - Costo) / PrecioVenta * 100.0
                                      : 0.0;
        /// <summary>
        /// Rounds away from zero, so 12.5 shows as "margen 13%".
        /// </summary>
        public string MargenTexto   => "margen " + Math.Round(MargenPct, MidpointRounding.AwayFromZero)
                                       .ToString("0", InvComun.Cl) + "%";
        public bool   MargenVerde   => TieneMargen && MargenPct > 20;
        public bool   MargenAmbar   => TieneMargen && MargenPct > 5 && MargenPct <= 20;
        public bool   MargenRojo    => TieneMargen && MargenPct <= 5;

        // Días sin vender: color semántico (rojo >365, ámbar el resto de los vendidos)
        public string DiasTexto     => DiasSinVender.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// A null day count is never greater than 365 in this lifted comparison, so a sold row with
        /// an unparsed date falls into amber. The row background works the same way: 200 days picks
        /// FilaAviso, and 100 days returns UnsetValue, which leaves the default background.
        /// </summary>
        public bool   DiasRojo      => !Nunca && DiasSinVender > 365;
        public bool   DiasAmbar     => !Nunca && !DiasRojo;

        // Fondo de fila: rojo suave para nunca vendidos o >365 días; ámbar para 181–365; transparente por defecto
        public object FondoFila     => Nunca || DiasSinVender > 365
                                      ? FilaCritica
                                      : DiasSinVender > 180
                                        ? FilaAviso
                                        : AvaloniaProperty.UnsetValue;
        /// <summary>
        /// Static immutable brushes, shared by every row instead of built per row.
        /// </summary>
        private static readonly IBrush FilaCritica = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
            Avalonia.Media.Color.Parse("#1FDC3545"));
        private static readonly IBrush FilaAviso = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
            Avalonia.Media.Color.Parse("#1FFFC107"));
    }

    public partial class ReporteProductosSinRotacionViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        public const string Flag = "rep_productos_sin_rotacion";
        /// <summary>
        /// Cargar reports query errors through this dialog, and PuedeRefrescarSolo blocks live
        /// refresh while it is open.
        /// </summary>
        public DialogoInv Dialogo { get; } = new();

        /// <summary>En vivo: se recarga si cambia ventas/productos/inventarios/categorias/subcategorias.</summary>
        public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } =
            new[] { "ventas", "productos", "inventarios", "categorias", "subcategorias" };

        /// <summary>
        /// These ids match the whitelist in Cargar; index 3 (180) is the default chosen by the
        /// constructor.
        /// </summary>
        public System.Collections.Generic.List<ComboItem> Dias { get; } = new()
        {
            new ComboItem(30,   "30 días"),
            new ComboItem(60,   "60 días"),
            new ComboItem(90,   "90 días"),
            new ComboItem(180,  "180 días (6 meses)"),
            new ComboItem(365,  "365 días (1 año)"),
            new ComboItem(730,  "730 días (2 años)"),
        };

        /// <summary>
        /// Declared null-forgiving because the constructor sets it before the first Cargar reads
        /// it.
        /// </summary>
        [ObservableProperty] private ComboItem _diasSel = null!;
        /// <summary>
        /// Read only when Cargar builds the SQL, so toggling it changes nothing until the next
        /// load.
        /// </summary>
        [ObservableProperty] private bool     _soloConStock = true;
        [ObservableProperty] private string   _busqueda     = "";
        [ObservableProperty] private string   _capitalTotal = "$0";
        [ObservableProperty] private string   _unidadesTexto = "0 unidades";
        [ObservableProperty] private System.Collections.Generic.IReadOnlyList<ProductoSinRotacionRow> _filas = Array.Empty<ProductoSinRotacionRow>();
        [ObservableProperty] private string _conteo  = "";
        [ObservableProperty] private string _mensaje = "Cargando...";

        /// <summary>
        /// Full loaded list sorted by capital descending, the unfiltered source that Pintar filters
        /// and sorts each time.
        /// </summary>
        System.Collections.Generic.List<ProductoSinRotacionRow> _todas = new();
        /// <summary>
        /// Sort starts on capital, descending, because _ordenAsc defaults to false.
        /// </summary>
        string _orden = "capital"; bool _ordenAsc;
        public string Orden    => _orden;
        public bool   OrdenAsc => _ordenAsc;

        readonly DateTime _abiertaEn;
        public ReporteProductosSinRotacionViewModel()
        {
            DiasSel = Dias[3];   // 180 días
            Cargar();
            // Set after the first load, so a refresh arriving within two seconds skips a second
            // identical query.
            _abiertaEn = DateTime.Now;
        }
        public bool PuedeRefrescarSolo => !Dialogo.Abierto;
        public void Refrescar()
        {
            if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
            Cargar();
        }

        /// <summary>
        /// Search only repaints from _todas and runs no query.
        /// </summary>
        partial void OnBusquedaChanged(string value) => Pintar();

        [RelayCommand] void Consultar() => Cargar();

        void Cargar()
        {
            // A missing selection gives 180, and the next line turns any id outside the offered
            // list into 180 too.
            var dias = (int)(DiasSel?.Id ?? 180);
            if (dias is not (30 or 60 or 90 or 180 or 365 or 730)) dias = 180;
            // Fecha de corte = hoy - dias; umbral para mantener = 'dias' días.
            var hoy = DateTime.Today;
            var list = new System.Collections.Generic.List<ProductoSinRotacionRow>();

            // LEFT JOIN con la venta más reciente de cada producto:
            //   - productos que NUNCA se vendieron → UltimaVenta = ""
            //   - productos vendidos hace más de N días → se incluyen
            //   - productos vendidos en los últimos N días → se excluyen
            //
            // El cálculo de días se hace en C# (no en SQL) para tolerar formatos
            // variados de la columna ventas.fecha (con/sin hora).
            try
            {
                // The connection is disposed when the try block ends, after the loop has read
                // every row.
                using var cn = Db.Open();
                // The interpolation inserts only a fixed fragment chosen by SoloConStock. Last
                // sale is the latest date(v.fecha) among rows with es_venta = 1 whose trimmed,
                // upper-cased state is not ANULADO. Stock sums every inventarios row for the
                // product, or is 0 when there are none.
                foreach (var r in Db.Query(cn, $@"
                SELECT p.id,
                       p.codigo,
                       p.nombre,
                       COALESCE(s.stock, 0)            AS stock,
                       COALESCE(p.costo, 0)            AS costo,
                       COALESCE(p.precio_venta, 0)     AS precio_venta,
                       cat.nombre                      AS categoria,
                       sub.nombre                      AS subcategoria,
                       u.ultima_venta
                  FROM productos p
                  LEFT JOIN (SELECT producto_id, SUM(stock) AS stock
                               FROM inventarios GROUP BY producto_id) s ON s.producto_id = p.id
                  LEFT JOIN categorias    cat ON cat.id = p.categoria_id
                  LEFT JOIN subcategorias sub ON sub.id = p.subcategoria_id
                  LEFT JOIN (SELECT vd.producto_id, MAX(date(v.fecha)) AS ultima_venta
                               FROM ventas_detalles vd
                               JOIN ventas v ON v.id = vd.venta_id
                              WHERE v.es_venta = 1
                                AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                              GROUP BY vd.producto_id) u ON u.producto_id = p.id
                 WHERE p.activo = 1
                   AND COALESCE(p.borrado, 0) = 0
                   {(SoloConStock ? "AND COALESCE(s.stock, 0) > 0" : "")}"))
                {
                    // A product with no qualifying sale reads as an empty string here.
                    var ult  = Convert.ToString(r["ultima_venta"]) ?? "";
                    int? dx  = null;
                    // Parsing failures leave dx null. A sale 200 days before today gives dx 200,
                    // counted between dates only, so any time of day is dropped.
                    if (ult.Length > 0 && DateTime.TryParse(ult,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var f))
                        dx = (int)(hoy - f.Date).TotalDays;
                    // Si ya está vendido (ult != ""), filtramos por días. Si nunca,
                    // siempre entra como "Sin ventas".
                    if (ult.Length > 0 && dx < dias) continue;

                    list.Add(new ProductoSinRotacionRow
                    {
                        Id            = Convert.ToInt64(r["id"]),
                        Codigo        = ReporteClientesInactivosViewModel.Limpio(r["codigo"]),
                        Nombre        = ReporteClientesInactivosViewModel.Limpio(r["nombre"]),
                        Categoria     = ReporteClientesInactivosViewModel.Limpio(r["categoria"]),
                        Subcategoria  = ReporteClientesInactivosViewModel.Limpio(r["subcategoria"]),
                        Stock         = Convert.ToDouble(r["stock"]         ?? 0),
                        Costo         = Convert.ToDouble(r["costo"]         ?? 0),
                        PrecioVenta   = Convert.ToDouble(r["precio_venta"]  ?? 0),
                        UltimaVenta   = ult,
                        DiasSinVender = dx,
                    });
                }
            }
            catch (Exception ex) { Dialogo.Avisar("Error SQL: " + ex.Message); return; }

            // Orden por defecto = Capital dormido desc. Lo recalculamos aquí por
            // si el usuario cambia "incluir sin stock" y queda con la misma lista.
            _todas = list.OrderByDescending(p => p.CapitalDormido).ToList();

            // KPIs sobre el conjunto completo (no afectados por búsqueda)
            var capital = list.Sum(p => p.CapitalDormido);
            // Only reached when the query succeeded; after an exception the method returns early,
            // leaving the previous rows and totals on screen. Both totals cover the whole loaded
            // list and ignore the search filter.
            var unidades = list.Sum(p => p.Stock);
            CapitalTotal  = "$" + InvComun.N0(capital);
            UnidadesTexto = unidades.ToString("#,##0.###", InvComun.Cl) + " unidades";
            Pintar();
        }

        /// <summary>
        /// Clicking the current column flips the direction. A new column starts ascending for
        /// codigo and nombre and descending otherwise: clicking stock shows the largest stock
        /// first, and clicking it again shows the smallest first.
        /// </summary>
        public void Ordenar(string columna)
        {
            if (_orden == columna) _ordenAsc = !_ordenAsc;
            else { _orden = columna; _ordenAsc = columna is "codigo" or "nombre"; }
            Pintar();
        }

        void Pintar()
        {
            // Case-insensitive substring match on code, name or category; subcategory is not
            // searched.
            var q = Busqueda.ToLowerInvariant();
            System.Collections.Generic.IEnumerable<ProductoSinRotacionRow> arr = _todas;
            if (q.Length > 0)
                arr = arr.Where(p => p.Codigo.ToLowerInvariant().Contains(q)
                                     || p.Nombre.ToLowerInvariant().Contains(q)
                                     || p.Categoria.ToLowerInvariant().Contains(q));
            // Code and name compare without regard to case or accents, so accented and plain
            // spellings sort together.
            var cmp = StringComparer.Create(InvComun.Cl,
                          System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace);
            // For ultima, ordinal order on the raw string puts never-sold rows (empty string)
            // first when ascending. For dias, null or 0 maps to 99999, so never-sold rows sort as
            // the longest idle.
            System.Collections.Generic.List<ProductoSinRotacionRow> ord = _orden switch
            {
                "codigo" => OrdStr(arr, p => p.Codigo, cmp),
                "nombre" => OrdStr(arr, p => p.Nombre, cmp),
                "ultima" => OrdStr(arr, p => p.UltimaVenta, StringComparer.Ordinal), // ISO ordena bien
                _        => OrdNum(arr, _orden switch {
                    "stock"  => p => p.Stock,
                    "precio" => p => p.PrecioVenta,
                    "costo"  => p => p.Costo,
                    "dias"   => p => p.DiasSinVender is null or 0 ? 99999 : p.DiasSinVender.Value,     // NULL o 0 como máximo
                    _        => p => p.CapitalDormido
                }),
            };
            // The count shows the filtered rows, not the full loaded list.
            Filas    = ord; Conteo = "(" + ord.Count + ")";
            Mensaje  = ord.Count == 0 ? "Sin productos sin rotación" : "";
        }
        /// <summary>
        /// Both helpers read _ordenAsc, and LINQ ordering is stable, so ties keep the capital order
        /// of _todas.
        /// </summary>
        System.Collections.Generic.List<ProductoSinRotacionRow> OrdStr(System.Collections.Generic.IEnumerable<ProductoSinRotacionRow> arr,
            Func<ProductoSinRotacionRow, string> k, StringComparer comp) =>
            (_ordenAsc ? arr.OrderBy(k, comp) : arr.OrderByDescending(k, comp)).ToList();
        System.Collections.Generic.List<ProductoSinRotacionRow> OrdNum(System.Collections.Generic.IEnumerable<ProductoSinRotacionRow> arr,
            Func<ProductoSinRotacionRow, double> k) =>
            (_ordenAsc ? arr.OrderBy(k) : arr.OrderByDescending(k)).ToList();
    }
}
