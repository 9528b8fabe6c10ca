/*
 * Builds, in code, the button that shows each selectable option: an avatar next to a title and an
 * optional description. Its content, visibility and selected styling all come from bindings to the
 * item's properties. The view also creates its own view model as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
    /// <summary>
    /// The data context is assigned after InitializeComponent, so the view starts out bound to a
    /// new view model.
    /// </summary>
    public MiJornadaView() { InitializeComponent(); DataContext = new MiJornadaViewModel(); }

    /// <summary>
    /// Both template arguments are ignored and each call returns a new button. Item values reach
    /// its controls through the inherited DataContext rather than through the item argument.
    /// </summary>
    private static readonly FuncDataTemplate<object> OpcionTemplate = new((_, _) => CrearBotonOpcion());

    private static Button CrearBotonOpcion()
    {
        var boton = new Button();
        boton.Classes.Add("opcion");
        boton.Classes.Add("op-nada");
        // Only the elegida class follows the item's Elegida value; opcion and op-nada are always
        // present.
        boton.BindClass("elegida", new Binding("Elegida"), null);
        // A binding with no path puts the bound item itself into Tag.
        boton.Bind(Control.TagProperty, new Binding());

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        boton.Content = grid;

        // A corner radius of 23, half of the 46 side, makes both avatar layers circular.
        var avatar = new Panel
        {
            Width = 46,
            Height = 46,
            Margin = new Thickness(0, 0, 12, 0)
        };
        avatar.Bind(Visual.IsVisibleProperty, new Binding("MostrarAvatar"));
        grid.Children.Add(avatar);

        var circuloIniciales = new Border
        {
            CornerRadius = new CornerRadius(23),
            Background = new ImmutableSolidColorBrush(Color.FromArgb(0x33, 0x8A, 0x8A, 0x8A))
        };
        var iniciales = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));
        circuloIniciales.Child = iniciales;
        avatar.Children.Add(circuloIniciales);

        // Added after the initials circle, the photo layer is drawn over it when TieneFoto is
        // true, so the initials only show without a photo.
        var circuloFoto = new Border
        {
            CornerRadius = new CornerRadius(23),
            ClipToBounds = true
        };
        circuloFoto.Bind(Visual.IsVisibleProperty, new Binding("TieneFoto"));
        var foto = new Image { Stretch = Stretch.UniformToFill };
        foto.Bind(Image.SourceProperty, new Binding("Foto"));
        circuloFoto.Child = foto;
        avatar.Children.Add(circuloFoto);

        var textos = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        // If MostrarAvatar is false, the Auto column shrinks to zero and the text takes the full
        // width.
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

        var descripcion = new TextBlock
        {
            FontSize = 12.5,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap
        };
        descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        descripcion.Bind(Visual.IsVisibleProperty, new Binding("TieneDescripcion"));
        textos.Children.Add(descripcion);

        return boton;
    }
}
