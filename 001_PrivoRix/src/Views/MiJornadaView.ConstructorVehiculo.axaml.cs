/*
 * Builds an Avalonia user control whose layout is declared in markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
    public MiJornadaView()
    {
        // Loads the markup's control tree into this instance.
        InitializeComponent();
    }
}
