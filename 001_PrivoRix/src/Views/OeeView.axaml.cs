/*
 * Code-behind that sends Escape presses and stop-row button clicks inside the view to the
 * OeeViewModel in DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class OeeView : UserControl
{
    public OeeView()
    {
        InitializeComponent();
        AddHandler(KeyDownEvent, Tecla, Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Los botones de cada parada llevan la fila en Tag.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // Clicks from buttons without a ParadaRow Tag, or with no view model set, pass through
            // untouched.
            if (DataContext is not OeeViewModel vm || e.Source is not Button { Tag: ParadaRow p } b) return;
            if (b.CommandParameter is "volvio") vm.CerrarParada(p);
            else if (b.CommandParameter is "quitar") vm.QuitarParada(p);
            else return;
            // Only the two known parameters mark the click handled, so other buttons keep
            // bubbling.
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    // Esc cierra el modal de registrar una parada.
    private void Tecla(object? sender, KeyEventArgs e)
    {
        // With the modal closed, Escape stays unhandled.
        if (e.Key == Key.Escape && DataContext is OeeViewModel vm && vm.ModalAbierto)
        {
            vm.CerrarCommand.Execute(null);
            e.Handled = true;
        }
    }
}
