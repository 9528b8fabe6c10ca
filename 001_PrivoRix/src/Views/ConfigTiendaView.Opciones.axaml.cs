/*
 * Builds in code the card shown for each option item and the panel that arranges those cards, both
 * exposed as static templates for the view's markup to use. PlantillaOpcion calls CrearOpcion for
 * every item, which binds each part of the card to the item's own properties and routes clicks to
 * ElegirTemaCommand on the DataContext of the enclosing UserControl. CrearMuestra adds three
 * colour swatches per card. PanelOpciones supplies a WrapPanel, so the fixed-width cards flow into
 * rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ConfigTiendaView : UserControl
    {
        /// <summary>Plantilla de cada opción: tarjeta con muestras de color, nombre, insignias y descripción.</summary>
        public static readonly FuncDataTemplate<object> PlantillaOpcion =
            new FuncDataTemplate<object>((_, _) => CrearOpcion(), true);

        /// <summary>Panel de las opciones: se reparten en filas que saltan de línea.</summary>
        public static readonly FuncTemplate<Panel?> PanelOpciones =
            new FuncTemplate<Panel?>(() => new WrapPanel());

        public ConfigTiendaView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns a Button whose content is a three-row grid: swatches, then name with badges,
        /// then description.
        /// </summary>
        private static Control CrearOpcion()
        {
            var boton = new Button();
            boton.Classes.Add("opcion");
            // Toggles the "elegida" style class while the item's Elegida is true, so styles can
            // mark the chosen card without extra code.
            boton.BindClass("elegida", new Binding("Elegida"), null);
            // The button's own DataContext is the option item, so the command is looked up on the
            // DataContext of the nearest ancestor UserControl instead.
            boton.Bind(Button.CommandProperty, new Binding("DataContext.ElegirTemaCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A path-less Binding passes the item itself, so the command receives the option that
            // was clicked.
            boton.Bind(Button.CommandParameterProperty, new Binding());
            boton.Margin = new Thickness(0, 0, 10, 10);
            boton.Padding = new Thickness(10);
            // With padding 10 on each side, the content area is 214 − 20 = 194 wide, which leaves
            // room for the description's MaxWidth of 190.
            boton.Width = 214;

            var rejilla = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            boton.Content = rejilla;

            // Muestras de color
            var muestras = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            Grid.SetRow(muestras, 0);
            muestras.Children.Add(CrearMuestra("ColorFondo"));
            muestras.Children.Add(CrearMuestra("ColorPrimario"));
            muestras.Children.Add(CrearMuestra("ColorAcento"));
            rejilla.Children.Add(muestras);

            // Nombre e insignias
            var cabecera = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 6, 0, 0)
            };
            Grid.SetRow(cabecera, 1);

            // MaxWidth 120 with ellipsis keeps a long name from pushing both badges past the
            // card's fixed width.
            var nombre = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                MaxWidth = 120,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            cabecera.Children.Add(nombre);

            var insigniaPropio = new Border
            {
                Child = new TextBlock { Text = "Propio" }
            };
            insigniaPropio.Classes.Add("insignia");
            // Shown only while EsPropio is true.
            insigniaPropio.Bind(Visual.IsVisibleProperty, new Binding("EsPropio"));
            cabecera.Children.Add(insigniaPropio);

            var insigniaElegida = new Border
            {
                Child = new TextBlock { Text = "✓ Elegida" }
            };
            insigniaElegida.Classes.Add("insignia");
            insigniaElegida.Classes.Add("elegida");
            // Shares the Elegida binding with the button's class, so the badge and the highlight
            // switch together.
            insigniaElegida.Bind(Visual.IsVisibleProperty, new Binding("Elegida"));
            cabecera.Children.Add(insigniaElegida);

            rejilla.Children.Add(cabecera);

            // Descripción
            var descripcion = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 190,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 3, 0, 0)
            };
            Grid.SetRow(descripcion, 2);
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            rejilla.Children.Add(descripcion);

            return boton;
        }

        /// <summary>
        /// rutaColor is a property path on the option item, for example "ColorFondo", not a
        /// resource key.
        /// </summary>
        private static Border CrearMuestra(string rutaColor)
        {
            var muestra = new Border
            {
                Width = 32,
                Height = 18,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1)
            };
            // The swatch's fill comes from the item's property named by rutaColor.
            muestra.Bind(Border.BackgroundProperty, new Binding(rutaColor));
            // The border follows the BotonBorde resource as it resolves from the swatch's place in
            // the tree, so it updates whenever that resource changes.
            muestra.Bind(Border.BorderBrushProperty, muestra.GetResourceObservable("BotonBorde"));
            return muestra;
        }
    }
}
