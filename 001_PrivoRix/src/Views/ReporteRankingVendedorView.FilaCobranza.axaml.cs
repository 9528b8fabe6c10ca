/*
 * Builds in code one table row listing a document's date, number, status chips, client, total and
 * balance. CrearFila returns a bordered grid whose children get their values by binding, so each
 * row draws from the item set as its data context. Colours come from named resources looked up
 * through the row's resource tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ReporteRankingVendedorView : UserControl
{
    public ReporteRankingVendedorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each call builds a new control tree. The item should expose Fecha, Documento, Debe, Vencido,
    /// VencidoTexto, Cliente, Total and Saldo, and Debe and Vencido feed IsVisible.
    /// </summary>
    private static Control CrearFila()
    {
        var fila = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 4, 0, 4)
        };
        // A resource observable keeps the brush current if the resource value changes, rather than
        // reading it once.
        fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("LineaSuave"));

        // A 92 px date column, two star columns sharing the remaining width equally, then two
        // fixed 120 px amount columns. With 700 px available, each star column gets (700-92-240)/2
        // = 184 px.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("92,*,*,120,120") };
        fila.Child = grid;

        var fecha = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        fecha.Bind(TextBlock.TextProperty, new Binding("Fecha"));
        grid.Children.Add(fecha);

        var documento = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(documento, 1);
        grid.Children.Add(documento);

        var numero = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        numero.Bind(TextBlock.TextProperty, new Binding("Documento"));
        documento.Children.Add(numero);

        var chipDebe = new Border();
        chipDebe.Classes.Add("chip");
        chipDebe.Bind(Border.BackgroundProperty, chipDebe.GetResourceObservable("TonoAmbarFondo"));
        // The chip shows only while Debe is true, so a row may show no chip, one or both.
        chipDebe.Bind(Visual.IsVisibleProperty, new Binding("Debe"));
        var textoDebe = new TextBlock
        {
            Text = "DEBE",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        textoDebe.Bind(TextBlock.ForegroundProperty, textoDebe.GetResourceObservable("TonoAmbarValor"));
        chipDebe.Child = textoDebe;
        documento.Children.Add(chipDebe);

        var chipVencido = new Border();
        chipVencido.Classes.Add("chip");
        chipVencido.Bind(Border.BackgroundProperty, chipVencido.GetResourceObservable("TonoRojoFondo"));
        chipVencido.Bind(Visual.IsVisibleProperty, new Binding("Vencido"));
        var textoVencido = new TextBlock { FontSize = 10 };
        textoVencido.Bind(TextBlock.TextProperty, new Binding("VencidoTexto"));
        textoVencido.Bind(TextBlock.ForegroundProperty, textoVencido.GetResourceObservable("TonoRojoValor"));
        chipVencido.Child = textoVencido;
        documento.Children.Add(chipVencido);

        // Trimming keeps long client names inside their star column.
        var cliente = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cliente, 2);
        cliente.Bind(TextBlock.TextProperty, new Binding("Cliente"));
        grid.Children.Add(cliente);

        var total = new TextBlock { FontSize = 12 };
        Grid.SetColumn(total, 3);
        total.Bind(TextBlock.TextProperty, new Binding("Total"));
        total.Classes.Add("der");
        grid.Children.Add(total);

        var saldo = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(saldo, 4);
        saldo.Bind(TextBlock.TextProperty, new Binding("Saldo"));
        saldo.Classes.Add("der");
        grid.Children.Add(saldo);

        return fila;
    }
}
