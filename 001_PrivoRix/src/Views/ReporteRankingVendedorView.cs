/*
 * Builds one row of a seller ranking table in code: a border drawn only along its top, holding a
 * six-column grid whose text cells bind to properties of the row's data context. CrearFilaVendedor
 * lays out the two left columns itself and hands the four numeric columns to CrearCeldaDerecha.
 * Brushes come from resource observables, so they update when the named resources change.
 */
namespace PrivoRix.Views
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;

    public partial class ReporteRankingVendedorView : UserControl
    {
        private static Border CrearFilaVendedor()
        {
            var borde = new Border();
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));
            borde.BorderThickness = new Thickness(0, 1, 0, 0);
            borde.Padding = new Thickness(0, 8, 0, 8);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,*,80,110,90,120")
            };
            borde.Child = grid;

            var vendedor = new TextBlock();
            vendedor.Bind(TextBlock.TextProperty, new Binding("Vendedor"));
            vendedor.FontSize = 12.5;
            vendedor.Bind(TextBlock.ForegroundProperty, vendedor.GetResourceObservable("TextoTenue"));
            vendedor.TextTrimming = TextTrimming.CharacterEllipsis;
            vendedor.VerticalAlignment = VerticalAlignment.Center;
            // No SetColumn call, so this cell sits in column 0 by default.
            grid.Children.Add(vendedor);

            var vendedorTruncado = new TextBlock();
            Grid.SetColumn(vendedorTruncado, 1);
            vendedorTruncado.Bind(TextBlock.TextProperty, new Binding("VendedorTruncado"));
            vendedorTruncado.FontSize = 13;
            // This cell wraps instead of trimming, so long text makes the row taller.
            vendedorTruncado.TextWrapping = TextWrapping.Wrap;
            vendedorTruncado.VerticalAlignment = VerticalAlignment.Center;
            vendedorTruncado.Margin = new Thickness(0, 0, 8, 0);
            grid.Children.Add(vendedorTruncado);

            grid.Children.Add(CrearCeldaDerecha("VentasTexto", 2));
            grid.Children.Add(CrearCeldaDerecha("Cobrado", 3));
            grid.Children.Add(CrearCeldaDerecha("Pendiente", 4));

            var cobranza = CrearCeldaDerecha("Cobranza", 5);
            cobranza.FontWeight = FontWeight.SemiBold;
            grid.Children.Add(cobranza);

            return borde;
        }

        private static TextBlock CrearCeldaDerecha(string ruta, int columna)
        {
            var celda = new TextBlock();
            Grid.SetColumn(celda, columna);
            celda.Bind(TextBlock.TextProperty, new Binding(ruta));
            // The "der" class lets styles target every numeric cell.
            celda.Classes.Add("der");
            celda.FontSize = 13;
            return celda;
        }
    }
}
