/*
 * Builds the guided inventory-count screen entirely in code. InitializeComponent first adds icon
 * geometries and local styles, then fills a scrolling five-row grid (header, general notice, start
 * card, counting card, finished card) and layers two modal overlays above it. Every text, list and
 * button reaches the DataContext through bindings by name. The flags MostrarInicio, MostrarConteo,
 * MostrarFinalizada, MostrarPanelProducto and MostrarFinalizar decide which card or overlay is
 * visible, so the view keeps no flow state of its own. The controls other code must reach are
 * stored in fields and registered in a NameScope once all builders have run, and because Geometria
 * resolves icons once while building, the resources must be in place before any builder is called.
 */
#pragma warning disable AVLN3001, AVLN3005

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Flujo guiado del conteo de inventario: escanear o teclear → cantidad → guardar.
/// Pensado para pistola lectora de código de barras. El informe y la aplicación de ajustes
/// son de Auditoría de Inventario.
/// </summary>
public partial class ConteoInventarioView : UserControl
{
    /// <summary>
    /// The builders fill these fields during InitializeComponent; the null-forgiving initializer
    /// gives them no real value, so each one stays null until then.
    /// </summary>
    private ScrollViewer Desplazador = null!;
    private TextBox Buscador = null!;
    private Border PanelProducto = null!;
    private TextBox CajaContado = null!;
    private TextBox CajaMerma = null!;
    private TextBox CajaNota = null!;
    private TextBox CajaHallazgos = null!;

    /// <summary>
    /// Order matters here. Resources come first so Geometria finds the Ico keys, styles come next,
    /// then the builders, which also set the named-control fields that the NameScope registration
    /// at the end reads. Each builder places its own result with Grid.SetRow, so the order of
    /// Children.Add does not decide the rows. Inside the root Panel later children draw on top,
    /// which is why both overlays are added after the ScrollViewer. With horizontal scrolling
    /// disabled the content measures to the viewport width, so MaxWidth 640 caps it on wide screens
    /// while it still shrinks on narrow ones.
    /// </summary>
    private void InitializeComponent()
    {
        Resources.Add("IcoCodigoBarras", GeometriaCodigoBarras());
        Resources.Add("IcoBandera", GeometriaBandera());
        Resources.Add("IcoPlay", GeometriaPlay());
        Resources.Add("IcoCheckCirculo", GeometriaCheckCirculo());

        AgregarEstilos();

        var raiz = new Panel();
        Content = raiz;

        var contenido = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            MaxWidth = 640,
            Margin = new Thickness(18, 18, 18, 24),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        contenido.Children.Add(CrearCabecera());
        contenido.Children.Add(CrearAvisoGeneral());
        contenido.Children.Add(CrearTarjetaInicio());
        contenido.Children.Add(CrearTarjetaConteo());
        contenido.Children.Add(CrearTarjetaFinalizada());

        Desplazador = new ScrollViewer
        {
            Name = "Desplazador",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = contenido,
        };
        raiz.Children.Add(Desplazador);
        raiz.Children.Add(CrearPanelProducto());
        raiz.Children.Add(CrearPanelFinalizar());

        var nombres = new NameScope();
        nombres.Register("Desplazador", Desplazador);
        nombres.Register("Buscador", Buscador);
        nombres.Register("PanelProducto", PanelProducto);
        nombres.Register("CajaContado", CajaContado);
        nombres.Register("CajaMerma", CajaMerma);
        nombres.Register("CajaNota", CajaNota);
        nombres.Register("CajaHallazgos", CajaHallazgos);
        NameScope.SetNameScope(this, nombres);
        nombres.Complete();
    }

