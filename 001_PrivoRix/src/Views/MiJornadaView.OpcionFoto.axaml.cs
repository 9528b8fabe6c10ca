/*
 * Builds in code the visual for one selectable option: a button holding a circular avatar and a
 * title with an optional subtitle. Every part is bound by name to the button's data context
 * (Elegida, MostrarAvatar, Iniciales, TieneFoto, Foto, Titulo, Subtitulo, TieneSubtitulo), so the
 * same control tree works for any item. Data flows only from the item to the visuals.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Data;
using Avalonia.Layout;
using System.Text.Json;
using Avalonia.Threading;
using PrivoRix;
using PrivoRix.Dialogs;
using PrivoRix.Licencia;

namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
    private static Control CrearBotonOpcion()
    {
        var boton = new Button();
        boton.Classes.Add("opcion");
        boton.Classes.Add("op-nada");
        // The "elegida" class is added or removed as Elegida changes, so styles for that class
        // mark the chosen option.
        boton.BindClass("elegida", new Binding("Elegida"), null);
        // An empty Binding points Tag at the whole data context, so whoever holds the button can
        // reach its item through Tag.
        boton.Bind(Control.TagProperty, new Binding());

        // The avatar stays in column 0 by default and takes only its own 58 px (46 plus a 12
        // margin). The texts fill the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        boton.Content = grid;

        // Avatar: iniciales sobre un círculo y, encima, la foto si la hay
        var avatar = new Panel
        {
            Width = 46,
            Height = 46,
            Margin = new Thickness(0, 0, 12, 0)
        };
        avatar.Bind(Visual.IsVisibleProperty, new Binding("MostrarAvatar"));
        grid.Children.Add(avatar);

        // A radius of 23 is half of 46, which turns the square into a circle.
        var circulo = new Border
        {
            CornerRadius = new CornerRadius(23),
            Background = new SolidColorBrush(Color.Parse("#338A8A8A"))
        };
        avatar.Children.Add(circulo);

        var iniciales = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));
        circulo.Child = iniciales;

        // Added after the circle, so it draws on top of the initials. Its rounded corners and
        // clipping crop the photo to the same circle.
        var marcoFoto = new Border
        {
            CornerRadius = new CornerRadius(23),
            ClipToBounds = true
        };
        marcoFoto.Bind(Visual.IsVisibleProperty, new Binding("TieneFoto"));
        avatar.Children.Add(marcoFoto);

        // UniformToFill covers the whole 46×46 frame and crops any overflow, so the photo is not
        // distorted.
        var foto = new Image { Stretch = Stretch.UniformToFill };
        foto.Bind(Image.SourceProperty, new Binding("Foto"));
        marcoFoto.Child = foto;

        // Textos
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

        var subtitulo = new TextBlock
        {
            FontSize = 12.5,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap
        };
        subtitulo.Bind(TextBlock.TextProperty, new Binding("Subtitulo"));
        // When there is no subtitle, the text hides and the item shows only its title.
        subtitulo.Bind(Visual.IsVisibleProperty, new Binding("TieneSubtitulo"));
        textos.Children.Add(subtitulo);

        return boton;
    }
}
