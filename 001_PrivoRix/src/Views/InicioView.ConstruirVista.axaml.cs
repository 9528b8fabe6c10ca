/*
 * Builds the home screen's whole visual tree in code: it registers local styles and per-type data
 * templates, then assembles a header, an edit-mode help banner, an empty-state card and the widget
 * board inside a scroll viewer, with the widget catalog and a detail panel layered above it. Every
 * dynamic part binds by path to the view's DataContext, so what shows is driven by the properties
 * Editando, SinWidgets, CatalogoAbierto and DetalleAbierto rather than by code here. Two controls,
 * Tablero and Detalle, are registered in a name scope that is attached to the view and completed
 * once the tree is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class InicioView : UserControl
    {
        /// <summary>
        /// Styles and templates go into this control's own collections before any content is
        /// created. Controls built in code are not added to a name scope by setting Name alone, so
        /// Tablero and Detalle are registered by hand into a fresh NameScope.
        /// </summary>
        private void ConstruirVista()
        {
            AgregarEstilos();
            AgregarPlantillas();

            var nombres = new NameScope();

            // The column is left-aligned and its MaxWidth is bound to AnchoMaximo. This caps its
            // width from the view model, and extra window width stays empty on the right instead
            // of stretching the board.
            var contenido = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 14,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            contenido[!Layoutable.MaxWidthProperty] = new Binding("AnchoMaximo");

            contenido.Children.Add(CrearCabecera());
            contenido.Children.Add(CrearAyudaEdicion());
            contenido.Children.Add(CrearInicioVacio());

            // Each WidgetInicio in Widgets is drawn by PlantillaWidget, and the panel that
            // arranges them comes from PanelTablero. The type-specific templates added in
            // AgregarPlantillas are found through this control's DataTemplates when a content host
            // in the tree receives an object of one of those types.
            var tablero = new ItemsControl
            {
                Name = "Tablero",
                ItemsPanel = new FuncTemplate<Panel?>(PanelTablero),
                ItemTemplate = new FuncDataTemplate<WidgetInicio>(PlantillaWidget),
            };
            tablero[!ItemsControl.ItemsSourceProperty] = new Binding("Widgets");
            nombres.Register("Tablero", tablero);
            contenido.Children.Add(tablero);

            // Only the page content scrolls. The catalog and detail layers are siblings of this
            // ScrollViewer, not children, so they stay fixed over the view while the board
            // scrolls.
            var desplazable = new ScrollViewer { Content = contenido };

            // The detail panel takes its DataContext from Detalle, while visibility is bound on
            // the wrapping layer through DetalleAbierto. Hiding the layer therefore does not clear
            // the panel's data context.
            var detalle = new PanelDetalle { Name = "Detalle" };
            detalle[!DataContextProperty] = new Binding("Detalle");
            nombres.Register("Detalle", detalle);

            var capaDetalle = new Panel { Children = { detalle } };
            capaDetalle[!Visual.IsVisibleProperty] = new Binding("DetalleAbierto");

            // Children of a plain Panel overlap, and later children draw on top. The order puts
            // the catalog above the board and the detail layer above both.
            Content = new Panel
            {
                Children =
                {
                    desplazable,
                    CrearCatalogo(),
                    capaDetalle,
                },
            };

            // The scope is attached to the view before Complete is called. Complete marks it
            // finished, and Avalonia rejects further registrations after that, so any new named
            // control must be registered above this point.
            NameScope.SetNameScope(this, nombres);
            nombres.Complete();
        }

        /// <summary>
        /// Local styles for this view, keyed by control type and class. Colors come through
        /// DynamicResourceExtension keys that are resolved from resources outside this file and
        /// follow changes to those resources at runtime.
        /// </summary>
        private void AgregarEstilos()
        {
            // Base style for the thin column bars: 3 px high with a neutral background. The three
            // styles that follow add a colour class to it.
            Styles.Add(new Style(x => x.OfType<Border>().Class("barra-col"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 3d),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(2)),
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("LineaSuave")),
                },
            });
            // A Border with classes "barra-col azul" matches both this style and the base one.
            // This style is added later, so its Background overrides the neutral one. The ambar
            // and verde variants below work the same way.
            Styles.Add(new Style(x => x.OfType<Border>().Class("barra-col").Class("azul"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Acento")) },
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("barra-col").Class("ambar"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TextoAdvertencia")) },
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("barra-col").Class("verde"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("VerdeTotal")) },
            });
            // Large bold figure text used for headline numbers in the widgets.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cifra"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 24d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                },
            });
            // The "alerta" class is shared by TextBlock and ProgressBar, and each gets its own
            // style so both pick up the danger colour.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("alerta"))
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextoPeligro")) },
            });
            Styles.Add(new Style(x => x.OfType<ProgressBar>().Class("alerta"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextoPeligro")) },
            });
            // Applies to every ProgressBar in the view. Setting MinHeight and Height both to 6
            // pins the bar at 6 px even where the theme's minimum height would be larger.
            Styles.Add(new Style(x => x.OfType<ProgressBar>())
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 6d),
                    new Setter(Layoutable.HeightProperty, 6d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                },
            });
            // Card look for items in Kanban columns. The bottom margin of 7 separates stacked
            // cards, and the shadow string follows the CSS-like box-shadow format of offset x,
            // offset y, blur, spread and colour.
            Styles.Add(new Style(x => x.OfType<Border>().Class("tarjeta-kanban"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundChromeMediumLowBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineaSuave")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 1 3 0 #14000000")),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(Decorator.PaddingProperty, new Thickness(10, 8, 10, 8)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 7)),
                },
            });
            // Outline for a widget while the board is in edit mode. The SizeAll cursor signals
            // that the widget can be dragged.
            Styles.Add(new Style(x => x.OfType<Border>().Class("edicion"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Acento")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Color.Parse("#14808080"))),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.SizeAll)),
                },
            });
            // Rounded pill buttons used as task filters. The "activa" styles below mark the
            // selected one.
            Styles.Add(new Style(x => x.OfType<Button>().Class("pastilla-tareas"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 3, 10, 3)),
                    new Setter(Layoutable.MinHeightProperty, 24d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SuperficieSuave")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                },
            });
            // The selected pill's colours are set on the Button.
            Styles.Add(new Style(x => x.OfType<Button>().Class("pastilla-tareas").Class("activa"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Seleccion")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SeleccionTexto")),
                },
            });
            // The same colours are also set on the template's PART_ContentPresenter. Theme styles
            // that target that part directly would otherwise paint over the values set on the
            // Button.
            Styles.Add(new Style(x => x.OfType<Button>().Class("pastilla-tareas").Class("activa")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Seleccion")),
                    new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("SeleccionTexto")),
                },
            });
            // Task check buttons are meant to show only their icon. Background is made fully
            // transparent on the button and on its presenter, and borders are removed.
            Styles.Add(new Style(x => x.OfType<Button>().Class("marcar-tarea"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Color.Parse("#00FFFFFF"))),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("marcar-tarea")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Color.Parse("#00FFFFFF"))),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)),
                },
            });
            // Keeps the presenter transparent while hovered. The ":pointerover" class string
            // selects the pseudo-class, overriding the hover background that the theme would
            // apply.
            Styles.Add(new Style(x => x.OfType<Button>().Class("marcar-tarea").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Color.Parse("#00FFFFFF"))) },
            });
            // On hover, every PathIcon anywhere inside the check button becomes fully opaque and
            // takes the success colour. This is the button's only hover feedback, since its
            // background stays transparent.
            Styles.Add(new Style(x => x.OfType<Button>().Class("marcar-tarea").Class(":pointerover")
                .Descendant().OfType<PathIcon>())
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextoExito")),
                },
            });
            // Compact buttons: 8×4 padding, a minimum height of 28 and a hand cursor.
            Styles.Add(new Style(x => x.OfType<Button>().Class("mini-btn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                    new Setter(Layoutable.MinHeightProperty, 28d),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                },
            });
            // Catalog entries stretch to the full list width, and their content stretches too, so
            // each option can lay out its text across the row.
            Styles.Add(new Style(x => x.OfType<Button>().Class("opcion-catalogo"))
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 10, 12, 10)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                },
            });
            // Hand cursor over panels with the "widget-nuevo" class, marking them as clickable.
            Styles.Add(new Style(x => x.OfType<Panel>().Class("widget-nuevo"))
            {
                Setters = { new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)) },
            });
        }

        /// <summary>
        /// Each FuncDataTemplate&lt;T&gt; matches any object that is a T, including derived types.
        /// The first matching entry in DataTemplates is used, so the order of these calls decides
        /// the template wherever the types derive from one another.
        /// </summary>
        private void AgregarPlantillas()
        {
            DataTemplates.Add(new FuncDataTemplate<WCaja>(PlantillaCaja));
            DataTemplates.Add(new FuncDataTemplate<WTopVendedor>(PlantillaTopVendedor));
            DataTemplates.Add(new FuncDataTemplate<WKpi>(PlantillaKpi));
            DataTemplates.Add(new FuncDataTemplate<WGrafico>(PlantillaGrafico));
            DataTemplates.Add(new FuncDataTemplate<WAccesos>(PlantillaAccesos));
            DataTemplates.Add(new FuncDataTemplate<WUltimasVentas>(PlantillaUltimasVentas));
            DataTemplates.Add(new FuncDataTemplate<FichaWidget>(PlantillaFichaWidget));
            DataTemplates.Add(new FuncDataTemplate<WKanban>(PlantillaKanban));
            DataTemplates.Add(new FuncDataTemplate<WAvanceObras>(PlantillaAvanceObras));
            DataTemplates.Add(new FuncDataTemplate<WTaller>(PlantillaTaller));
            DataTemplates.Add(new FuncDataTemplate<WInconvenientes>(PlantillaInconvenientes));
            DataTemplates.Add(new FuncDataTemplate<WTareas>(PlantillaTareas));
            DataTemplates.Add(new FuncDataTemplate<WPersonalHoy>(PlantillaPersonalHoy));
            DataTemplates.Add(new FuncDataTemplate<WHorasTaller>(PlantillaHorasTaller));
            DataTemplates.Add(new FuncDataTemplate<WCostoObras>(PlantillaCostoObras));
            DataTemplates.Add(new FuncDataTemplate<WEstadosPago>(PlantillaEstadosPago));
            DataTemplates.Add(new FuncDataTemplate<WFlota>(PlantillaFlota));
        }

        /// <summary>
        /// Header grid: column 0 ("*") takes the remaining width for the greeting, and column 1
        /// ("Auto") takes only what the buttons need.
        /// </summary>
        private static Grid CrearCabecera()
        {
            var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var saludo = new TextBlock { FontSize = 21, FontWeight = FontWeight.Bold };
            saludo[!TextBlock.TextProperty] = new Binding("Saludo");

            // Date and summary are bound Runs inside one TextBlock, so they flow on a single line
            // with a " · " separator between them.
            var fecha = new Run();
            fecha[!Run.TextProperty] = new Binding("Fecha");
            var resumen = new Run();
            resumen[!Run.TextProperty] = new Binding("Resumen");

            var subtitulo = new TextBlock
            {
                FontSize = 12,
                Opacity = 0.6,
                Inlines = { fecha, new Run(" · "), resumen },
            };

            cabecera.Children.Add(new StackPanel { Spacing = 2, Children = { saludo, subtitulo } });

            // The Personalizar button and the edit-mode button row share column 1. This one binds
            // IsVisible to "!Editando", where the leading "!" negates the boolean, and the row
            // below binds to "Editando", so only one of them shows at a time.
            var personalizar = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(12, 7, 12, 7),
                Content = IconoConTexto("IconCuadricula", 14, new TextBlock { Text = "Personalizar" }),
            };
            Grid.SetColumn(personalizar, 1);
            personalizar[!Button.CommandProperty] = new Binding("PersonalizarCommand");
            personalizar[!Visual.IsVisibleProperty] = new Binding("!Editando");
            ToolTip.SetTip(personalizar, "Elige qué ver en tu inicio, ordénalo arrastrando y cambia el ancho de cada widget");
            cabecera.Children.Add(personalizar);

            // Edit-mode actions: add a widget (opens the catalog), restore the default layout, and
            // finish editing.
            var edicion = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(edicion, 1);
            edicion[!Visual.IsVisibleProperty] = new Binding("Editando");

            var agregar = new Button
            {
                Padding = new Thickness(12, 7, 12, 7),
                Content = IconoConTexto("IconAgregar", 13, new TextBlock { Text = "Agregar widget" }),
            };
            agregar[!Button.CommandProperty] = new Binding("AbrirCatalogoCommand");
            edicion.Children.Add(agregar);

            var restablecer = new Button
            {
                Padding = new Thickness(12, 7, 12, 7),
                Content = IconoConTexto("IconDeshacer", 14, new TextBlock { Text = "Restablecer" }),
            };
            restablecer[!Button.CommandProperty] = new Binding("RestablecerCommand");
            ToolTip.SetTip(restablecer, "Volver al inicio de siempre");
            edicion.Children.Add(restablecer);

            var listo = new Button
            {
                Classes = { "verde" },
                Padding = new Thickness(14, 7, 14, 7),
                Content = IconoConTexto("IconOk", 13, new TextBlock { Text = "Listo", FontWeight = FontWeight.SemiBold }),
            };
            listo[!Button.CommandProperty] = new Binding("TerminarEdicionCommand");
            edicion.Children.Add(listo);

            cabecera.Children.Add(edicion);
            return cabecera;
        }

        /// <summary>
        /// Help banner that appears only while Editando is true, explaining drag-to-reorder and the
        /// per-widget buttons.
        /// </summary>
        private static Border CrearAyudaEdicion()
        {
            var ayuda = new Border
            {
                Classes = { "card" },
                Padding = new Thickness(14, 10, 14, 10),
                Child = new TextBlock
                {
                    Classes = { "label" },
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Arrastra cada widget para ordenarlo. Con sus botones le eliges un color suave, cambias el ancho o lo quitas. Tu inicio se guarda solo para ti y te sigue en cualquier equipo.",
                },
            };
            ayuda[!Visual.IsVisibleProperty] = new Binding("Editando");
            return ayuda;
        }

        /// <summary>
        /// Empty-state card shown when SinWidgets is true. Its button runs the same
        /// PersonalizarCommand as the header button, so a user with a blank home has a centred way
        /// into edit mode.
        /// </summary>
        private static Border CrearInicioVacio()
        {
            var personalizar = new Button
            {
                Classes = { "verde" },
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(14, 8, 14, 8),
                Content = IconoConTexto("IconCuadricula", 14, new TextBlock { Text = "Personalizar", FontWeight = FontWeight.SemiBold }),
            };
            personalizar[!Button.CommandProperty] = new Binding("PersonalizarCommand");

            var vacio = new Border
            {
                Classes = { "card" },
                Padding = new Thickness(24, 28, 24, 28),
                Child = new StackPanel
                {
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new PathIcon
                        {
                            // The icon comes from Icono, so a missing resource leaves this 30×30
                            // PathIcon with no geometry to draw.
                            Data = Icono("IconCuadricula"),
                            Width = 30,
                            Height = 30,
                            Opacity = 0.55,
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                        new TextBlock
                        {
                            Text = "Tu inicio está en blanco",
                            FontSize = 16,
                            FontWeight = FontWeight.Bold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                        new TextBlock
                        {
                            Classes = { "label" },
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            MaxWidth = 420,
                            Text = "Arma tu inicio con los indicadores que quieras ver: el Kanban de una obra, el avance, el taller, el personal de hoy y más.",
                        },
                        personalizar,
                    },
                },
            };
            vacio[!Visual.IsVisibleProperty] = new Binding("SinWidgets");
            return vacio;
        }

        /// <summary>
        /// Modal overlay for adding widgets, visible while CatalogoAbierto is true. It binds
        /// CerrarCatalogoCommand for the close button and Catalogo for the list of groups.
        /// </summary>
        private static Panel CrearCatalogo()
        {
            var cerrar = new Button
            {
                Classes = { "plano" },
                VerticalAlignment = VerticalAlignment.Top,
                Content = new PathIcon { Data = Icono("IconQuitar"), Width = 12, Height = 12 },
            };
            Grid.SetColumn(cerrar, 1);
            cerrar[!Button.CommandProperty] = new Binding("CerrarCatalogoCommand");

            // Title row: the text stack fills column 0 and the close button sits top-aligned in
            // the Auto column 1.
            var encabezado = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(16, 12, 16, 12),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Classes = { "section-title" }, Text = "Agregar widget" },
                            new TextBlock { Classes = { "label" }, Text = "Solo aparecen los que puedes ver con tus permisos." },
                        },
                    },
                    cerrar,
                },
            };

            // Each GrupoCatalogo in Catalogo is rendered by PlantillaGrupoCatalogo.
            var grupos = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<GrupoCatalogo>(PlantillaGrupoCatalogo),
            };
            grupos[!ItemsControl.ItemsSourceProperty] = new Binding("Catalogo");

            // The list is capped at 560 px high and scrolls inside the card, so a long catalog
            // does not push the card past the window. It sits in the "*" row under the Auto-sized
            // title row.
            var lista = new ScrollViewer
            {
                MaxHeight = 560,
                Padding = new Thickness(16, 0, 16, 14),
                Content = grupos,
            };
            Grid.SetRow(lista, 1);

            // The card has a fixed width of 620 and no padding of its own. Spacing comes from the
            // margin on the title row and the padding on the list.
            var tarjeta = new Border
            {
                Classes = { "card", "elevated" },
                Width = 620,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*"),
                    Children = { encabezado, lista },
                },
            };

            // The first child is a full-size Border with a translucent black background. It dims
            // everything beneath it, and because it has a background it receives pointer input, so
            // clicks outside the card do not reach the board. The card itself is hosted in
            // MarcoModal on top.
            var capa = new Panel
            {
                Children =
                {
                    new Border { Background = new ImmutableSolidColorBrush(Color.Parse("#66000000")) },
                    new MarcoModal { Child = tarjeta },
                },
            };
            capa[!Visual.IsVisibleProperty] = new Binding("CatalogoAbierto");
            return capa;
        }

        /// <summary>
        /// Icon and text in a horizontal row, 7 px apart. The icon is a square of side "lado"; for
        /// example, ("IconCuadricula", 14, …) gives a 14×14 icon before the label.
        /// </summary>
        private static StackPanel IconoConTexto(string icono, double lado, TextBlock texto) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children =
            {
                new PathIcon { Data = Icono(icono), Width = lado, Height = lado },
                texto,
            },
        };

        /// <summary>
        /// Icons are looked up in the application's resources by key. If there is no current
        /// Application, or the key is not found, or the resource is not a Geometry, the result is
        /// null and the PathIcon shows nothing instead of throwing.
        /// </summary>
        private static Geometry? Icono(string clave) =>
            Application.Current?.FindResource(clave) as Geometry;
    }
}
