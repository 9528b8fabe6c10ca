/*
 * Builds parts of the detail panel in code: a wrapping container for volume chips, and a chip
 * whose rounded border, dot and label get their colors and text through bindings rather than fixed
 * values, so one chip layout serves any item that exposes Estilo and Libelle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class PanelDetalle : UserControl
    {
        public PanelDetalle()
        {
            // Loads the paired XAML markup into this control, so its declared elements exist once
            // construction ends.
            AvaloniaXamlLoader.Load(this);
        }

        // Panneau des volumes : les puces passent à la ligne
        private static Panel CrearPanelVolumenes()
        {
            return new WrapPanel();
        }

        // Puce d'un volume : pastille colorée + libellé
        private static Control CrearChipVolumen()
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 6, 4),
                BorderThickness = new Thickness(1)
            };
            // Binding paths are relative, so the brushes resolve against whatever data context the
            // chip receives.
            chip.Bind(Border.BackgroundProperty, new Binding("Estilo.Fondo"));
            chip.Bind(Border.BorderBrushProperty, new Binding("Estilo.Borde"));

            var contenido = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            chip.Child = contenido;

            var punto = new Ellipse
            {
                Width = 7,
                Height = 7,
                VerticalAlignment = VerticalAlignment.Center
            };
            punto.Bind(Shape.FillProperty, new Binding("Estilo.Punto"));
            contenido.Children.Add(punto);

            var texto = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Libelle"));
            contenido.Children.Add(texto);

            // The outer Border is returned, so a data context set on it passes down to the dot and
            // the label.
            return chip;
        }
    }
}
