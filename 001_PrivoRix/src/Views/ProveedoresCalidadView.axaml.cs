/*
 * Code-behind that wires keyboard and click handling for the supplier quality view, sending
 * deletes and modal closing to its view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProveedoresCalidadView : UserControl
{
    public ProveedoresCalidadView()
    {
        InitializeComponent();
        // Bubble routing lets Escape pressed in any child control reach this handler.
        AddHandler(KeyDownEvent, ManejarEscape, Avalonia.Interactivity.RoutingStrategies.Bubble);
        // La ✕ de cada inspección lleva la fila en Tag.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // One handler serves every delete button; clicks from buttons without a row Tag pass
            // through unhandled.
            if (e.Source is Button { Tag: RecepcionRow r } && DataContext is ProveedoresCalidadViewModel vm)
            { vm.Eliminar(r); e.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    // Escape mientras el formulario de inspección está abierto lo cierra.
    private void ManejarEscape(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not ProveedoresCalidadViewModel vm ||
            !vm.ModalAbierto) return;
        // Setting Handled stops ancestors from also acting on this Escape.
        vm.ModalAbierto = false;
        e.Handled = true;
    }
}
