using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Adaptador de una falta de cumplimiento del rotulado para mostrarla en la
/// vista previa. Añade <see cref="Texto"/>, una cadena plana sin registros
/// anidados, que es la forma que pide el binding en una lista.
/// </summary>
public sealed class FaltaRotuladoRow
{
    public RotuladoService.Falta F { get; init; }
    /// <summary>
    /// Reads through F on every access; it reflects F.Texto and holds no copy of its own.
    /// </summary>
    public string Texto => F.Texto;
}
