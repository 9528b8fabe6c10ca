using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProductosDuplicadosView : UserControl
{
    public ProductosDuplicadosView() => InitializeComponent();

    // Sí si el clic cayó sobre un marcador (casilla) que se maneja solo.
    private static bool SobreMarcador(PointerPressedEventArgs e) =>
        e.Source is Visual v && v.FindAncestorOfType<ToggleButton>(includeSelf: true) is not null;

    private void Dialogo_KeyDown(object? sender, KeyEventArgs e)
    {
        // Escape acts only while the dialog is open. A confirmation answers No. A notice has only
        // the Si button, so Escape accepts it.
        if (e.Key == Key.Escape &&
            DataContext is ProductosDuplicadosViewModel vm && vm.Dialogo.Abierto)
        {
            // Preguntar → No ; Error → Aceptar
            if (vm.Dialogo.EsConfirmacion) vm.Dialogo.NoCommand.Execute(null);
            else                           vm.Dialogo.SiCommand.Execute(null);
            // Marked as handled so Escape is not also processed by other handlers further up.
            e.Handled = true;
        }
    }

    private void CampoBusqMantener_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter runs the same search as the magnifier button next to this box.
        if (e.Key == Key.Enter && DataContext is ProductosDuplicadosViewModel vm)
        {
            vm.BuscarEnMantenerCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void CampoBusqEliminar_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is ProductosDuplicadosViewModel vm)
        {
            vm.BuscarEnEliminarCommand.Execute(null);
            e.Handled = true;
        }
    }

    // Clic en una fila → esa fila pasa a ser el producto a mantener.
    // El clic sobre el marcador no se trata aquí.
    private void TablaMantener_CellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        // Ignored unless both the view model and a DuplicadoRow are bound, since there is no row
        // to act on otherwise.
        if (DataContext is not ProductosDuplicadosViewModel vm || e.Row.DataContext is not DuplicadoRow fila) return;
        if (SobreMarcador(e.PointerPressedEventArgs)) return;
        vm.ClicMantener(fila);
    }

    // Clic en una fila de la tabla a eliminar → se pasa al modelo para alternar su marca.
    private void TablaEliminar_CellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        // The same guards apply here as in the keep table.
        if (DataContext is not ProductosDuplicadosViewModel vm || e.Row.DataContext is not DuplicadoRow fila) return;
        if (SobreMarcador(e.PointerPressedEventArgs)) return;
        vm.ClicEliminar(fila);
    }
}
