using Avalonia.Controls;

namespace PrivoRix.Views;

/// <summary>Asistente de la puesta en marcha (datos de la empresa), encima de la vista principal.</summary>
public partial class PuestaEnMarchaView : UserControl
{
    public PuestaEnMarchaView()
    {
        InitializeComponent();
    }
}
