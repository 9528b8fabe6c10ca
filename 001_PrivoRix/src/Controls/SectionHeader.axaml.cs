/*
 * Code-behind for a user control that only loads its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Controls
{
    public partial class SectionHeader : UserControl
    {
        public SectionHeader()
        {
            InitializeComponent();
        }
    }
}
