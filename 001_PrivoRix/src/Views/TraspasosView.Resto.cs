using Avalonia.Controls;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TraspasosView : UserControl
{
    /// <summary>
    /// Deja el cursor donde se sigue escribiendo: con la guía abierta, en el buscador de cliente
    /// si es un despacho sin cliente, o en el buscador de productos; con la guía cerrada, en el
    /// buscador del traspaso.
    /// </summary>
    private void RestaurarFocoGuia(TraspasosViewModel vm)
    {
        // Se posterga hasta que el panel de la guía se haya mostrado u ocultado.
        Dispatcher.UIThread.Post(() =>
        {
            TextBox destino = !vm.GuiaAbierta ? BuscadorBox
                : vm.GuiaEsDespacho && vm.GuiaSinCliente ? GuiaClienteBox
                : GuiaBuscadorBox;
            if (destino.IsEffectivelyVisible) destino.Focus();
        });
    }
}
