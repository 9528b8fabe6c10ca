using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    /// <summary>
    /// Manejadores de RecetasView.axaml.cs (esa pieza repite el constructor de RecetasView.Constructor.axaml.cs).
    /// </summary>
    public partial class RecetasView : UserControl
    {
        // Navegación por teclado en sugerencias del insumo
        private void BuscadorInsumo_KeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is not RecetasViewModel vm) return;

            switch (e.Key)
            {
                case Key.Down:
                    vm.MoverSugerencia(+1); e.Handled = true; break;
                case Key.Up:
                    vm.MoverSugerencia(-1); e.Handled = true; break;
                case Key.Enter:
                    vm.ElegirConEnter(); e.Handled = true; break;
                case Key.Escape:
                    vm.CerrarSugerencias(); e.Handled = true; break;
            }
        }

        // Clic en una sugerencia de insumo
        private void ListaSugerencias_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
        {
            if (DataContext is not RecetasViewModel vm) return;
            // The event source may be text or a border inside the item, so walk up to the
            // enclosing ListBoxItem to get the suggestion it shows.
            if (e.Source is Avalonia.Visual v &&
                v.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault() is { } item &&
                item.DataContext is SugerenciaMov m)
            {
                vm.ElegirInsumo(m);
            }
        }

        // Enter = seleccionar la primera sugerencia del elaborado
        private void BuscadorInsumo_KeyDown2(object? sender, KeyEventArgs e)
        {
            if (DataContext is not RecetasViewModel vm) return;
            // With no suggestions, Enter is left unhandled and goes on to the text box.
            if (e.Key == Key.Enter && vm.SugerenciasElaborado.Count > 0)
            {
                // Enter con sugerencias abiertas → elegir la primera
                vm.ElegirElaborado(vm.SugerenciasElaborado[0]);
                e.Handled = true;
            }
            if (e.Key == Key.Escape)
            {
                // Escape oculta las sugerencias
                vm.SugerenciasElaborado.Clear();
                e.Handled = true;
            }
        }

        // Clic en sugerencia del elaborado
        private void ListaSugerenciasElaborado_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
        {
            if (DataContext is not RecetasViewModel vm) return;
            if (e.Source is Avalonia.Visual v &&
                v.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault() is { } item &&
                item.DataContext is SugerenciaMov m)
            {
                vm.ElegirElaborado(m);
            }
        }

        // Doble clic en fila del DataGrid → editar sin click en Editar
        private void TablaRecetas_Tapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            if (DataContext is not RecetasViewModel vm) return;
            // A tap on any cell or child of a row resolves to that row; taps on headers or empty
            // space find no row and do nothing.
            if (e.Source is Avalonia.Visual v &&
                v.GetSelfAndVisualAncestors().OfType<DataGridRow>().FirstOrDefault() is { } row &&
                row.DataContext is RecetaRow rr)
            {
                vm.Editar(rr);
            }
        }
    }
}
