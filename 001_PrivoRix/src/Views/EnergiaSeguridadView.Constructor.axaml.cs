/*
 * Routes clicks, grid double-taps and the Escape key in this view to the view model. One bubbling
 * Click handler on the root picks the action from the button's Tag type and class. Double-tapping
 * either grid opens its selected row. Each handler does nothing unless DataContext is an
 * EnergiaSeguridadViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class EnergiaSeguridadView : UserControl
{
    public EnergiaSeguridadView()
    {
        InitializeComponent();
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            if (DataContext is not EnergiaSeguridadViewModel vm) return;
            // A click can start on a child visual inside a button's template, so this walks up to
            // the nearest Button.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // A button is acted on only when both its Tag type and its class match.
            if (btn?.Tag is MedidorRow mr && btn.Classes.Contains("es-med"))
            { vm.AbrirMedidor(mr); e.Handled = true; return; }
            if (btn?.Tag is IncidenteRow ir && btn.Classes.Contains("es-inc"))
            { vm.AbrirIncidente(ir); e.Handled = true; return; }
            if (btn?.Tag is LecturaRow lr && btn.Classes.Contains("es-quitar-l"))
            { vm.QuitarLectura(lr); e.Handled = true; }
        }, RoutingStrategies.Bubble, handledEventsToo: false);
        var ti = this.FindControl<DataGrid>("TablaIncidentes");
        // If no control has this name, the grid gets no double-tap handler.
        if (ti is not null) ti.DoubleTapped += (_, _) =>
        { if (ti.SelectedItem is IncidenteRow r && DataContext is EnergiaSeguridadViewModel vm) vm.AbrirIncidente(r); };
        var tm = this.FindControl<DataGrid>("TablaMedidores");
        if (tm is not null) tm.DoubleTapped += (_, _) =>
        { if (tm.SelectedItem is MedidorRow r && DataContext is EnergiaSeguridadViewModel vm) vm.AbrirMedidor(r); };
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not EnergiaSeguridadViewModel vm) return;
            // Each press closes one panel, the meter panel before the incident panel. With neither
            // open, Escape stays unhandled and keeps bubbling.
            if (vm.MedAbierto) vm.MedAbierto = false;
            else if (vm.IncAbierto) vm.IncAbierto = false;
            else return;
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
