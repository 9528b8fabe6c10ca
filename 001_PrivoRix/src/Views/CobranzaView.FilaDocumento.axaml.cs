/*
 * Builds in code the row shown for each document in a list: a transparent button holding a
 * three-column grid with the date, a middle strip of badges, and the amount. The static template
 * calls CrearFilaDocumento for every item and never reads the item itself. All content comes from
 * bindings resolved against the DataContext that the hosting list assigns. Colors are taken from
 * named resources through observables, so they follow resource changes instead of being fixed when
 * the row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CobranzaView : UserControl
    {
        /// <summary>
        /// Both lambda arguments are ignored, so every row gets the same structure and differs only
        /// through its bindings.
        /// </summary>
        private static readonly FuncDataTemplate<object> FilaDocumentoTemplate =
            new FuncDataTemplate<object>((_, _) => CrearFilaDocumento());

        private static Control CrearFilaDocumento()
        {
            var fila = new Button
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 5, 8, 5),
                [!Control.TagProperty] = new Binding()
            };
            fila.Classes.Add("fila-doc");

            // The fixed 140 and 130 pixel outer columns keep dates and amounts aligned across
            // rows, while the star column takes whatever width is left.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*,130") };

            var fecha = new TextBlock
            {
                FontSize = 13,
                [!TextBlock.TextProperty] = new Binding("Fecha")
            };
            Grid.SetColumn(fecha, 0);
            grid.Children.Add(fecha);

            var centro = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            Grid.SetColumn(centro, 1);

            var tipo = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2)
            };
            // The resource is looked up from the control's place in the visual tree, so the brush
            // only resolves once the row is attached.
            tipo.Bind(Border.BackgroundProperty, tipo.GetResourceObservable("AcentoSuave"));
            var tipoTexto = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.TextProperty] = new Binding("Tipo")
            };
            tipoTexto.Bind(TextBlock.ForegroundProperty, tipoTexto.GetResourceObservable("Acento"));
            tipo.Child = tipoTexto;
            centro.Children.Add(tipo);

            var gestion = new TextBlock
            {
                Text = "✓",
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("TieneGestion")
            };
            gestion.Bind(TextBlock.ForegroundProperty, gestion.GetResourceObservable("TextoExito"));
            ToolTip.SetTip(gestion, "Gestión de cobranza registrada");
            centro.Children.Add(gestion);

            var pdf = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("TienePdf")
            };
            pdf.Bind(Border.BackgroundProperty, pdf.GetResourceObservable("AcentoSuave"));
            ToolTip.SetTip(pdf, "Tiene la factura guardada");
            var pdfTexto = new TextBlock
            {
                Text = "PDF",
                FontSize = 10,
                FontWeight = FontWeight.Bold
            };
            pdfTexto.Bind(TextBlock.ForegroundProperty, pdfTexto.GetResourceObservable("Acento"));
            pdf.Child = pdfTexto;
            centro.Children.Add(pdf);

            grid.Children.Add(centro);

            var monto = new TextBlock
            {
                FontSize = 13,
                TextAlignment = TextAlignment.Right,
                [!TextBlock.TextProperty] = new Binding("Monto")
            };
            Grid.SetColumn(monto, 2);
            grid.Children.Add(monto);

            fila.Content = grid;
            return fila;
        }
    }
}
