/*
 * Forwards pointer and keyboard input from the cylinder view to the CilindrosViewModel in
 * DataContext, and does nothing when DataContext is another type. A KPI tile click passes the
 * tile's Tag to the view model. Enter starts a read or a trace search. Escape closes one open
 * dialog per press.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class CilindrosView : UserControl
{
    private void Kpi_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is Avalonia.Visual v && DataContext is CilindrosViewModel vm)
        {
            // Starts from the clicked element itself and climbs upward, so a click on text or an
            // icon inside a tile still finds the tile.
            var borde = v.GetSelfAndVisualAncestors().OfType<Border>().FirstOrDefault(x => x.Classes.Contains("cil-kpi"));
            var tipo = borde?.Tag as string; if (tipo == null) return;
            vm.VerKpi(tipo);
            e.Handled = true;
        }
    }


    /// <summary>Lectura global con Enter.</summary>
    private void Raiz_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not CilindrosViewModel vm) return;
        vm.LeerCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>Traza en catálogo: Enter en la caja de traza.</summary>
    private void CajaTraza_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not CilindrosViewModel vm) return;
        vm.BuscarTrazaCommand.Execute(null);
        e.Handled = true; // no disparar la lectura global
    }

    /// <summary>Escape cierra el diálogo que esté abierto.</summary>
    private void Panel_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not CilindrosViewModel vm) return;
        // Only the first open flag in this order is cleared. With the transfer confirmation and
        // the print dialog both open, one Escape closes the confirmation and a second closes
        // printing.
        if (vm.ConfirmarTraspasoAbierto)
            vm.ConfirmarTraspasoAbierto = false;
        else if (vm.ImprimirAbierto)
            vm.ImprimirAbierto = false;
        else if (vm.YaExisteAbierto)
            vm.YaExisteAbierto = false;
        else if (vm.ClienteAbierto)
            vm.ClienteAbierto = false;
        else if (vm.NuevosAbierto)
            vm.NuevosAbierto = false;
        else if (vm.FichaAbierta)
            vm.FichaAbierta = false;
        else return;
        // Escape is marked handled only after a dialog closed, so other handlers can still react
        // to it.
        e.Handled = true;
    }
}
