namespace PrivoRix.Services;

/// <summary>Actividad comercial registrada (llamada, correo, reunión, visita, nota...).</summary>
public class ActividadCrm
{
    /// <summary>
    /// Init-only properties: a record is fixed once built.
    /// </summary>
    public long Id { get; init; }
    public long? ClienteId { get; init; }
    public string ClienteNombre { get; init; } = "";
    /// <summary>
    /// When true, the record refers to a prospect, not a confirmed customer.
    /// </summary>
    public bool EsLead { get; init; }                       // true si es prospecto
    public string Tipo { get; init; } = "nota";             // llamada, correo, reunion, visita, nota, tarea
    public string Descripcion { get; init; } = "";
    public string Resultado { get; init; } = "";
    public string Usuario { get; init; } = "";
    public DateTime? Fecha { get; init; }
    public DateTime? CreatedAt { get; init; }
}

/// <summary>Filtros del historial de actividades (Módulo CRM / 360°). Todos opcionales.</summary>
public record FiltroActividades(
    long? ClienteId = null,
    string? Tipo = null,
    string? Usuario = null,
    string? Resultado = null,
    DateTime? Desde = null,
    DateTime? Hasta = null,
    int Limite = 500);
