/*
 * Builds, in code, two small controls for the inventory view: a rounded colored badge holding bold
 * white text, and a semibold label beside it. Their text and colors come from bindings rather than
 * fixed values, so every new instance shows whatever item its inherited DataContext supplies.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class InventarioPlantaView : UserControl
    {
        /// <summary>
        /// Each call returns a fresh badge, so every item gets its own instance.
        /// </summary>
        private static Control CrearInsignia()
        {
            var insignia = new Border
            {
                CornerRadius = new CornerRadius(10),
                Width = 26,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The path is resolved against the badge's DataContext, so the fill follows each item.
            insignia.Bind(Border.BackgroundProperty, new Binding("ColorFondo"));

            var texto = new TextBlock
            {
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));

            insignia.Child = texto;
            return insignia;
        }

        private static Control CrearEtiqueta()
        {
            var etiqueta = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
            // Unlike the badge's fixed white text, the label's color is also bound.
            etiqueta.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
            return etiqueta;
        }
    }
}
