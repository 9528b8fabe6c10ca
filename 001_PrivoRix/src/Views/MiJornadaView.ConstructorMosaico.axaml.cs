/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
    public MiJornadaView()
    {
        InitializeComponent();
    }
}
