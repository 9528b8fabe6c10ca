using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    public InicioView()
    {
        // Builds the controls declared in markup; run it before using any named control.
        InitializeComponent();
    }
}
