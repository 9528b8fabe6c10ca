using Avalonia.Controls;
using Avalonia.Input;

namespace PrivoRix.Views;

/// <summary>
/// Lo de ConfigFabricaView.axaml.cs que no está en ConfigFabricaView.Arrastre.axaml.cs (esa pieza repite
/// los campos del arrastre, AlMover, Empezar, MarcarCaida y AlSoltar).
/// </summary>
public partial class ConfigFabricaView : UserControl
{
    private void AlPerderCaptura(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_arrastrando) Limpiar();
    }

    private void AlCancelar(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _arrastrando) { Limpiar(); e.Handled = true; }
    }
}
