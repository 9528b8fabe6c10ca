/*
 * Builds the cells of a dispatch list, one static factory per column, each returning a new control
 * every time it is called. None of the bindings sets a source, so each property path resolves
 * against the DataContext the cell inherits from its row. Each cell binds its opacity to
 * OpacidadFila and its text decorations to DecoracionTexto, so the whole row fades and is
 * decorated together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views {
    public partial class DespachosView : UserControl {
        private static Control CrearCeldaNumero() {
            var panel = new StackPanel {
                Spacing = 2d,
                Margin = new Thickness(8d, 3d, 8d, 3d),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Opacity is bound on the panel rather than on the TextBlock, so the Anulado pill
            // fades along with the number.
            panel.Bind(Visual.OpacityProperty, new Binding("OpacidadFila"));

            var numero = new TextBlock {
                FontSize = 12d,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            numero.Bind(TextBlock.TextProperty, new Binding("Numero"));
            // Only the number text gets the decoration; the pill below is left undecorated.
            numero.Bind(TextBlock.TextDecorationsProperty, new Binding("DecoracionTexto"));
            panel.Children.Add(numero);

            // The pill's look comes from style selectors matching the pill and rojo classes; it
            // shows only while the row's Anulado value is true.
            var pill = new Border {
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = "Anulado" }
            };
            pill.Classes.Add("pill");
            pill.Classes.Add("rojo");
            pill.Bind(Visual.IsVisibleProperty, new Binding("Anulado"));
            panel.Children.Add(pill);

            return panel;
        }

        private static Control CrearCeldaCliente() {
            var texto = new TextBlock {
                FontSize = 12d,
                Margin = new Thickness(8d, 0d, 8d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Cliente"));
            // These cells have no wrapping panel, so the TextBlock binds opacity and decorations
            // itself.
            texto.Bind(Visual.OpacityProperty, new Binding("OpacidadFila"));
            texto.Bind(TextBlock.TextDecorationsProperty, new Binding("DecoracionTexto"));
            return texto;
        }

        private static Control CrearCeldaFecha() {
            // Date and total are right-aligned and, unlike number and client, have no ellipsis
            // trimming, so long text is not shortened.
            var texto = new TextBlock {
                FontSize = 12d,
                Margin = new Thickness(8d, 0d, 8d, 0d),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            texto.Bind(TextBlock.TextProperty, new Binding("FechaTexto"));
            texto.Bind(Visual.OpacityProperty, new Binding("OpacidadFila"));
            texto.Bind(TextBlock.TextDecorationsProperty, new Binding("DecoracionTexto"));
            return texto;
        }

        private static Control CrearCeldaTotal() {
            var texto = new TextBlock {
                FontSize = 12d,
                Margin = new Thickness(8d, 0d, 8d, 0d),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            texto.Bind(TextBlock.TextProperty, new Binding("TotalTexto"));
            texto.Bind(Visual.OpacityProperty, new Binding("OpacidadFila"));
            texto.Bind(TextBlock.TextDecorationsProperty, new Binding("DecoracionTexto"));
            return texto;
        }
    }
}
