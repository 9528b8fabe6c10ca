/*
 * Avalonia user control whose constructor builds its content from its markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class SimulacionView : UserControl
    {
        public SimulacionView()
        {
            InitializeComponent(true);
        }
    }
}
