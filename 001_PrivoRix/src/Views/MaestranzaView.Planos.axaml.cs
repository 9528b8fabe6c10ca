/*
 * Builds three item templates used by the Maestranza view: a clickable chip for a plan, a wrapped
 * note line and a coloured status badge. Each template is a static field, so it exists once for
 * the class, and its lambda runs again for every item it displays. Each run creates new controls
 * in code and binds them by property name to the item set as the data context. The templates share
 * no state with one another.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;


namespace PrivoRix.Views;

/// <summary>
/// Vista dedicada Maestranza.
/// </summary>
public partial class MaestranzaView : UserControl
{
    /// <summary>
    /// Chip clickeable de un plano: etiqueta de tipo coloreada y nombre recortado.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaPlano = new((item, scope) =>
    {
        var boton = new Button
        {
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 4),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
        };
        boton.Classes.Add("plano");
        boton.Classes.Add("an-plano");
        // An empty Binding binds to the data context itself, so the button's Tag holds the whole
        // item and code that handles the click can get it back from Tag.
        boton.Bind(Control.TagProperty, new Binding());
        // The border follows the BotonBorde resource through an observable, so the border is
        // updated whenever that resource's value changes.
        boton.Bind(Button.BorderBrushProperty, boton.GetResourceObservable("BotonBorde"));
        boton.Bind(ToolTip.TipProperty, new Binding("Descripcion"));

        var tipo = new TextBlock
        {
            FontSize = 9.5,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
        };
        tipo.Bind(TextBlock.TextProperty, new Binding("Tipo"));

        // Unlike the border, the tag's background is a fixed brush that does not follow any
        // resource.
        var etiqueta = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1F6FD1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 1, 4, 1),
            Child = tipo,
        };

        // The name is cut at 190 pixels and shown with a trailing ellipsis, so a long name cannot
        // widen the chip.
        var nombre = new TextBlock
        {
            FontSize = 12,
            MaxWidth = 190,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var contenido = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        contenido.Children.Add(etiqueta);
        contenido.Children.Add(nombre);

        boton.Content = contenido;
        return boton;
    });

    /// <summary>
    /// Línea de nota con ajuste de texto y opacidad variable.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaNota = new((item, scope) =>
    {
        var texto = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8, 6, 8, 6),
            FontSize = 12.5,
            LineHeight = 18,
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        // Opacity is bound to each item's Opacidad value, so notes can be dimmed one by one
        // without changing their text.
        texto.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
        return texto;
    });

    /// <summary>
    /// Badge redondeado de estado con fondo y color de texto enlazados.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaEstado = new((item, scope) =>
    {
        var texto = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("Color"));

        var badge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 2, 9, 2),
            Margin = new Thickness(8, 6, 8, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = texto,
        };
        // The background comes from Fondo and the text colour from Color, so each state item
        // supplies its own pair of colours.
        badge.Bind(Border.BackgroundProperty, new Binding("Fondo"));
        return badge;
    });
}
