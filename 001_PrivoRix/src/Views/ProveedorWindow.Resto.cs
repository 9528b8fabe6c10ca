using Avalonia.Interactivity;

namespace PrivoRix.Views;

// Lo que ProveedorWindow.axaml.cs agrega a ProveedorWindow.Manual.cs (el resto de esa pieza lo repite).
public partial class ProveedorWindow
{
    private void OnCancelar(object? s, RoutedEventArgs e) => Close();
    private void OnGuardar(object? s, RoutedEventArgs e) => Guardar();
}
