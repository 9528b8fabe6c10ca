/*
 * Lets the Escape key close an open modal by running the bound view model's close command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class RotuladoView : UserControl
    {
        private void OnCuandoSeObreLaVentana(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                var viewModel = this.DataContext as RotuladoViewModel;
                if (viewModel != null && viewModel.ModalAbierto)
                {
                    viewModel.CerrarCommand.Execute(null);
                    // Marking the event handled keeps later routed handlers from also acting on
                    // this Escape.
                    e.Handled = true;
                }
            }
        }
    }
}
