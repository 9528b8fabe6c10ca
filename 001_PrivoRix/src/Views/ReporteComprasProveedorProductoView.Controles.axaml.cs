/*
 * Builds this report view's whole visual tree in code instead of markup, and binds every control
 * by property name to the data context. InitializeComponent adds class-based styles first, then
 * stacks five rows: header with export buttons, filter card, four indicator cards, a tab control
 * with two read-only grids, and a status message. Small static factories return one configured
 * control each, so repeated pieces such as date fields, list pickers, indicator cards and grid
 * columns share a single definition. The two grids are registered in a name scope that is attached
 * to the view and then completed, so they can be found by name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Compras por proveedor y producto.</summary>
public partial class ReporteComprasProveedorProductoView : UserControl
{

    /// <summary>
    /// Styles are added before any child is created so that class selectors such as "kpi-t",
    /// "cpp-msg" and "chip-periodo" already exist when the tree is built. The name scope is
    /// attached and completed only after Pestanas has registered both grids into it.
    /// </summary>
    private void InitializeComponent()
    {
        AgregarEstilos();

        var nombres = new NameScope();

        var mensaje = new TextBlock
        {
            [Grid.RowProperty] = 4,
            [!TextBlock.TextProperty] = new Binding("Mensaje"),
            [!Visual.IsVisibleProperty] = new Binding("Mensaje") { Converter = StringConverters.IsNotNullOrEmpty },
            Margin = new Thickness(4, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Classes = { "cpp-msg" },
        };
        mensaje.BindClass("error", new Binding("MensajeEsError"), null);

        var principal = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(18),
            Children =
            {
                Encabezado(),
                Filtros(),
                Indicadores(),
                Pestanas(nombres),
                mensaje,
            },
        };

        Content = new Panel { Children = { principal } };

        NameScope.SetNameScope(this, nombres);
        nombres.Complete();
    }

    /// <summary>
    /// Each style matches on control type plus one or more class names, and it applies to
    /// descendants of this view only, not to the rest of the application.
    /// </summary>
    private void AgregarEstilos()
    {
        // Indicator cards carry the "kpi-t" class. The 10-pixel right margin here is balanced by
        // the -10 right margin on the UniformGrid in Indicadores.
        Styles.Add(new Style(x => x.OfType<Border>().Class("kpi-t"))
        {
            Setters =
            {
                new Setter(Decorator.PaddingProperty, new Thickness(12, 10)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 10, 0)),
            },
        });
        // Large bold figure used for indicator values and for the "·" separator between the
        // provider and product counts.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("kpi-valor"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 22d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            },
        });
        // Pill-shaped buttons for the quick period choices. The 6-pixel right margin keeps the
        // three chips apart inside their horizontal panel.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chip-periodo"))
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
            },
        });
        // Fixed 30×26 square button with its content centred, so a single glyph sits in the
        // middle.
        Styles.Add(new Style(x => x.OfType<Button>().Class("fila"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 30d),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(2)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Base look for cell text: vertically centred, 8-pixel side padding, and an ellipsis
        // instead of a wider cell when the text does not fit.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cpp"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(8, 0)),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            },
        });
        // Matches only TextBlocks that carry both "cpp" and "num", and right-aligns them.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cpp").Class("num"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            },
        });
        // Bold for any TextBlock with "fuerte". The later "cpp"+"fuerte" rule sets the same weight
        // for text with both classes.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("fuerte"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            },
        });
        // Dimmed italic text at 60% opacity.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("tenue"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.6),
                new Setter(TextBlock.FontStyleProperty, FontStyle.Italic),
            },
        });
        // Default colour of the status message, taken from the "TextoExito" resource. Because it
        // is a dynamic resource, it follows theme changes.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cpp-msg"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextoExito")),
            },
        });
        // When BindClass in InitializeComponent adds "error" (MensajeEsError true), this more
        // specific selector switches the message to the "TextoPeligro" colour.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cpp-msg").Class("error"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextoPeligro")),
            },
        });
        // Bold weight for text that carries both "cpp" and "fuerte".
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cpp").Class("fuerte"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            },
        });
    }

    /// <summary>
    /// Row 0 is split into three columns (Auto,*,Auto): the icon, a text column that stretches, and
    /// the export buttons, which keep their natural width on the right.
    /// </summary>
    private static Grid Encabezado() => new Grid
    {
        [Grid.RowProperty] = 0,
        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        ColumnSpacing = 9,
        Margin = new Thickness(2, 0, 2, 12),
        Children =
        {
            new PathIcon
            {
                // The geometry is looked up by resource key at build time. If the key is missing,
                // Data is null and no icon is drawn.
                Data = Icono("IconCamion"),
                Classes = { "title-icon" },
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 0, 0),
            },
            new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        // The description below is limited to two lines and trimmed with an
                        // ellipsis, so the header height stays bounded on narrow windows.
                        Classes = { "page-title" },
                        Text = "Compras por Proveedor y Producto",
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    new TextBlock
                    {
                        Classes = { "label" },
                        Text = "Las compras ingresadas del período (facturas y Egresos Varios), producto por producto, con el total de cada proveedor y el gran total. Lo traído del SII que aún falta completar no entra. Toca un proveedor para ver solo lo suyo, o un producto para ver quiénes te lo venden.",
                        TextWrapping = TextWrapping.Wrap,
                        MaxLines = 2,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                },
            },
            new StackPanel
            {
                [Grid.ColumnProperty] = 2,
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(12, 0, 0, 0),
                Children =
                {
                    BotonExportar("verde", "ExcelCommand",
                        "Guarda el resumen y el detalle en Excel en la carpeta Descargas y lo abre",
                        "IconTabla", "Exportar Excel"),
                    BotonExportar("rojo", "PdfCommand",
                        "Guarda el informe en PDF en la carpeta Descargas y lo abre",
                        "IconDocumentoTexto", "Exportar PDF"),
                },
            },
        },
    };

    /// <summary>
    /// Only the button text and the command binding differ between Excel and PDF. The
    /// "verde"/"rojo" class carries the colour, and the command is resolved by name on the data
    /// context.
    /// </summary>
    private static Button BotonExportar(string clase, string comando, string ayuda, string icono, string texto) => new Button
    {
        Classes = { clase },
        [!Button.CommandProperty] = new Binding(comando),
        [ToolTip.TipProperty] = ayuda,
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children =
            {
                new PathIcon { Classes = { "btn-icon" }, Data = Icono(icono) },
                new TextBlock { Text = texto },
            },
        },
    };

    /// <summary>
    /// The WrapPanel moves filter fields to a new line when the card is too narrow, instead of
    /// clipping them. Each field has a 6-pixel bottom margin so the wrapped rows stay apart.
    /// </summary>
    private static Border Filtros() => new Border
    {
        [Grid.RowProperty] = 1,
        Classes = { "card" },
        Padding = new Thickness(14, 10),
        Margin = new Thickness(0, 0, 0, 10),
        Child = new WrapPanel
        {
            Children =
            {
                new StackPanel
                {
                    // Bottom alignment lines the chips up with the date and list inputs, which sit
                    // under a label and are therefore taller.
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 12, 6),
                    Children =
                    {
                        ChipPeriodo("Este mes", "PeriodoMesCommand"),
                        ChipPeriodo("Mes anterior", "PeriodoMesAnteriorCommand"),
                        ChipPeriodo("Este año", "PeriodoAnioCommand"),
                    },
                },
                CampoFecha("Desde", "Desde"),
                CampoFecha("Hasta", "Hasta"),
                CampoLista("Proveedor", 200, "Proveedores", "Proveedor", "Elegir proveedor", "Todos los proveedores"),
                CampoLista("Producto", 210, "Productos", "Producto", "Elegir producto", "Todos los productos"),
                new Button
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 10, 6),
                    [!Button.CommandProperty] = new Binding("QuitarFiltrosCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("HayFiltro"),
                    [ToolTip.TipProperty] = "Quitar el filtro de proveedor y de producto",
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new PathIcon { Classes = { "btn-icon" }, Data = Icono("IconQuitar") },
                            new TextBlock { Text = "Quitar filtros" },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// Each chip binds to its own command, so what period it selects is decided on the data
    /// context, not here.
    /// </summary>
    private static Button ChipPeriodo(string texto, string comando) => new Button
    {
        Classes = { "chip-periodo" },
        Content = texto,
        [!Button.CommandProperty] = new Binding(comando),
    };

    /// <summary>
    /// The same string is used for the caption and for the selector's Rango property, for example
    /// "Desde" for both. The bound path is passed separately.
    /// </summary>
    private static StackPanel CampoFecha(string rango, string ruta) => new StackPanel
    {
        Spacing = 4,
        Margin = new Thickness(0, 0, 10, 6),
        Children =
        {
            Etiqueta(rango),
            new SelectorFecha
            {
                [!SelectorFecha.FechaProperty] = new Binding(ruta),
                Rango = rango,
                MinWidth = 130,
            },
        },
    };

    /// <summary>
    /// The outer panel has a fixed width per field (200 for providers, 210 for products), so the
    /// selector does not resize as the chosen item changes. ItemsSource and SelectedItem bind to
    /// separate paths.
    /// </summary>
    private static StackPanel CampoLista(string titulo, double ancho, string rutaLista, string rutaSeleccion, string tituloSelector, string vacio) => new StackPanel
    {
        Spacing = 4,
        Width = ancho,
        Margin = new Thickness(0, 0, 10, 6),
        Children =
        {
            Etiqueta(titulo),
            new SelectorDeLista
            {
                [!SelectorDeLista.ItemsSourceProperty] = new Binding(rutaLista),
                [!SelectorDeLista.SelectedItemProperty] = new Binding(rutaSeleccion),
                Titulo = tituloSelector,
                Vacio = vacio,
            },
        },
    };

    /// <summary>
    /// Four equal columns. The -10 right margin cancels the 10-pixel right margin that "kpi-t"
    /// gives each card, so the last card lines up with the filter card's right edge.
    /// </summary>
    private static UniformGrid Indicadores() => new UniformGrid
    {
        [Grid.RowProperty] = 2,
        Columns = 4,
        Margin = new Thickness(0, 0, -10, 10),
        Children =
        {
            TarjetaKpi("Acento", "Total comprado",
                ValorKpi("KTotal", "Acento", true),
                DetalleKpi(ruta: "KIva")),
            TarjetaKpi("TextoExito", "Neto",
                ValorKpi("KNeto", "TextoExito", true),
                DetalleKpi(texto: "Las notas de crédito restan")),
            TarjetaKpi("TextoVioleta", "Proveedores · productos",
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        ValorKpi("KProveedores", "TextoVioleta", false),
                        new TextBlock { Classes = { "kpi-valor" }, Text = "·", Opacity = 0.4 },
                        ValorKpi("KProductos", "TextoVioleta", false),
                    },
                },
                DetalleKpi(texto: "con compras en el período")),
            TarjetaKpi("TextoAdvertencia", "Documentos",
                ValorKpi("KDocumentos", "TextoAdvertencia", false),
                DetalleKpi(ruta: "KDocumentosSub")),
        },
    };

    /// <summary>
    /// A 4-pixel-wide coloured bar in column 0 stretches to the card's height. Beside it the title,
    /// value and detail are stacked in column 1.
    /// </summary>
    private static Border TarjetaKpi(string recursoColor, string titulo, Control valor, TextBlock detalle) => new Border
    {
        Classes = { "card", "kpi-t" },
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("4,*"),
            Children =
            {
                new Border
                {
                    // The bar colour is a resource key passed by the caller, so each card takes
                    // its accent from the theme.
                    [!Border.BackgroundProperty] = new DynamicResourceExtension(recursoColor),
                    CornerRadius = new CornerRadius(2),
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(10, 0, 0, 0),
                    Spacing = 1,
                    Children = { Etiqueta(titulo), valor, detalle },
                },
            },
        },
    };

    /// <summary>
    /// Both the text and the colour are bound. Trimming is applied only on request.
    /// </summary>
    private static TextBlock ValorKpi(string ruta, string recursoColor, bool recortar)
    {
        // Foreground uses the same resource key as the card's bar, so value and accent match.
        var valor = new TextBlock
        {
            Classes = { "kpi-valor" },
            [!TextBlock.TextProperty] = new Binding(ruta),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension(recursoColor),
        };
        // Turned on for the two amount cards, so a long formatted amount is cut with an ellipsis
        // instead of widening its UniformGrid column.
        if (recortar)
            valor.TextTrimming = TextTrimming.CharacterEllipsis;
        // The caller places the result either directly in a card or inside a horizontal panel, as
        // the provider and product counts do.
        return valor;
    }

    /// <summary>
    /// Accepts either fixed text or a binding path. If both are given the path wins, and if both
    /// are null the text stays empty.
    /// </summary>
    private static TextBlock DetalleKpi(string? texto = null, string? ruta = null)
    {
        // Smaller, dimmed text that is trimmed so it never pushes the card wider.
        var detalle = new TextBlock
        {
            Classes = { "label" },
            FontSize = 11,
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // A bound detail, such as "KIva", changes with the data. Otherwise the fixed sentence is
        // shown as given.
        if (ruta != null)
            detalle[!TextBlock.TextProperty] = new Binding(ruta);
        else
            detalle.Text = texto;
        // Returned as a TextBlock because TarjetaKpi expects one for its last slot.
        return detalle;
    }

    /// <summary>
    /// Creates both grids first and registers them under the same names set in their Name property,
    /// then places them in a tab control whose selected tab is bound.
    /// </summary>
    private Border Pestanas(NameScope nombres)
    {
        // The summary grid is read-only and cannot be sorted or reordered by the user, so rows
        // keep the order given by "Filas". Its cells are templates built per row by the Celda*
        // methods.
        var tablaResumen = new DataGrid
        {
            Name = "TablaResumen",
            [!DataGrid.ItemsSourceProperty] = new Binding("Filas"),
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            Columns =
            {
                ColumnaPlantilla<FilaCompraProvProd>("", DataGridLength.Auto, CeldaExpandir),
                ColumnaPlantilla<FilaCompraProvProd>("Proveedor / producto", Estrella, CeldaNombre, 280),
                ColumnaPlantilla<FilaCompraProvProd>("Cantidad", DataGridLength.Auto, CeldaCantidad, 110),
                ColumnaPlantilla<FilaCompraProvProd>("Precio prom. neto", DataGridLength.Auto, CeldaPrecioPromedio, 130),
                ColumnaPlantilla<FilaCompraProvProd>("Neto", DataGridLength.Auto, CeldaNeto, 120),
                ColumnaPlantilla<FilaCompraProvProd>("Total con IVA", DataGridLength.Auto, CeldaTotal, 120),
                ColumnaPlantilla<FilaCompraProvProd>("% del total", DataGridLength.Auto, CeldaPorcentaje, 90),
                ColumnaPlantilla<FilaCompraProvProd>("Documentos", DataGridLength.Auto, CeldaDocumentos, 95),
                ColumnaPlantilla<FilaCompraProvProd>("Última compra", DataGridLength.Auto, CeldaUltimaCompra, 110),
            },
        };
        // Registering it lets a lookup of "TablaResumen" against this view's scope return this
        // grid once InitializeComponent completes the scope.
        nombres.Register("TablaResumen", tablaResumen);

        // The detail grid keeps user sorting. Formatted text columns such as "FechaTxt" sort on
        // the raw member named in orden, so dates and amounts are not compared as strings.
        var tablaDetalle = new DataGrid
        {
            Name = "TablaDetalle",
            [!DataGrid.ItemsSourceProperty] = new Binding("Lineas"),
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Columns =
            {
                ColumnaPlantilla<LineaCompraProvProd>("", DataGridLength.Auto, CeldaIconoLinea),
                ColumnaTexto("Fecha", "FechaTxt", DataGridLength.Auto, 100, orden: "Fecha"),
                ColumnaTexto("Proveedor", "Proveedor", Estrella, 200),
                ColumnaTexto("Documento", "Documento", DataGridLength.Auto, 120),
                ColumnaTexto("Código", "Codigo", DataGridLength.Auto, 90),
                ColumnaTexto("Producto", "Producto", Estrella, 220),
                ColumnaTexto("Cantidad", "CantidadTxt", DataGridLength.Auto, 100, orden: "Cantidad", numerica: true),
                ColumnaTexto("Precio neto", "PrecioTxt", DataGridLength.Auto, 110, orden: "Precio", numerica: true),
                ColumnaTexto("Neto", "NetoTxt", DataGridLength.Auto, 110, orden: "Neto", numerica: true),
            },
        };
        // Must happen before the caller attaches and completes the name scope.
        nombres.Register("TablaDetalle", tablaDetalle);

        // Placed in row 3, the only star row of the main grid, so the tabs take whatever height
        // the other four rows leave.
        return new Border
        {
            [Grid.RowProperty] = 3,
            Classes = { "card" },
            Padding = new Thickness(4),
            Child = new TabControl
            {
                [!SelectingItemsControl.SelectedIndexProperty] = new Binding("Pestania"),
                Items =
                {
                    new TabItem
                    {
                        // Tab order matters: the bound "Pestania" index 0 is this summary tab and
                        // 1 is the detail tab.
                        Header = "Por proveedor",
                        Content = new Grid
                        {
                            RowDefinitions = new RowDefinitions("Auto,*"),
                            Margin = new Thickness(8, 8, 8, 6),
                            Children =
                            {
                                new StackPanel
                                {
                                    // These options belong only to the summary tab, so they sit
                                    // above its grid rather than in the shared filter card.
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 14,
                                    Margin = new Thickness(0, 0, 0, 8),
                                    Children =
                                    {
                                        new ToggleSwitch
                                        {
                                            // The switch state is bound to "MostrarProductos", and
                                            // the On/Off texts describe the two ways the summary
                                            // is shown.
                                            [!ToggleButton.IsCheckedProperty] = new Binding("MostrarProductos"),
                                            OnContent = "Con sus productos",
                                            OffContent = "Solo el total por proveedor",
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 6,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // The sort choice is a combo box whose list comes
                                                    // from "Ordenes" and whose selection binds to the
                                                    // index "Orden".
                                                    Classes = { "label" },
                                                    Text = "Orden",
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                },
                                                new ComboBox
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Ordenes"),
                                                    [!SelectingItemsControl.SelectedIndexProperty] = new Binding("Orden"),
                                                    MinWidth = 190,
                                                },
                                            },
                                        },
                                    },
                                },
                                new Panel
                                {
                                    [Grid.RowProperty] = 1,
                                    Children = { tablaResumen, MensajeSinDatos() },
                                },
                            },
                        },
                    },
                    new TabItem
                    {
                        Header = "Detalle de compras",
                        Content = new Panel
                        {
                            Margin = new Thickness(8, 8, 8, 6),
                            Children = { tablaDetalle, MensajeSinDatos() },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Weight-1 star width: star columns share the leftover width equally. In the detail grid that
    /// is Proveedor and Producto, each no narrower than its minimum.
    /// </summary>
    private static DataGridLength Estrella => new DataGridLength(1, DataGridLengthUnitType.Star);

    /// <summary>
    /// The row type T must match the items of the grid's source. Otherwise the template does not
    /// apply to the rows.
    /// </summary>
    private static DataGridTemplateColumn ColumnaPlantilla<T>(string titulo, DataGridLength ancho, Func<T, INameScope, Control?> celda, double? anchoMinimo = null)
    {
        // FuncDataTemplate calls the cell function for each row item to build that row's cell
        // control.
        var columna = new DataGridTemplateColumn
        {
            Header = titulo,
            Width = ancho,
            CellTemplate = new FuncDataTemplate<T>(celda),
        };
        // With no minimum given, the column keeps the DataGrid's default MinWidth. The expand
        // column passes none.
        if (anchoMinimo is double minimo)
            columna.MinWidth = minimo;
        // Returned ready to be added to a grid's Columns collection.
        return columna;
    }

    /// <summary>
    /// Text columns bind straight to a property path. The optional orden sets the sort member, and
    /// numerica marks the cells.
    /// </summary>
    private static DataGridTextColumn ColumnaTexto(string titulo, string ruta, DataGridLength ancho, double anchoMinimo, string? orden = null, bool numerica = false)
    {
        // Every text column gets an explicit minimum width, unlike template columns, where it is
        // optional.
        var columna = new DataGridTextColumn
        {
            Header = titulo,
            Binding = new Binding(ruta),
            Width = ancho,
            MinWidth = anchoMinimo,
        };
        // Without this, sorting uses the bound display path, for example "CantidadTxt" instead of
        // "Cantidad".
        if (orden != null)
            columna.SortMemberPath = orden;
        // Adds "num" to each cell's style classes so that styles can target numeric cells.
        if (numerica)
            columna.CellStyleClasses.Add("num");
        // The same factory serves all eight text columns of the detail grid.
        return columna;
    }

    /// <summary>
    /// Overlaid on the grid in the same Panel, so it appears centred over the empty grid while
    /// "Vacio" is true. A new instance is made for each tab because a control can have only one
    /// parent.
    /// </summary>
    private static TextBlock MensajeSinDatos() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("VacioTxt"),
        [!Visual.IsVisibleProperty] = new Binding("Vacio"),
        Classes = { "label" },
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Plain caption with the shared "label" class. It is used for field titles and indicator
    /// titles.
    /// </summary>
    private static TextBlock Etiqueta(string texto) => new TextBlock
    {
        Classes = { "label" },
        Text = texto,
    };

    /// <summary>
    /// Returns null when there is no current application, the key is not found, or the resource is
    /// not a Geometry. In each case the PathIcon simply draws nothing.
    /// </summary>
    private static Geometry? Icono(string clave) => Application.Current?.FindResource(clave) as Geometry;
}
