/*
 * Closes one open panel of the view model when Escape is pressed, trying the OT form first, then
 * the plan, then the register.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Windows.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MantenimientoView : UserControl
{
    private void OnKeyDown(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not MantenimientoViewModel vm) return;

        if (vm.OtAbierta) vm.CerrarOtFichaCommand.Execute(null);
        else if (vm.PlanAbierto) vm.CerrarPlanCommand.Execute(null);
        else if (vm.RegAbierto) vm.CerrarRegistroCommand.Execute(null);
        else return;
        // Marked handled only when a panel was closed, so otherwise Escape stays unhandled for
        // other handlers.
        e.Handled = true;
    }
}
