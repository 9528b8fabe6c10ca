#pragma warning disable IL2026, IL3050
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using PrivoRix.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoRix.Views
{
    public partial class DespachosView : UserControl
    {
        public DespachosView()
        {
            InitializeComponent();
            // Every BusquedaSku change, keystrokes included, runs the scan matcher. A handler is
            // attached each time a DespachosViewModel is assigned as DataContext.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is DespachosViewModel vm)
                    vm.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(DespachosViewModel.BusquedaSku))
                            EscanearEnLista();
                    };
            };
        }

        public async Task AbrirNuevaDesdeOutlookAsync(string token, string coleccion)
        {
            if (DataContext is DespachosViewModel vm)
            {
                await vm.NuevaDesdeOutlookAsync(token, coleccion);
                // Runs after the import finishes, so the header reads TituloActualTab as the
                // import left it.
                ActualizarTituloTab();
            }
        }

        // Recorre los ITEMS VISIBLES de la lista (según el filtro de búsqueda actual) y
        // selecciona la próxima cantidad pendiente con ese SKU. Al incrementarla, el efecto
        // de 'Qty' (Sincronizar) hace que el ListBox reordene/filtre: el item ya completo
        // sale del filtro, por eso SIEMPRE se recalculan los visibles en cada escaneo (Refresh)
        // y no se confía en un índice anterior. Así, con varias líneas del mismo SKU, cada
        // escaneo completa una distinta (reordena/filtra entre escaneos). Scaneo de etiquetas (Code128 típico).
        private void EscanearEnLista()
        {
            if (DataContext is not DespachosViewModel vm) return;
            var src = vm.BusquedaSku;
            // Clearing BusquedaSku at the end raises PropertyChanged again and re-enters here;
            // this return ends that second pass.
            if (string.IsNullOrEmpty(src)) return;

            var lista = this.FindControl<ListBox>("ListaDespachoLineas");
            var visibles = lista?.ItemsSource as System.Collections.IEnumerable;
            // Null when ItemsSource is unset or not enumerable.
            if (visibles == null) return;   // lista aún sin filtrar

            // 1) GTIN literal en la cadena escaneada (sin depender del orden/posición del AI
            // dentro de la cadena). IndicadorGs1 acepta AI tal cual O su forma parentizada
            // "(01)...". Tomamos la coincidencia MÁS LARGA = GTIN-14 (o EAN-13) dentro de la
            // cadena (no el GTIN-12 sub-cadena justo antes del AI 01, ni su menor prefijo).
            // "01{...}210" (DataMatrix) o "(01){...}(210)" (Code128-FNC1): ambos contienen
            // ==="01{}"/"(01){}" como SUB-CADENA, solo que no al inicio.
            string? skuDetectado = null;
            // The leading null entry is skipped below. Only lot-managed lines with a SkuInterno
            // yield the "01" and "(01)" composite forms. vm.Resultados adds codes that are not in
            // the visible list.
            var cand = new[]
            {
                null as IEnumerable<string?>,
                visibles.Cast<LineaDenormDespacho>().Select(l => l.ManejaLote && l.SkuInterno != null ? $"01{l.Barras}{l.Sku}" : null),
                visibles.Cast<LineaDenormDespacho>().Select(l => l.ManejaLote && l.SkuInterno != null ? $"(01){l.Barras}{l.Sku}" : null),
                visibles.Cast<LineaDenormDespacho>().Select(l => l.SkuInterno),
                vm.Resultados.Select(r => r.SkuInterno)
            };
            // De todas las candidatas, elegimos la coincidencia MÁS LARGA (y, a igualdad, la
            // primera en aparecer): "01"+GTIN14 mide 16, GTIN14 metido en la caja mide 14.
            string? mejor = null; var mejorIdx = int.MaxValue;
            foreach (var genList in cand)
            {
                if (genList == null) continue;
                foreach (var s in genList)
                {
                    if (string.IsNullOrEmpty(s)) continue;
                    var i = src.IndexOf(s, System.StringComparison.OrdinalIgnoreCase);
                    // && binds tighter than ||, so a found candidate wins if it is longer, or if
                    // it is equally long and found earlier. With 12-char matches at positions 5
                    // and 2, the one at 2 is kept; a 16-char match beats both wherever it sits.
                    if (i >= 0 && s.Length > (mejor?.Length ?? 0) ||
                        (i >= 0 && s.Length == (mejor?.Length ?? 0) && i < mejorIdx))
                    {
                        mejor = s; mejorIdx = i;
                    }
                }
            }
            if (mejor != null) skuDetectado = mejor;
            // With no match, BusquedaSku is neither cleared nor refiltered.
            if (skuDetectado == null) return;

            foreach (var obj in visibles)
            {
                if (obj is not LineaDenormDespacho l) continue;
                // The winning candidate is compared with the line's Sku, its SkuInterno and its
                // composite GS1 forms.
                var cmp = System.StringComparison.OrdinalIgnoreCase;
                var coincide = string.Equals(l.Sku, skuDetectado, cmp)
                    || string.Equals(l.SkuInterno, skuDetectado, cmp)
                    || (l.ManejaLote && l.SkuInterno != null
                        && (string.Equals($"01{l.Barras}{l.Sku}", skuDetectado, cmp)
                            || string.Equals($"(01){l.Barras}{l.Sku}", skuDetectado, cmp)));
                if (!coincide) continue;
                // Lines already fully dispatched are skipped, so repeated scans move on to the
                // next pending line with that Sku.
                if (l.CantidadDespachada >= l.Cantidad) continue;
                // lista is non-null here because visibles came from it. The selection reaches
                // LineaSeleccionada through the TwoWay binding.
                lista!.SelectedItem = l;       // item más visible
                break;                         // solo la PRIMERA coincidencia
            }
            // Runs even when no pending line was found. The cleared value re-enters the handler
            // and stops at the empty check.
            vm.BusquedaSku = string.Empty;     // limpia para el próximo escaneo
            vm.FiltrarLista();
        }

        private void ActualizarTituloTab()
        {
            // Only updates when the view sits directly inside a TabItem.
            if (DataContext is DespachosViewModel vm && Parent is TabItem tab)
                tab.Header = vm.TituloActualTab;
        }

        // Lookups con búsqueda paginada en el servidor.
        private void OnCuentaGetItems(object? sender, LookUpGetItemsEventArgs e)
        {
            if (DataContext is DespachosViewModel vm)
            {
                // Result stays unset if the DataContext is not a DespachosViewModel.
                e.Result = vm.BuscarCuentasAsync(e.SearchText, e.Skip, e.Take);
            }
        }

        private void OnListaPrecioGetItems(object? sender, LookUpGetItemsEventArgs e)
        {
            if (DataContext is DespachosViewModel vm)
            {
                e.Result = vm.BuscarListasPrecioAsync(e.SearchText, e.Skip, e.Take);
            }
        }

        private void OnPedidoGetItems(object? sender, LookUpGetItemsEventArgs e)
        {
            if (DataContext is DespachosViewModel vm)
            {
                e.Result = vm.BuscarPedidosAsync(e.SearchText, e.Skip, e.Take);
            }
        }

        private async void OnNuevoLoteGs1(object? sender, LoteGs1ParseadoEventArgs e)
        {
            // El GTIN (01) escaneado puede pertenecer a una presentación (p. ej. caja) y no
            // a la unidad: se resuelve a su barcode Unidad UNIFICADO (BarrasConversiones).
            // El escaneo que produjo el parseo está en curso, así que la DB se abre en el
            // modo lenient: SQLITE_BUSY durante la ventana destructiva de un nuevo Update
            // (DROP+INSERT de BarrasConversiones, p. ej. al editar la unidad de un producto)
            // es transitorio y espera tolerando esos rechazos, en vez de reportar "base ocupada".
            string uge = e.GtinUnidad != null
                ? await CodigosDeBarraService.InstanciaBase.ResolverUnidadGs1Async(e.GtinUnidad)
                : e.GtinUnidad;
            // Checked after the await, so whichever DataContext is current at that moment receives
            // the lot.
            if (DataContext is DespachosViewModel vm)
            {
                // uge is null when the parsed code carried no unit GTIN.
                vm.AplicarLoteDetectado(e.Lote, e.FechaVenc, uge);
            }
        }

        private void OnNavegarAPedidos(object? sender, EventArgs e)
        {
            // Navigation goes through the main window's RecepcionVM. Nothing happens if it is
            // missing or the command cannot execute.
            var recepcionVm = MainWindow.Instance?.RecepcionVM;
            if (recepcionVm != null && recepcionVm.NavegarAPedidosCommand.CanExecute(null))
            {
                recepcionVm.NavegarAPedidosCommand.Execute(null);
            }
        }

        // Celda de estado: pill de color con el indicador y, debajo, un detalle atenuado.
        private static Control CrearCeldaEstado()
        {
            var celda = new StackPanel
            {
                Spacing = 1,
                Margin = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center
            };

            var pill = new Border();
            pill.Classes.Add("pill");
            // The four colour classes are bound independently; the Estado flags decide which ones
            // apply.
            pill.BindClass("ambar", new Binding("Estado.EsAmbar"), null);
            pill.BindClass("verde", new Binding("Estado.EsVerde"), null);
            pill.BindClass("rojo", new Binding("Estado.EsRojo"), null);
            pill.BindClass("gris", new Binding("Estado.EsGris"), null);
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            var indicador = new TextBlock();
            indicador.Bind(TextBlock.TextProperty, new Binding("IndicadorVisual"));
            pill.Child = indicador;
            celda.Children.Add(pill);

            var detalle = new TextBlock();
            detalle.Bind(TextBlock.TextProperty, new Binding("DetalleEstado"));
            detalle.FontSize = 10.5;
            detalle.Opacity = 0.7;
            // When false, the detail line is not laid out, so the pill has the cell to itself.
            detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalleEstado"));
            celda.Children.Add(detalle);

            return celda;
        }

        // Celda de acciones: quitar la línea (✕) o restaurarla (↺) según su estado.
        private static Control CrearCeldaAcciones()
        {
            var celda = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(4, 2, 4, 2)
            };
            // Hides both buttons when MostrarAcciones is false.
            celda.Bind(Visual.IsVisibleProperty, new Binding("MostrarAcciones"));

            var quitar = new Button();
            quitar.Classes.Add("rojo");
            quitar.Classes.Add("fila");
            quitar.Classes.Add("accion-quitar");
            // An empty Binding puts the row's own item in Tag.
            quitar.Bind(Control.TagProperty, new Binding());
            // The two buttons are bound to opposite values of EstaQuitada, so only one of them
            // shows at a time.
            quitar.Bind(Visual.IsVisibleProperty, new Binding("!EstaQuitada"));
            quitar.Bind(ToolTip.TipProperty, new Binding("TooltipAccion"));
            quitar.MinWidth = 30;
            quitar.Content = new TextBlock { Text = "✕", FontSize = 11 };
            celda.Children.Add(quitar);

            var restaurar = new Button();
            restaurar.Classes.Add("fila");
            restaurar.Classes.Add("accion-quitar");
            restaurar.Bind(Control.TagProperty, new Binding());
            restaurar.Bind(Visual.IsVisibleProperty, new Binding("EstaQuitada"));
            restaurar.Bind(ToolTip.TipProperty, new Binding("TooltipAccion"));
            restaurar.MinWidth = 30;
            restaurar.Content = new TextBlock { Text = "↺", FontSize = 12 };
            celda.Children.Add(restaurar);

            return celda;
        }
    }
}
