/*
 * Builds in code the customer detail card of the collections view. It stacks a header with the
 * bound customer title and a button back to the global summary, a three-column caption row, one
 * row per receivable document, and a bold total row. Text and items come from bindings on the
 * inherited DataContext (ClienteDetalleTitulo, DocumentosCliente, TotalAdeudadoClienteTexto), so
 * the card stays empty until such a context is present. Colors are taken from the Acento and
 * FilaAlterna resources through resource observables.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CobranzaView : UserControl
{
    private partial class XamlClosure_40
    {
        /// <summary>
        /// The service provider is only passed through to Build_3, once per document row. The root
        /// Border is returned as object.
        /// </summary>
        public static object Build_2(IServiceProvider arg)
        {
            var card = new Border
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
                Padding = new Thickness(14.0, 14.0, 14.0, 14.0)
            };
            card.Classes.Add("card");

            var stackPanel = new StackPanel { Spacing = 8.0 };
            card.Child = stackPanel;

            // Header: customer title and the button back to the global summary
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            // With "*,Auto", the button gets its natural width and the title takes the rest,
            // trimming with an ellipsis. For example, in 300 px with a 120 px button, the title
            // has 180 px.
            stackPanel.Children.Add(headerGrid);

            var title = new TextBlock
            {
                FontSize = 14.0,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("ClienteDetalleTitulo"));
            // The resource observable pushes a new brush whenever the Acento lookup changes, so
            // the title follows theme switches without a rebuild.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Acento"));
            headerGrid.Children.Add(title);

            var backButton = new Button { Padding = new Thickness(4.0, 2.0, 4.0, 2.0) };
            Grid.SetColumn(backButton, 1);
            backButton.Classes.Add("volver-arriba");
            backButton.Classes.Add("plano");
            var backText = new TextBlock
            {
                Text = "Volver a resumen global",
                FontSize = 11.0
            };
            backText.Bind(TextBlock.ForegroundProperty, backText.GetResourceObservable("Acento"));
            backButton.Content = backText;
            headerGrid.Children.Add(backButton);

            // Column headers
            var columnsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("140,*,130"),
                Margin = new Thickness(8.0, 0.0, 8.0, 0.0)
            };
            stackPanel.Children.Add(columnsGrid);

            var monthHeader = new TextBlock { FontSize = 11.0, Text = "MES" };
            Grid.SetColumn(monthHeader, 0);
            monthHeader.Classes.Add("label");
            columnsGrid.Children.Add(monthHeader);

            var documentHeader = new TextBlock { FontSize = 11.0, Text = "N° FACTURA / N° VENTA BOLETA" };
            Grid.SetColumn(documentHeader, 1);
            documentHeader.Classes.Add("label");
            columnsGrid.Children.Add(documentHeader);

            var owedHeader = new TextBlock
            {
                FontSize = 11.0,
                Text = "ADEUDADO",
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(owedHeader, 2);
            owedHeader.Classes.Add("label");
            columnsGrid.Children.Add(owedHeader);

            // Document rows
            var itemsControl = new ItemsControl();
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("DocumentosCliente"));
            // The template ignores both of its arguments and builds a fresh control per item.
            // FuncDataTemplate<T> matches only items that are DocumentoCobrarRow.
            itemsControl.ItemTemplate = new FuncDataTemplate<DocumentoCobrarRow>((_, _) => (Control)Build_3(arg));
            stackPanel.Children.Add(itemsControl);

            // Total row
            var totalBorder = new Border
            {
                CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0),
                Padding = new Thickness(8.0, 5.0, 8.0, 5.0)
            };
            totalBorder.Bind(Border.BackgroundProperty, totalBorder.GetResourceObservable("FilaAlterna"));
            stackPanel.Children.Add(totalBorder);

            // These widths repeat the caption grid's "140,*,130", so TOTAL sits under MES and the
            // amount sits under ADEUDADO. The caption grid's 8 px side margin matches this
            // border's 8 px side padding, so the columns line up; change both together.
            var totalGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*,130") };
            totalBorder.Child = totalGrid;

            var totalLabel = new TextBlock
            {
                Text = "TOTAL",
                FontSize = 13.0,
                FontWeight = FontWeight.Bold
            };
            Grid.SetColumn(totalLabel, 0);
            totalGrid.Children.Add(totalLabel);

            var totalValue = new TextBlock
            {
                FontSize = 13.0,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(totalValue, 2);
            // The total arrives as ready-made text, so no converter or string format is applied
            // here.
            totalValue.Bind(TextBlock.TextProperty, new Binding("TotalAdeudadoClienteTexto"));
            totalGrid.Children.Add(totalValue);

            return card;
        }
    }
}
