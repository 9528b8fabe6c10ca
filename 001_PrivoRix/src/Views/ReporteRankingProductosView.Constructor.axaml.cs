/*
 * Constructs an Avalonia user control, with InitializeComponent loading its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PrivoRix.Views;

public partial class ReporteRankingProductosView : UserControl
{
    public ReporteRankingProductosView()
    {
        InitializeComponent();
    }
}
