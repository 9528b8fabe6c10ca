/*
 * Connects the stock view's grids and buttons to its view model. Enter answers the open dialog,
 * and one click handler routes each row's action button to the view model. The two grids hand
 * sorting to the view model and then show the sort field with an arrow. When a view model is
 * assigned, the headers are repainted and the focused row is scrolled into view.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class StockBajoMinimoView : UserControl
    {
        public StockBajoMinimoView()
        {
            InitializeComponent();

            // Enter responde al diálogo abierto: No en confirmaciones, Sí en el resto.
            AddHandler(
                Avalonia.Input.InputElement.KeyDownEvent,
                (_, e) =>
                {
                    // Acts only when the view model's dialog is open; otherwise Enter is left
                    // unhandled for other controls.
                    if (e.Key != Avalonia.Input.Key.Enter ||
                        DataContext is not ViewModels.StockBajoMinimoViewModel { Dialogo.Abierto: true } vm)
                        return;
                    var d = vm.Dialogo;
                    if (d.EsConfirmacion) d.NoCommand.Execute(null);
                    else                  d.SiCommand.Execute(null);
                    // Marking the event handled stops Enter from reaching handlers further up the
                    // tree.
                    e.Handled = true;
                },
                Avalonia.Interactivity.RoutingStrategies.Bubble);

            // Un único manejador para los 4 botones de acción por fila (sin duplicar XAML).
            AddHandler(
                Button.ClickEvent,
                (_, e) =>
                {
                    if ((e.Source as Avalonia.Visual) is not { } origen) return;
                    if (DataContext is not ViewModels.StockBajoMinimoViewModel vm) return;
                    // The click source may be an element inside the button, such as its text, so
                    // the code walks up to the nearest Button.
                    var btn = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                    // The row comes from the button's Tag, so buttons without a StockBajoRow tag
                    // are ignored. A tagged button with none of the four classes does nothing.
                    if (btn?.Tag is not ViewModels.StockBajoRow fila) return;
                    if (btn.Classes.Contains("accion-compra")) vm.IngresarCompra(fila);
                    else if (btn.Classes.Contains("accion-mov")) vm.MovimientoInventario(fila);
                    else if (btn.Classes.Contains("accion-noinv")) vm.NoInventariable(fila);
                    else if (btn.Classes.Contains("accion-producto")) vm.EditarProducto(fila);
                },
                Avalonia.Interactivity.RoutingStrategies.Bubble);

            // Encabezados clicables: la ordenación la resuelve el ViewModel.
            // Se marca el campo ordenado y su sentido en el encabezado con flecha.
            var informe = this.FindControl<DataGrid>("TablaInforme")!;
            var config = this.FindControl<DataGrid>("TablaConfig")!;
            // Header texts are captured once, before any arrow is added, so repainting replaces
            // the arrow instead of stacking arrows.
            var baseInforme = Encabezados(informe);
            var baseConfig = Encabezados(config);

            informe.Sorting += (_, e) =>
            {
                e.Handled = true; // sorting manual
                // A column's string Tag names the sort field; columns without one do not sort at
                // all.
                if (DataContext is not StockBajoMinimoViewModel vm ||
                    e.Column.Tag is not string col) return;
                vm.OrdenarInforme(col);
                PintarEncabezados(informe, baseInforme, vm.OrdenInforme, vm.OrdenInformeAsc);
            };
            config.Sorting += (_, e) =>
            {
                e.Handled = true;
                if (DataContext is not StockBajoMinimoViewModel vm ||
                    e.Column.Tag is not string col) return;
                vm.OrdenarConfig(col);
                PintarEncabezados(config, baseConfig, vm.OrdenConfig, vm.OrdenConfigAsc);
            };

            // Al asignar el ViewModel: pintar encabezados y seguir la fila enfocada.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is not StockBajoMinimoViewModel vm) return;
                PintarEncabezados(informe, baseInforme, vm.OrdenInforme, vm.OrdenInformeAsc);
                PintarEncabezados(config, baseConfig, vm.OrdenConfig, vm.OrdenConfigAsc);

                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(StockBajoMinimoViewModel.FilaEnfocada) ||
                        vm.FilaEnfocada == null) return;
                    // The row is copied to a local so the posted action scrolls to this row even
                    // if the focus changes again before it runs.
                    var fila = vm.FilaEnfocada;
                    // Posting defers the scroll to a later dispatcher pass instead of running it
                    // inside the property-change notification.
                    Avalonia.Threading.Dispatcher.UIThread.Post(
                        () => informe.ScrollIntoView(fila, null));
                };
            };
        }

        /// <summary>
        /// Only columns whose Header is a string are kept, so columns with other headers are never
        /// repainted.
        /// </summary>
        private static System.Collections.Generic.Dictionary<DataGridColumn, string> Encabezados(
            DataGrid grid) =>
            grid.Columns.Where(c => c.Header is string)
                .ToDictionary(c => c, c => (string)c.Header!);

        private static void PintarEncabezados(
            DataGrid grid,
            System.Collections.Generic.Dictionary<DataGridColumn, string> textos,
            string col, bool asc)
        {
            // For example, with col "Stock" and asc true, the Stock column shows "Stock ↑" and
            // every other captured column returns to its base text.
            foreach (var c in grid.Columns)
                if (textos.TryGetValue(c, out var t))
                    c.Header = (c.Tag as string == col)
                        ? t + (asc ? " ↑" : " ↓") : t;
        }
    }
}
