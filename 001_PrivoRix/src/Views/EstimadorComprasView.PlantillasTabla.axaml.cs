/*
 * Builds the purchase estimator grid view by wiring the data grid's row-loading, sorting and
 * cell-editing events to the view model, plus factories for cell controls bound by property name
 * to each row. The grid's own sort is switched off: a header click calls the view model's Ordenar
 * with the column's Tag, then headers are repainted from Orden and OrdenAsc. The same repaint runs
 * on every DataContext change, using header texts captured once at construction. The Plantillas
 * factories return controls whose bindings resolve against the row object the grid gives each
 * cell.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EstimadorComprasView : UserControl
{
    public EstimadorComprasView()
    {
        InitializeComponent();

        tablaEst.LoadingRow += (_, e) =>
        {
            // Only paints when both the view and the row carry the expected view model types; any
            // other row is left untouched.
            if (DataContext is EstimadorComprasViewModel v && e.Row.DataContext is EstComprasViewModel f)
                ReporteClientesInactivosView.PintarFila(e.Row, VistaHistoricoView.EnOrden(v.Orden, f.Condicion, f.Activo, f.Url));
        };

        // El orden lo decide el view model; aquí solo se repinta el estado de orden en cada header.
        var tabla = tablaEst;
        // Captured once, and only for columns whose Header is a string, so each repaint starts
        // from the original text rather than an already painted one.
        var textos = tabla.Columns.Where(c => c.Header is string).ToDictionary(c => c, c => (string)c.Header!);
        tabla.Sorting += (_, e) =>
        {
            // Set before any check, so even a column with no string Tag never falls back to the
            // grid's built-in sort.
            e.Handled = true;
            // The column's Tag must be a string naming the property to order by; columns without
            // one simply do nothing on click.
            if (DataContext is not EstimadorComprasViewModel v || e.Column.Tag is not string prop) return;
            v.Ordenar(prop);
            ReporteClientesInactivosView.Pintar(tabla, textos, v.Orden, v.OrdenAsc);
        };
        DataContextChanged += (_, _) =>
        {
            // Repaints when the DataContext changes, so the headers show the new view model's
            // current order right away.
            if (DataContext is EstimadorComprasViewModel v) ReporteClientesInactivosView.Pintar(tabla, textos, v.Orden, v.OrdenAsc);
        };
    }

    /// <summary>
    /// Every edit attempt is cancelled as soon as it begins.
    /// </summary>
    private void TablaEst_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        => e.Cancel = true;

    // Recalcula la construcción con el monto/unidad/base editados (al confirmar la celda).
    private bool enRecalculo;
    /// <summary>
    /// The enRecalculo flag makes a commit that arrives while RecalcularFilaEditada is still
    /// running return early instead of recalculating again.
    /// </summary>
    private void TablaEst_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits are ignored; only a committed cell triggers the recalculation.
        if (e.EditAction != DataGridEditAction.Commit || enRecalculo) return;
        if (DataContext is not EstimadorComprasViewModel v) return;
        enRecalculo = true;
        v.RecalcularFilaEditada();
        enRecalculo = false;
    }

    private static partial class Plantillas
    {
        /// <summary>
        /// A rounded badge whose text colour, background and tooltip come from the row's ColorEst,
        /// FondoEst and DetalleEst.
        /// </summary>
        public static Control CrearEstado()
        {
            var texto = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Condicion"));
            texto.Bind(TextBlock.ForegroundProperty, new Binding("ColorEst"));

            var borde = new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0),
                Child = texto
            };
            borde.Bind(Border.BackgroundProperty, new Binding("FondoEst"));
            borde.Bind(ToolTip.TipProperty, new Binding("DetalleEst"));
            return borde;
        }

        public static Control CrearDescripcion()
        {
            var principal = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            principal.Bind(TextBlock.TextProperty, new Binding("Descripcion"));

            // The secondary line is trimmed with an ellipsis, while the main description wraps.
            var detalle = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.6,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));

            var panel = new StackPanel
            {
                Margin = new Thickness(6, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(principal);
            panel.Children.Add(detalle);
            return panel;
        }

        public static Control CrearNotas()
        {
            // Shows at most two lines; the tooltip binds the same Notas text so the trimmed part
            // can still be read.
            var texto = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 3)
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Notas"));
            texto.Bind(ToolTip.TipProperty, new Binding("Notas"));
            texto.Bind(Visual.OpacityProperty, new Binding("OpacidadEst"));
            return texto;
        }

        public static Control CrearConvenio()
        {
            var normal = new TextBlock
            {
                FontWeight = FontWeight.Bold
            };
            normal.Bind(TextBlock.TextProperty, new Binding("Convenio"));
            // The "!" negates EnRiesgo, so exactly one of the two stacked TextBlocks is visible at
            // a time.
            normal.Bind(Visual.IsVisibleProperty, new Binding("!EnRiesgo"));

            var peligro = new TextBlock
            {
                FontWeight = FontWeight.Bold
            };
            peligro.Bind(TextBlock.TextProperty, new Binding("Convenio"));
            peligro.Bind(Visual.IsVisibleProperty, new Binding("EnRiesgo"));
            // The colour follows the TextoPeligro resource through an observable, so it updates if
            // that resource changes after creation.
            peligro.Bind(TextBlock.ForegroundProperty, peligro.GetResourceObservable("TextoPeligro"));

            var panel = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0)
            };
            panel.Children.Add(normal);
            panel.Children.Add(peligro);
            return panel;
        }

        public static Control CrearSugerido()
        {
            // Right-aligned, like the Convenio cell.
            var texto = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0)
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Sugerido"));
            return texto;
        }
    }
}
