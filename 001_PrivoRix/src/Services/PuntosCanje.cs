using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Ajustes vigentes del programa de puntos.</summary>
public sealed record AjustesPuntos(
    bool Activo,
    double ValorPunto,
    long MinimoCanje,
    double TopeCanjePct,
    int VigenciaMeses,
    int InactivosMeses,
    string TextoPrograma,
    string TextoConsentimiento,
    string TextoAnalisis,
    int Version);

/// <summary>Una regla de cálculo por medio de captura. Pesos que hacen Puntos: 50 => $50 da 1.</summary>
public sealed record ReglaPuntos(long MedioId, string Medio, double PesosPorPunto);

/// <summary>Un renglón del libro de puntos.</summary>
public sealed record MovimientoPuntos(
    long Id, long ClienteId, long VentaId, string Tipo, long Puntos,
    double Monto, string Detalle, DateTime Fecha, DateTime? VenceEn, string Folio = "");

/// <summary>Lo vigente del libro para un socio.</summary>
public sealed record SaldoPuntos(long Disponibles, long Ganados, long Canjeados,
                                 long Vencidos, long PorVencer30, DateTime? ProximoVence);

/// <summary>Un cliente que además participa del programa, con lo necesario para la lista.</summary>
public sealed record SocioPuntos(long ClienteId, string Rut, string Nombre, DateTime InscritoEn, bool Analisis);
