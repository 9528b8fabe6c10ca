/*
 * Avalonia user control whose code-behind only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views;

public partial class RendimientoView : UserControl
{
    public RendimientoView()
    {
        InitializeComponent();
    }
}
