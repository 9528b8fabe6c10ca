/*
 * Builds in code the sales-by-product report: a card with a bound title that holds two panels, a
 * per-sale detail view and a per-product summary view, each shown or hidden by its own view-model
 * flag. Each panel stacks a header row of sort buttons, an ItemsControl whose rows come from
 * CrearFilaDetalle or CrearFilaGeneral, and a totals footer. Header, rows and footer reuse one
 * column string, so cells at the same index line up. The helpers are static and keep no state;
 * every value comes from bindings resolved against the inherited DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteVentasProductosView : UserControl
{
    /// <summary>
    /// Grid column specs with fixed pixel widths and one star column that takes the remaining width
    /// (the product column). Both strings define 11 columns, matching indices 0 to 10 passed to
    /// Encabezado and CeldaTotal, so adding or removing a width means renumbering those calls.
    /// </summary>
    private const string ColumnasDetalle = "92,78,*,104,88,76,108,104,100,80,84";
    private const string ColumnasGeneral = "*,86,72,116,116,116,122,100,96,80,84";

    /// <summary>
    /// Tooltip texts that set the two ratios apart: by these wordings, a sale of 100 with cost 60
    /// is 40% of the sale but about 66.7% over cost, which is why only the second can exceed 100%.
    /// </summary>
    private const string AyudaPorcentaje = "Parte de la venta que es utilidad (máx. 100%)";
    private const string AyudaRecargo = "Cuánto se le ganó al costo (puede superar 100%)";

    // Tarjeta con el título y las dos vistas (detalle por venta y resumen por producto).
    private static Control CrearTablaVentasProductos()
    {
        var contenido = new StackPanel();
        var tarjeta = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 10),
            Child = contenido
        };
        tarjeta.Classes.Add("card");

        var titulo = new TextBlock { FontSize = 14, Margin = new Thickness(4, 0, 0, 8) };
        titulo.Bind(TextBlock.TextProperty, new Binding("TituloTabla"));
        titulo.Classes.Add("section-title");
        contenido.Children.Add(titulo);

        contenido.Children.Add(CrearVistaDetalle());
        contenido.Children.Add(CrearVistaGeneral());
        return tarjeta;
    }

    private static Control CrearVistaDetalle()
    {
        var panel = new StackPanel();
        // Both panels are built up front; this binding only hides or shows the detail panel.
        panel.Bind(Visual.IsVisibleProperty, new Binding("EsDetallado"));

        var encabezado = NuevaFila(ColumnasDetalle);
        encabezado.Children.Add(Encabezado(0, "fecha", "HFecha", false));
        encabezado.Children.Add(Encabezado(1, "venta", "HVenta", false));
        encabezado.Children.Add(Encabezado(2, "prod", "HProducto", false));
        encabezado.Children.Add(Encabezado(3, "estado", "HEstado", false));
        encabezado.Children.Add(Encabezado(4, "cant", "HCantidad", true));
        encabezado.Children.Add(Encabezado(5, "unidad", "HUnidad", false));
        encabezado.Children.Add(Encabezado(6, "sub", "HSubtotal", true));
        encabezado.Children.Add(Encabezado(7, "costo", "HCosto", true));
        encabezado.Children.Add(Encabezado(8, "margen", "HMargen", true));
        encabezado.Children.Add(Encabezado(9, "pct", "HPct", true, AyudaPorcentaje));
        encabezado.Children.Add(Encabezado(10, "rec", "HRecargo", true, AyudaRecargo));
        panel.Children.Add(Cabecera(encabezado));

        // The template ignores its item argument; ItemsControl gives each generated row its
        // RvpFilaDetalleVm as DataContext, so bindings inside CrearFilaDetalle resolve per row.
        var filas = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RvpFilaDetalleVm>((_, _) => CrearFilaDetalle())
        };
        filas.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilasDetalle"));
        panel.Children.Add(filas);

        var totales = NuevaFila(ColumnasDetalle);
        var etiqueta = Celda(0);
        // The label spans columns 0 to 5 (date through unit), leaving columns 6 to 10 for the
        // summed values.
        Grid.SetColumnSpan(etiqueta, 6);
        etiqueta.Text = "Total";
        totales.Children.Add(etiqueta);
        totales.Children.Add(CeldaTotal(6, "TSubtotal"));
        totales.Children.Add(CeldaTotal(7, "TCosto"));
        // Only margin, percentage and markup get the "neg" styling when the totals are negative.
        totales.Children.Add(CeldaTotal(8, "TMargen", true));
        totales.Children.Add(CeldaTotal(9, "TPct", true));
        totales.Children.Add(CeldaTotal(10, "TRecargo", true));
        panel.Children.Add(PieTotales(totales));

        var nota = new TextBlock { FontSize = 11.5, Margin = new Thickness(4, 6, 0, 0) };
        nota.Classes.Add("label");
        nota.Bind(TextBlock.TextProperty, new Binding("AvisoSinCosto"));
        // The note about sales without cost appears only while HayAviso is true.
        nota.Bind(Visual.IsVisibleProperty, new Binding("HayAviso"));
        panel.Children.Add(nota);

        return panel;
    }

    private static Control CrearVistaGeneral()
    {
        var panel = new StackPanel();
        panel.Bind(Visual.IsVisibleProperty, new Binding("EsGeneral"));

        var encabezado = NuevaFila(ColumnasGeneral);
        encabezado.Children.Add(Encabezado(0, "prod", "HProducto", false));
        encabezado.Children.Add(Encabezado(1, "cant", "HCantidad", true));
        encabezado.Children.Add(Encabezado(2, "unidad", "HUnidad", false));
        encabezado.Children.Add(Encabezado(3, "vunit", "HVentaUnit", true,
            "Precio promedio real al que se vendió cada unidad en el período"));
        encabezado.Children.Add(Encabezado(4, "sub", "HSubtotal", true));
        encabezado.Children.Add(Encabezado(5, "cunit", "HCostoUnit", true));
        encabezado.Children.Add(Encabezado(6, "costo", "HCostoTotal", true));
        encabezado.Children.Add(Encabezado(7, "margen", "HMargen", true));
        encabezado.Children.Add(Encabezado(8, "gunit", "HGananciaUnit", true, "Ganancia por unidad vendida"));
        encabezado.Children.Add(Encabezado(9, "pct", "HPct", true, AyudaPorcentaje));
        encabezado.Children.Add(Encabezado(10, "rec", "HRecargo", true, AyudaRecargo));
        panel.Children.Add(Cabecera(encabezado));

        var filas = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RvpFilaGeneralVm>((_, _) => CrearFilaGeneral())
        };
        filas.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilasGeneral"));
        panel.Children.Add(filas);

        var totales = NuevaFila(ColumnasGeneral);
        // Unlike the detail footer, this label is left-aligned and does not span; columns 2, 3, 5
        // and 8 (unit and per-unit values) are left empty in the footer.
        var etiqueta = Celda(0, false);
        etiqueta.Text = "Subtotal";
        totales.Children.Add(etiqueta);
        totales.Children.Add(CeldaTotal(1, "TCantidad"));
        totales.Children.Add(CeldaTotal(4, "TSubtotal"));
        totales.Children.Add(CeldaTotal(6, "TCosto"));
        totales.Children.Add(CeldaTotal(7, "TMargen", true));
        totales.Children.Add(CeldaTotal(9, "TPct", true));
        totales.Children.Add(CeldaTotal(10, "TRecargo", true));
        panel.Children.Add(PieTotales(totales));

        return panel;
    }

    /// <summary>
    /// ColumnDefinitions parses the comma-separated spec, so "*" and plain numbers become star and
    /// pixel widths.
    /// </summary>
    private static Grid NuevaFila(string columnas) =>
        new Grid { ColumnDefinitions = new ColumnDefinitions(columnas) };

    private static Border Cabecera(Grid fila)
    {
        var borde = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 4, 0, 4),
            Child = fila
        };
        // GetResourceObservable keeps the brush tied to the resource, so it updates if the
        // resource changes (for example on a theme switch) instead of being read once.
        borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("BotonBorde"));
        return borde;
    }

    private static Border PieTotales(Grid fila)
    {
        var borde = new Border
        {
            Padding = new Thickness(0, 6, 0, 6),
            CornerRadius = new CornerRadius(6),
            Child = fila
        };
        borde.Bind(Border.BackgroundProperty, borde.GetResourceObservable("SuperficieSuave"));
        return borde;
    }

    // Botón de encabezado: ordena por su criterio a través del comando del modelo.
    private static Button Encabezado(int columna, string criterio, string textoPath, bool derecha, string? ayuda = null)
    {
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding(textoPath));

        // The criterion string is what OrdenarCommand receives; the command is bound rather than
        // set, so it resolves against the report view model, since headers sit outside the
        // ItemsControl.
        var boton = new Button { CommandParameter = criterio, Content = texto };
        Grid.SetColumn(boton, columna);
        boton.Classes.Add("th");
        if (derecha)
            boton.Classes.Add("der");
        boton.Bind(Button.CommandProperty, new Binding("OrdenarCommand"));
        // A tooltip is attached only when help text is given; most headers have none.
        if (ayuda != null)
            ToolTip.SetTip(boton, ayuda);
        return boton;
    }

    private static TextBlock Celda(int columna, bool derecha = true)
    {
        var celda = new TextBlock();
        Grid.SetColumn(celda, columna);
        celda.Classes.Add("cel");
        if (derecha)
            celda.Classes.Add("der");
        // In this file Celda is used only for footer cells, so every cell it makes carries the
        // "tot" class.
        celda.Classes.Add("tot");
        return celda;
    }

    private static TextBlock CeldaTotal(int columna, string valorPath, bool marcarNegativo = false)
    {
        var celda = Celda(columna);
        if (marcarNegativo)
            celda.BindClass("neg", new Binding("TNegativo"), null!);
        celda.Bind(TextBlock.TextProperty, new Binding(valorPath));
        return celda;
    }
}
