using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Código-detrás del editor de Mantenimiento. Los botones y casillas de las tablas llevan
/// en su Tag la fila sobre la que actúan y su clase indica la acción. Las acciones se
/// enrutan desde aquí al ViewModel.
/// </summary>
public partial class MantenimientoView : UserControl
{
    public MantenimientoView()
    {
        InitializeComponent();

        // Acciones de las tablas (burbuja: llega desde los botones y casillas de las filas).
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual src || DataContext is not MantenimientoViewModel vm) return;

            // CheckBox derives from Button, so its clicks arrive here too and would also match the
            // Button lookup below; it has to be tested first. Click is raised after the toggle, so
            // IsChecked already holds the new state.
            var check = src.GetSelfAndVisualAncestors().OfType<CheckBox>().FirstOrDefault();
            if (check?.Tag is ChequeoOtRow row && check.Classes.Contains("ma-chequeo"))
            {
                vm.MarcarChequeo(row, check.IsChecked == true);
                e.Handled = true;
                return;
            }

            // The nearest enclosing Button, so clicks on the button's inner content still resolve
            // to it.
            var btn = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch (btn?.Tag)
            {
                case PlanMantRow plan:
                    // A plan button with none of these classes leaves the event unhandled so it
                    // keeps bubbling.
                    if (btn.Classes.Contains("ma-hecho")) vm.RegistrarHecho(plan);
                    else if (btn.Classes.Contains("ma-ot")) vm.OtDesdePlan(plan);
                    else if (btn.Classes.Contains("ma-plan")) vm.EditarPlan(plan);
                    else return;
                    break;

                case OtRow ot when btn.Classes.Contains("ma-abrir-ot"):
                    vm.AbrirOt(ot);
                    break;

                case RegistroMantRow reg when btn.Classes.Contains("ma-quitar"):
                    vm.QuitarRegistro(reg);
                    break;

                // Both spare-part lists use the same row type; only the class says which list to
                // remove from.
                case RepuestoLineaRow rep when btn.Classes.Contains("ma-rep-plan"):
                    vm.QuitarRepuestoPlan(rep);
                    break;

                case RepuestoLineaRow rep when btn.Classes.Contains("ma-rep-reg"):
                    vm.QuitarRepuestoRegistro(rep);
                    break;

                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Doble clic sobre un plan → editarlo.
        if (TablaPlanes is { } tabla)
            tabla.DoubleTapped += (_, _) =>
            {
                // Acts on the current selection, so a double-tap on a header or empty area reopens
                // the selected plan.
                if (tabla.SelectedItem is PlanMantRow plan &&
                    DataContext is MantenimientoViewModel vm)
                    vm.EditarPlan(plan);
            };

        // Escape sobre el panel abierto (ficha de OT, mantenimiento o registro de parte):
        // lo cierra.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not MantenimientoViewModel vm) return;
            // Only one panel closes per Escape, checked in this order.
            if (vm.OtAbierta)       vm.CerrarOtFichaCommand.Execute(null);
            else if (vm.PlanAbierto) vm.CerrarPlanCommand.Execute(null);
            else if (vm.RegAbierto)  vm.CerrarRegistroCommand.Execute(null);
            else return;
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
