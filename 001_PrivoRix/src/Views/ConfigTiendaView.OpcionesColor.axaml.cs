/*
 * Builds in code the templates for the store configuration view: a card template for each
 * choosable option, a WrapPanel that lays those cards out in rows, and a field template for each
 * color around SelectorColor. Each template binds to properties of its own item, such as Nombre,
 * Elegida or Valor. The choice command and the suggested colors come from the enclosing
 * UserControl's DataContext through EnlaceVista, because inside a template the DataContext is the
 * item itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class ConfigTiendaView : UserControl
{
    /// <summary>Enlace a una propiedad del modelo de la vista, buscado desde dentro de una plantilla.</summary>
    private static Binding EnlaceVista(string ruta) => new("DataContext." + ruta)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
    };

    /// <summary>Tarjeta de una opción elegible, con su tipografía, insignia de elegida y detalle.</summary>
    private static IDataTemplate CrearPlantillaOpcion() => new FuncDataTemplate<object>((_, _) =>
    {
        var boton = new Button
        {
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(12, 10, 12, 10),
            Width = 214,
        };
        boton.Classes.Add("opcion");
        // The "elegida" class follows the item's Elegida value so styles can mark the chosen card,
        // and the badge further down shows or hides on the same flag.
        boton.BindClass("elegida", new Binding("Elegida"), null);
        boton.Bind(Button.CommandProperty, EnlaceVista("ElegirCommand"));
        // A Binding with no path passes the item itself as the command parameter, so ElegirCommand
        // receives the option that was clicked.
        boton.Bind(Button.CommandParameterProperty, new Binding());

        var contenido = new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        boton.Content = contenido;

        // The button is 214 wide with 12 of padding on each side, which leaves 190 for content, so
        // the 188 cap keeps long names inside the card, where they end in an ellipsis.
        var titulo = new TextBlock
        {
            FontSize = 17,
            LineHeight = 22,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 188,
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        // With no path, the converter receives the whole option item and derives the font family
        // from it; the weight below is derived the same way.
        titulo.Bind(TextBlock.FontFamilyProperty, new Binding { Converter = FuentesTienda.Titular });
        titulo.Bind(TextBlock.FontWeightProperty, new Binding { Converter = FuentesTienda.PesoTitular });
        contenido.Children.Add(titulo);

        var descripcion = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 188,
            Opacity = 0.85,
        };
        descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        descripcion.Bind(TextBlock.FontFamilyProperty, new Binding { Converter = FuentesTienda.Texto });
        contenido.Children.Add(descripcion);

        var fila = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 5, 0, 0),
        };
        contenido.Children.Add(fila);

        var etiqueta = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            MaxWidth = 120,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Etiqueta is capped at 120 so it leaves room for the badge in the same horizontal row.
        etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
        fila.Children.Add(etiqueta);

        var insignia = new Border();
        insignia.Classes.Add("insignia");
        insignia.Classes.Add("elegida");
        insignia.Bind(Visual.IsVisibleProperty, new Binding("Elegida"));
        // The badge text is fixed; only its visibility depends on the item.
        insignia.Child = new TextBlock { Text = "✓ Elegida" };
        fila.Children.Add(insignia);

        var detalle = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 188,
            Opacity = 0.75,
        };
        // Detalle wraps instead of trimming, so a long detail makes the card taller, not wider.
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        contenido.Children.Add(detalle);

        return boton;
    });

    /// <summary>Panel que reparte las opciones en filas.</summary>
    private static ITemplate<Panel?> CrearPanelOpciones() => new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>Campo de color con su etiqueta, el selector y una ayuda.</summary>
    private static IDataTemplate CrearPlantillaColor() => new FuncDataTemplate<object>((_, _) =>
    {
        var campo = new StackPanel
        {
            Spacing = 4,
            Width = 210,
            Margin = new Thickness(0, 0, 14, 6),
        };

        var etiqueta = new TextBlock();
        etiqueta.Classes.Add("label");
        etiqueta.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        campo.Children.Add(etiqueta);

        var selector = new SelectorColor();
        selector.Bind(SelectorColor.ColorProperty, new Binding("Valor"));
        // These two flags are set directly rather than bound, so every color field gets the same
        // settings.
        selector.PermiteAutomatico = true;
        selector.ConEtiqueta = true;
        // Every color field reads its suggestions from the same view model list, found through the
        // ancestor UserControl.
        selector.Bind(SelectorColor.SugeridosProperty, EnlaceVista("ColoresSugeridos"));
        campo.Children.Add(selector);

        var ayuda = new TextBlock();
        ayuda.Classes.Add("hint");
        ayuda.Bind(TextBlock.TextProperty, new Binding("Ayuda"));
        campo.Children.Add(ayuda);

        return campo;
    });
}
