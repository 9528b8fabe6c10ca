using Avalonia.Controls;

namespace PrivoRix.Views;

/// <summary>Scorecard de excepciones de costeo estándar vs real por orden
/// terminada: qué causa se comió el margen, operario/máquina/subcontrato
/// y productos con más sobrecosto.</summary>
public partial class CostoEstandarView : UserControl
{
    public CostoEstandarView()
    {
        // Loads the markup; its compiled bindings expect a CostoEstandarViewModel as DataContext.
        InitializeComponent();
    }
}
