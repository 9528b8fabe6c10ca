using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EjecutadoObraView : UserControl
{
    /// <summary>
    /// Uses the grid's SelectedItem rather than the tapped element, so nothing opens unless a
    /// PartidaEjecutadaRow is selected.
    /// </summary>
    private void Tabla_RowDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Abrir el desglose de lugares de la partida dblclickeada.
        if (DataContext is EjecutadoObraViewModel vm
            && TablaPartidas.SelectedItem is PartidaEjecutadaRow fila)
        {
            vm.VerLugares(fila);
        }
    }

    // Escape pulsado en un campo: se pide al ViewModel que cierre lo que haya abierto
    // por encima y, si lo ha cerrado, el evento se da por manejado.
    private void CampoNuevo_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Handled is set only when CerrarLoDeArriba returns true, so an Escape that closes nothing
        // keeps bubbling to parent handlers.
        if (DataContext is EjecutadoObraViewModel vm && vm.CerrarLoDeArriba())
            e.Handled = true;
    }
}
