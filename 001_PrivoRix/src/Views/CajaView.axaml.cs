/*
 * Moves the summary and movements blocks between the main stack and the closing-detail modal as
 * the view model requires, highlights the history range pills, and lets Escape close the topmost
 * open panel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CajaView : UserControl
{
    // Recuerda dónde estaban los bloques dos y tres antes de
    // llevárselos al modal, para poder volverlos ahí mismo.
    private int _indiceBloques;

    private static System.Action<object>? _accion;

    private void UbicarBloquesCierre(CajaViewModel vm)
    {
        bool enCierre = vm.DetalleCierreAbierto;
        // Whether the summary block sits in the modal host stands for where both blocks are, so
        // nothing moves when placement already matches.
        if (enCierre == HostCierreModal.Children.Contains(BloqueResumen)) return;
        if (enCierre)
        {
            // The index is read before removal so both blocks return to the same spot in order.
            _indiceBloques = PilaCaja.Children.IndexOf(BloqueResumen);
            PilaCaja.Children.Remove(BloqueResumen);
            PilaCaja.Children.Remove(BloqueMovimientos);
            HostCierreModal.Children.Add(BloqueResumen);
            HostCierreModal.Children.Add(BloqueMovimientos);
        }
        else
        {
            HostCierreModal.Children.Clear();
            // Clamping guards a shrunken stack: a saved index 5 with 3 children inserts at 3, the
            // end.
            int i = System.Math.Clamp(_indiceBloques, 0, PilaCaja.Children.Count);
            PilaCaja.Children.Insert(i, BloqueResumen);
            PilaCaja.Children.Insert(i + 1, BloqueMovimientos);
        }
    }

    private void RefrescarPildoras(CajaViewModel vm)
    {
        // Each pill is marked only when the range matches its value, so any other value marks
        // none.
        Marcar("BtnHistHoy", vm.HistoricoRango == "hoy");
        Marcar("BtnHistSemana", vm.HistoricoRango == "semana");
        Marcar("BtnHistMes", vm.HistoricoRango == "mes");
        Marcar("BtnHistRango", vm.HistoricoRango == "rango");
    }

    private void Tecla(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not CajaViewModel vm) return;
        // Only one panel closes per press, checked from the print dialog down to the closing
        // detail.
        if (vm.ImprimirAbierto) vm.CerrarImprimirCommand.Execute(null);
        else if (vm.MovAbierto) vm.CerrarMovCommand.Execute(null);
        else if (vm.CierreAbierto) vm.CerrarCierreCommand.Execute(null);
        else if (vm.DetalleCierreAbierto) vm.CerrarDetalleCierreCommand.Execute(null);
        else return;
        // The key is marked handled only when a panel closed, so an unused Escape keeps
        // travelling.
        e.Handled = true;
    }
}
