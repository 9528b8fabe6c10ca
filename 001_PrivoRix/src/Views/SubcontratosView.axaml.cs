/*
 * Connects the subcontract view to the SubcontratosViewModel in its DataContext by catching clicks
 * and Enter keys that bubble up from child controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace PrivoRix.Views;

public partial class SubcontratosView : UserControl
{
    public SubcontratosView()
    {
        InitializeComponent();
        // Registered on the whole control, so Enter from any child field reaches FieldKey.
        AddHandler(KeyDownEvent, FieldKey, RoutingStrategies.Bubble);
        AddHandler(Button.ClickEvent, AlHacerClic, RoutingStrategies.Bubble);
    }

    // Los botones de cada envío llevan la fila en Tag: «Llegó» abre su recepción, «Quitar» lo borra.
    private void AlHacerClic(object? s, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.SubcontratosViewModel vm || e.Source is not Button { Tag: ViewModels.SubcontratoRow r } b) return;
        // The CommandParameter text picks the action, and the row comes from Tag.
        if (b.CommandParameter is "recibir") vm.Recibir(r);
        else if (b.CommandParameter is "quitar") vm.Quitar(r);
        else return;
        // Set only after an action ran, so clicks on other buttons keep bubbling.
        e.Handled = true;
    }

    /// <summary>
    /// Enter first closes an open Envio panel, otherwise the chooser; with neither open, it stays
    /// unhandled.
    /// </summary>
    private void FieldKey(object? s,KeyEventArgs e){if(e.Key!=Key.Enter) return;if(DataContext is not ViewModels.SubcontratosViewModel vm)return;if(vm.Envio.Abierto){vm.Envio.Cerrar();e.Handled=true;return;}if(vm.ElegirAbierto){vm.ElegirAbierto=false;e.Handled=true;}}
}
