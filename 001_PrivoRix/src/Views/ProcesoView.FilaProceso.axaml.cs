/*
 * Builds the visual tree for one row of a process list in code rather than markup: a small icon on
 * the left and a column of text on the right. Every shown value comes from bindings that resolve
 * against the row's data context, so the tree works for any object that exposes the bound property
 * names. The icon fill and badge text colours come from dynamic resources and follow theme changes
 * at runtime, while the stroke and badge backgrounds are fixed ARGB brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class ProcesoView : UserControl
{
    /// <summary>
    /// Static and stateless, so each call returns a new, unshared tree. This matters because an
    /// Avalonia control can have only one parent. In the text column, the main line joins
    /// TextoPrincipal and TextoIndicadores as two Runs with a literal two-space gap between them.
    /// The hint line below disappears when TieneDetalle is false.
    /// </summary>
    private static Control CrearFilaProceso()
    {
        // The fixed 52-pixel first column holds the 44-pixel icon and leaves an 8-pixel gap before
        // the text. The star column takes the remaining width. The bottom margin of 8 separates
        // consecutive rows.
        return new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("52,*"),
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                // ISO chica 44×30.
                new Panel
                {
                    // A Panel draws its children on top of one another, so the bound letter is
                    // centred over the shape. Top alignment keeps the icon level with the first
                    // text line when wrapped text makes the row taller.
                    Width = 44, Height = 30,
                    VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        new FiguraIso
                        {
                            // The leading ! in the indexer creates a binding instead of assigning
                            // a value once. The figure therefore changes with IconoTipo, and the
                            // fill tracks the FondoVentana resource.
                            [!FiguraIso.FiguraProperty] = new Binding("IconoTipo"),
                            [!FiguraIso.RellenoProperty] = new DynamicResourceExtension("FondoVentana"),
                            Trazo = new ImmutableSolidColorBrush(0xFFE67E22), Grosor = 1.6
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("LetraTipo"),
                            FontWeight = FontWeight.Bold, FontSize = 12,
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                },
                // S/N · orden · número · indicadores · detalle.
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1, Spacing = 2,
                    Children =
                    {
                        new WrapPanel
                        {
                            // WrapPanel moves badges onto a new line when the row is narrow,
                            // instead of clipping them. Each badge Border is hidden through its
                            // Tiene… binding, and hidden children take no layout space, so the
                            // remaining items close up. The 0x1A alpha on both badge backgrounds
                            // gives a faint translucent tint behind the coloured text.
                            Children =
                            {
                                new TextBlock
                                {
                                    // The right margin of 8 separates the serial text from the
                                    // first badge. Each badge adds its own margin of 6.
                                    [!TextBlock.TextProperty] = new Binding("SerieTexto"),
                                    FontWeight = FontWeight.SemiBold, FontSize = 13.5,
                                    Margin = new Thickness(0, 0, 8, 0)
                                },
                                new Border
                                {
                                    CornerRadius = new CornerRadius(6),
                                    Padding = new Thickness(6, 1), Margin = new Thickness(0, 0, 6, 0),
                                    Background = new ImmutableSolidColorBrush(0x1A107C10),
                                    [!Visual.IsVisibleProperty] = new Binding("TieneOrden"),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("OrdenTexto"),
                                        FontSize = 10.5, [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextoExito"),
                                        FontWeight = FontWeight.SemiBold
                                    }
                                },
                                new Border
                                {
                                    CornerRadius = new CornerRadius(6),
                                    Padding = new Thickness(6, 1), Margin = new Thickness(0, 0, 6, 0),
                                    Background = new ImmutableSolidColorBrush(0x1A0078D4),
                                    [!Visual.IsVisibleProperty] = new Binding("TieneNumero"),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("NumeroTexto"),
                                        FontSize = 10.5, [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Acento"),
                                        FontWeight = FontWeight.SemiBold
                                    }
                                }
                            }
                        },
                        new TextBlock
                        {
                            Classes = { "label" }, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                            Inlines = { new Avalonia.Controls.Documents.Run { [!Avalonia.Controls.Documents.Run.TextProperty] = new Binding("TextoPrincipal") },
                                        new Avalonia.Controls.Documents.Run { Text = "  " },
                                        new Avalonia.Controls.Documents.Run { [!Avalonia.Controls.Documents.Run.TextProperty] = new Binding("TextoIndicadores") } }
                        },
                        new TextBlock
                        {
                            Classes = { "hint" }, FontSize = 11,
                            [!TextBlock.TextProperty] = new Binding("TextoDetalle"),
                            [!Visual.IsVisibleProperty] = new Binding("TieneDetalle"),
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            }
        };
    }
}
