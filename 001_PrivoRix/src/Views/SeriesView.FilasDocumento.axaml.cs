/*
 * Builds the row visuals for the series lists in code instead of markup. Two data templates create
 * a fresh control tree per item and bind its text and colours to properties of that item's data
 * context. A series row is a flat button whose left column stacks the code, document and name,
 * while the right column shows the next value tinted by state. A detail row is a title over
 * wrapped text with a thin bottom rule.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Gescom.Services;
using Gescom.ViewModels;
using System.Timers;

namespace PrivoRix.Views
{
    public partial class SeriesView : UserControl
    {
        public SeriesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A virtualizing panel realizes only the rows in view, so long lists stay cheap.
        /// </summary>
        public static FuncTemplate<Panel?> PanelFilas { get; } = new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());

        /// <summary>
        /// The item argument is ignored; bindings resolve against the data context that the items
        /// control sets on each generated row.
        /// </summary>
        public static FuncDataTemplate<object> PlantillaSerie { get; } = new FuncDataTemplate<object>((item, scope) => CrearFilaSerie());

        public static FuncDataTemplate<object> PlantillaDetalle { get; } = new FuncDataTemplate<object>((item, scope) => CrearFilaDetalle());

        private static Control CrearFilaSerie()
        {
            var codigo = new Run { FontWeight = FontWeight.Bold };
            codigo.Bind(Run.TextProperty, new Binding("Codigo"));

            var documento = new Run();
            documento.Bind(Run.TextProperty, new Binding("Documento"));

            var cabecera = new TextBlock();
            cabecera.Inlines.Add(codigo);
            cabecera.Inlines.Add(new Run { Text = "  ·  " });
            cabecera.Inlines.Add(documento);

            var nombre = new TextBlock
            {
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nombre.Classes.Add("label");
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));

            var textos = new StackPanel { Spacing = 1 };
            textos.Children.Add(cabecera);
            textos.Children.Add(nombre);

            var siguiente = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            // Column 1 is the Auto column, so the value hugs the right edge and the star column
            // gives the texts the rest, which lets the name trim with an ellipsis.
            Grid.SetColumn(siguiente, 1);
            siguiente.Bind(TextBlock.TextProperty, new Binding("Siguiente"));
            siguiente.Bind(TextBlock.ForegroundProperty, new Binding("ColorEstado"));

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(textos);
            grid.Children.Add(siguiente);

            var boton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(6, 7),
                Content = grid
            };
            boton.Classes.Add("plano");
            boton.Classes.Add("se-fila");
            // A Binding with no path binds to the data context itself, so Tag carries the row's
            // whole item.
            boton.Bind(Control.TagProperty, new Binding());
            return boton;
        }

        private static Control CrearFilaDetalle()
        {
            var titulo = new TextBlock { FontWeight = FontWeight.SemiBold };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));

            var detalle = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            detalle.Classes.Add("label");
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));

            var textos = new StackPanel { Spacing = 1 };
            textos.Children.Add(titulo);
            textos.Children.Add(detalle);

            var borde = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(2, 5),
                Child = textos
            };
            // Looking the brush up as a resource observable lets it resolve once the border joins
            // the tree and follow later resource changes.
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));
            return borde;
        }
    }
}
