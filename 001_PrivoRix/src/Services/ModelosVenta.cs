using System;

namespace PrivoRix.Services;

/// <summary>
/// Una línea de detalle de venta. Propiedades con init.
/// </summary>
public class LineaVenta
{
    /// <summary>Id del producto (requerido).</summary>
    public long ProductoId { get; init; }
    /// <summary>Código del producto (opcional).</summary>
    public string Codigo { get; init; } = "";
    /// <summary>
    /// Nombre and Descripcion default to empty strings, never null.
    /// </summary>
    public string Nombre { get; init; } = "";
    public string Descripcion { get; init; } = "";
    /// <summary>Cantidad vendida (decimal).</summary>
    public double Cantidad { get; init; }
    /// <summary>Precio de venta unitario sin IVA.</summary>
    public double PrecioUnitario { get; init; }
    /// <summary>
    /// Porcentaje de descuento sobre el precio unitario (0–100). Default 0.
    /// Se aplica al subtotal: Subtotal = Cantidad × Precio × (1 − pct/100).
    /// </summary>
    public double DescuentoPct { get; init; }
    /// <summary>Subtotal calculado.</summary>
    public double Subtotal => Math.Round(Cantidad * PrecioUnitario * (1 - DescuentoPct / 100.0), 2);
}

/// <summary>
/// Desglose de abonos por forma de pago.
/// </summary>
public class AbonosVenta
{
    /// <summary>
    /// Amounts are plain doubles with no rounding here, unlike LineaVenta.Subtotal.
    /// </summary>
    public double Efectivo { get; init; }
    public double Tarjetas { get; init; }
    public double Cheque { get; init; }
    public double Transfer { get; init; }
    /// <summary>Puntos del cliente consumidos en esta venta.</summary>
    public long Puntos { get; init; }

    /// <summary>Monto monetario equivalente al canje de puntos.</summary>
    public double PuntosMonto { get; init; }

    /// <summary>
    /// Suma adds PuntosMonto but never Puntos, so redeemed points count toward the total only after
    /// their money value is set, for example through ConPuntosMonto. Example: cash 50 plus 100
    /// points with PuntosMonto 0 gives 50.
    /// </summary>
    public double Suma => Efectivo + Tarjetas + Cheque + Transfer + PuntosMonto;

    /// <summary>Crea copia con el monto de puntos indicado.</summary>
    public AbonosVenta ConPuntosMonto(double monto) => new()
    {
        Efectivo = Efectivo,
        Tarjetas = Tarjetas,
        Cheque = Cheque,
        Transfer = Transfer,
        Puntos = Puntos,
        PuntosMonto = monto,
    };
}

/// <summary>
/// Resultado de registrar una venta.
/// </summary>
public class ResultadoVenta
{
    public long VentaId { get; init; }
    public string DocNumero { get; init; } = "";
    /// <summary>
    /// Error is null unless recording failed, so VentaId and DocNumero keep their defaults when it
    /// is set.
    /// </summary>
    public string? Error { get; init; }
}
