/*
 * Builds, in code, one data-bound card that summarises a single user in an internal audit report.
 * The card is a bordered grid with a level pill in the top-right corner, laid over a body that
 * holds a header, a summary and a three-row statistics grid. Every text, brush and visibility is a
 * Binding path resolved against the card's DataContext, so nothing shows until a context with
 * those properties is set. Small static helpers create the cells, the labels and the bound values.
 * Colours come from resource keys rather than bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ReporteAuditoriaInternaView : UserControl
    {
        public ReporteAuditoriaInternaView()
        {
            // Loads the XAML part of the control, which includes any resources that FindResource
            // later looks up.
            InitializeComponent();
        }

        /// <summary>
        /// Creates a new, unshared control tree on each call, with every value left as a binding
        /// path. The caller must supply a DataContext exposing these properties, or the bindings
        /// stay empty.
        /// </summary>
        private Control CrearTarjetaUsuario()
        {
            var tarjeta = new Border
            {
                Width = 300,
                Margin = new Thickness(0, 0, 16, 16),
                Padding = new Thickness(16)
            };
            // Style classes such as card, pill, vstat, vlabel and vvalue change the look only
            // through matching style selectors.
            tarjeta.Classes.Add("card");
            tarjeta.Bind(Border.BorderBrushProperty, new Binding("ColorBorde"));
            tarjeta.Bind(Border.BorderThicknessProperty, new Binding("GrosorBorde"));

            // No row or column definitions are set, so both children share one cell and the pill
            // overlays the body's top-right corner.
            var contenido = new Grid();
            tarjeta.Child = contenido;

            var etiquetaNivel = new Border
            {
                CornerRadius = new CornerRadius(6),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            etiquetaNivel.Classes.Add("pill");
            etiquetaNivel.Bind(Border.BackgroundProperty, new Binding("ColorNivel"));
            var textoNivel = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 10,
                FontWeight = FontWeight.Bold
            };
            textoNivel.Bind(TextBlock.TextProperty, new Binding("NivelTexto"));
            etiquetaNivel.Child = textoNivel;
            contenido.Children.Add(etiquetaNivel);

            var cuerpo = new StackPanel();
            contenido.Children.Add(cuerpo);

            var cabecera = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 0, 60, 4)
            };
            cuerpo.Children.Add(cabecera);

            // FindResource searches up from this view. The as-cast leaves Data null if the key is
            // missing or is not a Geometry.
            var icono = new PathIcon
            {
                Data = this.FindResource("IconUsuarios") as Geometry,
                Width = 14,
                Height = 14
            };
            cabecera.Children.Add(icono);

            var nombre = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nombre.Bind(TextBlock.TextProperty, new Binding("Usuario"));
            cabecera.Children.Add(nombre);

            var resumen = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.65,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            };
            resumen.Bind(TextBlock.TextProperty, new Binding("Resumen"));
            cuerpo.Children.Add(resumen);

            // Row 0 holds sales and amount, row 1 holds the indicator and the suspicious count,
            // and row 2 holds the cart cell across both columns.
            var cuadricula = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                Margin = new Thickness(0, 0, -8, -8)
            };
            cuerpo.Children.Add(cuadricula);

            // Ventas
            var celdaVentas = CrearCelda("FondoVentas", 0, 0);
            var panelVentas = new StackPanel();
            celdaVentas.Child = panelVentas;
            panelVentas.Children.Add(CrearEtiqueta("VENTAS"));
            var valorVentas = CrearValor("VentasTexto");
            AplicarColor(valorVentas, "TextoExito");
            panelVentas.Children.Add(valorVentas);
            cuadricula.Children.Add(celdaVentas);

            // Importe vendido
            var celdaVendido = CrearCelda("FondoNeutro", 0, 1);
            var panelVendido = new StackPanel();
            celdaVendido.Child = panelVendido;
            panelVendido.Children.Add(CrearEtiqueta("VENDIDO"));
            var valorVendido = CrearValor("VendidoTexto");
            // A local value set after creation outranks any FontSize that a style setter gives the
            // vvalue class.
            valorVendido.FontSize = 14;
            panelVendido.Children.Add(valorVendido);
            cuadricula.Children.Add(celdaVendido);

            // Indicador con nivel
            var celdaIndicador = CrearCelda("FondoIndicador", 1, 0);
            var panelIndicador = new StackPanel();
            celdaIndicador.Child = panelIndicador;
            // Unlike the other cells, this label's text is bound, so the view model decides its
            // caption.
            var etiquetaIndicador = new TextBlock();
            etiquetaIndicador.Classes.Add("vlabel");
            etiquetaIndicador.Bind(TextBlock.TextProperty, new Binding("EtiquetaIndicador"));
            panelIndicador.Children.Add(etiquetaIndicador);
            panelIndicador.Children.Add(CrearValoresPorNivel("IndicadorTexto",
                "IndicadorBajo", "TextoExito",
                "IndicadorMedio", "TextoAdvertencia",
                "IndicadorAlto", "TextoPeligro"));
            cuadricula.Children.Add(celdaIndicador);

            // Operaciones sospechosas
            var celdaSospechosos = CrearCelda("FondoSospechosos", 1, 1);
            var panelSospechosos = new StackPanel();
            celdaSospechosos.Child = panelSospechosos;
            panelSospechosos.Children.Add(CrearEtiqueta("SOSPECHOSOS"));
            panelSospechosos.Children.Add(CrearValoresPorNivel("SospechososTexto",
                "SospechososBajo", "TextoExito",
                "SospechososMedio", "TextoAdvertencia",
                "SospechososAlto", "TextoPeligro"));
            cuadricula.Children.Add(celdaSospechosos);

            // Carrito vaciado / líneas eliminadas
            var celdaCarrito = CrearCelda("FondoNeutro", 2, 0);
            // Without the span, the cart cell would fill only column 0 of row 2.
            Grid.SetColumnSpan(celdaCarrito, 2);
            var panelCarrito = new StackPanel();
            celdaCarrito.Child = panelCarrito;
            panelCarrito.Children.Add(CrearEtiqueta("CARRITO VACIADO / LÍNEAS ELIMINADAS"));
            var valorCarrito = CrearValor("CarritoTexto");
            valorCarrito.FontSize = 14;
            panelCarrito.Children.Add(valorCarrito);
            cuadricula.Children.Add(celdaCarrito);

            return tarjeta;
        }

        /// <summary>
        /// Places the cell in the grid through attached properties and binds its background to a
        /// view-model brush path.
        /// </summary>
        private static Border CrearCelda(string rutaFondo, int fila, int columna)
        {
            var celda = new Border();
            Grid.SetRow(celda, fila);
            Grid.SetColumn(celda, columna);
            celda.Classes.Add("vstat");
            celda.Bind(Border.BackgroundProperty, new Binding(rutaFondo));
            return celda;
        }

        private static TextBlock CrearEtiqueta(string texto)
        {
            var etiqueta = new TextBlock { Text = texto };
            etiqueta.Classes.Add("vlabel");
            return etiqueta;
        }

        private static TextBlock CrearValor(string rutaTexto)
        {
            var valor = new TextBlock();
            valor.Classes.Add("vvalue");
            valor.Bind(TextBlock.TextProperty, new Binding(rutaTexto));
            return valor;
        }

        private static void AplicarColor(TextBlock texto, string recurso)
        {
            // The resource observable resolves the key through the text block's lookup chain and
            // pushes a new brush whenever that resource changes, for example on a theme switch.
            texto.Bind(TextBlock.ForegroundProperty, texto.GetResourceObservable(recurso));
        }

        /// <summary>
        /// Shows one value in three colours by stacking three copies in a Panel, which overlaps its
        /// children. Each copy's IsVisible is bound to its own level flag. For example, with
        /// IndicadorMedio true and the other two flags false, only the copy coloured with
        /// TextoAdvertencia appears. If no flag is true, the cell shows no value. If several are
        /// true, the copies draw on top of each other.
        /// </summary>
        private static Panel CrearValoresPorNivel(string rutaTexto,
            string rutaBajo, string recursoBajo,
            string rutaMedio, string recursoMedio,
            string rutaAlto, string recursoAlto)
        {
            var panel = new Panel();
            panel.Children.Add(CrearValorVisible(rutaTexto, rutaBajo, recursoBajo));
            panel.Children.Add(CrearValorVisible(rutaTexto, rutaMedio, recursoMedio));
            panel.Children.Add(CrearValorVisible(rutaTexto, rutaAlto, recursoAlto));
            return panel;
        }

        private static TextBlock CrearValorVisible(string rutaTexto, string rutaVisible, string recurso)
        {
            var valor = CrearValor(rutaTexto);
            // The visibility path should lead to a boolean property, because IsVisible accepts
            // only bool.
            valor.Bind(Visual.IsVisibleProperty, new Binding(rutaVisible));
            AplicarColor(valor, recurso);
            return valor;
        }
    }
}
