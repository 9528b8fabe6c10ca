/*
 * Reorders home widgets by dragging and handles Escape. While a drag is active, each pointer move
 * shifts the dragged widget in the view model's list to the slot of the widget under the cursor,
 * or to the end when the cursor is below every widget. It then offsets the dragged container so it
 * follows the cursor. Release or capture loss ends the drag, resets the panel and saves the
 * layout.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System.ComponentModel;
using System.Linq;
using Avalonia.Threading;
using PrivoRix.Views;
using PrivoRix.ViewModels;
using PrivoRix.Controls;
using PrivoRix.Utils;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    // Arrastre de widgets: al soltar se guarda el diseño del usuario.
    private WidgetInicio? _arrastrado, _ultimoDestino;
    /// <summary>
    /// Grab offset, subtracted from the pointer so the widget keeps the point where it was grabbed.
    /// </summary>
    private Avalonia.Vector _agarre;
    private InicioViewModel? _vm;
    private static Avalonia.Controls.Control? Contenedor(Avalonia.Controls.Panel panel, WidgetInicio w) =>
        panel.Children.FirstOrDefault(c => c.DataContext == w);
    private void Rearmar() => Tablero.ItemsPanelRoot?.InvalidateMeasure();
    private void CambioVm(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InicioViewModel.DetalleAbierto))
        {
            if (_vm?.DetalleAbierto == true) Detalle.Animar();
        }
    }
    private void AlMoverPuntero(object? b, PointerEventArgs e)
    {
        if (_arrastrado == null || base.DataContext is not PrivoRix.ViewModels.InicioViewModel vm || Tablero.ItemsPanelRoot is not PrivoRix.Controls.PanelTablero panel) return;
        Point p = e.GetPosition(panel);
        // el widget bajo el cursor cede su posición; si el cursor está bajo todos, pasa al final
        WidgetInicio? bajo = panel.Children.FirstOrDefault(c => c.IsVisible && c.DataContext != _arrastrado && c.Bounds.Contains(p))?.DataContext as WidgetInicio;
        // Only counts when the cursor is below the lowest visible child (0 if none) and the widget
        // is not already last, so repeated moves do not reorder again.
        bool alFinal = bajo == null &&
            (panel.Children.Where(c => c.IsVisible).Select(c => c.Bounds.Bottom).DefaultIfEmpty(0).Max() < p.Y
             && vm.Widgets.LastOrDefault() != _arrastrado);
        // _ultimoDestino stops a reorder on every move over the same widget, and UpdateLayout
        // refreshes Bounds before the offset below is computed.
        if (bajo != null && bajo != _ultimoDestino) { _ultimoDestino = bajo; vm.MoverWidget(_arrastrado!, vm.Widgets.IndexOf(bajo)); panel.UpdateLayout(); }
        else if (alFinal) { _ultimoDestino = null; vm.MoverWidget(_arrastrado, vm.Widgets.Count - 1); panel.UpdateLayout(); }
        else if (bajo == null) _ultimoDestino = null;
        // Example: pointer (150,80), grab (20,10), container at (100,60) gives an offset of
        // (30,10).
        var c = Contenedor(panel, _arrastrado); if (c != null) panel.Arrastrar(c, p - _agarre - c.Bounds.Position);
    }
    private void TerminarArrastre()
    {
        if (_arrastrado == null) return;
        // Clearing _arrastrado first makes a later call return early, for example when a release
        // is followed by capture loss.
        _arrastrado.Arrastrando = false; _arrastrado = null; _ultimoDestino = null;
        (Tablero.ItemsPanelRoot as PrivoRix.Controls.PanelTablero)?.Soltar();
        (base.DataContext as PrivoRix.ViewModels.InicioViewModel)?.GuardarDiseno();
    }
    private void AlSoltarPuntero(object? b, PointerReleasedEventArgs e)
    { if (_arrastrado != null) { e.Pointer.Capture(null); TerminarArrastre(); } }
    private void AlPerderCaptura(object? b, PointerCaptureLostEventArgs v) => TerminarArrastre();
    private void AlPulsarTecla(object? b, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || base.DataContext is not PrivoRix.ViewModels.InicioViewModel vm) return;
        // Escape: el detalle se cierra animado; si no está abierto, se cierra el catálogo.
        if (vm.DetalleAbierto)
        {
            // The close command runs only after the closing animation finishes.
            Detalle.AnimarCierre(() => vm.CerrarDetalleCommand.Execute(null));
            e.Handled = true;
        }
        else if (vm.CatalogoAbierto)
        {
            vm.CerrarCatalogoCommand.Execute(null);
            e.Handled = true;
        }
    }
    private void AlCambiarContexto(object? b, System.EventArgs v)
    {
        // el panel de detalle sigue a DetalleAbierto
        if (_vm != null) _vm.PropertyChanged -= CambioVm;
        _vm = base.DataContext as InicioViewModel;
        if (_vm != null) _vm.PropertyChanged += CambioVm;
    }
}
