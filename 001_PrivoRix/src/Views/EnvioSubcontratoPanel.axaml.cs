using Avalonia.Controls;

namespace PrivoRix.Views;

/// <summary>El cuadro para mandar una etapa a un proveedor, o para recibirla cuando vuelve
/// (su DataContext es el <see cref="ViewModels.EnvioSubcontratoForm"/> de la pantalla).</summary>
public partial class EnvioSubcontratoPanel : UserControl
{
    public EnvioSubcontratoPanel()
    {
        InitializeComponent();
    }
}
