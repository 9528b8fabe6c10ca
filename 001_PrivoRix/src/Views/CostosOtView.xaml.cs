/*
 * Builds the cost view from its markup, and provides a static factory that assembles one cost row
 * entirely in code. The row is a bordered seven-column grid whose cells bind by name to properties
 * of the row's data context, so it shows values only once a data context carrying those properties
 * is set. Two cost text boxes and a check box are editable, and the rest are read-only text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CostosOtView : UserControl
    {
        public CostosOtView()
        {
            // The markup must be loaded here before the view is shown, or the control has no
            // content.
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Each call returns a new, independent row, so it can be used once per item, for example
        /// as an item template.
        /// </summary>
        internal static Control CrearFilaCosto()
        {
            var fila = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 3, 8, 3)
            };
            fila.Bind(Border.BackgroundProperty, new Binding("FondoFila"));
            // The border brush is looked up as the resource "BotonBorde" through an observable, so
            // it resolves once the row sits in a tree that defines that resource.
            fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("BotonBorde"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,58,90,112,112,90,150")
            };
            fila.Child = grid;

            // Column 0 stacks the wrapping description above the smaller detail line.
            var descripcion = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(descripcion, 0);
            grid.Children.Add(descripcion);

            var textoDescripcion = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            };
            textoDescripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            descripcion.Children.Add(textoDescripcion);

            var textoDetalle = new TextBlock
            {
                FontSize = 11
            };
            textoDetalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            // The "label" class lets styles target the detail text.
            textoDetalle.Classes.Add("label");
            descripcion.Children.Add(textoDetalle);

            var cantidad = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(cantidad, 1);
            cantidad.Bind(TextBlock.TextProperty, new Binding("Cantidad"));
            grid.Children.Add(cantidad);

            var costoReferencia = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(costoReferencia, 2);
            costoReferencia.Bind(TextBlock.TextProperty, new Binding("CostoReferencia"));
            grid.Children.Add(costoReferencia);

            // TextBox.Text binds two-way by default, so edits to either cost write back to the
            // data context.
            var costoUnitario = new TextBox();
            Grid.SetColumn(costoUnitario, 3);
            costoUnitario.Classes.Add("costo");
            costoUnitario.Bind(TextBox.TextProperty, new Binding("CostoUnitario"));
            grid.Children.Add(costoUnitario);

            var costoReal = new TextBox();
            Grid.SetColumn(costoReal, 4);
            costoReal.Classes.Add("costo");
            costoReal.Bind(TextBox.TextProperty, new Binding("CostoReal"));
            grid.Children.Add(costoReal);

            var incluido = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(incluido, 5);
            // IsChecked also binds two-way by default, so toggling it updates Incluido.
            incluido.Bind(CheckBox.IsCheckedProperty, new Binding("Incluido"));
            grid.Children.Add(incluido);

            var total = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(total, 6);
            total.Bind(TextBlock.TextProperty, new Binding("TotalTexto"));
            // ColorTotal must yield a brush, because it feeds Foreground directly.
            total.Bind(TextBlock.ForegroundProperty, new Binding("ColorTotal"));
            grid.Children.Add(total);

            return fila;
        }
    }
}
