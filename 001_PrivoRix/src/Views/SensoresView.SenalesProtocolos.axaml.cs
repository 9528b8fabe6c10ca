/*
 * Builds, in code, the item panels and card templates for two lists in the sensors view: signals
 * and protocols. Both lists lay out their items in a two-column uniform grid. Each item becomes a
 * flat button wrapping a bordered card with a tinted icon square, a bold name and a wrapped
 * description, all filled by bindings against the item. The card border follows the item's Elegido
 * value through Converters.BordeElegido, and the two card builders differ only in sizes, colors
 * and one style class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class SensoresView : UserControl
    {
        private static Panel CrearPanelDosColumnas()
        {
            var panel = new UniformGrid();
            // Columns is set at template priority rather than as a local value, so a local value
            // set on the panel later still overrides it.
            panel.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Each call returns a new template, and every build runs CrearPanelDosColumnas again, so
        /// each list gets its own grid instance even though both share the layout.
        /// </summary>
        private static ITemplate<Panel?> PanelSenales() => new FuncTemplate<Panel?>(CrearPanelDosColumnas);

        private static ITemplate<Panel?> PanelProtocolos() => new FuncTemplate<Panel?>(CrearPanelDosColumnas);

        /// <summary>
        /// Both lambda parameters are ignored: the card is built blank and every value arrives
        /// through bindings resolved against the DataContext that the items presenter assigns to
        /// the generated control.
        /// </summary>
        private static IDataTemplate PlantillaSenal() => new FuncDataTemplate<object>((_, _) => CrearTarjetaSenal());

        private static IDataTemplate PlantillaProtocolo() => new FuncDataTemplate<object>((_, _) => CrearTarjetaProtocolo());

        private static Control CrearTarjetaSenal()
        {
            var boton = new Button();
            boton.Classes.Add("plano");
            boton.Classes.Add("opcion");
            boton.Classes.Add("se-senal");
            // A Binding with no path binds Tag to the DataContext itself, so the button carries a
            // reference to the whole signal item.
            boton.Bind(Control.TagProperty, new Binding());
            // Only the right and bottom edges get a margin, which leaves a 10-unit gap between
            // neighbouring grid cells.
            boton.Margin = new Thickness(0, 0, 10, 10);

            var tarjeta = new Border
            {
                Padding = new Thickness(14, 12, 14, 12),
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(2)
            };
            tarjeta.Classes.Add("card");
            tarjeta.Bind(Border.BorderBrushProperty, new Binding("Elegido") { Converter = Converters.BordeElegido });
            boton.Content = tarjeta;

            // The icon column sizes to its 44-unit square, and the text column takes the remaining
            // card width.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            tarjeta.Child = grid;

            var fondoIcono = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(12),
                Background = new ImmutableSolidColorBrush(0x228E44AD)
            };
            var icono = new PathIcon
            {
                Width = 20,
                Height = 20,
                Foreground = new ImmutableSolidColorBrush(0xFF8E44AD)
            };
            icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
            fondoIcono.Child = icono;
            grid.Children.Add(fondoIcono);

            var textos = new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is the star column, so long descriptions wrap inside the card instead of
            // widening it.
            Grid.SetColumn(textos, 1);
            grid.Children.Add(textos);

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 15
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            textos.Children.Add(titulo);

            var descripcion = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            descripcion.Classes.Add("label");
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            textos.Children.Add(descripcion);

            return boton;
        }

        /// <summary>
        /// Mirrors CrearTarjetaSenal with a smaller padding, icon and fonts, a different tint and
        /// the se-protocolo class; unlike the signal card, its title also wraps.
        /// </summary>
        private static Control CrearTarjetaProtocolo()
        {
            var boton = new Button();
            boton.Classes.Add("plano");
            boton.Classes.Add("opcion");
            boton.Classes.Add("se-protocolo");
            // As with the signal card, Tag holds the protocol item itself.
            boton.Bind(Control.TagProperty, new Binding());
            boton.Margin = new Thickness(0, 0, 10, 10);

            var tarjeta = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(2)
            };
            tarjeta.Classes.Add("card");
            // Uses the same Elegido converter, so selected signals and protocols share one border
            // look.
            tarjeta.Bind(Border.BorderBrushProperty, new Binding("Elegido") { Converter = Converters.BordeElegido });
            boton.Content = tarjeta;

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            tarjeta.Child = grid;

            var fondoIcono = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(10),
                Background = new ImmutableSolidColorBrush(0x222E86C1)
            };
            var icono = new PathIcon
            {
                Width = 17,
                Height = 17,
                Foreground = new ImmutableSolidColorBrush(0xFF2E86C1)
            };
            icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
            fondoIcono.Child = icono;
            grid.Children.Add(fondoIcono);

            var textos = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textos, 1);
            grid.Children.Add(textos);

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            textos.Children.Add(titulo);

            var descripcion = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            descripcion.Classes.Add("label");
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            textos.Children.Add(descripcion);

            return boton;
        }
    }
}
