/*
 * A product choice whose Detalle shows its code and stock; PrecioNeto is not shown.
 */
namespace PrivoRix.ViewModels;

public record GuiaProductoItem(long Id, string Codigo, string Nombre,
                               double Stock, double PrecioNeto)
{
    public string Detalle => $"{Codigo} · stock {Stock.ToString("#,##0.###", InvComun.Cl)}";
}
