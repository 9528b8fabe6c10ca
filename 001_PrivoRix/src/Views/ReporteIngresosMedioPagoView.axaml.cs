/*
 * Avalonia user control whose constructor loads the layout declared in its XAML markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ReporteIngresosMedioPagoView : UserControl
{
    public ReporteIngresosMedioPagoView()
    {
        // Builds the controls declared in the matching markup before the view is used.
        InitializeComponent();
    }
}
