namespace PrivoRix.ViewModels;

/// <summary>Una fila del informe de margen de venta (V8 QTreeWidgetItem).</summary>
public class MargenVentaFila
{
    /// <summary>
    /// All values arrive already formatted as text for display. This class does no formatting or
    /// calculation of its own.
    /// </summary>
    public string Fecha { get; init; } = "";
    public string Documento { get; init; } = "";
    public string Cliente { get; init; } = "";
    public string Cantidad { get; init; } = "";
    public string PrecioUnit { get; init; } = "";
    public string Costo { get; init; } = "";
    public string Descuento { get; init; } = "";
    public string Subtotal { get; init; } = "";
    public string Margen { get; init; } = "";
    public string Estado { get; init; } = "";
    public bool SinCosto { get; init; }
    public bool Rojo { get; init; }
    public bool Naranjo { get; init; }
    public bool Azul { get; init; }
    public bool Verde { get; init; }
    public bool EstadoPagado { get; init; }
    /// <summary>
    /// EstadoOtro is always the opposite of EstadoPagado. This lets a view bind the "other state"
    /// case without a converter.
    /// </summary>
    public bool EstadoOtro => !EstadoPagado;
}
