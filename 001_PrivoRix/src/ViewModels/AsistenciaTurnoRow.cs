namespace PrivoRix.ViewModels;

/// <summary>
/// Una fila del plan de turnos para la vista de asistencia: qué turno está EN CURSO
/// y si puede empezar (foto de capacidad). El turno y sus fechas salen de
/// AsistenciaCore (misma fórmula que el bot); esta fila añade el detalle de
/// personal y el estado que pide la foto del jefe ("Listo / Falta 1…").
/// </summary>
public sealed class AsistenciaTurnoRow
{
    /// <summary>
    /// Title of the shift as returned by the shared shift query; shown unchanged.
    /// </summary>
    public string Titulo { get; init; } = "";
    /// <summary>
    /// One line per staff member, "Puesto — Nombre", joined with newlines by the board's load.
    /// </summary>
    public string Detalle { get; init; } = "";

    /// <summary>"Listo" (nadie del turno falta) o "Falta N" — el jefe ve de un vistazo que sí se puede abrir.</summary>
    public string Estado { get; init; } = "";

    /// <summary>Turno cubierto que depende de estos empleados (lo cubren los demás): nadie la puede pedir (24A).</summary>
    public string Depende { get; init; } = "";

    /// <summary>True si el turno cubierto depende de algún empleado que hoy se ausenta (24A).</summary>
    public bool HayDepende => !string.IsNullOrEmpty(Depende);
}
