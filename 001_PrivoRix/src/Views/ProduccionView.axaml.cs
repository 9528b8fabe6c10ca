/*
 * Routes keyboard and pointer input from the production view into its view model. Escape closes
 * whichever overlay is open, and two suggestion lists (movements and programs) are driven by keys
 * and taps. Every handler does nothing unless DataContext is a ProduccionViewModel.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;
using Avalonia.VisualTree;

namespace PrivoRix.Views;

public partial class ProduccionView : UserControl
{
    private void OnEscapeKey(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not ProduccionViewModel vm) return;

        // Only one overlay closes per Escape press, checked in this order. The daily-orders date
        // confirmation takes priority over print, generate-confirm, save-confirm and the program
        // modal, and the key is marked handled only when something closed.
        if (vm.PedidosDia.ConfirmFechaAbierto) { vm.PedidosDia.SeguirEditandoCommand.Execute(null); e.Handled = true; }
        else if (vm.ImprimirAbierto)           { vm.CerrarImprimirCommand.Execute(null);            e.Handled = true; }
        else if (vm.ConfirmGenerarAbierto)     { vm.CancelarGenerarCommand.Execute(null);           e.Handled = true; }
        else if (vm.ConfirmAbierto)            { vm.CancelarGuardarCommand.Execute(null);           e.Handled = true; }
        else if (vm.ModalProgramaAbierto)      { vm.CerrarProgramaCommand.Execute(null);            e.Handled = true; }
    }

    private void OnBuscadorMovKey(object? s, KeyEventArgs e)
    {
        if (DataContext is not ProduccionViewModel vm) return;
        switch (e.Key)
        {
            // Down moves the selection by +1 and Up by -1; setting Handled stops each of these
            // keys from routing any further.
            case Key.Down: vm.MoverSugerencia(1);  e.Handled = true; break;
            case Key.Up:   vm.MoverSugerencia(-1); e.Handled = true; break;
            case Key.Enter: vm.ElegirConEnter();   e.Handled = true; break;
            case Key.Escape: vm.CerrarSugerencias();    e.Handled = true; break;
        }
    }

    private void OnSugerenciaTap(object? s, PointerReleasedEventArgs e)
    {
        if (DataContext is not ProduccionViewModel vm) return;
        if (e.Source is Visual v)
            if ((v.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()?.DataContext) is SugerenciaMov s2)
                vm.ElegirSugerencia(s2);
    }

    private void OnProgKey(object? s, KeyEventArgs e)
    {
        if (DataContext is not ProduccionViewModel vm) return;
        if (e.Key == Key.Enter) { vm.ElegirProgConEnter(); e.Handled = true; }
        // Escape empties the program suggestions directly on the collection rather than through a
        // view-model method.
        if (e.Key == Key.Escape) { vm.ProgSugerencias.Clear(); e.Handled = true; }
    }

    private void OnProgSugerenciaTap(object? s, PointerReleasedEventArgs e)
    {
        if (DataContext is not ProduccionViewModel vm) return;
        if (e.Source is Visual v)
            if ((v.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()?.DataContext) is SugerenciaMov x)
                vm.ElegirProgSugerencia(x);
    }
}
