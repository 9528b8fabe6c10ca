/*
 * Code-behind that passes Escape presses on the vehicle table to the view model's
 * CerrarLoDeArriba, and stops the key only when that call reports success.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class FlotaTerrenoView : UserControl
    {
        public FlotaTerrenoView()
        {
            InitializeComponent();
            // The KeyDown handler is attached only once the data context changes, after
            // InitializeComponent has created TablaVehiculos.
            DataContextChanged += (s, e) =>
            {
                if (TablaVehiculos != null) TablaVehiculos.KeyDown += TablaVehiculos_KeyDown;
            };
        }

        private void TablaVehiculos_KeyDown(object? sender, KeyEventArgs e)
        {
            // Escape is marked handled only when CerrarLoDeArriba returns true; otherwise the key
            // keeps bubbling to parent controls.
            if (e.Key == Key.Escape) { if (DataContext is FlotaTerrenoViewModel vm && vm.CerrarLoDeArriba()) e.Handled = true; }
        }
    }
}
