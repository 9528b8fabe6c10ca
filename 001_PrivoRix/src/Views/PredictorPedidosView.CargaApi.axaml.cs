/*
 * Loads orders for the chosen date range and classifies them into grid rows, reporting each stage
 * through the progress panel and the log box. Loading, availability and UNIDEN queries run on
 * background tasks using the configured connection. The article-state value and the UNIDEN set
 * have fallbacks, so a failure there only logs a warning. Orders that count in the semaphore for
 * the configured day are turned into PredictorRow objects, which replace Rows on the UI thread.
 * The load button is disabled during the run and re-enabled at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    public partial class PredictorPedidosView : UserControl
    {
        public PredictorPedidosView()
        {
            InitializeComponent();
            // The default range ends today and starts DefaultMonthsBack months earlier;
            // CargarAsync falls back to these same dates if a picker is cleared.
            FinDatePicker.SelectedDate = DateTime.Today;
            InicioDatePicker.SelectedDate = DateTime.Today.AddMonths(-PredictorPedidosConfig.DefaultMonthsBack);
        }

        // Fila de detalle: texto principal a la izquierda y texto secundario a la derecha, con línea inferior.
        private static readonly FuncDataTemplate<object> PlantillaDetalle = new((_, _) =>
        {
            var texto = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(texto, 0);
            // Binds by property name, so any item exposing Texto and Detalle fills the two
            // columns, with the text on the left and the detail on the right.
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));

            var detalle = new TextBlock
            {
                Margin = new Thickness(8, 0, 0, 0)
            };
            detalle.Classes.Add("sub");
            Grid.SetColumn(detalle, 1);
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            grid.Children.Add(texto);
            grid.Children.Add(detalle);

            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 3, 0, 3),
                Child = grid
            };
            // The brush follows the LineaSuave resource through an observable, so it updates if
            // that resource changes after the row is built.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("LineaSuave"));
            return border;
        });

        /// <summary>
        /// The task is discarded; errors thrown inside CargarAsync's try block are logged there
        /// instead of surfacing to the caller.
        /// </summary>
        private void CargarButton_Click(object? sender, RoutedEventArgs e) => _ = CargarAsync();

        private async Task CargarAsync()
        {
            var cfg = CargarHelpersAuxiliares.Load();
            var inicio = InicioDatePicker.SelectedDate?.DateTime ?? DateTime.Today.AddMonths(-PredictorPedidosConfig.DefaultMonthsBack);
            var fin = FinDatePicker.SelectedDate?.DateTime ?? DateTime.Today;

            // MesesBox shows the effective start date, including the fallback when the picker is
            // empty.
            MesesBox.Text = inicio.ToString("yyyy-MM-dd");
            CargarButton.IsEnabled = false;
            CargarHelpersAuxiliares.SetProgress(ProgressPanel, ProgressBar, LblProgreso, LblPct, 0,
                $"Cargando pedidos {inicio:dd/MM/yyyy} → {fin:dd/MM/yyyy}");
            CargarHelpersAuxiliares.Log(OutputBox, "Cargando pedidos rango {Inicio} → {Fin}", inicio, fin);

            try
            {
                var w = cfg.Conexion.BaseDatos.Wolmy;
                var dia = cfg.Disponibilidad.SemaforoDesdeDia;

                // The loader runs on a thread-pool task so the UI stays responsive while the
                // orders are read.
                var pedidos = await Task.Run(() => PredictorPedidosFuerteLoader.CargarPedidosPedidosPendientes(inicio, fin, w));
                System.Diagnostics.Debug.WriteLine($"[PEDIDOS] ventana={inicio:d}→{fin:d} pedidos={pedidos.Count} " +
                    $"estado3={pedidos.Count(x => x.EstadoRaw == 3)} estado5={pedidos.Count(x => x.EstadoRaw == 5)} " +
                    $"estado1={pedidos.Count(x => x.EstadoRaw == 1)} estado6={pedidos.Count(x => x.EstadoRaw == 6)} " +
                    $"hastaDia{dia}={pedidos.Count(x => x.ContaEnSemaforoBase(dia))}");

                // Null or blank codes are dropped and duplicates are merged, so codes A1, A1, " "
                // and B2 give two articles to query availability for.
                var arts = pedidos.Select(p => p.CodigoArticulo).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
                CargarHelpersAuxiliares.SetProgress(ProgressPanel, ProgressBar, LblProgreso, LblPct, 55,
                    $"{pedidos.Count:N0} pedidos · {arts.Count:N0} artículos");
                CargarHelpersAuxiliares.Log(OutputBox, "{Pedidos} pedidos · {Arts} artículos", pedidos.Count, arts.Count);

                var disp = await Task.Run(() => PredictorPedidosFuerteLoader.CargarDisponibilidadVendibles(arts, w));

                string articuloEstado;
                try
                {
                    // A null reply becomes "1", and a failed call also falls back to "1" after a
                    // warning, so the load continues either way.
                    articuloEstado = GestockApiService.GetArticuloEstado()?.Trim() ?? "1";
                }
                catch (Exception ex)
                {
                    CargarHelpersAuxiliares.Log(OutputBox, "[WARN] get_articulo_estd falló: {Msg}. Uso ART.TIPO.", ex.Message);
                    articuloEstado = "1";
                }

                // If the UNIDEN query fails, this empty case-insensitive set is what every order
                // is checked against.
                HashSet<string> uniden = new(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var (_, u) = await Task.Run(() => PredictorPedidosFuerteLoader.CargarUnidenNormalizados(w));
                    uniden = u;
                }
                catch (Exception ex)
                {
                    CargarHelpersAuxiliares.Log(OutputBox, "[WARN] UNIDEN: {Msg}", ex.Message);
                }

                var rowsCalc = new List<PredictorRow>();
                foreach (var p in pedidos)
                {
                    // Only orders that count in the semaphore for day dia become rows, so the grid
                    // count can be lower than the order count.
                    if (!p.ContaEnSemaforoBase(dia)) continue;
                    var dispArt = PredictorPedidosFuerteLoader.GetDisponibilidad(disp, p.CodigoArticulo);
                    var uniEnt = PredictorPedidosFuerteLoader.EsArticuloUniden(uniden, p.CodigoArticulo);
                    // The state is computed from the order, its article's availability, the
                    // article-state value, the UNIDEN flag and the end date of the range.
                    var estado = PredictorPedidosFuerteLoader.ComputePriority(p, dispArt, articuloEstado, uniEnt, fin);
                    rowsCalc.Add(new PredictorRow(p, estado, dispArt));
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Rows is replaced with a new collection rather than updated item by item.
                    Rows = new ObservableCollection<PredictorRow>(rowsCalc);
                    CargarHelpersAuxiliares.SetProgress(ProgressPanel, ProgressBar, LblProgreso, LblPct, 100,
                        $"Listo · {rowsCalc.Count:N0} filas en semáforo (día {dia})");
                    CargarHelpersAuxiliares.Log(OutputBox, "[OK] {N} filas en grilla", rowsCalc.Count);
                });
                // The green, red and amber counts are read from Rows after the UI-thread
                // assignment above has completed.
                System.Diagnostics.Debug.WriteLine($"[PEDIDOS] grilla={rowsCalc.Count} VERDE={Rows.Count(r => r.Estado == PredictorRow.Verde)} ROJO={Rows.Count(r => r.Estado == PredictorRow.Rojo)} AMBAR={Rows.Count(r => r.Estado == PredictorRow.Ambar)}");
            }
            catch (Exception ex)
            {
                CargarHelpersAuxiliares.Log(OutputBox, "[ERROR] {Msg}", ex.Message);
                System.Diagnostics.Debug.WriteLine(ex);
            }
            finally
            {
                // Runs on success and on error, so the button is re-enabled in both cases.
                CargarButton.IsEnabled = true;
                // The panel keeps its final message visible for 1.2 seconds before it is hidden.
                await Task.Delay(1200);
                await Dispatcher.UIThread.InvokeAsync(() => ProgressPanel.IsVisible = false);
            }
        }
    }
}
