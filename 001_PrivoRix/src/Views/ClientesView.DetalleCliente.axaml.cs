/*
 * Builds a client's expanded detail area in code: a label showing whether the client owes or has
 * paid, and a two-column grid of boxes listing products and cash payments. Each box comes from
 * CrearCaja, which binds to property paths on the inherited data context, so the controls only
 * show data where that context has Debe, SinProductos, Productos, TienePagos and Pagos.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ClientesView : UserControl
    {
        // estado de cobro: "DEBE" (-> TextoAdvertencia) o "PAGADO" (-> TextoExito).
        private static Control CrearEstadoPago()
        {
            // Both labels share one Panel cell; exactly one shows at a time because their
            // visibility binds to Debe and to its negation.
            var panel = new Panel
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var debe = new TextBlock { Text = "DEBE", FontSize = 12, FontWeight = FontWeight.Bold };
            debe.Bind(TextBlock.ForegroundProperty, debe.GetResourceObservable("TextoAdvertencia"));
            debe.Bind(Visual.IsVisibleProperty, new Binding("Debe"));
            panel.Children.Add(debe);

            var pagado = new TextBlock { Text = "PAGADO", FontSize = 12, FontWeight = FontWeight.Bold };
            pagado.Bind(TextBlock.ForegroundProperty, pagado.GetResourceObservable("TextoExito"));
            // The leading "!" in the binding path inverts the bool, so this label shows when Debe
            // is false.
            pagado.Bind(Visual.IsVisibleProperty, new Binding("!Debe"));
            panel.Children.Add(pagado);

            return panel;
        }

        // detalle del cliente: productos a la izquierda, pagos en caja a la derecha.
        private static Control CrearDetalleCliente()
        {
            // "3*,2*" splits the width 3:2, e.g. 500px gives products 300px and payments 200px.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("3*,2*"),
                Margin = new Thickness(16, 4, 16, 12)
            };

            // Products use a positive flag path while payments use a negated one; either way the
            // path must be true when there is nothing to list.
            var productos = CrearCaja("Productos", "Sin detalle de productos guardado.", "SinProductos", "Productos",
                new FuncDataTemplate<HistorialRow>((_, _) => CrearFilaHistorial()));
            productos.Margin = new Thickness(0, 0, 10, 0);
            grid.Children.Add(productos);

            var pagos = CrearCaja("Pagos", "Sin pagos registrados en caja.", "!TienePagos", "Pagos",
                new FuncDataTemplate<PagoClienteRow>((_, _) => CrearFilaPago()));
            // Products stay in column 0 by default, and their right margin gives the 10px gap
            // between the boxes.
            Grid.SetColumn(pagos, 1);
            grid.Children.Add(pagos);

            return grid;
        }

        /// <summary>
        /// rutaVacio must resolve to a bool, rutaItems to a collection rendered with plantilla.
        /// </summary>
        private static Border CrearCaja(string titulo, string textoVacio, string rutaVacio, string rutaItems, IDataTemplate plantilla)
        {
            var caja = new Border
            {
                CornerRadius = new CornerRadius(8, 8, 8, 8),
                Padding = new Thickness(12, 8, 12, 8)
            };
            // Theme colors are looked up by key through resource observables, so they update when
            // the resources change.
            caja.Bind(Border.BackgroundProperty, caja.GetResourceObservable("FondoSuave"));

            var contenido = new StackPanel { Spacing = 3 };
            caja.Child = contenido;

            contenido.Children.Add(new TextBlock { Text = titulo, FontWeight = FontWeight.SemiBold, FontSize = 12 });

            var vacio = new TextBlock { Text = textoVacio, FontSize = 12 };
            vacio.Bind(TextBlock.ForegroundProperty, vacio.GetResourceObservable("TextoTenue"));
            vacio.Bind(Visual.IsVisibleProperty, new Binding(rutaVacio));
            contenido.Children.Add(vacio);

            var lista = new ItemsControl { ItemTemplate = plantilla };
            lista.Bind(ItemsControl.ItemsSourceProperty, new Binding(rutaItems));
            contenido.Children.Add(lista);

            return caja;
        }
    }
}
