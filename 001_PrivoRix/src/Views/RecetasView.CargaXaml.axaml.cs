/*
 * Avalonia user control whose visual tree is defined in XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views;

public partial class RecetasView : UserControl
{
    /// <summary>
    /// Populates this control from its paired XAML when it is constructed.
    /// </summary>
    public RecetasView() => AvaloniaXamlLoader.Load(this);
}
