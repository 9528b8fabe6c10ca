/*
 * Avalonia user control that builds its view from paired XAML markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class ReporteVentasListaPrecioView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the markup; named controls exist only afterward.
        /// </summary>
        public ReporteVentasListaPrecioView() { InitializeComponent(); }
    }
}
