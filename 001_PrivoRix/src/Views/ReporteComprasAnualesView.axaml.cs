/*
 * Avalonia user control whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views
{
    public partial class ReporteComprasAnualesView : UserControl
    {
        public ReporteComprasAnualesView()
        {
            // Builds the child controls declared in the paired XAML markup.
            InitializeComponent();
        }
    }
}
