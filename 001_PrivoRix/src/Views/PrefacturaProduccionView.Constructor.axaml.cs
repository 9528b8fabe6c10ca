/*
 * Builds this control's visual tree from its paired XAML markup when the view is constructed.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Input;

namespace PrivoRix.Views;

public partial class PrefacturaProduccionView : UserControl
{
    public PrefacturaProduccionView()
    {
        // Child controls declared in the markup exist only after this load has run.
        AvaloniaXamlLoader.Load(this);
    }
}
