/*
 * Builds the button shown for each worker option and the panel that lays those buttons out. The
 * template ignores its arguments and calls CrearOpcionTrabajador, so each button gets its data
 * only through bindings on the item's properties. The panel template arranges the buttons in two
 * columns. InitializeComponent loads the class's XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.Views
{
    public partial class MiJornadaView : UserControl
    {
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

        /// <summary>
        /// The item and namescope arguments are discarded. Every binding inside resolves against
        /// the DataContext the presenter assigns.
        /// </summary>
        private static readonly FuncDataTemplate<object> PlantillaTrabajador =
            new FuncDataTemplate<object>((_, _) => CrearOpcionTrabajador());

        /// <summary>
        /// Each call returns a new two-column UniformGrid, so options fill left to right and five
        /// options take three rows.
        /// </summary>
        private static readonly FuncTemplate<Panel> PanelOpcionesTrabajador =
            new FuncTemplate<Panel>(() => new UniformGrid { Columns = 2 });

        private static Control CrearOpcionTrabajador()
        {
            var boton = new Button();
            boton.Classes.Add("opcion");
            boton.Classes.Add("op-trabajador");
            // Adds the "elegida" class while Elegido is true, which lets styles mark the chosen
            // option.
            boton.BindClass("elegida", new Binding("Elegido"), null);
            // A binding with no path puts the whole item into Tag, so code holding the button can
            // recover its worker.
            boton.Bind(Control.TagProperty, new Binding());

            var rejilla = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            boton.Content = rejilla;

            var avatar = new Panel
            {
                Width = 46,
                Height = 46,
                Margin = new Thickness(0, 0, 12, 0)
            };
            avatar.Bind(Visual.IsVisibleProperty, new Binding("MostrarAvatar"));
            rejilla.Children.Add(avatar);

            var iniciales = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));
            // The initials circle is added before the photo frame, so the photo draws on top and
            // covers it when TieneFoto is true.
            avatar.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(23),
                Background = new ImmutableSolidColorBrush(0x338A8A8A),
                Child = iniciales
            });

            var foto = new Image { Stretch = Stretch.UniformToFill };
            foto.Bind(Image.SourceProperty, new Binding("Foto"));
            // With a 23 radius on the 46-wide avatar, clipping trims the filled image to a circle.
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
            Grid.SetColumn(textos, 1);
            rejilla.Children.Add(textos);

            var nombre = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            textos.Children.Add(nombre);

            var detalle = new TextBlock
            {
                FontSize = 12.5,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap
            };
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            // When TieneDetalle is false the second line is hidden and only the name remains.
            detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));
            textos.Children.Add(detalle);

            return boton;
        }
    }
}
