using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using PrivoRix.Controls;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

// Vista del estimador de compras (modal + submodales).
// Escape cierra lo de arriba primero y orden con la flecha al pie de la
// columna activa.
public partial class EstimadorComprasView : UserControl
{
    public EstimadorComprasView()
    {
        InitializeComponent();
        var tabla = this.FindControl<DataGrid>("Tabla")!;
        // Tarjeta completa abre el detalle (el teclado queda para lo del teclado).
        ModalRegistro.AbrirAlPinchar(tabla, fila =>
        {
            if (fila is EstimadorRow r && DataContext is EstimadorComprasViewModel vm)
                vm.AbrirDetalle(r);
        });
        ModalRegistro.CerrarConEscape(this, () =>
        {
            // Checked from the topmost layer down, so each Escape closes only one layer. Returning
            // false leaves the key unhandled here.
            if (DataContext is not EstimadorComprasViewModel vm) return false;
            if (vm.Dialogo.Abierto) { vm.Dialogo.NoCommand.Execute(null); return true; }
            if (vm.SubCompraAbierta) { vm.CerrarSubCompraCommand.Execute(null); return true; }
            if (vm.SubEntradaAbierta) { vm.CerrarSubEntradaCommand.Execute(null); return true; }
            if (vm.ModalAbierto) { vm.CerrarModalCommand.Execute(null); return true; }
            return false;
        });
        // Enter en el campo de días consulta.
        DiasCubrir.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is EstimadorComprasViewModel vm)
            {
                vm.ConsultarCommand.Execute(null);
                e.Handled = true;
            }
        };
        // Header texts are read once, before any repaint, so every repaint starts from the
        // original text. Only columns with a string header are kept.
        var textos = tabla.Columns.Where(c => c.Header is string).ToDictionary(c => c, c => (string)c.Header!);
        tabla.Sorting += (_, e) =>
        {
            // Marked handled so the grid never sorts by itself. The view model orders, and columns
            // without a string Tag do nothing.
            e.Handled = true;
            if (DataContext is EstimadorComprasViewModel vm && e.Column.Tag is string orden)
            {
                vm.Ordenar(orden);
                ReporteClientesInactivosView.Pintar(tabla, textos, vm.Orden, vm.OrdenAsc);
            }
        };
        // A new view model can hold another order, so the marker is repainted.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is EstimadorComprasViewModel v)
                ReporteClientesInactivosView.Pintar(tabla, textos, v.Orden, v.OrdenAsc);
        };

    }
}
