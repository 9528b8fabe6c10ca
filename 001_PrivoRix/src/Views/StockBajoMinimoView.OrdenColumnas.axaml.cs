/*
 * Moves certain columns of the "Informe" and "Config" grids once, after their first layout, and
 * scrolls "Informe" to the row the view model marks as focused. Header texts are read right after
 * InitializeComponent and kept per grid. On the first LayoutUpdated, a handler unsubscribes itself
 * and calls ReordenarColumnas, which swaps each required column with the first column whose header
 * starts with "Stock".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using PrivoRix.ViewModels;
using Avalonia.Threading;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class StockBajoMinimoView : UserControl
    {
        /// <summary>
        /// The match is exact and case-sensitive on the header text read at construction, not on
        /// the header the column shows now.
        /// </summary>
        private static bool EsColumnaRequerida(string nombre)
            => nombre == "#" || nombre == "Deposito" || nombre == "Estado";
        /// <summary>
        /// Swaps the displayed positions of the two columns, using the indices read before either
        /// one is changed.
        /// </summary>
        private static void IntercambiarOrden(DataGridColumn requerida, DataGridColumn posterior)
        {
            int curA = requerida.DisplayIndex, curB = posterior.DisplayIndex;
            requerida.DisplayIndex = 0; posterior.DisplayIndex = 1;
            requerida.DisplayIndex = curB; posterior.DisplayIndex = curA;
        }
        /// <summary>
        /// Looks up columns by the headers stored at construction; a column missing from the map
        /// counts as an empty header, which never matches. With no "Stock" column, no column moves.
        /// </summary>
        private static void ReordenarColumnas(DataGrid tabla, Dictionary<DataGridColumn, string> headersBase)
        {
            IEnumerable<DataGridColumn> requeridas = tabla.Columns.Where(c => EsColumnaRequerida(headersBase.GetValueOrDefault(c, "")));
            DataGridColumn posterior = tabla.Columns.FirstOrDefault(c => headersBase.GetValueOrDefault(c, "").StartsWith("Stock"));
            if (posterior == null) return;
            foreach (DataGridColumn requerida in requeridas) IntercambiarOrden(requerida, posterior);
        }
        public StockBajoMinimoView()
        {
            InitializeComponent();
            DataGrid informe = this.FindControl<DataGrid>("Informe");
            if (informe != null)
            {
                // Each column instance is the key, mapped to its header text or an empty string
                // when the header is null.
                Dictionary<DataGridColumn, string> baseInforme = informe.Columns.ToDictionary(c => c, c => c.Header?.ToString() ?? "");
                // Runs once, on the first layout pass, and then detaches.
                EventHandler ordenarInforme = null;
                ordenarInforme = (_, _) =>
                {
                    informe.LayoutUpdated -= ordenarInforme;
                    ReordenarColumnas(informe, baseInforme);
                };
                informe.LayoutUpdated += ordenarInforme;
            }
            DataGrid config = this.FindControl<DataGrid>("Config");
            if (config != null)
            {
                Dictionary<DataGridColumn, string> baseConfig = config.Columns.ToDictionary(c => c, c => c.Header?.ToString() ?? "");
                // Same one-shot handler as for Informe, with its own captured header map.
                EventHandler ordenarConfig = null;
                ordenarConfig = (_, _) =>
                {
                    config.LayoutUpdated -= ordenarConfig;
                    ReordenarColumnas(config, baseConfig);
                };
                config.LayoutUpdated += ordenarConfig;
            }

            // FilaEnfocada vive en el ViewModel y se lleva al ítem real con ScrollIntoView.
            DataContextChanged += (_, _) =>
            {
                // Each DataContext change to a StockBajoMinimoViewModel adds another
                // PropertyChanged handler to that view model.
                if (DataContext is StockBajoMinimoViewModel vm)
                {
                    vm.PropertyChanged += (_, e) =>
                    {
                        // A null FilaEnfocada scrolls nothing; the scroll is posted to the UI
                        // thread.
                        if (e.PropertyName == nameof(StockBajoMinimoViewModel.FilaEnfocada)
                            && vm.FilaEnfocada is { } fila)
                            Dispatcher.UIThread.Post(() => informe.ScrollIntoView(fila, null));
                    };
                }
            };
        }
    }
}
