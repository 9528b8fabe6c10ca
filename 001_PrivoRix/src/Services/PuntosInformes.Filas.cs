namespace PrivoRix.Services;

/// <summary>Un socio del programa de puntos en un período: cuándo se inscribió, si aceptó el
/// análisis de sus compras, su saldo y lo que ganó y canjeó en el período.</summary>
public sealed record FilaSocio(long ClienteId, string Rut, string Nombre, DateTime Inscrito, bool Analisis,
    SaldoPuntos Saldo, long GanadosPeriodo, long CanjeadosPeriodo, DateTime? UltimaCompra);

/// <summary>Una compra de un socio: el documento, su total y cómo quedó (pagada, debe o anulada).</summary>
public sealed record CompraSocio(long Id, DateTime Fecha, string Documento, string Folio, double Total, string Estado);
