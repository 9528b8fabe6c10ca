/*
 * Wires the purchases view's keyboard, double-click and button input to the ComprasViewModel found
 * in DataContext. Every handler is attached once in the constructor and checks the DataContext
 * type when the event fires, so nothing happens until a ComprasViewModel is bound. Enter in three
 * text boxes and double-clicks on three grids run add, search or detail actions. Two handlers on
 * the view itself catch bubbled Escape keys and row-button clicks.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class ComprasView : UserControl
{
    public ComprasView()
    {
        InitializeComponent();
        // Runs after InitializeComponent so GripPanel and PanelDerecho already exist.
        Redimensionador.Configurar(GripPanel, PanelDerecho);
        HistorialGrid.DoubleTapped += async (_, _) =>
        {
            // Acts only when the selected item is a CompraRow, so a double-click with no selection
            // does nothing.
            if (DataContext is ComprasViewModel vm && HistorialGrid.SelectedItem is CompraRow row)
                await vm.VerDetalleCommand.ExecuteAsync(row);
        };
        AddBuscarBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is ComprasViewModel vm)
            {
                vm.AgregarLineaCompraCommand.Execute(null);
                // Marking Enter handled stops it from bubbling up to the view's own handlers.
                e.Handled = true;
            }
        };

        // Escape cierra la ventana secundaria abierta (si no, sólo Cancelar la cierra).
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && DataContext is ComprasViewModel vm)
            {
                // Only the first open panel in this order closes. If both EscAbierto and FdAbierto
                // are true, one Escape closes the Esc panel and a second one closes the invoice.
                if (vm.EscAbierto)                       vm.EscCerrarCommand.Execute(null);
                else if (vm.SiiAbierto)                  vm.CerrarSiiCommand.Execute(null);
                else if (vm.DescargarAbierto)            vm.CerrarDescargarFacturasCommand.Execute(null);
                else if (vm.MlAbierto)                   vm.CerrarMercadoLibreCommand.Execute(null);
                else if (vm.MlApareoAbierto)             vm.CerrarApareoMlCommand.Execute(null);
                else if (vm.ImportAbierto)               vm.CerrarImportCommand.Execute(null);
                else if (vm.AbonoAbierto)                vm.CerrarAbonoCommand.Execute(null);
                else if (vm.DetalleCompraAbierto)        vm.CerrarDetalleCompraCommand.Execute(null);
                else if (vm.FdAbierto)                   vm.CerrarFacturaCommand.Execute(null);
                else return;
                // This is reached only after a panel was closed. When none is open, the earlier
                // return leaves Escape unhandled so it keeps bubbling.
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);
        BuscadorBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is ComprasViewModel vm)
            {
                vm.AgregarPorTexto();
                e.Handled = true;
            }
        };

        // Botones de acción de las filas del historial: ver factura / conciliar SII / fijar visado.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // The click source can be a visual inside the button's template, such as its text.
            if (e.Source is not Avalonia.Visual src || DataContext is not ComprasViewModel vm) return;
            // Walks up from the source to the nearest Button, which may be the source itself.
            var boton = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // The Tag must be a boxed long. The three checks are independent, so a button with two
            // of these classes runs both actions.
            if (boton is { Classes: { } cls } && cls.Contains("ver-factura") && boton.Tag is long idVer)
                vm.VerFactura(idVer);
            if (boton is { Classes: { } cls2 } && cls2.Contains("conciliar-factura") && boton.Tag is long idCon)
                vm.ConciliarFactura(idCon);
            if (boton is { Classes: { } cls3 } && cls3.Contains("visar-factura") && boton.Tag is long idVis)
                vm.VisarFactura(idVis);
        }, RoutingStrategies.Bubble);

        // Doble clic en una fila del maestro: abre/alterna la factura.
        FacturasGrid.DoubleTapped += (_, _) =>
        {
            // Uses the item's Id, the same entry point as the row's ver-factura button.
            if (DataContext is ComprasViewModel vm && FacturasGrid.SelectedItem is FacturaCompraItem f)
                vm.VerFactura(f.Id);
        };

        // Enter en el código del filtro de facturas: busca.
        FacBuscarBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is ComprasViewModel vm)
            {
                vm.BuscarFacturasCommand.Execute(null);
                e.Handled = true;
            }
        };
        // Clic en el recuadro del SII: alterna conciliar + fijar visado.
        Controls.ModalRegistro.AbrirAlPinchar(SiiGrid, fila =>
        {
            // Rows that are not DocSiiItem are ignored.
            if (DataContext is ComprasViewModel vm && fila is DocSiiItem d) vm.AlternarSii(d);
        });
        // Doble clic en un resultado de búsqueda: lo agrega al pedido.
        ResultadosGrid.DoubleTapped += (_, _) =>
        {
            // Reads the view model's ResultadoSel rather than the grid's SelectedItem, so it
            // depends on that property being bound to the grid selection.
            if (DataContext is ComprasViewModel vm && vm.ResultadoSel != null) vm.AgregarResultado(vm.ResultadoSel);
        };
    }
}
