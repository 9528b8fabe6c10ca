/*
 * Builds the photo viewer's whole visual tree in code instead of markup. InitializeComponent
 * creates every control, binds each one by path to properties of the DataContext, registers the
 * named parts in a NameScope, and finally places the tree in a modal frame over a dark backdrop.
 * AgregarEstilos runs first and adds local styles. The helper builders attach those styles through
 * classes such as herr, activa, zoom, mini, marco and punto. Thumbnails and colour dots have no
 * Command binding; each carries its item in Tag and a vf- class, so the click must be handled
 * elsewhere.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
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
/// Visor de fotos con zoom y marcas dibujadas encima: la lista de fotos a la
/// izquierda y, a la derecha, las herramientas de dibujo, el visor, los botones
/// de zoom y de paso entre fotos y las observaciones de la foto.
/// </summary>
public partial class VisorFotos : UserControl
{
    /// <summary>
    /// Packed ARGB values whose top byte is the alpha, so both brushes are translucent black; the
    /// backdrop is the more opaque of the two.
    /// </summary>
    private static readonly IBrush Sombra = new ImmutableSolidColorBrush(0x99000000u);
    private static readonly IBrush ContornoPunto = new ImmutableSolidColorBrush(0x55000000u);

    // Partes con nombre que usa VisorFotos.Atajos.axaml.cs (las pone InitializeComponent).
    private VisorZoom Zoom = null!;
    private TextBlock CajaTextoTitulo = null!;
    private TextBox TextoNuevo = null!;
    private Button TextoCancelar = null!, TextoPoner = null!;
    private Border CajaTexto = null!;
    /// <summary>
    /// A Canvas lets the text box inside be placed at absolute coordinates over the photo; the
    /// layer starts hidden.
    /// </summary>
    private Canvas CapaTexto = null!;

    /// <summary>
    /// The subtitle hides through Subtitulo.Length, so an empty string gives 0, which converts to
    /// false. ZoomAjustado and HayMarcaElegida flow only from the viewer back to the model, while
    /// Zoom, ColorMarca and Tamano go both ways. Rows 3 and 4 of the right-hand grid each hold two
    /// elements whose visibility bindings are expected to show one at a time. The scope is attached
    /// and completed only after every part is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nombres = new NameScope();

        this[!IsVisibleProperty] = new Binding("Abierto");
        AgregarEstilos();

        // Cabecera: título, subtítulo y los botones de guardar y cerrar.
        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(18, 12, 12, 10),
            Children =
            {
                new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Classes = { "section-title" },
                            [!TextBlock.TextProperty] = new Binding("Titulo"),
                            TextTrimming = TextTrimming.CharacterEllipsis
                        },
                        new TextBlock
                        {
                            Classes = { "label" },
                            [!TextBlock.TextProperty] = new Binding("Subtitulo"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            [!IsVisibleProperty] = new Binding("Subtitulo.Length")
                        }
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Top,
                    Children =
                    {
                        new Button
                        {
                            Classes = { "accent" },
                            [!Button.CommandProperty] = new Binding("GuardarCommand"),
                            [!IsVisibleProperty] = new Binding("Editable"),
                            Padding = new Thickness(14, 7),
                            [ToolTip.TipProperty] = "Guardar los dibujos y las observaciones",
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 7,
                                Children =
                                {
                                    Icono("IconGuardar", 14),
                                    new TextBlock { Text = "Guardar", FontWeight = FontWeight.SemiBold }
                                }
                            }
                        },
                        new Button
                        {
                            Classes = { "plano" },
                            [!Button.CommandProperty] = new Binding("CerrarCommand"),
                            [ToolTip.TipProperty] = "Cerrar (Esc)",
                            Content = Icono("IconQuitar", 13)
                        }
                    }
                }
            }
        };

        // Lista de fotos.
        var lista = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 12, 0),
            Content = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Fotos"),
                ItemTemplate = new FuncDataTemplate<FotoVisor>(MiniaturaFoto)
            }
        };

        // Herramientas de dibujo, colores y grosores.
        var herramientas = new Border
        {
            [!IsVisibleProperty] = new Binding("Editable"),
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(6, 5),
            CornerRadius = new CornerRadius(10),
            [!Border.BackgroundProperty] = Recurso("SuperficieSuave"),
            Child = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    BotonHerramienta("HMover", "", "Elegir y mover marcas (y mover la foto)", Icono("IconMover", 16)),
                    BotonHerramienta("HLibre", "libre", "Dibujo libre", Icono("IconEditar", 15)),
                    BotonHerramienta("HCirculo", "circulo", "Círculo", Icono("IconCirculoTrazo", 16)),
                    BotonHerramienta("HRect", "rect", "Rectángulo", Icono("IconCuadradoTrazo", 15)),
                    BotonHerramienta("HFlecha", "flecha", "Flecha", Icono("IconFlechaMarca", 15)),
                    BotonHerramienta("HTexto", "texto", "Texto", Icono("IconTextoT", 15)),
                    BotonHerramienta("HCuadro", "cuadro", "Cuadro de texto", Icono("IconCuadroTexto", 16), separado: false),
                    new Rectangle { Classes = { "sep" } },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("ColoresMarca"),
                        VerticalAlignment = VerticalAlignment.Center,
                        ItemsPanel = new FuncTemplate<Panel?>(PanelColores),
                        ItemTemplate = new FuncDataTemplate<ColorMarcaOpcion>(BotonColor)
                    },
                    new Rectangle { Classes = { "sep" } },
                    BotonGrosor("T1", "1", "Fino", 5),
                    BotonGrosor("T2", "2", "Mediano", 9),
                    BotonGrosor("T3", "3", "Grueso", 14, separado: false),
                    new Rectangle { Classes = { "sep" } },
                    new Button
                    {
                        Classes = { "herr" },
                        [!Button.CommandProperty] = new Binding("DeshacerCommand"),
                        [ToolTip.TipProperty] = "Deshacer la última marca (⌘/Ctrl + Z)",
                        Margin = new Thickness(0, 0, 3, 0),
                        Content = Icono("IconDeshacer", 16)
                    },
                    new Button
                    {
                        Classes = { "herr" },
                        [!Button.CommandProperty] = new Binding("QuitarElegidaCommand"),
                        [!ToolTip.TipProperty] = new Binding("TipBorrar"),
                        Content = Icono("IconBasurero", 15)
                    }
                }
            }
        };

        // El visor con zoom y la capa del texto sobre la foto.
        var zoom = Zoom = new VisorZoom
        {
            Name = "Zoom",
            [!VisorZoom.FuenteProperty] = new Binding("Elegida.Grande"),
            [!VisorZoom.ZoomProperty] = new Binding("Zoom") { Mode = BindingMode.TwoWay },
            [!VisorZoom.ZoomAjustadoProperty] = new Binding("ZoomAjustado") { Mode = BindingMode.OneWayToSource },
            [!VisorZoom.PedidoAjustarProperty] = new Binding("PedidoAjustar"),
            [!VisorZoom.MarcasProperty] = new Binding("Elegida.Marcas"),
            [!VisorZoom.HerramientaProperty] = new Binding("HerramientaEnFoto"),
            [!VisorZoom.EditableProperty] = new Binding("Editable"),
            [!VisorZoom.HayElegidaProperty] = new Binding("HayMarcaElegida") { Mode = BindingMode.OneWayToSource },
            [!VisorZoom.PedidoQuitarElegidaProperty] = new Binding("PedidoQuitarElegida"),
            [!VisorZoom.ColorMarcaProperty] = new Binding("ColorMarca") { Mode = BindingMode.TwoWay },
            [!VisorZoom.TamanoProperty] = new Binding("Tamano") { Mode = BindingMode.TwoWay }
        };
        nombres.Register("Zoom", zoom);

        var cajaTextoTitulo = CajaTextoTitulo = new TextBlock
        {
            Name = "CajaTextoTitulo",
            Classes = { "label" },
            Text = "Texto en la foto"
        };
        nombres.Register("CajaTextoTitulo", cajaTextoTitulo);

        var textoNuevo = TextoNuevo = new TextBox
        {
            Name = "TextoNuevo",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 60,
            MaxHeight = 140,
            Watermark = "Escribe aquí (Enter pone el texto; Mayús + Enter, otra línea)"
        };
        nombres.Register("TextoNuevo", textoNuevo);

        var textoCancelar = TextoCancelar = new Button
        {
            Name = "TextoCancelar",
            Padding = new Thickness(12, 6),
            Content = new TextBlock { Text = "Cancelar" }
        };
        nombres.Register("TextoCancelar", textoCancelar);

        var textoPoner = TextoPoner = new Button
        {
            Name = "TextoPoner",
            Classes = { "accent" },
            Padding = new Thickness(14, 6),
            Content = new TextBlock { Text = "Poner", FontWeight = FontWeight.SemiBold }
        };
        nombres.Register("TextoPoner", textoPoner);

        var cajaTexto = CajaTexto = new Border
        {
            Name = "CajaTexto",
            Classes = { "card", "elevated" },
            Padding = new Thickness(10),
            Width = 300,
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    cajaTextoTitulo,
                    textoNuevo,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { textoCancelar, textoPoner }
                    }
                }
            }
        };
        nombres.Register("CajaTexto", cajaTexto);

        var capaTexto = CapaTexto = new Canvas
        {
            Name = "CapaTexto",
            IsVisible = false,
            Children = { cajaTexto }
        };
        nombres.Register("CapaTexto", capaTexto);

        var marcoFoto = new Border
        {
            [Grid.RowProperty] = 1,
            [!Border.BackgroundProperty] = Recurso("SuperficieSuave"),
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Child = new Panel { Children = { zoom, capaTexto } }
        };

        // Zoom, ayudas y paso de una foto a otra.
        var barraZoom = new Grid
        {
            [Grid.RowProperty] = 2,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        BotonZoom("ZoomMenosCommand", "Alejar (−)", "−"),
                        new Border
                        {
                            MinWidth = 70,
                            CornerRadius = new CornerRadius(8),
                            [!Border.BorderBrushProperty] = Recurso("LineaSuave"),
                            BorderThickness = new Thickness(1),
                            Padding = new Thickness(8, 5),
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ZoomTxt"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                FontWeight = FontWeight.SemiBold
                            }
                        },
                        BotonZoom("ZoomMasCommand", "Acercar (+)", "+"),
                        new Button
                        {
                            [!Button.CommandProperty] = new Binding("AjustarCommand"),
                            Padding = new Thickness(12, 6),
                            [ToolTip.TipProperty] = "La foto completa en el espacio",
                            Content = new TextBlock { Text = "Ajustar" }
                        },
                        new Button
                        {
                            [!Button.CommandProperty] = new Binding("TamanoRealCommand"),
                            Padding = new Thickness(12, 6),
                            [ToolTip.TipProperty] = "Tamaño real (100 %)",
                            Content = new TextBlock { Text = "100 %" }
                        }
                    }
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "label" },
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(14, 0),
                    Text = "Pellizca para acercar (trackpad o pantalla táctil) o usa ⌘/Ctrl + rueda. Arrastra para mover; doble clic acerca.",
                    [!IsVisibleProperty] = new Binding("SoloVer")
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "label" },
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(14, 0),
                    [!TextBlock.TextProperty] = new Binding("AyudaHerramienta"),
                    [!IsVisibleProperty] = new Binding("Editable")
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 2,
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!IsVisibleProperty] = new Binding("VariasFotos"),
                    Children =
                    {
                        new Button
                        {
                            Classes = { "zoom" },
                            [!Button.CommandProperty] = new Binding("AnteriorCommand"),
                            [ToolTip.TipProperty] = "Foto anterior (←)",
                            Content = Girado(Icono("IconChevronDer", 12))
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Posicion"),
                            VerticalAlignment = VerticalAlignment.Center,
                            FontWeight = FontWeight.SemiBold,
                            MinWidth = 44,
                            TextAlignment = TextAlignment.Center
                        },
                        new Button
                        {
                            Classes = { "zoom" },
                            [!Button.CommandProperty] = new Binding("SiguienteCommand"),
                            [ToolTip.TipProperty] = "Foto siguiente (→)",
                            Content = Icono("IconChevronDer", 12)
                        }
                    }
                }
            }
        };

        // Observaciones: editables o, si no se puede editar, solo para leer.
        var observaciones = new StackPanel
        {
            [Grid.RowProperty] = 3,
            Spacing = 4,
            Margin = new Thickness(0, 10, 0, 0),
            [!IsVisibleProperty] = new Binding("Editable"),
            Children =
            {
                new TextBlock { Classes = { "label" }, Text = "Observaciones de esta foto" },
                new TextBox
                {
                    [!TextBox.TextProperty] = new Binding("Elegida.Observacion"),
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    Height = 74,
                    Watermark = "Qué se ve, qué hay que corregir, a quién le toca…"
                }
            }
        };

        var observacionesLectura = new Border
        {
            [Grid.RowProperty] = 3,
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
            [!Border.BackgroundProperty] = Recurso("SuperficieSuave"),
            [!IsVisibleProperty] = new Binding("ObservacionSoloLectura"),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Classes = { "label" }, Text = "Observaciones de esta foto" },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Elegida.Observacion"),
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

        // Aviso de cambios sin guardar.
        var sinGuardar = new Border
        {
            [Grid.RowProperty] = 4,
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
            [!Border.BackgroundProperty] = Recurso("SuperficieSuave"),
            [!IsVisibleProperty] = new Binding("PreguntaCerrar"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Hay marcas u observaciones sin guardar.",
                        VerticalAlignment = VerticalAlignment.Center,
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Button
                            {
                                [!Button.CommandProperty] = new Binding("SeguirMarcandoCommand"),
                                Padding = new Thickness(12, 6),
                                Content = new TextBlock { Text = "Seguir marcando" }
                            },
                            new Button
                            {
                                [!Button.CommandProperty] = new Binding("DescartarCommand"),
                                Padding = new Thickness(12, 6),
                                Content = new TextBlock { Text = "Descartar" }
                            },
                            new Button
                            {
                                Classes = { "accent" },
                                [!Button.CommandProperty] = new Binding("GuardarCommand"),
                                Padding = new Thickness(14, 6),
                                Content = new TextBlock { Text = "Guardar", FontWeight = FontWeight.SemiBold }
                            }
                        }
                    }
                }
            }
        };

        var aviso = new AvisoLinea
        {
            [Grid.RowProperty] = 4,
            [!AvisoLinea.TextoProperty] = new Binding("Error") { Mode = BindingMode.TwoWay },
            EsError = true,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var cuerpo = new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("230,*"),
            Margin = new Thickness(12, 0, 12, 12),
            Children =
            {
                lista,
                new Grid
                {
                    [Grid.ColumnProperty] = 1,
                    RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto"),
                    Children =
                    {
                        herramientas,
                        marcoFoto,
                        barraZoom,
                        observaciones,
                        observacionesLectura,
                        sinGuardar,
                        aviso
                    }
                }
            }
        };

        Content = new Panel
        {
            Children =
            {
                new Border { Background = Sombra },
                new MarcoModal
                {
                    Child = new Border
                    {
                        Classes = { "card", "elevated" },
                        MaxWidth = 1600,
                        MaxHeight = 1040,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Padding = new Thickness(0),
                        Child = new Grid
                        {
                            RowDefinitions = new RowDefinitions("Auto,*"),
                            Children = { cabecera, cuerpo }
                        }
                    }
                }
            }
        };

        NameScope.SetNameScope(this, nombres);
        nombres.Complete();
    }

    /// <summary>
    /// The styles are added to this control's own Styles, so their selectors match only inside the
    /// viewer.
    /// </summary>
    private void AgregarEstilos()
    {
        // Gives the −/+ zoom buttons and the previous/next buttons a fixed 34×32 square with
        // centred content.
        Styles.Add(new Style(x => x.OfType<Button>().Class("zoom"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 34d),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Thumbnail buttons stretch to the list's width, are transparent and are spaced 8 apart
        // vertically.
        Styles.Add(new Style(x => x.OfType<Button>().Class("mini"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });

        // The 3-pixel border is always present but transparent, so highlighting the chosen photo
        // changes only its colour and never shifts the layout.
        Styles.Add(new Style(x => x.OfType<Border>().Class("marco"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(3)),
                new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(4))
            }
        });

        // Fires only when a frame has both classes, which happens when the photo's Elegida is
        // true.
        Styles.Add(new Style(x => x.OfType<Border>().Class("marco").Class("elegida"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Recurso("Acento"))
            }
        });

        // Shared 36×34 size for the tool, thickness, undo and delete buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("herr"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 36d),
                new Setter(Layoutable.HeightProperty, 34d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // The active tool is painted by styling PART_ContentPresenter inside the button's
        // template, since that presenter draws the button face.
        Styles.Add(new Style(x => x.OfType<Button>().Class("herr").Class("activa")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Recurso("Seleccion")),
                new Setter(ContentPresenter.BorderBrushProperty, Recurso("Seleccion")),
                new Setter(ContentPresenter.ForegroundProperty, Recurso("SeleccionTexto"))
            }
        });

        // Recolours the tool icon on the active button so it contrasts with the selection
        // background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("herr").Class("activa").Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Recurso("SeleccionTexto"))
            }
        });

        // The same contrast fix for the size dot on the active thickness button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("herr").Class("activa").Descendant().OfType<Ellipse>())
        {
            Setters =
            {
                new Setter(Shape.FillProperty, Recurso("SeleccionTexto"))
            }
        });

        // The colour button is a 28-pixel circle with no background or border, so only the inner
        // dot is visible.
        Styles.Add(new Style(x => x.OfType<Button>().Class("vf-color"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 28d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
            }
        });

        // Default dot outline: 2 pixels of translucent black.
        Styles.Add(new Style(x => x.OfType<Border>().Class("punto"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
                new Setter(Border.BorderBrushProperty, ContornoPunto)
            }
        });

        // The chosen colour gets a thicker outline in the accent colour.
        Styles.Add(new Style(x => x.OfType<Border>().Class("punto").Class("elegido"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(3)),
                new Setter(Border.BorderBrushProperty, Recurso("Acento"))
            }
        });

        // A 1×24 vertical divider between groups in the toolbar.
        Styles.Add(new Style(x => x.OfType<Rectangle>().Class("sep"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 1d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(Shape.FillProperty, Recurso("LineaSuave")),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
    }

    /// <summary>
    /// The brush is resolved as a dynamic resource, so it follows later changes to that resource,
    /// such as a theme switch.
    /// </summary>
    private static DynamicResourceExtension Recurso(string clave) => new(clave);

    /// <summary>Icono de la aplicación (una geometría de los recursos) al tamaño pedido.</summary>
    private static PathIcon Icono(string clave, double lado)
    {
        var icono = new PathIcon { Width = lado, Height = lado };
        // If the key is missing or does not hold a Geometry, the icon stays empty but keeps its
        // size, so the layout does not move.
        if (Application.Current?.TryFindResource(clave, out var datos) == true && datos is Geometry geometria)
            icono.Data = geometria;
        return icono;
    }

    private static PathIcon Girado(PathIcon icono)
    {
        // The default render origin is the centre, so a 180° turn makes the right chevron point
        // left for "previous".
        icono.RenderTransform = new RotateTransform(180);
        return icono;
    }

    /// <summary>
    /// parametro is the value sent to ElegirHerramientaCommand ("" for the move tool), and activa
    /// names a boolean model property (HMover, HLibre, …). separado adds a 3-pixel gap; the last
    /// button before a separator passes false.
    /// </summary>
    private static Button BotonHerramienta(string activa, string parametro, string ayuda, Control contenido, bool separado = true)
    {
        var boton = new Button
        {
            Classes = { "herr" },
            [!Button.CommandProperty] = new Binding("ElegirHerramientaCommand"),
            CommandParameter = parametro,
            [ToolTip.TipProperty] = ayuda,
            Content = contenido
        };
        // The button gains the activa class whenever the bound property is true, which triggers
        // the highlight styles above.
        boton.BindClass("activa", new Binding(activa), null!);
        if (separado)
            boton.Margin = new Thickness(0, 0, 3, 0);
        return boton;
    }

    /// <summary>
    /// Sends "1", "2" or "3" to ElegirTamanoCommand; the dot diameter (5, 9 or 14) previews the
    /// stroke thickness.
    /// </summary>
    private static Button BotonGrosor(string activa, string parametro, string ayuda, double lado, bool separado = true)
    {
        var boton = new Button
        {
            Classes = { "herr" },
            [!Button.CommandProperty] = new Binding("ElegirTamanoCommand"),
            CommandParameter = parametro,
            [ToolTip.TipProperty] = ayuda,
            Content = new Ellipse
            {
                Width = lado,
                Height = lado,
                [!Shape.FillProperty] = Recurso("TextoPrincipal")
            }
        };
        boton.BindClass("activa", new Binding(activa), null!);
        if (separado)
            boton.Margin = new Thickness(0, 0, 3, 0);
        return boton;
    }

    /// <summary>
    /// Each button binds to the named zoom command and shows a single large sign.
    /// </summary>
    private static Button BotonZoom(string comando, string ayuda, string signo) => new()
    {
        Classes = { "zoom" },
        [!Button.CommandProperty] = new Binding(comando),
        [ToolTip.TipProperty] = ayuda,
        Content = new TextBlock
        {
            Text = signo,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }
    };
    /// <summary>Miniatura de la lista: marco resaltado si es la elegida; el clic lo recoge el constructor (vf-elegir).</summary>
    private static Control MiniaturaFoto(FotoVisor foto, INameScope _)
    {
        // The thumbnail's bindings resolve against the FotoVisor item; UniformToFill at a fixed
        // height of 96 crops the image instead of letting heights vary.
        var marco = new Border
        {
            Classes = { "marco" },
            Child = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    new Image { [!Image.SourceProperty] = new Binding("Mini"), Stretch = Stretch.UniformToFill, Height = 96 },
                    new TextBlock { Classes = { "label" }, [!TextBlock.TextProperty] = new Binding("Nombre"), TextTrimming = TextTrimming.CharacterEllipsis }
                }
            }
        };
        marco.BindClass("elegida", new Binding("Elegida"), null!);
        // The photo travels in Tag because the button has no command.
        return new Button { Classes = { "mini", "vf-elegir" }, Tag = foto, Content = marco };
    }

    /// <summary>
    /// Lays out the colour dots in a single horizontal row instead of the default vertical stack.
    /// </summary>
    private static Panel PanelColores() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };

    /// <summary>Punto de color; el clic lo recoge el constructor (vf-color) con el color en Tag.</summary>
    private static Control BotonColor(ColorMarcaOpcion color, INameScope _)
    {
        // A 20×20 square with a corner radius of 10 renders as a circle filled with the option's
        // brush.
        var punto = new Border { Classes = { "punto" }, Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = color.Brocha };
        punto.BindClass("elegido", new Binding("Elegido"), null!);
        // Tag holds the hex string, not the option object.
        return new Button { Classes = { "vf-color" }, Tag = color.Hex, [ToolTip.TipProperty] = color.Nombre, Content = punto };
    }
}
