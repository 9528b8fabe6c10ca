/*
 * Builds the production report screen entirely in code. InitializeComponent registers three local
 * styles, then fills a five-row grid with a header with actions, period, date and client filters,
 * five total cards, a four-tab detail area and a status line. Every control gets its data by
 * binding to a property name on the DataContext, so the view keeps no data of its own. The static
 * helpers below each build one kind of control and attach its binding, and icons and colours are
 * looked up as resources by key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class InformeProduccionView : UserControl
{
    /// <summary>
    /// Auto sizes a column to its content, while Estrella takes the remaining width; each grid
    /// gives it to its one wide text column.
    /// </summary>
    private static readonly DataGridLength Auto = DataGridLength.Auto;
    private static readonly DataGridLength Estrella = new DataGridLength(1, DataGridLengthUnitType.Star);

    /// <summary>
    /// The "*" row (index 3) holds the tab card, so it absorbs the spare height. The empty-state
    /// message shares that card's Grid cell and draws over the tabs. The status line binds Estado
    /// TwoWay, so changes made by AvisoLinea are written back to the view model.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<Border>().Class("total-card"))
        {
            Setters = { new Setter(Border.PaddingProperty, new Thickness(12, 10, 12, 10)) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("total-valor"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 20d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("chip-periodo"))
        {
            Setters =
            {
                new Setter(Button.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(Button.PaddingProperty, new Thickness(13, 5, 13, 5)),
                new Setter(Button.FontSizeProperty, 12d),
                new Setter(Button.MarginProperty, new Thickness(0, 0, 6, 0))
            }
        });

        var raiz = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(18)
        };
        Content = raiz;

        // Encabezado: título y acciones
        var encabezado = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 0, 2, 10)
        };
        Grid.SetRow(encabezado, 0);
        raiz.Children.Add(encabezado);

        var iconoTitulo = new PathIcon { Data = BuscarGeometria("IconGraficoMultiple") };
        iconoTitulo.Classes.Add("title-icon");
        var titulo = new TextBlock { Text = "Informe de producción" };
        titulo.Classes.Add("page-title");
        var subtitulo = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Lo producido en el período, a cuánto se vendió (al precio de cada cliente) y cuánto dejó."
        };
        subtitulo.Classes.Add("label");
        encabezado.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            Children =
            {
                iconoTitulo,
                new StackPanel { Spacing = 2, Children = { titulo, subtitulo } }
            }
        });

        var acciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(acciones, 1);
        acciones.Children.Add(CrearBotonAccion("turquesa", "ImprimirCommand",
            "El informe completo en hoja carta", "IconImprimir", "Imprimir"));
        acciones.Children.Add(CrearBotonAccion("verde", "ExportarCommand",
            "Exporta a Excel la pestaña que estás viendo", "IconFlechaTendencia", "Exportar a Excel"));
        encabezado.Children.Add(acciones);

        // Filtros: período, fechas y cliente
        var filtros = new WrapPanel();
        var tarjetaFiltros = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 10),
            Child = filtros
        };
        tarjetaFiltros.Classes.Add("card");
        Grid.SetRow(tarjetaFiltros, 1);
        raiz.Children.Add(tarjetaFiltros);

        filtros.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 12, 6),
            Children =
            {
                CrearChipPeriodo("Hoy", "PeriodoHoyCommand"),
                CrearChipPeriodo("Esta semana", "PeriodoSemanaCommand"),
                CrearChipPeriodo("Este mes", "PeriodoMesCommand"),
                CrearChipPeriodo("Mes anterior", "PeriodoMesAnteriorCommand")
            }
        });
        filtros.Children.Add(CrearCampoFecha("Desde", "Desde"));
        filtros.Children.Add(CrearCampoFecha("Hasta", "Hasta"));

        var comboCliente = new ComboBox();
        comboCliente.Bind(ComboBox.ItemsSourceProperty, new Binding("ClientesFiltro"));
        comboCliente.Bind(ComboBox.SelectedItemProperty, new Binding("ClienteSel"));
        comboCliente.DisplayMemberBinding = new Binding("Nombre");
        comboCliente.HorizontalAlignment = HorizontalAlignment.Stretch;
        filtros.Children.Add(new StackPanel
        {
            Spacing = 4,
            Width = 260,
            Margin = new Thickness(0, 0, 10, 6),
            Children = { CrearEtiqueta("Cliente"), comboCliente }
        });

        // Tarjetas de totales
        var totales = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(totales, 2);
        raiz.Children.Add(totales);

        var separacion = new Thickness(0, 0, 10, 0);
        totales.Children.Add(CrearTarjetaTotal(0, separacion, "TextoVioleta", "Producido",
            "ProducidoTxt", true, CrearDetalle("OrdenesTxt")));
        totales.Children.Add(CrearTarjetaTotal(1, separacion, "Acento", "Valor (neto)",
            "ValorTxt", false, CrearDetalle("ValorDetalle", recortar: true)));
        totales.Children.Add(CrearTarjetaTotal(2, separacion, "TextoAdvertencia", "Costo de producción",
            "CostoTxt", false, CrearDetalleFijo("según las recetas")));
        totales.Children.Add(CrearTarjetaTotal(3, separacion, "VerdeTotal", "Ganancia",
            "GananciaTxt", false, CrearDetalle("MargenTxt")));
        totales.Children.Add(CrearTarjetaTotal(4, new Thickness(0), "TextoPeligro", "Mermas",
            "MermaTxt", false, CrearDetalle("MermaDetalle")));

        // Pestañas con el detalle
        var pestanas = new TabControl();
        pestanas.Bind(TabControl.SelectedIndexProperty, new Binding("Pestania"));

        var grillaProductos = CrearGrilla("Productos");
        grillaProductos.Columns.Add(ColumnaTexto("Producto", "Producto", Estrella, 170, numerica: false));
        grillaProductos.Columns.Add(ColumnaTexto("Producido", "ProducidoTxt", Auto, 100));
        grillaProductos.Columns.Add(ColumnaTexto("A clientes", "ClientesTxt", Auto, 100));
        grillaProductos.Columns.Add(ColumnaTexto("Local", "LocalTxt", Auto, 90));
        grillaProductos.Columns.Add(ColumnaTexto("Valor neto", "ValorTxt", Auto, 110, ordenarPor: "Valor"));
        grillaProductos.Columns.Add(ColumnaTexto("Costo", "CostoTxt", Auto, 100));
        grillaProductos.Columns.Add(ColumnaTexto("Ganancia", "GananciaTxt", Auto, 110, ordenarPor: "Ganancia"));
        grillaProductos.Columns.Add(ColumnaPlantilla("Margen", Auto, 90,
            new FuncDataTemplate<InfProductoRow>((_, _) => CrearCelda("MargenTxt"))));
        grillaProductos.Columns.Add(ColumnaTexto("Merma", "MermaTxt", Auto, 110));
        pestanas.Items.Add(new TabItem { Header = "Por producto", Content = grillaProductos });

        var grillaClientes = CrearGrilla("Clientes");
        var columnaCliente = ColumnaPlantilla("Cliente", Estrella, 200,
            new FuncDataTemplate<InfClienteRow>((_, _) => CrearCelda("Cliente")));
        columnaCliente.SortMemberPath = "Cliente";
        grillaClientes.Columns.Add(columnaCliente);
        grillaClientes.Columns.Add(ColumnaTexto("Órdenes", "Ordenes", Auto, 80));
        grillaClientes.Columns.Add(ColumnaTexto("Cantidad", "Cantidad", Auto, 120, numerica: false));
        grillaClientes.Columns.Add(ColumnaTexto("Valor neto", "ValorTxt", Auto, 110, ordenarPor: "Valor"));
        grillaClientes.Columns.Add(ColumnaTexto("Costo", "CostoTxt", Auto, 100));
        grillaClientes.Columns.Add(ColumnaTexto("Ganancia", "GananciaTxt", Auto, 110, ordenarPor: "Ganancia"));
        grillaClientes.Columns.Add(ColumnaPlantilla("Margen", Auto, 90,
            new FuncDataTemplate<InfClienteRow>((_, _) => CrearCelda("MargenTxt"))));
        grillaClientes.Columns.Add(ColumnaTexto("% del total", "ParticipacionTxt", Auto, 100));
        grillaClientes.Columns.Add(ColumnaTexto("Facturado", "FacturadoTxt", Auto, 110));
        pestanas.Items.Add(new TabItem { Header = "Por cliente", Content = grillaClientes });

        var grafico = new LienzoGrafico
        {
            Height = 210,
            Margin = new Thickness(6, 6, 6, 4)
        };
        grafico.Bind(LienzoGrafico.FuenteProperty, new Binding("Grafico"));
        Grid.SetRow(grafico, 0);
        var grillaDias = CrearGrilla("Dias");
        Grid.SetRow(grillaDias, 1);
        grillaDias.Columns.Add(ColumnaTexto("Fecha", "Fecha", Auto, 140, numerica: false));
        grillaDias.Columns.Add(ColumnaTexto("Órdenes", "Ordenes", Auto, 80));
        grillaDias.Columns.Add(ColumnaTexto("Producido", "Cantidad", Estrella, 150, numerica: false));
        grillaDias.Columns.Add(ColumnaTexto("Valor neto", "ValorTxt", Auto, 110));
        grillaDias.Columns.Add(ColumnaTexto("Costo", "CostoTxt", Auto, 100));
        grillaDias.Columns.Add(ColumnaTexto("Ganancia", "GananciaTxt", Auto, 110));
        pestanas.Items.Add(new TabItem
        {
            Header = "Por día",
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children = { grafico, grillaDias }
            }
        });

        var explicacionInsumos = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 6, 8, 4),
            Text = "Lo que se consumió según las recetas de lo producido. Compáralo con lo que salió de bodega para detectar desperdicio."
        };
        explicacionInsumos.Classes.Add("hint");
        var grillaInsumos = CrearGrilla("Insumos");
        Grid.SetRow(grillaInsumos, 1);
        grillaInsumos.Columns.Add(ColumnaTexto("Insumo", "Insumo", Estrella, 200, numerica: false));
        grillaInsumos.Columns.Add(ColumnaTexto("Consumo", "ConsumoTxt", Auto, 140));
        grillaInsumos.Columns.Add(ColumnaTexto("Costo neto", "CostoTxt", Auto, 120, ordenarPor: "Costo"));
        pestanas.Items.Add(new TabItem
        {
            Header = "Insumos consumidos",
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children = { explicacionInsumos, grillaInsumos }
            }
        });

        var mensajeVacio = new TextBlock
        {
            Margin = new Thickness(0, 40, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        mensajeVacio.Bind(TextBlock.TextProperty, new Binding("Mensaje"));
        mensajeVacio.Bind(TextBlock.IsVisibleProperty, new Binding("Mensaje.Length"));
        mensajeVacio.Classes.Add("label");

        var tarjetaPestanas = new Border
        {
            Padding = new Thickness(4),
            Child = new Grid { Children = { pestanas, mensajeVacio } }
        };
        tarjetaPestanas.Classes.Add("card");
        Grid.SetRow(tarjetaPestanas, 3);
        raiz.Children.Add(tarjetaPestanas);

        // Aviso al pie
        var aviso = new AvisoLinea();
        aviso.Bind(AvisoLinea.TextoProperty, new Binding("Estado") { Mode = BindingMode.TwoWay });
        aviso.Bind(AvisoLinea.EsErrorProperty, new Binding("EstadoEsError"));
        Grid.SetRow(aviso, 4);
        aviso.Margin = new Thickness(0, 6, 0, 0);
        aviso.FontSize = 12;
        raiz.Children.Add(aviso);
    }

    /// <summary>
    /// Yields null when there is no current Application, the key is absent or the resource is not a
    /// Geometry; the icon then shows no path.
    /// </summary>
    private static Geometry? BuscarGeometria(string clave) =>
        Application.Current?.FindResource(clave) as Geometry;

    private static TextBlock CrearEtiqueta(string texto)
    {
        var etiqueta = new TextBlock { Text = texto };
        etiqueta.Classes.Add("label");
        return etiqueta;
    }

    /// <summary>
    /// clase is a style class name, and comando names a command property on the DataContext rather
    /// than passing a command object.
    /// </summary>
    private static Button CrearBotonAccion(string clase, string comando, string ayuda, string icono, string texto)
    {
        var boton = new Button();
        boton.Classes.Add(clase);
        boton.Bind(Button.CommandProperty, new Binding(comando));
        // The tooltip text is fixed here, not bound.
        ToolTip.SetTip(boton, ayuda);

        var iconoBoton = new PathIcon { Data = BuscarGeometria(icono) };
        iconoBoton.Classes.Add("btn-icon");
        boton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { iconoBoton, new TextBlock { Text = texto } }
        };
        return boton;
    }

    private static Button CrearChipPeriodo(string texto, string comando)
    {
        var chip = new Button { Content = texto };
        chip.Classes.Add("chip-periodo");
        chip.Bind(Button.CommandProperty, new Binding(comando));
        return chip;
    }

    private static StackPanel CrearCampoFecha(string texto, string enlace)
    {
        var selector = new SelectorFecha();
        selector.Bind(SelectorFecha.FechaProperty, new Binding(enlace));
        // Rango receives the same text as the visible label, for example "Desde".
        selector.Rango = texto;
        selector.MinWidth = 140;
        return new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 10, 6),
            Children = { CrearEtiqueta(texto), selector }
        };
    }

    /// <summary>
    /// The row of cards is laid out by the caller: columna picks the cell and margen gives the gap,
    /// which is zero for the last card.
    /// </summary>
    private static Border CrearTarjetaTotal(int columna, Thickness margen, string color, string etiqueta,
        string valor, bool recortarValor, TextBlock detalle)
    {
        var barra = new Border { CornerRadius = new CornerRadius(2) };
        // The resource observable updates the brush whenever the resource under that key changes,
        // so the bar and value follow a theme switch.
        barra.Bind(Border.BackgroundProperty, barra.GetResourceObservable(color));

        var textoValor = new TextBlock();
        textoValor.Classes.Add("total-valor");
        textoValor.Bind(TextBlock.TextProperty, new Binding(valor));
        textoValor.Bind(TextBlock.ForegroundProperty, textoValor.GetResourceObservable(color));
        if (recortarValor)
            textoValor.TextTrimming = TextTrimming.CharacterEllipsis;

        var datos = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(12, 0, 0, 0),
            Children = { CrearEtiqueta(etiqueta), textoValor, detalle }
        };
        // This puts the text in column 1 of the "4,*" grid, leaving column 0 as a 4-pixel coloured
        // strip for the bar.
        Grid.SetColumn(datos, 1);

        var tarjeta = new Border
        {
            Margin = margen,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("4,*"),
                Children = { barra, datos }
            }
        };
        tarjeta.Classes.Add("card");
        tarjeta.Classes.Add("total-card");
        Grid.SetColumn(tarjeta, columna);
        return tarjeta;
    }

    private static TextBlock CrearDetalleFijo(string texto)
    {
        var detalle = new TextBlock { FontSize = 11, Opacity = 0.7, Text = texto };
        detalle.Classes.Add("label");
        return detalle;
    }

    private static TextBlock CrearDetalle(string enlace, bool recortar = false)
    {
        var detalle = new TextBlock { FontSize = 11, Opacity = 0.7 };
        detalle.Classes.Add("label");
        detalle.Bind(TextBlock.TextProperty, new Binding(enlace));
        if (recortar)
            detalle.TextTrimming = TextTrimming.CharacterEllipsis;
        return detalle;
    }

    private static DataGrid CrearGrilla(string origen)
    {
        var grilla = new DataGrid
        {
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // origen names a collection property on the DataContext, for example "Productos".
        grilla.Bind(DataGrid.ItemsSourceProperty, new Binding(origen));
        return grilla;
    }

    private static DataGridTextColumn ColumnaTexto(string encabezado, string enlace, DataGridLength ancho,
        double minimo, bool numerica = true, string? ordenarPor = null)
    {
        var columna = new DataGridTextColumn
        {
            Header = encabezado,
            Binding = new Binding(enlace),
            Width = ancho,
            MinWidth = minimo
        };
        // Sorting then uses a different property than the displayed text, for example "Valor" for
        // the "ValorTxt" column.
        if (ordenarPor != null)
            columna.SortMemberPath = ordenarPor;
        // numerica defaults to true, so text columns such as names or dates must pass false to
        // avoid the "num" cell class.
        if (numerica)
            columna.CellStyleClasses.Add("num");
        return columna;
    }

    private static DataGridTemplateColumn ColumnaPlantilla(string encabezado, DataGridLength ancho,
        double minimo, IDataTemplate plantilla)
    {
        return new DataGridTemplateColumn
        {
            Header = encabezado,
            Width = ancho,
            MinWidth = minimo,
            CellTemplate = plantilla
        };
    }

    /// <summary>
    /// In template columns the cell's DataContext is the row item, so enlace resolves against the
    /// row, not the view model.
    /// </summary>
    private static Control CrearCelda(string enlace)
    {
        var celda = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        celda.Bind(TextBlock.TextProperty, new Binding(enlace));
        return celda;
    }
}
