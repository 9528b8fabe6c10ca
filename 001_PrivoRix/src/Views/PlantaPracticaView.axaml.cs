/*
 * Code-behind that only loads this view's markup, with no handlers.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class PlantaPracticaView : UserControl
{
    public PlantaPracticaView()
    {
        InitializeComponent();
    }
}
