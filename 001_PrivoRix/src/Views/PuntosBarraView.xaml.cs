using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views;

/// <summary>
/// El cartelito del programa de puntos: muestra cómo está el cliente en el
/// programa y, si corresponde, ofrece inscribirlo con sus datos ya puestos
/// o dejar la venta sin puntos.
/// </summary>
public partial class PuntosBarraView : UserControl
{
    public PuntosBarraView()
    {
        // Loads the markup; giving this control the class "sin-enlace" hides the new-customer
        // enrol link.
        InitializeComponent();
    }
}
