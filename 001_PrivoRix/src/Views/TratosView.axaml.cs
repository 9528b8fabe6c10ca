using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class TratosView : UserControl
    {
        public TratosView()
        {
            InitializeComponent();
            AddHandler(KeyDownEvent, AlKeyDown, Avalonia.Interactivity.RoutingStrategies.Bubble);
            // Una tarifa se abre con un clic; «Poner tarifa» la crea para la etapa que no tiene.
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (DataContext is not TratosViewModel vm || e.Source is not Button b) return;
                if (b.Tag is TarifaTratoRow r) vm.Abrir(r);
                else if (b.Tag is SinTarifaRow s) vm.PonerTarifa(s);
                else return;
                e.Handled = true;
            }, Avalonia.Interactivity.RoutingStrategies.Bubble);
        }

        // Escape dentro del modal = Cerrar.
        private void AlKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape only closes the dialog while it is open; otherwise the key passes through to
            // other handlers.
            if (e.Key == Key.Escape
                && DataContext is TratosViewModel vm && vm.ModalAbierto)
            {
                vm.CerrarCommand.Execute(null);
                // Marking it handled stops the same Escape from reaching parent controls.
                e.Handled = true;
            }
        }
    }
}
