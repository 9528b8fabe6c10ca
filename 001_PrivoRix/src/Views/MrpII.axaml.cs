/*
 * Builds the whole MRP II screen in code and binds every control by property path to whatever
 * DataContext is set on the view. The layout has a header with a recalculate button, a row of five
 * indicator cards, a tab control with six tabs and a status line at the bottom. ConstruirContenido
 * assembles these pieces from small static factories (cards, charts, week headers, row lists,
 * read-only grids and columns) that each return a ready control, often with its grid row or column
 * already set. Binding paths are plain strings, so a renamed view-model property only shows up at
 * runtime as an empty or fallback value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MrpIIView : UserControl
{
    /// <summary>
    /// One star unit: a column with this width takes whatever width the other columns leave. The
    /// Finanzas "Semana", Ritmo "Etapas" and Pronóstico "Producto" columns use it.
    /// </summary>
    private static readonly DataGridLength Estrella = new(1, DataGridLengthUnitType.Star);

    /// <summary>
    /// The content is built before the handlers are attached. Both handlers are registered for
    /// bubbling events on the control itself, so they receive LostFocus and KeyDown raised by any
    /// descendant, including text boxes created later by row templates.
    /// </summary>
    public MrpIIView()
    {
        ConstruirContenido();
        // Las celdas del plan se guardan al salir de ellas o con Enter.
        AddHandler(Avalonia.Input.InputElement.LostFocusEvent, OnPlanCeldaTextBoxSaveOnce, Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(Avalonia.Input.InputElement.KeyDownEvent, OnPlanCeldaKeyDownTab, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Grid placement: the header stays in row 0 by default, Indicadores sets row 1, and the tabs
    /// and status line are placed in rows 2 and 3 here. Only row 2 is star-sized, so the tabs take
    /// all the leftover height.
    /// </summary>
    private void ConstruirContenido()
    {
        // Scoped to this control's descendants: any TextBlock carrying the class "sem" gets a
        // minimum width of 106 plus a right margin of 6. That makes each week cell at least 112 px
        // wide, so week columns keep a steady width.
        var semana = new Style(x => x.OfType<TextBlock>().Class("sem"));
        semana.Setters.Add(new Setter(Layoutable.MinWidthProperty, 106d));
        semana.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)));
        semana.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        semana.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
        semana.Setters.Add(new Setter(TextBlock.FontSizeProperty, 11.5));
        Styles.Add(semana);

        // The order of Items fixes the tab indexes: 0 plan, 1 materials, 2 capacity, 3 finance, 4
        // takt, 5 forecast.
        var pestanas = new TabControl
        {
            Items =
            {
                PestanaPlan(),
                PestanaMateriales(),
                PestanaCapacidad(),
                PestanaFinanzas(),
                PestanaRitmo(),
                PestanaPronostico()
            }
        };
        // The selected tab is tied to the Pestania index, so its values must follow the Items
        // order above.
        pestanas.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("Pestania"));
        Grid.SetRow(pestanas, 2);

        var aviso = new AvisoLinea { Margin = new Thickness(2, 8, 2, 0), FontSize = 12 };
        // Two-way, so any change the AvisoLinea control makes to its own text is written back to
        // Estado.
        aviso.Bind(AvisoLinea.TextoProperty, new Binding("Estado") { Mode = BindingMode.TwoWay });
        aviso.Bind(AvisoLinea.EsErrorProperty, new Binding("EstadoEsError"));
        Grid.SetRow(aviso, 3);

        // Children are listed in row order, but their placement comes from the Grid.SetRow calls,
        // not from this list.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(18),
            Children = { Cabecera(), Indicadores(), pestanas, aviso }
        };
    }

    /// <summary>
    /// Title block plus the recalculate button. The button sits in the Auto column, so the
    /// description column takes the rest of the width.
    /// </summary>
    private static Grid Cabecera()
    {
        var icono = new PathIcon();
        icono.Classes.Add("btn-icon");
        // If there is no Application.Current, the key is missing, or the resource is not a
        // Geometry, the icon stays without data and the button shows only its text.
        if (Application.Current?.TryFindResource("IconBuscar", out var geometria) == true)
            icono.Data = geometria as Geometry;

        var recalcular = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { icono, new TextBlock { Text = "Recalcular" } }
            }
        };
        recalcular.Classes.Add("azul");
        recalcular.Bind(Button.CommandProperty, new Binding("CalcularCommand"));
        Grid.SetColumn(recalcular, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 0, 2, 10),
            Children =
            {
                new EncabezadoIndustria
                {
                    Clave = "Plan maestro (MRP II)",
                    Icono = "IconCalendario",
                    Descripcion = "Qué producir cada semana y lo que eso pide: materiales (con lo que llega y cuándo pedir), horas de cada máquina y plata. Ocho semanas desde la actual.",
                    Margin = new Thickness(0)
                },
                recalcular
            }
        };
    }

    /// <summary>
    /// Five equal star columns. Each Indicador call passes its own column index from 0 to 4.
    /// </summary>
    private static Grid Indicadores()
    {
        var indicadores = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                Indicador(0, "Productos en el plan", "KpiProducir", "IconProduccion", "#E67E22"),
                Indicador(1, "Órdenes por lanzar", "KpiPorLanzar", "IconPortapapelesTarea", "#2E86C1"),
                Indicador(2, "Insumos que faltarían", "KpiFaltan", "IconAlerta", "#D13438", "TextoPeligro"),
                Indicador(3, "Centros sobrecargados", "KpiSobrecarga", "IconVelocimetro", "#C77700", "TextoAdvertencia"),
                Indicador(4, "Margen del plan", "KpiMargen", "IconCalculadoraDinero", "#27AE60")
            }
        };
        Grid.SetRow(indicadores, 1);
        return indicadores;
    }

    /// <summary>
    /// ruta is the view-model path for the value. recursoValor is an optional resource key for the
    /// value brush; GetResourceObservable keeps the brush in sync when that resource changes. Only
    /// the two warning cards pass one, and the others keep the control's default brush.
    /// </summary>
    private static Border Indicador(int columna, string titulo, string ruta, string icono, string color, string? recursoValor = null)
    {
        var numero = new NumeroIndustria { Titulo = titulo, Icono = icono, Color = color };
        numero.Bind(NumeroIndustria.ValorProperty, new Binding(ruta));
        if (recursoValor != null)
            numero.Bind(NumeroIndustria.ValorBrushProperty, numero.GetResourceObservable(recursoValor));

        var tarjeta = Tarjeta(numero, new Thickness(14, 10, 14, 10));
        // Every card except the one in column 4 gets a right margin of 10, so gaps appear only
        // between cards. If the number of columns changes, this limit has to change with it.
        if (columna < 4)
            tarjeta.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(tarjeta, columna);
        return tarjeta;
    }

    /// <summary>
    /// Three rows: actions (row 0), the week header (which EncabezadoSemanas puts in row 1) and the
    /// scrolling plan rows (which Filas puts in row 2).
    /// </summary>
    private TabItem PestanaPlan()
    {
        // Lists the SemanasCombo entries by their Nombre. Its selection is written to
        // SemanaLanzar, which feeds the order-creation action bound to the "Crear órdenes" button.
        var producto = new ComboBox
        {
            DisplayMemberBinding = new Binding("Nombre"),
            MinWidth = 200,
            Margin = new Thickness(0, 0, 8, 4)
        };
        producto.Bind(ItemsControl.ItemsSourceProperty, new Binding("SemanasCombo"));
        producto.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SemanaLanzar"));

        var crear = new Button { Margin = new Thickness(0, 0, 0, 4), Content = new TextBlock { Text = "Crear órdenes" } };
        crear.Classes.Add("verde");
        crear.Bind(Button.CommandProperty, new Binding("LanzarCommand"));

        var sumar = new CheckBox { Margin = new Thickness(14, 0, 0, 4), Content = "Sumar el pronóstico" };
        // Bound to ConPronostico. The tooltip describes the rule: each week plans the larger of
        // the ordered quantity and the forecast.
        sumar.Bind(ToggleButton.IsCheckedProperty, new Binding("ConPronostico"));
        ToolTip.SetTip(sumar, "Para lo que se fabrica para stock: cada semana se planea lo pedido o lo pronosticado, lo que sea mayor. Apágalo si solo fabricas contra pedido. Cómo se pronostica: pestaña «Pronóstico».");

        var ayuda = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 4),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560,
            Text = "Cada celda es lo que se planea producir (parte igual a lo que se pide). Escribe otra cantidad para adelantar o nivelar la producción; vacía, vuelve a lo pedido. Azul = fijado a mano."
        };
        ayuda.Classes.Add("hint");

        var acciones = new WrapPanel
        {
            Margin = new Thickness(2, 0, 0, 8),
            Children =
            {
                new TextBlock
                {
                    Text = "Crear las órdenes de producción que faltan para",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 4)
                },
                producto,
                crear,
                sumar,
                ayuda
            }
        };

        // FuncDataTemplate<PlanFila> only matches PlanFila items. Its lambda ignores the item and
        // builds a fresh FilaPlan control for each row, and that control gets the item as its
        // DataContext.
        return new TabItem
        {
            Header = "Plan maestro",
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Margin = new Thickness(0, 8, 0, 0),
                Children =
                {
                    acciones,
                    EncabezadoSemanas(new Thickness(0, 0, 14, 4), PanelEncabezadoPlan, CeldaEncabezadoPlan),
                    Filas("Plan", new FuncDataTemplate<PlanFila>((_, _) => FilaPlan()))
                }
            }
        };
    }

    /// <summary>
    /// Same three-row layout as the plan tab. The note above the grid explains the projection:
    /// today's stock, minus plan demand, plus incoming purchase orders, for each week.
    /// </summary>
    private TabItem PestanaMateriales()
    {
        return new TabItem
        {
            Header = "Materiales por semana",
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Margin = new Thickness(0, 8, 0, 0),
                Children =
                {
                    Nota("Stock proyectado al final de cada semana: el de hoy − lo que pide el plan + lo que llega en órdenes de compra. Rojo: no alcanza; ámbar: bajo el mínimo. «Pedir» va en la semana en que hay que hacer el pedido (una semana antes, por el plazo de entrega).",
                        new Thickness(2, 0, 0, 8)),
                    EncabezadoSemanas(new Thickness(0, 0, 14, 4), PanelEncabezadoMateriales, CeldaEncabezadoMateriales),
                    Filas("Materiales", new FuncDataTemplate<MaterialFila>((_, _) => FilaMaterial()))
                }
            }
        };
    }

    /// <summary>
    /// The first row has a fixed height of 200 for the chart. The week header gets a top margin of
    /// 10 to separate it from the chart card.
    /// </summary>
    private TabItem PestanaCapacidad()
    {
        return new TabItem
        {
            Header = "Capacidad por semana",
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("200,Auto,*"),
                Margin = new Thickness(0, 8, 0, 0),
                Children =
                {
                    TarjetaGrafico("GraficoCapacidad", "Capacidad", "El plan no ocupa centros de trabajo."),
                    EncabezadoSemanas(new Thickness(0, 10, 14, 4), PanelEncabezadoCapacidad, CeldaEncabezadoCapacidad),
                    Filas("Capacidad", new FuncDataTemplate<CapacidadFila>((_, _) => FilaCapacidad()))
                }
            }
        };
    }

    /// <summary>
    /// Read-only weekly cost and revenue table under a chart. The Margen column uses a template so
    /// its cell can be more than plain text.
    /// </summary>
    private TabItem PestanaFinanzas()
    {
        var tabla = Tabla("Finanzas");
        tabla.Columns.Add(Columna("Semana", "Semana", Estrella, 150));
        tabla.Columns.Add(Columna("Materiales", "Materiales", DataGridLength.Auto, 110, numero: true));
        tabla.Columns.Add(Columna("Mano de obra", "ManoObra", DataGridLength.Auto, 110, numero: true));
        tabla.Columns.Add(Columna("Máquina", "Maquina", DataGridLength.Auto, 100, numero: true));
        tabla.Columns.Add(Columna("Costo", "Costo", DataGridLength.Auto, 110, numero: true));
        tabla.Columns.Add(Columna("Venta", "Venta", DataGridLength.Auto, 110, numero: true));
        tabla.Columns.Add(Columna("Compras a pagar", "Compras", DataGridLength.Auto, 120, numero: true));
        tabla.Columns.Add(ColumnaPlantilla("Margen", DataGridLength.Auto, 110,
            new FuncDataTemplate<FinanzasFila>((_, _) => CeldaMargen())));

        // The rows 260,12,* give the chart 260 px, a 12 px gap and the rest to the table. The
        // chart card has no row set, so it lands in row 0.
        var detalle = Tarjeta(tabla, new Thickness(4));
        Grid.SetRow(detalle, 2);

        return new TabItem
        {
            Header = "Plan financiero",
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("260,12,*"),
                Margin = new Thickness(0, 8, 0, 0),
                Children = { TarjetaGrafico("GraficoFinanzas", "", ""), detalle }
            }
        };
    }

    private TabItem PestanaRitmo()
    {
        // The chart card is moved to row 1, because row 0 holds the explanatory note.
        var grafico = TarjetaGrafico("GraficoRitmo", "Takt", "Aún no hay líneas con demanda y tiempos estándar.");
        Grid.SetRow(grafico, 1);

        var tabla = Tabla("Ritmo");
        // Eight columns with minimum widths add up to over 1100 px, so horizontal scrolling is
        // allowed when the tab is narrower than that.
        tabla.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        tabla.Columns.Add(ColumnaPlantilla("Línea (perfil)", DataGridLength.Auto, 180,
            new FuncDataTemplate<RitmoFila>((_, _) => CeldaLinea())));
        tabla.Columns.Add(Columna("Unidades/semana", "Unidades", DataGridLength.Auto, 110, numero: true));
        tabla.Columns.Add(Columna("Tiempo disponible", "Disponible", DataGridLength.Auto, 120));
        tabla.Columns.Add(Columna("Takt", "Takt", DataGridLength.Auto, 120));
        tabla.Columns.Add(Columna("Etapa más lenta", "Cuello", DataGridLength.Auto, 130));
        tabla.Columns.Add(Columna("Ciclo", "Ciclo", DataGridLength.Auto, 130));
        tabla.Columns.Add(ColumnaPlantilla("Estado", DataGridLength.Auto, 170,
            new FuncDataTemplate<RitmoFila>((_, _) => CeldaEstado())));
        tabla.Columns.Add(Columna("Cada etapa (por unidad)", "Etapas", Estrella, 260));

        // Placed in the same grid cell as the table, so it overlays the table when RitmoVacio is
        // true.
        var sinRitmo = new TextBlock
        {
            Text = "El plan no tiene productos con demanda en las próximas 4 semanas.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        sinRitmo.Classes.Add("label");
        sinRitmo.Bind(Visual.IsVisibleProperty, new Binding("RitmoVacio"));

        var detalle = Tarjeta(new Grid { Children = { tabla, sinRitmo } }, new Thickness(4));
        detalle.Margin = new Thickness(0, 10, 0, 0);
        Grid.SetRow(detalle, 2);

        return new TabItem
        {
            Header = "Ritmo (takt)",
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,230,*"),
                Margin = new Thickness(0, 8, 0, 0),
                Children =
                {
                    Nota("Takt = el tiempo disponible de la semana ÷ las unidades que pide el plan (promedio de 4 semanas): cada cuánto debe salir una unidad para cumplir. Se compara con la etapa más lenta de cada línea (su cuello de botella), contando la preparación. Si la línea comparte máquinas con otras, mira también la capacidad.",
                        new Thickness(2, 0, 2, 8)),
                    grafico,
                    detalle
                }
            }
        };
    }

    /// <summary>
    /// Row 0 holds method selection and explanation. Row 1 splits into a product list (column 0), a
    /// 14 px spacer and a detail card for the selected product (column 2).
    /// </summary>
    private TabItem PestanaPronostico()
    {
        var tituloMetodo = new TextBlock { Text = "Cómo pronostica la empresa" };
        tituloMetodo.Classes.Add("label");

        // Company-wide forecasting method, chosen from MetodosEmpresa. Its selection is written to
        // MetodoEmpresaSel.
        var metodo = new ComboBox { DisplayMemberBinding = new Binding("Nombre"), MinWidth = 380 };
        metodo.Bind(ItemsControl.ItemsSourceProperty, new Binding("MetodosEmpresa"));
        metodo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("MetodoEmpresaSel"));

        var resumen = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        resumen.Bind(TextBlock.TextProperty, new Binding("KpiPronostico"));

        var explicacionMetodo = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Bottom,
            Children =
            {
                Nota("En automático, cada producto prueba varios métodos con su propia historia: se esconden las últimas semanas, se pronostican y se comparan con lo real. Se queda el que menos se equivocó (con un año o más de historia puede ver qué meses se vende más o menos)."),
                resumen
            }
        };
        Grid.SetColumn(explicacionMetodo, 1);

        var configuracion = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(2, 0, 2, 10),
            Children =
            {
                new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 16, 0), Children = { tituloMetodo, metodo } },
                explicacionMetodo
            }
        };

        var tabla = Tabla("Pronosticos");
        tabla.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Row selection is tied to PronosticoSel, which drives the title of the detail card on the
        // right.
        tabla.Bind(DataGrid.SelectedItemProperty, new Binding("PronosticoSel"));
        tabla.Columns.Add(Columna("Producto", "Producto", Estrella, 180));
        tabla.Columns.Add(Columna("Método", "Metodo", DataGridLength.Auto, 150));
        tabla.Columns.Add(Columna("Historia", "Historia", DataGridLength.Auto, 80, numero: true));
        tabla.Columns.Add(ColumnaPlantilla("Error", DataGridLength.Auto, 70,
            new FuncDataTemplate<PronosticoFila>((_, _) => CeldaError())));
        tabla.Columns.Add(Columna("Próx. 4 semanas", "Proximas", DataGridLength.Auto, 120, numero: true));

        // Shares a Panel with the table, so it is drawn over it whenever SinPronosticos is true.
        var sinPronostico = new TextBlock
        {
            Text = "No hay productos con pronóstico: enciende «Sumar el pronóstico» o falta historia de ventas u órdenes.",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        sinPronostico.Classes.Add("label");
        sinPronostico.Bind(Visual.IsVisibleProperty, new Binding("SinPronosticos"));

        var productos = Tarjeta(new Panel { Children = { tabla, sinPronostico } }, new Thickness(4));

        var producto = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        producto.Classes.Add("section-title");
        // With no row selected the path cannot resolve, so the FallbackValue is shown instead of a
        // binding error.
        producto.Bind(TextBlock.TextProperty, new Binding("PronosticoSel.Producto") { FallbackValue = "" });

        var vista = new PronosticoVista { Height = 280 };
        vista.Bind(PronosticoVista.DatosProperty, new Binding("PronosticoVista"));

        var tituloMeses = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Text = "Cuánto se vende cada mes (100 % = un mes normal, sin la tendencia)"
        };
        tituloMeses.Classes.Add("label");

        var estacionalidad = new LienzoGrafico { Height = 230 };
        estacionalidad.Bind(LienzoGrafico.FuenteProperty, new Binding("GraficoMeses"));

        var meses = new StackPanel { Spacing = 2, Children = { tituloMeses, estacionalidad } };
        // The month chart and its title are shown only while GraficoMeses is non-null. The same
        // property feeds the chart itself.
        meses.Bind(Visual.IsVisibleProperty, new Binding("GraficoMeses") { Converter = ObjectConverters.IsNotNull });

        // Wrapped in a ScrollViewer because its stacked content has fixed-height parts (280 + 230
        // px plus text) that can exceed the available height.
        var seleccionado = Tarjeta(new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    producto,
                    vista,
                    NotaEnlazada("PronosticoLectura"),
                    NotaEnlazada("PronosticoComparacion"),
                    meses
                }
            }
        }, new Thickness(14));
        Grid.SetColumn(seleccionado, 2);

        var cuerpo = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,14,*"),
            Children = { productos, seleccionado }
        };
        Grid.SetRow(cuerpo, 1);

        return new TabItem
        {
            Header = "Pronóstico",
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Margin = new Thickness(0, 8, 0, 0),
                Children = { configuracion, cuerpo }
            }
        };
    }

    /// <summary>
    /// Wraps any control in a Border with the "card" class and the given padding. It sets no grid
    /// position, so callers place the result.
    /// </summary>
    private static Border Tarjeta(Control contenido, Thickness relleno)
    {
        var tarjeta = new Border { Padding = relleno, Child = contenido };
        tarjeta.Classes.Add("card");
        return tarjeta;
    }

    /// <summary>
    /// ruta names a chart object on the view model. Its Titulo and Subtitulo feed the header texts,
    /// and the defaults apply while ruta is null or unresolved. For example, before
    /// GraficoCapacidad exists, the capacity card reads "Capacidad" and "El plan no ocupa centros
    /// de trabajo." The returned card has no row set.
    /// </summary>
    private static Border TarjetaGrafico(string ruta, string tituloPorDefecto, string subtituloPorDefecto)
    {
        var titulo = new TextBlock { FontWeight = FontWeight.SemiBold };
        titulo.Bind(TextBlock.TextProperty, new Binding(ruta + ".Titulo") { FallbackValue = tituloPorDefecto });

        var subtitulo = new TextBlock { FontSize = 11 };
        subtitulo.Classes.Add("hint");
        subtitulo.Bind(TextBlock.TextProperty, new Binding(ruta + ".Subtitulo") { FallbackValue = subtituloPorDefecto });

        var grafico = new LienzoGrafico();
        grafico.Bind(LienzoGrafico.FuenteProperty, new Binding(ruta));
        Grid.SetRow(grafico, 1);

        return Tarjeta(new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                new StackPanel { Margin = new Thickness(4, 0, 0, 2), Children = { titulo, subtitulo } },
                grafico
            }
        }, new Thickness(10));
    }

    /// <summary>
    /// The panel and celda factories are called by the templates, once per ItemsControl and once
    /// per header item. So each tab gets its own panel and cell controls instead of sharing
    /// instances.
    /// </summary>
    private static Grid EncabezadoSemanas(Thickness margen, Func<Panel?> panel, Func<Control?> celda)
    {
        var semanas = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(panel),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => celda())
        };
        semanas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Encabezados"));
        Grid.SetColumn(semanas, 1);

        // The first 250 px column is left empty so the week cells start to its right. They line up
        // with the rows below only if the row templates reserve the same width.
        var encabezado = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("250,*"),
            Margin = margen,
            Children = { semanas }
        };
        // Placed in row 1 here, and the tabs rely on that rather than setting the row themselves.
        Grid.SetRow(encabezado, 1);
        return encabezado;
    }

    /// <summary>
    /// ruta is the view-model collection to list, and plantilla builds one control per item. The
    /// ScrollViewer allows horizontal scrolling for wide rows, and the result is fixed to row 2.
    /// </summary>
    private static ScrollViewer Filas(string ruta, IDataTemplate plantilla)
    {
        var filas = new ItemsControl { ItemTemplate = plantilla };
        filas.Bind(ItemsControl.ItemsSourceProperty, new Binding(ruta));

        var desplazable = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = filas
        };
        Grid.SetRow(desplazable, 2);
        return desplazable;
    }

    /// <summary>
    /// Read-only DataGrid with all grid lines and a transparent background, bound to the collection
    /// at ruta. Columns are added by the caller.
    /// </summary>
    private static DataGrid Tabla(string ruta)
    {
        var tabla = new DataGrid
        {
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            Background = Brushes.Transparent
        };
        tabla.Bind(DataGrid.ItemsSourceProperty, new Binding(ruta));
        return tabla;
    }

    /// <summary>
    /// Text column bound to ruta with the given width and minimum width. numero adds the "num" cell
    /// class, so numeric columns can be styled apart from text columns.
    /// </summary>
    private static DataGridTextColumn Columna(string encabezado, string ruta, DataGridLength ancho, double minimo, bool numero = false)
    {
        var columna = new DataGridTextColumn
        {
            Header = encabezado,
            Binding = new Binding(ruta),
            Width = ancho,
            MinWidth = minimo
        };
        if (numero)
            columna.CellStyleClasses.Add("num");
        return columna;
    }

    /// <summary>
    /// Column whose cells come from a data template. It is used where a cell needs more than a
    /// bound string, such as the margin, error or status cells.
    /// </summary>
    private static DataGridTemplateColumn ColumnaPlantilla(string encabezado, DataGridLength ancho, double minimo, IDataTemplate plantilla)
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
    /// Static hint text. The default margin is zero on all sides.
    /// </summary>
    private static TextBlock Nota(string texto, Thickness margen = default)
    {
        var nota = new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, Margin = margen };
        nota.Classes.Add("hint");
        return nota;
    }

    /// <summary>
    /// Hint text whose content follows the view-model property at ruta.
    /// </summary>
    private static TextBlock NotaEnlazada(string ruta)
    {
        var nota = new TextBlock { TextWrapping = TextWrapping.Wrap };
        nota.Classes.Add("hint");
        nota.Bind(TextBlock.TextProperty, new Binding(ruta));
        return nota;
    }
}
