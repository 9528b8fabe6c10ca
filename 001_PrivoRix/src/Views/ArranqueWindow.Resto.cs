using Avalonia.Interactivity;

namespace PrivoRix.Views;

// Lo que ArranqueWindow.cs agrega a ArranqueWindow.Pasos.cs (el resto de esa pieza lo repite).
public sealed partial class ArranqueWindow
{
    private void BotonActualizar_Click(object? sender, RoutedEventArgs e)
    {
        // The action is copied before the button is removed, so it still runs even if QuitarBoton
        // clears _alPulsar. Removing the button first keeps a second click from starting the
        // update twice.
        var accion = _alPulsar;
        QuitarBoton();
        accion?.Invoke();
    }
}
