/*
 * Avalonia user control whose constructor just loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ReporteComprasDiariasView : UserControl
{
    public ReporteComprasDiariasView() => InitializeComponent();
}
