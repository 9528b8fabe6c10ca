/*
 * Connects the quality view's input to its view model. Button clicks anywhere in the view go to
 * one handler, double-taps on two grids open the selected row, and Enter closes an open overlay.
 * The click handler chooses an action from both the clicked button's Tag type and its style class.
 * Every handler does nothing unless DataContext is a CalidadViewModel.
 */
using Avalonia;
using System.CodeDom.Compiler;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CalidadView : UserControl
{
    public CalidadView()
    {
        InitializeComponent();
        // Registered on the whole control, so clicks from buttons inside grid row templates bubble
        // up to this single handler.
        AddHandler(Button.ClickEvent, OnAccionRapida);
        // Doble clic abre ficha completa
        var tp = this.FindControl<DataGrid>("TablaPuntos");
        // If the named grid is not found, no double-tap handler is attached.
        if (tp != null) tp.DoubleTapped += (_, _) =>
        {
            if (tp.SelectedItem is PuntoRow p && DataContext is CalidadViewModel v) v.EditarPunto(p);
        };
        var tn = this.FindControl<DataGrid>("TablaNc");
        if (tn != null) tn.DoubleTapped += (_, _) =>
        {
            if (tn.SelectedItem is NoConformidadRow n && DataContext is CalidadViewModel v) v.EditarNc(n);
        };
        // Enter = cerrar overlay (solo si no se está editando un campo multilínea)
        AddHandler(KeyDownEvent, OnEnterCierraOverlay, RoutingStrategies.Bubble, handledEventsToo: false);
    }

    private void OnAccionRapida(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Visual v || DataContext is not CalidadViewModel vm) return;
        // The source may be a child of the button, such as its text, so this walks up to the
        // nearest Button.
        var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        // An AccionNcRow tag with class "ca-acc-quitar" removes the action, while the same tag
        // with "ca-acc-hecha" toggles it.
        switch (btn?.Tag)
        {
            case InspeccionRow q when btn.Classes.Contains("ca-qins"):
                vm.QuitarInspeccion(q); break;
            case PuntoRow p when btn.Classes.Contains("ca-punto"):
                vm.EditarPunto(p); break;
            case NoConformidadRow n when btn.Classes.Contains("ca-nc"):
                vm.EditarNc(n); break;
            case AmfeRow a when btn.Classes.Contains("ca-amfe"):
                vm.EditarAmfe(a); break;
            case InstrumentoRow i when btn.Classes.Contains("ca-inst"):
                vm.EditarInstrumento(i); break;
            case SenalSpcRow s when btn.Classes.Contains("ca-spc"):
                vm.AbrirSenal(s); break;
            case AccionNcRow ac when btn.Classes.Contains("ca-acc-hecha"):
                vm.AlternarAccion(ac); break;
            case AccionNcRow ac when btn.Classes.Contains("ca-acc-quitar"):
                vm.QuitarAccion(ac); break;
            // Clicks that match no case stay unhandled, so other handlers still receive them.
            default: return;
        }
        e.Handled = true;
    }

    private void OnEnterCierraOverlay(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not CalidadViewModel v) return;
        // Only the first open overlay in this order closes on each Enter press.
        if (v.PuntoAbierto) v.CerrarPuntoCommand.Execute(null);
        else if (v.NcAbierta) v.CerrarNcCommand.Execute(null);
        else if (v.AmfeAbierto) v.AmfeAbierto = false;
        else if (v.InstAbierto) v.InstAbierto = false;
        else if (v.SenalAbierta) v.SenalAbierta = false;
        else return;
        e.Handled = true;
    }
}
