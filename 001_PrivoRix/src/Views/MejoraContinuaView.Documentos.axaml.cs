using Avalonia.Controls;

namespace PrivoRix.Views;

/// <summary>
/// Vista de la Mejora Continua: navegador de documentos.
/// </summary>
public partial class MejoraContinuaView : UserControl
{
    public MejoraContinuaView()
    {
        // Loads the AXAML layout; its bindings expect a MejoraContinuaViewModel DataContext.
        InitializeComponent();
    }
}
