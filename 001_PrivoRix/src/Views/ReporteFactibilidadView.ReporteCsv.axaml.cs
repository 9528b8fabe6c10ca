/*
 * Builds and shows the two feasibility reports: a supplier report over a date range, and a reverse
 * "orders in production" report driven by a count of hours. Each click handler works out its range
 * or hour count, then calls one of two shared paths. GenerarYAbrirCsv builds the CSV through
 * ReportesProgramados, writes it to the temp folder and opens it. Imprimir prints through the view
 * models in _estadoCuentaVM and _notaVM. Both paths log failures instead of throwing them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Avalonia.Controls;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    /// <summary>
    /// Vista del Reporte de Factibilidad: arma un CSV del período seleccionado y
    /// lo abre con la app asociada (Excel/Numbers) para visualizarlo. Comparte la
    /// generación del CSV con el reporte automático diario (<see cref="ReportesProgramados"/>).
    /// </summary>
    public partial class ReporteFactibilidadView : UserControl
    {
        // Íconos de la vista: controles deslizantes (filtros) y portapapeles con gráfico de barras (reporte).
        private static readonly Geometry IconoFiltros = StreamGeometry.Parse(
            "M3,6 H13 V7.5 H3 Z M17,6 H21 V7.5 H17 Z M13.5,4 H16.5 V9.5 H13.5 Z M3,16.5 H7 V18 H3 Z M11,16.5 H21 V18 H11 Z M7.5,14.5 H10.5 V20 H7.5 Z M3,11.25 H9 V12.75 H3 Z M13,11.25 H21 V12.75 H13 Z M9.5,9.25 H12.5 V14.75 H9.5 Z");

        private static readonly Geometry IconoReporte = StreamGeometry.Parse(
            "F0 M9,2 H15 A1,1 0 0 1 16,3 V4 H18 A2,2 0 0 1 20,6 V20 A2,2 0 0 1 18,22 H6 A2,2 0 0 1 4,20 V6 A2,2 0 0 1 6,4 H8 V3 A1,1 0 0 1 9,2 Z M6,5.5 A0.5,0.5 0 0 0 5.5,6 V20 A0.5,0.5 0 0 0 6,20.5 H18 A0.5,0.5 0 0 0 18.5,20 V6 A0.5,0.5 0 0 0 18,5.5 H16 V6 A1,1 0 0 1 15,7 H9 A1,1 0 0 1 8,6 V5.5 Z M9.5,3.5 V5.5 H14.5 V3.5 Z M7.5,17 H9 V13 H7.5 Z M11.25,17 H12.75 V10 H11.25 Z M15,17 H16.5 V11.5 H15 Z");

        public ReporteFactibilidadView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting both pickers to the current moment gives a one-day range when RangoGeneral reads
        /// them.
        /// </summary>
        private void Hoy(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            DatePickerInicio.SelectedDate = DateTime.Now;
            DatePickerFin.SelectedDate = DateTime.Now;
        }

        /// <summary>
        /// Clearing both pickers makes RangoGeneral fall back to the preset day counts.
        /// </summary>
        private void LimpiarFecha(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            DatePickerInicio.SelectedDate = null;
            DatePickerFin.SelectedDate = null;
        }

        // Proveedor: opciones expresadas en DÍAS. Si eligió fechas específicas se toman del picker.
        private (DateTime inicio, DateTime fin) RangoGeneral()
        {
            // If either picker is empty, both are ignored. Index 0 covers the last 15 days, and
            // any other index covers 7, always ending today.
            if (!DatePickerInicio.SelectedDate.HasValue || !DatePickerFin.SelectedDate.HasValue)
            {
                DateTime hoy = DateTime.Today;
                return (hoy.AddDays(HotelDaysInicio.SelectedIndex == 0 ? -15 : -7), hoy);
            }
            // Both picker values are converted to local time before use.
            return (DatePickerInicio.SelectedDate!.Value.ToLocalTime(),
                    DatePickerFin.SelectedDate!.Value.ToLocalTime());
        }

        // ==================== Proveedor ====================

        private void GenerarReporteProveedor(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            (DateTime ini, DateTime fin) = RangoGeneral();
            GenerarYAbrirCsv(proveedor: true, ini, fin);
        }

        private void ImprimirProveedor(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            (DateTime ini, DateTime fin) = RangoGeneral();
            Imprimir(proveedor: true, ini, fin);
        }

        // ==================== Pedidos en producción (enfoque inverso) ====================

        private void GenerarReporteWeb(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // En este modo el valor seleccionado de "mes / días" se interpreta como HORAS HÁBILES.
            int horas = 8;
            // Only a string item that parses to a positive integer replaces the default of 8.
            // Non-numeric text, zero, negatives and non-string items all keep 8.
            if (int.TryParse((HotelDaysInicio.SelectedItem as string) ?? "", out int parsed) && parsed > 0)
                horas = parsed;
            // The MinValue dates are not read on the web path of GenerarYAbrirCsv.
            GenerarYAbrirCsv(proveedor: false, DateTime.MinValue, DateTime.MinValue, horasWeb: horas);
        }

        private void ImprimirWeb(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            int horas = 8;
            if (int.TryParse((HotelDaysInicio.SelectedItem as string) ?? "", out int parsed) && parsed > 0)
                horas = parsed;
            // Imprimir negates this value before passing it on, so 8 hours arrives as -8.
            Imprimir(proveedor: false, DateTime.MinValue, DateTime.MinValue, horasWeb: horas);
        }

        // ==================== Lógica compartida ====================

        private void GenerarYAbrirCsv(bool proveedor, DateTime ini, DateTime fin, int horasWeb = 8)
        {
            try
            {
                // Only the supplier CSV takes the date range. The web CSV takes just the hour
                // count.
                string csv = proveedor
                    ? ReportesProgramados.GenerarCsvProveedorPublic(_licenseRId, ini, fin)
                    : ReportesProgramados.GenerarCsvWebPublic(_licenseRId, horasWeb);
                string archivo = proveedor ? "reporte_proveedor" : "pedidos_web_produccion";
                // The second-resolution timestamp keeps file names apart, as in
                // reporte_proveedor_yyyyMMdd_HHmmss.csv. Two reports of the same kind within one
                // second would overwrite each other.
                string ruta = Path.Combine(Path.GetTempPath(),
                    $"{archivo}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                // Passing true writes a UTF-8 byte-order mark, which lets spreadsheet apps detect
                // the encoding of accented text.
                File.WriteAllText(ruta, csv, new UTF8Encoding(true));

                // UseShellExecute must be true so the OS opens the .csv with its associated app
                // rather than trying to run it.
                Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
                AppLogger.Info($"[Factibilidad] CSV {(proveedor ? "proveedor" : "web/producción")}: {ruta}");
            }
            catch (Exception ex)
            {
                // Any failure here, whether building, writing or opening the file, is only logged.
                // The user gets no message.
                AppLogger.Error($"[Factibilidad] Error generando CSV: {ex.Message}");
            }
        }

        private void Imprimir(bool proveedor, DateTime ini, DateTime fin, int horasWeb = 8)
        {
            try
            {
                // The supplier branch prints the account-statement table for the range. The other
                // branch prints the notes using the negated hour count.
                if (proveedor)
                    _estadoCuentaVM.ImprimirEstadoCuentaProveedoresTabla(ini, fin);
                else
                    _notaVM.ImprimirNotasRendimientoProveedores(-horasWeb);
            }
            catch (Exception ex)
            {
                // Print errors are logged the same way and are not rethrown to the UI.
                AppLogger.Error($"[Factibilidad] Error al imprimir: {ex.Message}");
            }
        }
    }
}
