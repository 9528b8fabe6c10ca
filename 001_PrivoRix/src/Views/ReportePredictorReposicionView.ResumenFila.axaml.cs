/*
 * Code-behind for the report view: the grid's sorting is handed to the view model, and the header
 * texts and current order are then passed to ReporteClientesInactivosView.Pintar. Row buttons
 * either tell the view model to stop suggesting a row or open a URL with the platform launcher.
 * CrearResumenFila builds a three-line summary control whose texts are bound to the inherited data
 * context.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    // Code-behind de la vista del predictor de sugeridos de reposición.
    public partial class ReportePredictorReposicionView : UserControl
    {
        public ReportePredictorReposicionView()
        {
            InitializeComponent();
            var tabla = Tabla;
            // Textos originales de los encabezados, para repintarlos con el indicador de orden.
            var textos = tabla.Columns
                .Where(c => c.Header is string)
                .ToDictionary(c => c, c => (string)c.Header!);
            tabla.Sorting += (_, e) =>
            {
                e.Handled = true; // el orden lo aplica el VM, no el DataGrid
                // Marking the event handled first means columns without a string Tag do not sort
                // at all, neither in the grid nor in the view model.
                if (DataContext is not ReportePredictorReposicionViewModel vm ||
                    e.Column.Tag is not string campo) return;
                vm.Ordenar(campo);
                ReporteClientesInactivosView.Pintar(tabla, textos, vm.Orden, vm.OrdenAsc);
            };
            // Repaints when the view model arrives or is replaced, so the headers show its current
            // Orden and OrdenAsc before any click.
            tabla.DataContextChanged += (_, _) =>
            {
                if (DataContext is ReportePredictorReposicionViewModel vm)
                    ReporteClientesInactivosView.Pintar(tabla, textos, vm.Orden, vm.OrdenAsc);
            };
        }

        // Click en un botón de una fila ("dejar-sugerir" o "abrir-url").
        async void OnFilaButtonClick(object? sender, RoutedEventArgs e)
        {
            // The click source may be an element inside the button, so the search walks up from it
            // to the nearest Button.
            if (e.Source is Visual vis &&
                VisualExtensions.GetSelfAndVisualAncestors(vis).OfType<Button>().FirstOrDefault() is { } boton)
            {
                if (boton.Classes.Contains("dejar-sugerir"))
                {
                    // The row comes from the button's own DataContext, meaning the grid item the
                    // button belongs to.
                    if (DataContext is ViewModels.ReportePredictorReposicionViewModel vm &&
                        boton.DataContext is ViewModels.AlertaReposicionRow row)
                        vm.DejarDeSugerir(row);
                    return;
                }
                // A missing Tag, a relative or malformed URL, or no TopLevel makes the click do
                // nothing.
                if (boton.Classes.Contains("abrir-url") && boton.Tag is string url &&
                    TopLevel.GetTopLevel(this) is { } tl2 &&
                    Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    // Any exception from the launcher is swallowed, so a failed launch is silent.
                    try { await tl2.Launcher.LaunchUriAsync(uri); }
                    catch { }
                    return;
                }
                return;
            }
        }

        // Resumen de una fila: título, detalle atenuado y un aviso con el color de acento.
        internal static Control CrearResumenFila()
        {
            // Bindings resolve against the DataContext the panel inherits, which must expose
            // Titulo, Detalle, Aviso and TieneAviso.
            var panel = new StackPanel
            {
                Margin = new Thickness(6, 4, 6, 4),
                VerticalAlignment = VerticalAlignment.Center
            };

            var titulo = new TextBlock();
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            titulo.FontWeight = FontWeight.SemiBold;
            titulo.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(titulo);

            var detalle = new TextBlock();
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            detalle.FontSize = 11;
            detalle.Opacity = 0.6;
            panel.Children.Add(detalle);

            var aviso = new TextBlock();
            aviso.Bind(TextBlock.TextProperty, new Binding("Aviso"));
            aviso.FontSize = 11;
            aviso.Bind(Visual.IsVisibleProperty, new Binding("TieneAviso"));
            // The foreground follows the "Acento" resource as an observable, so it updates when
            // that resource changes.
            aviso.Bind(TextBlock.ForegroundProperty, aviso.GetResourceObservable("Acento"));
            panel.Children.Add(aviso);

            return panel;
        }
    }
}
