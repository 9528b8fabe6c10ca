/*
 * Plain data types for one recorded audit event and for per-user sales and behaviour statistics,
 * plus a container that groups those statistics with local averages and per-hour and per-day
 * counts. Init-only properties are fixed when an object is built. The members with setters
 * (SeveridadEfectiva, SospechaTexto and every StatComportamiento value except the identity) can be
 * filled in afterwards.
 */
namespace PrivoRix.Services;

public class EventoAuditoria
{
    public long Id { get; init; }
    /// <summary>
    /// The timestamp is kept as text; any parsing is left to whoever reads it.
    /// </summary>
    public string CreatedAt { get; init; } = "";
    public long? UsuarioId { get; init; }
    public string UsuarioNombre { get; init; } = "";
    public long? SucursalId { get; init; }
    public string SucursalNombre { get; init; } = "";
    public string Modulo { get; init; } = "";
    public string Accion { get; init; } = "";
    public string Entidad { get; init; } = "";
    public long? EntidadId { get; init; }
    public string Referencia { get; init; } = "";
    public string Ip { get; init; } = "";
    public string Severidad { get; init; } = "info";
    /// <summary>
    /// Settable counterpart of Severidad. Both start as "info", and only this one can change after
    /// construction, so Severidad keeps the recorded value.
    /// </summary>
    public string SeveridadEfectiva { get; set; } = "info";
    /// <summary>El login (usuarios.usuario) de quien hizo la acción; vacío si no tiene usuario.</summary>
    public string Login { get; init; } = "";
    /// <summary>El motivo escrito al hacer la acción (clave «motivo» de datos_json).</summary>
    public string Motivo { get; init; } = "";
    /// <summary>Impacto de una anulación: reabre la caja, devuelve el stock, obliga a revisar el pago.</summary>
    public bool ReabreCaja { get; init; }
    public bool ReversaStock { get; init; }
    public bool ExigeRevisionPago { get; init; }
    /// <summary>Por qué la correlación lo marcó sospechoso; vacío si no lo es.</summary>
    public string SospechaTexto { get; set; } = "";
}

/// <summary>
/// Per-user sales and cancellation totals. All members are init-only, so an instance is built
/// complete.
/// </summary>
public class StatVendedor
{
    public long UsuarioId { get; init; }
    public string UsuarioNombre { get; init; } = "";
    public int VentasCreadas { get; init; }
    public double MontoVendido { get; init; }
    public int VentasAnuladas { get; init; }
    public double PctAnulacion { get; init; }
    public int CarritosVaciados { get; init; }
    public int LineasEliminadas { get; init; }
    public int EventosSospechosos { get; init; }
    public int TotalEventos { get; init; }
    public string UltimaActividad { get; init; } = "";
}

/// <summary>
/// Every member except UsuarioId and UsuarioNombre has a setter. This lets counters, averages,
/// deviation percentages, flags and ScoreSospecha be accumulated or computed on an existing
/// instance.
/// </summary>
public class StatComportamiento
{
    public long UsuarioId { get; init; }
    public string UsuarioNombre { get; init; } = "";
    public int Ventas { get; set; }
    public double MontoVendido { get; set; }
    public int LineasTotal { get; set; }
    public int Anular { get; set; }
    public int Vaciar { get; set; }
    public int EliminarLinea { get; set; }
    public int PagadoADebe { get; set; }
    public int Sospechosos { get; set; }
    public double RatioAnulacion { get; set; }
    public double RatioLimpieza { get; set; }
    public double TicketPromedio { get; set; }
    public double ItemsPromedio { get; set; }
    public double DesvTicketPct { get; set; }
    public double DesvItemsPct { get; set; }
    public bool FlagTicketBajo { get; set; }
    public bool FlagItemsBajo { get; set; }
    public int ScoreSospecha { get; set; }
}

public class ComportamientoAuditoria
{
    public List<StatComportamiento> Usuarios { get; init; } = new();
    public List<StatComportamiento> TopAnuladores { get; init; } = new();
    public double TicketLocalAvg { get; init; }
    public double ItemsLocalAvg { get; init; }
    public int VentasTotal { get; init; }
    /// <summary>
    /// Each text key maps to an array of counts. DiaLabels and PorDia are separate collections, so
    /// keeping them in step is up to whoever fills them.
    /// </summary>
    public Dictionary<string, int[]> PorHora { get; init; } = new();
    public List<string> DiaLabels { get; init; } = new();
    public Dictionary<string, List<int>> PorDia { get; init; } = new();
    public int TotalEventos { get; init; }
}
