/*
 * Builds the row layouts for a partial UserControl in code rather than markup. Three static data
 * templates each call a factory that returns a fresh Grid of controls bound to the row's data
 * item. The factories share CrearTexto, which creates a TextBlock bound to one property path and
 * places it in a grid column. One template shows four summary columns, one shows a date, a
 * clickable number and a total, and one shows a label beside wrapping detail text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

/// <summary>
/// Vista del analizador predictor de pedidos.
/// </summary>
public partial class PredictorPedidosView : UserControl
{
    /// <summary>
    /// Static, so every view instance shares the template; the lambda ignores its arguments and
    /// builds a new control tree on each call.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaSugerencia =
        new((_, _) => CrearFilaSugerencia());

    private static readonly FuncDataTemplate<object> PlantillaDocumento =
        new((_, _) => CrearFilaDocumento());

    private static readonly FuncDataTemplate<object> PlantillaDetalle =
        new((_, _) => CrearFilaDetalle());

    public PredictorPedidosView()
    {
        // Loads the paired AXAML markup into this control.
        InitializeComponent();
    }

    private static TextBlock CrearTexto(string ruta, int columna)
    {
        // The indexer with ! binds Text to the given path on the row's DataContext.
        var texto = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(ruta),
        };
        Grid.SetColumn(texto, columna);
        return texto;
    }

    private static Control CrearFilaSugerencia()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90,190,100"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var cliente = CrearTexto("Cliente", 0);
        cliente.FontWeight = FontWeight.Bold;
        cliente.FontSize = 13;
        // Foreground follows the resource lookup, so it resolves once the row is attached and
        // updates if the resource changes.
        cliente.Bind(TextBlock.ForegroundProperty, cliente.GetResourceObservable("TextoAdvertencia"));
        cliente.TextWrapping = TextWrapping.Wrap;
        grid.Children.Add(cliente);

        var pedidos = CrearTexto("Pedidos", 1);
        pedidos.FontSize = 13;
        grid.Children.Add(pedidos);

        var periodo = CrearTexto("Periodo", 2);
        periodo.FontSize = 13;
        grid.Children.Add(periodo);

        var total = CrearTexto("Total", 3);
        total.FontSize = 13;
        grid.Children.Add(total);

        return grid;
    }

    private static Control CrearFilaDocumento()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("100,*,120"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var fecha = CrearTexto("Fecha", 0);
        fecha.FontSize = 13;
        grid.Children.Add(fecha);

        var boton = new Button
        {
            [!Control.TagProperty] = new Binding(),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // These classes let styles target document-link buttons.
        boton.Classes.Add("enlace");
        boton.Classes.Add("accion-doc");
        Grid.SetColumn(boton, 1);

        var numero = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Numero"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
        };
        numero.Bind(TextBlock.ForegroundProperty, numero.GetResourceObservable("Acento"));
        boton.Content = numero;
        grid.Children.Add(boton);

        var total = CrearTexto("Total", 2);
        total.FontSize = 13;
        // Keeps totals right-aligned within their fixed 120-pixel column.
        total.TextAlignment = TextAlignment.Right;
        grid.Children.Add(total);

        return grid;
    }

    private static Control CrearFilaDetalle()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            Margin = new Thickness(0, 1, 0, 1),
        };

        var etiqueta = CrearTexto("Etiqueta", 0);
        // The "sub" class lets styles mark labels as secondary.
        etiqueta.Classes.Add("sub");
        grid.Children.Add(etiqueta);

        var detalle = CrearTexto("Detalle", 1);
        detalle.TextWrapping = TextWrapping.Wrap;
        grid.Children.Add(detalle);

        return grid;
    }
}
