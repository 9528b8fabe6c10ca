/*
 * Avalonia user control whose constructor builds its layout from markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class BodegaView : UserControl
{
    public BodegaView()
    {
        InitializeComponent();
    }
}
