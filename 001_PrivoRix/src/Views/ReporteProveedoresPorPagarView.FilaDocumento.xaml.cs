/*
 * Builds one four-column grid row for the payables report template, placing each cell in a Border
 * with the "celda" class around a TextBlock bound to a property of the row's data context. The
 * document-number cell wraps its text in a button so that the row can be acted on.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace PrivoRix.Views
{
    public partial class ReporteProveedoresPorPagarView : UserControl
    {
        // Fila de un documento por pagar dentro de la plantilla del reporte.
        private static Control CrearFilaDocumento()
        {
            // Fixed pixel widths of 120, 150, 140 and 160 add up to 570 per row.
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("120,150,140,160")
            };

            // Thickness (1,0,1,1) leaves the top edge bare, so it does not double up with the
            // border of the row above.
            var cprov = new Border { Classes = { "celda" }, BorderThickness = new Avalonia.Thickness(1,0,1,1) };
            var tprov = new TextBlock();
            tprov.Bind(TextBlock.TextProperty, new Binding("MesNombre"));
            cprov.Child = tprov; Grid.SetColumn(cprov, 0);

            // Celda del documento; el botón lleva la fila completa en Tag
            var cnum = new Border { Classes = { "celda" } };
            var btn1 = new Button { Classes = { "enlace", "accion-doc" } };
            // A Binding with no path targets the DataContext itself, so Tag holds the whole row
            // object rather than one field.
            btn1.Bind(Control.TagProperty, new Binding());
            var tnum = new TextBlock();
            tnum.Bind(TextBlock.TextProperty, new Binding("NumDoc"));
            btn1.Content = tnum;
            cnum.Child = btn1; Grid.SetColumn(cnum, 1);

            var cdate = new Border { Classes = { "celda" } };
            var tdate = new TextBlock { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            tdate.Bind(TextBlock.TextProperty, new Binding("FacturadoTexto"));
            cdate.Child = tdate; Grid.SetColumn(cdate, 2);

            var camt = new Border { Classes = { "celda" } };
            // Amounts are right-aligned like the billed column.
            var tamt = new TextBlock { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            tamt.Bind(TextBlock.TextProperty, new Binding("AdeudadoTexto"));
            camt.Child = tamt; Grid.SetColumn(camt, 3);

            // Each cell's column comes from Grid.SetColumn, not from the order it is added in.
            root.Children.Add(cprov); root.Children.Add(cnum); root.Children.Add(cdate); root.Children.Add(camt);

            return root;
        }
    }
}
