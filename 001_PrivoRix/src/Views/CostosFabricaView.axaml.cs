using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CostosFabricaView : UserControl
{
    // Con el panel de detalle abierto, Enter cierra el panel y vuelve al listado
    // (y el Enter no llega a las filas: queda dónde estaba el cursor).
    private void KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // A null or different DataContext, or a closed panel, leaves Enter unhandled so the grid
        // still gets it.
        if (DataContext is CostosFabricaViewModel vm && vm.DetalleAbierto)
        {
            // The close command takes no parameter, so null is passed.
            vm.CerrarDetalleCommand.Execute(null);
            e.Handled = true;
        }
    }
}
