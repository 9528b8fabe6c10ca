/*
 * Builds Avalonia controls in code: bullet text lines and bordered cards whose text comes from
 * bindings against each control's DataContext. Each factory is static and returns a new control on
 * every call, so one can be made per data item, and its bindings show values only once a
 * DataContext is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ProcesoView : UserControl
{
    /// <summary>
    /// The binding has no path, so it targets the whole DataContext; for a string item "Ready" the
    /// text reads "• Ready". The margin adds 1 unit above and below, and wrapping keeps long items
    /// within the available width.
    /// </summary>
    private static Control BuildBulletLine() =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { StringFormat = "• {0}" },
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1)
        };

    /// <summary>
    /// Same text format, size and spacing as BuildBulletLine, plus the "label" style class, so a
    /// style selecting that class affects only these lines.
    /// </summary>
    private static Control BuildLabelBulletLine() =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { StringFormat = "• {0}" },
            FontSize = 11.5,
            Classes = { "label" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1)
        };

    /// <summary>
    /// Card for an object exposing Title, Summary and LogRoot; the three lines stack 2 units apart,
    /// padding is 12 left and right and 8 top and bottom, and a 6-unit bottom margin separates
    /// cards.
    /// </summary>
    private static Control BuildOutputCard() =>
        new Border
        {
            Classes = { "card" },
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Title"),
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Summary"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("LogRoot"),
                        Classes = { "hint" },
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

    /// <summary>
    /// Same card frame as BuildOutputCard but with only two lines, Title and Detail, with Detail in
    /// the smaller "hint" style.
    /// </summary>
    private static Control BuildFileCard() =>
        new Border
        {
            Classes = { "card" },
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Title"),
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Detail"),
                        Classes = { "hint" },
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

    /// <summary>
    /// Same settings as BuildBulletLine: binds the whole DataContext and prefixes it with "• ".
    /// </summary>
    private static Control BuildExtraBulletLine() =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { StringFormat = "• {0}" },
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1)
        };

    /// <summary>
    /// Same settings as BuildLabelBulletLine, including the "label" class.
    /// </summary>
    private static Control BuildExtraLabelBulletLine() =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { StringFormat = "• {0}" },
            FontSize = 11.5,
            Classes = { "label" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1)
        };
}
