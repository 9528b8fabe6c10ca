/*
 * Builds the detail block of the order-predictor view in code: a bordered stack with a bound
 * title, a four-column header row, a bound list of product rows, an empty-state note, a documents
 * heading and a bound list of document rows. Build_11 creates the whole tree and binds each
 * changing part to a property of the inherited data context. Cabecera makes the header cells. Each
 * list item's control is built by Build_12 or Build_13.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PredictorPedidosView : UserControl
{
    private partial class XamlClosure_195
    {
        public static object Build_11(IServiceProvider serviceProvider)
        {
            var border = new Border();
            // The brushes come from resource observables rather than fixed values, so they follow
            // changes to those resources while the control is alive.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SuperficieSuave"));
            border.Padding = new Thickness(16, 10, 16, 14);
            // Only the bottom edge gets a 1-pixel line, which separates this block from whatever
            // follows it.
            border.BorderThickness = new Thickness(0, 0, 0, 1);
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("LineaSuave"));

            var panel = new StackPanel { Spacing = 6 };
            border.Child = panel;

            var titulo = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("TituloDetalle")
            };
            titulo.Classes.Add("th");
            panel.Children.Add(titulo);

            var cabecera = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,90,190,100"),
                [!Visual.IsVisibleProperty] = new Binding("HayProductosDetalle")
            };
            cabecera.Children.Add(Cabecera("Producto", 0));
            cabecera.Children.Add(Cabecera("Cada ~", 1));
            cabecera.Children.Add(Cabecera("Últ. vez", 2));
            cabecera.Children.Add(Cabecera("Cant. típica", 3));
            panel.Children.Add(cabecera);

            var productos = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("ProductosDetalle"),
                ItemTemplate = new FuncDataTemplate<PredProductoDetalleFila>((_, _) => (Control)Build_12(serviceProvider))
            };
            panel.Children.Add(productos);

            var sinProductos = new TextBlock
            {
                Text = "Ningún producto con ciclo vencido todavía.",
                [!Visual.IsVisibleProperty] = new Binding("SinProductosDetalle")
            };
            sinProductos.Classes.Add("sub");
            panel.Children.Add(sinProductos);

            var tituloDocumentos = new TextBlock
            {
                Text = "ÚLTIMOS DOCUMENTOS",
                Margin = new Thickness(0, 6, 0, 0),
                [!Visual.IsVisibleProperty] = new Binding("HayDocumentosDetalle")
            };
            tituloDocumentos.Classes.Add("th");
            panel.Children.Add(tituloDocumentos);

            var documentos = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("DocumentosDetalle"),
                ItemTemplate = new FuncDataTemplate<PredDocumentoFila>((_, _) => (Control)Build_13(serviceProvider))
            };
            panel.Children.Add(documentos);

            return border;
        }

        /// <summary>
        /// Makes a header cell styled with the "th" class and places it in the given grid column, 0
        /// to 3 here.
        /// </summary>
        private static TextBlock Cabecera(string texto, int columna)
        {
            var textBlock = new TextBlock { Text = texto };
            textBlock.Classes.Add("th");
            Grid.SetColumn(textBlock, columna);
            return textBlock;
        }
    }
}
