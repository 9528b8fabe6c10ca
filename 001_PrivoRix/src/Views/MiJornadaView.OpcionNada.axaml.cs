/*
 * Builds, entirely in code, a selectable option button whose content is a two-column grid: a
 * 46-pixel round avatar on the left and a title with an optional subtitle on the right. Every
 * visible value and state comes from bindings to the button's data context, so the caller only has
 * to set DataContext to an item exposing these properties.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Interactivity;
using PrivoRix;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;

namespace PrivoRix.Views;

public partial class MiJornadaView
{
    private static Button CrearBotonOpcionNada()
    {
        var boton = new Button();
        boton.Classes.Add("opcion");
        boton.Classes.Add("op-nada");
        // The "elegida" style class is added while Elegida is true and removed when it turns
        // false, so the selected look follows the item.
        boton.BindClass("elegida", new Binding("Elegida"), null);
        // An empty Binding targets the data context itself, so Tag holds the whole item object.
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
        // When MostrarAvatar is false the hidden panel takes no layout space, and the Auto column
        // shrinks to nothing.
        avatar.Bind(Visual.IsVisibleProperty, new Binding("MostrarAvatar"));
        grid.Children.Add(avatar);

        // A radius of 23 on a 46-by-46 box gives a full circle.
        var circulo = new Border
        {
            CornerRadius = new CornerRadius(23),
            Background = new ImmutableSolidColorBrush(0x338A8A8A)
        };
        var iniciales = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));
        circulo.Child = iniciales;
        avatar.Children.Add(circulo);

        // Added after the initials circle, so it paints over them when TieneImagen is true;
        // ClipToBounds trims the image to the rounded corners.
        var marcoImagen = new Border
        {
            CornerRadius = new CornerRadius(23),
            ClipToBounds = true
        };
        marcoImagen.Bind(Visual.IsVisibleProperty, new Binding("TieneImagen"));
        var imagen = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        imagen.Bind(Image.SourceProperty, new Binding("Imagen"));
        marcoImagen.Child = imagen;
        avatar.Children.Add(marcoImagen);

        var textos = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 1 is the star column, so the text takes the remaining width and wraps inside it.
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
        // The subtitle takes no space when TieneSubtitulo is false.
        subtitulo.Bind(Visual.IsVisibleProperty, new Binding("TieneSubtitulo"));
        textos.Children.Add(subtitulo);

        return boton;
    }
}
