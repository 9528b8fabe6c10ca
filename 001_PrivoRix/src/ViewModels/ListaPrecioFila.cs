/*
 * Holds one price list row for display: the base list shows fixed state and product texts, other
 * lists show their active state and counts formatted with separators.
 */
namespace PrivoRix.ViewModels;

public class ListaPrecioFila
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public int Orden { get; init; }
    public int Productos { get; init; }
    public int Clientes { get; init; }
    public bool Activo { get; init; } = true;
    public bool EsBase { get; init; }

    public bool EsPropia => !EsBase;
    /// <summary>
    /// The base list is always shown as BASE, whatever Activo holds.
    /// </summary>
    public string EstadoTexto => EsBase ? "BASE" : (Activo ? "ACTIVA" : "DESACTIVADA");
    public string ProductosTexto => EsBase ? "Todos (precio de venta)" : Productos.ToString("N0");
    public string ClientesTexto => Clientes.ToString("N0");
}
