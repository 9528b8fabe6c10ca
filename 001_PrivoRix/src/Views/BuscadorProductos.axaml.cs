/*
 * Code-behind for a product search control: while its list is open, arrow, Enter and Escape keys
 * drive the view model, and a property-change handler follows whichever view model is the current
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrivoRix.ViewModels;
using System;

namespace PrivoRix.Views;

public partial class BuscadorProductos : UserControl
{
    /// <summary>
    /// Remembers the view model that Cambio is subscribed to, so the handler can be detached later.
    /// </summary>
    private BuscadorProductosViewModel? _vm;

    private void Teclas(object? a, KeyEventArgs e)
    {
        if (DataContext is not BuscadorProductosViewModel vm || !vm.Abierto) return;
        switch (e.Key)
        {
            case Key.Down: vm.Mover(1); Asomar(vm); break;
            case Key.Up: vm.Mover(-1); Asomar(vm); break;
            case Key.Enter: vm.Confirmar(); break;
            case Key.Escape: vm.CerrarCommand.Execute(null); break;
            // Other keys return here, leaving the event unhandled for other controls.
            default: return;
        }
        e.Handled = true;
    }

    private void Cambiar(object? a, System.EventArgs b)
    {
        // Detaching from the previous view model first leaves only one Cambio subscription when
        // DataContext changes.
        if (_vm != null) _vm.PropertyChanged -= Cambio;
        _vm = DataContext as BuscadorProductosViewModel;
        if (_vm != null) _vm.PropertyChanged += Cambio;
    }

}
