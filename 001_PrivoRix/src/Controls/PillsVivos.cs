using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace PrivoRix.Controls;

/// <summary>
/// Pastillas de estado («pill») con colores vivos: una base común para toda
/// pastilla y un color por clase (gris, verde, azul, ambar, violeta, rojo).
/// Los estilos propios de una vista siguen mandando sobre estos.
/// </summary>
public static class PillsVivos
{
    public static readonly Color Gris = Color.Parse("#8E8E93");
    public static readonly Color Verde = Color.Parse("#34C759");
    public static readonly Color Azul = Color.Parse("#007AFF");
    public static readonly Color Ambar = Color.Parse("#FF9500");
    public static readonly Color Violeta = Color.Parse("#AF52DE");
    public static readonly Color Rojo = Color.Parse("#FF3B30");

    private static bool _instalado;

    /// <summary>Agrega los estilos de las pastillas a la aplicación (una sola vez).</summary>
    public static void Instalar()
    {
        if (_instalado || Application.Current is not { } app)
            return;
        _instalado = true;

        var estilos = new Styles
        {
            new Style(x => x.OfType<Border>().Class("pill"))
            {
                Setters =
                {
                    new Setter(Border.PaddingProperty, new Thickness(7, 2)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(100)),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Gris, 0.2)),
                },
            },
        };
        foreach (var (clase, color) in new[]
                 {
                     ("gris", Gris), ("verde", Verde), ("azul", Azul),
                     ("ambar", Ambar), ("violeta", Violeta), ("rojo", Rojo),
                 })
        {
            // Fondo del color con el texto en blanco encima.
            estilos.Add(new Style(x => x.OfType<Border>().Class("pill").Class(clase))
            {
                Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(color)) },
            });
            estilos.Add(new Style(x => x.OfType<Border>().Class("pill").Class(clase).Descendant().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, Brushes.White) },
            });
        }
        app.Styles.Add(estilos);
    }
}
