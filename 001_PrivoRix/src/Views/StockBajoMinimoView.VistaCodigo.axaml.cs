/*
 * Builds the whole stock-levels screen in code: a page header and a two-tab control (low-stock
 * report and level configuration), with a confirmation dialog overlaid on top in the same cell.
 * Every value shown or edited reaches the screen through bindings by property path against the
 * DataContext, so the view itself holds no data. Helper builders create labels, search boxes,
 * level boxes, columns and badges so that both tabs share one look. The two data grids are
 * registered in a NameScope that is attached to the control and completed only after the full tree
 * exists. The constructor builds this tree before calling InitializeComponent.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class StockBajoMinimoView : UserControl
{
    /// <summary>
    /// Shared brushes used by the alert icons, the help-text badges and the dialog backdrop. Each
    /// is immutable, so one instance serves every control that uses it.
    /// </summary>
    private static readonly IBrush Ambar = new ImmutableSolidColorBrush(0xFFFFC107);
    private static readonly IBrush AmarilloCritico = new ImmutableSolidColorBrush(0xFFF5C400);
    private static readonly IBrush TextoInsignia = new ImmutableSolidColorBrush(0xFF212529);
    /// <summary>
    /// Fills the whole overlay behind the confirmation card, see CrearDialogo.
    /// </summary>
    private static readonly IBrush FondoVelo = new ImmutableSolidColorBrush(0x66000000);

    public StockBajoMinimoView()
    {
        // Content, styles and the name scope are all in place before InitializeComponent runs.
        ConstruirVista();
        InitializeComponent();
    }

    /// <summary>
    /// Assembles the visual tree top-down and assigns it to Content. The order matters in two
    /// places: styles are added first so the classes they target take effect when the controls
    /// appear, and the name scope is attached and completed last, after both tab builders have
    /// registered their grids in it.
    /// </summary>
    private void ConstruirVista()
    {
        AgregarEstilos();

        // Passed into both tab builders, which register their DataGrid under a fixed name so it
        // can later be found by that name.
        var nombres = new NameScope();

        var encabezado = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            Margin = new Thickness(2, 0, 0, 10)
        };
        // The attached row takes effect once the panel is added to the main grid below: row 0 is
        // Auto-sized for the header, row 1 takes the rest.
        Grid.SetRow(encabezado, 0);
        var iconoTitulo = new PathIcon { Data = Icono("IconParametros") };
        iconoTitulo.Classes.Add("title-icon");
        // Binds to a theme resource rather than copying it, so the icon colour follows later
        // changes to that resource.
        Recurso(iconoTitulo, TemplatedControl.ForegroundProperty, "Acento");
        encabezado.Children.Add(iconoTitulo);
        var titulo = new TextBlock { Text = "Niveles de Stock", VerticalAlignment = VerticalAlignment.Center };
        titulo.Classes.Add("page-title");
        encabezado.Children.Add(titulo);

        var pestanas = new TabControl();
        Grid.SetRow(pestanas, 1);
        // The index maps to the order of the Items.Add calls below: 0 is the report tab and 1 is
        // the configuration tab. Reordering those calls changes what each PestanaSeleccionada
        // value selects.
        pestanas.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("PestanaSeleccionada"));
        pestanas.Items.Add(CrearPestanaInforme(nombres));
        pestanas.Items.Add(CrearPestanaConfig(nombres));

        var principal = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(18)
        };
        principal.Children.Add(encabezado);
        principal.Children.Add(pestanas);

        // A Panel stacks all its children in the same area. The dialog is added after the main
        // grid, so it is drawn above it and covers it while visible.
        var raiz = new Panel();
        raiz.Children.Add(principal);
        raiz.Children.Add(CrearDialogo());
        Content = raiz;

        // The scope is attached to this control and then completed. Any Register call made after
        // Complete would not be accepted, so both grids must already be registered by this point.
        NameScope.SetNameScope(this, nombres);
        nombres.Complete();
    }

    /// <summary>
    /// Adds the view-local styles for the custom classes used here: link-style buttons, compact
    /// row-action buttons, and the narrow centred level boxes.
    /// </summary>
    private void AgregarEstilos()
    {
        // The background and border of a Button are drawn by the presenter inside its template, so
        // this selector reaches into the template part named PART_ContentPresenter to clear them
        // for link-style buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("enlace").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("enlace"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)
            }
        });
        // While the pointer is over a link-style button, every TextBlock inside it is underlined,
        // giving the usual hyperlink feedback.
        Styles.Add(new Style(x => x.OfType<Button>().Class("enlace").Class(":pointerover").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Underline)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("fila-accion"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3, 6, 3)),
                new Setter(Layoutable.MinHeightProperty, 0d)
            }
        });
        // Applies to the three bulk-level boxes built by CajaNivel. The dash placeholder marks an
        // empty field, which the help text describes as "not used".
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("nivel"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 84d),
                new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center),
                new Setter(TextBox.PlaceholderTextProperty, "—"),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)
            }
        });
    }

    /// <summary>
    /// Builds the report tab as three stacked rows: a summary with the total restock cost and
    /// counts, a filter card with the consumption period and search, and the report grid filling
    /// the remaining height.
    /// </summary>
    private TabItem CrearPestanaInforme(NameScope nombres)
    {
        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        cabecera.Children.Add(new PathIcon { Data = Icono("IconAlerta"), Width = 13, Height = 13, Foreground = Ambar });
        cabecera.Children.Add(new TextBlock { Text = "Informe de stock bajo", VerticalAlignment = VerticalAlignment.Center });

        var contenido = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(0, 10, 0, 0)
        };

        // Resumen superior
        var resumen = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 0, 2, 10)
        };
        Grid.SetRow(resumen, 0);

        var alertas = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(alertas, 0);
        alertas.Children.Add(new PathIcon { Data = Icono("IconAlerta"), Width = 15, Height = 15, Foreground = Ambar });
        alertas.Children.Add(new TextBlock
        {
            Text = "Alertas de stock",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        resumen.Children.Add(alertas);

        // Right column of the summary, Auto-sized so the cost figure gets its full width and the
        // title column takes the rest.
        var totales = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 1 };
        Grid.SetColumn(totales, 1);
        var etiquetaCosto = Etiqueta("Costo estimado reposición");
        etiquetaCosto.HorizontalAlignment = HorizontalAlignment.Right;
        totales.Children.Add(etiquetaCosto);
        var costo = new TextBlock
        {
            FontSize = 21,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The text comes straight from CostoReposicionTotal, so any formatting of the amount is
        // done in the bound source.
        costo.Bind(TextBlock.TextProperty, new Binding("CostoReposicionTotal"));
        Recurso(costo, TextBlock.ForegroundProperty, "TextoAdvertencia");
        totales.Children.Add(costo);

        // Product, critical and low counts on one line, separated by middle dots. Each count gets
        // its own colour resource.
        var conteos = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var productos = new TextBlock { FontSize = 11 };
        productos.Bind(TextBlock.TextProperty, new Binding("ResumenProductos"));
        conteos.Children.Add(productos);
        conteos.Children.Add(new TextBlock { Text = "·", FontSize = 11 });
        var criticos = new TextBlock { FontSize = 11 };
        criticos.Bind(TextBlock.TextProperty, new Binding("ResumenCriticos"));
        Recurso(criticos, TextBlock.ForegroundProperty, "TextoPeligro");
        conteos.Children.Add(criticos);
        conteos.Children.Add(new TextBlock { Text = "·", FontSize = 11 });
        var bajos = new TextBlock { FontSize = 11 };
        bajos.Bind(TextBlock.TextProperty, new Binding("ResumenBajos"));
        Recurso(bajos, TextBlock.ForegroundProperty, "TextoAdvertencia");
        conteos.Children.Add(bajos);
        totales.Children.Add(conteos);
        resumen.Children.Add(totales);
        contenido.Children.Add(resumen);

        // Filtros
        var tarjetaFiltros = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 10)
        };
        tarjetaFiltros.Classes.Add("card");
        Grid.SetRow(tarjetaFiltros, 1);

        // Star columns share the card width in proportion. For example, 1200 px splits into 300,
        // 500, 200 and 200; the consult button sits in the third column.
        var filtros = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,5*,2*,2*") };

        var historico = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(historico, 0);
        historico.Children.Add(Etiqueta("Histórico para calcular consumo"));
        // Each option is displayed through its Nombre property. The selected item is written back
        // to HistoricoSeleccionado.
        var periodos = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DisplayMemberBinding = new Binding("Nombre")
        };
        periodos.Bind(ItemsControl.ItemsSourceProperty, new Binding("OpcionesHistorico"));
        periodos.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("HistoricoSeleccionado"));
        historico.Children.Add(periodos);
        filtros.Children.Add(historico);

        var filtro = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(filtro, 1);
        filtro.Children.Add(Etiqueta("Filtrar"));
        filtro.Children.Add(CajaBusqueda("FiltroInforme"));
        filtros.Children.Add(filtro);

        var consultar = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(consultar, 2);
        consultar.Classes.Add("azul");
        // The command is bound rather than handled here, so the button's enabled state follows the
        // command's CanExecute.
        consultar.Bind(Button.CommandProperty, new Binding("ConsultarCommand"));
        consultar.Content = ContenidoBoton("IconBuscar", "Consultar");
        filtros.Children.Add(consultar);

        tarjetaFiltros.Child = filtros;
        contenido.Children.Add(tarjetaFiltros);

        // Tabla del informe
        var tarjetaTabla = new Border { Padding = new Thickness(0) };
        tarjetaTabla.Classes.Add("card");
        Grid.SetRow(tarjetaTabla, 2);

        // The table header takes the Auto row, and the grid area with its empty message fills the
        // star row.
        var cuerpo = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        cuerpo.Children.Add(CabeceraTabla("Productos a reponer", "ResumenInforme"));

        // A single-cell grid so the empty-state message can sit over the DataGrid in the same
        // area.
        var zonaTabla = new Grid();
        Grid.SetRow(zonaTabla, 1);

        // Read-only because this tab only reports. The same name is registered in the scope on the
        // next line so it can be found later.
        var tablaInforme = new DataGrid
        {
            Name = "TablaInforme",
            IsReadOnly = true,
            CanUserSortColumns = true,
            Background = Brushes.Transparent,
            Margin = new Thickness(4, 0, 4, 4)
        };
        nombres.Register("TablaInforme", tablaInforme);
        tablaInforme.Bind(DataGrid.ItemsSourceProperty, new Binding("FilasInforme"));
        tablaInforme.Bind(DataGrid.SelectedItemProperty, new Binding("FilaSeleccionada"));
        // Each grid row's background is bound to the Fondo property of the item it shows.
        tablaInforme.Styles.Add(EstiloFila());

        // Arguments are header, column tag, sort path, width, minimum width and cell factory. The
        // sort path can differ from what the cell shows: Estado sorts by EstadoOrden and Días
        // rest. by DiasOrden, so ordering comes from those properties rather than from the
        // displayed text.
        tablaInforme.Columns.Add(ColumnaPlantilla<StockBajoRow>("Código", "codigo", "Codigo", DataGridLength.Auto, 80, CeldaInformeCodigo));
        tablaInforme.Columns.Add(ColumnaPlantilla<StockBajoRow>("Producto", "nombre", "Nombre", Estrella(), 200, CeldaInformeProducto));
        tablaInforme.Columns.Add(ColumnaPlantilla<StockBajoRow>("Categoría", "categoria", "Categoria", DataGridLength.Auto, 95, CeldaInformeCategoria));
        tablaInforme.Columns.Add(ColumnaPlantilla<StockBajoRow>("Estado", "estado", "EstadoOrden", DataGridLength.Auto, 90, CeldaInformeEstado));
        tablaInforme.Columns.Add(ColumnaPlantilla<StockBajoRow>("Stock", "stock", "Stock", DataGridLength.Auto, 70, CeldaInformeStock));
        // Plain numeric columns display and sort on the same property path.
        tablaInforme.Columns.Add(ColumnaNumerica("Mín", "minimo", "Minimo", 60));
        tablaInforme.Columns.Add(ColumnaNumerica("Crít", "critico", "Critico", 60));
        tablaInforme.Columns.Add(ColumnaNumerica("Consumo/mes", "consumo", "ConsumoMensual", 100));
        tablaInforme.Columns.Add(ColumnaPlantilla<StockBajoRow>("Días rest.", "dias", "DiasOrden", DataGridLength.Auto, 100, CeldaInformeDias));
        tablaInforme.Columns.Add(ColumnaPlantilla<StockBajoRow>("A reponer", "sugerido", "Sugerido", DataGridLength.Auto, 105, CeldaInformeSugerido));
        tablaInforme.Columns.Add(ColumnaPlantilla<StockBajoRow>("Costo Rep.", "costo_rep", "CostoReposicion", DataGridLength.Auto, 115, CeldaInformeCosto));
        // Built inline because it has no sort path and sorting is turned off for it.
        tablaInforme.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Acciones",
            CanUserSort = false,
            Width = DataGridLength.Auto,
            MinWidth = 110,
            CellTemplate = new FuncDataTemplate<StockBajoRow>((_, _) => CeldaInformeAcciones())
        });
        zonaTabla.Children.Add(tablaInforme);

        // A top margin of 40 on a centred element moves it down by 20: the centred block grows by
        // 40 and the text starts 40 below the block's top.
        var vacio = MensajeVacio("MensajeVacioInforme");
        vacio.Margin = new Thickness(0, 40, 0, 0);
        zonaTabla.Children.Add(vacio);

        cuerpo.Children.Add(zonaTabla);
        tarjetaTabla.Child = cuerpo;
        contenido.Children.Add(tarjetaTabla);

        // The header is the icon-and-text panel built at the top, not a plain string.
        return new TabItem { Header = cabecera, Content = contenido };
    }

    /// <summary>
    /// Builds the configuration tab: a filter plus bulk-apply bar, a help line with inline badges,
    /// and an editable grid of per-product levels whose footer holds the save button and its status
    /// text.
    /// </summary>
    private TabItem CrearPestanaConfig(NameScope nombres)
    {
        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        cabecera.Children.Add(new PathIcon { Data = Icono("IconParametros"), Width = 13, Height = 13 });
        cabecera.Children.Add(new TextBlock { Text = "Configurar niveles", VerticalAlignment = VerticalAlignment.Center });

        var contenido = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(0, 10, 0, 0)
        };

        // Filtro y aplicación masiva
        var barra = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("5*,7*"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(barra, 0);

        var filtro = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(filtro, 0);
        filtro.Children.Add(Etiqueta("Filtrar"));
        filtro.Children.Add(CajaBusqueda("FiltroConfig"));
        barra.Children.Add(filtro);

        var masivo = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(masivo, 1);
        masivo.Children.Add(Etiqueta("Aplicar a los visibles"));

        // Three bulk boxes, each bound to its own property (MinimoMasivo, CriticoMasivo,
        // MaximoMasivo), followed by the button that runs AplicarMasivoCommand.
        var niveles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        niveles.Children.Add(TextoNivel("Mín", new Thickness(0)));
        niveles.Children.Add(CajaNivel("MinimoMasivo"));
        niveles.Children.Add(TextoNivel("Crít", new Thickness(4, 0, 0, 0)));
        niveles.Children.Add(CajaNivel("CriticoMasivo"));
        niveles.Children.Add(TextoNivel("Máx", new Thickness(4, 0, 0, 0)));
        niveles.Children.Add(CajaNivel("MaximoMasivo"));
        var aplicar = new Button { Content = new TextBlock { Text = "Aplicar" } };
        aplicar.Bind(Button.CommandProperty, new Binding("AplicarMasivoCommand"));
        ToolTip.SetTip(aplicar, "Rellena solo los campos que escribas, en las filas filtradas");
        niveles.Children.Add(aplicar);
        masivo.Children.Add(niveles);
        barra.Children.Add(masivo);
        contenido.Children.Add(barra);

        // Ayuda
        var ayuda = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 0, 2, 8)
        };
        Grid.SetRow(ayuda, 1);
        // The help text mixes runs with two inline badges built by Insignia. The plain string
        // entries add spaces around the badges, and center alignment keeps each badge vertically
        // in line with the text.
        ayuda.Inlines = new InlineCollection
        {
            new Run("Los tres niveles son opcionales. Deja un campo vacío para no usarlo. El informe marca "),
            " ",
            new InlineUIContainer { BaselineAlignment = BaselineAlignment.Center, Child = Insignia("CRÍTICO", AmarilloCritico) },
            " ",
            new Run(" cuando el stock cae al nivel crítico, y "),
            " ",
            new InlineUIContainer { BaselineAlignment = BaselineAlignment.Center, Child = Insignia("BAJO", Ambar) },
            " ",
            new Run(" cuando cae al mínimo.")
        };
        contenido.Children.Add(ayuda);

        // Tabla de configuración
        var tarjetaTabla = new Border { Padding = new Thickness(0) };
        tarjetaTabla.Classes.Add("card");
        Grid.SetRow(tarjetaTabla, 2);

        // The rows are the header, the grid area taking the rest of the height, and the save
        // footer.
        var cuerpo = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        cuerpo.Children.Add(CabeceraTabla("Productos", "ResumenConfig"));

        var zonaTabla = new Grid();
        Grid.SetRow(zonaTabla, 1);

        // Not read-only, unlike the report grid, so the templated level cells can be edited.
        // Columns that must stay fixed set IsReadOnly themselves.
        var tablaConfig = new DataGrid
        {
            Name = "TablaConfig",
            CanUserSortColumns = true,
            Background = Brushes.Transparent,
            Margin = new Thickness(4, 0, 4, 0)
        };
        nombres.Register("TablaConfig", tablaConfig);
        tablaConfig.Bind(DataGrid.ItemsSourceProperty, new Binding("FilasConfig"));
        tablaConfig.Styles.Add(EstiloFila());

        tablaConfig.Columns.Add(ColumnaPlantilla<NivelesRow>("Código", "codigo", "Codigo", DataGridLength.Auto, 80, CeldaConfigCodigo));
        tablaConfig.Columns.Add(new DataGridTextColumn
        {
            Header = "Producto",
            Tag = "nombre",
            Binding = new Binding("Nombre"),
            SortMemberPath = "Nombre",
            IsReadOnly = true,
            Width = Estrella(),
            MinWidth = 200
        });
        tablaConfig.Columns.Add(ColumnaPlantilla<NivelesRow>("Categoría", "categoria", "Categoria", DataGridLength.Auto, 95, CeldaConfigCategoria));
        var columnaStock = new DataGridTextColumn
        {
            Header = "Stock",
            Tag = "stock",
            Binding = new Binding("Stock"),
            SortMemberPath = "Stock",
            IsReadOnly = true,
            Width = DataGridLength.Auto,
            MinWidth = 70
        };
        // The "num" class is added to the cells so a style defined elsewhere can treat numeric
        // cells differently.
        columnaStock.CellStyleClasses.Add("num");
        tablaConfig.Columns.Add(columnaStock);
        // The level columns sort on MinimoTexto, CriticoTexto and MaximoTexto, the properties
        // named here as sort paths.
        tablaConfig.Columns.Add(ColumnaPlantilla<NivelesRow>("Mínimo", "minimo", "MinimoTexto", DataGridLength.Auto, 100, CeldaConfigMinimo));
        tablaConfig.Columns.Add(ColumnaPlantilla<NivelesRow>("Crítico", "critico", "CriticoTexto", DataGridLength.Auto, 100, CeldaConfigCritico));
        tablaConfig.Columns.Add(ColumnaPlantilla<NivelesRow>("Máximo", "maximo", "MaximoTexto", DataGridLength.Auto, 100, CeldaConfigMaximo));
        zonaTabla.Children.Add(tablaConfig);
        zonaTabla.Children.Add(MensajeVacio("MensajeVacioConfig"));
        cuerpo.Children.Add(zonaTabla);

        // Pie con guardado
        var pie = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 10, 10),
            Padding = new Thickness(10, 8, 10, 8)
        };
        Grid.SetRow(pie, 2);
        Recurso(pie, Border.BorderBrushProperty, "LineaSuave");
        Recurso(pie, Border.BackgroundProperty, "SuperficieSuave");

        var acciones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var guardar = new Button { Content = ContenidoBoton("IconGuardar", "Guardar cambios") };
        guardar.Classes.Add("verde");
        guardar.Bind(Button.CommandProperty, new Binding("GuardarCommand"));
        // The "!" negates Guardando, so the button is disabled while a save is in progress, in
        // addition to whatever the command's CanExecute reports.
        guardar.Bind(InputElement.IsEnabledProperty, new Binding("!Guardando"));
        acciones.Children.Add(guardar);
        var estado = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        estado.Bind(TextBlock.TextProperty, new Binding("EstadoGuardado"));
        acciones.Children.Add(estado);
        pie.Child = acciones;
        cuerpo.Children.Add(pie);

        tarjetaTabla.Child = cuerpo;
        contenido.Children.Add(tarjetaTabla);

        return new TabItem { Header = cabecera, Content = contenido };
    }

    /// <summary>
    /// Builds the overlay for everything under Confirmacion. One layer holds the full-size backdrop
    /// and a centred card, and the whole layer is shown or hidden through Confirmacion.Visible.
    /// Because the backdrop Border has a background, it takes pointer hits while visible, so the
    /// tabs beneath it cannot be clicked.
    /// </summary>
    private Panel CrearDialogo()
    {
        var capa = new Panel();
        capa.Bind(Visual.IsVisibleProperty, new Binding("Confirmacion.Visible"));
        capa.Children.Add(new Border { Background = FondoVelo });

        var tarjeta = new Border
        {
            Width = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(20, 18, 20, 18)
        };
        tarjeta.Classes.Add("card");
        tarjeta.Classes.Add("elevated");

        var pila = new StackPanel { Spacing = 12 };

        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Visibility is bound to the title's length, which converts to a boolean: an empty title
        // (length 0) hides the header row, and any non-empty title shows it.
        cabecera.Bind(Visual.IsVisibleProperty, new Binding("Confirmacion.Titulo.Length"));
        var icono = new PathIcon { Data = Icono("IconAlerta"), Width = 16, Height = 16 };
        Recurso(icono, TemplatedControl.ForegroundProperty, "TextoAdvertencia");
        // The warning icon and the cancel button are shown only when EsConfirmacion is set.
        // Otherwise the dialog offers just an accept button.
        icono.Bind(Visual.IsVisibleProperty, new Binding("Confirmacion.EsConfirmacion"));
        cabecera.Children.Add(icono);
        var titulo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        titulo.Classes.Add("section-title");
        titulo.Bind(TextBlock.TextProperty, new Binding("Confirmacion.Titulo"));
        cabecera.Children.Add(titulo);
        pila.Children.Add(cabecera);

        var mensaje = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        mensaje.Bind(TextBlock.TextProperty, new Binding("Confirmacion.Mensaje"));
        pila.Children.Add(mensaje);

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var cancelar = new Button { Padding = new Thickness(16, 7, 16, 7) };
        cancelar.Bind(Button.CommandProperty, new Binding("Confirmacion.CancelarCommand"));
        cancelar.Bind(Visual.IsVisibleProperty, new Binding("Confirmacion.EsConfirmacion"));
        var textoCancelar = new TextBlock();
        textoCancelar.Bind(TextBlock.TextProperty, new Binding("Confirmacion.TextoCancelar"));
        cancelar.Content = textoCancelar;
        botones.Children.Add(cancelar);

        // There are two accept buttons on the same command, one styled red for dangerous actions
        // and one blue for the rest. EsPeligro and NoEsPeligro decide which is visible, so they
        // must never both be true.
        var aceptarPeligro = new Button { Padding = new Thickness(16, 7, 16, 7) };
        aceptarPeligro.Classes.Add("rojo");
        aceptarPeligro.Bind(Button.CommandProperty, new Binding("Confirmacion.AceptarCommand"));
        aceptarPeligro.Bind(Visual.IsVisibleProperty, new Binding("Confirmacion.EsPeligro"));
        aceptarPeligro.Content = TextoAceptar();
        botones.Children.Add(aceptarPeligro);

        var aceptar = new Button { Padding = new Thickness(16, 7, 16, 7) };
        aceptar.Classes.Add("azul");
        aceptar.Bind(Button.CommandProperty, new Binding("Confirmacion.AceptarCommand"));
        aceptar.Bind(Visual.IsVisibleProperty, new Binding("Confirmacion.NoEsPeligro"));
        aceptar.Content = TextoAceptar();
        botones.Children.Add(aceptar);

        pila.Children.Add(botones);
        tarjeta.Child = pila;
        capa.Children.Add(tarjeta);
        return capa;
    }

    /// <summary>
    /// Returns a new TextBlock on each call because a control can have only one parent. Each accept
    /// button therefore needs its own text element.
    /// </summary>
    private static TextBlock TextoAceptar()
    {
        var texto = new TextBlock { FontWeight = FontWeight.SemiBold };
        texto.Bind(TextBlock.TextProperty, new Binding("Confirmacion.TextoAceptar"));
        return texto;
    }

    /// <summary>
    /// Builds a table heading: a bold title plus a secondary summary bound to the given path. It
    /// places itself in row 0 of the card body.
    /// </summary>
    private static StackPanel CabeceraTabla(string titulo, string rutaResumen)
    {
        var cabecera = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(14, 9, 14, 9)
        };
        Grid.SetRow(cabecera, 0);
        cabecera.Children.Add(new TextBlock { Text = titulo, FontWeight = FontWeight.Bold });
        var resumen = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        resumen.Bind(TextBlock.TextProperty, new Binding(rutaResumen));
        resumen.Classes.Add("label");
        cabecera.Children.Add(resumen);
        return cabecera;
    }

    /// <summary>
    /// The message is shown only while the text at the given path is non-empty. Its ".Length"
    /// binding converts 0 to hidden and any other length to visible.
    /// </summary>
    private static TextBlock MensajeVacio(string ruta)
    {
        var mensaje = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        mensaje.Bind(TextBlock.TextProperty, new Binding(ruta));
        mensaje.Bind(Visual.IsVisibleProperty, new Binding(ruta + ".Length"));
        mensaje.Classes.Add("label");
        return mensaje;
    }

    /// <summary>
    /// Returns a new Style on each call, one per grid. The Fondo binding resolves against each
    /// DataGridRow's DataContext, which is that row's item.
    /// </summary>
    private static Style EstiloFila() =>
        new Style(x => x.OfType<DataGridRow>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new Binding("Fondo"))
            }
        };

    /// <summary>
    /// The template matches only items of type T. The factory is called for each cell the grid
    /// creates, so every cell gets its own fresh controls. The factory does not receive the item,
    /// so the controls it returns rely on their own DataContext bindings.
    /// </summary>
    private static DataGridTemplateColumn ColumnaPlantilla<T>(string encabezado, string etiqueta, string orden,
        DataGridLength ancho, double anchoMinimo, Func<Control> celda) =>
        new DataGridTemplateColumn
        {
            Header = encabezado,
            Tag = etiqueta,
            SortMemberPath = orden,
            CanUserSort = true,
            Width = ancho,
            MinWidth = anchoMinimo,
            CellTemplate = new FuncDataTemplate<T>((_, _) => celda())
        };

    /// <summary>
    /// A text column whose single path serves both the displayed value and sorting. Its cells carry
    /// the "num" class.
    /// </summary>
    private static DataGridTextColumn ColumnaNumerica(string encabezado, string etiqueta, string ruta, double anchoMinimo)
    {
        var columna = new DataGridTextColumn
        {
            Header = encabezado,
            Tag = etiqueta,
            Binding = new Binding(ruta),
            SortMemberPath = ruta,
            Width = DataGridLength.Auto,
            MinWidth = anchoMinimo
        };
        columna.CellStyleClasses.Add("num");
        return columna;
    }

    /// <summary>
    /// A one-star width takes whatever space the Auto columns leave. The Producto columns pair it
    /// with a minimum of 200 so the name never collapses.
    /// </summary>
    private static DataGridLength Estrella() => new DataGridLength(1, DataGridLengthUnitType.Star);

    private static TextBlock Etiqueta(string texto)
    {
        var etiqueta = new TextBlock { Text = texto };
        etiqueta.Classes.Add("label");
        return etiqueta;
    }

    /// <summary>
    /// A TextBox Text binding writes back by default, so typing updates the bound filter property
    /// as the user edits.
    /// </summary>
    private static TextBox CajaBusqueda(string ruta)
    {
        var caja = new TextBox { PlaceholderText = "código, nombre o categoría" };
        caja.Classes.Add("search");
        caja.Bind(TextBox.TextProperty, new Binding(ruta));
        return caja;
    }

    private static TextBlock TextoNivel(string texto, Thickness margen) =>
        new TextBlock
        {
            Text = texto,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Margin = margen
        };

    /// <summary>
    /// Uses the "nivel" style from AgregarEstilos for its width, alignment and dash placeholder,
    /// and writes typed text back to the given path.
    /// </summary>
    private static TextBox CajaNivel(string ruta)
    {
        var caja = new TextBox();
        caja.Classes.Add("nivel");
        caja.Bind(TextBox.TextProperty, new Binding(ruta));
        return caja;
    }

    /// <summary>
    /// Icon-and-label content shared by the consult and save buttons. The "btn-icon" class sizes
    /// the icon through a style defined elsewhere.
    /// </summary>
    private static StackPanel ContenidoBoton(string icono, string texto)
    {
        var contenido = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var pathIcon = new PathIcon { Data = Icono(icono) };
        pathIcon.Classes.Add("btn-icon");
        contenido.Children.Add(pathIcon);
        contenido.Children.Add(new TextBlock { Text = texto });
        return contenido;
    }

    /// <summary>
    /// Small rounded label with bold dark text on the given fill, used for the CRÍTICO and BAJO
    /// markers in the help text.
    /// </summary>
    private static Border Insignia(string texto, IBrush fondo) =>
        new Border
        {
            Background = fondo,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 0, 5, 0),
            Child = new TextBlock
            {
                Text = texto,
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = TextoInsignia
            }
        };

    /// <summary>
    /// Looks only in the application's resources, because this runs during construction before the
    /// view is attached. It yields null when there is no current application, when the key is
    /// missing, or when the value is not a Geometry.
    /// </summary>
    private static Geometry? Icono(string clave) =>
        Application.Current is { } app && app.TryFindResource(clave, out var valor) ? valor as Geometry : null;

    /// <summary>
    /// The resource observable resolves the key through the control's own lookup chain and pushes
    /// new values when the resource changes, for example on a theme switch. That is why it is bound
    /// rather than read once.
    /// </summary>
    private static void Recurso(Control control, AvaloniaProperty propiedad, string clave) =>
        control.Bind(propiedad, control.GetResourceObservable(clave));
}
