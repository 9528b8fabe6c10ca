/*
 * Builds one report row in code as a bordered seven-column grid, with each cell bound by property
 * name to the row's data context. CrearFila assembles the row and calls AgregarCeldaNumerica for
 * columns 1 to 6, and CrearPanelFilas provides the stacking container for rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace PrivoRix.Views;

public partial class ReporteVentasProveedorView : Avalonia.Controls.UserControl
{
    private static Control CrearFila()
    {
        var borde = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6),
        };
        borde.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineaSuave"));

        // Column 0 takes the leftover width and the other six are fixed in pixels, so the column
        // indices passed below must stay within this list.
        var grilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,100,120,130,140,120,90"),
        };
        borde.Child = grilla;
        // The "desconocido" style class is present exactly while Desconocido is true.
        grilla.BindClass("desconocido", new Binding("Desconocido"), null);

        var primeraCelda = new WrapPanel();
        grilla.Children.Add(primeraCelda);
        Grid.SetColumn(primeraCelda, 0);

        var texto = new TextBlock();
        primeraCelda.Children.Add(texto);
        texto.Classes.Add("cel");
        texto.Bind(TextBlock.TextProperty, new Binding("CostoUnitarioTexto"));

        var alerta = new TextBlock
        {
            Text = "(?)",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        primeraCelda.Children.Add(alerta);
        // The "(?)" marker shows only on rows whose Desconocido is true.
        alerta.Bind(Visual.IsVisibleProperty, new Binding("Desconocido"));
        ToolTip.SetTip(alerta, "Unidades vendidas sin una compra conciliada que las cubra (stock inicial o compras sin digitar/conciliar).");

        AgregarCeldaNumerica(grilla, 1, "BonificadoTexto");
        AgregarCeldaNumerica(grilla, 2, "MontoTexto");
        AgregarCeldaNumerica(grilla, 3, "CmvTexto");
        AgregarCeldaNumerica(grilla, 4, "MargenTexto");
        AgregarCeldaNumerica(grilla, 5, "FechaCompraTexto");
        AgregarCeldaNumerica(grilla, 6, "DiasStockTexto");

        return borde;
    }

    /// <summary>
    /// Adding both "cel" and "num" lets styles target numeric cells apart from the first cell.
    /// </summary>
    private static void AgregarCeldaNumerica(Grid grilla, int columna, string propiedad)
    {
        var celda = new TextBlock();
        grilla.Children.Add(celda);
        Grid.SetColumn(celda, columna);
        celda.Classes.Add("cel");
        celda.Classes.Add("num");
        celda.Bind(TextBlock.TextProperty, new Binding(propiedad));
    }

    private static Panel CrearPanelFilas() => new StackPanel();
}
