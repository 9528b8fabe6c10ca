/*
 * Hooks double-tap on three named data grids so that double-clicking a row passes the selected row
 * to the matching view-model method (edit SMED step, open 5S area, open history entry).
 */
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class MejoraContinuaView : UserControl
    {
        public MejoraContinuaView()
        {
            // Must run before the FindControl calls, which look up controls created by the markup.
            InitializeComponent();

            // SMED: doble-click para editar
            var dgSmed = this.FindControl<DataGrid>("dgSmed");
            // A grid missing from the markup gets no handler instead of failing.
            if (dgSmed != null)
                dgSmed.DoubleTapped += (_, _) =>
                {
                    // DataContext is read when the tap happens, so a view model assigned after
                    // construction still works; nothing happens when no row or a different row
                    // type is selected.
                    if (dgSmed.SelectedItem is SmedPasoRow row
                        && DataContext is MejoraContinuaViewModel vm)
                        vm.EditarPaso(row);
                };

            // 5S: doble-click para abrir carpeta
            var dg5s = this.FindControl<DataGrid>("dg5s");
            if (dg5s != null)
                dg5s.DoubleTapped += (_, _) =>
                {
                    if (dg5s.SelectedItem is Area5sRow row
                        && DataContext is MejoraContinuaViewModel vm)
                        vm.AbrirArea(row);
                };

            // Historial 5S: doble-click para abrir archivo
            var dgHist = this.FindControl<DataGrid>("dgHistorial");
            if (dgHist != null)
                dgHist.DoubleTapped += (_, _) =>
                {
                    // Same pattern as above, applied to the history grid.
                    if (dgHist.SelectedItem is Historial5sRow row
                        && DataContext is MejoraContinuaViewModel vm)
                        vm.AbrirDelHistorial(row);
                };
        }
    }
}
