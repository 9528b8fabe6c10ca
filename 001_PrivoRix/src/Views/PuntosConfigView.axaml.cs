/*
 * Avalonia user control whose constructor just loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class PuntosConfigView : UserControl
    {
        public PuntosConfigView()
        {
            // Builds the XAML-defined child controls.
            InitializeComponent();
        }
    }
}
