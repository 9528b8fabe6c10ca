/*
 * Sets up the sales query view: each loaded grid row takes its opacity from its VentaRow, and a
 * double tap runs the view model's invoice-opening command on the selected item.
 */
using Avalonia.Controls;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConsultaVentasView : UserControl
{
    public ConsultaVentasView()
    {
        InitializeComponent();

        // Atenuar visualmente cada fila según VentaRow.Opacidad.
        var dg = this.FindControl<DataGrid>("Grid");
        if (dg is not null)
        {
            dg.LoadingRow += static (_, e) =>
            {
                // Rows not bound to a VentaRow stay fully opaque (1.0).
                e.Row.Opacity = (e.Row.DataContext as VentaRow)?.Opacidad ?? 1.0;
            };

            // Doble clic abre la factura de la fila seleccionada.
            dg.DoubleTapped += async (_, _) =>
            {
                // Does nothing without a bound view model or a selection.
                if (DataContext is ConsultaVentasViewModel vm && vm.Seleccionado is { } dte)
                    await vm.AbrirFacturaFilaCommand.ExecuteAsync(dte);
            };
        }
    }
}
