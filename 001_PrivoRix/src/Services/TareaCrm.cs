using System.Text.Json;

namespace PrivoRix.Services;

/// <summary>
/// Una tarea del CRM (tabla clientes_tareas), de un cliente o de un lead (snapshot JSON).
/// Estado: pendiente, completada o cancelada; la papelera se marca con EliminadaAt (deleted_at).
/// </summary>
public sealed record TareaCrm(
    long Id = 0,
    long? ClienteId = null,
    string? LeadSnapshot = null,
    string Tipo = "",
    string Titulo = "",
    string Descripcion = "",
    DateTime? Vencimiento = null,
    string Asignado = "",
    string Creador = "",
    string Estado = "pendiente",
    string Prioridad = "",
    DateTime? CreatedAt = null,
    DateTime? CompletadaAt = null,
    DateTime? EliminadaAt = null)
{
    private readonly string _clienteNombre = "";

    /// <summary>Razón social del cliente; si no viene, el nombre del lead de su snapshot.</summary>
    public string ClienteNombre
    {
        get => _clienteNombre.Length > 0 ? _clienteNombre : NombreLead;
        init => _clienteNombre = value ?? "";
    }

    /// <summary>La tarea es de un lead (prospecto): trae snapshot en vez de cliente.</summary>
    public bool EsLead => NombreLead.Length > 0;

    public bool Completada => Estado == "completada";

    /// <summary>Está en la papelera.</summary>
    public bool Eliminada => EliminadaAt != null;

    public string UsuarioAsignado => Asignado;
    public string UsuarioCreador => Creador;
    public DateTime? DeletedAt => EliminadaAt;

    /// <summary>Los asignados: el CSV de usuario_asignado, recortado y sin vacíos.</summary>
    public List<string> Asignados => Asignado.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>Pendiente y con el vencimiento ya pasado.</summary>
    public bool VencidaA(DateTime ahora) => !Eliminada && Estado == "pendiente" && Vencimiento is { } v && v < ahora;

    /// <summary>El "nombre" del snapshot JSON del lead; "" si no hay o no es un lead.</summary>
    private string NombreLead
    {
        get
        {
            if (string.IsNullOrWhiteSpace(LeadSnapshot)) return "";
            try
            {
                using var doc = JsonDocument.Parse(LeadSnapshot);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                       && doc.RootElement.TryGetProperty("nombre", out var n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString() ?? ""
                    : "";
            }
            catch (JsonException) { return ""; }
        }
    }
}
