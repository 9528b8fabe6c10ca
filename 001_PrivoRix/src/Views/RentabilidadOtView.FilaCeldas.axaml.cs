/*
 * Builds, in code rather than markup, one table row for the profitability view. The row is a
 * bordered six-column grid. The first column holds a wrapping description and two optional pill
 * tags; the other five are right-aligned text cells made by CrearCelda. Every value comes from a
 * binding path, so it resolves against whatever DataContext the row inherits. Brushes come from
 * resources, so they track theme changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class RentabilidadOtView : UserControl
    {
        private static Control CrearFilaOt()
        {
            var fila = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 5, 8, 5)
            };
            // The resource is looked up reactively, so the separator line takes its brush once the
            // row joins a tree that defines "BotonBorde".
            fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("BotonBorde"));

            var rejilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,60,100,100,110,60")
            };
            fila.Child = rejilla;
            // Opacity is set on the grid, not the border, so dimming a row fades its content but
            // leaves its bottom separator at full strength.
            rejilla.Bind(Visual.OpacityProperty, new Binding("OpacidadFila"));

            // A WrapPanel lets the pills drop below the description when column 0 is narrow.
            var cabecera = new WrapPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };
            rejilla.Children.Add(cabecera);
            Grid.SetColumn(cabecera, 0);

            var descripcion = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Margin = new Thickness(0, 0, 6, 0)
            };
            cabecera.Children.Add(descripcion);
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));

            var sinRevisar = new Border();
            cabecera.Children.Add(sinRevisar);
            sinRevisar.Classes.Add("pill");
            sinRevisar.Background = Paleta.FondoAmbar;
            // Each pill is shown or hidden only by its bound flag, so both can appear at once.
            sinRevisar.Bind(Visual.IsVisibleProperty, new Binding("SinRevisar"));
            var textoSinRevisar = new TextBlock { Text = "sin revisar" };
            sinRevisar.Child = textoSinRevisar;
            textoSinRevisar.Bind(TextBlock.ForegroundProperty, textoSinRevisar.GetResourceObservable("TextoAdvertencia"));

            var sinMateriales = new Border();
            cabecera.Children.Add(sinMateriales);
            sinMateriales.Classes.Add("pill");
            sinMateriales.Bind(Border.BorderBrushProperty, sinMateriales.GetResourceObservable("BotonBorde"));
            sinMateriales.BorderThickness = new Thickness(1);
            sinMateriales.Bind(Visual.IsVisibleProperty, new Binding("SinMateriales"));
            sinMateriales.Child = new TextBlock { Text = "sin materiales" };

            var horas = CrearCelda(rejilla, 1, "HorasTexto");

            var venta = CrearCelda(rejilla, 2, "VentaTexto");

            var coste = CrearCelda(rejilla, 3, "CosteTexto");
            coste.Classes.Add("label");
            coste.FontSize = 12;

            var margen = CrearCelda(rejilla, 4, "MargenTexto");
            margen.FontWeight = FontWeight.SemiBold;
            // Margin amount and percentage share the MargenColor binding, so the two always show
            // the same color.
            margen.Bind(TextBlock.ForegroundProperty, new Binding("MargenColor"));

            var margenPorcentaje = CrearCelda(rejilla, 5, "MargenPorcentajeTexto");
            margenPorcentaje.FontSize = 11.5;
            margenPorcentaje.Bind(TextBlock.ForegroundProperty, new Binding("MargenColor"));

            return fila;
        }

        /// <summary>
        /// Adds a right-aligned TextBlock to the given grid column, binds its Text to the named
        /// path, and returns it so the caller can style it further.
        /// </summary>
        private static TextBlock CrearCelda(Grid rejilla, int columna, string propiedad)
        {
            var celda = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };
            rejilla.Children.Add(celda);
            Grid.SetColumn(celda, columna);
            celda.Bind(TextBlock.TextProperty, new Binding(propiedad));
            return celda;
        }
    }
}
