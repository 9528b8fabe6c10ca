/*
 * Avalonia user control whose layout comes from its paired markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ReporteComprasMensualesView : UserControl
{
    public ReporteComprasMensualesView()
    {
        // Builds the markup-defined controls; they don't exist before this call.
        InitializeComponent();
    }
}
