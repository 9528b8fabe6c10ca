/*
 * Forwards arrow, Enter and Escape keypresses from the InpQ text box to the view model's
 * suggestion list, moving the selection, confirming or closing it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using PrivoRix.ViewModels;
using Avalonia;
using Avalonia.Threading;

namespace PrivoRix.Views
{
    public partial class ComparadorPreciosView : UserControl
    {
        public ComparadorPreciosView()
        {
            // InpQ only exists after InitializeComponent, so the handler is attached here.
            InitializeComponent();
            // KeyDown en túnel con handledEventsToo: true — necesario porque el TextBox
            // consume ↑/↓/Enter y nunca llegan con el KeyDown normal.
            InpQ.AddHandler(InputElement.KeyDownEvent,
                            OnInpQKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        private void OnInpQKeyDown(object? sender, KeyEventArgs e)
        {
            // Without this view model as DataContext, keys fall through to the text box untouched.
            if (DataContext is not ComparadorPreciosViewModel vm) return;

            switch (e.Key)
            {
                // Up, Down and Escape are taken only while suggestions show; otherwise the text
                // box keeps them.
                case Key.Down when vm.SugerenciasVisibles:
                    vm.MoverSugerencia(+1);
                    e.Handled = true;
                    break;
                case Key.Up when vm.SugerenciasVisibles:
                    vm.MoverSugerencia(-1);
                    e.Handled = true;
                    break;
                // Enter is always marked handled.
                case Key.Enter:
                    vm.Enter();
                    e.Handled = true;
                    break;
                case Key.Escape when vm.SugerenciasVisibles:
                    vm.CerrarSugerencias();
                    e.Handled = true;
                    break;
            }
        }
    }
}
