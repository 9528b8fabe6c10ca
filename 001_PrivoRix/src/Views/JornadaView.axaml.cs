/*
 * Avalonia user control whose content is defined in markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class JornadaView : UserControl
{
    /// <summary>
    /// Loads the controls declared in the paired markup.
    /// </summary>
    public JornadaView() { InitializeComponent(); }
}
