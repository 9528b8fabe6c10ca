/*
 * Avalonia user control whose code-behind only loads its markup-defined layout in the constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PrivoRix.Controls;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteRankingProveedoresView : UserControl
{
    public ReporteRankingProveedoresView()
    {
        // Builds the controls declared in the paired XAML; named elements exist only after this
        // call.
        InitializeComponent();
    }
}
