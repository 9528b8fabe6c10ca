/*
 * Closes the first open panel of the quality view model when Escape is pressed on the table.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CalidadView : UserControl
    {
        private void TablaKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            var vm = DataContext as CalidadViewModel;
            if (vm == null) return;
            // Only the first open panel in this order is closed, so each Escape press closes one.
            if (vm.PuntoAbierto) vm.CerrarPuntoCommand.Execute(null);
            else if (vm.NcAbierta) vm.CerrarNcCommand.Execute(null);
            else if (vm.AmfeAbierto) vm.AmfeAbierto = false;
            else if (vm.InstAbierto) vm.InstAbierto = false;
            else if (vm.SenalAbierta) vm.SenalAbierta = false;
            else return;
            // Handled is set only when a panel closed; otherwise Escape goes on bubbling.
            e.Handled = true;
        }
    }
}
