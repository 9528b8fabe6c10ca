using Avalonia;

namespace PrivoRix.ViewModels;

/// <summary>Fila de grupo (nivel 1 o 2) con su chevron de abierto/cerrado.</summary>
public class PredFilaGrupo
{
    public bool Nivel2 { get; init; }
    public bool Cerrado { get; init; }

    public string Chevron => Cerrado ? "▸" : "▾";

    /// <summary>
    /// Second-level groups are indented 30 instead of 12, so they sit under their parent group.
    /// </summary>
    public Thickness Sangria => Nivel2 ? new Thickness(30, 0, 0, 0) : new Thickness(12, 0, 0, 0);

    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Meta { get; init; } = "";
}
