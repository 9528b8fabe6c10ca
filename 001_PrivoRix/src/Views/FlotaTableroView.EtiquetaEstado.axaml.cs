/*
 * Builds a rounded, padded status label whose background, text and text colour are bound by path
 * to the inherited data context, so one factory serves any item exposing those properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class FlotaTableroView : UserControl
{
    private static Control CrearEtiquetaEstado()
    {
        var borde = new Border();
        borde.Bind(Border.BackgroundProperty, new Binding("ColorFondo"));
        borde.CornerRadius = new CornerRadius(7d, 7d, 7d, 7d);
        borde.Padding = new Thickness(8d, 4d, 8d, 4d);
        borde.Margin = new Thickness(0d, 0d, 0d, 4d);

        var texto = new TextBlock();
        borde.Child = texto;
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
        texto.FontSize = 12d;
        texto.FontWeight = FontWeight.SemiBold;
        // Wrapping lets long text break onto more lines when the available width is limited.
        texto.TextWrapping = TextWrapping.Wrap;

        return borde;
    }
}
