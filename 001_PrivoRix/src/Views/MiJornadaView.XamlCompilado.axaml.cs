/*
 * Builds in code the visual tree for one selectable option: a Button with the "opcion" and
 * "op-nada" classes, holding a two-column grid with a 46-pixel avatar and a stack of texts. Every
 * binding path resolves against the button's inherited data context. Any item exposing Elegida,
 * Iniciales, SinFoto, TieneFoto, Foto, Titulo, Detalle and TieneDetalle can fill it.
 */
namespace PrivoRix.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

public partial class MiJornadaView : UserControl
{
    private partial class XamlClosure_155
    {
        public static object Build_16(IServiceProvider serviceProvider)
        {
            var boton = new Button();
            boton.Classes.Add("opcion");
            boton.Classes.Add("op-nada");
            // The "elegida" class is present only while Elegida is true, so styles can mark the
            // chosen option.
            boton.BindClass("elegida", new Binding("Elegida"), null);
            // A binding with no path sets Tag to the data context itself, so a handler can read
            // which item the button stands for.
            boton.Bind(Control.TagProperty, new Binding());

            var rejilla = new Grid();
            // The Auto column sizes to the avatar, and the star column gives the texts all
            // remaining width.
            rejilla.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star),
            };
            boton.Content = rejilla;

            var avatar = new Panel
            {
                Width = 46,
                Height = 46,
                Margin = new Thickness(0, 0, 12, 0),
            };
            rejilla.Children.Add(avatar);

            var circulo = new Border
            {
                CornerRadius = new CornerRadius(23),
                Background = new ImmutableSolidColorBrush(0x338A8A8Au),
            };
            var iniciales = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));
            // The initials circle and the photo frame share one Panel cell with separate
            // visibility flags; when both show, the later-added photo draws on top.
            circulo.Bind(Visual.IsVisibleProperty, new Binding("SinFoto"));
            circulo.Child = iniciales;
            avatar.Children.Add(circulo);

            var marcoFoto = new Border
            {
                CornerRadius = new CornerRadius(23),
                ClipToBounds = true,
            };
            marcoFoto.Bind(Visual.IsVisibleProperty, new Binding("TieneFoto"));
            var foto = new Image
            {
                Stretch = Stretch.UniformToFill,
            };
            foto.Bind(Image.SourceProperty, new Binding("Foto"));
            marcoFoto.Child = foto;
            avatar.Children.Add(marcoFoto);

            var textos = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(textos, 1);
            rejilla.Children.Add(textos);

            var titulo = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            textos.Children.Add(titulo);

            var detalle = new TextBlock
            {
                FontSize = 12.5,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap,
            };
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            // Hiding through TieneDetalle takes the line out of layout, so the stack adds no
            // spacing for it.
            detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));
            textos.Children.Add(detalle);

            return boton;
        }
    }
}
