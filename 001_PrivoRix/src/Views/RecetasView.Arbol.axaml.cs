/*
 * Wires the recipe tree's pointer and selection events to async calls on the RecetasViewModel in
 * the DataContext, and these calls are started without being awaited. A selection change stamps
 * the time and the current view model. PuedeCompletar reads those stamps, and it must pass before
 * the press and release handlers act. A double tap on a material row calls IrAL1.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class RecetasView : UserControl
{
    public RecetasView()
    {
        LoadPopulate();
        var treeA = this.FindControl<Avalonia.Controls.TreeView>("TreeArbol");
        // With Tunnel routing this handler runs before the tree's own handling of the press, and
        // if no control named TreeArbol exists, no handler is attached.
        if (treeA is not null)
            treeA.AddHandler(InputElement.PointerPressedEvent,
                (_, __) =>
                {
                    if (!PuedeCompletar) return;
                    _ = _vm!.CompletarMaterialLocalAsync();
                },
                Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private RecetasViewModel? _vm => DataContext as RecetasViewModel;

    private bool PuedeCompletar
    {
        get
        {
            var dc = DataContext;
            if (dc is null) return false;
            if (ReferenceEquals(dc, _utlUltimoVmSelec)
                && _vm?.RecetaSeleccionada is not null
                && (DateTime.UtcNow - _vlUltimoTickSelec).TotalMilliseconds < 800
                && _vm.ArbolCompleto is null
                && _vm.ArbolDetalle is null
                && !_vm.MaterialArbol.Any())
            {
                return true;
            }
            // True whenever the DataContext is a RecetasViewModel with a selected recipe.
            return dc is RecetasViewModel vm && vm.RecetaSeleccionada is not null;
        }
    }

    private void OnTreePointerReleased(object? sender,
        global::Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (!PuedeCompletar) return;

        if (_vm is null) return;

        if (_vm.RecetaSeleccionada is not null)
            _ = _vm.LeerAsync(_vm.ComprasReceta);
    }

    private DateTime _vlUltimoTickSelec = DateTime.UtcNow;
    private object? _utlUltimoVmSelec;

    private void OnSelectionChanged(object? sender,
        global::Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // These are stamped before the null check, so even a selection change with no view model
        // updates the tick and view model that PuedeCompletar reads.
        _vlUltimoTickSelec = DateTime.UtcNow;
        _utlUltimoVmSelec = _vm;
        if (_vm is null) return;

        // A selection that is neither a material row nor a production row, including no selection
        // (null), reconnects instead of reading.
        if (sender is Avalonia.Controls.TreeView tv
            && tv.SelectedItem is not PrivoRix.ViewModels.MaterialArbolRow
                               and not PrivoRix.ViewModels.ProduccionRow)
        {
            _ = _vm.ReconectarAsync();
            return;
        }

        _ = _vm.LeerAsync(_vm.ComprasReceta);
    }

    private void OnTreeDoubleTapped(object? sender,
        global::Avalonia.Input.TappedEventArgs e)
    {
        if (_vm is null) return;
        // Only material rows react to a double tap, and other rows are ignored.
        if (sender is Avalonia.Controls.TreeView tv && tv.SelectedItem is MaterialArbolRow fila)
            _vm.IrAL1(fila);
    }
}
