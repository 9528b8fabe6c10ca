/*
 * Three plain data holders with no logic of their own: an SII invoice with its items, each item of
 * it, and a catalog product offered for SII invoicing. An invoice's items live in its Items list,
 * and every string starts empty rather than null.
 */
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Item de una factura SII.
/// </summary>
public sealed class ItemFacturaSii
{
    public string Descripcion { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string DescripcionCorta { get; set; } = "";
    public double Cantidad { get; set; }
    public double Precio { get; set; }
    /// <summary>
    /// Nullable, unlike Cantidad and Precio, so an item can carry no value at all instead of zero.
    /// </summary>
    public double? Valor { get; set; }
    public string Aviso { get; set; } = "";
    /// <summary>
    /// A separate settable flag: nothing here keeps it in step with Aviso's text.
    /// </summary>
    public bool HayAviso { get; set; }
}

/// <summary>
/// Datos de una factura SII.
/// </summary>
public sealed class FacturaSii
{
    public string Texto { get; init; } = "";
    public string RutEmisor { get; init; } = "";
    public string RutCliente { get; init; } = "";
    public string NombreCliente { get; init; } = "";
    public string DireccionCliente { get; init; } = "";
    public string GiroCliente { get; init; } = "";
    public string Folio { get; init; } = "";
    /// <summary>
    /// Starts as an empty list, so a new invoice has zero items rather than null.
    /// </summary>
    public List<ItemFacturaSii> Items { get; init; } = new();
}

/// <summary>
/// Producto del catálogo para facturación SII.
/// </summary>
public sealed class ProductoSii
{
    public long Id { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double Stock { get; init; }
    public double PrecioVenta { get; init; }
    /// <summary>
    /// Kept apart from PrecioVenta; nothing in this class derives one from the other.
    /// </summary>
    public double PrecioVigente { get; init; }
    public bool ManejaInventario { get; init; }
}
