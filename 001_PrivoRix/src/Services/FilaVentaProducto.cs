namespace PrivoRix.Services;

/// <summary>Una fila del reporte "ventas por producto". Cantidades y montos vienen con signo:
/// una nota de crédito resta.</summary>
public class FilaVentaProducto
{
    public long VentaId { get; init; }
    public string Sucursal { get; init; } = "";
    public string Categoria { get; init; } = "";
    public string Subcategoria { get; init; } = "";
    public string Fecha { get; init; } = "";
    public string Producto { get; init; } = "";
    public string Unidad { get; init; } = "";
    /// <summary>Estado del documento de origen, o "" si no hay documento.</summary>
    public string EstadoPago { get; init; } = "";
    public double TotalCantidad { get; init; }     // con signo: la NC viene negativa y se resta
    public double TotalSubtotal { get; init; }     // con IVA, con signo
    public double CostoUnitarioNeto { get; init; }
    public double CostoUnitarioIva { get; init; }
    public double TotalNeto { get; init; }         // sin IVA, con signo
    public double CostoTotalNeto { get; init; }
    public double CostoTotalIva { get; init; }
    public bool SinCosto { get; init; }            // líneas sin costo

    /// <summary>Venta del documento: bruto (TotalSubtotal) o neto (TotalNeto).</summary>
    public double Venta(bool conIva) => conIva ? TotalSubtotal : TotalNeto;
    public double Costo(bool conIva) => conIva ? CostoTotalIva : CostoTotalNeto;
    /// <summary>
    /// For a credit note the sale is negative and the cost follows its own sign. The margin is a
    /// plain subtraction of the two.
    /// </summary>
    public double CostoUnit(bool conIva) => conIva ? CostoUnitarioIva : CostoUnitarioNeto;
    public double Margen(bool conIva) => Venta(conIva) - Costo(conIva);
}
