using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Lo propio de OrdenesCompraView.axaml.cs, que queda fuera por repetir el constructor de
// OrdenesCompraView.Constructor.axaml.cs.
public partial class OrdenesCompraView : UserControl
{
    private void AbrirFila(object o)
    {
        if (o is OrdenCompraRow row &&
            DataContext is OrdenesCompraViewModel vm)
        {
            vm.Abrir(row);
        }
    }
}
