/*
 * Avalonia user control whose constructor only builds its XAML-declared content.
 */
namespace PrivoRix.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class ReporteRankingDiasView : UserControl
{
    public ReporteRankingDiasView()
    {
        // Builds the control's content from its XAML markup.
        InitializeComponent();
    }
}
