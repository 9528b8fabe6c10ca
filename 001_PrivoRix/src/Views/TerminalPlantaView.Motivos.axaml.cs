/*
 * Builds, in code, the item panels and item templates for two item lists. Both lists lay items out
 * in a WrapPanel. Each item is rendered as a button with wrapped, centered text, and the two lists
 * differ only in one style class.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class TerminalPlantaView : UserControl
{
    public TerminalPlantaView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Buttons flow onto new rows when the row width runs out, instead of staying on one line.
    /// </summary>
    private static readonly ITemplate<Panel?> ParadasMotivosItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly IDataTemplate ParadaMotivoTemplate =
        new FuncDataTemplate<object>((_, _) => CreateMotivoButton("tp-parada"));

    private static readonly ITemplate<Panel?> ProblemasMotivosItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly IDataTemplate ProblemaMotivoTemplate =
        new FuncDataTemplate<object>((_, _) => CreateMotivoButton("tp-problema"));

    private static Button CreateMotivoButton(string categoryClass)
    {
        var btn = new Button();
        btn.Classes.Add("motivo");
        // The shared "motivo" class and a per-list class let styles target all buttons or just one
        // list's buttons.
        btn.Classes.Add(categoryClass);
        // An empty Binding targets the DataContext, so Tag holds the bound item itself.
        btn.Bind(Control.TagProperty, new Binding());

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        // The item's string form becomes the button text.
        text.Bind(TextBlock.TextProperty, new Binding());
        btn.Content = text;

        return btn;
    }
}
