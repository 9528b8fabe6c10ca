/*
 * Builds the user control by loading its AXAML-defined layout when it is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PrivoRix.Views;

public partial class MiJornadaView : UserControl
{
    public MiJornadaView()
    {
        // Creates the controls declared in the markup, so they exist before anything uses them.
        InitializeComponent();
    }
}
