/*
 * Builds in code the template for one product row of the margin report: a StackPanel holding a
 * bordered Grid of eleven columns. Each cell binds to a property of the row's data context, and
 * style classes switch on and off with boolean properties so styles can mark losses, low margins
 * and the state of the cost and price edits. Two local helpers build the right-aligned read-only
 * cells and the editable boxes.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ReporteMargenProductosView : UserControl
    {
        // Fila de un producto: chevron para ver ventas, codigo, nombre,
        // marca, importes, costo y precio editables, ganancia y margenes.
        private static Control ConstruirFilaProducto()
        {
            // Only the bordered row is added to this root, and the root is what the method
            // returns.
            var raiz = new StackPanel();

            var fila = new Border();
            fila.Classes.Add("fila");
            // BindClass adds "perdida" while EnPerdida is true and removes it when it is false;
            // "bajo" follows MargenBajo the same way on the same border.
            fila.BindClass("perdida", new Binding("EnPerdida"), null);
            fila.BindClass("bajo", new Binding("MargenBajo"), null);
            raiz.Children.Add(fila);

            // The eleven widths map to column indexes 0 to 10; all are fixed pixels except column
            // 2, the name, whose "*" takes the width left over.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("32,110,*,130,80,105,115,115,110,110,85")
            };
            fila.Child = grid;

            // No column is set, so the chevron sits in column 0.
            var chev = new Button();
            chev.Classes.Add("chev");
            // An empty Binding puts the whole row object in Tag, so the button carries the product
            // it belongs to; the name button below does the same.
            chev.Bind(Control.TagProperty, new Binding());
            chev.Bind(ContentControl.ContentProperty, new Binding("Chevron"));
            ToolTip.SetTip(chev, "Ver ventas");
            grid.Children.Add(chev);

            var codigo = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(codigo, 1);
            codigo.Classes.Add("chica");
            codigo.Classes.Add("tenue");
            codigo.Bind(TextBlock.TextProperty, new Binding("CodigoBarras"));
            grid.Children.Add(codigo);

            var btnNombre = new Button();
            Grid.SetColumn(btnNombre, 2);
            btnNombre.Classes.Add("nombre-fila");
            btnNombre.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(btnNombre, "Ver ventas");
            // Wrapping lets long names make the row taller, while code and brand are cut with an
            // ellipsis instead.
            var nombre = new TextBlock { TextWrapping = TextWrapping.Wrap };
            nombre.Classes.Add("celda");
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            btnNombre.Content = nombre;
            grid.Children.Add(btnNombre);

            var marca = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(marca, 3);
            marca.Classes.Add("chica");
            marca.Bind(TextBlock.TextProperty, new Binding("Marca"));
            grid.Children.Add(marca);

            grid.Children.Add(CeldaDerecha(4, "UnidadesTexto"));
            grid.Children.Add(CeldaDerecha(5, "CostoAnteriorTexto"));

            // Columns 6 and 7 are the editable cost and sale price; each box keeps its label in
            // Tag to tell the two apart.
            grid.Children.Add(CajaEditable(6, "costo", "CostoTexto", "CostoGuardado", "CostoError"));
            grid.Children.Add(CajaEditable(7, "precio_venta", "PrecioTexto", "PrecioGuardado", "PrecioError"));

            grid.Children.Add(CeldaDerecha(8, "GananciaTexto"));

            var margenReal = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(margenReal, 9);
            margenReal.Bind(TextBlock.TextProperty, new Binding("MargenRealTexto"));
            margenReal.Classes.Add("celda");
            // Red follows MargenRealNegativo and green follows MargenRealBueno, each on its own
            // binding.
            margenReal.BindClass("rojo", new Binding("MargenRealNegativo"), null);
            margenReal.BindClass("verde", new Binding("MargenRealBueno"), null);
            grid.Children.Add(margenReal);

            var calificacion = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(calificacion, 10);
            calificacion.Bind(TextBlock.TextProperty, new Binding("CalificacionTexto"));
            calificacion.Classes.Add("celda");
            // Four classes follow four separate booleans, one per rating color.
            calificacion.BindClass("rojo", new Binding("CalificacionRoja"), null);
            calificacion.BindClass("naranjo", new Binding("CalificacionNaranja"), null);
            calificacion.BindClass("azul", new Binding("CalificacionAzul"), null);
            calificacion.BindClass("verde", new Binding("CalificacionVerde"), null);
            grid.Children.Add(calificacion);

            return raiz;

            // Right-aligned read-only cell bound to the property named by ruta, placed in the
            // given column.
            static TextBlock CeldaDerecha(int columna, string ruta)
            {
                var celda = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
                Grid.SetColumn(celda, columna);
                celda.Classes.Add("celda");
                celda.Bind(TextBlock.TextProperty, new Binding(ruta));
                return celda;
            }

            static TextBox CajaEditable(int columna, string etiqueta, string ruta,
                string rutaGuardado, string rutaError)
            {
                // Tag holds the plain label string, not the row object as the buttons do.
                var caja = new TextBox { Tag = etiqueta };
                Grid.SetColumn(caja, columna);
                // TextBox.Text binds two-way by default in Avalonia, so typed text flows back to
                // the bound property.
                caja.Bind(TextBox.TextProperty, new Binding(ruta));
                caja.Classes.Add("edita");
                // "guardado" and "error" follow their own boolean paths, so the saved and failed
                // states can be styled separately.
                caja.BindClass("guardado", new Binding(rutaGuardado), null);
                caja.BindClass("error", new Binding(rutaError), null);
                return caja;
            }
        }
    }
}
