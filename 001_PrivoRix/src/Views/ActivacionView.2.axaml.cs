/*
 * Avalonia user control whose constructor loads its layout from markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class ActivacionView : UserControl
    {
        public ActivacionView()
        {
            InitializeComponent();
        }
    }
}
