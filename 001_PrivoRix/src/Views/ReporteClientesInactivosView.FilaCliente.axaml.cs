/*
 * Builds in code one row template for the inactive-customer list. Each row is a thin separator
 * above a five-column grid, and the grid's text blocks bind by name to the row item's Codigo,
 * Nombre, DiasInactivo, UltimaCompra and TotalComprado. StatItem holds two display strings for
 * header figures, and the constructor only loads the markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Views;

/// <summary>
/// StatItem para los KPIs del header.
/// </summary>
public class StatItem
{
    /// <summary>
    /// Empty-string defaults mean a bound label shows nothing, not null, until values are assigned.
    /// </summary>
    public string Valor { get; set; } = "";
    public string Etiqueta { get; set; } = "";
}

public partial class ReporteClientesInactivosView : UserControl
{
    public ReporteClientesInactivosView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fila de la lista de clientes inactivos: separador y columnas de datos.
    /// </summary>
    private static Control CrearFilaCliente()
    {
        var fila = new StackPanel();

        var separador = new Border { Height = 1 };
        // The brush comes from a resource observable, so the separator resolves "LineaSuave" once
        // attached to the tree and follows later changes to that resource.
        separador.Bind(Border.BackgroundProperty, separador.GetResourceObservable("LineaSuave"));
        fila.Children.Add(separador);

        // The code column is fixed at 110 and the name takes all remaining width. Days, last
        // purchase and total are fixed at 70, 110 and 120.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*,70,110,120"),
            Margin = new Thickness(12, 5, 12, 5)
        };

        // The code column has a fixed width, so long codes are cut with an ellipsis. The name
        // column below wraps instead and makes the row taller.
        var codigo = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // These bindings set no source, so each resolves against the DataContext the row inherits
        // from its list item.
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));
        Grid.SetColumn(codigo, 0);
        grid.Children.Add(codigo);

        var nombre = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0)
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        Grid.SetColumn(nombre, 1);
        grid.Children.Add(nombre);

        // The numeric columns are right-aligned so their values line up at the right edge.
        var dias = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        dias.Bind(TextBlock.TextProperty, new Binding("DiasInactivo"));
        Grid.SetColumn(dias, 2);
        grid.Children.Add(dias);

        var ultimaCompra = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        ultimaCompra.Bind(TextBlock.TextProperty, new Binding("UltimaCompra"));
        Grid.SetColumn(ultimaCompra, 3);
        grid.Children.Add(ultimaCompra);

        var total = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        total.Bind(TextBlock.TextProperty, new Binding("TotalComprado"));
        Grid.SetColumn(total, 4);
        grid.Children.Add(total);

        fila.Children.Add(grid);
        return fila;
    }
}
