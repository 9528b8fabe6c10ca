/*
 * Builds the whole reminders view in code. InitializeComponent first registers view-local styles,
 * then stacks a two-column board and two modal overlays in one Panel. Every changing value comes
 * from bindings by property path against the DataContext, such as Fichas, Grupos, EditandoLista
 * and ConfirmandoBorrado, so the view keeps no state of its own and the view model must expose
 * those names. The board has a fixed-width side column of cards and works/plan rows, and a main
 * column with heading, actions, progress, task groups and a new-task button. Each overlay shows
 * only while its boolean binding is true.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PrivoRix.Controls;

namespace PrivoRix.Views;

/// <summary>
/// Vista de Recordatorios — tipo Trello.
/// </summary>
public partial class RecordatoriosView : UserControl
{
    /// <summary>
    /// Order matters twice here. Styles go in before any content, and Panel children added later
    /// draw above earlier ones. So the list editor covers the board, and the delete confirmation
    /// covers both if they are visible together.
    /// </summary>
    private void InitializeComponent()
    {
        AgregarEstilos();

        var raiz = new Panel();
        raiz.Children.Add(CrearTablero());
        raiz.Children.Add(CrearModalLista());
        raiz.Children.Add(CrearModalBorrado());
        Content = raiz;
    }

    /// <summary>
    /// Looks the icon up once, when the control is built, so the PathIcon does not follow later
    /// resource changes. A missing Application, a failed lookup or a resource that is not a
    /// Geometry all end as null, which leaves the icon blank instead of throwing.
    /// </summary>
    private static Geometry? Icono(string clave) =>
        Application.Current?.FindResource(clave) as Geometry;

    /// <summary>
    /// Binds to the Foreground of the nearest Slider above the target, so parts inside a slider's
    /// template take that slider's own color. Each call builds a fresh Binding, so every setter
    /// gets its own instance.
    /// </summary>
    private static Binding AncestroSlider() =>
        new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Slider) }
        };

    /// <summary>
    /// Styles added to this control's Styles collection reach only this view and its descendants.
    /// They are keyed by the rc-* classes that the templates and controls below put on their
    /// elements.
    /// </summary>
    private void AgregarEstilos()
    {
        // An "rc" text box reads as plain text: no background or border, only 2 px of vertical
        // padding, no minimum height, and wrapping for long titles or notes.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("rc"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 2, 0, 2)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TextBox.TextWrappingProperty, TextWrapping.Wrap),
            }
        });
        // The visible box of a TextBox is drawn by the PART_BorderElement border inside its
        // template, so clearing the control's own Background and BorderThickness alone would not
        // make it flat.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("rc").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
            }
        });
        // Repeats the flat template border for the focused state, so an rc box stays borderless
        // while the user types in it.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("rc").Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
            }
        });
        // Same again for pointer-over, so hovering an rc box does not flash a background.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("rc").Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
            }
        });
        // Progress sliders get a fixed 32 px height with -2 px top and bottom margins. They take
        // 28 px of layout, for example, while still drawing 32 px tall, which keeps rows compact.
        Styles.Add(new Style(x => x.OfType<Slider>().Class("rc-avance"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, -2, 0, -2)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // On a horizontal slider the decrease button is the filled part of the track before the
        // thumb. Binding it to the slider's Foreground lets each slider color its progress by
        // setting only Foreground.
        Styles.Add(new Style(x => x.OfType<Slider>().Class("rc-avance").Template().OfType<RepeatButton>().Name("PART_DecreaseButton"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, AncestroSlider()),
            }
        });
        // The thumb takes the same ancestor Foreground, so thumb and filled track always match.
        Styles.Add(new Style(x => x.OfType<Slider>().Class("rc-avance").Template().OfType<Thumb>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, AncestroSlider()),
            }
        });
        // Task titles are 14 pt; combined with "rc" they stay flat and wrap.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("rc-titulo"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 14d),
            }
        });
        // Notes are smaller and use the TextoTenue resource dynamically, so they follow theme
        // changes. AcceptsReturn makes Enter insert a new line instead of ending the edit.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("rc-notas"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextoTenue")),
                new Setter(TextBox.AcceptsReturnProperty, true),
            }
        });
        // Icon buttons are flat, with a small rounded hit area, and pin to the top of their cell
        // so they line up with the first line of wrapped text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rc-icono"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(5)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
            }
        });
        // Cards stretch to their slot and leave 8 px on the right and bottom. The card
        // ItemsControl in the side column has a -8 right margin that offsets that trailing gap.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rc-ficha"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(9, 8, 9, 8)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(11)),
            }
        });
        // Side-column rows are flat, full-width buttons, 2 px apart, that only show a background
        // when selected.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rc-fila"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 2)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            }
        });
        // A row with the "elegida" class is painted through its template's content presenter with
        // the Seleccion/SeleccionTexto resources. Adding or removing that class on the button is
        // what toggles the selected look.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rc-fila").Class("elegida").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Seleccion")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("SeleccionTexto")),
            }
        });
        // Small square 24×24 action buttons with centered content; the button itself also gets a
        // fixed background and no border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rc-lista-accion"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 24d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x26FFFFFFu)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            }
        });
        // The template presenter gets its own fixed brush and a transparent, zero-width border, so
        // the theme's default button chrome does not show around these small buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rc-lista-accion").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x2EFFFFFFu)),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)),
            }
        });
        // Hover swaps in a different fixed brush on the presenter, so the hover state is visible
        // on these flat buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rc-lista-accion").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x4DFFFFFFu)),
            }
        });
        // Pressed gets yet another brush, so pressed, hover and rest all look different.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rc-lista-accion").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x66FFFFFFu)),
            }
        });
        // Icons inside action buttons use SeleccionTexto, resolved dynamically so a theme switch
        // recolors them.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rc-lista-accion").Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SeleccionTexto")),
            }
        });
        // Pairs with the selected-row background above: every TextBlock inside a selected row
        // takes SeleccionTexto, so text stays readable on the selection color.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rc-fila").Class("elegida").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SeleccionTexto")),
            }
        });
    }

    /// <summary>
    /// Two columns: a fixed 270 px side column and a main column that takes the rest of the width.
    /// </summary>
    private Grid CrearTablero()
    {
        // The side column needs no Grid.Column because 0 is the default. CrearPrincipal sets
        // column 1 on its own root.
        var tablero = new Grid { ColumnDefinitions = new ColumnDefinitions("270,*") };
        tablero.Children.Add(CrearLateral());
        tablero.Children.Add(CrearPrincipal());
        return tablero;
    }

    /// <summary>
    /// The side column is a scrollable stack of three sections: cards, then works rows, then plan
    /// rows. Each section header hides through its own flag, while the lists under them simply
    /// render nothing when their sources are empty.
    /// </summary>
    private Border CrearLateral()
    {
        var lista = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 8, 0),
            Children =
            {
                new ItemsControl
                {
                    // Card items come from Fichas, laid out by PanelFichas and drawn by
                    // PlantillaFicha. The -8 right margin cancels the 8 px right margin each
                    // rc-ficha card carries.
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Fichas"),
                    Margin = new Thickness(0, 0, -8, 6),
                    ItemsPanel = PanelFichas(),
                    ItemTemplate = PlantillaFicha(),
                },
                new TextBlock
                {
                    Text = "Obras · avance de partidas",
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    Opacity = 0.6,
                    Margin = new Thickness(6, 10, 0, 4),
                    [!Visual.IsVisibleProperty] = new Binding("HayObras"),
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("FilasObras"),
                    ItemTemplate = PlantillaFilaObra(),
                },
                new TextBlock
                {
                    Text = "Plan",
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    Opacity = 0.6,
                    Margin = new Thickness(6, 10, 0, 4),
                    [!Visual.IsVisibleProperty] = new Binding("HayPlan"),
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("FilasPlan"),
                    ItemTemplate = PlantillaFilaPlan(),
                },
            }
        };

        // The side panel's background is the SuperficieSuave resource, resolved dynamically. The
        // grid's second Auto row is empty here, so it takes no height and the scroll viewer fills
        // the panel.
        return new Border
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("SuperficieSuave"),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 12, 4, 12),
            Margin = new Thickness(0, 0, 14, 0),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Children =
                {
                    new ScrollViewer
                    {
                        // The scrollbar appears only when the sections are taller than the panel;
                        // otherwise the list uses the full width.
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = lista,
                    }
                }
            }
        };
    }

    /// <summary>
    /// Four rows: Auto heading, Auto actions and progress, a star row for the scrollable task
    /// groups, and an Auto new-task button. This keeps the button pinned below the list while the
    /// groups scroll.
    /// </summary>
    private Grid CrearPrincipal()
    {
        var principal = new Grid
        {
            [Grid.ColumnProperty] = 1,
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
        };

        // Title in a star column and summary in an Auto column. The summary always shows in full,
        // and a long title is cut with an ellipsis instead of pushing the summary out.
        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4, 2, 4, 6),
            Children =
            {
                new TextBlock
                {
                    // Both heading texts take their color from ColorActual.Brush, so switching
                    // lists recolors the heading.
                    [!TextBlock.TextProperty] = new Binding("TituloLista"),
                    FontSize = 26,
                    FontWeight = FontWeight.Bold,
                    [!TextBlock.ForegroundProperty] = new Binding("ColorActual.Brush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("ResumenLista"),
                    FontSize = 26,
                    FontWeight = FontWeight.Bold,
                    [!TextBlock.ForegroundProperty] = new Binding("ColorActual.Brush"),
                },
            }
        };
        // The heading sits in row 0 by default.
        principal.Children.Add(cabecera);

        // A WrapPanel so the toggle, the filter box and the edit button move to a new line when
        // the main column gets narrow.
        var acciones = new WrapPanel
        {
            Children =
            {
                new Button
                {
                    // The toggle's label is bound too (TextoCompletadas), so its wording can
                    // follow the current state without any code in the view.
                    [!Button.CommandProperty] = new Binding("AlternarCompletadasCommand"),
                    Margin = new Thickness(0, 0, 8, 0),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new PathIcon { Classes = { "btn-icon" }, Data = Icono("IconOk") },
                            new TextBlock { [!TextBlock.TextProperty] = new Binding("TextoCompletadas") },
                        }
                    }
                },
                new ComboBox
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Obras"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("ObraFiltro"),
                    DisplayMemberBinding = new Binding("Nombre"),
                    MinWidth = 260,
                    Margin = new Thickness(0, 0, 8, 0),
                    [ToolTip.TipProperty] = "Ver las tareas de una obra (o de todas)",
                },
                new Button
                {
                    [!Button.CommandProperty] = new Binding("EditarListaCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("PuedeEditarLista"),
                    [ToolTip.TipProperty] = "Nombre y color de la lista",
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new PathIcon { Classes = { "btn-icon" }, Data = Icono("IconEditar") },
                            new TextBlock { Text = "Lista" },
                        }
                    }
                },
            }
        };

        // The progress block shows only when MostrarAvance is true. Its fill and border come from
        // the current list color set (FondoBrush, BordeBrush).
        var avance = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("MostrarAvance"),
            [!Border.BackgroundProperty] = new Binding("ColorActual.FondoBrush"),
            [!Border.BorderBrushProperty] = new Binding("ColorActual.BordeBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 9, 12, 9),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        // With Maximum at 100, PorcentajeAvance is read as a percentage. A value
                        // of 45 fills 45% of the bar, and the range keeps values outside 0–100 at
                        // its ends.
                        [!TextBlock.TextProperty] = new Binding("TextoAvance"),
                        FontWeight = FontWeight.SemiBold,
                    },
                    new ProgressBar
                    {
                        [!RangeBase.ValueProperty] = new Binding("PorcentajeAvance"),
                        Maximum = 100,
                        Height = 7,
                        MinHeight = 7,
                        CornerRadius = new CornerRadius(4),
                        [!TemplatedControl.ForegroundProperty] = new Binding("ColorActual.Brush"),
                    },
                }
            }
        };

        // Actions and progress stack in row 1 with 8 px between them, so a hidden progress block
        // leaves only the actions.
        principal.Children.Add(new StackPanel
        {
            [Grid.RowProperty] = 1,
            Spacing = 8,
            Margin = new Thickness(4, 0, 4, 10),
            Children = { acciones, avance }
        });

        // The scrollable content holds the task groups, then the notice line, then the empty-list
        // message, in that order.
        var contenido = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 10, 0),
            Children =
            {
                new ItemsControl
                {
                    // Each item in Grupos is drawn by PlantillaGrupo.
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Grupos"),
                    ItemTemplate = PlantillaGrupo(),
                },
                new AvisoLinea
                {
                    [!AvisoLinea.TextoProperty] = new Binding("Aviso") { Mode = BindingMode.TwoWay },
                    [!AvisoLinea.EsErrorProperty] = new Binding("AvisoEsError"),
                    Margin = new Thickness(4, 0, 0, 6),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("MensajeVacio"),
                    [!Visual.IsVisibleProperty] = new Binding("MensajeVacio.Length"),
                    Classes = { "label" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 30, 0, 0),
                },
            }
        };

        // Row 2 is the star row, so this scroll viewer gets all the height left over after the
        // heading, actions and button.
        principal.Children.Add(new ScrollViewer
        {
            [Grid.RowProperty] = 2,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = contenido,
        });

        // Row 3 holds the new-task button, shown only while PuedeCrearTarea is true. It is
        // left-aligned and colored with the current list color.
        principal.Children.Add(new Button
        {
            [Grid.RowProperty] = 3,
            Classes = { "plano" },
            [!Button.CommandProperty] = new Binding("NuevaTareaCommand"),
            [!Visual.IsVisibleProperty] = new Binding("PuedeCrearTarea"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children =
                {
                    new PathIcon
                    {
                        // Icon and label both bind ColorActual.Brush, so the button matches the
                        // heading of the selected list.
                        Data = Icono("IconAgregarCirculo"),
                        Width = 17,
                        Height = 17,
                        [!TemplatedControl.ForegroundProperty] = new Binding("ColorActual.Brush"),
                    },
                    new TextBlock
                    {
                        Text = "Nueva tarea",
                        FontSize = 13,
                        [!TextBlock.ForegroundProperty] = new Binding("ColorActual.Brush"),
                        FontWeight = FontWeight.SemiBold,
                    },
                }
            }
        });

        // The caller places this grid in the board; its root already carries column 1.
        return principal;
    }

    /// <summary>
    /// The list editor is an overlay that fills the whole view. A dark backdrop Border with a
    /// background takes the pointer hits, so clicks do not reach the board underneath. The card
    /// sits on top, and the whole Panel shows only while EditandoLista is true.
    /// </summary>
    private Panel CrearModalLista()
    {
        // The card body is a 12 px stack: header, color preview, name box, color choices, error
        // notice and the button row.
        var cuerpo = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new Grid
                {
                    // The title comes from TituloEdicionLista. The ✕ in the Auto column runs the
                    // same CancelarEdicionListaCommand as the Cancelar button below, so both close
                    // paths behave the same.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The 64×64 border with a 32 px corner radius is a full circle, and
                            // ColorEdicion.Brush updates it while a color is being chosen.
                            Classes = { "section-title" },
                            [!TextBlock.TextProperty] = new Binding("TituloEdicionLista"),
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "plano" },
                            [!Button.CommandProperty] = new Binding("CancelarEdicionListaCommand"),
                            Content = new TextBlock { Text = "✕", FontSize = 15 },
                        },
                    }
                },
                new Border
                {
                    Width = 64,
                    Height = 64,
                    CornerRadius = new CornerRadius(32),
                    [!Border.BackgroundProperty] = new Binding("ColorEdicion.Brush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new PathIcon
                    {
                        Data = Icono("IconListaVinetas"),
                        Width = 28,
                        Height = 28,
                        Foreground = Brushes.White,
                    }
                },
                new TextBox
                {
                    [!TextBox.TextProperty] = new Binding("NombreEdicion"),
                    PlaceholderText = "Nombre de la lista",
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    FontSize = 15,
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Colores"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    ItemsPanel = PanelColores(),
                    ItemTemplate = PlantillaColor(),
                },
                new AvisoLinea
                {
                    [!AvisoLinea.TextoProperty] = new Binding("AvisoEdicion") { Mode = BindingMode.TwoWay },
                    EsError = true,
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new Button
                        {
                            // This button does not delete anything itself. It runs
                            // PedirBorrarListaCommand and shows only when PuedeBorrarLista is
                            // true; the deletion is bound to BorrarListaCommand in the
                            // confirmation overlay. The Auto/star/Auto columns keep it on the left
                            // and the Cancelar/Guardar pair on the right.
                            Classes = { "rojo" },
                            [!Button.CommandProperty] = new Binding("PedirBorrarListaCommand"),
                            [!Visual.IsVisibleProperty] = new Binding("PuedeBorrarLista"),
                            [ToolTip.TipProperty] = "Sus tareas pasan a la lista «General»",
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children =
                                {
                                    new PathIcon { Classes = { "btn-icon" }, Data = Icono("IconBasurero") },
                                    new TextBlock { Text = "Borrar lista" },
                                }
                            }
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
                                    // Cancel and the header ✕ share one command; Guardar is the
                                    // only button here bound to GuardarListaCommand.
                                    [!Button.CommandProperty] = new Binding("CancelarEdicionListaCommand"),
                                    Content = new TextBlock { Text = "Cancelar" },
                                },
                                new Button
                                {
                                    Classes = { "verde" },
                                    [!Button.CommandProperty] = new Binding("GuardarListaCommand"),
                                    Content = new TextBlock { Text = "Guardar" },
                                },
                            }
                        },
                    }
                },
            }
        };

        // The AvisoEdicion notice is always styled as an error, and its Texto binding is two-way,
        // so changes the control makes flow back to the view model.
        return new Panel
        {
            [!Visual.IsVisibleProperty] = new Binding("EditandoLista"),
            Children =
            {
                new Border { Background = new ImmutableSolidColorBrush(0x66000000u) },
                new MarcoModal
                {
                    Child = new Border
                    {
                        Classes = { "card", "elevated" },
                        Width = 400,
                        VerticalAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(20),
                        Child = cuerpo,
                    }
                },
            }
        };
    }

    /// <summary>
    /// The delete confirmation is built the same way as the list editor, with a slightly wider 420
    /// px card. It is added to the root last, so it draws above the list editor when both flags are
    /// true.
    /// </summary>
    private Panel CrearModalBorrado()
    {
        var cuerpo = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new StackPanel
                {
                    // A horizontal header pairs the trash icon with a fixed title; the message
                    // below comes from TextoConfirmarBorrado and wraps within the card.
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new PathIcon
                        {
                            // The icon uses the TextoPeligro resource, resolved dynamically so it
                            // follows theme changes.
                            Data = Icono("IconBasurero"),
                            Width = 18,
                            Height = 18,
                            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextoPeligro"),
                        },
                        new TextBlock
                        {
                            Classes = { "section-title" },
                            Text = "Borrar la lista",
                        },
                    }
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("TextoConfirmarBorrado"),
                    TextWrapping = TextWrapping.Wrap,
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children =
                    {
                        new Button
                        {
                            // Cancelar runs CancelarBorradoCommand. The red button is the only
                            // control in the view bound to BorrarListaCommand.
                            [!Button.CommandProperty] = new Binding("CancelarBorradoCommand"),
                            Content = new TextBlock { Text = "Cancelar" },
                        },
                        new Button
                        {
                            Classes = { "rojo" },
                            [!Button.CommandProperty] = new Binding("BorrarListaCommand"),
                            Content = new TextBlock { Text = "Borrar lista" },
                        },
                    }
                },
            }
        };

        // Shown only while ConfirmandoBorrado is true, over its own dark backdrop that takes the
        // clicks meant for whatever lies beneath.
        return new Panel
        {
            [!Visual.IsVisibleProperty] = new Binding("ConfirmandoBorrado"),
            Children =
            {
                new Border { Background = new ImmutableSolidColorBrush(0x66000000u) },
                new MarcoModal
                {
                    Child = new Border
                    {
                        Classes = { "card", "elevated" },
                        Width = 420,
                        VerticalAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(20),
                        Child = cuerpo,
                    }
                },
            }
        };
    }
}
