using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Vista del MRPII.
///
/// Responsabilidad del code-behind: wirear el evento LostFocus/KeyDown del
/// TextBox de PlanCelda al método ViewModel.GuardarCelda(celda).
/// </summary>
public partial class MrpIIView : UserControl
{
    public MrpIIView()
    {
        // Handlers sit on the whole view, so events from any descendant TextBox bubble up here;
        // each handler then picks out plan cells.
        InitializeComponent();

        // Lost focus captura perdida de foco por CUALQUIER motivo: Tab, click
        // afuera, cambio de tab, etc.
        AddHandler(InputElement.LostFocusEvent,
            OnCeldaFocusLost, RoutingStrategies.Bubble);
        // KeyDown captura Enter.
        AddHandler(InputElement.KeyDownEvent,
            OnCeldaKeyDown, RoutingStrategies.Bubble);
    }

    private void OnCeldaFocusLost(object? s, RoutedEventArgs e)
    {
        // Only pm-celda TextBoxes bound to a PlanCelda are saved.
        if (e.Source is TextBox tb &&
            tb.DataContext is PlanCelda celda &&
            tb.Classes.Contains("pm-celda"))
        {
            if (DataContext is MrpIIViewModel vm)
                vm.GuardarCelda(celda);
        }
    }

    private void OnCeldaKeyDown(object? s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter &&
            e.Source is TextBox tb &&
            tb.DataContext is PlanCelda celda &&
            tb.Classes.Contains("pm-celda"))
        {
            if (DataContext is MrpIIViewModel vm)
            {
                vm.GuardarCelda(celda);
                // Enter counts as handled only after a save; otherwise it keeps bubbling. Leaving
                // the cell later saves it again.
                e.Handled = true;
            }
        }
    }
}
