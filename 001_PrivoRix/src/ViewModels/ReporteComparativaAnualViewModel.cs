/*
 * Builds a year-over-year sales report. For the queried year and the year before it, the code
 * totals each month's amount, ticket count or units sold, and exposes totals, variations, a 12-row
 * table and a grouped bar chart for binding. The constructor sets the default metric while
 * `_iniciando` blocks any query, then loads once. Changing the metric or running `Consultar`
 * copies `Anio` and the metric key into the queried fields and reloads. `Refrescar` reloads with
 * the last queried values, so a year that was picked but not confirmed is ignored. `Cargar` fills
 * two 12-slot arrays from the database and passes them to `Pintar`, which formats everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels
{
    /// <summary>Una fila del cuadro mes a mes (año anterior vs. año actual).</summary>
    public class FilaComparativaAnual
    {
        public string Mes { get; init; } = "";
        public string Anterior { get; init; } = "";
        public string Actual { get; init; } = "";
        public string VariacionMonto { get; init; } = "";
        public string VariacionPct { get; init; } = "";
        public bool MontoSube { get; init; }
        public bool MontoBaja => !MontoSube;
        public bool PctSube { get; init; }
        /// <summary>
        /// A "Nuevo" row is neither up nor down in percentage. `MontoBaja` is a plain negation, so
        /// equal months count as up.
        /// </summary>
        public bool PctBaja => !EsNuevo && !PctSube;
        public bool EsNuevo { get; init; }
        public bool ConPct => !EsNuevo;
    }

    public partial class ReporteComparativaAnualViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        public const string Flag = "rep_comparativa_anual";
        /// <summary>
        /// Reports false while the dialog is open.
        /// </summary>
        public bool PuedeRefrescarSolo => !Dialogo.Abierto;
        public DialogoInv Dialogo { get; } = new DialogoInv();
        public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "ventas_detalles" };
        /// <summary>
        /// With current year Y, the list holds seven years, from Y+1 down to Y-5.
        /// </summary>
        public List<int> Anios { get; } = Enumerable.Range(0, 7).Select(i => DateTime.Today.Year + 1 - i).ToList();
        public List<ComboItem> Metricas { get; } = new()
        {
            new ComboItem(1, "Monto $"),
            new ComboItem(2, "N° Tickets"),
            new ComboItem(3, "Unidades vendidas"),
        };

        [ObservableProperty] private int _anio = DateTime.Today.Year;
        [ObservableProperty] private ComboItem _metricaSel;
        [ObservableProperty] private string _varTotal = "—";
        /// <summary>
        /// When there is no prior total, both up and down are false. Otherwise they follow the sign
        /// of the percentage.
        /// </summary>
        [ObservableProperty] private bool _varTotalSube, _varTotalBaja, _varTotalNuevo;
        [ObservableProperty] private string _etiquetaAnterior = "Año —";
        [ObservableProperty] private string _etiquetaActual = "Año —";
        [ObservableProperty] private string _totalAnterior = "$0";
        [ObservableProperty] private string _totalActual = "$0";
        [ObservableProperty] private string _varMonto = "—";
        [ObservableProperty] private bool _varMontoSube;
        public bool VarMontoBaja => !VarMontoSube;
        [ObservableProperty] private string _encabezadoAnterior = "Año prev";
        [ObservableProperty] private string _encabezadoActual = "Año curr";
        [ObservableProperty] private Grafico _grafico;
        [ObservableProperty] private IReadOnlyList<FilaComparativaAnual> _filas = Array.Empty<FilaComparativaAnual>();
        [ObservableProperty] private string _mensaje = "Cargando...";

        /// <summary>
        /// Stays true only until the constructor has set `MetricaSel`, so that assignment does not
        /// trigger `Consultar`.
        /// </summary>
        private bool _iniciando = true;
        /// <summary>Año y métrica de la última consulta.</summary>
        private int _anioConsultado = DateTime.Today.Year;
        /// <summary>
        /// Matches the default metric, so the constructor's first `Cargar` reports amounts.
        /// </summary>
        private string _metricaConsultada = "monto";

        public ReporteComparativaAnualViewModel()
        {
            MetricaSel = Metricas[0];     // durante el inicio el cambio de métrica no consulta
            _iniciando = false;
            Cargar();                    // primera carga con los valores iniciales
        }

        partial void OnMetricaSelChanged(ComboItem value)
        {
            if (_iniciando) return;
            Consultar();
        }

        /// <summary>
        /// `VarMontoBaja` is computed, so its change must be announced whenever `VarMontoSube`
        /// changes.
        /// </summary>
        partial void OnVarMontoSubeChanged(bool value) => OnPropertyChanged(nameof(VarMontoBaja));

        public void Refrescar() => Cargar();

        [RelayCommand]
        private void Consultar()
        {
            _anioConsultado = Anio;
            _metricaConsultada = ClaveMetrica(MetricaSel);
            Cargar();
        }

        /// <summary>
        /// Id 2 maps to tickets and 3 to units. Any other Id, or no selection, falls back to
        /// amount.
        /// </summary>
        private static string ClaveMetrica(ComboItem c) => c?.Id switch { 2 => "tickets", 3 => "unidades", _ => "monto" };

        private void Cargar()
        {
            // Works from the last queried values, not from `Anio` or `MetricaSel` as they are
            // shown.
            int a = _anioConsultado;
            string metrica = _metricaConsultada;
            int p = a - 1;
            // Months with no sales keep 0. Index 0 is January.
            double[] mA = new double[12], mP = new double[12];
            try
            {
                using var cn = Db.Open();
                // Years are passed as four-digit text so they compare against the text that
                // strftime('%Y') returns.
                var p2 = new (string, object)[] { ("$c", a.ToString("0000")), ("$p", p.ToString("0000")) };
                // Always computes both amount and distinct tickets per year and month. It excludes
                // deleted rows, non-sales and annulled documents.
                var rows = Db.Query(cn, @"
                SELECT CAST(strftime('%Y', fecha) AS INTEGER) AS anio,
                       CAST(strftime('%m', fecha) AS INTEGER) AS mes,
                       SUM(total) AS monto,
                       COUNT(DISTINCT id) AS tickets
                  FROM ventas
                 WHERE IFNULL(borrado,0) = 0 AND es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'
                   AND strftime('%Y', fecha) IN ($c, $p)
                 GROUP BY anio, mes", p2);
                var unidades = new Dictionary<(int, int), double>();
                // Units need a join with the detail lines, so that query runs only for the units
                // metric. Its results are keyed by (year, month) for lookup below.
                if (metrica == "unidades")
                    foreach (var r in Db.Query(cn, @"
                    SELECT CAST(strftime('%Y', v.fecha) AS INTEGER) AS anio,
                           CAST(strftime('%m', v.fecha) AS INTEGER) AS mes,
                           IFNULL(SUM(vd.cantidad), 0) AS unidades
                      FROM ventas v
                      JOIN ventas_detalles vd ON vd.venta_id = v.id
                     WHERE IFNULL(v.borrado,0) = 0 AND v.es_venta = 1
                       AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                       AND strftime('%Y', v.fecha) IN ($c, $p)
                     GROUP BY anio, mes", p2))
                        unidades[(Convert.ToInt32(r["anio"]), Convert.ToInt32(r["mes"]))] = Convert.ToDouble(r["unidades"] ?? 0);
                foreach (var r in rows)
                {
                    // strftime yields NULL for dates it cannot parse, so those rows are skipped.
                    if (r["anio"] == null || r["mes"] == null) continue;
                    int anio = Convert.ToInt32(r["anio"]);
                    int mes = Convert.ToInt32(r["mes"]);
                    if (mes < 1 || mes > 12) continue;  // meses fuera de rango: se ignoran
                    double v = metrica switch
                    {
                        "tickets" => Convert.ToDouble(r["tickets"] ?? 0),
                        "unidades" => unidades.TryGetValue((anio, mes), out var u) ? u : 0,
                        _ => Convert.ToDouble(r["monto"] ?? 0),
                    };
                    // The query returns only years a and p, so any row that is not a belongs to
                    // the previous year.
                    if (anio == a) mA[mes - 1] = v; else mP[mes - 1] = v;
                }
            }
            catch (Exception ex) { Dialogo.Avisar(ex.Message); return; }

            Pintar(a, p, metrica == "monto", mA, mP);
        }

        /// <summary>
        /// Llena tarjetas, tabla y gráfico con los dos años: actual (a) y anterior (p), mes a mes,
        /// en pesos o en cantidades según la métrica.
        /// </summary>
        private void Pintar(int a, int p, bool esMonto, double[] mA, double[] mP)
        {
            Func<double, string> fmt = esMonto ? FmtClp : FmtInt;
            // Zero gets "+". For example, -1500 under amount becomes "-" + FmtClp(1500).
            string ConSigno(double d) => (d < 0 ? "-" : "+") + fmt(Math.Abs(d));
            double totA = mA.Sum(), totP = mP.Sum();

            EtiquetaAnterior = "Año " + p;
            EtiquetaActual = "Año " + a;
            EncabezadoAnterior = p.ToString();
            EncabezadoActual = a.ToString();
            TotalAnterior = fmt(totP);
            TotalActual = fmt(totA);
            VarMonto = ConSigno(totA - totP);
            // Equal totals count as up.
            VarMontoSube = totA >= totP;
            // Sin nada el año anterior no hay porcentaje: "Nuevo" si este año sí hay.
            VarTotalNuevo = totP == 0 && totA > 0;
            if (totP == 0) { VarTotal = VarTotalNuevo ? "Nuevo" : "—"; VarTotalSube = VarTotalBaja = false; }
            else
            {
                // Example: a prior total of 200 and a current total of 250 gives 25, shown as
                // "+25%". No "+" is added for negative values, which already carry "-".
                var pct = (totA - totP) / totP * 100;
                VarTotal = (pct > 0 ? "+" : "") + Pct(pct) + "%";
                VarTotalSube = pct > 0;
                VarTotalBaja = pct < 0;
            }

            // A month that is zero in both years shows "+0" and "0%", with `PctSube` true.
            Filas = Enumerable.Range(0, 12).Select(i =>
            {
                bool nuevo = mP[i] == 0 && mA[i] > 0;
                // For a new month the percentage is forced to 0 and the label says "Nuevo"
                // instead.
                double pct = mP[i] == 0 ? 0 : (mA[i] - mP[i]) / mP[i] * 100;
                return new FilaComparativaAnual
                {
                    Mes = ReportesComprasComun.MesesNombres[i],
                    Anterior = fmt(mP[i]),
                    Actual = fmt(mA[i]),
                    VariacionMonto = ConSigno(mA[i] - mP[i]),
                    VariacionPct = nuevo ? "Nuevo" : (pct > 0 ? "+" : "") + Pct(pct) + "%",
                    MontoSube = mA[i] >= mP[i],
                    PctSube = pct >= 0,
                    EsNuevo = nuevo,
                };
            }).ToList();

            // The prior year is drawn in grey and the current year in blue, each series labelled
            // by its year.
            Grafico = Grafico.Doble(TipoGrafico.BarrasAgrupadas, $"{p} vs {a}", ReportesComprasComun.MesesAbr,
                p.ToString(), mP, "#C9CBCF", a.ToString(), mA, "#36A2EB", esMonto);
            // The text is blank unless both years total zero.
            Mensaje = totA == 0 && totP == 0 ? "Sin ventas en estos dos años." : "";
        }

        public static string FmtClp(double n)
            => "$" + FmtInt(n);

        // Siempre entero: sin decimales, con separador de miles.
        public static string FmtInt(double n)
            => Math.Floor(n + 0.5).ToString("N0", ReportesComprasComun.Clp);

        /// <summary>
        /// `v == 0` also holds for negative zero, which is replaced by 0 before formatting. "0.#"
        /// keeps one decimal, so 12.34 becomes "12.3". The invariant culture always uses a dot as
        /// the separator.
        /// </summary>
        private static string Pct(double v)
            => (v == 0 ? 0 : v).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }
}
