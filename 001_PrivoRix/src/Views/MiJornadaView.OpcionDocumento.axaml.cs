/*
 * Builds, entirely in code, the button shown for one document option: a round avatar on the left,
 * and a title with optional detail text on the right. Every binding resolves against the button's
 * data context, which is set by whatever hosts the button, so one control tree can serve any item
 * exposing the bound properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
    private static Button CrearBotonOpcionDoc()
    {
        var boton = new Button();
        boton.Classes.Add("opcion");
        boton.Classes.Add("op-doc");
        // The "elegida" style class is added or removed as the bound Elegida value changes, so
        // styles can mark the chosen option.
        boton.BindClass("elegida", new Binding("Elegida"), null);
        // A binding with no path passes the whole data-context item to Tag, so code handling the
        // button can recover which option it belongs to.
        boton.Bind(Control.TagProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        boton.Content = grid;

        var avatar = new Panel
        {
            Width = 46,
            Height = 46,
            Margin = new Thickness(0, 0, 12, 0)
        };
        avatar.Bind(Visual.IsVisibleProperty, new Binding("MostrarAvatar"));
        grid.Children.Add(avatar);

        var iniciales = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));
        // Radius 23 is half the 46-pixel avatar, which makes it a circle. This initials layer is
        // added before the photo, so the photo draws on top of it.
        avatar.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(23),
            Background = new ImmutableSolidColorBrush(0x338A8A8Au),
            Child = iniciales
        });

        var foto = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        foto.Bind(Image.SourceProperty, new Binding("Foto"));
        var marcoFoto = new Border
        {
            CornerRadius = new CornerRadius(23),
            ClipToBounds = true,
            Child = foto
        };
        // When the photo frame is hidden, the initials underneath show instead.
        marcoFoto.Bind(Visual.IsVisibleProperty, new Binding("TieneFoto"));
        avatar.Children.Add(marcoFoto);

        var textos = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textos, 1);
        grid.Children.Add(textos);

        var titulo = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        textos.Children.Add(titulo);

        var detalle = new TextBlock
        {
            FontSize = 12.5,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        // While hidden, the detail line takes no space, so the title stays centred on its own.
        detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));
        textos.Children.Add(detalle);

        return boton;
    }
}
