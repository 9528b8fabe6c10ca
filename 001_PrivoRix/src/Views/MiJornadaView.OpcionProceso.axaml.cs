/*
 * Builds a process-option button in code whose look comes entirely from bindings to its data
 * context. A round badge on the left shows initials, or a photo laid over them, and a title with
 * an optional detail sits on the right. The bindings resolve only once the returned button
 * receives a data context.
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
    // Botón de opción de proceso: insignia redonda (iniciales o foto) + título y detalle.
    private static Button CrearOpcionProceso()
    {
        var boton = new Button();
        boton.Classes.Add("opcion");
        boton.Classes.Add("op-proc");
        boton.BindClass("elegida", new Binding("Elegida"), null);
        // A binding with no path takes the data context itself, so Tag holds the bound item.
        boton.Bind(Control.TagProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        boton.Content = grid;

        // The badge is 46 by 46, so a corner radius of 23 (half of 46) turns each border into a
        // circle.
        var insignia = new Panel
        {
            Width = 46,
            Height = 46,
            Margin = new Thickness(0, 0, 12, 0)
        };
        insignia.Bind(Visual.IsVisibleProperty, new Binding("MostrarInsignia"));
        grid.Children.Add(insignia);

        var fondoIniciales = new Border
        {
            CornerRadius = new CornerRadius(23),
            Background = new ImmutableSolidColorBrush(0x338A8A8Au)
        };
        insignia.Children.Add(fondoIniciales);

        var iniciales = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));
        fondoIniciales.Child = iniciales;

        // The photo frame is added after the initials in the same panel, so it draws on top of
        // them when TieneFoto is true.
        var marcoFoto = new Border
        {
            CornerRadius = new CornerRadius(23),
            ClipToBounds = true
        };
        marcoFoto.Bind(Visual.IsVisibleProperty, new Binding("TieneFoto"));
        insignia.Children.Add(marcoFoto);

        var foto = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        foto.Bind(Image.SourceProperty, new Binding("Foto"));
        marcoFoto.Child = foto;

        var textos = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The texts go in the star column, which takes the width left after the badge, so wrapping
        // has a bounded width.
        Grid.SetColumn(textos, 1);
        grid.Children.Add(textos);

        var titulo = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        textos.Children.Add(titulo);

        var detalle = new TextBlock
        {
            FontSize = 12.5,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        // The detail line collapses when TieneDescripcion is false, leaving only the title.
        detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDescripcion"));
        textos.Children.Add(detalle);

        return boton;
    }
}
