/*
 * Builds the view's item templates in code. Each static factory creates a new control tree on
 * every call and binds its properties by string path to whatever DataContext it later receives, so
 * no instance is shared. The selector, legend, label, colour button and check box read names,
 * brushes and flags from that context, while the two panel factories only supply layouts. Renaming
 * a view-model property breaks these paths without a compile error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class HabilidadesView : UserControl
{
    // Plantillas de elementos usadas por la vista
    private static class Plantillas
    {
        /// <summary>
        /// Options come from Opciones and show their Nombre. SelectedItem binds two-way by default,
        /// so a pick is written back to Seleccionado.
        /// </summary>
        public static Control Selector()
        {
            var combo = new ComboBox
            {
                Margin = new Thickness(4, 2, 4, 2),
                MinWidth = 200,
                DisplayMemberBinding = new Binding("Nombre")
            };
            combo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Opciones"));
            combo.Bind(ComboBox.SelectedItemProperty, new Binding("Seleccionado"));
            return combo;
        }

        public static Control Leyenda()
        {
            // A corner radius of half the 10 px size makes the border a round dot, filled with the
            // item's Brush.
            var punto = new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5)
            };
            punto.Bind(Border.BackgroundProperty, new Binding("Brush"));

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(punto);
            panel.Children.Add(texto);
            return panel;
        }

        public static Control Etiqueta()
        {
            var texto = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
            texto.Bind(TextBlock.ForegroundProperty, new Binding("Brush"));
            return texto;
        }

        public static Panel PanelAjustable() => new WrapPanel();

        public static Control BotonColor()
        {
            var circulo = new Ellipse
            {
                Width = 26,
                Height = 26
            };
            circulo.Bind(Shape.FillProperty, new Binding("Brush"));

            // Overall size is the 26 px ellipse plus 2×3 padding plus 2×2 border, or 36 px across.
            var boton = new Button
            {
                Padding = new Thickness(3),
                Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(17),
                BorderThickness = new Thickness(2),
                Content = circulo
            };
            boton.Classes.Add("plano");
            boton.Classes.Add("hb-color");
            // A binding with no path puts the whole data item in Tag, so code handling the button
            // can tell which colour it stands for.
            boton.Bind(Control.TagProperty, new Binding());
            boton.Bind(ToolTip.TipProperty, new Binding("Nombre"));
            // The border brush marks the chosen swatch, derived from Elegido through
            // Converters.ElegidoBorde.
            boton.Bind(Button.BorderBrushProperty, new Binding("Elegido") { Converter = Converters.ElegidoBorde });
            return boton;
        }

        public static Panel PanelHorizontal() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };

        public static Control Casilla()
        {
            var casilla = new CheckBox();
            // IsChecked binds two-way by default, so toggling the box updates Marcado.
            casilla.Bind(CheckBox.IsCheckedProperty, new Binding("Marcado"));
            casilla.Bind(ContentControl.ContentProperty, new Binding("Nombre"));
            return casilla;
        }
    }
}
