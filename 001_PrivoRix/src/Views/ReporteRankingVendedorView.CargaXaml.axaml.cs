/*
 * Avalonia user control whose constructor loads its visual content from the paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views;

public partial class ReporteRankingVendedorView : UserControl
{
    public ReporteRankingVendedorView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
