/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class RegistroCompraVentaSiiView : UserControl
{
    public RegistroCompraVentaSiiView()
    {
        // Builds the child controls; they don't exist before this call.
        InitializeComponent();
    }
}
