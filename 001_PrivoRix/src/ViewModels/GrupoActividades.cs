namespace PrivoRix.ViewModels;

/// <summary>Las actividades de un día en el historial: el encabezado y sus filas.</summary>
public class GrupoActividades
{
    public string Titulo { get; init; } = "";
    public List<ActividadFila> Items { get; init; } = new();
}
