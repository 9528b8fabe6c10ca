/*
 * Code-behind that opens an OrdenCompraRow through OrdenesCompraViewModel.Abrir when the table is
 * double-tapped.
 */
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class OrdenesCompraView : UserControl
{
    public OrdenesCompraView()
    {
        InitializeComponent();
        // Abrir con doble click (en lugar de clic simple)
        TablaOrdenes.DoubleTapped += (_, __) =>
        {
            // Nothing happens unless a row is selected and the DataContext is an
            // OrdenesCompraViewModel.
            if (TablaOrdenes.SelectedItem is OrdenCompraRow row &&
                DataContext is OrdenesCompraViewModel vm)
            {
                vm.Abrir(row);
            }
        };
    }

    /// <summary>
    /// Takes the row as an untyped argument rather than reading the table's selection, and applies
    /// the same type checks before calling Abrir.
    /// </summary>
    private void AbrirFila(object o)
    {
        if (o is OrdenCompraRow row &&
            DataContext is OrdenesCompraViewModel vm)
        {
            vm.Abrir(row);
        }
    }
}
