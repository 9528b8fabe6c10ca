/*
 * Forwards two view events to the view model: a row's remove click passes that row to the remove
 * command, and Enter runs the keep-editing command while the change confirmation is open.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class PreciosClienteView : UserControl
    {
        public PreciosClienteView()
        {
            InitializeComponent();
        }

        private void QuitarFila_Click(object? sender, RoutedEventArgs e)
        {
            // Does nothing unless both the clicked control's context and the view's context have
            // the expected types.
            if (sender is Control c && c.DataContext is PrecioClienteRow r
                && DataContext is PreciosClienteViewModel vm)
                vm.QuitarFilaCommand.Execute(r);
        }

        // El aviso pregunta: Enter confirma seguir editando.
        private void OnAvisoKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is PreciosClienteViewModel vm && vm.ConfirmCambioAbierto)
            {
                vm.SeguirEditandoCommand.Execute(null);
                // Marking the event handled keeps Enter from reaching later handlers.
                e.Handled = true;
            }
        }
    }
}
