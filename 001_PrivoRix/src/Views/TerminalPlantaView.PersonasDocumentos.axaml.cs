/*
 * Builds, in code rather than markup, the item panels and data templates for two lists of buttons:
 * people, laid out in a uniform grid aligned to the top, and documents, laid out in a wrapping
 * row. Each template ignores its data argument and calls a factory that creates a fresh button
 * whose parts bind by property name to the item the button gets as data context. The button's Tag
 * is bound to that whole item, so a click handler can read which person or document was chosen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Media.Imaging;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TerminalPlantaView : UserControl
{
    public TerminalPlantaView() => InitializeComponent();

    /// <summary>
    /// A UniformGrid with no row or column count set gives every person button the same cell size.
    /// </summary>
    private static readonly FuncTemplate<Panel?> PanelPersonas =
        new(() => new UniformGrid { VerticalAlignment = VerticalAlignment.Top });

    private static readonly FuncDataTemplate<object> PlantillaPersona =
        new((_, _) => CrearBotonPersona());

    private static readonly FuncTemplate<Panel?> PanelDocumentos =
        new(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> PlantillaDocumento =
        new((_, _) => CrearBotonDocumento());

    private static Control CrearBotonPersona()
    {
        var boton = new Button();
        boton.Classes.Add("tp-persona");
        // An empty Binding binds to the data context itself, so Tag holds the whole person item,
        // not one of its properties.
        boton.Bind(Control.TagProperty, new Binding());

        var avatar = new Avatar { Tamano = 58 };
        avatar.Bind(Avatar.FotoProperty, new Binding("Foto"));
        avatar.Bind(Avatar.InicialesProperty, new Binding("Iniciales"));
        avatar.Bind(Avatar.PincelProperty, new Binding("Pincel"));

        var codigo = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Column 1 is the star column, so the code fills the width left after the avatar's Auto
        // column and sits at its right edge.
        Grid.SetColumn(codigo, 1);
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));

        var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        cabecera.Children.Add(avatar);
        cabecera.Children.Add(codigo);

        var nombre = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Row 1 is the star row of contenido, so the name takes the height left between header and
        // detail.
        Grid.SetRow(nombre, 1);
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var detalle = new TextBlock
        {
            FontSize = 15,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detalle.Classes.Add("label");
        Grid.SetRow(detalle, 2);
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));

        var contenido = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        contenido.Children.Add(cabecera);
        contenido.Children.Add(nombre);
        contenido.Children.Add(detalle);

        boton.Content = contenido;
        return boton;
    }

    private static Control CrearBotonDocumento()
    {
        var boton = new Button
        {
            MinHeight = 48,
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(16, 8, 16, 8)
        };
        boton.Classes.Add("tt");
        boton.Classes.Add("tp-doc");
        // As with people, Tag carries the whole document item for the click handler.
        boton.Bind(Control.TagProperty, new Binding());

        // MaxWidth 420 with wrapping makes a long title break onto new lines instead of widening
        // the button inside the WrapPanel.
        var texto = new TextBlock
        {
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Titulo"));

        boton.Content = texto;
        return boton;
    }
}
