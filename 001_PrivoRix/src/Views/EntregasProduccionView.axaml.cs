/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class EntregasProduccionView : UserControl
{
    public EntregasProduccionView()
    {
        // Builds the control's visual tree from the generated XAML loader.
        InitializeComponent();
    }
}
