using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PrefacturaProduccionView : UserControl
{
    public PrefacturaProduccionView()
    {
        // Must run before FindControl below, which looks up controls created here.
        InitializeComponent();

        // ESC cierra el modal abierto (confirmación, entregas o ajuste).
        // Si no hay ningún modal abierto, el evento no se marca como gestionado.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            if (DataContext is not PrefacturaProduccionViewModel vm) return;
            // Only the first open dialog in this order closes per press; with several open, each
            // Escape closes one more.
            if (vm.ConfirmAbierto)
                vm.CancelarFacturarCommand.Execute(null);
            else if (vm.EntregasAbierto)
                vm.CerrarEntregasCommand.Execute(null);
            else if (vm.AjusteAbierto)
                vm.CancelarAjusteCommand.Execute(null);
            else
                return;
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // ENTER en la caja de factura busca.
        this.FindControl<TextBox>("FacturaBox").KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is PrefacturaProduccionViewModel vm)
                vm.BuscarCommand.Execute(null);
        };
    }

    private void Entregar_Click(object? sender, RoutedEventArgs e)
    {
        // The clicked control carries its row's PrefacturaRow as DataContext; any other sender is
        // ignored.
        if (sender is Control c && c.DataContext is PrefacturaRow f && DataContext is PrefacturaProduccionViewModel vm)
            vm.AbrirEntregasCommand.Execute(f);
    }
}
