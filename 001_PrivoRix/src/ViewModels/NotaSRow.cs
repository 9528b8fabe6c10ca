using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una de las cinco notas (0 a 5) de la auditoría — <c>Cambio</c>
/// avisa al preview que la recalcule.</summary>
public partial class NotaSRow : ObservableObject
{
    public string Nombre { get; init; } = "";
    public string Pregunta { get; init; } = "";
    /// <summary>
    /// Offers the six scores 0 to 5.
    /// </summary>
    public IReadOnlyList<int> Opciones { get; } = Enumerable.Range(0, 6).ToList();
    /// <summary>
    /// Every score starts at 3 until changed.
    /// </summary>
    [ObservableProperty] private int _nota = 3;
    public Action? Cambio { get; set; }
    /// <summary>
    /// Fires only when the value actually differs, so setting the same score does not recalculate.
    /// </summary>
    partial void OnNotaChanged(int value) => Cambio?.Invoke();
}
