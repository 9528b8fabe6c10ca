/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class ReporteVentasProductosView : UserControl
    {
        public ReporteVentasProductosView()
        {
            InitializeComponent();
        }
    }
}
