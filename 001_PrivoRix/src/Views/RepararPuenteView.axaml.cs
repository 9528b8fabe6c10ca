/*
 * Code-behind for a user control that only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class RepararPuenteView : UserControl
    {
        public RepararPuenteView()
        {
            // Builds the control from its XAML; without this call it renders empty.
            InitializeComponent();
        }
    }
}
