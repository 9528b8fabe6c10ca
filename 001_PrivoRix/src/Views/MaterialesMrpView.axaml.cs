using Avalonia.Controls;

namespace PrivoRix.Views;

// Materiales / planificación (MRP simple): insumos que hacen falta según las órdenes abiertas y los pedidos habituales, contra el stock y el stock mínimo.
public partial class MaterialesMrpView : UserControl
{
    public MaterialesMrpView()
    {
        // Loads the AXAML, whose compiled bindings expect a MaterialesMrpViewModel as DataContext.
        InitializeComponent();
    }
}
