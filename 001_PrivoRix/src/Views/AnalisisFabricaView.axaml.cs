/*
 * Avalonia user control code-behind that only loads its markup layout.
 */
namespace PrivoRix.Views
{
    public partial class AnalisisFabricaView : Avalonia.Controls.UserControl
    {
        public AnalisisFabricaView()
        {
            // Builds the child controls declared in the paired AXAML markup.
            InitializeComponent();
        }
    }
}
