using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Pantalla de Reclamos (análisis 8D). Vista de listado + ficha del 8D.</summary>
public partial class ReclamosView : UserControl
{
    public ReclamosView()
    {
        InitializeComponent();

        // Clics del listado y de la ficha del 8D, resueltos en burbuja sobre la propia vista: los CheckBox
        // “Hecha” (rc-hecha) marcan la acción; los botones abren la ficha (rc-abrir) o quitan una acción (rc-quitar).
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual src || DataContext is not ReclamosViewModel vm) return;
            // The Source may be an inner visual of the control, so the search walks up the
            // ancestors. CheckBox derives from Button, so it must be matched here before the
            // generic Button search below.
            var chk = src.GetSelfAndVisualAncestors().OfType<CheckBox>().FirstOrDefault();
            // Click is raised after the toggle, so IsChecked already holds the new state.
            if (chk is { Tag: Accion8dRow accCb } && chk.Classes.Contains("rc-hecha"))
            { vm.MarcarAccion(accCb, chk.IsChecked == true); e.Handled = true; return; }
            var btn = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch (btn?.Tag)
            {
                case ReclamoRow r when btn.Classes.Contains("rc-abrir"): vm.Abrir(r); break;
                case Accion8dRow a when btn.Classes.Contains("rc-quitar"): vm.QuitarAccion(a); break;
                // Clicks on other controls are left unhandled so they keep bubbling.
                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Doble clic sobre la fila del listado abre su ficha.
        var grid = this.FindControl<DataGrid>("TablaReclamos");
        if (grid is not null)
            grid.DoubleTapped += (_, _) =>
            {
                if (grid.SelectedItem is ReclamoRow r && DataContext is ReclamosViewModel vm) vm.Abrir(r);
            };

        // Atajo: Esc cierra la ficha del 8D si está abierta; sin ficha abierta Esc no hace nada.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Escape is left unhandled when no sheet is open, so other handlers still see it.
            if (e.Key != Key.Escape || DataContext is not ReclamosViewModel { FichaAbierta: true } vm) return;
            vm.CerrarFichaCommand.Execute(null);
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
