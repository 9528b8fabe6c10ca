/*
 * Builds in code the visual for one expense-type choice: a chip-styled button whose content and
 * selected state all come from bindings on its data context. The left Auto column holds a 46-pixel
 * round avatar that shows an initial, covered by an image when one exists. The right column stacks
 * the name and an optional description. Only layout and styling are set directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
    private static Control CrearOpcionTipoGasto()
    {
        var boton = new Button();
        boton.Classes.Add("opcion");
        boton.Classes.Add("chip");
        boton.Classes.Add("op-tipo-gasto");
        // The "elegida" class is added or removed as Elegida changes, so styles can mark the
        // selected option.
        boton.BindClass("elegida", new Binding("Elegida"), null);
        // A binding with no path puts the whole data context into Tag, so handlers can recover the
        // chosen item from the button.
        boton[!Control.TagProperty] = new Binding();

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        boton.Content = grid;

        var avatar = new Panel
        {
            Width = 46,
            Height = 46,
            Margin = new Thickness(0, 0, 12, 0),
            [!Visual.IsVisibleProperty] = new Binding("MostrarAvatar")
        };
        grid.Children.Add(avatar);

        // A radius of 23 is half of the 46-pixel avatar, which makes the border a circle.
        var fondoInicial = new Border
        {
            CornerRadius = new CornerRadius(23),
            Background = new ImmutableSolidColorBrush(0x338A8A8Au)
        };
        avatar.Children.Add(fondoInicial);

        fondoInicial.Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Inicial"),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // This border is added after the initial, so inside the Panel it draws over it. When
        // TieneImagen is false, only the initial shows.
        var marcoImagen = new Border
        {
            CornerRadius = new CornerRadius(23),
            ClipToBounds = true,
            [!Visual.IsVisibleProperty] = new Binding("TieneImagen")
        };
        avatar.Children.Add(marcoImagen);

        marcoImagen.Child = new Image
        {
            [!Image.SourceProperty] = new Binding("Imagen"),
            Stretch = Stretch.UniformToFill
        };

        var textos = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 1 is the star column, so the text takes the remaining width and wraps within it.
        Grid.SetColumn(textos, 1);
        grid.Children.Add(textos);

        textos.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Nombre"),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        textos.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Descripcion"),
            [!Visual.IsVisibleProperty] = new Binding("TieneDescripcion"),
            FontSize = 12.5,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap
        });

        return boton;
    }
}
