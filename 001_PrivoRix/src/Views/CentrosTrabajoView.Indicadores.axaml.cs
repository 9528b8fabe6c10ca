/*
 * Builds in code the item panels and the card template for indicator tiles in the work-centre
 * view. Each card takes its data from bindings by property name, so any item exposing Icono,
 * Color, ColorFondo, Valor and Titulo works, with no compile-time check on those names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CentrosTrabajoView : UserControl
    {
        /// <summary>
        /// Rows = 1 places every item in one row of equal-width cells, so the column count follows
        /// the number of items.
        /// </summary>
        private static readonly ITemplate<Panel?> PanelFila =
            new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

        /// <summary>
        /// Ignores both lambda arguments; the card gets its values only through its DataContext.
        /// </summary>
        private static readonly IDataTemplate PlantillaIndicador =
            new FuncDataTemplate<object>((_, _) => CrearIndicador());

        /// <summary>
        /// Columns = 3 wraps items into rows of three, so seven items give three rows.
        /// </summary>
        private static readonly ITemplate<Panel?> PanelTresColumnas =
            new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 3 });

        private static Control CrearIndicador()
        {
            var icono = new PathIcon
            {
                Width = 18,
                Height = 18
            };
            icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
            // Color drives both the icon and the value text, so they always share one colour.
            icono.Bind(TemplatedControl.ForegroundProperty, new Binding("Color"));

            var fondoIcono = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(11),
                Child = icono
            };
            fondoIcono.Bind(Border.BackgroundProperty, new Binding("ColorFondo"));

            var valor = new TextBlock
            {
                FontSize = 22,
                FontWeight = FontWeight.Bold
            };
            valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
            valor.Bind(TextBlock.ForegroundProperty, new Binding("Color"));

            var etiqueta = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            etiqueta.Classes.Add("label");

            var textos = new StackPanel
            {
                Margin = new Thickness(11, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is the star column, so the texts take the width left after the 38-wide icon
            // and the label wraps there.
            Grid.SetColumn(textos, 1);
            textos.Children.Add(valor);
            textos.Children.Add(etiqueta);

            var contenido = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            contenido.Children.Add(fondoIcono);
            contenido.Children.Add(textos);

            var tarjeta = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(0, 0, 10, 0),
                Child = contenido
            };
            tarjeta.Classes.Add("card");
            return tarjeta;
        }
    }
}
