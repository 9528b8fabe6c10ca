/*
 * Avalonia user control that builds its interface from markup on construction.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ModuloBloqueadoView : UserControl
{
    public ModuloBloqueadoView()
    {
        // Loads the markup layout; named controls are unavailable before this call.
        InitializeComponent();
    }
}
