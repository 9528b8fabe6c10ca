/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class CuadraturaSiiView : UserControl
    {
        public CuadraturaSiiView()
        {
            this.InitializeComponent();
        }
    }
}
