using Avalonia;
using Avalonia.Media;

namespace PrivoRix.ViewModels;

/// <summary>
/// Fila de la vista previa de la tabla nutricional de la etiqueta de nutrición.
/// <see cref="Sangria"/> sangra el nombre de la fila; <see cref="Peso"/> refuerza
/// con seminegrita las filas principales, las que no van sangradas.
/// </summary>
public sealed class TablaNutricionalRow
{
    public string Nombre { get; init; } = "";
    public string Por100 { get; init; } = "";
    public string PorPorcion { get; init; } = "";
    public bool Sangria { get; init; }

    /// <summary>
    /// The left margin is only 14 when Sangria is true and 0 otherwise; top, right and bottom stay
    /// 0, so only the name shifts inward.
    /// </summary>
    public Thickness Margen => new(Sangria ? 14 : 0, 0, 0, 0);
    /// <summary>
    /// Weight follows Sangria alone, keeping indented and semi-bold rows mutually exclusive.
    /// </summary>
    public FontWeight Peso => Sangria ? FontWeight.Normal : FontWeight.SemiBold;
}
