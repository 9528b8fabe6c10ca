/*
 * Declares an Avalonia user control whose code-behind only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ReporteRankingProductosView : UserControl
    {
        public ReporteRankingProductosView()
        {
            // Loads the paired XAML layout into this control; named child controls exist only
            // after this call.
            InitializeComponent();
        }
    }
}
