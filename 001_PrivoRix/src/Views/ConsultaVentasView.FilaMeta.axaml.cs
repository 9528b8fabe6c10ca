/*
 * Builds a row control that shows a document value and a description side by side, bound by name
 * to MetaDocumento and MetaDescrip on its DataContext.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    public partial class ConsultaVentasView : UserControl
    {
        private static Control CrearFilaMetaVenta()
        {
            // The first column stays 110 pixels wide; the description column takes the remaining
            // width.
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };
            g.Children.Add(new TextBlock { [Grid.ColumnProperty] = 0, FontSize = 12, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("MetaDocumento") });
            // Long descriptions end with an ellipsis instead of overflowing the row.
            g.Children.Add(new TextBlock { [Grid.ColumnProperty] = 1, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Avalonia.Data.Binding("MetaDescrip") });
            return g;
        }
    }
}
