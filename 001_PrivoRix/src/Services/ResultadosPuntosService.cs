using System;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Una fila del ranking de socios.
/// </summary>
public sealed record SocioResultado(
    long ClienteId,
    string Nombre,
    string Rut,
    DateTime Inscrito,
    int Compras,
    double Monto,
    long Ganados,
    long Saldo,
    DateTime? Ultima,
    string Segmento);

/// <summary>
/// Puntos de un mes: emitidos, canjeados y socios que los obtuvieron.
/// </summary>
public sealed record MesPuntos(string Mes, long Emitidos, long Canjeados, int Socios);

/// <summary>
/// Puntos agrupados por medio de pago en las ventas de socio.
/// </summary>
public sealed record MedioPuntos(string Medio, long Puntos, int Compras, double Monto);

/// <summary>
/// Actividad de puntos por cajero.
/// </summary>
public sealed record CajeroPuntos(
    string Usuario,
    int Inscripciones,
    int Canjes,
    long PuntosCanjeados,
    int Ajustes,
    long PuntosAjustados);

/// <summary>
/// Datos del programa de puntos para la pestaña "Resultados".
/// </summary>
public sealed class ResultadosPrograma
{
    // ── Socios ─────────────────────────────────────────────────
    public int Socios { get; init; }
    public int Nuevos { get; init; }
    public int Retiros { get; init; }
    public int Activos { get; init; }
    /// <summary>
    /// Never stored, so it always matches Socios minus Activos; it goes negative if Activos is ever
    /// set above Socios.
    /// </summary>
    public int Inactivos => Socios - Activos;

    // ── Puntos ─────────────────────────────────────────────────
    public long Emitidos { get; init; }
    public long Canjeados { get; init; }
    public long Vencidos { get; init; }
    public long SaldoVivo { get; init; }

    /// <summary>Pesos que vale un punto, para traducir los puntos a recompensa real.</summary>
    public double ValorPunto { get; init; }

    /// <summary>Recompensa viva: lo que el programa le debe a los socios hoy.</summary>
    public double SaldoVivoPesos => SaldoVivo * ValorPunto;

    /// <summary>Descuento efectivamente otorgado en canjes.</summary>
    public double CanjeadosPesos => Canjeados * ValorPunto;

    /// <summary>Porcentaje de los puntos emitidos que los socios usaron.</summary>
    public double TasaCanje => Emitidos > 0 ? (double)Canjeados * 100 / Emitidos : 0;

    /// <summary>Umbral de inactividad del perfil.</summary>
    public int MesesInactividad { get; init; }

    // ── Ventas ─────────────────────────────────────────────────
    public int VentasSocios { get; init; }
    public double MontoSocios { get; init; }
    public int VentasSinSocio { get; init; }
    public double MontoSinSocio { get; init; }

    /// <summary>
    /// Average ticket per group; a group with no sales yields 0 instead of dividing by zero, e.g. 4
    /// sales totalling 20000 give 5000.
    /// </summary>
    public double TicketSocios => VentasSocios > 0 ? MontoSocios / VentasSocios : 0;
    public double TicketSinSocio => VentasSinSocio > 0 ? MontoSinSocio / VentasSinSocio : 0;

    /// <summary>Porcentaje del total vendido que corresponde a socios.</summary>
    public double ParticipacionPct =>
        MontoSocios + MontoSinSocio > 0 ? MontoSocios * 100 / (MontoSocios + MontoSinSocio) : 0;

    /// <summary>
    /// Descuento otorgado como porcentaje de lo que los socios compraron. Es el
    /// costo directo del programa.
    /// </summary>
    public double CostoPct => MontoSocios > 0 ? CanjeadosPesos * 100 / MontoSocios : 0;

    // ── Uso ────────────────────────────────────────────────────
    /// <summary>Socios que al menos compraron una vez, únicos.</summary>
    public int SociosQueCompraron { get; init; }

    /// <summary>Compras por socio que efectivamente compró.</summary>
    public double ComprasPorSocio => SociosQueCompraron > 0
        ? (double)VentasSocios / SociosQueCompraron
        : 0;

    // ── Detalle ────────────────────────────────────────────────
    public System.Collections.Generic.List<MesPuntos> Meses { get; init; } = new();
    /// <summary>
    /// The lists start empty, so callers can iterate them without a null check.
    /// </summary>
    public System.Collections.Generic.List<MedioPuntos> Medios { get; init; } = new();
    public System.Collections.Generic.List<SocioResultado> Ranking { get; init; } = new();
    public System.Collections.Generic.List<CajeroPuntos> Cajeros { get; init; } = new();
}
