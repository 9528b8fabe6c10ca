/*
 * Builds, in code, the card that shows one supplier's outstanding documents inside the payables
 * report view. CrearTarjetaProveedor assembles a header with the supplier name and a back button,
 * a four-column table of documents and a totals row. It uses CrearCelda and CrearTextoNegrita for
 * the table cells. The returned Panel stacks the card and a transparent highlight border in the
 * same space, and registers that border in the caller's name scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ReporteProveedoresPorPagarView : UserControl
    {
        /// <summary>
        /// Text and item bindings resolve against whatever DataContext the returned panel receives.
        /// The brushes come from resource observables, so they follow the "LineaSuave" and "Acento"
        /// resources wherever the panel is placed.
        /// </summary>
        private static Panel CrearTarjetaProveedor(INameScope nameScope)
        {
            var contenedor = new Panel { Margin = new Thickness(0, 0, 0, 14) };

            var tarjeta = new Border
            {
                Padding = new Thickness(14, 12, 14, 12),
                BorderThickness = new Thickness(1)
            };
            tarjeta.Classes.Add("card");
            // Bound rather than assigned, so the border colour updates if the resource lookup
            // changes.
            tarjeta.Bind(Border.BorderBrushProperty, tarjeta.GetResourceObservable("LineaSuave"));
            contenedor.Children.Add(tarjeta);

            var cuerpo = new StackPanel { Spacing = 8 };
            tarjeta.Child = cuerpo;

            // Encabezado con el nombre del proveedor y el enlace de regreso
            var encabezado = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var titulo = new TextBlock
            {
                FontSize = 17,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Proveedor"));
            titulo.Bind(TextBlock.ForegroundProperty, titulo.GetResourceObservable("Acento"));
            encabezado.Children.Add(titulo);

            var volver = new Button
            {
                Margin = new Thickness(12, 0, 0, 0),
                Content = new TextBlock { Text = "← Volver a resumen global", FontSize = 12 }
            };
            // No click handler is attached here; these classes are the only hooks that mark this
            // button.
            volver.Classes.Add("enlace");
            volver.Classes.Add("accion-volver");
            Grid.SetColumn(volver, 1);
            encabezado.Children.Add(volver);
            cuerpo.Children.Add(encabezado);

            var separador = new Border
            {
                Height = 1,
                Margin = new Thickness(0, 2, 0, 4)
            };
            separador.Bind(Border.BackgroundProperty, separador.GetResourceObservable("LineaSuave"));
            cuerpo.Children.Add(separador);

            var tabla = new StackPanel();
            cuerpo.Children.Add(tabla);

            // Cabecera de la tabla
            var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("120,150,140,160") };
            // Only the first column draws a left edge; each later cell draws only its right edge,
            // so neighbouring cells never show a doubled 2px line.
            cabecera.Children.Add(CrearCelda("cabecera", 0, new Thickness(1, 1, 1, 1), CrearTextoNegrita("Mes")));
            cabecera.Children.Add(CrearCelda("cabecera", 1, new Thickness(0, 1, 1, 1), CrearTextoNegrita("N° Factura")));
            cabecera.Children.Add(CrearCelda("cabecera", 2, new Thickness(0, 1, 1, 1), CrearTextoNegrita("Facturado")));
            var adeudado = CrearTextoNegrita("Adeudado");
            adeudado.HorizontalAlignment = HorizontalAlignment.Right;
            cabecera.Children.Add(CrearCelda("cabecera", 3, new Thickness(0, 1, 1, 1), adeudado));
            tabla.Children.Add(cabecera);

            var documentos = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<PagoDocumento>((_, scope) => CrearFilaDocumento())
            };
            documentos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Documentos"));
            tabla.Children.Add(documentos);

            // Fila de totales
            var pie = new Grid { ColumnDefinitions = new ColumnDefinitions("270,140,160") };
            // A top thickness of 0 avoids doubling the bottom edge of the row above.
            pie.Children.Add(CrearCelda("pie", 0, new Thickness(1, 0, 1, 1), CrearTextoNegrita("TOTAL")));

            var totalFacturado = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            totalFacturado.Bind(TextBlock.TextProperty, new Binding("TotalFacturadoTexto"));
            // A null border leaves BorderThickness unset, so the "celda" and "pie" classes decide
            // it.
            pie.Children.Add(CrearCelda("pie", 1, null, totalFacturado));

            var totalAdeudado = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            totalAdeudado.Bind(TextBlock.TextProperty, new Binding("TotalAdeudadoTexto"));
            pie.Children.Add(CrearCelda("pie", 2, null, totalAdeudado));
            tabla.Children.Add(pie);

            // Fully transparent and ignoring hit tests, so it never blocks clicks on the card
            // beneath it, even when made visible.
            var destello = new Border
            {
                Name = "Destello",
                Background = new ImmutableSolidColorBrush(0xFFFFC107),
                Opacity = 0,
                CornerRadius = new CornerRadius(10),
                IsHitTestVisible = false
            };
            nameScope.Register("Destello", destello);
            // Added after the card, so it draws over it when its opacity rises.
            contenedor.Children.Add(destello);

            return contenedor;
        }

        /// <summary>
        /// Tags the cell with "celda" plus the given class and places it in the given grid column.
        /// </summary>
        private static Border CrearCelda(string clase, int columna, Thickness? borde, Control contenido)
        {
            var celda = new Border { Child = contenido };
            celda.Classes.Add("celda");
            celda.Classes.Add(clase);
            if (borde.HasValue)
                celda.BorderThickness = borde.Value;
            Grid.SetColumn(celda, columna);
            return celda;
        }

        private static TextBlock CrearTextoNegrita(string texto)
        {
            return new TextBlock { Text = texto, FontWeight = FontWeight.Bold };
        }
    }
}
