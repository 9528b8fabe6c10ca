namespace PrivoRix.Services;

/// <summary>Un producto que se puede contar en una auditoría de inventario, con el stock que dice el sistema en la sucursal.</summary>
public class ProductoConteo
{
    public long Id { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string UnidadNombre { get; init; } = "";
    public double StockSistema { get; init; }
}
