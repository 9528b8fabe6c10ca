using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Configuración del terreno del centro de mecanizado.
/// </summary>
public partial class ConfigTerrenoView : UserControl
{
    public ConfigTerrenoView()
    {
        // Loads the controls declared in the XAML; anything touching named controls must come
        // after.
        InitializeComponent();
    }
}
