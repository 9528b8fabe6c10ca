/*
 * Builds in code the item templates for the view's color palette and filter list: a wrapping panel
 * for color chips, a round chip button for each palette color, and a full-width filter button with
 * a color indicator, a name and a count. Each control is created empty and gets its content only
 * through bindings to its item's DataContext. The items must therefore expose the bound names
 * (Nombre, Hex, Brush, Color, Activo, Cantidad). Every call returns a new control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class TablerosView
{
    /// <summary>Plantillas de elementos de la vista: paleta de colores y botones de filtro.</summary>
    private partial class Plantillas
    {
        /// <summary>Panel que aloja los chips de color.</summary>
        public static Control CrearPanelColores()
        {
            // A WrapPanel moves chips onto a new row when they no longer fit the available width.
            return new WrapPanel();
        }

        /// <summary>Chip redondo con un color de la paleta; aplica el color a la columna.</summary>
        public static Control CrearChipColor()
        {
            // A CornerRadius of 15 on a 30x30 button makes it a circle. The transparent background
            // and zero border leave only the inner 24px circle visible, with 3px of space around
            // it.
            var btn = new Button
            {
                Width = 30, Height = 30,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(15),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            btn.Bind(ToolTip.TipProperty, new Binding("Nombre"));
            // The command is read from the DataContext of the nearest ItemsControl ancestor rather
            // than from the chip's own palette item. The chip's Hex value is then passed as its
            // parameter.
            btn.Bind(Button.CommandProperty, new Binding("DataContext.ElegirColorCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            btn.Bind(Button.CommandParameterProperty, new Binding("Hex"));

            var circulo = new Border
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(12)
            };
            circulo.Bind(Border.BackgroundProperty, new Binding("Brush"));
            // The brush is taken from the LineaSuave resource as an observable, so the circle's
            // border follows any change to that resource.
            circulo.Bind(Border.BorderBrushProperty, circulo.GetResourceObservable("LineaSuave"));
            circulo.BorderThickness = new Thickness(1);
            btn.Content = circulo;

            return btn;
        }

        /// <summary>Botón de filtro: punto de color, nombre y cantidad.</summary>
        public static Control CrearBotonFiltro()
        {
            var btn = new Button();
            btn.Classes.Add("cal-filtro");
            // A binding with no path binds the whole filter item, so code that receives the button
            // can recover the item from Tag.
            btn.Bind(Control.TagProperty, new Binding());
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            btn.Padding = new Thickness(8, 7);
            btn.CornerRadius = new CornerRadius(9);
            btn.Margin = new Thickness(0, 0, 0, 4);
            btn.Bind(Button.BackgroundProperty, new Binding("Color.FondoSuave"));
            btn.Bind(Button.BorderBrushProperty, new Binding("Color.BordeSuave"));
            btn.BorderThickness = new Thickness(1);

            // The indicator and the count size to their content, while the name takes the
            // remaining width between them.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 9
            };

            // Indicador: aro del color y relleno visible solo si el filtro está activo.
            var indicador = new Panel { Width = 16, Height = 16 };
            var aro = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2)
            };
            aro.Bind(Border.BorderBrushProperty, new Binding("Color.Brush"));
            indicador.Children.Add(aro);

            // The ring and the fill share the 16px panel and the same CornerRadius of 8, so they
            // line up exactly. The fill is added second, so it draws on top of the ring.
            var relleno = new Border { CornerRadius = new CornerRadius(8) };
            relleno.Bind(Border.BackgroundProperty, new Binding("Color.Brush"));
            relleno.Bind(Visual.IsVisibleProperty, new Binding("Activo"));
            indicador.Children.Add(relleno);
            grid.Children.Add(indicador);

            var nombre = new TextBlock();
            Grid.SetColumn(nombre, 1);
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            nombre.FontSize = 13;
            nombre.FontWeight = FontWeight.SemiBold;
            nombre.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(nombre);

            var cantidad = new TextBlock();
            Grid.SetColumn(cantidad, 2);
            cantidad.Bind(TextBlock.TextProperty, new Binding("Cantidad"));
            cantidad.FontSize = 12;
            cantidad.FontWeight = FontWeight.Bold;
            cantidad.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(cantidad);

            btn.Content = grid;
            return btn;
        }
    }
}
