/*
 * Code-behind that only loads the placeholder view markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }
}