    /// <summary>
    /// Styles added here apply only to this view and its descendants. Classes matched: grande,
    /// conteo, chip, lbl, val, fila, nm, cd, badge, dif, muted, plus the badge and dif variants.
    /// Classes such as card, azul, big, rojo, verde, elevated and close-btn also appear on controls
    /// below but get no setters from this method.
    /// </summary>
    private void AgregarEstilos()
    {
        // Large input look for the search box and the counted-quantity box: 18-pixel text and a
        // 44-pixel minimum height.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("grande"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 18d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8)),
                new Setter(Layoutable.MinHeightProperty, 44d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            }
        });
        // Same sizing for ComboBox, used by the branch selector on the start card, with slightly
        // smaller text.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("grande"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 16d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6)),
                new Setter(Layoutable.MinHeightProperty, 44d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            }
        });
        // Extra look for the three cards, which also carry the card class; LineaSuave is a dynamic
        // resource, so the border brush follows it if the resource changes at runtime.
        Styles.Add(new Style(x => x.OfType<Border>().Class("conteo"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineaSuave")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(Decorator.PaddingProperty, new Thickness(16)),
            }
        });
        // Frame for each totals chip built by Chip; the 4-pixel margin on every side is cancelled
        // at the outer edges by the -4 margin of the totals UniformGrid.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SuperficieSuave")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineaSuave")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 7)),
                new Setter(Layoutable.MarginProperty, new Thickness(4)),
            }
        });
        // Descendant selectors reach the label and value TextBlocks that Chip nests inside a
        // StackPanel, and would also match them at any deeper level.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Descendant().OfType<TextBlock>().Class("lbl"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(Visual.OpacityProperty, 0.65),
                new Setter(TextBlock.LetterSpacingProperty, 0.5),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Descendant().OfType<TextBlock>().Class("val"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 17d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            }
        });
        // Rows built as full-width buttons with the fila class: square corners and stretched
        // content, so columns inside the row can reach both edges.
        Styles.Add(new Style(x => x.OfType<Button>().Class("fila"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 9)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            }
        });
        // The Button template's PART_ContentPresenter paints the background and border, so the row
        // look has to be set there rather than on the Button. The zero-alpha background removes
        // the default fill, and the bottom-only border draws a divider under each row.
        Styles.Add(new Style(x => x.OfType<Button>().Class("fila").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("LineaSuave")),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(0)),
            }
        });
        // Declared after the base template style so this background takes over on pointer-over;
        // the pressed style below comes later still and wins while the button is held down.
        Styles.Add(new Style(x => x.OfType<Button>().Class("fila").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("FilaHover")),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("fila").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("FilaAlterna")),
            }
        });
        // nm text in a row is trimmed with an ellipsis when too long, so a long name does not
        // widen the row.
        Styles.Add(new Style(x => x.OfType<Button>().Class("fila").Descendant().OfType<TextBlock>().Class("nm"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            }
        });
        // cd text is smaller and dimmed, and it is trimmed the same way as nm.
        Styles.Add(new Style(x => x.OfType<Button>().Class("fila").Descendant().OfType<TextBlock>().Class("cd"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(Visual.OpacityProperty, 0.65),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            }
        });
        // Base badge with a default background; the rojo, verde and ambar variants below replace
        // only the background.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(7, 2)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF6C757D)),
            }
        });
        // Child() matches only a TextBlock that is the Border's direct child, so a badge must hold
        // its TextBlock directly for these text setters to apply.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("rojo"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFDC3545)) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("verde"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF198754)) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("ambar"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFC107)) }
        });
        // Comes after the general badge text style so that, on the ambar badge, this foreground
        // replaces the one set above.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("ambar").Child().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF000000)) }
        });
        // dif text is bold and right-aligned; the neg and pos variants take their colour from
        // TextoPeligro or TextoExito, and cero lowers the opacity instead.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("dif"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("dif").Class("neg"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextoPeligro")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("dif").Class("pos"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextoExito")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("dif").Class("cero"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.6) }
        });
        // Muted helper text used throughout the view; it wraps, so long messages grow the layout
        // downward instead of being cut.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("muted"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Visual.OpacityProperty, 0.65),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });
    }

    /// <summary>
    /// Searches from this control first and falls back to Application.Current; a missing
    /// Application counts as not found. It returns null when the key is absent or its value is not
    /// a Geometry, which leaves the PathIcon empty instead of throwing. Data is assigned once from
    /// the result, not bound to the resource, so later changes are not picked up. Keys that
    /// InitializeComponent does not add, such as IconInformes, IconQuitar and IconOk, must be
    /// resolvable at build time.
    /// </summary>
    private Geometry? Geometria(string clave)
    {
        if (this.TryFindResource(clave, out var valor) || (Application.Current?.TryFindResource(clave, out valor) ?? false))
            return valor as Geometry;
        return null;
    }

    /// <summary>
    /// Fixed 16-by-16 icon for button labels.
    /// </summary>
    private PathIcon Icono16(string clave) =>
        new PathIcon { Width = 16, Height = 16, Data = Geometria(clave) };

    /// <summary>
    /// Horizontal icon-and-text pair used as button content; espaciado is the gap in pixels between
    /// the two.
    /// </summary>
    private static StackPanel IconoConTexto(PathIcon icono, TextBlock texto, double espaciado)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = espaciado };
        panel.Children.Add(icono);
        panel.Children.Add(texto);
        return panel;
    }

    /// <summary>
    /// Caption over a bound value. ruta is a binding path against the inherited DataContext; for
    /// example, Chip("FALTANTE", "TotalFaltante") shows TotalFaltante under the caption FALTANTE.
    /// </summary>
    private static Border Chip(string etiqueta, string ruta)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Classes = { "lbl" }, Text = etiqueta });
        panel.Children.Add(new TextBlock { Classes = { "val" }, [!TextBlock.TextProperty] = new Binding(ruta) });
        return new Border { Classes = { "chip" }, Child = panel };
    }

    /// <summary>
    /// Row 0. The title and subtitle fill the star column while the report button keeps its own
    /// width in the Auto column, so a long subtitle wraps instead of pushing the button off the
    /// edge.
    /// </summary>
    private Control CrearCabecera()
    {
        var titulo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        titulo.Children.Add(new PathIcon { Classes = { "title-icon" }, Data = Geometria("IcoCodigoBarras") });
        titulo.Children.Add(new TextBlock
        {
            Classes = { "page-title" },
            FontSize = 20,
            Text = "Conteo de Inventario",
            VerticalAlignment = VerticalAlignment.Center,
        });

        var textos = new StackPanel { Spacing = 3 };
        textos.Children.Add(titulo);
        textos.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            Text = "Cuenta el stock físico desde el celular. El informe se ve en Auditoría de Inventario.",
        });
        Grid.SetColumn(textos, 0);

        // This button and the one on the finished card both bind VerInformeCommand, so the report
        // can also be opened from the header at any stage.
        var verInforme = new Button
        {
            Classes = { "icono" },
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(8, 6),
            [!Button.CommandProperty] = new Binding("VerInformeCommand"),
            Content = new PathIcon { Classes = { "btn-icon" }, Data = Geometria("IconInformes") },
        };
        Grid.SetColumn(verInforme, 1);
        ToolTip.SetTip(verInforme, "Ver informe");

        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 0, 0, 10),
        };
        cabecera.Children.Add(textos);
        cabecera.Children.Add(verInforme);
        Grid.SetRow(cabecera, 0);
        return cabecera;
    }

    /// <summary>
    /// Row 1 notice. TwoWay lets any change AvisoLinea makes to its Texto flow back into Mensaje,
    /// and MensajeEsError selects the error look.
    /// </summary>
    private Control CrearAvisoGeneral()
    {
        var aviso = new AvisoLinea
        {
            [!AvisoLinea.TextoProperty] = new Binding("Mensaje") { Mode = BindingMode.TwoWay },
            [!AvisoLinea.EsErrorProperty] = new Binding("MensajeEsError"),
            Margin = new Thickness(2, 0, 0, 8),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        Grid.SetRow(aviso, 1);
        return aviso;
    }

    /// <summary>
    /// Row 2, visible while MostrarInicio is true. The ComboBox lists Sucursales, shows each item's
    /// Nombre and ties its selection to SucursalSeleccionada, and InfoSucursal is displayed below
    /// it.
    /// </summary>
    private Control CrearTarjetaInicio()
    {
        var panel = new StackPanel { Spacing = 0 };
        panel.Children.Add(new TextBlock { Text = "Sucursal", FontSize = 13, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(new ComboBox
        {
            Classes = { "grande" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Sucursales"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SucursalSeleccionada"),
            DisplayMemberBinding = new Binding("Nombre"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 14),
        });
        panel.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            [!TextBlock.TextProperty] = new Binding("InfoSucursal"),
            Margin = new Thickness(0, 0, 0, 14),
        });
        // Starting or resuming is left to IniciarAuditoriaCommand; this button only invokes it.
        panel.Children.Add(new Button
        {
            Classes = { "azul", "big" },
            [!Button.CommandProperty] = new Binding("IniciarAuditoriaCommand"),
            Content = IconoConTexto(Icono16("IcoPlay"), new TextBlock { Text = "Iniciar / Retomar auditoría" }, 8),
        });

        var tarjeta = new Border
        {
            Classes = { "card", "conteo" },
            [!Visual.IsVisibleProperty] = new Binding("MostrarInicio"),
            Child = panel,
        };
        Grid.SetRow(tarjeta, 2);
        return tarjeta;
    }

    /// <summary>
    /// Row 3, visible while MostrarConteo is true: totals, the search entry, search results, the
    /// counted list and the finish button, stacked in that order.
    /// </summary>
    private Control CrearTarjetaConteo()
    {
        var panel = new StackPanel();

        // Four equal columns of chips. The -4 margin offsets the 4-pixel chip margin so the outer
        // chips line up with the card's padding edge, and the bottom value of 10 separates them
        // from the scan button.
        var totales = new UniformGrid { Columns = 4, Margin = new Thickness(-4, -4, -4, 10) };
        totales.Children.Add(Chip("CONTADOS", "TotalContados"));
        totales.Children.Add(Chip("CON DIF.", "TotalConDiferencia"));
        totales.Children.Add(Chip("FALTANTE", "TotalFaltante"));
        totales.Children.Add(Chip("SOBRANTE", "TotalSobrante"));
        panel.Children.Add(totales);

        var escanear = new Button
        {
            Classes = { "azul", "big" },
            [!Button.CommandProperty] = new Binding("EscanearCommand"),
            Margin = new Thickness(0, 0, 0, 8),
            Content = IconoConTexto(Icono16("IcoCodigoBarras"), new TextBlock { Text = "Escanear código de barras" }, 8),
        };
        ToolTip.SetTip(escanear, "Deja el buscador listo para la pistola lectora de código de barras");
        panel.Children.Add(escanear);

        // Kept in a field and named so code elsewhere in the class can reach it; its Text binds to
        // TextoBusqueda.
        Buscador = new TextBox
        {
            Name = "Buscador",
            Classes = { "grande" },
            [!TextBox.TextProperty] = new Binding("TextoBusqueda"),
            PlaceholderText = "…o escribe el código / nombre",
            Margin = new Thickness(0, 0, 0, 8),
        };
        panel.Children.Add(Buscador);

        // IsVisible binds to MensajeBusqueda.Length, which converts to a bool: an empty message
        // has length 0 and hides the line, while any text shows it.
        panel.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            [!TextBlock.TextProperty] = new Binding("MensajeBusqueda"),
            [!Visual.IsVisibleProperty] = new Binding("MensajeBusqueda.Length"),
            Margin = new Thickness(0, 6),
        });

        // The typed FuncDataTemplate builds rows only for ResultadoConteoRow items. The lambda
        // ignores the item and builds a fresh row from CrearFilaResultado, so each row takes its
        // values from bindings against the item set as its DataContext.
        panel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Resultados"),
            ItemTemplate = new FuncDataTemplate<ResultadoConteoRow>((_, _) => CrearFilaResultado()),
        });

        // One-pixel line drawn as a filled Border between the results and the counted list.
        panel.Children.Add(new Border
        {
            Height = 1,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("LineaSuave"),
            Margin = new Thickness(0, 16),
        });

        // Header of the counted list: the title on the left and ResumenContados in the Auto column
        // on the right.
        var encabezadoContados = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 4),
        };
        var tituloContados = new TextBlock { Text = "Contados", FontWeight = FontWeight.Bold, FontSize = 13 };
        Grid.SetColumn(tituloContados, 0);
        encabezadoContados.Children.Add(tituloContados);
        var resumenContados = new TextBlock { Classes = { "muted" }, [!TextBlock.TextProperty] = new Binding("ResumenContados") };
        Grid.SetColumn(resumenContados, 1);
        encabezadoContados.Children.Add(resumenContados);
        panel.Children.Add(encabezadoContados);

        // Empty-state message, visible while SinContados is true.
        panel.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            Text = "Aún no hay productos contados.",
            [!Visual.IsVisibleProperty] = new Binding("SinContados"),
            Margin = new Thickness(0, 6),
        });

        // Same pattern as the results list, but for ContadoRow items built by CrearFilaContado.
        panel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Contados"),
            ItemTemplate = new FuncDataTemplate<ContadoRow>((_, _) => CrearFilaContado()),
        });

        // Footer set off by a top border line. The finish button binds AbrirFinalizarCommand,
        // separate from the FinalizarAuditoriaCommand used in the overlay from
        // CrearPanelFinalizar.
        panel.Children.Add(new Border
        {
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("LineaSuave"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(0, 10, 0, 0),
            Child = new Button
            {
                Classes = { "rojo", "big" },
                [!Button.CommandProperty] = new Binding("AbrirFinalizarCommand"),
                Content = IconoConTexto(Icono16("IcoBandera"), new TextBlock { Text = "Finalizar auditoría" }, 8),
            },
        });

        var tarjeta = new Border
        {
            Classes = { "card", "conteo" },
            [!Visual.IsVisibleProperty] = new Binding("MostrarConteo"),
            Child = panel,
        };
        Grid.SetRow(tarjeta, 3);
        return tarjeta;
    }

    /// <summary>
    /// Row 4, visible while MostrarFinalizada is true: a success icon, a closing message and two
    /// actions, Ver informe and Nueva auditoría.
    /// </summary>
    private Control CrearTarjetaFinalizada()
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 6,
            Margin = new Thickness(0, 6),
        };
        // PathIcon fills its geometry with Foreground, so the dynamic TextoExito brush colours the
        // check.
        panel.Children.Add(new PathIcon
        {
            Width = 40,
            Height = 40,
            Data = Geometria("IcoCheckCirculo"),
            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextoExito"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Auditoría finalizada",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Text = "Puedes ver el detalle, diferencias y aplicar saldos en el informe.",
        });

        var acciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        acciones.Children.Add(new Button
        {
            Classes = { "azul" },
            [!Button.CommandProperty] = new Binding("VerInformeCommand"),
            Padding = new Thickness(14, 7),
            Content = IconoConTexto(
                new PathIcon { Classes = { "btn-icon" }, Data = Geometria("IconInformes") },
                new TextBlock { Text = "Ver informe" },
                7),
        });
        acciones.Children.Add(new Button
        {
            [!Button.CommandProperty] = new Binding("NuevaAuditoriaCommand"),
            Padding = new Thickness(14, 7),
            Content = new TextBlock { Text = "Nueva auditoría" },
        });
        panel.Children.Add(acciones);

        var tarjeta = new Border
        {
            Classes = { "card", "conteo" },
            [!Visual.IsVisibleProperty] = new Binding("MostrarFinalizada"),
            Child = panel,
        };
        Grid.SetRow(tarjeta, 4);
        return tarjeta;
    }

    /// <summary>
    /// Product overlay, shown while MostrarPanelProducto is true. The Panel stacks a full-size
    /// backdrop and the centred card in the same cell. Because the backdrop Border has a
    /// Background, it also receives pointer input, so the content behind cannot be clicked while
    /// the overlay is up.
    /// </summary>
    private Control CrearPanelProducto()
    {
        var capa = new Panel { [!Visual.IsVisibleProperty] = new Binding("MostrarPanelProducto") };
        // Partly transparent black, so the page behind stays visible but dimmed.
        capa.Children.Add(new Border { Background = new ImmutableSolidColorBrush(0x66000000) });

        // Header: product name and code in the star column, close button in the Auto column.
        var encabezado = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(18, 14, 14, 4),
        };
        Grid.SetRow(encabezado, 0);
        var datosProducto = new StackPanel();
        Grid.SetColumn(datosProducto, 0);
        datosProducto.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ProductoNombre"),
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
        });
        datosProducto.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            [!TextBlock.TextProperty] = new Binding("ProductoCodigo"),
            Margin = new Thickness(0, 2, 0, 0),
        });
        encabezado.Children.Add(datosProducto);
        // The close icon and the Cancelar button in the footer both bind CancelarProductoCommand,
        // so they behave the same.
        var cerrar = new Button
        {
            Classes = { "close-btn" },
            VerticalAlignment = VerticalAlignment.Top,
            [!Button.CommandProperty] = new Binding("CancelarProductoCommand"),
            Content = new PathIcon { Data = Geometria("IconQuitar"), Width = 11, Height = 11, Opacity = 0.8 },
        };
        Grid.SetColumn(cerrar, 1);
        ToolTip.SetTip(cerrar, "Cancelar (Esc)");
        encabezado.Children.Add(cerrar);

        var cuerpo = new StackPanel { Margin = new Thickness(18, 6, 18, 0) };
        Grid.SetRow(cuerpo, 1);
        // Label and bold bound ProductoStockSistema value, shown above the entry for the counted
        // amount.
        var stock = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 10),
        };
        stock.Children.Add(new TextBlock { Text = "Stock sistema:", FontSize = 14 });
        stock.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ProductoStockSistema"),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
        });
        cuerpo.Children.Add(stock);
        cuerpo.Children.Add(new TextBlock
        {
            Text = "Cantidad física contada",
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 4),
        });
        // Main entry for the counted quantity. The "0" placeholder appears only while the box is
        // empty and is never a value written to CantidadContada.
        CajaContado = new TextBox
        {
            Name = "CajaContado",
            Classes = { "grande" },
            [!TextBox.TextProperty] = new Binding("CantidadContada"),
            PlaceholderText = "0",
            Margin = new Thickness(0, 0, 0, 8),
        };
        cuerpo.Children.Add(CajaContado);

        // Two equal columns; the 5-pixel inner margin on each side adds up to a 10-pixel gap
        // between Merma and Nota.
        var opcionales = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var merma = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 5, 0) };
        Grid.SetColumn(merma, 0);
        merma.Children.Add(new TextBlock { Classes = { "muted" }, Text = "Merma (opcional)" });
        CajaMerma = new TextBox
        {
            Name = "CajaMerma",
            [!TextBox.TextProperty] = new Binding("Merma"),
        };
        merma.Children.Add(CajaMerma);
        opcionales.Children.Add(merma);
        var nota = new StackPanel { Spacing = 4, Margin = new Thickness(5, 0, 0, 0) };
        Grid.SetColumn(nota, 1);
        nota.Children.Add(new TextBlock { Classes = { "muted" }, Text = "Nota (opcional)" });
        // MaxLength 255 stops typing past 255 characters in the note box.
        CajaNota = new TextBox
        {
            Name = "CajaNota",
            [!TextBox.TextProperty] = new Binding("Nota"),
            MaxLength = 255,
        };
        nota.Children.Add(CajaNota);
        opcionales.Children.Add(nota);
        cuerpo.Children.Add(opcionales);

        // Product errors always use the error look because EsError is fixed to true; TwoWay lets
        // AvisoLinea write its Texto back to ErrorProducto.
        cuerpo.Children.Add(new AvisoLinea
        {
            [!AvisoLinea.TextoProperty] = new Binding("ErrorProducto") { Mode = BindingMode.TwoWay },
            EsError = true,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        });

        // Footer: save fills the star column and cancel keeps its own width, with the 8-pixel
        // right margin on save spacing them.
        var pie = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(18, 14, 18, 16),
        };
        Grid.SetRow(pie, 2);
        var guardar = new Button
        {
            Classes = { "verde", "big" },
            [!Button.CommandProperty] = new Binding("GuardarConteoCommand"),
            Margin = new Thickness(0, 0, 8, 0),
            Content = IconoConTexto(Icono16("IconOk"), new TextBlock { Text = "Guardar conteo" }, 8),
        };
        Grid.SetColumn(guardar, 0);
        pie.Children.Add(guardar);
        var cancelar = new Button
        {
            Classes = { "big" },
            Padding = new Thickness(18, 11),
            [!Button.CommandProperty] = new Binding("CancelarProductoCommand"),
            Content = new TextBlock { Text = "Cancelar" },
        };
        Grid.SetColumn(cancelar, 1);
        pie.Children.Add(cancelar);

        var contenido = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };
        contenido.Children.Add(encabezado);
        contenido.Children.Add(cuerpo);
        contenido.Children.Add(pie);

        // Kept in a field and named. MaxWidth 500 caps the card on wide screens while Stretch lets
        // it fill narrower ones, and the 24-pixel margin keeps it off the window edges.
        PanelProducto = new Border
        {
            Name = "PanelProducto",
            Classes = { "card", "elevated" },
            MaxWidth = 500,
            Margin = new Thickness(24),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Child = contenido,
        };
        capa.Children.Add(PanelProducto);
        return capa;
    }

    /// <summary>
    /// Finish overlay, shown while MostrarFinalizar is true and built the same way as the product
    /// overlay: a backdrop, then a centred card with header, body and footer rows.
    /// </summary>
    private Control CrearPanelFinalizar()
    {
        var capa = new Panel { [!Visual.IsVisibleProperty] = new Binding("MostrarFinalizar") };
        capa.Children.Add(new Border { Background = new ImmutableSolidColorBrush(0x66000000) });

        var encabezado = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(18, 14),
        };
        Grid.SetRow(encabezado, 0);
        var titulo = new TextBlock
        {
            Text = "Finalizar auditoría",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titulo, 0);
        encabezado.Children.Add(titulo);
        // The close icon and the Volver button both bind CerrarFinalizarCommand.
        var cerrar = new Button
        {
            Classes = { "close-btn" },
            [!Button.CommandProperty] = new Binding("CerrarFinalizarCommand"),
            Content = new PathIcon { Data = Geometria("IconQuitar"), Width = 11, Height = 11, Opacity = 0.8 },
        };
        Grid.SetColumn(cerrar, 1);
        encabezado.Children.Add(cerrar);

        var cuerpo = new StackPanel { Margin = new Thickness(18, 0, 18, 4) };
        Grid.SetRow(cuerpo, 1);
        cuerpo.Children.Add(new TextBlock
        {
            Text = "Hallazgos extraños (opcional)",
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 5),
        });
        // AcceptsReturn lets Enter add new lines; with wrapping and a fixed 58-pixel height,
        // longer text scrolls inside the box instead of growing the card.
        CajaHallazgos = new TextBox
        {
            Name = "CajaHallazgos",
            [!TextBox.TextProperty] = new Binding("Hallazgos"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 58,
            VerticalContentAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 0, 12),
        };
        cuerpo.Children.Add(CajaHallazgos);
        cuerpo.Children.Add(new TextBlock
        {
            Text = "Observaciones finales (opcional)",
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 5),
        });
        // The Observaciones box is set up like CajaHallazgos but is neither stored in a field nor
        // registered by name.
        cuerpo.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Observaciones"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 58,
            VerticalContentAlignment = VerticalAlignment.Top,
        });
        // Finish errors, always styled as errors and bound TwoWay to ErrorFinalizar.
        cuerpo.Children.Add(new AvisoLinea
        {
            [!AvisoLinea.TextoProperty] = new Binding("ErrorFinalizar") { Mode = BindingMode.TwoWay },
            EsError = true,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        });

        // Right-aligned actions: Volver first, then the button bound to FinalizarAuditoriaCommand.
        var acciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        acciones.Children.Add(new Button
        {
            [!Button.CommandProperty] = new Binding("CerrarFinalizarCommand"),
            Padding = new Thickness(16, 7),
            Content = new TextBlock { Text = "Volver" },
        });
        acciones.Children.Add(new Button
        {
            Classes = { "rojo" },
            [!Button.CommandProperty] = new Binding("FinalizarAuditoriaCommand"),
            Padding = new Thickness(16, 7),
            Content = IconoConTexto(
                new PathIcon { Classes = { "btn-icon" }, Data = Geometria("IcoBandera") },
                new TextBlock { Text = "Finalizar", FontWeight = FontWeight.SemiBold },
                7),
        });
        var pie = new Border
        {
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("LineaSuave"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(18, 12),
            Child = acciones,
        };
        Grid.SetRow(pie, 2);

        var contenido = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };
        contenido.Children.Add(encabezado);
        contenido.Children.Add(cuerpo);
        contenido.Children.Add(pie);

        // Card capped at 480 pixels, narrower than the product card, and centred vertically over
        // the backdrop; unlike PanelProducto it is not kept in a field.
        capa.Children.Add(new Border
        {
            Classes = { "card", "elevated" },
            MaxWidth = 480,
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            Child = contenido,
        });
        return capa;
    }
}
