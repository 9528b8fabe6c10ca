/*
 * Code-behind for PlantaView that only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class PlantaView : UserControl
{
    public PlantaView() => InitializeComponent();
}
