/*
 * Builds the control tree for one calendar event card in code: a transparent, borderless button
 * wraps a rounded Border holding a bold title and a detail line, with text, colours and opacity
 * bound to the data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.Views
{
    public partial class MiJornadaView : UserControl
    {
        /// <summary>
        /// Tarjeta de un evento del calendario: botón transparente con una
        /// casilla redondeada que muestra el nombre y una línea secundaria.
        /// </summary>
        private static Control CrearPlantillaEvento()
        {
            var boton = new Button
            {
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = new ImmutableSolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0)
            };
            boton.Classes.Add("evento");
            boton.Classes.Add("op-evento");
            // An empty Binding binds Tag to the whole data context, so the button carries the
            // bound item itself.
            boton.Bind(Control.TagProperty, new Binding());

            var casilla = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14),
                MinHeight = 84
            };
            casilla.Bind(Border.BackgroundProperty, new Binding("Fondo"));
            // Opacity on the Border also fades everything inside it, including both text lines.
            casilla.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
            boton.Content = casilla;

            var contenido = new StackPanel
            {
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            casilla.Child = contenido;

            var titulo = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            // The title and detail lines bind to the same ColorTexto, so they always share one
            // text colour.
            titulo.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
            contenido.Children.Add(titulo);

            var detalle = new TextBlock
            {
                FontSize = 14,
                Opacity = 0.9
            };
            // The detail line's fixed 0.9 opacity multiplies with the card's Opacidad: 0.5 gives
            // 0.45.
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            detalle.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
            contenido.Children.Add(detalle);

            return boton;
        }
    }
}
