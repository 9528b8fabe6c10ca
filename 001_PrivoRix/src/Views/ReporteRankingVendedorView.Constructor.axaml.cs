/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class ReporteRankingVendedorView : UserControl
    {
        /// <summary>
        /// Named child controls exist only after InitializeComponent runs.
        /// </summary>
        public ReporteRankingVendedorView() => InitializeComponent();
    }
}
