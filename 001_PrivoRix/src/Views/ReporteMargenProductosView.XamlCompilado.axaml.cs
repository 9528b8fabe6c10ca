/*
 * Builds in code one row of a product margin report: a bordered nine-column grid whose cells are
 * text blocks bound to properties of the row's data context. Build_3 creates the whole tree and
 * returns the border, and Celda builds the plain bound cells. The bindings resolve once the caller
 * gives the returned control a DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ReporteMargenProductosView : UserControl
{
    private partial class XamlClosure_234
    {
        public static object Build_3(System.IServiceProvider serviceProvider)
        {
            var borde = new Border();
            // The brush follows the "LineaSuave" resource through an observable, so it updates if
            // that resource changes or is first found after the row joins the tree.
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));
            // Only a top edge is drawn, so stacked rows are divided by single lines.
            borde.BorderThickness = new Thickness(0, 1, 0, 0);
            borde.Padding = new Thickness(6, 4, 6, 4);

            var grilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("84,140,*,56,84,84,44,96,140")
            };
            borde.Child = grilla;

            grilla.Children.Add(Celda(0, "Construccion"));

            var producto = Celda(1, "Producto");
            // Long product names end in an ellipsis instead of spilling into the next column.
            producto.TextTrimming = TextTrimming.CharacterEllipsis;
            grilla.Children.Add(producto);

            var marca = Celda(2, "Marca");
            marca.TextTrimming = TextTrimming.CharacterEllipsis;
            grilla.Children.Add(marca);

            var margen = Celda(3, "MainMargen");
            margen.HorizontalAlignment = HorizontalAlignment.Right;
            grilla.Children.Add(margen);

            var iva = Celda(4, "Iva");
            iva.HorizontalAlignment = HorizontalAlignment.Right;
            grilla.Children.Add(iva);

            // Built by hand rather than through Celda because it also needs the "tenue" class.
            var totalBase = new TextBlock();
            Grid.SetColumn(totalBase, 5);
            totalBase.Classes.Add("chica");
            totalBase.Classes.Add("tenue");
            totalBase.Bind(TextBlock.TextProperty, new Binding("TotalBase"));
            totalBase.HorizontalAlignment = HorizontalAlignment.Right;
            grilla.Children.Add(totalBase);

            var ganancia = Celda(6, "Ganancia");
            ganancia.HorizontalAlignment = HorizontalAlignment.Right;
            grilla.Children.Add(ganancia);

            var gananciaIva = Celda(7, "GananciaIva");
            gananciaIva.FontWeight = FontWeight.SemiBold;
            gananciaIva.HorizontalAlignment = HorizontalAlignment.Right;
            grilla.Children.Add(gananciaIva);

            // Column 8 holds two text blocks side by side.
            var panelPrecio = new StackPanel();
            Grid.SetColumn(panelPrecio, 8);
            panelPrecio.Orientation = Orientation.Horizontal;
            panelPrecio.HorizontalAlignment = HorizontalAlignment.Right;
            panelPrecio.VerticalAlignment = VerticalAlignment.Center;
            grilla.Children.Add(panelPrecio);

            var tipoMargen = new TextBlock();
            tipoMargen.Bind(TextBlock.TextProperty, new Binding("TipoMargen"));
            tipoMargen.FontWeight = FontWeight.Bold;
            tipoMargen.Classes.Add("chica");
            // Each BindClass adds or removes a style class according to a boolean property. If
            // several are true, all those classes apply at once.
            tipoMargen.BindClass("tenue", new Binding("EsTenue"), null);
            tipoMargen.BindClass("rojo", new Binding("EsRojo"), null);
            tipoMargen.BindClass("naranjo", new Binding("EsNaranjo"), null);
            tipoMargen.BindClass("azul", new Binding("EsAzul"), null);
            tipoMargen.BindClass("verde", new Binding("EsVerde"), null);
            panelPrecio.Children.Add(tipoMargen);

            var precioBaseIva = new TextBlock();
            precioBaseIva.Bind(TextBlock.TextProperty, new Binding("PrecioBaseIva"));
            precioBaseIva.Classes.Add("chica");
            // The price picks up only the green and orange classes, not the other three.
            precioBaseIva.BindClass("verde", new Binding("EsVerde"), null);
            precioBaseIva.BindClass("naranjo", new Binding("EsNaranjo"), null);
            panelPrecio.Children.Add(precioBaseIva);

            return borde;
        }

        /// <summary>
        /// Celda does not add the block to the grid. The caller sets alignment and adds it.
        /// </summary>
        private static TextBlock Celda(int columna, string ruta)
        {
            var texto = new TextBlock();
            Grid.SetColumn(texto, columna);
            texto.Classes.Add("chica");
            texto.Bind(TextBlock.TextProperty, new Binding(ruta));
            return texto;
        }
    }
}
