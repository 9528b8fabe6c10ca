/*
 * Builds the tower option list in code, as an item template and an items panel. Each option
 * becomes a chip button whose "elegida" class follows the item's Elegida value. A 46-pixel round
 * icon shows initials, covered by an optional clipped image, and sits beside a column with a name
 * and an optional detail line. Options flow in a wrap panel.
 */
#nullable disable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
    public MiJornadaView()
    {
        this.InitializeComponent();
        AvaloniaXamlLoader.Load(this);
    }

    private static readonly FuncDataTemplate<object> PlantillaOpcionTorre = new FuncDataTemplate<object>((opcion, ambito) =>
    {
        var boton = new Button();
        boton.Classes.Add("opcion");
        boton.Classes.Add("chip");
        boton.Classes.Add("op-torre");
        boton.BindClass("elegida", new Binding("Elegida"), null);
        // An empty binding path binds Tag to the option item itself, so whoever holds the button
        // can reach its item.
        boton.Bind(Control.TagProperty, new Binding());

        var rejilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        boton.Content = rejilla;

        // The icon sits in the Auto column and takes its fixed 46-pixel width; the right margin of
        // 12 keeps it apart from the text.
        var icono = new Panel
        {
            Width = 46,
            Height = 46,
            Margin = new Thickness(0, 0, 12, 0)
        };
        icono.Bind(Visual.IsVisibleProperty, new Binding("MostrarIcono"));
        rejilla.Children.Add(icono);

        // A corner radius of 23 is half of 46, so the border is drawn as a full circle.
        var fondoIniciales = new Border
        {
            CornerRadius = new CornerRadius(23),
            Background = new SolidColorBrush(Color.FromUInt32(0x338A8A8A))
        };
        icono.Children.Add(fondoIniciales);

        var iniciales = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));
        fondoIniciales.Child = iniciales;

        // Added after the initials, so when TieneImagen is true the image is drawn over them.
        var marcoImagen = new Border
        {
            CornerRadius = new CornerRadius(23),
            ClipToBounds = true
        };
        marcoImagen.Bind(Visual.IsVisibleProperty, new Binding("TieneImagen"));
        icono.Children.Add(marcoImagen);

        var imagen = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        imagen.Bind(Image.SourceProperty, new Binding("Imagen"));
        marcoImagen.Child = imagen;

        var textos = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 1 is the star column, so the texts take all width left after the icon.
        Grid.SetColumn(textos, 1);
        rejilla.Children.Add(textos);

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
    });

    /// <summary>
    /// A wrap panel moves chips to a new row when the current one runs out of width.
    /// </summary>
    private static readonly FuncTemplate<Panel> PanelOpcionesTorre = new FuncTemplate<Panel>(() => new WrapPanel());
}
