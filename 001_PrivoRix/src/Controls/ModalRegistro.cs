using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace PrivoRix.Controls;

/// <summary>
/// Lo común a las pantallas que abren un registro en una modal: un pinchazo en la fila la abre y
/// Escape cierra la capa de más arriba.
/// </summary>
public static class ModalRegistro
{
    /// <summary>
    /// Un pinchazo (clic o toque) en una fila de la tabla llama a <paramref name="abrir"/> con el
    /// objeto de esa fila. Los pinchazos sobre un botón, una casilla o un campo de la fila son de
    /// ese control y no abren nada.
    /// </summary>
    public static void AbrirAlPinchar(DataGrid tabla, Action<object> abrir)
    {
        tabla.AddHandler(InputElement.TappedEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            var camino = v.GetSelfAndVisualAncestors().TakeWhile(x => x is not DataGridRow).ToList();
            if (camino.Any(x => x is Button or ToggleButton or TextBox or ComboBox)) return;
            var fila = v.GetSelfAndVisualAncestors().OfType<DataGridRow>().FirstOrDefault();
            if (fila?.DataContext is { } dato) abrir(dato);
        }, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Escape en la vista llama a <paramref name="cerrar"/>, que cierra la capa de arriba y
    /// devuelve true; si devuelve false (no había nada abierto) la tecla sigue su camino, para que
    /// la ventana cierre lo suyo.
    /// </summary>
    public static void CerrarConEscape(Control vista, Func<bool> cerrar)
    {
        vista.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || e.Handled) return;
            if (cerrar()) e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
