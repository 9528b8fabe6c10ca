using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class SopView : UserControl
{
    public SopView()
    {
        InitializeComponent();
        // KeyDown bubbles up from the focused child, so Enter pressed inside the dialog text boxes
        // reaches this handler.
        KeyDown += OnKeyDown;
        // Doble clic en un mes lo abre para fijar su demanda y producción.
        TablaMeses.DoubleTapped += (_, _) =>
        {
            if (TablaMeses.SelectedItem is MesSopRow r && DataContext is SopViewModel vm) vm.EditarMes(r);
        };
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not SopViewModel vm) return;
        // Enter confirma el diálogo en turno, guardar antes que aprobar.
        if (vm.MesAbierto) vm.GuardarMesCommand.Execute(null);
        else if (vm.AprobarAbierto) vm.AprobarCommand.Execute(null);
        else return;
        // Marked handled only when a dialog consumed Enter; otherwise it keeps travelling to other
        // handlers.
        e.Handled = true;
    }
}
