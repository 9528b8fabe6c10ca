using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class AsientosProduccionView : UserControl
{
    public AsientosProduccionView()
    {
        // Builds the controls declared in the paired AXAML markup; must run before any named
        // control is used.
        InitializeComponent();
    }
}
