/*
 * Code-behind for a view that forwards button clicks and the Escape key from any of its child
 * controls to the PerfilesFabricaViewModel in DataContext, choosing the action from each button's
 * Tag type and CommandParameter.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PrivoRix.Views;

public partial class PerfilesFabricaView : UserControl
{
    public PerfilesFabricaView()
    {
        InitializeComponent();
        // Bubble routing lets events from nested row buttons reach these handlers.
        AddHandler(KeyDownEvent, Tecla, RoutingStrategies.Bubble);
        AddHandler(Button.ClickEvent, Clic, RoutingStrategies.Bubble);
    }

    // Los botones de las filas llevan su fila (o su color) en Tag y lo que hacen en CommandParameter.
    private void Clic(object? s, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.PerfilesFabricaViewModel vm || e.Source is not Button b) return;
        switch (b.Tag)
        {
            case ViewModels.PerfilRow r: vm.Editar(r); break;
            // A string Tag with any other CommandParameter falls through to default and stays
            // unhandled.
            case string c when b.CommandParameter is "color": vm.ElegirColorCommand.Execute(c); break;
            case ViewModels.EtapaCaminoEdicion et when b.CommandParameter is "subir": vm.MoverEtapa(et, -1); break;
            case ViewModels.EtapaCaminoEdicion et when b.CommandParameter is "bajar": vm.MoverEtapa(et, 1); break;
            case ViewModels.EtapaCaminoEdicion et when b.CommandParameter is "quitar": vm.QuitarEtapa(et); break;
            case ViewModels.ProductoFabPerfilRow p: vm.QuitarProducto(p); break;
            default: return;
        }
        // Only matched buttons are marked handled, so other clicks keep bubbling.
        e.Handled = true;
    }

    private void Tecla(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Escape is consumed only while the modal is open.
        if (DataContext is ViewModels.PerfilesFabricaViewModel vm && vm.ModalAbierto)
        { vm.CerrarCommand.Execute(null); e.Handled = true; }
    }
}
