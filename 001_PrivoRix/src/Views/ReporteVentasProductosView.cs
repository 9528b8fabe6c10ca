/*
 * Builds a single shared data template that draws each FilaVentasProducto as one bordered grid row
 * of eleven text cells bound to its properties. A local helper makes each cell and places it in
 * its column. The cost cell and the three margin cells then get class bindings that switch the
 * "muted" class on while SinCoste is true and, for the margin cells, the "neg" class while
 * Negativo is true. The column indices passed to the helper must stay in step with the widths
 * string.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using PrivoRix.Models;

namespace PrivoRix.Views
{
    /// <summary>Filas de ventas por producto en la ventana de un periodo.</summary>
    public partial class ReporteVentasProductosView : UserControl
    {
        /// <summary>Fila de la lista:
        /// codigo | tipo | descripcion | cant | neto | iva | importe | coste | margen | %Mg | Mg/u.</summary>
        private static readonly FuncDataTemplate<FilaVentasProducto> PlantillaFila = new((_, _) =>
        {
            static TextBlock Celda(int columna, string propiedad, bool derecha)
            {
                // The indexer with ! binds TextProperty by property name against the row's data
                // context.
                var celda = new TextBlock { [!TextBlock.TextProperty] = new Binding(propiedad) };
                Grid.SetColumn(celda, columna);
                celda.Classes.Add("cel");
                // Only cells flagged derecha get "der": Neto and Importe do, while Vendidas and
                // Iva do not.
                if (derecha) celda.Classes.Add("der");
                return celda;
            }

            var coste = Celda(7, nameof(FilaVentasProducto.Coste), true);
            // The class follows SinCoste as it changes, so a row with no cost greys out the cost
            // and every margin cell together.
            coste.BindClass("muted", new Binding(nameof(FilaVentasProducto.SinCoste)), null);
            // The tooltip on the cost cell shows CosteOrigen.
            coste.Bind(ToolTip.TipProperty, new Binding(nameof(FilaVentasProducto.CosteOrigen)));

            var margen = Celda(8, nameof(FilaVentasProducto.Margen), true);
            margen.BindClass("muted", new Binding(nameof(FilaVentasProducto.SinCoste)), null);
            // The cost cell gets no "neg" binding; only the three margin cells do.
            margen.BindClass("neg", new Binding(nameof(FilaVentasProducto.Negativo)), null);

            var mg = Celda(9, nameof(FilaVentasProducto.Mg), true);
            mg.BindClass("muted", new Binding(nameof(FilaVentasProducto.SinCoste)), null);
            mg.BindClass("neg", new Binding(nameof(FilaVentasProducto.Negativo)), null);

            var mgU = Celda(10, nameof(FilaVentasProducto.MgU), true);
            mgU.BindClass("muted", new Binding(nameof(FilaVentasProducto.SinCoste)), null);
            mgU.BindClass("neg", new Binding(nameof(FilaVentasProducto.Negativo)), null);

            // The border has only a 1px bottom edge, which draws a line under each row. Its brush
            // comes from the "LineaSuave" resource and is looked up dynamically. All columns have
            // fixed widths except column 2, the star column, which takes the width left over for
            // the description.
            return new Border
            {
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("LineaSuave"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 4),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("92,78,*,104,88,76,108,104,100,80,84"),
                    Children =
                    {
                        Celda(0, nameof(FilaVentasProducto.Codigo), false),
                        Celda(1, nameof(FilaVentasProducto.Tipo), false),
                        Celda(2, nameof(FilaVentasProducto.Descripcion), false),
                        Celda(3, nameof(FilaVentasProducto.Vendidas), false),
                        Celda(4, nameof(FilaVentasProducto.Neto), true),
                        Celda(5, nameof(FilaVentasProducto.Iva), false),
                        Celda(6, nameof(FilaVentasProducto.Importe), true),
                        coste, margen, mg, mgU,
                    },
                },
            };
        });
    }
}
