/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ReporteAuditoriaInternaView : UserControl
{
    public ReporteAuditoriaInternaView()
    {
        // Without this call, the markup's controls are never created and the view stays empty.
        InitializeComponent();
    }
}
