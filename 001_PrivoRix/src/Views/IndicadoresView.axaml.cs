/*
 * Avalonia user control whose code-behind only loads its markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class IndicadoresView : UserControl
{
    public IndicadoresView()
    {
        // Builds the child controls declared in the paired XAML.
        InitializeComponent();
    }
}
