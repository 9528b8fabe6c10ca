/*
 * Builds the whole purchase-order screen in code and stacks three layers in one panel: the list
 * with its indicators, a detail form for one order, and a form for a new order. Every value and
 * command comes from bindings by property name against the DataContext, so the view holds no state
 * of its own. The detail and new-order layers are shown or hidden by DetalleVisible and
 * NuevaVisible and cover the list when shown. Small static helpers build the repeated label, card,
 * combo and button shapes. The table is registered in a name scope so it can be found by name.
 */
namespace PrivoRix.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Controls;
using PrivoRix.Infrastructure;
using PrivoRix.ViewModels;

public partial class OrdenesCompraView : UserControl
{
    /// <summary>
    /// InitializeComponent must run first, because ConstruirVista ends by assigning Content; that
    /// replaces whatever content the markup loaded, and it must not be overwritten afterwards.
    /// </summary>
    public OrdenesCompraView() { InitializeComponent(); ConstruirVista(); }

    /// <summary>
    /// Builds each part bottom-up: helpers and sub-panels are created first so they can be nested
    /// into the larger grids. It finishes by setting Content and the name scope. Binding paths are
    /// plain strings, so renaming a view-model property without updating the string breaks that
    /// binding without a compile error.
    /// </summary>
    private void ConstruirVista()
    {
        // Header row of the list. With columns "*,Auto" the title block takes all remaining width,
        // and the buttons added later to column 1 take only what they need.
        var encabezado = new Grid
        {
            [Grid.RowProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 0, 2, 10),
            Children =
            {
                new EncabezadoIndustria
                {
                    // Clave, Icono and Descripcion are fixed texts and a resource key; only the
                    // buttons next to this header are bound.
                    Clave = "Órdenes de compra",
                    Icono = "IconCarrito",
                    Descripcion = "Lo que la planificación de materiales dice comprar, en una orden por proveedor: se revisa, se envía (PDF) y al llegar se registra la compra.",
                    Margin = new Thickness(0),
                },
            },
        };
        // Kept in a variable because the tooltip has to be attached to this instance before it is
        // placed in the StackPanel. While MrpDisponible is false the button is hidden, not merely
        // disabled.
        var generar = new Button
        {
            Classes = { "rojo" },
            [!Button.CommandProperty] = new Binding("GenerarDesdeMrpCommand"),
            [!Visual.IsVisibleProperty] = new Binding("MrpDisponible"),
            Content = IconoTexto("Generar desde el MRP", 7),
        };
        // The 14-day horizon and the no-duplicates rule appear only in this tooltip text; nothing
        // in this view applies them.
        ToolTip.SetTip(generar, "Crea una orden en borrador por proveedor con lo que sugiere el MRP para los próximos 14 días (sin repetir lo que ya está pedido)");
        // The button group goes into the header's Auto column (column 1), to the right of the
        // title.
        encabezado.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                generar,
                new Button
                {
                    Classes = { "verde" },
                    [!Button.CommandProperty] = new Binding("AbrirNuevaCommand"),
                    Content = IconoTexto("Nueva orden", 7),
                },
            },
        });

        // Built apart from the other indicators because Bind below needs the instance before
        // Tarjeta wraps it.
        var atrasadas = new NumeroIndustria
        {
            Titulo = "Enviadas que no llegan a tiempo",
            [!NumeroIndustria.ValorProperty] = new Binding("Atrasadas"),
            Icono = "IconOk",
            Color = "#D13438",
        };
        // The value brush comes from the TextoPeligro resource through an observable, so it
        // resolves once the control is in the tree and follows the resource if it changes, for
        // example on a theme switch.
        atrasadas.Bind(NumeroIndustria.ValorBrushProperty, atrasadas.GetResourceObservable("TextoPeligro"));

        // Three equal star columns hold the indicator cards. A right margin of 10 on the first two
        // cards spaces them, and the third card has none, so the row ends flush with the table's
        // edge.
        var indicadores = new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                Tarjeta(new NumeroIndustria
                {
                    Titulo = "Órdenes abiertas",
                    [!NumeroIndustria.ValorProperty] = new Binding("OrdenesAbiertas"),
                    Icono = "IconPortapapelesTarea",
                    Color = "#2E86C1",
                }, 0, new Thickness(0, 0, 10, 0)),
                Tarjeta(new NumeroIndustria
                {
                    Titulo = "Por recibir (neto)",
                    [!NumeroIndustria.ValorProperty] = new Binding("PorRecibirNeto"),
                    Icono = "IconCalculadoraDinero",
                    Color = "#C9A100",
                }, 1, new Thickness(0, 0, 10, 0)),
                Tarjeta(atrasadas, 2, new Thickness(0)),
            },
        };

        // The Name is kept in step with the name-scope registration at the end of ConstruirVista.
        // Name alone does not put a code-built control into a scope. IsReadOnly blocks cell
        // editing, so any change to an order goes through the detail form.
        var tabla = new DataGrid
        {
            Name = "TablaOrdenes",
            [!DataGrid.ItemsSourceProperty] = new Binding("Ordenes"),
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            Background = Brushes.Transparent,
        };
        // FuncDataTemplate ignores both of its arguments and builds a fresh cell control each time
        // a cell is realized. The cell's DataContext is the row's OrdenCompraRow, so bindings
        // inside that cell resolve against the row.
        tabla.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = DataGridLength.Auto,
            CellTemplate = new FuncDataTemplate<OrdenCompraRow>((_, _) => CeldaSeleccion()),
        });
        // Auto-width columns size to their content but never shrink below their MinWidth, 70 here.
        tabla.Columns.Add(new DataGridTextColumn { Header = "Orden", Binding = new Binding("Numero"), Width = DataGridLength.Auto, MinWidth = 70 });
        tabla.Columns.Add(new DataGridTextColumn { Header = "Fecha", Binding = new Binding("Fecha"), Width = DataGridLength.Auto, MinWidth = 95 });
        // Proveedor is the only star column, so it absorbs all spare width, and when the window
        // narrows it keeps at least 200 pixels.
        tabla.Columns.Add(new DataGridTextColumn { Header = "Proveedor", Binding = new Binding("Proveedor"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 200 });
        tabla.Columns.Add(new DataGridTextColumn { Header = "Destino", Binding = new Binding("Destino"), Width = DataGridLength.Auto, MinWidth = 170 });
        tabla.Columns.Add(new DataGridTextColumn { Header = "Para el", Binding = new Binding("ParaEl"), Width = DataGridLength.Auto, MinWidth = 95 });
        // The "num" class is set on the cells of Insumos and Neto only, so styles that select it
        // touch just these two numeric columns.
        tabla.Columns.Add(new DataGridTextColumn { Header = "Insumos", Binding = new Binding("Insumos"), CellStyleClasses = { "num" }, Width = DataGridLength.Auto, MinWidth = 70 });
        tabla.Columns.Add(new DataGridTextColumn { Header = "Neto", Binding = new Binding("Neto"), CellStyleClasses = { "num" }, Width = DataGridLength.Auto, MinWidth = 110 });
        // Estado is a template column rather than a text column, so each row's status is drawn by
        // a custom cell built from the row instead of a bound string.
        tabla.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Estado",
            Width = DataGridLength.Auto,
            MinWidth = 100,
            CellTemplate = new FuncDataTemplate<OrdenCompraRow>((_, _) => CeldaEstado()),
        });

        // With rows "Auto,Auto,Auto,*,Auto", the header, indicators and checkbox take their
        // natural height and the card with the table gets all the rest in row 3. The message line
        // stays pinned at the bottom in row 4. The empty-list text shares the table's cell and is
        // drawn over it, visible only while MensajeVacio has a non-zero length. Mensaje is bound
        // TwoWay so AvisoLinea can write its Texto back.
        var listado = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(18),
            Children =
            {
                encabezado,
                indicadores,
                new CheckBox
                {
                    [Grid.RowProperty] = 2,
                    [!CheckBox.IsCheckedProperty] = new Binding("VerTodas"),
                    Content = "Ver también las recibidas y anuladas",
                    Margin = new Thickness(2, 0, 0, 8),
                },
                new Border
                {
                    [Grid.RowProperty] = 3,
                    Classes = { "card" },
                    Padding = new Thickness(4),
                    Child = new Grid
                    {
                        Children =
                        {
                            tabla,
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("MensajeVacio"),
                                [!Visual.IsVisibleProperty] = new Binding("MensajeVacio.Length"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                Classes = { "label" },
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 560,
                                TextAlignment = TextAlignment.Center,
                            },
                        },
                    },
                },
                new AvisoLinea
                {
                    [!AvisoLinea.TextoProperty] = new Binding("Mensaje") { Mode = BindingMode.TwoWay },
                    [!AvisoLinea.EsErrorProperty] = new Binding("MensajeEsError"),
                    [Grid.RowProperty] = 4,
                    Margin = new Thickness(2, 8, 2, 0),
                    FontSize = 12,
                },
            },
        };

        // Body of the detail form, built here because the detail overlay further down nests it
        // inside its ScrollViewer.
        var Contenido = new StackPanel { Spacing = 10 };
        // The columns "*,12,170" use a fixed 12-pixel spacer as column 1, so the date field is
        // passed column 2. The new-order form uses ColumnSpacing instead and puts its date in
        // column 1. Both inputs are disabled while EsEditable is false.
        Contenido.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,170"),
            Children =
            {
                Campo("Proveedor", new AutoCompleteBox
                {
                    [!AutoCompleteBox.ItemsSourceProperty] = new Binding("Proveedores"),
                    [!AutoCompleteBox.TextProperty] = new Binding("DetalleProveedor"),
                    FilterMode = AutoCompleteFilterMode.Contains,
                    MinimumPrefixLength = 0,
                    [!InputElement.IsEnabledProperty] = new Binding("EsEditable"),
                }),
                Campo("Para el", new SelectorFecha
                {
                    [!SelectorFecha.FechaProperty] = new Binding("DetalleParaEl"),
                    [!InputElement.IsEnabledProperty] = new Binding("EsEditable"),
                }, 2),
            },
        });
        // The cost-centre picker appears only when HayCentrosCosto is true. Its label says the
        // destination may still be set later, and unlike the supplier and date fields it is not
        // bound to EsEditable.
        Contenido.Children.Add(new StackPanel
        {
            Spacing = 4,
            [!Visual.IsVisibleProperty] = new Binding("HayCentrosCosto"),
            Children =
            {
                Etiqueta("Destino (centro de costo): se puede asignar o cambiar después"),
                ComboCentroCosto("DetalleCentroCosto"),
            },
        });
        // One FilaLineaOc per LineaOcRow in DetalleLineas. No ScrollViewer sits here because the
        // whole form already scrolls.
        Contenido.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("DetalleLineas"),
            ItemTemplate = new FuncDataTemplate<LineaOcRow>((_, _) => FilaLineaOc()),
        });
        // The add button sits in the Auto column and hides when the order is not editable. The
        // bound total stays right-aligned in the star column, so hiding the button does not move
        // it.
        Contenido.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children =
            {
                new Button
                {
                    [!Button.CommandProperty] = new Binding("AgregarProductoCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("EsEditable"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Content = IconoTexto("Agregar producto", 6),
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("DetalleTotal"),
                    FontWeight = FontWeight.Bold,
                    FontSize = 15,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        });
        // AcceptsReturn and wrapping make this a multi-line note with a minimum height of 44
        // pixels. Like the other inputs, it is read-only unless EsEditable.
        Contenido.Children.Add(Campo("Observación", new TextBox
        {
            [!TextBox.TextProperty] = new Binding("DetalleObservacion"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 44,
            [!InputElement.IsEnabledProperty] = new Binding("EsEditable"),
        }));

        // Receipt panel, shown only while EnRecepcion is true. It does not repeat the order lines;
        // the hint sends the user to edit quantities and prices in the lines above, where 0 means
        // the item did not arrive. The five fields sit in a WrapPanel so they flow onto a second
        // row when the 860-pixel card is too narrow for them.
        var recepcion = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("EnRecepcion"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "Registrar lo que llegó", FontWeight = FontWeight.SemiBold },
                    new TextBlock
                    {
                        Classes = { "hint" },
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Corrige arriba las cantidades y los precios según la factura (0 = no llegó). Se registra en Compras → Facturas: entra al stock, actualiza el costo y, si queda debiendo, la cuenta por pagar.",
                    },
                    new WrapPanel
                    {
                        Children =
                        {
                            CampoRecepcion("Documento", Combo("TiposDocumento", "RecepcionTipoDocumento", 120)),
                            CampoRecepcion("Folio", new TextBox { [!TextBox.TextProperty] = new Binding("RecepcionFolio"), Width = 120 }),
                            CampoRecepcion("Fecha", new SelectorFecha { [!SelectorFecha.FechaProperty] = new Binding("RecepcionFecha"), MinWidth = 140 }),
                            CampoRecepcion("Pago", Combo("CondicionesPago", "RecepcionCondicion", 110)),
                            CampoRecepcion("Medio", Combo("MediosPago", "RecepcionMedio", 140)),
                        },
                    },
                    new Button
                    {
                        Classes = { "verde" },
                        [!Button.CommandProperty] = new Binding("RegistrarCompraCommand"),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Content = new TextBlock { Text = "Registrar la compra" },
                    },
                },
            },
        };
        // The background is bound after construction because GetResourceObservable needs this
        // instance. It then follows the SuperficieSuave resource as it resolves.
        recepcion.Bind(Border.BackgroundProperty, recepcion.GetResourceObservable("SuperficieSuave"));
        Contenido.Children.Add(recepcion);
        // EsError is fixed to true, so any text the view model puts in RecepcionMensaje is always
        // shown as an error. TwoWay lets the control write its text back.
        Contenido.Children.Add(new AvisoLinea
        {
            [!AvisoLinea.TextoProperty] = new Binding("RecepcionMensaje") { Mode = BindingMode.TwoWay },
            EsError = true,
            FontWeight = FontWeight.SemiBold,
        });

        // Detail overlay. The first Border fills the panel with black at alpha 0x66 (102 of 255,
        // about 40% opacity) to dim the list. Because it has a background it also takes the
        // pointer hits, so clicks do not reach the list below. The card is centered at 860 wide
        // and capped at 780 high. Its rows "Auto,*,Auto" keep the title and the action bar fixed
        // while only the form in the middle scrolls.
        var detalle = new Panel
        {
            [!Visual.IsVisibleProperty] = new Binding("DetalleVisible"),
            Children =
            {
                new Border { Background = new ImmutableSolidColorBrush(0x66000000) },
                new Border
                {
                    Classes = { "card", "elevated" },
                    Width = 860,
                    MaxHeight = 780,
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                        Children =
                        {
                            new Grid
                            {
                                // The close button built by BotonCerrar places itself in column 1,
                                // matching this "*,Auto" layout.
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Margin = new Thickness(18, 14, 12, 8),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The title is bound through TituloDetalle, so it changes
                                        // with the order being shown.
                                        Classes = { "section-title" },
                                        [!TextBlock.TextProperty] = new Binding("TituloDetalle"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    BotonCerrar("CerrarDetalleCommand"),
                                },
                            },
                            new ScrollViewer
                            {
                                [Grid.RowProperty] = 1,
                                Margin = new Thickness(18, 0, 18, 6),
                                Content = Contenido,
                            },
                            new Grid
                            {
                                [Grid.RowProperty] = 2,
                                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                Margin = new Thickness(18, 6, 18, 14),
                                Children =
                                {
                                    new Button
                                    {
                                        // Anular sits alone in column 0 of "Auto,*,Auto". The star
                                        // column pushes the other actions to the far right,
                                        // keeping the destructive action apart from them.
                                        Classes = { "rojo" },
                                        [!Button.CommandProperty] = new Binding("AnularCommand"),
                                        [!Visual.IsVisibleProperty] = new Binding("PuedeAnular"),
                                        Content = new TextBlock { Text = "Anular" },
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Children =
                                        {
                                            new Button
                                            {
                                                // Ver PDF has no visibility binding, so it shows in
                                                // every state. Save, send and receive each appear
                                                // only when their flag (EsEditable, PuedeEnviar,
                                                // PuedeRecibir) is true.
                                                [!Button.CommandProperty] = new Binding("VerPdfCommand"),
                                                Content = new TextBlock { Text = "Ver PDF" },
                                            },
                                            new Button
                                            {
                                                [!Button.CommandProperty] = new Binding("GuardarCommand"),
                                                [!Visual.IsVisibleProperty] = new Binding("EsEditable"),
                                                Content = new TextBlock { Text = "Guardar" },
                                            },
                                            new Button
                                            {
                                                Classes = { "azul" },
                                                [!Button.CommandProperty] = new Binding("MarcarEnviadaCommand"),
                                                [!Visual.IsVisibleProperty] = new Binding("PuedeEnviar"),
                                                Content = new TextBlock { Text = "Marcar enviada (PDF)" },
                                            },
                                            new Button
                                            {
                                                Classes = { "verde" },
                                                [!Button.CommandProperty] = new Binding("RecibirCommand"),
                                                [!Visual.IsVisibleProperty] = new Binding("PuedeRecibir"),
                                                Content = new TextBlock { Text = "Llegó: recibir" },
                                            },
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        // New-order overlay with the same dimmed backdrop. The card has no MaxHeight; instead the
        // line list below is capped at 260 pixels and scrolls by itself, which keeps the card's
        // height bounded no matter how many lines are added.
        var nueva = new Panel
        {
            [!Visual.IsVisibleProperty] = new Binding("NuevaVisible"),
            Children =
            {
                new Border { Background = new ImmutableSolidColorBrush(0x66000000) },
                new MarcoModal
                {
                    Child = new Border
                    {
                        Classes = { "card", "elevated" },
                        Width = 820,
                        VerticalAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(0),
                        Child = new StackPanel
                        {
                            Children =
                            {
                                new Grid
                                {
                                    // Same title-and-close layout as the detail header, with a
                                    // fixed title because the order does not exist yet.
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                    Margin = new Thickness(18, 14, 12, 8),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Fixed title text; only the detail overlay binds its
                                            // title.
                                            Classes = { "section-title" },
                                            Text = "Nueva orden de compra",
                                            VerticalAlignment = VerticalAlignment.Center,
                                        },
                                        BotonCerrar("CerrarNuevaCommand"),
                                    },
                                },
                                new StackPanel
                                {
                                    Spacing = 10,
                                    Margin = new Thickness(18, 0, 18, 14),
                                    Children =
                                    {
                                        new Grid
                                        {
                                            // ColumnSpacing 10 supplies the gap here, so the date
                                            // field is placed in column 1 rather than 2 as in the
                                            // detail form. None of these inputs binds IsEnabled,
                                            // so the new-order form is always editable.
                                            ColumnDefinitions = new ColumnDefinitions("*,170"),
                                            ColumnSpacing = 10,
                                            Children =
                                            {
                                                Campo("Proveedor", new AutoCompleteBox
                                                {
                                                    [!AutoCompleteBox.ItemsSourceProperty] = new Binding("Proveedores"),
                                                    [!AutoCompleteBox.TextProperty] = new Binding("NuevaProveedor"),
                                                    FilterMode = AutoCompleteFilterMode.Contains,
                                                    MinimumPrefixLength = 0,
                                                }),
                                                Campo("Para el", new SelectorFecha
                                                {
                                                    [!SelectorFecha.FechaProperty] = new Binding("NuevaParaEl"),
                                                }, 1),
                                            },
                                        },
                                        new StackPanel
                                        {
                                            Spacing = 4,
                                            [!Visual.IsVisibleProperty] = new Binding("HayCentrosCosto"),
                                            Children =
                                            {
                                                Etiqueta("Destino (centro de costo)"),
                                                ComboCentroCosto("NuevaCentroCosto"),
                                                new TextBlock
                                                {
                                                    Classes = { "hint" },
                                                    TextWrapping = TextWrapping.Wrap,
                                                    Text = "Despensa: lo comprado queda en la bodega. Una obra: al recibirlo se carga directo a su costo. Si todavía no se sabe, déjala en Despensa y asígnala después.",
                                                },
                                            },
                                        },
                                        new Grid
                                        {
                                            ColumnDefinitions = new ColumnDefinitions("*,110,130"),
                                            ColumnSpacing = 8,
                                            Children =
                                            {
                                                Etiqueta("Producto"),
                                                new TextBlock { [Grid.ColumnProperty] = 1, Classes = { "label" }, Text = "Cantidad" },
                                                new TextBlock { [Grid.ColumnProperty] = 2, Classes = { "label" }, Text = "Neto unitario" },
                                            },
                                        },
                                        new ScrollViewer
                                        {
                                            MaxHeight = 260,
                                            Content = new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("NuevaLineas"),
                                                ItemTemplate = new FuncDataTemplate<LineaNuevaOc>((_, _) => FilaLineaNueva()),
                                            },
                                        },
                                        new Button
                                        {
                                            [!Button.CommandProperty] = new Binding("AgregarLineaCommand"),
                                            HorizontalAlignment = HorizontalAlignment.Left,
                                            Content = IconoTexto("Agregar línea", 6),
                                        },
                                        Campo("Observación", new TextBox
                                        {
                                            [!TextBox.TextProperty] = new Binding("NuevaObservacion"),
                                            AcceptsReturn = true,
                                            TextWrapping = TextWrapping.Wrap,
                                            MinHeight = 44,
                                        }),
                                        new AvisoLinea
                                        {
                                            [!AvisoLinea.TextoProperty] = new Binding("NuevaMensaje") { Mode = BindingMode.TwoWay },
                                            EsError = true,
                                            FontSize = 12,
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            HorizontalAlignment = HorizontalAlignment.Right,
                                            Spacing = 8,
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // Cancelar and the ✕ button bind the same
                                                    // CerrarNuevaCommand, so both ways of closing behave
                                                    // the same.
                                                    [!Button.CommandProperty] = new Binding("CerrarNuevaCommand"),
                                                    Content = new TextBlock { Text = "Cancelar" },
                                                },
                                                new Button
                                                {
                                                    Classes = { "verde" },
                                                    [!Button.CommandProperty] = new Binding("CrearOrdenCommand"),
                                                    Content = new TextBlock { Text = "Crear la orden" },
                                                },
                                            },
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        // Later children of a Panel draw on top, so the order list, detail, new order puts nueva
        // above detalle if both flags are ever true at once.
        Content = new Panel { Children = { listado, detalle, nueva } };

        // A fresh scope is created and attached to this view, replacing any scope set by
        // InitializeComponent. That makes a lookup of "TablaOrdenes" from this control find the
        // code-built table.
        var nombres = new NameScope();
        nombres.Register("TablaOrdenes", tabla);
        NameScope.SetNameScope(this, nombres);
        // Called after the registration, so the table is in the scope before it is marked
        // complete.
        nombres.Complete();
    }

    /// <summary>
    /// Every field label goes through here, so the "label" style class is applied the same way
    /// everywhere.
    /// </summary>
    private static TextBlock Etiqueta(string texto) => new TextBlock { Classes = { "label" }, Text = texto };

    /// <summary>
    /// Puts the label above the control. The Grid.Column value only matters when the result sits in
    /// a Grid; elsewhere the default 0 is ignored.
    /// </summary>
    private static StackPanel Campo(string etiqueta, Control control, int columna = 0) =>
        new StackPanel { [Grid.ColumnProperty] = columna, Spacing = 4, Children = { Etiqueta(etiqueta), control } };

    /// <summary>
    /// The WrapPanel it goes into has no spacing of its own, so the right margin of 10 and bottom
    /// margin of 6 space the receipt fields in both directions.
    /// </summary>
    private static StackPanel CampoRecepcion(string etiqueta, Control control) =>
        new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 10, 6), Children = { Etiqueta(etiqueta), control } };

    /// <summary>
    /// Wraps an indicator in a "card" border and places it in the given column. The caller decides
    /// the margin, which is how the last card ends without a gap.
    /// </summary>
    private static Border Tarjeta(Control contenido, int columna, Thickness margen) =>
        new Border { [Grid.ColumnProperty] = columna, Classes = { "card" }, Padding = new Thickness(14, 10), Margin = margen, Child = contenido };

    /// <summary>
    /// Every button built here shows the same IconAgregar icon, whatever the text. The spacing
    /// varies: 7 for the list-header buttons and 6 for the buttons inside the forms.
    /// </summary>
    private static StackPanel IconoTexto(string texto, double espacio)
    {
        var icono = new PathIcon { Classes = { "btn-icon" } };
        // The icon geometry is bound through a resource observable instead of being read once, so
        // it resolves after the icon enters the tree.
        icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconAgregar"));
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = espacio,
            Children = { icono, new TextBlock { Text = texto } },
        };
    }

    /// <summary>
    /// Fixed to column 1 because both overlay headers use "*,Auto". The command path is passed in,
    /// so the detail and new-order overlays each close through their own command.
    /// </summary>
    private static Button BotonCerrar(string comando) => new Button
    {
        [Grid.ColumnProperty] = 1,
        Classes = { "plano" },
        [!Button.CommandProperty] = new Binding(comando),
        Content = new TextBlock { Text = "✕", FontSize = 15 },
    };

    /// <summary>
    /// Binds the items and the selected item by the given property names. With no
    /// DisplayMemberBinding, each item is shown through its default presentation.
    /// </summary>
    private static ComboBox Combo(string elementos, string seleccion, double anchoMinimo) => new ComboBox
    {
        [!ComboBox.ItemsSourceProperty] = new Binding(elementos),
        [!ComboBox.SelectedItemProperty] = new Binding(seleccion),
        MinWidth = anchoMinimo,
    };

    /// <summary>
    /// The source is always CentrosCosto, with each item shown by its Nombre. Only the selection
    /// path differs, so the detail and new-order forms share one list but keep separate choices
    /// (DetalleCentroCosto and NuevaCentroCosto).
    /// </summary>
    private static ComboBox ComboCentroCosto(string seleccion) => new ComboBox
    {
        [!ComboBox.ItemsSourceProperty] = new Binding("CentrosCosto"),
        [!ComboBox.SelectedItemProperty] = new Binding(seleccion),
        DisplayMemberBinding = new Binding("Nombre"),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
}
