using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// Un renglón de la barra "Buscar una función": un ítem del menú
/// (<see cref="Item"/>), su ícono y el cuadro donde cae. <see cref="Elegido"/>
/// marca el renglón seleccionado.
/// </summary>
public partial class ResultadoMenu : ObservableObject
{
    /// <summary>La función del menú que representa este renglón.</summary>
    public NavItem Item { get; init; } = null!;
    /// <summary>
    /// Reads through Item on every access, so Item must be set at creation; null! only silences the
    /// warning and reading before then fails.
    /// </summary>
    public string Nombre => Item.Nombre;

    /// <summary>En qué cuadro del menú cae: el padre.</summary>
    public string Donde => Item.Padre?.Nombre ?? "";
    /// <summary>
    /// False when the item has no parent or the parent's name is empty.
    /// </summary>
    public bool TieneDonde => Donde.Length > 0;

    /// <summary>El ícono de la función, si lleva.</summary>
    public Avalonia.Media.StreamGeometry? Icono => Item.Icono;

    /// <summary>
    /// The generated Elegido property raises change notification, so the view updates when the
    /// selected row changes.
    /// </summary>
    [ObservableProperty] private bool _elegido;
}
