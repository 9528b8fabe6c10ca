/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class LabelActivacionView : UserControl
{
    public LabelActivacionView()
    {
        // Without this call the control's markup is never loaded, so it shows nothing.
        InitializeComponent();
    }
}
