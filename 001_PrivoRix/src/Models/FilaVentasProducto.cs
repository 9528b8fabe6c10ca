namespace PrivoRix.Models;

/// <summary>
/// Una fila de ventas por producto en un periodo, ya formateada:
/// codigo | tipo | descripcion | cant | neto | iva | importe | coste | margen | %Mg | Mg/u.
/// </summary>
public class FilaVentasProducto
{
    public string Codigo { get; init; } = "";
    public string Tipo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Vendidas { get; init; } = "";
    public string Neto { get; init; } = "";
    public string Iva { get; init; } = "";
    public string Importe { get; init; } = "";
    public string Coste { get; init; } = "";
    /// <summary>De dónde sale el coste (el tip de la celda).</summary>
    public string CosteOrigen { get; init; } = "";
    public string Margen { get; init; } = "";
    public string Mg { get; init; } = "";
    public string MgU { get; init; } = "";
    /// <summary>El producto no tiene coste cargado: coste y márgenes se atenúan.</summary>
    public bool SinCoste { get; init; }
    /// <summary>El margen va en negativo.</summary>
    public bool Negativo { get; init; }
}
