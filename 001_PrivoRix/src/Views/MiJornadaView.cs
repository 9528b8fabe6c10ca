/*
 * Builds in code the item template for a list of option buttons. Each bound item becomes a button
 * with a round avatar beside its name and an optional detail line. The avatar shows initials in a
 * circle, optionally covered by a clipped photo. All bindings resolve against the item, which is
 * also stored in the button's Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
    /// <summary>
    /// The data and namescope arguments are ignored, so every item gets a fresh button from
    /// CrearBotonObraAvance and binds through its DataContext.
    /// </summary>
    private static readonly IDataTemplate PlantillaObraAvance =
        new FuncDataTemplate<object>((_, _) => CrearBotonObraAvance());

    /// <summary>
    /// Returns a new WrapPanel on each call, so option buttons flow onto further lines instead of
    /// stacking.
    /// </summary>
    private static readonly ITemplate<Panel?> PanelOpcionesObra =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static Control CrearBotonObraAvance()
    {
        var boton = new Button();
        boton.Classes.Add("opcion");
        boton.Classes.Add("op-obra-avance");
        // Adds or removes the "elegida" class as the item's Elegida value changes, so styles can
        // mark the chosen option.
        boton.BindClass("elegida", new Binding("Elegida"), null);
        // A binding with no path targets the item itself, so a click handler can read the pressed
        // item from Tag.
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

        // A radius of 23 is half of the 46-pixel avatar, which turns the border into a circle.
        var circulo = new Border
        {
            CornerRadius = new CornerRadius(23),
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x338A8A8A)),
            Child = iniciales
        };
        avatar.Children.Add(circulo);

        var foto = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        foto.Bind(Image.SourceProperty, new Binding("Foto"));

        // Added after the initials circle in the same Panel, so when TieneFoto is true the clipped
        // photo is drawn over the initials.
        var marcoFoto = new Border
        {
            CornerRadius = new CornerRadius(23),
            ClipToBounds = true,
            Child = foto
        };
        marcoFoto.Bind(Visual.IsVisibleProperty, new Binding("TieneFoto"));
        avatar.Children.Add(marcoFoto);

        var textos = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 1 is the star column, so the text takes the width left after the auto-sized
        // avatar.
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
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));
        textos.Children.Add(detalle);

        return boton;
    }
}
