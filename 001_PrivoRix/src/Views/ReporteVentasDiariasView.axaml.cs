/*
 * Code-behind for an Avalonia user control that loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ReporteVentasDiariasView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the controls declared in the paired XAML markup.
    /// </summary>
    public ReporteVentasDiariasView() => InitializeComponent();
}
