/*
 * Builds in code the control for one status column on the board: a colour strip, a header row, an
 * empty-state message, the list of cards and a trailing "rest" text, stacked vertically. Each
 * element binds by path to the column's data context (Titulo, Cantidad, Estilo.*, Colores,
 * Tarjetas, EstaVacia, TextoResto, HayResto), so nothing shows until a DataContext is set. Colour
 * swatches and cards are built for each item by CrearMuestraColor and CrearTarjeta.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    // Vista de inicio: tablero por estados. Cada columna muestra su color (editable), su título,
    // un contador y sus tarjetas.
    public partial class InicioView : UserControl
    {

        // Columna del tablero (plantilla de cada estado).
        private static Control CrearColumnaKanban()
        {
            // The right margin of 10 keeps this column apart from whatever is laid out after it.
            var columna = new StackPanel { Spacing = 7, Margin = new Thickness(0, 0, 10, 0) };

            var franja = new Border { Height = 4, CornerRadius = new CornerRadius(2) };
            // The strip takes its brush from Estilo.Color, so it repaints when the state's style
            // changes.
            franja.Bind(Border.BackgroundProperty, new Binding("Estilo.Color"));
            columna.Children.Add(franja);

            // Auto,*,Auto makes the colour button and the badge fit their content while the title
            // takes the remaining width.
            var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

            // Selector de color del estado
            var panelColor = new StackPanel { Spacing = 8, Width = 180 };
            var etiquetaColor = new TextBlock();
            etiquetaColor.Classes.Add("label");
            // StringFormat wraps the title, so a Titulo of "Hecho" reads Color de «Hecho».
            etiquetaColor.Bind(TextBlock.TextProperty, new Binding("Titulo") { StringFormat = "Color de «{0}»" });
            panelColor.Children.Add(etiquetaColor);

            // The panel factory and item template run for each ColorWidget in the bound Colores
            // list, giving one swatch per available colour.
            var colores = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(CrearPanelColores),
                ItemTemplate = new FuncDataTemplate<ColorWidget>((_, _) => CrearMuestraColor()),
            };
            colores.Bind(ItemsControl.ItemsSourceProperty, new Binding("Colores"));
            panelColor.Children.Add(colores);

            var muestra = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
            };
            muestra.Bind(Border.BackgroundProperty, new Binding("Estilo.Color"));
            // The border brush comes from the LineaSuave resource as an observable, so it follows
            // resource changes such as a theme switch.
            muestra.Bind(Border.BorderBrushProperty, muestra.GetResourceObservable("LineaSuave"));

            // The flyout holds the panelColor built above and opens below the button,
            // left-aligned; the button's face is the circular swatch of the current colour.
            var botonColor = new Button
            {
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(11),
                Margin = new Thickness(0, 0, 7, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, Content = panelColor },
                Content = muestra,
            };
            ToolTip.SetTip(botonColor, "Cambiar el color de este estado");
            // With no Grid.SetColumn call, the button stays in column 0.
            cabecera.Children.Add(botonColor);

            // Título del estado
            var titulo = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(titulo, 1);
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            cabecera.Children.Add(titulo);

            // Contador
            var contador = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold };
            // Cantidad is shown as text inside a pill whose fill and border come from Estilo.Fondo
            // and Estilo.Borde.
            contador.Bind(TextBlock.TextProperty, new Binding("Cantidad"));
            var insignia = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 1, 7, 1),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                Child = contador,
            };
            Grid.SetColumn(insignia, 2);
            insignia.Bind(Border.BackgroundProperty, new Binding("Estilo.Fondo"));
            insignia.Bind(Border.BorderBrushProperty, new Binding("Estilo.Borde"));
            cabecera.Children.Add(insignia);

            columna.Children.Add(cabecera);

            var vacia = new TextBlock { FontSize = 11, Text = "Nada aquí.", Opacity = 0.6 };
            vacia.Classes.Add("label");
            // "Nada aquí." is visible only while EstaVacia is true.
            vacia.Bind(Visual.IsVisibleProperty, new Binding("EstaVacia"));
            columna.Children.Add(vacia);

            var tarjetas = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<TarjetaKanban>((_, _) => CrearTarjeta()),
            };
            // Each item in Tarjetas is rendered by CrearTarjeta.
            tarjetas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tarjetas"));
            columna.Children.Add(tarjetas);

            var resto = new TextBlock { FontSize = 11 };
            resto.Bind(TextBlock.TextProperty, new Binding("TextoResto"));
            // The rest line shows TextoResto only while HayResto is true.
            resto.Bind(Visual.IsVisibleProperty, new Binding("HayResto"));
            resto.Classes.Add("label");
            columna.Children.Add(resto);

            return columna;
        }
    }
}
