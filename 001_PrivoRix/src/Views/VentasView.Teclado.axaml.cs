/*
 * Handles the sales view's zoom buttons, keyboard shortcuts, search-box keys, suggestion-list
 * dismissal, customer picking and thumbnail paging, and provides helpers that move focus. Most
 * handlers read the DataContext as a VentasViewModel and pass the action to its commands or
 * methods. They set e.Handled only when they act, so unhandled keys keep their normal behaviour.
 * Zoom handlers change _zoom and then call AplicarZoom. Size changes call AjustarAlto or
 * AjustarGrilla.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class VentasView : UserControl
{
    public static bool SupermercadoTrasActualizar = true;

    private void ZoomIn(object? sender, RoutedEventArgs e)
    {
        // Rounding to one decimal before clamping removes floating-point drift, so a sum like
        // 1.2000000000000002 is stored as 1.2 and repeated clicks don't pile up error.
        _zoom = Math.Clamp(Math.Round((_zoom + ZoomPaso) * 10) / 10, ZoomMin, ZoomMax);
        AplicarZoom(true);
    }

    private void ZoomOut(object? sender, RoutedEventArgs e)
    {
        _zoom = Math.Clamp(Math.Round((_zoom - ZoomPaso) * 10) / 10, ZoomMin, ZoomMax);
        AplicarZoom(true);
    }

    private void ZoomReset(object? sender, RoutedEventArgs e)
    {
        _zoom = 1;
        AplicarZoom(true);
    }

    private void DesplazadorCambio(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // This handler receives every property change, so only size changes trigger a height
        // recalculation.
        if (e.Property == Visual.BoundsProperty) AjustarAlto();
    }

    private void TeclasVentas(object? sender, KeyEventArgs e)
    {
        if (DataContext is not VentasViewModel vm) return;

        switch (e.Key)
        {
            // F4 picks its target by layout: the supermarket panel's own search, then the plain
            // search box in list mode, then the quick search in thumbnail mode.
            case Key.F4:
                if (vm.VistaSuper)
                {
                    VistaSuperCaja.EnfocarBuscador();
                    e.Handled = true;
                    return;
                }
                if (!vm.VistaMiniaturas)
                {
                    BuscadorBox.Focus();
                    e.Handled = true;
                    return;
                }
                EnfocarBuscadorRapido();
                e.Handled = true;
                return;

            // F8 and F12 run the thumbnail-mode command when thumbnails are shown, and the
            // list-mode command otherwise.
            case Key.F8:
                if (vm.VistaMiniaturas)
                    vm.VaciarRapidoCommand.Execute(null);
                else
                    vm.VaciarCommand.Execute(null);
                e.Handled = true;
                return;

            case Key.F12:
                if (vm.VistaMiniaturas)
                    vm.AbrirCobrarCommand.Execute(null);
                else
                    vm.FinalizarCommand.Execute(null);
                e.Handled = true;
                return;

            // Enter is checked against the open dialogs in priority order: cash confirmation
            // first, then document generation, then the result or emptied-cart notice.
            case Key.Enter:
                if (vm.VrEfectivoAbierto)
                {
                    vm.ConfirmarEfectivoRapidoCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
                if (vm.VrDocAbierto)
                {
                    vm.GenerarDocRapidoCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
                if (vm.VrResultadoAbierto || vm.VrAvisoVaciadoAbierto)
                {
                    vm.CerrarModalSuperior();
                    EnfocarBuscadorRapido();
                    e.Handled = true;
                }
                // When no listed dialog is open, Enter stays unhandled so the focused control
                // still receives it.
                return;

            // Escape closes the topmost modal first, and closes the suggestion list only when no
            // modal is open.
            case Key.Escape:
                if (vm.HayModalAbierto)
                {
                    vm.CerrarModalSuperior();
                    e.Handled = true;
                    return;
                }
                if (vm.MostrarResultados)
                {
                    vm.CerrarSugerencias();
                    e.Handled = true;
                }
                return;
        }
    }

    private void ClickFueraSugerencias(object? sender, PointerPressedEventArgs e)
    {
        // Does nothing in supermarket layout or when no suggestions are shown.
        if (DataContext is not VentasViewModel vm || !vm.MostrarResultados || vm.VistaSuper) return;

        // Clicks on the search box, the suggestion box or anything inside them leave the list
        // open; any other click closes it.
        if (e.Source is Visual origen &&
            (origen == BuscadorBox || BuscadorBox.IsVisualAncestorOf(origen) ||
             origen == CajaSugerencias || CajaSugerencias.IsVisualAncestorOf(origen)))
            return;

        vm.CerrarSugerencias();
    }

    private void BuscadorTeclas(object? sender, KeyEventArgs e)
    {
        if (DataContext is not VentasViewModel vm) return;

        switch (e.Key)
        {
            // Arrow keys are taken only while suggestions are visible, so they otherwise keep
            // their normal text-box behaviour.
            case Key.Up:
                if (!vm.MostrarResultados) return;
                vm.MoverSugerencia(-1);
                e.Handled = true;
                return;
            case Key.Down:
                if (!vm.MostrarResultados) return;
                vm.MoverSugerencia(1);
                e.Handled = true;
                return;
            // Enter adds from the typed text whether or not suggestions are shown, then returns
            // focus to the search box for the next entry.
            case Key.Enter:
                vm.AgregarPorTexto();
                e.Handled = true;
                BuscadorBox.Focus();
                return;
        }
    }

    private void SugerenciasAbiertas(object? sender, EventArgs e)
    {
        // The suggestion box follows the zoomed search-box width, with a floor of 320; a 200-wide
        // box at zoom 1.5 gives 300, so 320 is used.
        CajaSugerencias.Width = Math.Max(320, BuscadorBox.Bounds.Width * _zoom);
    }

    private void RutTeclas(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not VentasViewModel vm) return;
        // Enter passes true and losing focus passes false, so the view model can tell an explicit
        // lookup from an implicit one.
        vm.BuscarPorRut(true);
        e.Handled = true;
    }

    private void RutSinFoco(object? sender, FocusChangedEventArgs e)
    {
        (DataContext as VentasViewModel)?.BuscarPorRut(false);
    }

    private void ClienteElegido(object? sender, TappedEventArgs e)
    {
        // Runs only when the selected item is a ClienteItem.
        if (DataContext is VentasViewModel vm && ListaClientes.SelectedItem is ClienteItem cliente)
            vm.ElegirClienteCommand.Execute(cliente);
    }

    private void FondoFichaPulsado(object? sender, PointerPressedEventArgs e)
    {
        (DataContext as VentasViewModel)?.CerrarFichaCommand.Execute(null);
    }

    private void PosRapidoCambio(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.BoundsProperty) AjustarGrilla();
    }

    private void MiniaturasDesplazadas(object? sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not VentasViewModel vm || !vm.HayMasMiniaturas) return;
        var scroll = ScrollMiniaturas;
        // Loads more once the viewport is within 300 of the end: offset 1500 plus height 600 gives
        // 2100, which meets an extent of 2400 minus 300.
        if (scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 300)
            vm.CargarMasMiniaturas();
    }

    private void BuscadorRapidoTeclas(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not VentasViewModel vm) return;
        vm.AgregarPorTexto();
        e.Handled = true;
        EnfocarBuscadorRapido();
    }

    private void CerrarAvisoRapidoClick(object? sender, RoutedEventArgs e)
    {
        EnfocarBuscadorRapido();
    }

    private void CerrarResultadoClick(object? sender, RoutedEventArgs e)
    {
        // Clearing Estado dismisses the result message shown from that status text.
        if (_vm != null) _vm.Estado = "";
    }

    private void FondoCobrarPulsado(object? sender, PointerPressedEventArgs e)
    {
        _vm?.CerrarCobrarCommand.Execute(null);
    }

    private void FocoBuscador()
    {
        BuscadorBox.Focus();
    }

    private void FocoBuscadorRapido()
    {
        BuscadorRapido.Focus();
        // Selecting the existing text lets the next scan or keystroke replace it instead of
        // appending.
        BuscadorRapido.SelectAll();
    }

    private void FocoBuscadorNormal()
    {
        BuscadorBox.Focus();
    }

    private void FocoRecibido()
    {
        RecibidoBox.Focus();
    }

    private void FocoAbonoEfectivo()
    {
        AbonoEfectivoBox.Focus();
    }

    private void FocoReferenciaDoc()
    {
        ReferenciaDocBox.Focus();
    }

    private void FocoBuscarCliente()
    {
        BuscarClienteBox.Focus();
    }

    private void FocoPagaCon()
    {
        PagaConBox.Focus();
    }
}
