/*
 * Builds in code the card that shows one order on a board of stages. The card is a Border whose
 * bindings all read from the data item it receives as DataContext: the stage colour stripe, the
 * number and state, the client and product, the dates, two info strips, the progress dots and a
 * row of action buttons. Its width comes from the DataContext of the nearest enclosing
 * ItemsControl. No handlers are attached here. The card and each button carry their data item in
 * Tag, and each button has an "acc-" class that names its action. Icon geometries are looked up
 * from this view's resources when the card is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PlantaView : UserControl
{
    /// <summary>
    /// Each call builds a new, independent control tree and returns it as a Control. None of the
    /// bindings has a source yet, so they all resolve against whatever DataContext the returned
    /// card later inherits or is given. Two style classes are bound only after the tree is
    /// complete, because BindClass is a method call and cannot be written inside the object
    /// initializer.
    /// </summary>
    private Control ConstruirTarjeta()
    {
        // The empty Binding on Tag binds to the DataContext itself, so Tag holds the whole item.
        // The width lookup searches upward from the card. The dots ItemsControl inside the card is
        // a descendant, not an ancestor, so it never satisfies AncestorType. The fallback "238" is
        // used when no ItemsControl ancestor is found or its DataContext has no AnchoTarjeta.
        var tarjeta = new Avalonia.Controls.Border
        {
            Classes =
            {
                "tarjeta"
            },
            [!Avalonia.Controls.Control.TagProperty] = new Binding(),
            [Avalonia.Controls.ToolTip.TipProperty] = "Clic: ver la orden · arrastrar: moverla de etapa",
            [!Layoutable.WidthProperty] = new Binding("DataContext.AnchoTarjeta")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                FallbackValue = "238"
            },
            Child = new Avalonia.Controls.Grid
            {
                ColumnDefinitions = new ColumnDefinitions("4,*"),
                Children =
                {
                    new Avalonia.Controls.Border
                    {
                        // This is the 4-unit first column of the outer grid, which holds a
                        // coloured stripe bound to ColorEtapa. The negative margin pulls the
                        // stripe 5 units left and 3 units above and below its cell. This lets it
                        // reach past the card's inner spacing toward the edges, while the content
                        // column starts 6 units to its right.
                        [Grid.ColumnProperty] = 0,
                        CornerRadius = new Avalonia.CornerRadius(2.0),
                        [!Avalonia.Controls.Border.BackgroundProperty] = new Binding("ColorEtapa"),
                        Margin = new Avalonia.Thickness(-5.0, -3.0, 0.0, -3.0)
                    },
                    new Avalonia.Controls.StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 3.0,
                        Margin = new Avalonia.Thickness(6.0, 0.0, 0.0, 0.0),
                        Children =
                        {
                            new Avalonia.Controls.Grid
                            {
                                // In the header row the state text takes an Auto column, sized to
                                // its content, and the number gets whatever width is left. For
                                // example, on a 238-wide card with a state label measuring 60, the
                                // number column gets the rest of the width after the stripe and
                                // margins are taken off.
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new Avalonia.Controls.TextBlock
                                    {
                                        // Grid.Column is not set here, so this TextBlock stays in
                                        // column 0 by default, while the state text is placed in
                                        // column 1. The marked label below is shown only when
                                        // Marcada is true. That same flag also adds the "marcada"
                                        // class to the whole card at the end of the method.
                                        [!Avalonia.Controls.TextBlock.TextProperty] = new Binding("Numero"),
                                        FontWeight = Avalonia.Media.FontWeight.Bold
                                    },
                                    new Avalonia.Controls.TextBlock
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        [!Avalonia.Controls.TextBlock.TextProperty] = new Binding("EstadoTexto"),
                                        [!Avalonia.Controls.TextBlock.ForegroundProperty] = new Binding("EstadoColor"),
                                        FontSize = 11.5,
                                        FontWeight = Avalonia.Media.FontWeight.SemiBold
                                    }
                                }
                            },
                            new Avalonia.Controls.TextBlock
                            {
                                [!Avalonia.Controls.TextBlock.TextProperty] = new Binding("MarcaTexto"),
                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("Marcada"),
                                [!Avalonia.Controls.TextBlock.ForegroundProperty] = new DynamicResourceExtension("Acento"),
                                FontSize = 11.0,
                                FontWeight = Avalonia.Media.FontWeight.Bold,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            },
                            new Avalonia.Controls.TextBlock
                            {
                                [!Avalonia.Controls.TextBlock.TextProperty] = new Binding("Cliente"),
                                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            },
                            new Avalonia.Controls.TextBlock
                            {
                                [!Avalonia.Controls.TextBlock.TextProperty] = new Binding("Producto"),
                                Classes =
                                {
                                    "label"
                                },
                                FontSize = 11.5,
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                MaxHeight = 34.0,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            },
                            new Avalonia.Controls.StackPanel
                            {
                                Orientation = Avalonia.Layout.Orientation.Horizontal,
                                Spacing = 8.0,
                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("MuestraFechas"),
                                Children =
                                {
                                    new Avalonia.Controls.TextBlock
                                    {
                                        // The whole date row is hidden unless MuestraFechas is
                                        // true. Inside it, the delay text also needs TieneAtraso.
                                        // It is capped at Angosta width with character ellipsis,
                                        // so a long delay message is trimmed instead of pushing
                                        // the row past the card. The delivery text has no cap and
                                        // is coloured with the Acento dynamic resource, which
                                        // follows theme changes.
                                        [!Avalonia.Controls.TextBlock.TextProperty] = new Binding("EntregaTexto"),
                                        FontSize = 11.0,
                                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                        [!Avalonia.Controls.TextBlock.ForegroundProperty] = new DynamicResourceExtension("Acento")
                                    },
                                    new Avalonia.Controls.TextBlock
                                    {
                                        [!Avalonia.Controls.TextBlock.TextProperty] = new Binding("AtrasoTexto"),
                                        FontSize = 11.0,
                                        Classes =
                                        {
                                            "label"
                                        },
                                        [!Avalonia.Visual.IsVisibleProperty] = new Binding("TieneAtraso"),
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                        MaxWidth = Angosta
                                    }
                                }
                            },
                            new Avalonia.Controls.Border
                            {
                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("Partes"),
                                [!Avalonia.Controls.Border.BackgroundProperty] = new DynamicResourceExtension("SuperficieSuave"),
                                CornerRadius = new Avalonia.CornerRadius(6.0),
                                Padding = new Avalonia.Thickness(7, 3),
                                Margin = new Avalonia.Thickness(0.0, 2.0, 0.0, 0.0),
                                Child = new Avalonia.Controls.StackPanel
                                {
                                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                                    Spacing = 6.0,
                                    Children =
                                    {
                                        new Avalonia.Controls.PathIcon
                                        {
                                            // The geometry is fetched with FindResource on this
                                            // view at build time and assigned as a plain value,
                                            // not a dynamic resource. A later change to IconCamion
                                            // therefore does not reach cards that already exist.
                                            // The cast requires that key to resolve to a Geometry;
                                            // anything else throws while the card is being built.
                                            // The icon and the Acceso text are both bound to
                                            // Icono, so they always share one colour, and the text
                                            // wraps at MinCompacta width.
                                            Data = (Avalonia.Media.Geometry)((Avalonia.StyledElement)this).FindResource("IconCamion"),
                                            Width = 12.0,
                                            Height = 12.0,
                                            [!Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty] = new Binding("Icono")
                                        },
                                        new Avalonia.Controls.TextBlock
                                        {
                                            [!Avalonia.Controls.TextBlock.TextProperty] = new Binding("Acceso"),
                                            FontSize = 11.0,
                                            FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                            [!Avalonia.Controls.TextBlock.ForegroundProperty] = new Binding("Icono"),
                                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                            MaxWidth = MinCompacta
                                        }
                                    }
                                }
                            },
                            new Avalonia.Controls.Border
                            {
                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("Ampliada"),
                                [!Avalonia.Controls.Border.BackgroundProperty] = new DynamicResourceExtension("SuperficieSuave"),
                                CornerRadius = new Avalonia.CornerRadius(6.0),
                                Padding = new Avalonia.Thickness(7, 3),
                                Margin = new Avalonia.Thickness(0.0, 2.0, 0.0, 0.0),
                                Child = new Avalonia.Controls.StackPanel
                                {
                                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                                    Spacing = 6.0,
                                    Children =
                                    {
                                        new Avalonia.Controls.PathIcon
                                        {
                                            // This strip has the same layout as the one above it,
                                            // with the same rounded SuperficieSuave background,
                                            // padding and spacing, but it is shown only when
                                            // Ampliada is true. The clock geometry is resolved
                                            // once, just like the truck icon. Its colour comes
                                            // from the Acento dynamic resource rather than from
                                            // the item, and the Vence text shares the MinCompacta
                                            // wrap width with Acceso.
                                            Data = (Avalonia.Media.Geometry)((Avalonia.StyledElement)this).FindResource("IconReloj"),
                                            Width = 11.0,
                                            Height = 11.0,
                                            [!Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("Acento")
                                        },
                                        new Avalonia.Controls.TextBlock
                                        {
                                            [!Avalonia.Controls.TextBlock.TextProperty] = new Binding("Vence"),
                                            FontSize = 11.0,
                                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                            MaxWidth = MinCompacta
                                        }
                                    }
                                }
                            },
                            new Avalonia.Controls.Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Margin = new Avalonia.Thickness(0.0, 5.0, 0.0, 0.0),
                                Children =
                                {
                                    new Avalonia.Controls.ItemsControl
                                    {
                                        // The dots come from the item's Puntos collection. They
                                        // are laid out in the panel that CrearPanelPuntos returns,
                                        // and each one is drawn by CrearPunto. The template lambda
                                        // discards both of its arguments, so CrearPunto builds the
                                        // same control for every dot. That control gets its dot
                                        // only through the container's DataContext.
                                        // FuncDataTemplate<PuntoEtapa> matches only items of that
                                        // type, so other items in Puntos do not use this template.
                                        [!Avalonia.Controls.ItemsControl.ItemsSourceProperty] = new Binding("Puntos"),
                                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                        ItemsPanel = new FuncTemplate<Panel>(CrearPanelPuntos),
                                        ItemTemplate = new FuncDataTemplate<PuntoEtapa>((_, _) => CrearPunto())
                                    },
                                    new Avalonia.Controls.StackPanel
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                                        Children =
                                        {
                                            new Avalonia.Controls.Button
                                            {
                                                // There are seven action buttons. Each one combines
                                                // the "ic" class, a colour class and an "acc-" class
                                                // naming its action, and its Tag is bound to the
                                                // whole item. Each one is shown only while its Puede
                                                // flag is true. Terminar and saltar share
                                                // PuedeTerminar, so they always appear and disappear
                                                // together. Recibir and terminar use the same
                                                // AccTerminar geometry and differ by colour class
                                                // (verde against azul) and tooltip. Empezar is the
                                                // only button whose tooltip and icon are bound to
                                                // the item, through EmpezarTip and EmpezarIcono, so
                                                // those two can change with the item's state. The
                                                // other buttons have fixed tooltips and geometries
                                                // resolved once.
                                                Classes =
                                                {
                                                    "ic",
                                                    "ic-verde",
                                                    "acc-empezar"
                                                },
                                                [!Avalonia.Controls.Control.TagProperty] = new Binding(),
                                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("PuedeEmpezar"),
                                                [!Avalonia.Controls.ToolTip.TipProperty] = new Binding("EmpezarTip"),
                                                Content = new Avalonia.Controls.PathIcon
                                                {
                                                    [!Avalonia.Controls.PathIcon.DataProperty] = new Binding("EmpezarIcono")
                                                }
                                            },
                                            new Avalonia.Controls.Button
                                            {
                                                Classes =
                                                {
                                                    "ic",
                                                    "ic-azul",
                                                    "acc-enviar"
                                                },
                                                [!Avalonia.Controls.Control.TagProperty] = new Binding(),
                                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("PuedeEnviar"),
                                                [Avalonia.Controls.ToolTip.TipProperty] = "Enviar al proveedor (servicio externo)",
                                                Content = new Avalonia.Controls.PathIcon
                                                {
                                                    Data = (Avalonia.Media.Geometry)((Avalonia.StyledElement)this).FindResource("IconCamion")
                                                }
                                            },
                                            new Avalonia.Controls.Button
                                            {
                                                Classes =
                                                {
                                                    "ic",
                                                    "ic-verde",
                                                    "acc-recibir"
                                                },
                                                [!Avalonia.Controls.Control.TagProperty] = new Binding(),
                                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("PuedeRecibir"),
                                                [Avalonia.Controls.ToolTip.TipProperty] = "Volvió del proveedor: recibir y terminar la etapa",
                                                Content = new Avalonia.Controls.PathIcon
                                                {
                                                    Data = (Avalonia.Media.Geometry)((Avalonia.StyledElement)this).FindResource("AccTerminar")
                                                }
                                            },
                                            new Avalonia.Controls.Button
                                            {
                                                Classes =
                                                {
                                                    "ic",
                                                    "ic-ambar",
                                                    "acc-pausar"
                                                },
                                                [!Avalonia.Controls.Control.TagProperty] = new Binding(),
                                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("PuedePausar"),
                                                [Avalonia.Controls.ToolTip.TipProperty] = "Pausar (el tiempo queda registrado)",
                                                Content = new Avalonia.Controls.PathIcon
                                                {
                                                    Data = (Avalonia.Media.Geometry)((Avalonia.StyledElement)this).FindResource("AccPausar")
                                                }
                                            },
                                            new Avalonia.Controls.Button
                                            {
                                                Classes =
                                                {
                                                    "ic",
                                                    "ic-azul",
                                                    "acc-terminar"
                                                },
                                                [!Avalonia.Controls.Control.TagProperty] = new Binding(),
                                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("PuedeTerminar"),
                                                [Avalonia.Controls.ToolTip.TipProperty] = "Terminar etapa (pasa a la siguiente)",
                                                Content = new Avalonia.Controls.PathIcon
                                                {
                                                    Data = (Avalonia.Media.Geometry)((Avalonia.StyledElement)this).FindResource("AccTerminar")
                                                }
                                            },
                                            new Avalonia.Controls.Button
                                            {
                                                Classes =
                                                {
                                                    "ic",
                                                    "ic-gris",
                                                    "acc-saltar"
                                                },
                                                [!Avalonia.Controls.Control.TagProperty] = new Binding(),
                                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("PuedeTerminar"),
                                                [Avalonia.Controls.ToolTip.TipProperty] = "Saltar: esta orden no pasa por esta etapa",
                                                Content = new Avalonia.Controls.PathIcon
                                                {
                                                    Data = (Avalonia.Media.Geometry)((Avalonia.StyledElement)this).FindResource("AccSaltar")
                                                }
                                            },
                                            new Avalonia.Controls.Button
                                            {
                                                Classes =
                                                {
                                                    "ic",
                                                    "ic-verde",
                                                    "acc-orden"
                                                },
                                                [!Avalonia.Controls.Control.TagProperty] = new Binding(),
                                                [!Avalonia.Visual.IsVisibleProperty] = new Binding("PuedeTerminarOrden"),
                                                [Avalonia.Controls.ToolTip.TipProperty] = "Terminar orden: registrar lo producido (entra al stock y salen los insumos)",
                                                Content = new Avalonia.Controls.PathIcon
                                                {
                                                    Data = (Avalonia.Media.Geometry)((Avalonia.StyledElement)this).FindResource("AccOrden")
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };
        // The "brilla" class is added to the card while Brilla is true and removed when it turns
        // false. This lets styles that target that class highlight the card without any code here
        // touching it again. Passing null as the anchor leaves the binding with no anchor element.
        tarjeta.BindClass("brilla", new Binding("Brilla"), null);
        // The "marcada" class follows the same Marcada flag that shows the marked label line. A
        // marked card therefore shows the label and can be restyled as a whole, and both update
        // together when the flag changes on the item.
        tarjeta.BindClass("marcada", new Binding("Marcada"), null);
        return tarjeta;
    }
}
