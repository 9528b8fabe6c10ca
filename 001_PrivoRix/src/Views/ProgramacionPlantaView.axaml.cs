using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Programación de la planta: las órdenes pendientes acomodadas en cada máquina según su
/// capacidad. El Gantt va arriba; abajo quedan la carga de las máquinas, con su rango de
/// 7/14/30 días, y las órdenes que no alcanzan su compromiso.
/// </summary>
public partial class ProgramacionPlantaView : UserControl
{
    public ProgramacionPlantaView()
    {
        InitializeComponent();
        Gantt.AlMover = Mover;
        AddHandler(KeyDownEvent, CerrarConEscape, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Forwards a drag-drop reorder to the view model; does nothing when the DataContext is not
    /// that view model.
    /// </summary>
    private void Mover(long orden, long? antes, long? despues)
    {
        (DataContext as ProgramacionPlantaViewModel)?.Mover(orden, antes, despues);
    }

    /// Escape cierra el panel abierto: primero el de agrupar, si no el de formatos.
    private void CerrarConEscape(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not ProgramacionPlantaViewModel vm)
        {
            return;
        }

        // Only one panel closes per press, so a second Escape is needed to close the other.
        if (vm.AgruparAbierto)
        {
            vm.AgruparAbierto = false;
        }
        else if (vm.FormatosAbierto)
        {
            vm.FormatosAbierto = false;
        }
        else
        {
            // Nothing was open: the key stays unhandled and keeps bubbling to parent controls.
            return;
        }

        e.Handled = true;
    }
}
