/*
 * Code-behind that only loads the sales tabs view markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class PestanasVentaView : UserControl
{
    public PestanasVentaView()
    {
        InitializeComponent();
    }
}
