/*
 * Builds in code the control tree for each line of the sales ticket, with an ItemVentaVM as the
 * data context. PlantillaLinea wraps CrearLinea in a FuncDataTemplate, so each item gets its own
 * new tree. Values of the line itself (image, description, price text, quantity, weight) bind to
 * the item with plain paths. Edit switches and commands come through DelListado from the
 * DataContext of the nearest ItemsControl ancestor, and each command receives the line as its
 * parameter. Theme colours come through Recurso as resource observables, so they follow resource
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class VentasView : UserControl
    {
        public VentasView()
        {
            // InitializeComponent loads the markup half of this partial class; the ticket line
            // template is built entirely in code below.
            InitializeComponent();
        }

        // Plantilla de cada línea del ticket lateral: imagen, descripción, precio, cantidad o peso y acciones.
        public IDataTemplate PlantillaLinea => new FuncDataTemplate<ItemVentaVM>((_, _) => CrearLinea());

        /// <summary>
        /// Returns a bordered three-column grid: a 40 px image, a flexible data column and an
        /// auto-sized actions column. The template host supplies the ItemVentaVM as inherited
        /// DataContext, so the paths without a prefix resolve against that line.
        /// </summary>
        private Control CrearLinea()
        {
            var imagen = new Image { Stretch = Stretch.Uniform };
            imagen.Bind(Image.SourceProperty, new Binding("Imagen"));
            // Only the image hides when TieneImagen is false; its 40x40 frame and background stay,
            // so every row keeps the same column layout.
            imagen.Bind(Visual.IsVisibleProperty, new Binding("TieneImagen"));

            var marcoImagen = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center,
                Child = imagen
            };
            Grid.SetColumn(marcoImagen, 0);
            // The frame background comes from the "VvImgFondo" resource rather than a fixed brush.
            Recurso(marcoImagen, Border.BackgroundProperty, "VvImgFondo");

            var descripcion = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            descripcion.Bind(ToolTip.TipProperty, new Binding("Descripcion"));

            // Precio editable en la propia línea cuando la venta lo permite.
            var precioEdicion = new TextBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 110
            };
            precioEdicion.Classes.Add("vv-precio");
            precioEdicion.Bind(TextBox.TextProperty, new Binding("PrecioEdicion"));
            // This editor and the price text block below have opposite visibility bindings to the
            // same listing flag, so exactly one of the two shows at a time.
            precioEdicion.Bind(Visual.IsVisibleProperty, DelListado("EditarPrecioEnLinea"));
            // DelListado("PrecioBloqueado", true) builds the path "!DataContext.PrecioBloqueado"
            // against the ancestor ItemsControl. The editor is therefore enabled only while the
            // listing's PrecioBloqueado is false.
            precioEdicion.Bind(InputElement.IsEnabledProperty, DelListado("PrecioBloqueado", true));
            // The handlers attach to each new editor the template creates, so every line gets its
            // own focus handling.
            precioEdicion.GotFocus += PrecioLineaFoco;
            precioEdicion.LostFocus += PrecioLineaSale;
            ToolTip.SetTip(precioEdicion, "Precio unitario con IVA: escribe para cambiarlo");

            var precio = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold
            };
            precio.Bind(TextBlock.TextProperty, new Binding("PrecioTexto"));
            Recurso(precio, TextBlock.ForegroundProperty, "VvPrecio");
            // Negated form of the binding on the editor above: the read-only price shows when
            // in-line editing is off.
            precio.Bind(Visual.IsVisibleProperty, DelListado("EditarPrecioEnLinea", true));

            // The minus button uses the command name "MenosCpcFilaCommand" exactly as written; it
            // is resolved on the listing's DataContext, not on the line.
            var menos = BotonCantidad("−", "Restar", "MenosCpcFilaCommand");
            var cantidad = new TextBox
            {
                Width = 52,
                Height = 28,
                MinHeight = 28,
                Padding = new Thickness(2, 0),
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                CornerRadius = new CornerRadius(6),
                TextAlignment = TextAlignment.Center
            };
            // With LostFocus as trigger, the typed text passes through Converters.Cantidad and
            // reaches the item only when the box loses focus. Partial input such as a lone digit
            // is not pushed on every keystroke.
            cantidad.Bind(TextBox.TextProperty, new Binding("Cantidad")
            {
                Converter = Converters.Cantidad,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
            });
            var mas = BotonCantidad("+", "Sumar", "MasCantidadCommand");

            var cantidadVariable = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(0, 2, 0, 0),
                Children = { menos, cantidad, mas }
            };
            // "!EsPesable" makes these controls and the fixed-weight panel further down mutually
            // exclusive for each line.
            cantidadVariable.Bind(Visual.IsVisibleProperty, new Binding("!EsPesable"));

            // Producto pesable: la cantidad viene de la balanza y no se toca.
            var peso = new Run();
            // The bound run is followed by a literal " kg" run, so a PesoTexto of "0,750" renders
            // as "0,750 kg".
            peso.Bind(Run.TextProperty, new Binding("PesoTexto"));
            var textoPeso = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                Inlines = new InlineCollection { peso, new Run(" kg") }
            };

            var marcoPeso = new Border
            {
                Height = 28,
                Padding = new Thickness(10, 0),
                CornerRadius = new CornerRadius(6),
                Child = textoPeso
            };
            Recurso(marcoPeso, Border.BackgroundProperty, "SuperficieSuave");

            // The badge uses fixed brushes instead of Recurso, so its colours do not change with
            // theme resources.
            var etiquetaBalanza = new Border
            {
                Height = 18,
                Padding = new Thickness(6, 0),
                CornerRadius = new CornerRadius(4),
                Background = new ImmutableSolidColorBrush(0xFFF59E0B),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "BAL",
                    FontSize = 9,
                    FontWeight = FontWeight.ExtraBold,
                    Foreground = new ImmutableSolidColorBrush(0xFF1F2937),
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            var cantidadFija = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 2, 0, 0),
                Children = { marcoPeso, etiquetaBalanza }
            };
            cantidadFija.Bind(Visual.IsVisibleProperty, new Binding("EsPesable"));
            // The tooltip applies to the whole weight panel, covering both the weight value and
            // the badge.
            ToolTip.SetTip(cantidadFija, "Cantidad fija (producto pesable)");

            // Top to bottom: the description, then either the price editor or the price text, then
            // either the quantity buttons or the fixed weight.
            var datos = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { descripcion, precioEdicion, precio, cantidadVariable, cantidadFija }
            };
            Grid.SetColumn(datos, 1);

            var ayuda = new TextBlock
            {
                Text = "?",
                FontSize = 17,
                FontWeight = FontWeight.ExtraBold
            };
            Recurso(ayuda, TextBlock.ForegroundProperty, "VvAyuda");
            var verDescripcion = new Button
            {
                Width = 32,
                Height = 30,
                MinHeight = 30,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(6),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = ayuda
            };
            ToolTip.SetTip(verDescripcion, "Ver descripción del producto");
            // The command is looked up on the listing's view model. The empty Binding on the next
            // line passes the line's own ItemVentaVM as the parameter, which tells the command
            // which product to describe.
            verDescripcion.Bind(Button.CommandProperty, DelListado("VerDescripcionCommand"));
            verDescripcion.Bind(Button.CommandParameterProperty, new Binding());

            var aspa = new TextBlock
            {
                Text = "×",
                FontSize = 26,
                FontWeight = FontWeight.Black,
                Margin = new Thickness(0, -4, 0, 0)
            };
            Recurso(aspa, TextBlock.ForegroundProperty, "VvOferta");
            var quitar = new Button { Content = aspa };
            quitar.Classes.Add("vv-x");
            ToolTip.SetTip(quitar, "Quitar");
            // Like the description button, removal is a listing command that receives the line
            // item as its parameter.
            quitar.Bind(Button.CommandProperty, DelListado("QuitarLineaCommand"));
            quitar.Bind(Button.CommandParameterProperty, new Binding());

            var acciones = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { verDescripcion, quitar }
            };
            Grid.SetColumn(acciones, 2);

            // A bottom-only 1 px border separates consecutive ticket lines; its brush is bound by
            // Recurso just below.
            var linea = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 10),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("40,*,Auto"),
                    ColumnSpacing = 8,
                    Children = { marcoImagen, datos, acciones }
                }
            };
            Recurso(linea, Border.BorderBrushProperty, "LineaSuave");
            return linea;
        }

        /// <summary>
        /// Shared setup for the plus and minus buttons. It applies the "vv-qty" style class and
        /// binds the named listing command, and the empty Binding passes the current line item as
        /// the command parameter.
        /// </summary>
        private static Button BotonCantidad(string contenido, string ayuda, string comando)
        {
            var boton = new Button { Content = contenido };
            boton.Classes.Add("vv-qty");
            ToolTip.SetTip(boton, ayuda);
            boton.Bind(Button.CommandProperty, DelListado(comando));
            boton.Bind(Button.CommandParameterProperty, new Binding());
            return boton;
        }

        // Enlace a una propiedad del modelo de la vista de ventas, tomado del listado que contiene la línea.
        private static Binding DelListado(string propiedad, bool negar = false) =>
            new Binding((negar ? "!" : "") + "DataContext." + propiedad)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };

        /// <summary>
        /// Binds the property to the control's resource observable for the given key, so the value
        /// is re-applied when the resource resolved from that control changes.
        /// </summary>
        private static void Recurso(Control control, AvaloniaProperty propiedad, string clave) =>
            control.Bind(propiedad, control.GetResourceObservable(clave));
    }
}
