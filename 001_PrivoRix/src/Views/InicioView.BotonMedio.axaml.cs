/*
 * Swallows middle-button presses app-wide by marking each control's tunnelling PointerPressed
 * handled.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    /// <summary>
    /// Runs once, on first use of InicioView, but the handler covers every Control.
    /// </summary>
    static InicioView()
    {
        // Suscribir a nivel del tipo: corre antes que cualquier handler de instancia.
        PointerPressedEvent.AddClassHandler<Control>((s, e) =>
        {
            var p = e.GetCurrentPoint(null);
            if (!p.Properties.IsMiddleButtonPressed) return;
            Debug.WriteLine($"TIPO '{s.GetType().Name}' tunnel-interceptó botón medio. Ptr:{p.Position}");
            // Later handlers without handledEventsToo then skip this press.
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

}
