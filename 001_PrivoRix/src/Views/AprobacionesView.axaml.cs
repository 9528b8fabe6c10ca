/*
 * Routes the approvals view's input to its view model: tagged buttons open the signature dialog,
 * and Enter submits it while it is shown.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace PrivoRix.Views;

public partial class AprobacionesView : UserControl
{
    public AprobacionesView()
    {
        InitializeComponent();
        AddHandler(KeyDownEvent, EnTecla, Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Aprobar o rechazar un cierre abre la firma con usuario y clave.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // Only clicks from buttons tagged with a CierreMesRow are handled; other clicks keep
            // bubbling untouched.
            if (DataContext is not ViewModels.AprobacionesViewModel vm || e.Source is not Button { Tag: ViewModels.CierreMesRow c } b) return;
            // Any CommandParameter other than "aprobar" opens the dialog as a rejection.
            vm.AbrirFirma(c, b.CommandParameter is "aprobar");
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private void EnTecla(object? s, KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter && DataContext is ViewModels.AprobacionesViewModel vm
            && vm.ModalFirma)
        { vm.FirmarCommand.Execute(null); e.Handled = true; }
    }
}
