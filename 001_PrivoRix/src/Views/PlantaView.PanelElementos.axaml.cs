using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PlantaView : UserControl
{
    // Items panel: a wrapping panel with 8 px between items.
    private static Panel BuildWrapItemsPanel()
    {
        var panel = new WrapPanel();
        // Template priority, so an ItemSpacing set locally on the panel still overrides these 8
        // px.
        panel.SetValue(WrapPanel.ItemSpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }
}
