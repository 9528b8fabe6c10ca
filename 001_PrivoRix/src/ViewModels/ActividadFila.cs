using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila del historial de actividades: envuelve la actividad <c>A</c>.</summary>
public class ActividadFila
{
    public ActividadCrm A { get; init; } = new();
    public long Id => A.Id;
    /// <summary>Sin cliente queda en 0: quien la usa lo trata como «sin cliente».</summary>
    public long ClienteId => A.ClienteId ?? 0;
    public string ClienteNombre => A.ClienteNombre;
}
