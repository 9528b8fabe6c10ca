/*
 * Handles the replenishment report grid's button clicks and header sorting. One bubbling Click
 * handler catches buttons inside grid cells and, by CSS class, either asks the view model to stop
 * suggesting that row or opens the URL in the button's Tag. Header sorting is handed to the view
 * model, and the arrows are repainted after each sort and whenever a view model is attached.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views;

public partial class ReportePredictorReposicionView : UserControl
{
    public ReportePredictorReposicionView()
    {
        InitializeComponent();
        // Botones "Dejar de sugerir" y de abrir URL viven dentro de celdas
        // del DataGrid → routed event de burbuja captura el Click acá.
        AddHandler(Button.ClickEvent, async (_, e) =>
        {
            if (e.Source is not Avalonia.Visual src) return;
            // The source may be content inside the button, so the handler walks up to the nearest
            // Button ancestor.
            var b = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (b is null) return;
            if (b.Classes.Contains("dejar-sugerir"))
            {
                if (DataContext is ReportePredictorReposicionViewModel vm && b.DataContext is AlertaReposicionRow r)
                    vm.DejarDeSugerir(r);
            }
            else if (b.Classes.Contains("abrir-url") && b.Tag is string url)
            {
                var top = TopLevel.GetTopLevel(this);
                // Relative or malformed URLs are ignored, and launch failures are swallowed.
                if (top is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    try { await top.Launcher.LaunchUriAsync(uri); } catch { }
            }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Orden haciendo clic en la cabecera + indicador de flecha (helper
        // compartido Pintar).
        var tabla = this.FindControl<DataGrid>("Tabla")!;
        // Columns whose headers are not plain strings are excluded here.
        var textos = tabla.Columns.Where(c => c.Header is string).ToDictionary(c => c, c => (string)c.Header!);
        tabla.Sorting += (_, e) =>
        {
            // Marking the event handled stops the grid's built-in sort, so order comes only from
            // the view model.
            e.Handled = true;
            if (DataContext is ReportePredictorReposicionViewModel vm && e.Column.Tag is string p)
            {
                vm.Ordenar(p);
                ReporteClientesInactivosView.Pintar(tabla, textos, vm.Orden, vm.OrdenAsc);
            }
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ReportePredictorReposicionViewModel vm)
                ReporteClientesInactivosView.Pintar(tabla, textos, vm.Orden, vm.OrdenAsc);
        };
    }
}
