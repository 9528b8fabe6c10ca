/*
 * Holds one row of the sale-margin report as init-only values set by whoever builds the row, and
 * turns them into display text: Fecha goes through InvComun.Fecha, the quantity shows up to two
 * decimals, and money amounts go through Clp, which rounds to whole units and prefixes a dollar
 * sign.
 */
namespace PrivoRix.ViewModels;

/// <summary>Una fila del informe de margen de venta (V8 QTreeWidgetItem).</summary>
public class MargenVentaFila
{
    public long VentaId { get; init; }
    public string DocNumero { get; init; } = "";
    public string Fecha { get; init; } = "";
    public string Documento { get; init; } = "";
    public string Cliente { get; init; } = "";
    public double Cantidad { get; init; }
    public double PrecioLinea { get; init; }
    public string PrecioUnit { get; init; } = "";
    public double Costo { get; init; }
    public string Descuento { get; init; } = "";
    public double Subtotal { get; init; }
    public double Margen { get; init; }
    public string Estado { get; init; } = "";
    public bool SinCosto { get; init; }
    public bool Rojo { get; init; }
    public bool Naranjo { get; init; }
    public bool Azul { get; init; }
    public bool Verde { get; init; }
    public bool EstadoPagado { get; init; }
    /// <summary>
    /// EstadoOtro is only the negation of EstadoPagado, so setting EstadoPagado alone drives both.
    /// </summary>
    public bool EstadoOtro => !EstadoPagado;

    // Los montos de la línea, como los muestra el detalle.
    public string FechaTexto => InvComun.Fecha(Fecha);
    public string CantidadTexto => Cantidad.ToString("#,##0.##", RankingBloque.Cl);
    public string PrecioTexto => ReporteIngresosMedioPagoViewModel.Clp(PrecioLinea);
    public string SubtotalTexto => ReporteIngresosMedioPagoViewModel.Clp(Subtotal);
    public string CostoTexto => ReporteIngresosMedioPagoViewModel.Clp(Costo);
    public string MargenTexto => ReporteIngresosMedioPagoViewModel.Clp(Margen);
    /// <summary>
    /// A zero margin is not a loss; only a strictly negative Margen counts.
    /// </summary>
    public bool EnPerdida => Margen < 0;
}
