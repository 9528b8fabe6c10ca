namespace PrivoRix.ViewModels;

/// <summary>Una fila del reporte de ventas por mes.</summary>
public class VentaMensualRow
{
    /// <summary>
    /// Values are stored already formatted as text for display.
    /// </summary>
    public string Mes { get; init; } = "";
    public string Venta { get; init; } = "";
}
