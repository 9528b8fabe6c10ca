/*
 * Builds, in code, the button for one selectable option, with every visible part bound to
 * properties of the item used as its data context. The button has two columns: an auto-width
 * circular thumbnail and a star-width text column with one or two lines. The thumbnail is shown
 * only while SinCartelAbierto is true. Inside it, the card image covers the letter while SinCartel
 * is true. The "elegida" style class follows the item's Elegida value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
    private static Control CrearOpcionNada()
    {
        // An empty Binding binds Tag to the data context itself, so code that handles the button
        // can read the bound item back from Tag.
        var boton = new Button
        {
            Classes = { "opcion", "op-nada" },
            [!Control.TagProperty] = new Binding(),
            Content = new Grid
            {
            ColumnDefinitions =
            {
                new ColumnDefinition(0, GridUnitType.Auto),
                new ColumnDefinition(1, GridUnitType.Star),
            },
            Children =
            {
                // Miniatura: letra e imagen de la tarjeta superpuestas.
                new Panel
                {
                    // A 46 by 46 box with a corner radius of 23, which is half its size, makes
                    // each layer a full circle.
                    Width = 46, Height = 46,
                    Margin = new Avalonia.Thickness(0, 0, 12, 0),
                    [!Visual.IsVisibleProperty] = new Binding("SinCartelAbierto"),
                    Children =
                    {
                        new Border
                        {
                            // An alpha of 51 out of 255 gives a grey fill at about 20% opacity
                            // behind the letter. A Panel stacks its children, so the clipped image
                            // in the next Border draws over this letter when it is visible.
                            CornerRadius = new Avalonia.CornerRadius(23),
                            Background = new SolidColorBrush(Color.FromArgb(51, 138, 138, 138)),
                            Child = new TextBlock
                            {
                                FontSize = 15, FontWeight = FontWeight.SemiBold,
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                [!TextBlock.TextProperty] = new Binding("Letra"),
                            },
                        },
                        new Border
                        {
                            CornerRadius = new Avalonia.CornerRadius(23),
                            ClipToBounds = true,
                            [!Border.IsVisibleProperty] = new Binding("SinCartel"),
                            Child = new Image
                            {
                                Stretch = Stretch.UniformToFill,
                                [!Image.SourceProperty] = new Binding("TarjetaBitmap"),
                            },
                        },
                    },
                },

                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Spacing = 2,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // Wrapping lets long text add lines and make the button taller instead
                            // of cutting the text off at the column width.
                            FontSize = 16, FontWeight = FontWeight.SemiBold,
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("Linea1"),
                        },
                        new TextBlock
                        {
                            FontSize = 12.5, Opacity = 0.7,
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("Linea2"),
                            [!Visual.IsVisibleProperty] = new Binding("HayLinea2"),
                        },
                    },
                },
            },
            },
        };
        // BindClass adds the "elegida" class when the bound Elegida value is true and removes it
        // when it is false, so styles can highlight the chosen option.
        boton.BindClass("elegida", new Binding("Elegida"), null!);
        return boton;
    }
}
