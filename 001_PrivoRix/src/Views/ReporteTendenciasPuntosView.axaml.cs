/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ReporteTendenciasPuntosView : UserControl
{
    /// <summary>
    /// Skipping InitializeComponent would leave the control without its markup-defined content.
    /// </summary>
    public ReporteTendenciasPuntosView() => InitializeComponent();
}
