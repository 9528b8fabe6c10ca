/*
 * Passes edits made in plan-cell TextBoxes to the view model: when an event comes from a TextBox
 * bound to a PlanCelda and styled "pm-celda", that cell goes to MrpIIViewModel.GuardarCelda.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class MrpIIView : UserControl
    {
        private void OnPlanCeldaTextBoxSaveOnce(object? sender, RoutedEventArgs e)
        {
            // Uses e.Source rather than sender, so a handler attached to a container still finds
            // the TextBox the event started from.
            if (e.Source is not TextBox tb || tb.DataContext is not PlanCelda cel)
                return;

            // Only TextBoxes with this class count as cell editors.
            if (!tb.Classes.Contains("pm-celda"))
                return;

            if (DataContext is MrpIIViewModel vm)
                vm.GuardarCelda(cel);
        }

        private void OnPlanCeldaKeyDownTab(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            if (e.Source is not TextBox tb || tb.DataContext is not PlanCelda cel)
                return;
            if (!tb.Classes.Contains("pm-celda"))
                return;
            if (DataContext is not MrpIIViewModel vm)
                return;

            // Guardar la celda actual
            vm.GuardarCelda(cel);

            // Marking Enter handled stops later handlers from acting on it.
            e.Handled = true;
        }
    }
}
