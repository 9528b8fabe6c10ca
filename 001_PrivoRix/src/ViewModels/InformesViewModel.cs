/*
 * Builds the business reports screen. Choosing a report from the permission-filtered catalogue,
 * changing a month or year filter, or calling Refrescar all run Cargar. Cargar clears the KPI
 * cards, table rows and chart, sets which filter controls are enabled, opens one SQLite connection
 * and dispatches on the report key to a loader. Each loader sets the table headers through
 * SetHeaders, runs its queries, and fills Kpis, Filas and Grafico using the shared SQL filters and
 * the es-CL money, number and percent formatters. The _cargando flag stops filter handlers from
 * starting a nested load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Informes de negocio. Cada informe es una vista chica: tarjetas KPI, un grafico simple y una
    /// tabla debajo; no es una planilla infinita de numeros.
    /// </summary>
    public partial class InformesViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        /// <summary>
        /// Constant true. Refrescar below answers it by rerunning the selected report with whatever
        /// filters are currently set.
        /// </summary>
        public bool PuedeRefrescarSolo => true;

        /// <summary>
        /// Fixed array of table names built once per instance. It lists the tables whose data the
        /// loaders in this class read.
        /// </summary>
        public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        {
            "ventas", "ventas_detalles", "compras_factura", "compras_boleta", "productos", "inventarios", "clientes",
        };

        /// <summary>
        /// Every formatter here uses this culture, so thousands are grouped with a period and
        /// decimals use a comma. For example, Plata(1234567.6) yields "$1.234.568" and Numero(2.5)
        /// yields "2,50".
        /// </summary>
        private static readonly System.Globalization.CultureInfo Clp = System.Globalization.CultureInfo.GetCultureInfo("es-CL");

        // Los documentos anulados no valen: no cuentan ni en KPI ni en grafico ni en tabla.
        private const string FiltroVentas =
            "es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'";

        // Compra = factura + boleta del proveedor (sin las boletas borradas). Las notas de credito NO van aqui.
        public const string ComprasTodas =
            "(SELECT fecha, total, pago FROM compras_factura\n         WHERE tipo_doc <> 'Nota de Crédito Electrónica'\n        UNION ALL SELECT fecha, total, pago FROM compras_boleta WHERE borrado = 0)";

        /// <summary>
        /// Same rule as FiltroVentas but qualified with the v alias, for a query that joins ventas
        /// to tables with overlapping column names. Trimming and upper-casing means a stored "
        /// anulado " is excluded too.
        /// </summary>
        private const string FiltroVentasV = "v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'";

        /// <summary>
        /// Brushes are read once from Paleta. Green marks sales and positive results, red marks
        /// purchases, costs and negatives, blue marks counts and neutral figures, and amber marks
        /// debt and warning lists.
        /// </summary>
        private static readonly IBrush Verde = Paleta.Verde;
        private static readonly IBrush Rojo = Paleta.Rojo;
        private static readonly IBrush Azul = Paleta.Azul;
        private static readonly IBrush Ambar = Paleta.Ambar;

        /// <summary>
        /// Indexed by month minus one, so month 1 maps to "Ene" at index 0. Used for row and chart
        /// labels, and CargarComparativa passes the array itself as its chart categories.
        /// </summary>
        private static readonly string[] MesesCortos = { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

        /// <summary>
        /// Seleccionar looks reports up here by key, so a report that is not in this collection
        /// cannot be chosen through it.
        /// </summary>
        public ObservableCollection<InformeDef> Informes { get; } = new();

        /// <summary>
        /// Assigning InformeSel reloads at once through OnInformeSelChanged. That handler does not
        /// check _cargando, unlike the filter handlers.
        /// </summary>
        [ObservableProperty] private InformeDef _informeSel;
        /// <summary>
        /// Cargar sets this to null before dispatching, so a loader that throws leaves no chart
        /// from the previous report.
        /// </summary>
        [ObservableProperty] private Grafico _grafico;

        /// <summary>
        /// Both collections are cleared at the start of every load and appended in the loader's
        /// order. The order of the Add calls is therefore the display order of cards and rows.
        /// </summary>
        public ObservableCollection<KpiItem> Kpis { get; } = new();
        public ObservableCollection<FilaInforme> Filas { get; } = new();
        public ObservableCollection<int> Anios { get; } = new();

        // Se habilitan solo los filtros que aplican al informe elegido; el resto queda deshabilitado.
        [ObservableProperty] private DateTime? _filtroMes;
        /// <summary>
        /// Yearly reports read this value as is. Unlike FiltroMes it has no fallback to the current
        /// date, and its text form is compared against strftime('%Y') output, so it must be a
        /// four-digit year to match anything.
        /// </summary>
        [ObservableProperty] private int _filtroAnio;
        [ObservableProperty] private DateTime? _filtroDesde;
        [ObservableProperty] private DateTime? _filtroHasta;
        /// <summary>
        /// Bound flags that enable the month, year and range pickers and the chart area. Cargar
        /// recomputes them from the report key on every load.
        /// </summary>
        [ObservableProperty] private bool _muestraMes;
        [ObservableProperty] private bool _muestraAnio;
        [ObservableProperty] private bool _muestraRango;
        [ObservableProperty] private bool _muestraGrafico;

        /// <summary>
        /// Header texts for up to six table columns. SetHeaders writes all six at once, so a
        /// narrower report blanks the headers left over from a wider one.
        /// </summary>
        [ObservableProperty] private string _h1;
        [ObservableProperty] private string _h2;
        [ObservableProperty] private string _h3;
        [ObservableProperty] private string _h4;
        [ObservableProperty] private string _h5;
        [ObservableProperty] private string _h6;
        /// <summary>
        /// Number of visible table columns for the current report. Each FilaInforme also carries
        /// its own Columnas value set by the loader.
        /// </summary>
        [ObservableProperty] private int _columnas;

        /// <summary>
        /// True only while Cargar runs; it is reset in a finally block so an exception cannot leave
        /// it stuck. The filter change handlers check it, so a filter value written mid-load does
        /// not start a second load that would clear the collections while they are being filled.
        /// </summary>
        private bool _cargando;

        /// <summary>
        /// Returns a fresh list of every report in display order, then keeps only those whose Flag
        /// passes Session.HasPerm. Each Key must match a case in Cargar's switch; a key without a
        /// case produces a cleared screen with no data.
        /// </summary>
        public static List<InformeDef> Definiciones() => new List<InformeDef>
        {
            new InformeDef { Key = "resumen", Titulo = "Resumen General", Flag = "rep_resumen" },
            new InformeDef { Key = "ventas_d", Titulo = "Ventas Diarias", Flag = "rep_ventas_d" },
            new InformeDef { Key = "ventas_m", Titulo = "Ventas Mensuales", Flag = "rep_ventas_m" },
            new InformeDef { Key = "ventas_a", Titulo = "Ventas Anuales", Flag = "rep_ventas_a" },
            new InformeDef { Key = "compras_d", Titulo = "Compras Diarias", Flag = "rep_compras_d" },
            new InformeDef { Key = "compras_m", Titulo = "Compras Mensuales", Flag = "rep_compras_m" },
            new InformeDef { Key = "compras_a", Titulo = "Compras Anuales", Flag = "rep_compras_a" },
            new InformeDef { Key = "resultados", Titulo = "Resultados", Flag = "rep_resultados" },
            new InformeDef { Key = "comparativa", Titulo = "Comparativa Anual", Flag = "rep_comparativa" },
            new InformeDef { Key = "medios_pago", Titulo = "Ingresos por Medio de Pago", Flag = "rep_medios_pago" },
            new InformeDef { Key = "rank_prod", Titulo = "Ranking Productos", Flag = "rep_rank_productos" },
            new InformeDef { Key = "rank_prov", Titulo = "Ranking Proveedores", Flag = "rep_rank_proveedores" },
            new InformeDef { Key = "rank_vend", Titulo = "Ranking ventas por vendedor", Flag = "rep_rank_vendedor" },
            new InformeDef { Key = "margen", Titulo = "Margen por Producto", Flag = "rep_margen" },
            new InformeDef { Key = "antiguedad", Titulo = "Cuentas por Cobrar (Antigüedad)", Flag = "rep_antiguedad" },
            new InformeDef { Key = "cli_inactivos", Titulo = "Clientes Inactivos", Flag = "rep_cli_inactivos" },
            new InformeDef { Key = "sin_rotacion", Titulo = "Productos sin Rotación", Flag = "rep_sin_rotacion" },
            new InformeDef { Key = "stock_minimo", Titulo = "Stock Bajo Mínimo", Flag = "rep_stock_minimo" },
        }.FindAll(d => Session.HasPerm(d.Flag));

        /// <summary>
        /// Picks the first report with a matching key and stops. An unknown key, or one removed by
        /// permissions, leaves the selection unchanged. Re-selecting the current report does not
        /// reload, because the generated setter raises no change when the value is equal.
        /// </summary>
        public void Seleccionar(string key)
        {
            foreach (var d in Informes)
                if (d.Key == key) { InformeSel = d; break; }
        }

        /// <summary>
        /// Reruns the selected report with the current filters. It does nothing when no report is
        /// selected, because Cargar returns early.
        /// </summary>
        public void Refrescar() => Cargar();

        /// <summary>
        /// A new selection always reloads. The filter handlers below reload only when no load is in
        /// progress.
        /// </summary>
        partial void OnInformeSelChanged(InformeDef value) => Cargar();
        /// <summary>
        /// Skips reloading when the change comes from inside Cargar, which avoids recursive loads.
        /// </summary>
        partial void OnFiltroMesChanged(DateTime? value) { if (!_cargando) Cargar(); }
        partial void OnFiltroAnioChanged(int value) { if (!_cargando) Cargar(); }
        partial void OnFiltroDesdeChanged(DateTime? value) { if (!_cargando) Cargar(); }
        partial void OnFiltroHastaChanged(DateTime? value) { if (!_cargando) Cargar(); }

        /// <summary>
        /// Rounds to a whole amount before formatting. Math.Round rounds halves to even, so
        /// Plata(2500.5) gives "$2.500" and Plata(2501.5) gives "$2.502". Negative amounts come out
        /// as "$-150".
        /// </summary>
        private static string Plata(double m) => "$" + Math.Round(m).ToString("N0", Clp);

        /// <summary>
        /// Whole quantities show no decimals; any fraction shows two. Numero(3) gives "3" and
        /// Numero(2.5) gives "2,50". A value within 0.001 of a whole number, such as 1234.0005,
        /// still prints "1.234".
        /// </summary>
        private static string Numero(double n) =>
            Math.Abs(n % 1) < 0.001 ? n.ToString("N0", Clp) : n.ToString("N2", Clp);

        /// <summary>
        /// Shows at most one decimal. Pct(12.34) gives "12,3%" and Pct(20) gives "20%". Callers
        /// pass the value already multiplied by 100.
        /// </summary>
        private static string Pct(double p) => p.ToString("0.#", Clp) + "%";

        // ==================================================================
        //  Carga
        // ==================================================================
        private void Cargar()
        {
            // With no selection nothing is cleared, so the screen keeps whatever it last showed.
            if (InformeSel == null) return;
            // Set before the try so the finally always pairs with it, even if clearing or a query
            // throws.
            _cargando = true;
            try
            {
                // Clearing happens before any query runs, so a failing loader leaves empty cards
                // and rows rather than a mix of two reports.
                Kpis.Clear();
                Filas.Clear();
                Grafico = null;

                // Que filtros aplican (el resto queda deshabilitado, no ausente).
                MuestraMes = InformeSel.Key is "ventas_d" or "compras_d" or "medios_pago" or "rank_vend";
                // Month-based reports enable the month picker and yearly ones the year picker. The
                // summary, all-years, receivables, inactive-client and inventory reports enable
                // neither, because they read today's date or all data.
                MuestraAnio = InformeSel.Key is "ventas_m" or "compras_m" or "rank_prod" or "rank_prov"
                    or "resultados" or "comparativa" or "margen";
                MuestraRango = false;
                MuestraGrafico = true;

                // One connection serves every query of the chosen report. It is disposed when
                // Cargar leaves, whether the loader finished or threw.
                using var cn = Db.Open();
                // A key without a case falls through and leaves the already-cleared screen empty.
                switch (InformeSel.Key)
                {
                    case "resumen": CargarResumen(cn); break;
                    case "ventas_d": CargarPeriodico(cn, true, "d"); break;
                    case "ventas_m": CargarPeriodico(cn, true, "m"); break;
                    case "ventas_a": CargarPeriodico(cn, true, "a"); break;
                    case "compras_d": CargarPeriodico(cn, false, "d"); break;
                    case "compras_m": CargarPeriodico(cn, false, "m"); break;
                    case "compras_a": CargarPeriodico(cn, false, "a"); break;
                    case "resultados": CargarResultados(cn); break;
                    case "comparativa": CargarComparativa(cn); break;
                    case "medios_pago": CargarMediosPago(cn); break;
                    case "rank_prod": CargarRankingProductos(cn); break;
                    case "rank_prov": CargarRankingProveedores(cn); break;
                    case "rank_vend": CargarRankingVendedores(cn); break;
                    case "margen": CargarMargen(cn); break;
                    case "antiguedad": CargarAntiguedad(cn); break;
                    case "cli_inactivos": CargarClientesInactivos(cn); break;
                    case "sin_rotacion": CargarSinRotacion(cn); break;
                    case "stock_minimo": CargarStockMinimo(cn); break;
                }
            }
            finally { _cargando = false; }
        }

        /// <summary>
        /// Builds a snapshot: seven cards for today, the current month and totals, then a
        /// twelve-month history. Dates are formatted as yyyy-MM-dd and yyyy-MM so they compare as
        /// text with SQLite date() and strftime('%Y-%m') output.
        /// </summary>
        private void CargarResumen(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            SetHeaders("Mes", "Documentos", "Ventas");
            var hoy = DateTime.Today.ToString("yyyy-MM-dd");
            var mes = DateTime.Today.ToString("yyyy-MM");

            // date(fecha) drops any time part, so a sale stamped at any hour today matches the
            // yyyy-MM-dd key.
            var ventasHoy = Db.Scalar<double>(cn, $"SELECT IFNULL(SUM(total),0) FROM ventas WHERE {FiltroVentas} AND date(fecha) = $h", ("$h", hoy));
            var ventasMes = Db.Scalar<double>(cn, $"SELECT IFNULL(SUM(total),0) FROM ventas WHERE {FiltroVentas} AND strftime('%Y-%m', fecha) = $m", ("$m", mes));
            // Reads the ComprasTodas derived table, which combines invoices other than credit
            // notes with boletas that are not deleted. Void payments are excluded here by pago
            // rather than inside the constant.
            var comprasMes = Db.Scalar<double>(cn, $"SELECT IFNULL(SUM(total),0) FROM {ComprasTodas} WHERE pago <> 'ANULADO' AND strftime('%Y-%m', fecha) = $m", ("$m", mes));
            // Sums adeudado over every non-void sale marked DEBE regardless of date, so this card
            // is an all-time balance, not a monthly figure.
            var porCobrar = Db.Scalar<double>(cn, $"SELECT IFNULL(SUM(adeudado),0) FROM ventas WHERE {FiltroVentas} AND estado_pago = 'DEBE'");
            var docsMes = Db.Scalar<long>(cn, $"SELECT COUNT(*) FROM ventas WHERE {FiltroVentas} AND strftime('%Y-%m', fecha) = $m", ("$m", mes));
            // Multiplies stock by average cost only for inventory rows with positive stock, so
            // negative stock does not lower the total. It sums all inventory rows, with no branch
            // filter.
            var valorInv = Db.Scalar<double>(cn,
                @"SELECT IFNULL(SUM(i.stock * p.costo_promedio),0)
                                               FROM inventarios i JOIN productos p ON p.id = i.producto_id
                                               WHERE i.stock > 0");

            Kpis.Add(new KpiItem { Titulo = "Ventas de hoy", Valor = Plata(ventasHoy), Pincel = Verde });
            Kpis.Add(new KpiItem { Titulo = "Ventas del mes", Valor = Plata(ventasMes), Pincel = Verde });
            Kpis.Add(new KpiItem { Titulo = "Compras del mes", Valor = Plata(comprasMes), Pincel = Rojo });
            // The monthly result is sales minus purchases and is shown green when zero or above.
            // For example, 800 in sales and 950 in purchases gives "$-150" in red.
            Kpis.Add(new KpiItem { Titulo = "Resultado del mes", Valor = Plata(ventasMes - comprasMes), Pincel = (ventasMes - comprasMes) >= 0 ? Verde : Rojo });
            Kpis.Add(new KpiItem { Titulo = "Por cobrar (DEBE)", Valor = Plata(porCobrar), Pincel = Ambar });
            Kpis.Add(new KpiItem { Titulo = "Documentos del mes", Valor = docsMes.ToString(), Pincel = Azul });
            Kpis.Add(new KpiItem { Titulo = "Valor del inventario", Valor = Plata(valorInv), Pincel = Azul });

            // Evolucion de ventas: los ultimos 12 meses.
            var meses = new List<string>();
            var valores = new List<double>();
            // Counts i down from 11 to 0 so the oldest month comes first. If today is in March, i
            // = 11 yields April of the previous year and i = 0 yields March. Each month runs two
            // queries, 24 in total.
            for (int i = 11; i >= 0; i--)
            {
                // AddMonths clamps the day to the target month's length, for example the 31st
                // becomes the 30th; only month and year are used afterwards.
                var d = DateTime.Today.AddMonths(-i);
                var m = d.ToString("yyyy-MM");
                var t = Db.Scalar<double>(cn, $"SELECT IFNULL(SUM(total),0) FROM ventas WHERE {FiltroVentas} AND strftime('%Y-%m', fecha) = $m", ("$m", m));
                var n = Db.Scalar<long>(cn, $"SELECT COUNT(*) FROM ventas WHERE {FiltroVentas} AND strftime('%Y-%m', fecha) = $m", ("$m", m));
                // Label combines the short month name and a two-digit year. The same string serves
                // as the chart category and the first table column, keeping both aligned.
                var etiqueta = $"{MesesCortos[d.Month - 1]} {d:yy}";
                meses.Add(etiqueta);
                valores.Add(t);
                // One table row per month, in the same order as the chart points, with document
                // count and amount.
                Filas.Add(new FilaInforme { C1 = etiqueta, C2 = n.ToString(), C3 = Plata(t) });
            }
            // Area chart of the twelve monthly totals built above. Months without sales appear as
            // zero because the scalar query falls back to 0 through IFNULL.
            Grafico = Grafico.Simple(TipoGrafico.Area, "Evolución de ventas", meses, valores, "#107C10", true, "Últimos 12 meses", null);
        }

        // diario: una fila por DIA del mes elegido.
        // mensual/anual: una fila por mes (12) o por ano (todos los registrados).
        private void CargarPeriodico(Microsoft.Data.Sqlite.SqliteConnection cn, bool esVenta, string modo)
        {
            // tabla is either the plain table name or the ComprasTodas subquery text, so the same
            // SQL templates below run over either source. filtro pairs with it: void documents are
            // excluded for sales and void payments for purchases.
            var tabla = esVenta ? "ventas" : ComprasTodas;
            var filtro = esVenta ? FiltroVentas : "pago <> 'ANULADO'";
            var color = esVenta ? "#107C10" : "#D13438";
            var pincel = esVenta ? Verde : Rojo;
            var nombreSerie = esVenta ? "Ventas" : "Compras";
            // Each (label, total, count) tuple is collected first and then feeds the cards, the
            // table and the chart, so all three show the same periods.
            var filas = new List<(string etiqueta, double total, long n)>();
            string subtitulo = "";

            if (modo == "d")
            {
                SetHeaders("Día", "Documentos", nombreSerie);
                // Without a chosen month the current month is used, matching the month picker's
                // empty state.
                var mes = FiltroMes ?? DateTime.Today;
                var claveMes = mes.ToString("yyyy-MM");
                // Gives 28 to 31 rows, one per calendar day, including days with no documents.
                var dias = DateTime.DaysInMonth(mes.Year, mes.Month);
                // Capitalizes the first letter of the es-CL month name, so "marzo" becomes
                // "Marzo", followed by the year.
                subtitulo = char.ToUpper(mes.ToString("MMMM", Clp)[0], Clp) + mes.ToString("MMMM", Clp).Substring(1) + " " + mes.Year;

                // strftime('%d') returns two-digit text such as "05", which int.Parse turns into 5
                // to match the loop counter. GROUP BY guarantees one entry per day, so
                // ToDictionary cannot hit a duplicate key.
                var porDia = Db.Query(cn,
                        $@"
                SELECT strftime('%d', fecha) AS d, COUNT(*) AS n, SUM(total) AS t
                  FROM {tabla} WHERE {filtro} AND strftime('%Y-%m', fecha) = $m GROUP BY d",
                        ("$m", claveMes))
                    .ToDictionary(r => int.Parse((string)r["d"]), r => (Convert.ToDouble(r["t"]), (long)r["n"]));

                for (int d = 1; d <= dias; d++)
                {
                    // Days missing from the query result get zero totals, so the chart axis runs
                    // through the whole month without gaps.
                    var (total, n) = porDia.TryGetValue(d, out var x) ? x : (0d, 0L);
                    filas.Add((d.ToString(), total, n));
                }
            }
            else if (modo == "m")
            {
                SetHeaders("Mes", "Documentos", nombreSerie);
                // The subtitle shows FiltroAnio exactly as stored. No current-year fallback is
                // applied here.
                subtitulo = "Año " + FiltroAnio;
                // Same pattern as the daily case: '%m' gives "07", parsed to 7 and looked up by
                // the 1–12 loop below.
                var porMes = Db.Query(cn,
                        $@"
                SELECT strftime('%m', fecha) AS m, COUNT(*) AS n, SUM(total) AS t
                  FROM {tabla} WHERE {filtro} AND strftime('%Y', fecha) = $a GROUP BY m", ("$a", FiltroAnio.ToString()))
                    .ToDictionary(r => int.Parse((string)r["m"]), r => (Convert.ToDouble(r["t"]), (long)r["n"]));

                // Always twelve rows, with zero for months that have no documents.
                for (int m = 1; m <= 12; m++)
                {
                    var (total, n) = porMes.TryGetValue(m, out var x) ? x : (0d, 0L);
                    filas.Add((MesesCortos[m - 1], total, n));
                }
            }
            else
            {
                SetHeaders("Año", "Documentos", nombreSerie);
                subtitulo = "Todos los años registrados";
                // One row per year that actually has documents. Sorting the four-digit year
                // strings as text matches chronological order.
                foreach (var r in Db.Query(cn,
                             $@"
                SELECT strftime('%Y', fecha) AS a, COUNT(*) AS n, SUM(total) AS t
                  FROM {tabla} WHERE {filtro} GROUP BY a ORDER BY a"))
                    filas.Add(((string)r["a"], Convert.ToDouble(r["t"]), (long)r["n"]));
            }

            // Totals are summed from the rows just built, so the cards always agree with the table
            // beneath them.
            var tot = filas.Sum(x => x.total);
            var docs = filas.Sum(x => x.n);
            Kpis.Add(new KpiItem { Titulo = "Total " + nombreSerie.ToLower(Clp), Valor = Plata(tot), Pincel = pincel });
            Kpis.Add(new KpiItem { Titulo = "Documentos", Valor = docs.ToString(), Pincel = Azul });
            // The average card appears only when there is at least one document, which avoids
            // dividing by zero.
            if (docs > 0) Kpis.Add(new KpiItem { Titulo = "Promedio por documento", Valor = Plata(tot / docs), Pincel = Azul });

            foreach (var (etiqueta, total, n) in filas)
                Filas.Add(new FilaInforme { C1 = etiqueta, C2 = n.ToString(), C3 = Plata(total) });

            // Daily data is drawn as bars; monthly and yearly data as a line.
            Grafico = Grafico.Simple(
                modo == "d" ? TipoGrafico.Barras : TipoGrafico.Line,
                nombreSerie,
                filas.Select(x => x.etiqueta),
                filas.Select(x => x.total),
                color,
                true,
                subtitulo,
                null);
        }

        // Resultados: para cada mes del ano elegido, una fila con Venta, Compra y el Resultado neto
        // (venta - compra), sumadas tambien en tarjetas KPI.
        private void CargarResultados(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            // Runs two scalar queries per month, 24 in total. Each key is built as year plus a
            // two-digit month, such as "-07" for July, so it matches strftime('%Y-%m') text
            // exactly.
            SetHeaders("Mes", "Ventas", "Compras", "Resultado", columnas: 4);
            double totV = 0, totC = 0;
            var filas = new List<(string mes, double vta, double cpa)>();
            for (int m = 1; m <= 12; m++)
            {
                var clave = $"{FiltroAnio}-{m:00}";
                var vta = Db.Scalar<double>(cn, $"SELECT IFNULL(SUM(total),0) FROM ventas WHERE {FiltroVentas} AND strftime('%Y-%m', fecha) = $m", ("$m", clave));
                var cpa = Db.Scalar<double>(cn, $"SELECT IFNULL(SUM(total),0) FROM {ComprasTodas} WHERE pago <> 'ANULADO' AND strftime('%Y-%m', fecha) = $m", ("$m", clave));
                filas.Add((MesesCortos[m - 1], vta, cpa));
                totV += vta; totC += cpa;
            }

            Kpis.Add(new KpiItem { Titulo = $"Ventas {FiltroAnio}", Valor = Plata(totV), Pincel = Verde });
            Kpis.Add(new KpiItem { Titulo = $"Compras {FiltroAnio}", Valor = Plata(totC), Pincel = Rojo });
            // The net result is green when zero or above. For example, 10.000 in sales and 12.500
            // in purchases gives "$-2.500" in red.
            Kpis.Add(new KpiItem { Titulo = "Resultado", Valor = Plata(totV - totC), Pincel = (totV - totC) >= 0 ? Verde : Rojo });

            // Each row's fourth column is that month's net result, computed the same way as the
            // yearly card.
            foreach (var f in filas)
                Filas.Add(new FilaInforme { C1 = f.mes, C2 = Plata(f.vta), C3 = Plata(f.cpa), C4 = Plata(f.vta - f.cpa), Columnas = 4 });

            // Grouped bars put sales and purchases side by side for each month label.
            Grafico = Grafico.Doble(
                TipoGrafico.BarrasAgrupadas,
                "Ventas contra compras",
                filas.Select(f => f.mes),
                "Ventas", filas.Select(f => f.vta), "#107C10",
                "Compras", filas.Select(f => f.cpa), "#D13438",
                true,
                "Año " + FiltroAnio);
        }

        // Comparativa interanual: el ano elegido contra el ano anterior, en paralelo mes a mes.
        private void CargarComparativa(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            // The comparison is always against the immediately preceding year of FiltroAnio.
            var anio1 = FiltroAnio - 1;
            SetHeaders("Mes", FiltroAnio.ToString(), anio1.ToString(), "Variación $", "Variación %", columnas: 5);
            var v2 = new double[12];
            var v1 = new double[12];
            // Each year is paired with its target array, so one query template fills both. Months
            // without sales stay at the array's default of zero.
            foreach (var (anio, destino) in new[] { (FiltroAnio, v2), (anio1, v1) })
            {
                foreach (var r in Db.Query(cn,
                             @"
                SELECT CAST(strftime('%m', fecha) AS INTEGER) AS m, IFNULL(SUM(total),0) AS t
                  FROM ventas WHERE es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO' AND strftime('%Y', fecha) = $a GROUP BY m",
                             ("$a", anio.ToString())))
                {
                    int m = Convert.ToInt32(r["m"]);
                    // The range check keeps any unexpected month value from indexing outside the
                    // twelve-slot arrays.
                    if (m >= 1 && m <= 12) destino[m - 1] = Convert.ToDouble(r["t"] ?? 0);
                }
            }
            // For example, 120.000 this year and 100.000 last year give a delta of 20.000, and the
            // percentage card then shows "20%".
            var t2 = v2.Sum();
            var t1 = v1.Sum();
            var delta = t2 - t1;
            Kpis.Add(new KpiItem { Titulo = $"Ventas {FiltroAnio}", Valor = Plata(t2), Pincel = Verde });
            Kpis.Add(new KpiItem { Titulo = $"Ventas {anio1}", Valor = Plata(t1), Pincel = Azul });
            Kpis.Add(new KpiItem { Titulo = "Variación", Valor = Plata(delta), Pincel = delta >= 0 ? Verde : Rojo });
            // Sin base del ano anterior, la variacion relativa no tiene sentido.
            if (t1 > 0) Kpis.Add(new KpiItem { Titulo = "Variación %", Valor = Pct(delta / t1 * 100.0), Pincel = delta >= 0 ? Verde : Rojo });

            for (int m = 0; m < 12; m++)
            {
                // For example, 5.000 against 4.000 gives a difference of 1.000 and "25%". When the
                // prior month is zero the percentage shows "—" instead of dividing by zero.
                var dv = v2[m] - v1[m];
                Filas.Add(new FilaInforme
                {
                    C1 = MesesCortos[m],
                    C2 = Plata(v2[m]),
                    C3 = Plata(v1[m]),
                    C4 = Plata(dv),
                    C5 = v1[m] > 0 ? Pct(dv / v1[m] * 100.0) : "—",
                    Columnas = 5
                });
            }

            // The twelve month names serve directly as categories, with the chosen year's values
            // first and the previous year's second.
            Grafico = Grafico.Doble(
                TipoGrafico.BarrasAgrupadas,
                "Comparativa interanual",
                MesesCortos,
                FiltroAnio.ToString(), v2, "#0078D4",
                anio1.ToString(), v1, "#B25E00",
                true,
                $"{FiltroAnio} contra {anio1}");
        }

        // Un ticket sin abonos (y que no esta en DEBE) cuenta por su medio_pago_id; un ticket con abonos
        // suma cada abono a su propio medio. LEFT JOIN a medios_de_pago: un medio sin registro sale
        // como SIN DEFINIR en vez de caerse fuera.
        private void CargarMediosPago(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            // Money is attributed by medium in two passes keyed to the sale's month, not the
            // payment date. The first pass counts fully paid sales without abonos under the sale's
            // own medium, for the whole total. The second pass counts each abono under its own
            // medium.
            SetHeaders("Medio de Pago", "Tickets", "Monto", "Participación", columnas: 4);
            var mes = FiltroMes ?? DateTime.Today;
            var nombreMes = mes.ToString("MMMM", Clp);
            var clave = mes.ToString("yyyy-MM");

            // Keyed by the upper-cased, trimmed medium name, so the same medium found by both
            // queries merges into one row.
            var acumulado = new Dictionary<string, (double monto, long tickets)>();
            // Adds to an existing entry or starts from zero. For example, EFECTIVO 10.000 over 2
            // tickets from the first pass plus 5.000 over 1 ticket from abonos gives 15.000 over
            // 3.
            void Sumar(string medio, double monto, long tickets)
            {
                var actual = acumulado.TryGetValue(medio, out var x) ? x : (0d, 0L);
                acumulado[medio] = (actual.Item1 + monto, actual.Item2 + tickets);
            }

            // NOT EXISTS excludes any sale that has abonos, so its money is counted only in the
            // second pass and never twice. DEBE sales are also left out of this pass.
            foreach (var r in Db.Query(cn,
                         @"
            SELECT UPPER(TRIM(IFNULL(mp.tipo, 'SIN DEFINIR'))) AS medio,
                   COUNT(v.id) AS n, IFNULL(SUM(v.total),0) AS t
              FROM ventas v LEFT JOIN medios_de_pago mp ON mp.id = v.medio_pago_id
             WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO' AND strftime('%Y-%m', v.fecha) = $m
               AND UPPER(TRIM(v.estado_pago)) <> 'DEBE'
               AND NOT EXISTS (SELECT 1 FROM ventas_abonos va WHERE va.venta_id = v.id)
             GROUP BY medio", ("$m", clave)))
                Sumar(r["medio"] as string ?? "SIN DEFINIR", Convert.ToDouble(r["t"] ?? 0), (long)r["n"]);
            // Counts distinct sales per medium and sums abono amounts. This pass does not filter
            // on estado_pago, so a DEBE sale contributes whatever its abonos already add up to.
            foreach (var r in Db.Query(cn,
                         @"
            SELECT UPPER(TRIM(IFNULL(mp.tipo, 'SIN DEFINIR'))) AS medio,
                   COUNT(DISTINCT va.venta_id) AS n, IFNULL(SUM(va.monto),0) AS t
              FROM ventas_abonos va
              JOIN ventas v ON v.id = va.venta_id
              LEFT JOIN medios_de_pago mp ON mp.id = va.medio_pago_id
             WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO' AND strftime('%Y-%m', v.fecha) = $m
             GROUP BY medio", ("$m", clave)))
                Sumar(r["medio"] as string ?? "SIN DEFINIR", Convert.ToDouble(r["t"] ?? 0), (long)r["n"]);

            // Media with no money are dropped and the rest are ordered by amount, largest first.
            // Because only positive amounts remain, tot is above zero whenever any row exists.
            var filas = acumulado.Where(x => x.Value.monto > 0).OrderByDescending(x => x.Value.monto).ToList();
            var tot = filas.Sum(x => x.Value.monto);
            // Ticket count is summed per medium, so a sale whose abonos used two media is counted
            // under each of them.
            var docs = filas.Sum(x => x.Value.tickets);
            Kpis.Add(new KpiItem { Titulo = "Total recaudado", Valor = Plata(tot), Pincel = Verde });
            Kpis.Add(new KpiItem { Titulo = "Tickets", Valor = docs.ToString(), Pincel = Azul });
            if (docs > 0) Kpis.Add(new KpiItem { Titulo = "Ticket promedio", Valor = Plata(tot / docs), Pincel = Azul });

            // Each row shows the medium, its ticket count, amount and share of the total
            // collected.
            foreach (var (medio, (monto, tickets)) in filas)
                Filas.Add(new FilaInforme
                {
                    C1 = medio,
                    C2 = tickets.ToString(),
                    C3 = Plata(monto),
                    C4 = tot > 0 ? Pct(monto / tot * 100.0) : "—",
                    Columnas = 4
                });

            // Pie slices follow the same descending order as the table. The subtitle uses the
            // capitalized month name and year.
            Grafico = Grafico.Composicion(
                TipoGrafico.Pie,
                "Ingresos por medio de pago",
                filas.Select(x => x.Key),
                filas.Select(x => x.Value.monto),
                true,
                char.ToUpper(nombreMes[0], Clp) + nombreMes.Substring(1) + " " + mes.Year,
                null);
        }

        /// <summary>
        /// Each name falls back from the product name to the line description to 'Sin nombre'.
        /// Grouping is by that text, so lines with the same resulting name merge. Only the 15
        /// highest sellers of the year are returned.
        /// </summary>
        private void CargarRankingProductos(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            SetHeaders("Producto", "Unidades", "Venta", "Participación", columnas: 4);
            var filas = Db.Query(cn,
                @"
            SELECT COALESCE(NULLIF(TRIM(p.nombre),''), NULLIF(TRIM(d.descripcion),''), 'Sin nombre') AS nombre,
                   SUM(d.cantidad) AS u, SUM(d.subtotal) AS t
              FROM ventas_detalles d
              JOIN ventas v ON v.id = d.venta_id
              LEFT JOIN productos p ON p.id = d.producto_id
             WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO' AND strftime('%Y', v.fecha) = $a
             GROUP BY nombre ORDER BY t DESC LIMIT 15", ("$a", FiltroAnio.ToString()));

            // The total is queried separately over every line of the year, so the participation
            // column is a share of all sales. The 15 shares can sum to less than 100%.
            var tot = Db.Scalar<double>(cn,
                @"
            SELECT IFNULL(SUM(d.subtotal),0) FROM ventas_detalles d JOIN ventas v ON v.id = d.venta_id
             WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO' AND strftime('%Y', v.fecha) = $a", ("$a", FiltroAnio.ToString()));

            Kpis.Add(new KpiItem { Titulo = $"Vendido {FiltroAnio}", Valor = Plata(tot), Pincel = Verde });
            // Counts the returned rows, so because of LIMIT 15 this card never shows more than 15.
            Kpis.Add(new KpiItem { Titulo = "Productos distintos", Valor = filas.Count.ToString(), Pincel = Azul });
            // The leader is the first row because the query orders by amount descending.
            if (filas.Count > 0)
                Kpis.Add(new KpiItem { Titulo = "Líder", Valor = filas[0]["nombre"] as string ?? "", Pincel = Azul });

            foreach (var r in filas)
            {
                // A missing subtotal sum falls back to 0 before formatting and computing the
                // share.
                var t = Convert.ToDouble(r["t"] ?? 0);
                Filas.Add(new FilaInforme
                {
                    C1 = r["nombre"] as string ?? "",
                    C2 = Numero(Convert.ToDouble(r["u"] ?? 0)),
                    C3 = Plata(t),
                    C4 = tot > 0 ? Pct(t / tot * 100.0) : "—",
                    Columnas = 4
                });
            }
            // Bars keep the SQL order, so the biggest seller is drawn first.
            Grafico = RankingHorizontal("Los 15 que más venden", filas, "nombre", "t", "Año " + FiltroAnio);
        }

        // Ranking de proveedores por monto comprado en facturas.
        private void CargarRankingProveedores(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            // Reads compras_factura directly rather than ComprasTodas, so boletas are not included
            // and tipo_doc is not filtered. Blank supplier names group under 'Sin proveedor'. Only
            // the top 15 by amount are returned.
            SetHeaders("Proveedor", "Documentos", "Comprado", "Participación", columnas: 4);
            var filas = Db.Query(cn,
                @"
            SELECT COALESCE(NULLIF(TRIM(razon_social_prov),''), 'Sin proveedor') AS nombre,
                   COUNT(*) AS n, IFNULL(SUM(total),0) AS t
              FROM compras_factura
             WHERE pago <> 'ANULADO' AND strftime('%Y', fecha) = $a
             GROUP BY nombre ORDER BY t DESC LIMIT 15", ("$a", FiltroAnio.ToString()));

            // The yearly total covers every non-void invoice, not just the 15 listed, so shares
            // are relative to all invoice purchases.
            var tot = Db.Scalar<double>(cn,
                @"
            SELECT IFNULL(SUM(total),0) FROM compras_factura
             WHERE pago <> 'ANULADO' AND strftime('%Y', fecha) = $a", ("$a", FiltroAnio.ToString()));

            Kpis.Add(new KpiItem { Titulo = $"Comprado {FiltroAnio}", Valor = Plata(tot), Pincel = Rojo });
            Kpis.Add(new KpiItem { Titulo = "Proveedores", Valor = filas.Count.ToString(), Pincel = Azul });

            foreach (var r in filas)
            {
                var t = Convert.ToDouble(r["t"] ?? 0);
                Filas.Add(new FilaInforme
                {
                    C1 = r["nombre"] as string ?? "",
                    C2 = r["n"].ToString(),
                    C3 = Plata(t),
                    C4 = tot > 0 ? Pct(t / tot * 100.0) : "—",
                    Columnas = 4
                });
            }
            Grafico = RankingHorizontal("Los 15 proveedores con más compras", filas, "nombre", "t", "Año " + FiltroAnio);
        }

        /// <summary>
        /// Seller names fall back from the trimmed full name to the login name to 'Sin usuario'
        /// when the LEFT JOIN finds no user. Only the top 15 sellers of the chosen month, or the
        /// current month, are returned.
        /// </summary>
        private void CargarRankingVendedores(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            SetHeaders("Vendedor", "Documentos", "Vendido", "Ticket promedio", columnas: 4);
            var mes = FiltroMes ?? DateTime.Today;
            var nombreMes = mes.ToString("MMMM", Clp);
            var filas = Db.Query(cn,
                @"
            SELECT COALESCE(NULLIF(TRIM(u.nombre_completo),''), u.usuario, 'Sin usuario') AS nombre,
                   COUNT(*) AS n, IFNULL(SUM(v.total),0) AS t
              FROM ventas v LEFT JOIN usuarios u ON u.id = v.usuario_id
             WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO' AND strftime('%Y-%m', v.fecha) = $m
             GROUP BY nombre ORDER BY t DESC LIMIT 15", ("$m", mes.ToString("yyyy-MM")));

            // The monthly total is summed from the returned rows only. With more than 15 sellers
            // it covers just the listed ones, and the card is labelled accordingly.
            var tot = filas.Sum(r => Convert.ToDouble(r["t"] ?? 0));
            Kpis.Add(new KpiItem { Titulo = "Vendido en el mes", Valor = Plata(tot), Pincel = Verde });
            Kpis.Add(new KpiItem { Titulo = "Vendedores", Valor = filas.Count.ToString(), Pincel = Azul });
            if (filas.Count > 0)
                Kpis.Add(new KpiItem { Titulo = "Líder", Valor = filas[0]["nombre"] as string ?? "", Pincel = Azul });

            foreach (var r in filas)
            {
                var t = Convert.ToDouble(r["t"] ?? 0);
                // COUNT(*) arrives as a 64-bit integer, which this cast expects. The ticket
                // average column then divides the amount by it.
                var n = (long)r["n"];
                Filas.Add(new FilaInforme
                {
                    C1 = r["nombre"] as string ?? "",
                    C2 = n.ToString(),
                    C3 = Plata(t),
                    C4 = n > 0 ? Plata(t / n) : "—",
                    Columnas = 4
                });
            }
            // Capitalizes the month name for the subtitle, so "abril" becomes "Abril".
            var mesMayus = char.ToUpper(nombreMes[0], Clp) + nombreMes.Substring(1);
            Grafico = RankingHorizontal("Ventas por vendedor", filas, "nombre", "t", mesMayus + " " + mes.Year);
        }

        // Ranked lists go horizontal, sorted descending — a vertical column chart loses the length
        // comparison.
        private static Grafico RankingHorizontal(string titulo, List<Dictionary<string, object>> filas, string colNombre, string colValor, string subtitulo)
        {
            // Names are materialized into a list so their count can size the Ciclicos argument.
            // Values are read in the same row order as the names, so bars and labels stay paired.
            var nombres = filas.Select(r => r[colNombre] as string ?? "").ToList();
            return Grafico.Simple(
                TipoGrafico.BarrasHorizontales,
                titulo,
                nombres,
                filas.Select(r => Convert.ToDouble(r[colValor] ?? 0)),
                "#0078D4",
                true,
                subtitulo,
                Grafico.Ciclicos(nombres.Count));
        }

        // Margen por producto sobre la venta neta (sin IVA). El costo de cada linea es el que quedo
        // guardado en la propia venta (costo_unitario) y, si viene en 0 o nulo, el costo promedio
        // vigente del producto.
        private void CargarMargen(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            // Reads iva from config_empresa row 1 and adds it to 1, so it is expected as a
            // fraction. When it is zero or negative, 0.19 is used and div becomes 1.19.
            SetHeaders("Producto", "Unidades", "Venta neta", "Costo", "Margen $", "Margen %", 6);
            var iva = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
            var div = 1 + (iva > 0 ? iva : 0.19);
            // Cost per line is quantity times the stored costo_unitario, or the product's
            // costo_promedio when that is zero or null. Sorting repeats the margin formula in SQL,
            // with div written in invariant culture so it appears as "1.19" and not "1,19". HAVING
            // drops names with no sales, and LIMIT keeps the top 15 margins.
            var filas = Db.Query(cn,
                $@"
            SELECT COALESCE(NULLIF(TRIM(p.nombre),''), NULLIF(TRIM(d.descripcion),''), 'Sin nombre') AS nombre,
                   SUM(d.cantidad) AS u,
                   SUM(d.subtotal) AS venta,
                   SUM(d.cantidad * CASE WHEN d.costo_unitario > 0 THEN d.costo_unitario
                                         ELSE IFNULL(p.costo_promedio, 0) END) AS costo
              FROM ventas_detalles d
              JOIN ventas v ON v.id = d.venta_id
              LEFT JOIN productos p ON p.id = d.producto_id
             WHERE {FiltroVentasV} AND strftime('%Y', v.fecha) = $a
             GROUP BY nombre HAVING venta > 0
             ORDER BY (SUM(d.subtotal) / {div.ToString(System.Globalization.CultureInfo.InvariantCulture)}
                       - SUM(d.cantidad * CASE WHEN d.costo_unitario > 0 THEN d.costo_unitario
                                               ELSE IFNULL(p.costo_promedio, 0) END)) DESC
             LIMIT 15", ("$a", FiltroAnio.ToString()));

            double totV = 0, totC = 0;
            var nombres = new List<string>();
            var margenes = new List<double>();
            foreach (var r in filas)
            {
                // For example, a subtotal of 1.190 with div 1.19 gives a net sale of 1.000. A cost
                // of 700 then leaves a margin of 300, shown as "30%".
                var venta = Convert.ToDouble(r["venta"] ?? 0) / div;   // venta neta, sin IVA
                var costo = Convert.ToDouble(r["costo"] ?? 0);
                var margen = venta - costo;
                totV += venta; totC += costo;
                var nom = r["nombre"] as string ?? "";
                nombres.Add(nom);
                margenes.Add(margen);
                Filas.Add(new FilaInforme
                {
                    C1 = nom,
                    C2 = Numero(Convert.ToDouble(r["u"] ?? 0)),
                    C3 = Plata(venta),
                    C4 = Plata(costo),
                    C5 = Plata(margen),
                    C6 = venta > 0 ? Pct(margen / venta * 100.0) : "—",
                    Columnas = 6
                });
            }

            // Cards total only the 15 products listed, not the whole year.
            var totM = totV - totC;
            Kpis.Add(new KpiItem { Titulo = "Venta neta", Valor = Plata(totV), Pincel = Azul });
            Kpis.Add(new KpiItem { Titulo = "Costo", Valor = Plata(totC), Pincel = Rojo });
            Kpis.Add(new KpiItem { Titulo = "Margen", Valor = Plata(totM), Pincel = totM >= 0 ? Verde : Rojo });
            // The percentage card is skipped when net sales are zero, which avoids dividing by
            // zero.
            if (totV > 0) Kpis.Add(new KpiItem { Titulo = "Margen %", Valor = Pct(totM / totV * 100.0), Pincel = totM >= 0 ? Verde : Rojo });

            // Bars show each product's margin in the same order as the table.
            Grafico = Grafico.Simple(
                TipoGrafico.BarrasHorizontales,
                "Los 15 productos que más margen dejan",
                nombres,
                margenes,
                "#107C10",
                true,
                "Año " + FiltroAnio + " · venta sin IVA",
                Grafico.Ciclicos(nombres.Count));
        }

        // Antiguedad de la deuda POR CLIENTE, en tramos de 0-30, 31-60, 61-90 y mas de 90 dias.
        private void CargarAntiguedad(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            // Six columns: client, four age buckets and the client's total.
            SetHeaders("Cliente", "0-30 días", "31-60", "61-90", "Más de 90", "Total", 6);
            // Ages are measured from the start of today, in whole days.
            var hoy = DateTime.Today;
            // El cliente es la razon social propia de la venta y, si falta, la del cliente maestro;
            // si tampoco existe, "Venta sin cliente".
            var filas = Db.Query(cn,
                @"
            SELECT COALESCE(NULLIF(NULLIF(TRIM(v.razon_social),''),'-'),
                            NULLIF(NULLIF(TRIM(c.razon_social),''),'-'),
                            'Venta sin cliente') AS cliente,
                   v.fecha, v.adeudado
              FROM ventas v LEFT JOIN clientes c ON c.id = v.id_cliente
             WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO' AND v.estado_pago = 'DEBE' AND v.adeudado > 0");

            // Four amounts per client, one per bucket. totales keeps the same four buckets across
            // all clients for the cards and chart.
            var porCliente = new Dictionary<string, double[]>();
            var totales = new double[4];
            foreach (var r in filas)
            {
                // Rows whose fecha text does not parse are skipped entirely, so their debt appears
                // in no bucket and no total.
                if (!DateTime.TryParse(r["fecha"] as string, out var fecha)) continue;
                // Both values are dates at midnight, so the result is a whole number of days. A
                // future-dated sale gives a negative value and lands in the first bucket.
                var dias = (hoy - fecha.Date).TotalDays;
                // Bucket limits are inclusive: 30 days falls in bucket 0, 31 in bucket 1, 61 in
                // bucket 2 and 91 in bucket 3. For example, 45 days falls in bucket 1.
                int b = dias <= 30 ? 0 : dias <= 60 ? 1 : dias <= 90 ? 2 : 3;
                // Clients are grouped by the resolved name text, so different clients with the
                // same name share one row.
                var cli = r["cliente"] as string ?? "Sin cliente";
                // Creates the four-slot array the first time a client appears and stores it before
                // adding to it.
                if (!porCliente.TryGetValue(cli, out var arr)) porCliente[cli] = arr = new double[4];
                var monto = Convert.ToDouble(r["adeudado"] ?? 0);
                arr[b] += monto;
                totales[b] += monto;
            }

            // Total debt equals the sum of the four buckets, so it matches the chart bars.
            var tot = totales.Sum();
            Kpis.Add(new KpiItem { Titulo = "Deuda total", Valor = Plata(tot), Pincel = Ambar });
            Kpis.Add(new KpiItem { Titulo = "Al día (0-30)", Valor = Plata(totales[0]), Pincel = Verde });
            Kpis.Add(new KpiItem { Titulo = "Vencida (+90)", Valor = Plata(totales[3]), Pincel = Rojo });
            Kpis.Add(new KpiItem { Titulo = "Clientes con deuda", Valor = porCliente.Count.ToString(), Pincel = Azul });

            // Clients are ordered by their total debt, largest first. Empty buckets show "—"
            // instead of "$0".
            foreach (var (cli, b) in porCliente.OrderByDescending(x => x.Value.Sum()))
                Filas.Add(new FilaInforme
                {
                    C1 = cli,
                    C2 = b[0] > 0 ? Plata(b[0]) : "—",
                    C3 = b[1] > 0 ? Plata(b[1]) : "—",
                    C4 = b[2] > 0 ? Plata(b[2]) : "—",
                    C5 = b[3] > 0 ? Plata(b[3]) : "—",
                    C6 = Plata(b.Sum()),
                    Columnas = 6
                });

            // Four fixed categories with one entry per bar in the last argument. The subtitle
            // states the date the ages were measured from.
            Grafico = Grafico.Simple(
                TipoGrafico.Barras,
                "Deuda por antigüedad",
                new List<string> { "0-30 días", "31-60 días", "61-90 días", "Más de 90" },
                totales,
                "#B25E00",
                true,
                "Al " + hoy.ToString("dd-MM-yyyy"),
                new List<string> { "#107C10", "#0078D4", "#B25E00", "#D13438" });
        }

        // Clientes que ya no vuelven: activos, con compras anteriores, y sin comprar desde hace mas de
        // 60 dias. La pregunta de negocio no es el ranking de compras sino cuanta venta historica
        // esta en riesgo y cuanto hace que no aparecen.
        private void CargarClientesInactivos(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            // Five columns; the sixth header is left blank.
            SetHeaders("Cliente", "Última compra", "Días", "Documentos", "Total histórico", "", 5);
            // The inner join keeps only clients with at least one non-void sale and an estado of
            // exactly 'Activo'. dias counts whole days from the last sale date to local today.
            // Clients over 60 days are listed, oldest first, 40 at most.
            var filas = Db.Query(cn,
                @"
            SELECT c.razon_social AS nombre, MAX(date(v.fecha)) AS ultima,
                   COUNT(v.id) AS n, IFNULL(SUM(v.total),0) AS t,
                   CAST(julianday('now','localtime') - julianday(MAX(date(v.fecha))) AS INTEGER) AS dias
              FROM clientes c JOIN ventas v ON v.id_cliente = c.id
             WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO' AND c.estado = 'Activo'
             GROUP BY c.id HAVING dias > 60
             ORDER BY dias DESC LIMIT 40");

            // The count is bounded by LIMIT 40, not by how many inactive clients exist.
            Kpis.Add(new KpiItem { Titulo = "Clientes inactivos", Valor = filas.Count.ToString(), Pincel = Ambar });
            if (filas.Count > 0)
            {
                // Adds the lifetime totals of the listed clients only.
                Kpis.Add(new KpiItem { Titulo = "Venta histórica en riesgo", Valor = Plata(filas.Sum(r => Convert.ToDouble(r["t"] ?? 0))), Pincel = Rojo });
                // The first row has the most days because the query orders by dias descending.
                Kpis.Add(new KpiItem { Titulo = "El que lleva más tiempo", Valor = Convert.ToInt64(filas[0]["dias"] ?? 0) + " días", Pincel = Azul });
            }
            foreach (var r in filas)
            {
                // The last purchase date is shown as dd-MM-yyyy when it parses and as raw text
                // otherwise.
                var ultima = r["ultima"] as string ?? "";
                Filas.Add(new FilaInforme
                {
                    C1 = r["nombre"] as string ?? "",
                    C2 = DateTime.TryParse(ultima, out var fd) ? fd.ToString("dd-MM-yyyy") : ultima,
                    C3 = Convert.ToInt64(r["dias"] ?? 0).ToString(),
                    C4 = r["n"].ToString(),
                    C5 = Plata(Convert.ToDouble(r["t"] ?? 0)),
                    Columnas = 5
                });
            }
            // Only the 15 longest-absent clients are charted; the table keeps up to 40.
            var top = filas.Take(15).ToList();
            Grafico = Grafico.Simple(
                TipoGrafico.BarrasHorizontales,
                "Días sin comprar",
                top.Select(r => r["nombre"] as string ?? ""),
                top.Select(r => (double)Convert.ToInt64(r["dias"] ?? 0)),
                "#B25E00",
                false,
                "Clientes activos sin compras hace más de 60 días",
                Grafico.Ciclicos(top.Count));
        }

        // Productos con stock y sin salida en mas de 90 dias (o que nunca se vendieron): es plata
        // quieta - capital de trabajo inmovilizado.
        private void CargarSinRotacion(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            // Six columns: product, stock, unit cost, idle capital, last sale and days since it.
            SetHeaders("Producto", "Stock", "Costo unitario", "Capital dormido", "Última venta", "Días", 6);
            // Stock is summed over every inventory row of the product, across all branches. ultima
            // is the last non-void sale date from a correlated subquery. Products with stock are
            // kept if they were never sold or last sold more than 90 days ago, ordered by stock
            // times cost and capped at 30.
            var filas = Db.Query(cn,
                @"
            SELECT p.nombre, IFNULL(SUM(i.stock),0) AS stock, p.costo_promedio AS costo,
                   (SELECT MAX(date(v.fecha)) FROM ventas_detalles d
                      JOIN ventas v ON v.id = d.venta_id
                     WHERE d.producto_id = p.id AND v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO') AS ultima
              FROM productos p JOIN inventarios i ON i.producto_id = p.id
             WHERE p.activo = 1 AND p.manejainventario = 1
             GROUP BY p.id HAVING stock > 0
                AND (ultima IS NULL
                     OR julianday('now','localtime') - julianday(ultima) > 90)
             ORDER BY stock * p.costo_promedio DESC LIMIT 30");

            // Idle capital is stock times average cost summed over the listed products; missing
            // values count as zero.
            var capital = filas.Sum(r => Convert.ToDouble(r["stock"] ?? 0) * Convert.ToDouble(r["costo"] ?? 0));
            Kpis.Add(new KpiItem { Titulo = "Productos sin rotación", Valor = filas.Count.ToString(), Pincel = Ambar });
            Kpis.Add(new KpiItem { Titulo = "Capital dormido", Valor = Plata(capital), Pincel = Rojo });

            var nombres = new List<string>();
            var valores = new List<double>();
            foreach (var r in filas)
            {
                var stock = Convert.ToDouble(r["stock"] ?? 0);
                var costo = Convert.ToDouble(r["costo"] ?? 0);
                // A null ultima means the product never sold, so the last-sale column shows
                // "Nunca" and the days column "—".
                var ultima = r["ultima"] as string;
                var nombre = r["nombre"] as string ?? "";
                // The rows already come ordered by capital, so the first 15 added here are the
                // largest for the chart.
                if (nombres.Count < 15) { nombres.Add(nombre); valores.Add(stock * costo); }
                Filas.Add(new FilaInforme
                {
                    C1 = nombre,
                    C2 = Numero(stock),
                    C3 = Plata(costo),
                    C4 = Plata(stock * costo),
                    C5 = ultima != null && DateTime.TryParse(ultima, out var fu) ? fu.ToString("dd-MM-yyyy") : "Nunca",
                    C6 = ultima != null && DateTime.TryParse(ultima, out var fu2)
                        ? ((int)(DateTime.Today - fu2.Date).TotalDays).ToString() : "—",
                    Columnas = 6
                });
            }
            // Bars show the idle capital of the top 15 products by that amount.
            Grafico = Grafico.Simple(
                TipoGrafico.BarrasHorizontales,
                "Dónde está dormida la plata",
                nombres,
                valores,
                "#D13438",
                true,
                "Con stock y sin ventas hace más de 90 días",
                Grafico.Ciclicos(nombres.Count));
        }

        // Productos de la sucursal sin stock, o bajo su stock minimo cuando este esta fijado (> 0):
        // pedido sugerido y costo de reponer. La falta se acota a 0 para no sugerir pedidos negativos.
        private void CargarStockMinimo(Microsoft.Data.Sqlite.SqliteConnection cn)
        {
            // Five columns; the sixth header is left blank.
            SetHeaders("Producto", "Stock", "Mínimo", "Falta", "Costo de reponer", "", 5);
            // Reads only the inventory row of the session's branch. Rows at zero or negative stock
            // are always included; others only when a minimum above zero is set and stock is below
            // it. falta is the minimum minus stock, largest first, 40 at most.
            var filas = Db.Query(cn,
                @"
            SELECT p.nombre, IFNULL(i.stock,0) AS stock, p.stock_minimo AS minimo,
                   (p.stock_minimo - IFNULL(i.stock,0)) AS falta, p.costo_promedio AS costo
              FROM productos p JOIN inventarios i ON i.producto_id = p.id
             WHERE p.activo = 1 AND p.manejainventario = 1 AND i.sucursal_id = $s
               AND (i.stock <= 0 OR (p.stock_minimo > 0 AND i.stock < p.stock_minimo))
             ORDER BY falta DESC LIMIT 40", ("$s", Session.SucursalId));

            // Each shortfall is clamped at zero before multiplying by average cost, so a negative
            // falta cannot reduce the reorder cost.
            var costoPedido = filas.Sum(r => Math.Max(0, Convert.ToDouble(r["falta"] ?? 0)) * Convert.ToDouble(r["costo"] ?? 0));
            // Counts rows with stock of zero or less, which the query includes even when no
            // minimum is set.
            var agotados = filas.Count(r => Convert.ToDouble(r["stock"] ?? 0) <= 0);
            Kpis.Add(new KpiItem { Titulo = "Productos bajo mínimo", Valor = filas.Count.ToString(), Pincel = Ambar });
            Kpis.Add(new KpiItem { Titulo = "Sin stock (quiebre)", Valor = agotados.ToString(), Pincel = Rojo });
            Kpis.Add(new KpiItem { Titulo = "Costo de reponer", Valor = Plata(costoPedido), Pincel = Azul });

            var nombres = new List<string>();
            var faltantes = new List<double>();
            foreach (var r in filas)
            {
                // For example, stock 4 with minimum 10 gives 6, and stock -2 with minimum 0 gives
                // 2. Any negative result becomes 0.
                var falta = Math.Max(0, Convert.ToDouble(r["falta"] ?? 0));
                var nombre = r["nombre"] as string ?? "";
                // The first 15 rows, already ordered by falta, feed the chart.
                if (nombres.Count < 15) { nombres.Add(nombre); faltantes.Add(falta); }
                Filas.Add(new FilaInforme
                {
                    C1 = nombre,
                    C2 = Numero(Convert.ToDouble(r["stock"] ?? 0)),
                    C3 = Numero(Convert.ToDouble(r["minimo"] ?? 0)),
                    C4 = Numero(falta),
                    C5 = Plata(falta * Convert.ToDouble(r["costo"] ?? 0)),
                    Columnas = 5
                });
            }
            // The subtitle names the session's branch, since only that branch's inventory was
            // read.
            Grafico = Grafico.Simple(
                TipoGrafico.BarrasHorizontales,
                "Unidades que faltan para el mínimo",
                nombres,
                faltantes,
                "#D13438",
                false,
                Session.SucursalNombre,
                Grafico.Ciclicos(nombres.Count));
        }

        // Cabeceras de la tabla en orden; las que no se usan quedan vacias.
        private void SetHeaders(string h1, string h2, string h3, string h4 = "", string h5 = "", string h6 = "", int columnas = 3)
        {
            // Writes all six headers every time, so headers from a wider previous report are
            // blanked.
            H1 = h1; H2 = h2; H3 = h3; H4 = h4; H5 = h5; H6 = h6;
            // Defaults to 3 columns. Callers with 4 to 6 columns pass the count by name or as the
            // seventh positional argument after h6.
            Columnas = columnas;
        }
    }
}
