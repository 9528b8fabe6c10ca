/*
 * Makes Enter close the open modal of a SensoresViewModel data context by running its
 * CerrarCommand while ModalAbierto is true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class SensoresView : UserControl
    {
        public SensoresView()
        {
            InitializeComponent();
            // Tunnel lets the view see Enter before child controls; marking it handled there keeps
            // the bubble pass from running the close again.
            AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        }

        private void OnKeyUp(object? s, KeyEventArgs e)
        {
            if (e.Key == Key.Enter &&
                DataContext is SensoresViewModel vm &&
                vm.ModalAbierto)
            {
                vm.CerrarCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
