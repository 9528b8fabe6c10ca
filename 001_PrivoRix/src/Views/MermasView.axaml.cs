/*
 * Code-behind handlers that pass user input on to the MermasViewModel held in the view's
 * DataContext. Keys on the search box move through, choose or close the suggestion list. A pointer
 * release on that list picks the item under the pointer, and a row's ✕ button asks to annul that
 * row. Escape on the window closes whichever panel is open. Each handler does nothing when the
 * DataContext is not a MermasViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class MermasView : UserControl
    {
        // Anular una línea del historial (clic en la ✕ de la fila)
        private void Anular_Click(object? sender, RoutedEventArgs e)
        {
            // The row to annul is whatever MermaRow the clicked control's DataContext holds, so
            // the button must sit inside a row bound to a MermaRow.
            if (sender is Control c && c.DataContext is MermaRow fila)
            {
                if (DataContext is MermasViewModel vm)
                    vm.PedirAnularCommand.Execute(fila);
            }
        }

        // ---- Scanner + buscador ----
        private void BuscadorMerma_KeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is not MermasViewModel vm) return;
            switch (e.Key)
            {
                case Key.Enter:
                    // Con lectura de pistola (muy rápida): se resuelve contra el
                    // caché al instante y se añade.
                    vm.ElegirConEnter();
                    e.Handled = true;
                    break;
                case Key.Down:
                    // The argument is a step: +1 for Down, -1 for Up.
                    vm.MoverSugerencia(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    vm.MoverSugerencia(-1);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // Escape is marked handled only when suggestions were open. With an empty
                    // list, the key is left unhandled for other handlers.
                    if (vm.Sugerencias.Count > 0)
                    {
                        vm.CerrarSugerencias();
                        e.Handled = true;
                    }
                    break;
            }
        }

        // Elegir una sugerencia con clic (pointer events, fiable con medios)
        private void ListaSugerenciasMerma_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (DataContext is not MermasViewModel vm) return;
            if (e.Source is not Avalonia.Visual v) return;
            // The release can land on a child visual inside the item, such as text. Walking up
            // from the source to the nearest ListBoxItem finds the clicked suggestion.
            var item = v.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault();
            if (item?.DataContext is SugerenciaMov m)
                vm.ElegirSugerencia(m);
        }

        // Escape en ventanas/paneles (anular / nueva)
        private void OnVentana_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || DataContext is not MermasViewModel vm) return;
            // The annul panel is checked first, so if both panels are open, one Escape closes only
            // that one.
            if (vm.AnularAbierta) vm.CerrarAnularCommand.Execute(null);
            else if (vm.NuevaAbierta) vm.CerrarNuevaCommand.Execute(null);
            else return;
            // Reached only when a panel was closed. Otherwise the early return leaves Escape
            // unhandled.
            e.Handled = true;
        }
    }
}
