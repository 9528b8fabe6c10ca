/*
 * Code-behind for a user control whose constructor only builds the layout declared in its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views  
{
    public partial class ActivacionView : UserControl  
    {
        public ActivacionView()  
        {
            // Must run first in the constructor; controls named in the markup do not exist before
            // it.
            InitializeComponent();
        }
    }
}
