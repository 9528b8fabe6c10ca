using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

// Code-behind de la vista de Bandeja de Conciliaciones de Compras.
// Gestiona el teclado de la tabla y el cierre de la lista flotante
// de sugerencias.
public partial class ConciliacionComprasView : UserControl
{
    private TextBox? _cajaActiva;

    private void AlPreview(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not ConciliacionComprasViewModel vm) return;
        // Only the topmost dialog closes per press, checked in this order; with none open the key
        // is left unhandled for other handlers.
        if (vm.ConfirmAbierto)          { vm.CancelarConfirmacionCommand.Execute(null); e.Handled = true; }
        else if (vm.ModalNoInvAbierto)  { vm.CerrarNoInvCommand.Execute(null); e.Handled = true; }
        else if (vm.ModalProveedoresAbierto) { vm.CerrarProveedoresCommand.Execute(null); e.Handled = true; }
    }

    private void AlPulsarPre(object? s, KeyEventArgs e)
    {
        if (DataContext is not ConciliacionComprasViewModel vm) return;
        if (e.Source is not Visual v) return;
        // The key source can be a part inside the TextBox template, so the search climbs from it
        // to the TextBox itself.
        var caja = v.GetSelfAndVisualAncestors().OfType<TextBox>().FirstOrDefault();
        if (caja?.DataContext is not FilaConciliacion fila) return;
        if (caja.Classes.Contains("ta-input"))
        {
            switch (e.Key)
            {
                case Key.Down:
                case Key.Up:
                    // Si la lista esta cerrada y hay texto buscado,
                    // se vuelve a abrir antes de mover la seleccion.
                    if (!vm.SugerenciasVisibles && fila.BuscarTexto.Trim().Length > 0)
                        vm.EnfocarBuscador(fila);
                    vm.MoverSugerencia(e.Key == Key.Down ? 1 : -1);
                    MostrarSugerenciaResaltada();
                    e.Handled = true;
                    break;
                case Key.Enter:
                    // Eligiendo con Enter comun dentro del TextBox.
                    if (vm.SugerenciasVisibles) vm.ElegirConEnter();
                    // Enter is consumed even with the list closed, so it never bubbles on to the
                    // grid.
                    e.Handled = true;
                    break;
                case Key.Escape:
                    vm.CerrarSugerencias();
                    e.Handled = true;
                    break;
            }
        }
        else if (caja.Classes.Contains("ci-edit") && e.Key == Key.Enter)
        {
            // The Tag "cant" marks the quantity box; Equals also copes with a null Tag.
            fila.Aplicar(Equals(caja.Tag, "cant"), true);
            e.Handled = true;
        }
    }

    private void AlRueda(object? s, PointerWheelEventArgs e)
    {
        // Cerramos la lista sin consumir la rueda: el DataGrid
        // sigue haciendo scroll con la rueda encima sin quedarse
        // la lista flotante obstruyendo.
        if (DataContext is ConciliacionComprasViewModel vm && vm.SugerenciasVisibles)
            vm.CerrarSugerencias();
    }

    private void AlOrdenarColumnas(object? s, DataGridColumnEventArgs e)
    {
        // Al clicar en una cabecera se reordena la tabla y la fila
        // abierta cambia de sitio; la lista flotante se quedaria
        // fijada a sus coordenadas antiguas, asi que se cierra.
        if (DataContext is ConciliacionComprasViewModel vm)
            vm.CerrarSugerencias();
    }

    // Desplaza la lista para que la sugerencia resaltada quede
    // dentro del visor.
    private void MostrarSugerenciaResaltada()
    {
        // A negative index means no suggestion is highlighted.
        if (DataContext is not ConciliacionComprasViewModel vm || vm.IndiceSugerencia < 0) return;
        var items = this.FindControl<ItemsControl>("ItemsSugerencias");
        // El item se mide tras el layout (alturas reales de fila).
        Dispatcher.UIThread.Post(() =>
        {
            // The index is read when the posted callback runs, after layout; a container not yet
            // realized comes back null and the scroll is skipped.
            var contenedor = items!.ContainerFromIndex(vm.IndiceSugerencia);
            if (contenedor is null) return;
            contenedor.BringIntoView();
        }, DispatcherPriority.Background);
    }
}
