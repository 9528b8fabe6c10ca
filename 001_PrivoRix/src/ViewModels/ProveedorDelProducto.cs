/*
 * Display data for one supplier of a product, covering codes, learned names, last cost and date,
 * and purchase count. The texts and flags are derived from those values, and MasBarato stays
 * settable so the caller can mark the cheapest supplier afterwards.
 */
namespace PrivoRix.ViewModels;
public sealed class ProveedorDelProducto
{
    public string Rut { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Codigos { get; init; } = "";
    public IReadOnlyList<NombreDeProveedor> Nombres { get; init; } = Array.Empty<NombreDeProveedor>();
    public double UltimoCosto { get; init; }
    public string UltimaFecha { get; init; } = "";
    public int Compras { get; init; }
    public bool MasBarato { get; set; }
    public bool TieneCodigos => Codigos.Length > 0;
    public bool TieneNombres => Nombres.Count > 0;
    public string CostoTexto => UltimoCosto > 0 ? "$ " + UltimoCosto.ToString("#,##0", new System.Globalization.CultureInfo("es-CL")) : "—";
    /// <summary>
    /// Because + binds tighter than the conditional, the date suffix is only added when there is at
    /// least one purchase, as in "3 compras · última el …".
    /// </summary>
    public string CompraTexto => Compras == 0
        ? "Sin compras registradas"
        : (Compras == 1 ? "1 compra" : $"{Compras} compras")
          + (UltimaFecha.Length > 0 ? " · última el " + UltimaFecha : "");
}
