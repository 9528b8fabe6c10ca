/*
 * Builds in code the controls for two kinds of list item in RotuladoView: a summary row with
 * label, units and amount, and a bulleted warning line. Each call returns a fresh control bound to
 * its own data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
namespace PrivoRix.Views {
    public partial class RotuladoView : UserControl {
        internal static class PlantillasRotulado {
            public static Control BuildFilaResumen() {
                var borde = new Border();
                // The resource observable keeps the brush in step with whatever LineaSuave
                // resolves to from the control's position in the tree.
                borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));
                // A top-only edge draws one separator line above each row.
                borde.BorderThickness = new Thickness(0, 1, 0, 0);
                borde.Padding = new Thickness(0, 4, 0, 4);

                // Fixed 110-pixel columns line up units and amounts across rows; in a 500-wide row
                // the label gets 280.
                var grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("*,110,110")
                };
                borde.Child = grid;

                var etiqueta = new TextBlock();
                grid.Children.Add(etiqueta);
                etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
                // Margin and weight come from each item, so rows can differ in indentation and
                // emphasis.
                etiqueta.Bind(Layoutable.MarginProperty, new Binding("Margen"));
                etiqueta.Bind(TextBlock.FontWeightProperty, new Binding("Peso"));

                var unidades = new TextBlock();
                grid.Children.Add(unidades);
                Grid.SetColumn(unidades, 1);
                unidades.Bind(TextBlock.TextProperty, new Binding("Unidades"));
                unidades.HorizontalAlignment = HorizontalAlignment.Right;

                var importe = new TextBlock();
                grid.Children.Add(importe);
                Grid.SetColumn(importe, 2);
                importe.Bind(TextBlock.TextProperty, new Binding("Importe"));
                importe.HorizontalAlignment = HorizontalAlignment.Right;

                return borde;
            }

            public static Control BuildAviso() {
                var texto = new TextBlock();
                // A binding with no path uses the data context itself, so an item "X" shows as "•
                // X".
                texto.Bind(TextBlock.TextProperty, new Binding { StringFormat = "• {0}" });
                texto.TextWrapping = TextWrapping.Wrap;
                texto.Bind(TextBlock.ForegroundProperty, texto.GetResourceObservable("TextoAdvertencia"));
                texto.FontSize = 12.5;
                texto.Margin = new Thickness(0, 0, 0, 4);
                return texto;
            }
        }
    }
}
