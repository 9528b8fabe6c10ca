/*
 * Builds in code the button for one selectable option, with every piece bound by name to
 * properties of the item in its data context. A circular avatar sits in an auto-sized left column
 * and shows either the item's initials or its photo. A title and an optional subtitle fill the
 * remaining width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.Views
{
    public partial class MiJornadaView
    {
        /// <summary>
        /// Each call returns a new button tree; the item it shows comes only from the data context
        /// the host assigns.
        /// </summary>
        private static Control CrearOpcionObraGasto()
        {
            var boton = new Button();
            boton.Classes.Add("opcion");
            boton.Classes.Add("op-obra-gasto");
            // Toggles the "elegida" style class from the item's Elegida value, so styles can mark
            // the chosen option.
            boton.BindClass("elegida", new Binding("Elegida"), null!);
            // An empty Binding puts the whole data context item in Tag, so code handling the
            // button can tell which item it stands for.
            boton.Bind(Control.TagProperty, new Binding());

            var rejilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            boton.Content = rejilla;

            // With 46 by 46 and a corner radius of 23 (half of 46), both borders inside draw as
            // full circles.
            var avatar = new Panel
            {
                Width = 46D,
                Height = 46D,
                Margin = new Thickness(0D, 0D, 12D, 0D)
            };
            avatar.Bind(Visual.IsVisibleProperty, new Binding("MostrarAvatar"));
            rejilla.Children.Add(avatar);

            var fondoIniciales = new Border
            {
                CornerRadius = new CornerRadius(23D),
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x338A8A8Au))
            };
            avatar.Children.Add(fondoIniciales);

            var iniciales = new TextBlock
            {
                FontSize = 15D,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));
            fondoIniciales.Child = iniciales;

            // ClipToBounds cuts the UniformToFill image to the rounded corners; otherwise the
            // square photo would overflow the circle.
            var marcoFoto = new Border
            {
                CornerRadius = new CornerRadius(23D),
                ClipToBounds = true
            };
            marcoFoto.Bind(Visual.IsVisibleProperty, new Binding("TieneFoto"));
            // The photo frame is added after the initials, so it draws on top of them while
            // TieneFoto is true.
            avatar.Children.Add(marcoFoto);

            var foto = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            foto.Bind(Image.SourceProperty, new Binding("Foto"));
            marcoFoto.Child = foto;

            var textos = new StackPanel
            {
                Spacing = 2D,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is the star column, so the texts take whatever width the avatar leaves and
            // wrap within it.
            Grid.SetColumn(textos, 1);
            rejilla.Children.Add(textos);

            var titulo = new TextBlock
            {
                FontSize = 16D,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            textos.Children.Add(titulo);

            var subtitulo = new TextBlock
            {
                FontSize = 12.5D,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap
            };
            subtitulo.Bind(TextBlock.TextProperty, new Binding("Subtitulo"));
            subtitulo.Bind(Visual.IsVisibleProperty, new Binding("TieneSubtitulo"));
            textos.Children.Add(subtitulo);

            return boton;
        }
    }
}
