/*
 * Builds a card listing today's latest sales in a read-only table, with an empty-state message
 * placed in the same grid cell. The table's rows and the message's visibility both bind to
 * ActiveItem.UtimasVentasHoy on the view's data context, so the card follows that collection as it
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    private Border CrearTarjetaUltimasVentas()
    {
        var tarjeta = new Border
        {
            Padding = new Thickness(14, 12, 14, 12)
        };
        tarjeta.Classes.Add("card");

        var contenido = new StackPanel
        {
            Spacing = 8
        };
        tarjeta.Child = contenido;

        var encabezado = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };
        // The as cast yields null if the IconLista resource is not a Geometry, which leaves the
        // icon blank instead of throwing.
        encabezado.Children.Add(new PathIcon
        {
            Data = this.FindResource("IconLista") as Geometry,
            Width = 13,
            Height = 13,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center
        });
        encabezado.Children.Add(new TextBlock
        {
            Text = "Últimas ventas de hoy",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        });
        contenido.Children.Add(encabezado);

        // A Grid without rows or columns puts the table and the empty-state panel in one cell, so
        // the panel is drawn over the table.
        var contenedor = new Grid();
        contenido.Children.Add(contenedor);

        var tablaVentas = new DataGrid();
        contenedor.Children.Add(tablaVentas);
        tablaVentas.Bind(DataGrid.ItemsSourceProperty, new Binding("ActiveItem.UtimasVentasHoy"));
        tablaVentas.IsReadOnly = true;
        tablaVentas.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        // The alpha byte is 00, so this brush is fully transparent and the card's own background
        // shows through the table.
        tablaVentas.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        tablaVentas.CanUserSortColumns = false;
        // Capping the height at 230 keeps a long sales list scrolling inside the card instead of
        // stretching it.
        tablaVentas.MaxHeight = 230;

        tablaVentas.Columns.Add(new DataGridTextColumn
        {
            Header = "HORA",
            Binding = new Binding("Hora"),
            Width = DataGridLength.Auto,
            MinWidth = 70
        });
        tablaVentas.Columns.Add(new DataGridTextColumn
        {
            Header = "DOCUMENTO",
            Binding = new Binding("Documentos"),
            Width = new DataGridLength(180)
        });
        tablaVentas.Columns.Add(new DataGridTextColumn
        {
            Header = "CLIENTE",
            Binding = new Binding("ClienteNombre"),
            Width = new DataGridLength(300)
        });
        var columnaTotal = new DataGridTextColumn
        {
            Header = "TOTAL"
        };
        // Cells in the TOTAL column get the num class, so styles that target that class affect
        // only this column.
        columnaTotal.CellStyleClasses.Add("num");
        columnaTotal.Binding = new Binding("Total");
        columnaTotal.Width = new DataGridLength(110);
        tablaVentas.Columns.Add(columnaTotal);

        var sinVentas = new StackPanel();
        contenedor.Children.Add(sinVentas);
        sinVentas.Classes.Add("empty-state");
        // The ! prefix turns Count into a boolean and negates it: a count of 0 shows the panel,
        // and any positive count hides it.
        sinVentas.Bind(Visual.IsVisibleProperty, new Binding("!ActiveItem.UtimasVentasHoy.Count"));
        sinVentas.Children.Add(new PathIcon
        {
            Data = this.FindResource("IconVentas") as Geometry
        });
        sinVentas.Children.Add(new TextBlock
        {
            Text = "Todavía no hay ventas registradas hoy.",
            MaxWidth = 280
        });

        return tarjeta;
    }
}
