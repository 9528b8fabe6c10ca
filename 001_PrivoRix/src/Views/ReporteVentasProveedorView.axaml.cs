/*
 * Avalonia user control that only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ReporteVentasProveedorView : UserControl
{
    public ReporteVentasProveedorView()
    {
        // Without this call the control shows no markup content.
        InitializeComponent();
    }
}
