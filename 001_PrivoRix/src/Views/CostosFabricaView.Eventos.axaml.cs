/*
 * Connects the cost view's row buttons, grid double-tap and Enter key to the view model, acting
 * only when the DataContext is a CostosFabricaViewModel. One bubbling click handler on the view
 * serves every row button, choosing the action by row type and style class.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Vista de Costos de Fábrica.
public partial class CostosFabricaView : UserControl
{
    public CostosFabricaView()
    {
        // This must run first, or FindControl below cannot find TablaCostos.
        InitializeComponent();

        // Botones de las filas: traducimos el botón tocado a su fila con Tag.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual origen || DataContext is not CostosFabricaViewModel vm)
                return;
            // The click source may be content inside the button, so it walks up to the nearest
            // Button, including the source itself.
            var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            var fila = boton?.Tag;
            if (boton == null) return;

            // Row type and class must both match; any other pairing returns early, leaving the
            // click unhandled.
            if (fila is CostoOrdenRow row && boton.Classes.Contains("cs-ver"))
                vm.Abrir(row);
            else if (fila is TiempoRow t && boton.Classes.Contains("ti-quitar"))
                vm.QuitarTiempo(t);
            else if (fila is OtroCostoRow o && boton.Classes.Contains("ot-quitar"))
                vm.QuitarOtro(o);
            else return;
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Doble clic sobre una orden abre su resumen.
        if (this.FindControl<DataGrid>("TablaCostos") is { } tabla)
        {
            // This reads the current selection, so a double tap anywhere on the grid opens
            // whichever order is selected.
            tabla.DoubleTapped += (_, _) =>
            {
                if (tabla.SelectedItem is CostoOrdenRow row
                    && DataContext is CostosFabricaViewModel vm)
                    vm.Abrir(row);
            };
        }

        // Enter cierra el detalle abierto.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Enter is left unhandled unless a detail is open.
            if (e.Key == Key.Enter && DataContext is CostosFabricaViewModel vm && vm.DetalleAbierto)
            {
                vm.CerrarDetalleCommand.Execute(null);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: false);
    }
}
