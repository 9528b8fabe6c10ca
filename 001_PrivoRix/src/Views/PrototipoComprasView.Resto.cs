using Avalonia.Controls;

namespace PrivoRix.Views;

// Ninguna pieza de PrototipoComprasView trae el constructor: la vista es PrototipoComprasView.Vista.axaml.
public partial class PrototipoComprasView : UserControl
{
    public PrototipoComprasView() => InitializeComponent();
}
