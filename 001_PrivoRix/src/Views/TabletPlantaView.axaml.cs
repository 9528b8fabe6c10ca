/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class TabletPlantaView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the XAML-defined children.
    /// </summary>
    public TabletPlantaView() { InitializeComponent(); }
}
