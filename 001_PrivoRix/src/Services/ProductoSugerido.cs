namespace PrivoRix.Services;

/// <summary>Producto candidato del buscador de la conciliación de compras.</summary>
public sealed class ProductoSugerido
{
    public long Id { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
}
