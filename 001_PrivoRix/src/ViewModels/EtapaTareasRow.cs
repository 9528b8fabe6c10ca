using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una etapa en su fila, con el detalle de lo que tiene colgado (tareas y subtareas).</summary>
public partial class EtapaTareasRow : ObservableObject
{
    public FabricaService.Etapa E { get; init; } = null!;
    public int Tareas { get; init; }
    public int Subtareas { get; init; }

    public string Nombre => E.Nombre;
    /// <summary>
    /// Subtasks are shown only when there is at least one task; zero tasks always reads "sin
    /// tareas".
    /// </summary>
    public string Detalle => Tareas == 0 ? "sin tareas" : $"{Tareas} tarea(s) · {Subtareas} subtarea(s)";
    public IBrush Pincel => IconoEtapaGeo.Pincel(E.Color, 1.0);
    /// <summary>
    /// Same stage colour as Pincel at 0.16 opacity, used as a pale background.
    /// </summary>
    public IBrush Fondo => IconoEtapaGeo.Pincel(E.Color, 0.16);
    public StreamGeometry? Icono => IconoEtapaGeo.De(E.Icono);

    /// <summary>Si es la que se está mirando en el panel de la derecha.</summary>
    [ObservableProperty] private bool _elegida;
}
