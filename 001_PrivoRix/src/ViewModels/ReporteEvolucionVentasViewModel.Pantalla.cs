/*
 * Builds a report of the quantities sold per product across the last N months or years, for
 * display, sorting, a trend chart and spreadsheet export. Cargar reads paid or owed sales from the
 * database into one ProductoEvolucion per product, builds the period list and passes control to
 * Calcular. Calcular derives the variation, the trend and the average-purchase rows from the
 * periods the user keeps marked. Filter changes and period checkbox changes feed back into this
 * path, and the shared _silencio flag stops reloads during programmatic updates. Sorting and
 * export work on the rows that Calcular produced last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Evolución de Ventas por Producto/Servicio.
    /// Cantidades por periodo (mensual o anual) para los N periodos pasados hasta hoy,
    /// con variación %, tendencia y gráfico de tendencia.
    /// </summary>
    public partial class ReporteEvolucionVentasViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        public DialogoInv Dialogo { get; } = new();
        /// <summary>
        /// Lists the tables that feed the query in Cargar: sales headers, sales lines and products.
        /// </summary>
        public IReadOnlyCollection<string> TablasQueMira { get; } = ["ventas", "ventas_detalles", "productos"];
        public const string Flag = "rep_evol_ventas_productos";
        /// <summary>
        /// Set after the first load in the constructor; Refrescar measures its two-second window
        /// from this moment.
        /// </summary>
        private readonly DateTime _abiertaEn;
        /// <summary>
        /// While true, the change handlers skip reloading or recalculating, so setting several
        /// filters or checkboxes in code does not start one load per change.
        /// </summary>
        private bool _silencio;

        public List<ComboItem> TiposPeriodo { get; } =
        [
            new(1, "Mensual"),
            new(2, "Anual"),
        ];

        [ObservableProperty] private ComboItem _periodoSel;
        /// <summary>Número de periodos a mostrar: null = en blanco.</summary>
        [ObservableProperty] private decimal? _n;
        [ObservableProperty] private ComboItem _categoriaSel;
        [ObservableProperty] private ComboItem _subcategoriaSel;

        /// <summary>Datos sin filtrar de la última consulta: una fila por producto.</summary>
        private List<ProductoEvolucion> _datos = [];

        /// <summary>Periodos calculados ordenados de más antiguo a más reciente (pasadas X + presente).</summary>
        [ObservableProperty] private IReadOnlyList<PeriodoEvolucion> _periodos = Array.Empty<PeriodoEvolucion>();

        /// <summary>Filas de resultados (un producto por fila) con la tabla mensual/anual.</summary>
        [ObservableProperty] private IReadOnlyList<EvolucionRow> _filas = Array.Empty<EvolucionRow>();

        /// <summary>Recomendaciones de compra: cantidad promedio por producto.</summary>
        [ObservableProperty] private IReadOnlyList<RecomendacionRow> _recomendaciones = Array.Empty<RecomendacionRow>();

        [ObservableProperty] private string _estadoExportar = "";
        /// <summary>
        /// Current results sort column; null keeps the query order, which is by product id.
        /// </summary>
        private string _orden;
        private bool _ordenAsc = true;
        private string _ordenRec = "";
        private bool _ordenRecAsc = true;
        /// <summary>
        /// Unsorted rows from the last Calcular; PintarResultados sorts a copy into Filas, so
        /// changing the sort never loses this base order.
        /// </summary>
        private List<EvolucionRow> _filasBase = [];
        /// <summary>
        /// Recommendation rows in name order, as Calcular built them; OrdenarRecomendaciones always
        /// sorts starting from this list.
        /// </summary>
        private List<RecomendacionRow> _recBase = [];

        [ObservableProperty] private bool _estadoExportarEsError;
        [ObservableProperty] private bool _modalAbierto;
        [ObservableProperty] private string _tituloModal = "Evolución de Producto";
        [ObservableProperty] private Grafico _graficoModal;

        public List<ComboItem> Categorias { get; }
        public List<ComboItem> Subcategorias { get; }

        /// <summary>
        /// Indexed by month number minus one in ConstruirPeriodo.
        /// </summary>
        private static readonly string[] MesesNombre =
        [
            "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
            "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"
        ];

        /// <summary>
        /// Truncates before formatting, so 1.239 shows as "1.23" instead of being rounded to
        /// "1.24"; separators come from the InvComun.Cl culture.
        /// </summary>
        internal static string Qty(double v) => Trunc2(v).ToString("#,##0.00", InvComun.Cl);

        /// <summary>
        /// Truncates toward zero: 1.239 gives 1.23 and -1.239 gives -1.23.
        /// </summary>
        internal static double Trunc2(double v) => Math.Truncate(v * 100) / 100;

        public ReporteEvolucionVentasViewModel()
        {
            const int defecto = 4;
            // Holds back the change handlers while the defaults below are assigned; Cargar then
            // runs once explicitly instead of once per property.
            _silencio = true;
            PeriodoSel = TiposPeriodo[0];
            N = defecto;
            try
            {
                // If either lookup throws, both lists fall back to a single "Todas" item, so index
                // 0 exists for the selections below.
                Categorias = InvComun.Tabla("SELECT id, nombre FROM categorias ORDER BY nombre", "Todas");
                Subcategorias = InvComun.Tabla("SELECT id, nombre FROM subcategorias ORDER BY nombre", "Todas");
            }
            catch
            {
                Categorias = [InvComun.Vacio("Todas")];
                Subcategorias = [InvComun.Vacio("Todas")];
            }
            CategoriaSel = Categorias[0];
            SubcategoriaSel = Subcategorias[0];
            _silencio = false;

            // _abiertaEn is set only after this first load, so the refresh window starts once data
            // is already on screen.
            Cargar();
            _abiertaEn = DateTime.Now;
        }

        /// <summary>
        /// Automatic refresh is held back while the notice dialog or the trend modal is open.
        /// </summary>
        public bool PuedeRefrescarSolo => !Dialogo.Abierto && !ModalAbierto;

        public void Refrescar()
        {
            // Refresh requests within two seconds of opening are dropped, since they would only
            // repeat the constructor's load.
            if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
            Cargar();
        }

        // ---- filtros ----

        partial void OnPeriodoSelChanged(ComboItem value)
        {
            if (!_silencio) Cargar();
        }

        partial void OnNChanged(decimal? value)
        {
            if (!_silencio) Cargar();
        }

        /// <summary>
        /// Category and subcategory filters exclude each other: picking one resets the other to
        /// "Todas" at index 0, with _silencio set so that the reset does not load a second time.
        /// </summary>
        partial void OnCategoriaSelChanged(ComboItem value)
        {
            if (_silencio) return;
            _silencio = true;
            SubcategoriaSel = Subcategorias[0];
            _silencio = false;
            Cargar();
        }

        partial void OnSubcategoriaSelChanged(ComboItem value)
        {
            if (_silencio) return;
            _silencio = true;
            CategoriaSel = Categorias[0];
            _silencio = false;
            Cargar();
        }

        /// <summary>
        /// Id 2 is the "Anual" entry of TiposPeriodo; a null selection counts as monthly.
        /// </summary>
        private bool EsAnual => PeriodoSel?.Id == 2;
        private string PeriodoClave => EsAnual ? "anual" : "mensual";

        public string Orden => _orden;
        public bool OrdenAsc => _ordenAsc;
        public string OrdenRec => _ordenRec;
        public bool OrdenRecAsc => _ordenRecAsc;

        // ---- consulta ----

        private void Cargar()
        {
            var anual = EsAnual;

            // N is clamped to 0..10000 and blank counts as 0; with 0 no periods are generated and
            // the query starts after the current period.
            var nVal = (int)Math.Max(0, Math.Min(N ?? 0, 10000));

            var hoy = DateTime.Today;
            // The lower date bound is the first day of the oldest of the N periods shown, the
            // current one included. Example: today 2024-05-20 with N=4 gives desde 2024-02-01.
            var desde = anual ? new DateTime(hoy.Year, 1, 1).AddYears(1 - nVal) : new DateTime(hoy.Year, hoy.Month, 1).AddMonths(1 - nVal);
            var desdeTxt = desde.ToString("yyyy-MM-dd");

            // ---- consulta SQL ----
            var datos = new List<ProductoEvolucion>();
            try
            {
                using var con = Db.Open();
                var filtros = "";
                var args = new List<(string, object)> { ("$desde", desdeTxt) };
                // An Id of 0 or less means "Todas" and adds no condition; the ids travel as
                // parameters, and only fixed filter text is appended to the query.
                if (CategoriaSel is { Id: > 0 } ct) { filtros += " AND p.categoria_id = $cat"; args.Add(("$cat", ct.Id)); }
                if (SubcategoriaSel is { Id: > 0 } sc) { filtros += " AND p.subcategoria_id = $sub"; args.Add(("$sub", sc.Id)); }

                // Period keys are "YYYY" for annual and "YYYY-MM" for monthly; they must match the
                // keys built in the generation loop below.
                var grupo = anual ? "strftime('%Y', v.fecha)" : "strftime('%Y-%m', v.fecha)";

                // Only boletas and invoices whose payment status is paid or owed are counted, and
                // the REPLACE turns a lower-case ó into Ó before comparing the document type. The
                // ORDER BY on producto_id is what the grouping loop below relies on.
                var filas = Db.Query(con, $@"
                SELECT d.producto_id,
                       p.nombre,
                       p.manejainventario AS inventariable,
                       {grupo} AS periodo,
                       SUM(d.cantidad) AS total_cantidad
                  FROM ventas v
                  JOIN ventas_detalles d ON d.venta_id = v.id
                  JOIN productos p ON p.id = d.producto_id
                 WHERE UPPER(REPLACE(v.tipo_documento, 'ó', 'Ó')) IN ('BOLETA', 'FACTURA ELECTRÓNICA', 'FACTURA')
                   AND v.estado_pago IN ('PAGADO', 'DEBE')
                   AND v.fecha >= $desde
                   {filtros}
                 GROUP BY d.producto_id, p.nombre, p.manejainventario, periodo
                 ORDER BY d.producto_id, periodo", args.ToArray());

                // Agrupar por producto: { producto_id → Producto }
                ProductoEvolucion prod = null;
                foreach (var r in filas)
                {
                    var pid = Convert.ToInt64(r["producto_id"]);
                    // Rows arrive sorted by product, so a new ProductoEvolucion starts only when
                    // the id changes, and each product appears once in datos.
                    if (prod == null || prod.Id != pid)
                    {
                        prod = new ProductoEvolucion
                        {
                            Id = pid,
                            Nombre = Convert.ToString(r["nombre"]) ?? "",
                            Inventariable = Convert.ToInt32(r["inventariable"] ?? 0),
                        };
                        datos.Add(prod);
                    }
                    // Floors the summed quantity to two decimals, so 3.456 becomes 3.45.
                    var cantTrunc = Math.Floor(Convert.ToDouble(r["total_cantidad"] ?? 0) * 100) / 100;
                    prod.Cantidades[Convert.ToString(r["periodo"]) ?? ""] = cantTrunc;
                }
            }
            catch { datos = []; }

            // ---- generar todos los periodos desde el más antiguo hasta el presente ----
            var todosPeriodos = new List<string>();
            // Counts down so that keys come out oldest first. Example: today 2024-05-20 with N=4
            // gives 2024-02, 2024-03, 2024-04, 2024-05 in monthly mode, or 2021 to 2024 in annual
            // mode.
            for (int i = nVal - 1; i >= 0; i--)
            {
                if (!anual)
                {
                    var fecha = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-i);
                    todosPeriodos.Add(fecha.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    var anio = hoy.Year - i;
                    todosPeriodos.Add(anio.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            // ---- En modo mensual se descartan los meses anteriores
            //      al primero con ventas ----
            if (!anual)
            {
                // Keys are zero-padded "YYYY-MM", so ordinal order equals date order. If the
                // earliest month with sales is 2024-03, then 2024-02 drops from the example above;
                // with no sales at all, every month stays.
                var mesesCon = datos.SelectMany(p => p.Cantidades.Keys).ToList();
                if (mesesCon.Count > 0)
                {
                    var min = mesesCon.Min(StringComparer.Ordinal);
                    todosPeriodos = todosPeriodos.Where(k => string.CompareOrdinal(k, min) >= 0).ToList();
                }
            }

            // Read from the old period list before it is replaced, so checkboxes the user cleared
            // stay cleared after a reload for keys still present.
            var marcadas = Periodos.Where(p => p.Activo).Select(p => p.Clave).ToHashSet();

            var lista = todosPeriodos.Select(k => ConstruirPeriodo(k, anual, marcadas)).ToList();

            // Si no quedó ningún periodo marcado, marcar todos por defecto
            if (!lista.Any(p => p.Activo))
                foreach (var p in lista) p.Activo = true;

            // Desconectar handlers antiguos antes de reemplazar la colección
            foreach (var old in Periodos)
                old.PropertyChanged -= AlMarcarPeriodo;

            // The new periods get the handler so that checkbox changes recalculate; the old ones
            // were detached above so that replaced objects cannot trigger Calcular.
            foreach (var p in lista)
                p.PropertyChanged += AlMarcarPeriodo;

            // _datos and Periodos must both be in place before Calcular, which reads both.
            _datos = datos;
            Periodos = lista;
            Calcular();
        }

        /// <summary>
        /// Un periodo con su cabecera ("Marzo 2024" o "2024"); queda marcado si lo estaba antes.
        /// </summary>
        private static PeriodoEvolucion ConstruirPeriodo(string clave, bool anual, HashSet<string> marcadas) => new()
        {
            Clave = clave,
            Etiqueta = anual ? clave : MesesNombre[int.Parse(clave[5..], CultureInfo.InvariantCulture) - 1] + " " + clave[..4],
            Activo = marcadas.Contains(clave),
        };

        /// <summary>
        /// Reacts only to changes of Activo, and ignores those made while _silencio is set.
        /// </summary>
        private void AlMarcarPeriodo(object sender, PropertyChangedEventArgs e)
        {
            if (_silencio || e.PropertyName != nameof(PeriodoEvolucion.Activo)) return;
            // No puede quedar ningún periodo sin marcar: al desmarcar el último, se
            // marcan automáticamente todos.
            if (!Periodos.Any(p => p.Activo))
            {
                // _silencio stops each of these re-checks from running Calcular again, so Calcular
                // runs once below.
                _silencio = true;
                foreach (var p in Periodos) p.Activo = true;
                _silencio = false;
            }
            Calcular();
        }

        private List<string> Activos() =>
            Periodos.Where(p => p.Activo).Select(p => p.Clave).ToList();

        /// <summary>
        /// Recalcula, a partir de _datos y los periodos marcados:
        /// resultados (tabla mensual/anual + variación + tendencia) y recomendaciones.
        /// </summary>
        private void Calcular()
        {
            // All period keys give the displayed columns (vals), while only marked periods feed
            // the variation, the trend and the averages.
            var clavesHoy = Periodos.Select(p => p.Clave).ToList();
            var activos = Activos();

            // ---- Resultados ----
            var filas = new List<EvolucionRow>();
            foreach (var prod in _datos)
            {
                var vals = clavesHoy.Select(prod.En).ToList();
                var activosTrunc = activos.Select(k => Trunc2(prod.En(k))).ToList();

                // Variation compares the first and last marked periods; with no marked periods,
                // both ends are 0.
                var valInicial = activosTrunc.Count > 0 ? activosTrunc[0] : 0;
                var valFinal = activosTrunc.Count > 0 ? activosTrunc[^1] : 0;

                // Going from 0 to more than 0 counts as a new product: no percentage, with upward
                // sign and trend. Its null Variacion exports as "∞".
                if (valInicial == 0 && valFinal > 0)
                {
                    // Producto nuevo — sin base para comparar, no es estable ni bajón.
                    filas.Add(new EvolucionRow
                    {
                        Producto = prod, Valores = vals, Periodos = Periodos,
                        Variacion = null, SignoVariacion = 1, Tendencia = 1,
                    });
                }
                else
                {
                    // Example: first 10 and last 15 give (15 − 10) / 10 × 100 = 50. Going from 10
                    // down to 0 gives −100, and 0 to 0 gives 0.
                    var traw = valInicial == 0 ? 0 : (valFinal - valInicial) / valInicial * 100;
                    var vn = Math.Truncate(traw * 100) / 100;
                    if (vn == 0) vn = 0; // -0 → 0
                    var diff = valFinal - valInicial;
                    var signoVar = diff > 0 ? 1 : diff < 0 ? -1 : 0;
                    // Trend is 0 when the truncated variation is 0. Otherwise it follows the sign
                    // of the regression slope over all marked values, so it can disagree with the
                    // variation: 10, 20, 5, 12 gives a variation of +20 but a slope of −0.9, so
                    // the trend is −1.
                    var tend = vn == 0 ? 0 : (Pendiente(activosTrunc).slope > 0 ? 1 : Pendiente(activosTrunc).slope < 0 ? -1 : 0);
                    filas.Add(new EvolucionRow
                    {
                        Producto = prod, Valores = vals, Periodos = Periodos,
                        Variacion = vn, SignoVariacion = signoVar, Tendencia = tend,
                    });
                }
            }
            _filasBase = filas;
            PintarResultados();

            // ---- Recomendaciones: cantidad promedio por producto ----
            var etiqueta = EsAnual ? "ANUALMENTE" : "MENSUALMENTE";
            // Names are compared ignoring case and accents under the InvComun.Cl culture, so
            // "Café" and "cafe" sort together.
            var cmp = StringComparer.Create(InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
            _recBase = _datos.OrderBy(p => p.Nombre, cmp)
                .Select(p =>
                {
                    // Averages the truncated values of the marked periods; Max(…, 1) gives 0
                    // instead of a division by zero when nothing is marked. Example: 3, 4, 5 over
                    // three periods averages to 4.
                    var suma = activos.Sum(k => Trunc2(p.En(k)));
                    return new RecomendacionRow
                    {
                        Producto = p.Nombre,
                        Promedio = Trunc2(suma / Math.Max(activos.Count, 1)),
                        Periodo = etiqueta,
                    };
                })
                .ToList();
            // The recommendation sort state is reset because _recBase was just rebuilt in name
            // order.
            _ordenRec = "";
            _ordenRecAsc = true;
            Recomendaciones = _recBase;
        }

        /// <summary>
        /// Fits an ordinary least-squares line with x = 0, 1, 2… as the index. Example: y = 2, 4, 6
        /// gives sx=3, sy=12, sxy=16 and sx2=5, so the slope is (48 − 36) / (15 − 9) = 2 and the
        /// intercept is (12 − 6) / 3 = 2. With fewer than two points the denominator is 0 and the
        /// slope is NaN.
        /// </summary>
        internal static (double slope, double intercept) Pendiente(IReadOnlyList<double> y)
        {
            var n = y.Count;
            double sx = 0, sy = 0, sxy = 0, sx2 = 0;
            for (int i = 0; i < n; i++) { sx += i; sy += y[i]; sxy += i * y[i]; sx2 += (double)i * i; }
            double slope = (n * sxy - sx * sy) / (n * sx2 - sx * sx);
            double intercept = (sy - slope * sx) / n;
            return (slope, intercept);
        }

        // ---- orden ----
        public void OrdenarResultados(string columna)
        {
            // Choosing the same column again flips the direction; a new column starts ascending.
            if (_orden == columna) _ordenAsc = !_ordenAsc; else { _orden = columna; _ordenAsc = true; }
            PintarResultados();
        }

        private void PintarResultados()
        {
            IEnumerable<EvolucionRow> q = _filasBase;
            var cmp = StringComparer.Create(InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
            // null keeps the query order; any column other than "producto" or "variacion" sorts by
            // trend.
            q = _orden switch
            {
                null => q,
                "producto" => _ordenAsc ? q.OrderBy(f => f.Nombre, cmp) : q.OrderByDescending(f => f.Nombre, cmp),
                "variacion" => _ordenAsc ? q.OrderBy(f => f.VariacionOrden) : q.OrderByDescending(f => f.VariacionOrden),
                _ => _ordenAsc ? q.OrderBy(f => (double)f.Tendencia) : q.OrderByDescending(f => (double)f.Tendencia),
            };
            Filas = q.ToList();
        }

        public void OrdenarRecomendaciones(string columna)
        {
            if (_ordenRec == columna) _ordenRecAsc = !_ordenRecAsc; else { _ordenRec = columna; _ordenRecAsc = true; }
            IEnumerable<RecomendacionRow> q = _recBase;
            var cmp = StringComparer.Create(InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
            // Any column other than "cantidad" or "periodo", including "producto", sorts by
            // product name.
            q = columna switch
            {
                "cantidad" => _ordenRecAsc ? q.OrderBy(r => r.Promedio) : q.OrderByDescending(r => r.Promedio),
                "periodo" => _ordenRecAsc ? q.OrderBy(r => r.Periodo, cmp) : q.OrderByDescending(r => r.Periodo, cmp),
                _ => _ordenRecAsc ? q.OrderBy(r => r.Producto, cmp) : q.OrderByDescending(r => r.Producto, cmp),
            };
            Recomendaciones = q.ToList();
        }

        // ---- modal tendencia ----
        public void AbrirTendencia(EvolucionRow fila)
        {
            // Charts the raw, untruncated quantities of the marked periods only, while the table
            // shows every period.
            var activos = Periodos.Where(p => p.Activo).ToList();
            var etiquetas = activos.Select(p => p.Etiqueta).ToList();
            var vals = activos.Select(p => fila.Producto.En(p.Clave)).ToList();
            var g = new Grafico
            {
                Tipo = TipoGrafico.Linea,
                EsMoneda = false,
                SinLeyenda = true,
                Etiquetas = etiquetas,
                Series =
                {
                    new SerieGrafico { Nombre = fila.Nombre, Color = "#36A2EB", Valores = vals }
                }
            };
            var (slope, intercept) = Pendiente(vals);
            // The dashed trend line is added only when the slope is finite, which means at least
            // two marked periods.
            if (!double.IsNaN(slope) && !double.IsInfinity(slope))
            {
                var serieTend = Enumerable.Range(0, vals.Count).Select(i => slope * i + intercept).ToList();
                g.Series.Add(new SerieGrafico { Nombre = "Tendencia", Color = "#888888", Punteada = true, Valores = serieTend });
            }
            TituloModal = "Evolución de " + fila.Nombre;
            GraficoModal = g;
            ModalAbierto = true;
        }

        [RelayCommand] private void CerrarModal() => ModalAbierto = false;

        // ---- exportar ----
        [RelayCommand]
        private void ExportarResultados()
        {
            // Exports the rows as currently sorted in Filas, so the file follows the on-screen
            // order.
            if (Filas.Count == 0) { Dialogo.Avisar("No hay resultados para exportar."); return; }
            var columnas = new List<string> { "Producto" };
            columnas.AddRange(Periodos.Select(p => p.Etiqueta));
            columnas.Add("Variación %");
            columnas.Add("Tendencia");
            // One width per column, in the same order as columnas: product, each period,
            // variation, trend.
            var ancho = new List<double> { 36 };
            ancho.AddRange(Periodos.Select(_ => 14d));
            ancho.Add(12);
            ancho.Add(14);
            // Writes every period column, marked or not, with values truncated to two decimals.
            var filas = Filas.Select(f =>
            {
                var fila = new List<object> { f.Nombre };
                fila.AddRange(f.Valores.Select(v => (object)Trunc2(v)));
                fila.Add(f.Variacion is double v ? v : "∞");
                fila.Add(f.TendenciaNombre);
                return (IReadOnlyList<object>)fila;
            });
            // The file name carries the period type and N, for example "…_mensual_n4"; the
            // returned message and error flag are shown to the user.
            var (ok, msg) = InvComun.Exportar($"evolucion_ventas_por_producto_{PeriodoClave}_n{N ?? 0:0}", "Resultados", columnas, filas, ancho);
            EstadoExportar = msg;
            EstadoExportarEsError = !ok;
        }

        [RelayCommand]
        private void ExportarRecomendaciones()
        {
            if (Recomendaciones.Count == 0) { Dialogo.Avisar("No hay recomendaciones para exportar."); return; }
            var (ok, msg) = InvComun.Exportar($"recomendaciones_compra_{PeriodoClave}_n{N ?? 0:0}", "Recomendaciones",
                ["Producto", "Cantidad promedio", "Periodo"],
                Recomendaciones.Select(r => (IReadOnlyList<object>)new object[] { r.Producto, r.Promedio, r.Periodo }),
                [36, 14, 16]);
            EstadoExportar = msg;
            EstadoExportarEsError = !ok;
        }
    }
}
