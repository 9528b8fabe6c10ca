/*
 * Builds the view's visual content from its paired Avalonia XAML markup at construction time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EjecutadoObraView : UserControl
{
    /// <summary>
    /// Without this load call, the control would have no children defined by its markup.
    /// </summary>
    public EjecutadoObraView() => AvaloniaXamlLoader.Load(this);
}
