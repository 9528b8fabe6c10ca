/*
 * Code-behind for a user control whose table handler lets Escape close the open record in its view
 * model.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace PrivoRix.Views
{
    public partial class HerramentalesView : UserControl
    {
        public HerramentalesView() { InitializeComponent(); }

        private void TablaHerr_KeyDown(object? sender, KeyEventArgs e)
        {
            // Other keys, or Escape with no record open, stay unhandled and pass on.
            if (e.Key == Key.Escape && DataContext is PrivoRix.ViewModels.HerramentalesViewModel vm && vm.FichaAbierta)
            {
                vm.FichaAbierta = false; // vuelve de la ficha a la tabla
                e.Handled = true;
            }
        }
    }
}
